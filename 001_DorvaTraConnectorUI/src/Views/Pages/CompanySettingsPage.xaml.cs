/*
 * Shows the shared SQL server and password settings above the company list, bound to the main view
 * model. That view model is taken from the main window on Loaded. If the API URL is still empty,
 * it is derived from an ini file next to the ERP install folder, or else from the machine name. A
 * detect button lists local SQL Server instances from the registry on a worker thread and fills
 * the host combo box with them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace DorvaTra.Connector.UI.Views.Pages
{
    public partial class CompanySettingsPage : UserControl
    {
        public CompanySettingsPage()
        {
            InitializeComponent();
        }

        private void CompanySettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Dans le constructeur c'est trop tôt : la MainWindow n'a pas encore
            // posé son DataContext. À ce moment-là le ViewModel y est et on peut
            // récupérer le mot de passe persisté, sinon PasswordBox reste vide.
            if (Application.Current.MainWindow?.DataContext is ViewModels.MainWindowViewModel mainVm)
            {
                // DataContext is set before the password is copied so the PasswordChanged handler,
                // which fires on that copy, finds the view model and writes the same value back.
                DataContext = mainVm;
                if (!string.IsNullOrEmpty(mainVm.GlobalDbPassword))
                    TxtGlobalDbPassword.Password = mainVm.GlobalDbPassword;

                // ApiUrl peut être vide à ce stade (LoadConfigurationAsync est async et
                // peut ne pas être terminé). Dans ce cas on dérive depuis le registre.
                if (string.IsNullOrEmpty(mainVm.ApiUrl))
                {
                    try
                    {
                        bool found = false;
                        // Same 32-bit HKLM lookup of "CheminExe" as the database editor window.
                        using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                        using (var key = baseKey.OpenSubKey(@"SOFTWARE\Sage\BTGCNCT"))
                        {
                            if (key != null)
                            {
                                string raw = key.GetValue("CheminExe") as string;
                                if (!string.IsNullOrEmpty(raw))
                                {
                                    // An existing file path becomes its folder; any other value is
                                    // used as a folder as it is.
                                    string dir = File.Exists(raw) ? Path.GetDirectoryName(raw) : raw;
                                    if (!string.IsNullOrEmpty(dir))
                                    {
                                        string iniPath = Path.Combine(dir, "WebServerConfig.ini.txt");
                                        if (File.Exists(iniPath))
                                        {
                                            foreach (var line in File.ReadAllLines(iniPath))
                                            {
                                                if (line.Trim().StartsWith("BaseUrl=", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    mainVm.ApiUrl = line.Split('=')[1].Trim() + "/api/v1/";
                                                    found = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (!found) mainVm.ApiUrl = $"https://{Environment.MachineName}/api/v1/";
                    }
                    catch
                    {
                        // Any registry or file error leads to the same machine-name fallback.
                        mainVm.ApiUrl = $"https://{Environment.MachineName}/api/v1/";
                    }
                }
            }
        }

        /// <summary>
        /// Pushes each keystroke into the view model; before Loaded has set the DataContext,
        /// nothing is written.
        /// </summary>
        private void TxtGlobalDbPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is ViewModels.MainWindowViewModel vm)
                vm.GlobalDbPassword = TxtGlobalDbPassword.Password;
        }

        // =========================
        // DÉTECTION D'INSTANCES SQL
        // =========================
        private async void DetectInstances_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button stops overlapping detections; the finally block re-enables it
            // even if detection throws.
            BtnDetectInstances.IsEnabled = false;
            try
            {
                var instances = await DetectLocalSqlInstancesAsync();
                // The results replace the combo box items; an empty list still clears the old ones
                // before the message appears.
                CmbHost.ItemsSource = instances;
                if (instances.Count > 0)
                {
                    CmbHost.IsDropDownOpen = true;
                }
                else
                {
                    MessageBox.Show(
                        "Aucune instance SQL Server locale détectée.\n\nAssurez-vous que le service SQL Server Browser est démarré.",
                        "Détection",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            finally
            {
                BtnDetectInstances.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs on the thread pool so the registry reads don't block the UI. It reads the
        /// "InstalledInstances" multi-string under both the default path and the WOW6432Node path.
        /// </summary>
        private static Task<List<string>> DetectLocalSqlInstancesAsync()
        {
            return Task.Run(() =>
            {
                var instances = new List<string>();
                string machineName = Environment.MachineName;

                string[] regPaths = new[]
                {
                    @"SOFTWARE\Microsoft\Microsoft SQL Server",
                    @"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server"
                };

                foreach (var regPath in regPaths)
                {
                    // Each path has its own try, so a missing or denied key skips only that path.
                    try
                    {
                        using var baseKey = Registry.LocalMachine.OpenSubKey(regPath);
                        if (baseKey == null) continue;
                        var names = baseKey.GetValue("InstalledInstances") as string[];
                        if (names == null) continue;

                        foreach (var name in names)
                        {
                            // The default instance is reached by machine name alone, and a named
                            // one as MACHINE\NAME. For example, on PC01, "MSSQLSERVER" gives
                            // "PC01" and "SAGEBAT" gives "PC01\SAGEBAT".
                            string server = name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                                ? machineName
                                : $"{machineName}\\{name}";
                            // The same instance can appear under both paths; Contains is
                            // case-sensitive, so only exact repeats are dropped.
                            if (!instances.Contains(server)) instances.Add(server);
                        }
                    }
                    catch { /* clés absentes ou accès refusé, on ignore */ }
                }

                return instances;
            });
        }
    }
}
