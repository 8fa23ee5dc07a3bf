using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Data;
using Microsoft.Win32;
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Models.Api;
using DorvaTra.Connector.Core.Services;
using Wpf.Ui.Controls;

namespace DorvaTra.Connector.UI
{
    public partial class CompanyEditorWindow : FluentWindow
    {
        private readonly string _apiUrl;
        private readonly ApiService? _apiService;
        private readonly SystemInfoService? _systemInfoService;
        private readonly string _sessionToken;

        public CompanyConfig Company { get; set; }
        public bool MappingChanged { get; private set; }
        public ObservableCollection<string> SuggestedDatabaseNames { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<RemoteDatabase> RemoteDatabases { get; set; } = new ObservableCollection<RemoteDatabase>();
        public string RemoteDatabasesHint { get; private set; } = string.Empty;

        /// <summary>
        /// Edits one CompanyConfig in place, so changes stay on the caller's instance even when the
        /// dialog is cancelled. All service arguments are optional: without an API URL, services or
        /// session token, the test and map actions stop with a message instead of calling out.
        /// </summary>
        public CompanyEditorWindow(
            CompanyConfig company,
            string apiUrl = "",
            ApiService? apiService = null,
            SystemInfoService? systemInfoService = null,
            string sessionToken = "",
            List<RemoteDatabase>? remoteDatabases = null)
        {
            InitializeComponent();
            
            Company = company;
            _apiUrl = apiUrl;
            _apiService = apiService;
            _systemInfoService = systemInfoService;
            _sessionToken = sessionToken;

            // Items are copied into the window's own collection, so a null list simply leaves the
            // combo box empty.
            if (remoteDatabases != null)
            {
                foreach (var d in remoteDatabases)
                {
                    RemoteDatabases.Add(d);
                }
            }

            // The hint is computed once here and never raised as a change, so it must be built
            // after RemoteDatabases is filled and before DataContext is set.
            RemoteDatabasesHint = BuildRemoteDatabasesHint();

            LoadDatabaseSuggestions();

            // DataContext is set after the collections and hint are ready, so the first binding
            // pass already sees them.
            DataContext = this;

            // PasswordBox cannot be data-bound, so the stored password is pushed in by hand and
            // read back in ApiPasswordBox_PasswordChanged.
            ApiPasswordBox.Password = Company.ApiPassword;

            UpdateButtonState();
        }

        /// <summary>
        /// No session token takes priority over an empty list, because without a token the list was
        /// never loaded and "no databases" would mislead.
        /// </summary>
        private string BuildRemoteDatabasesHint()
        {
            if (string.IsNullOrEmpty(_sessionToken))
            {
                return "Connectez-vous avec votre compte gestionnaire pour charger les bases cloud.";
            }

            if (RemoteDatabases.Count == 0)
            {
                return "Aucune base cloud n'est rattachée à cette licence.";
            }

            return RemoteDatabaseSummary.Describe(RemoteDatabases);
        }

        /// <summary>
        /// Once mapped, the button and combo box stay disabled for the whole life of the window;
        /// changing a mapping is left to support.
        /// </summary>
        private void UpdateButtonState()
        {
            if (Company.IsMapped)
            {
                BtnMapDatabase.Content = "Machine verrouillée sur cette base";
                BtnMapDatabase.Appearance = ControlAppearance.Danger;
                BtnMapDatabase.IsEnabled = false;
                CmbRemoteDatabases.IsEnabled = false;

                // Prefers the label from the loaded list and falls back to the stored name; a
                // blank stored name counts as no name, which picks the generic status text.
                var currentLabel = RemoteDatabases
                    .FirstOrDefault(d => d.Id == Company.SelectedRemoteDatabaseId)?.Label
                    ?? (string.IsNullOrWhiteSpace(Company.RemoteDatabaseName)
                        ? null
                        : Company.RemoteDatabaseName);
                TxtMappingStatus.Text = currentLabel != null
                    ? $"Associée à la base cloud « {currentLabel} ». Contactez le support pour changer d'association."
                    : "Association active. Contactez le support pour changer d'association.";
            }
            else
            {
                BtnMapDatabase.Content = "Associer et Verrouiller";
                BtnMapDatabase.Appearance = ControlAppearance.Success;
                BtnMapDatabase.IsEnabled = true;
                CmbRemoteDatabases.IsEnabled = true;
                TxtMappingStatus.Text = "L'association est définitive : elle lie cette machine à la base cloud choisie.";
            }
        }

        /// <summary>
        /// Best effort: any registry or file error leaves the suggestions partial or empty and
        /// never blocks opening the editor.
        /// </summary>
        private void LoadDatabaseSuggestions()
        {
            try
            {
                string? sagePath = null;
                // Opens the 32-bit registry view explicitly so a 64-bit process still finds keys
                // written by a 32-bit installer.
                using (RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey? sageKey = key?.OpenSubKey(@"SOFTWARE\Sage\BTGCNCT"))
                {
                    if (sageKey != null)
                    {
                        object? path = sageKey.GetValue("CheminExe");
                        if (path is string sPath && !string.IsNullOrEmpty(sPath))
                        {
                            // The value may hold either the executable path or its folder; a file
                            // becomes its directory, and anything that exists as neither is
                            // ignored.
                            sagePath = File.Exists(sPath) ? Path.GetDirectoryName(sPath) : (Directory.Exists(sPath) ? sPath : null);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(sagePath) && Directory.Exists(sagePath))
                {
                    string[] profilDirs = Directory.GetDirectories(sagePath);
                    foreach (string dir in profilDirs)
                    {
                        string steDat = Path.Combine(dir, "ste.dat");
                        if (File.Exists(steDat))
                        {
                            // Per-file catch, so one unreadable ste.dat does not stop the scan of
                            // the remaining profile folders.
                            try
                            {
                                string[] lines = File.ReadAllLines(steDat);
                                foreach (string line in lines)
                                {
                                    string?extracted = ExtractDatabaseName(line);
                                    // Duplicates across profiles are skipped; the match is
                                    // case-sensitive, so names differing only in case are both
                                    // listed.
                                    if (extracted != null && !SuggestedDatabaseNames.Contains(extracted))
                                        SuggestedDatabaseNames.Add(extracted);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Two line shapes are recognised: "DatabaseName: value", split at the first colon, and any
        /// line containing "Fichier", which takes the text between the first and second '='.
        /// Examples: "DatabaseName : ACME" gives "ACME", "Fichier=C:\x.mae" gives "C:\x.mae". Blank
        /// values give null.
        /// </summary>
        private static string?ExtractDatabaseName(string line)
        {
            string trimmed = line.Trim();
            if (trimmed.StartsWith("DatabaseName", StringComparison.OrdinalIgnoreCase))
            {
                int colonIdx = trimmed.IndexOf(':');
                if (colonIdx >= 0)
                {
                    string val = trimmed.Substring(colonIdx + 1).Trim();
                    if (val.Length > 0) return val;
                }
                // A DatabaseName line without a colon or value ends the check here and is never
                // tried as a Fichier line.
                return null;
            }
            if (trimmed.Contains("Fichier", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = trimmed.Split('=');
                if (parts.Length > 1)
                {
                    string val = parts[1].Trim();
                    if (val.Length > 0) return val;
                }
            }
            return null;
        }

        private void ApiPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            Company.ApiPassword = ApiPasswordBox.Password;
        }

        private async void TestApiConnection_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_apiUrl))
            {
                System.Windows.MessageBox.Show("L'URL de l'API n'est configurée dans les réglages communs.", "URL manquante", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(Company.ApiUser))
            {
                System.Windows.MessageBox.Show("Veuillez remplir l'utilisateur API avant de tester.", "Champ manquant", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(Company.DatabaseName))
            {
                System.Windows.MessageBox.Show("Veuillez renseigner le nom de la base de données avant de tester.", "Champ manquant", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            BtnTestApi.IsEnabled = false;

            try
            {
                using var client = new HttpClient();
                string tokenEndpoint = $"{_apiUrl.TrimEnd('/')}/connect/token";
                
                var requestBody = new 
                { 
                    user = Company.ApiUser,
                    password = Company.ApiPassword,
                    database = Company.DatabaseName,
                    scope = "offline_access"
                };

                // Sent as a JSON body rather than a form post; only the status code decides the
                // outcome, and the returned token is not kept.
                var response = await client.PostAsJsonAsync(tokenEndpoint, requestBody);

                if (response.IsSuccessStatusCode)
                {
                    System.Windows.MessageBox.Show("Connexion réussie ! (Code 200 OK)\nL'API a validé vos identifiants.", "Succès", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    System.Windows.MessageBox.Show("Échec de l'authentification (401).\nVérifiez votre nom d'utilisateur et mot de passe.", "Erreur d'autorisation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                else
                {
                    string content = await response.Content.ReadAsStringAsync();
                    System.Windows.MessageBox.Show($"Erreur lors de la connexion.\nCode : {response.StatusCode}\nDétails : {content}", "Erreur API", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Impossible de contacter le serveur :\n{ex.Message}", "Erreur Réseau", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Re-enabled in finally so a network exception cannot leave the test button
                // disabled.
                BtnTestApi.IsEnabled = true;
            }
        }

        private async void MapDatabase_Click(object sender, RoutedEventArgs e)
        {
            if (_apiService == null || _systemInfoService == null)
            {
                System.Windows.MessageBox.Show("Le service API n'est pas disponible. Veuillez vous reconnecter.", "Erreur", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrEmpty(_sessionToken))
            {
                System.Windows.MessageBox.Show(
                    "Vous devez être connecté avec votre compte gestionnaire pour associer une base.",
                    "Session requise",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (Company.SelectedRemoteDatabaseId <= 0)
            {
                System.Windows.MessageBox.Show(
                    "Veuillez sélectionner une base distante (cloud) valide.",
                    "Attention",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // selected may be null when the ID is absent from the loaded list; the lock check is
            // then skipped and the server makes the decision.
            var selected = RemoteDatabases.FirstOrDefault(d => d.Id == Company.SelectedRemoteDatabaseId);
            if (selected != null && !selected.IsSelectable)
            {
                System.Windows.MessageBox.Show(
                    $"La base « {selected.Label} » est déjà verrouillée sur une autre machine"
                        + (string.IsNullOrWhiteSpace(selected.MachineName)
                            ? ""
                            : $" ({selected.MachineName})")
                        + ".\n\nChoisissez une base marquée « Disponible ».",
                    "Base indisponible",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(Company.DatabaseName))
            {
                System.Windows.MessageBox.Show(
                    "Veuillez saisir ou sélectionner le nom de la base locale (Sage).",
                    "Attention",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            string confirmation =
                $"Associer la base locale « {Company.DatabaseName} » à la base cloud "
                + $"« {selected?.Label ?? Company.SelectedRemoteDatabaseId.ToString()} » ?\n\n"
                + "Cette machine sera verrouillée sur cette base cloud.";

            var confirm = System.Windows.MessageBox.Show(
                confirmation,
                "Confirmer l'association",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            // Disabled during the call to prevent a double submit; the finally block restores the
            // state through UpdateButtonState, which keeps it disabled after a successful mapping.
            BtnMapDatabase.IsEnabled = false;
            try
            {
                var (success, response, error) = await _apiService.MapDatabaseAsync(_sessionToken,
                    Company.SelectedRemoteDatabaseId,
                    Company.DatabaseName);

                if (success && response != null)
                {
                    // The server's reply overwrites the local ID and name, so the saved config
                    // follows what the server actually mapped.
                    Company.SyncToken = response.SyncToken;
                    Company.SelectedRemoteDatabaseId = response.BaseId;
                    Company.RemoteDatabaseName = response.Label;
                    // Lets the caller know that the config changed on the server, independent of
                    // whether the user later saves or cancels.
                    MappingChanged = true;

                    if (selected != null)
                    {
                        // Updated locally so the list reflects the new lock without a reload.
                        selected.IsLocked = true;
                        selected.IsLockedByThisMachine = true;
                    }

                    UpdateButtonState();
                    
                    System.Windows.MessageBox.Show("Association réussie ! Cette machine est maintenant verrouillée sur la base distante sélectionnée.", 
                        "Succès", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show($"Échec de l'association : {error}", "Erreur de Mapping", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Erreur inattendue : {ex.Message}", "Erreur", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                UpdateButtonState();
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Company.DatabaseName))
            {
                System.Windows.MessageBox.Show("Le nom de la base de données est obligatoire.", "Champ manquant", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            // Setting DialogResult closes a window shown with ShowDialog; only the database name
            // is required to save.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }

    /// <summary>
    /// ConvertBack returns true only for Visible; Hidden and Collapsed both map to false.
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything that is not a bool, including null, collapses the element.
            if (value is bool b)
                return b ? Visibility.Visible : Visibility.Collapsed;
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Visibility v)
                return v == Visibility.Visible;
            return false;
        }
    }

    /// <summary>
    /// Mirror of BoolToVisibilityConverter: true hides the element, and a non-bool value shows it.
    /// </summary>
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool b)
                return b ? Visibility.Collapsed : Visibility.Visible;
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Visibility v)
                return v != Visibility.Visible;
            return false;
        }
    }
}
