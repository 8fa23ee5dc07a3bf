/*
 * Code-behind for the sign-in overlay. It moves focus to the right field whenever the overlay
 * becomes visible, runs the login button's bound command on Enter from either field, and opens the
 * password-reset page in the browser, showing the address in a message box if the browser can't be
 * launched.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DorvaTra.Connector.UI.Views
{
    public partial class LoginOverlay : UserControl
    {
        private const string ForgotPasswordUrl = "https://app.example/login";

        public LoginOverlay()
        {
            InitializeComponent();

            // Quand l'overlay réapparait après un logout, on focus le bon champ.
            IsVisibleChanged += OnIsVisibleChanged;
        }

        /// <summary>
        /// Runs on every visibility change but acts only when the overlay turns visible. The focus
        /// call is queued at Input priority so it runs after the visibility change has been
        /// processed.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
                return;

            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // Si l'email est déjà rempli (re-logout), on pose directement le focus sur le password.
                if (string.IsNullOrWhiteSpace(EmailTextBox.Text))
                    EmailTextBox.Focus();
                else
                    LoginPasswordBox.Focus();
            }));
        }

        // Enter dans n'importe quel champ du LoginCard déclenche Login,
        // sauf si le bouton est désactivé (auth en cours / supprimée). On
        // passe par le Command bindé pour respecter son CanExecute.
        private void Field_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Other keys pass through untouched.
            if (e.Key != Key.Enter)
                return;

            // Enter is marked handled even when the command can't run, so it never reaches other
            // handlers.
            e.Handled = true;

            // Reuses the button's own command and parameter (the bound password), so Enter and a
            // click behave the same, including the CanExecute check.
            System.Windows.Input.ICommand command = LoginButton.Command;
            object parameter = LoginButton.CommandParameter;

            if (command != null && command.CanExecute(parameter))
                command.Execute(parameter);
        }

        private void ForgotPassword_OnClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // UseShellExecute is required on .NET to open a URL in the default browser.
                Process.Start(new ProcessStartInfo(ForgotPasswordUrl) { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show(
                    "Impossible d'ouvrir le navigateur.\nRendez-vous sur https://app.example/login pour réinitialiser votre mot de passe.",
                    "Mot de passe oublié",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
    }
}
