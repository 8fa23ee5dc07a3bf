using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DorvaTra.Connector.UI.ViewModels;
using Microsoft.Win32;

namespace DorvaTra.Connector.UI.Views.Pages;

public partial class CompanySettingsPage : UserControl
{
    public CompanySettingsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Only acts when the main window's DataContext is a MainWindowViewModel; otherwise the page
    /// keeps no DataContext and the password handler stays inert.
    /// </summary>
    private void CompanySettingsPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow?.DataContext is MainWindowViewModel vm)
        {
            DataContext = vm;
            // The PasswordBox is filled by hand because its Password cannot be bound; this also
            // raises PasswordChanged, which writes the same value back.
            if (!string.IsNullOrEmpty(vm.GlobalDbPassword))
            {
                TxtGlobalDbPassword.Password = vm.GlobalDbPassword;
            }
            // Detection runs only while ApiUrl is empty, so a stored or user-typed address is
            // never overwritten.
            if (string.IsNullOrEmpty(vm.ApiUrl))
            {
                // Essayer de détecter automatiquement l'URL de l'API Sage
                try
                {
                    bool detected = false;
                    // The 32-bit registry view is opened explicitly so the key is found under
                    // WOW6432Node from a 64-bit process.
                    using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    using var subKey = baseKey.OpenSubKey(@"SOFTWARE\Sage\BTGCNCT");
                    if (subKey != null)
                    {
                        string? cheminExe = subKey.GetValue("CheminExe") as string;
                        if (!string.IsNullOrEmpty(cheminExe))
                        {
                            // CheminExe may hold the executable path or already a folder; when no
                            // file exists at that path it is used as the folder as is.
                            string? dir = System.IO.File.Exists(cheminExe) ? System.IO.Path.GetDirectoryName(cheminExe) : cheminExe;
                            if (!string.IsNullOrEmpty(dir))
                            {
                                string iniPath = System.IO.Path.Combine(dir, "WebServerConfig.ini.txt");
                                if (System.IO.File.Exists(iniPath))
                                {
                                    var lines = System.IO.File.ReadAllLines(iniPath);
                                    foreach (var line in lines)
                                    {
                                        if (line.Trim().StartsWith("BaseUrl=", StringComparison.OrdinalIgnoreCase))
                                        {
                                            vm.ApiUrl = line.Split('=')[1].Trim() + "/api/v1/";
                                            detected = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (!detected)
                    {
                        vm.ApiUrl = "https://" + Environment.MachineName + "/api/v1/";
                    }
                }
                catch
                {
                    vm.ApiUrl = "https://" + Environment.MachineName + "/api/v1/";
                }
            }
        }
    }

    private void TxtGlobalDbPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            vm.GlobalDbPassword = TxtGlobalDbPassword.Password;
        }
    }

    private async void DetectInstances_Click(object sender, RoutedEventArgs e)
    {
        // Disabled during the scan so repeated clicks cannot start overlapping scans; the finally
        // re-enables it even if the scan throws.
        BtnDetectInstances.IsEnabled = false;
        try
        {
            var instances = await DetectLocalSqlInstancesAsync();
            CmbHost.ItemsSource = instances;
            if (instances.Count > 0)
            {
                CmbHost.IsDropDownOpen = true;
            }
            else
            {
                MessageBox.Show(
                    "Aucune instance SQL Server locale détectée.\n\nAssurez-vous que le service SQL Server Browser est démarré.",
                    "Détection", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        finally
        {
            BtnDetectInstances.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads the registry only, on a thread-pool thread so the UI stays responsive; no network
    /// query is made.
    /// </summary>
    private static Task<List<string>> DetectLocalSqlInstancesAsync()
    {
        return Task.Run(() =>
        {
            var instances = new List<string>();
            string machine = Environment.MachineName;

            // Registry-based detection
            string[] sqlRegPaths = new[]
            {
                @"SOFTWARE\Microsoft\Microsoft SQL Server",
                @"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server"
            };

            foreach (var regPath in sqlRegPaths)
            {
                try
                {
                    // Both the native and WOW6432Node paths are read, so one instance may appear
                    // twice; the Contains check keeps the list free of duplicates.
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath);
                    if (key is null) continue;

                    if (key.GetValue("InstalledInstances") is string[] installed)
                    {
                        foreach (var inst in installed)
                        {
                            // The default instance MSSQLSERVER is addressed by the bare machine
                            // name, named ones as machine\instance.
                            string serverName = inst.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                                ? machine
                                : $"{machine}\\{inst}";
                            if (!instances.Contains(serverName))
                                instances.Add(serverName);
                        }
                    }
                }
                catch { }
            }

            return instances;
        });
    }
}
