using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DorvaTra.Connector.UI.Views
{
    public partial class LoginOverlay : UserControl
    {
        private const string ForgotPasswordUrl = "https://app.connector-portal.example/login";

        public LoginOverlay()
        {
            InitializeComponent();
            IsVisibleChanged += OnIsVisibleChanged;
        }

        /// <summary>
        /// Runs only when the overlay becomes visible, so focus is set each time it opens.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
            {
                return;
            }

            // Deferred to Input priority because a control that has just become visible cannot
            // take focus until layout has run.
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                if (string.IsNullOrWhiteSpace(EmailTextBox.Text))
                {
                    EmailTextBox.Focus();
                }
                else
                {
                    LoginPasswordBox.Focus();
                }
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// Enter in either field triggers the same command as the button and respects CanExecute,
        /// so it cannot bypass the button's disabled state.
        /// </summary>
        private void Field_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Marked handled so Enter does not also fire a default button or move focus.
            e.Handled = true;
            var command = LoginButton.Command;
            var parameter = LoginButton.CommandParameter;
            if (command != null && command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }

        private void ForgotPassword_OnClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // UseShellExecute is required on .NET Core and later to open a URL in the default
                // browser; without it Process.Start throws.
                Process.Start(new ProcessStartInfo(ForgotPasswordUrl)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                // If the browser cannot be opened, the address is shown instead so the user can
                // reach it by hand.
                MessageBox.Show(
                    $"Impossible d'ouvrir le navigateur.\nRendez-vous sur {ForgotPasswordUrl} pour réinitialiser votre mot de passe.",
                    "Mot de passe oublié",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
    }
}
