using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DorvaTra.Connector.UI.ViewModels;
using Wpf.Ui.Controls;

namespace DorvaTra.Connector.UI.Views.Pages
{
    public partial class ApiSettingsPage : UserControl
    {
        public ApiSettingsPage()
        {
            InitializeComponent();
            // This relies on the main window being Application.Current.MainWindow with its
            // DataContext already set.
            this.DataContext = Application.Current.MainWindow.DataContext;
            this.Loaded += ApiSettingsPage_Loaded;
        }

        private void ApiSettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as MainWindowViewModel;
            if (viewModel != null)
            {
                // A PasswordBox cannot be data-bound, so the stored password is pushed in by hand;
                // setting it raises PasswordChanged, which writes the same value back.
                if (!string.IsNullOrEmpty(viewModel.ApiPassword))
                {
                    TxtApiPassword.Password = viewModel.ApiPassword;
                }
                
                
                // The address is only guessed when none is set, so a saved ApiUrl is never
                // overwritten.
                if (string.IsNullOrEmpty(viewModel.ApiUrl))
                {
                    try
                    {
                        bool urlFound = false;

                        // 1. Récupérer le chemin d'installation depuis le registre
                        const string subKey = @"SOFTWARE\WOW6432Node\Sage\BTGCNCT";
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                        {
                            // The value must be a non-empty string, otherwise the machine-name
                            // fallback is used.
                            if (key != null && key.GetValue("CheminExe") is string installPath && !string.IsNullOrEmpty(installPath))
                            {
                                // 2. Construire le chemin vers le fichier de config
                                var configPath = Path.Combine(Path.GetDirectoryName(installPath), "WebServerConfig.ini.txt");

                                if (File.Exists(configPath))
                                {
                                    // 3. Lire le fichier ligne par ligne pour trouver "BaseUrl="
                                    var lines = File.ReadAllLines(configPath);
                                    foreach (var line in lines)
                                    {
                                        if (line.Trim().StartsWith("BaseUrl=", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Extraire et nettoyer la valeur de l'URL
                                            string baseUrl = line.Split('=')[1].Trim();
                                            viewModel.ApiUrl = $"{baseUrl}/api/v1/";
                                            urlFound = true;
                                            break; // URL trouvée, on sort de la boucle
                                        }
                                    }
                                }
                            }
                        }

                        // 4. Fallback : si la clé de registre ou l'URL n'a pas été trouvée
                        if (!urlFound)
                        {
                            string machineName = Environment.MachineName;
                            viewModel.ApiUrl = $"https://{machineName}/api/v1/";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logguer l'erreur en cas de problème de lecture
                        Console.WriteLine("Erreur lors de la définition de l'URL API : " + ex.Message);
                        // Fallback en cas d'erreur générale
                        viewModel.ApiUrl = $"https://{Environment.MachineName}/api/v1/";
                    }
                }


            }
        }
        /// <summary>
        /// Keeps the view model's ApiPassword in step with every keystroke, since Password has no
        /// bindable property.
        /// </summary>
        private void TxtApiPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as MainWindowViewModel;
            if (vm != null)
            {
                vm.ApiPassword = TxtApiPassword.Password;
            }
        }
    }
}
