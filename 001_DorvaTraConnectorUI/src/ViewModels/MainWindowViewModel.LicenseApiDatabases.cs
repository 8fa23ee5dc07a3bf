/*
 * Backs the license, API and database settings of the main window. Observable properties generated
 * by the MVVM toolkit hold the license key and status, the API credentials and the list of
 * database configurations, and relay commands act on them. Database entries are added and edited
 * through a modal DatabaseEditorWindow. The first entry in Databases supplies the database name
 * sent by both the API connection test and the license check. The constructor stores the injected
 * services, reads the service version, then starts the service status check and
 * InitializeSyncTables.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Services;
using DorvaTra.Connector.UI.Models;
using DorvaTra.Connector.UI.Views.Pages;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace DorvaTra.Connector.UI.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {

        [ObservableProperty]
        private string _licenseKey;

        /// <summary>
        /// CheckLicense replaces this text with "Vérification..." and then with a message chosen by
        /// the returned HTTP code.
        /// </summary>
        [ObservableProperty]
        private string _licenseStatusMessage = "Prêt pour la vérification.";

        /// <summary>
        /// Code read by the view. CheckLicense sets 1 for a valid key (200), 2 for pending approval
        /// (403), and 0 for rejected or failed checks (401, 404, other codes); 3 is the start value
        /// and is also used while checking and on 503.
        /// </summary>
        [ObservableProperty]
        private int _licenseStatusColor = 3;

        [ObservableProperty]
        private string _apiUser;

        [ObservableProperty]
        private string _apiPassword;

        [ObservableProperty]
        private bool _isApiEnabled;

        /// <summary>
        /// The commands below edit this list in place; TestApiConnection and CheckLicense only read
        /// its first entry.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DatabaseConfig> _databases = new ObservableCollection<DatabaseConfig>();

        // On ajoute [NotifyCanExecuteChangedFor] pour que les boutons s'activent tout seuls
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(EditDatabaseCommand))]
        [NotifyCanExecuteChangedFor(nameof(DeleteDatabaseCommand))]
        private DatabaseConfig _selectedDatabase;


        // Constructeur avec injection de dépendances
        public MainWindowViewModel(ConfigService configService, ApiService apiService, WindowsServiceManager serviceManager, IServiceProvider serviceProvider)
        {
            // The fields are assigned first so that the commands started at the end of the
            // constructor find them set.
            _configService = configService;
            _apiService = apiService;
            _serviceManager = serviceManager;
            _serviceProvider = serviceProvider;

            // --- RECUPERATION DYNAMIQUE DE LA VERSION DU SERVICE ---
            try
            {
                // The version comes from the service assembly expected next to the UI executable,
                // not from this UI assembly.
                string serviceDllPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DorvaTra.Connector.Service.dll");
                if (System.IO.File.Exists(serviceDllPath))
                {
                    AppVersion = System.Reflection.AssemblyName.GetAssemblyName(serviceDllPath).Version?.ToString(3) ?? "5.2.1";
                }
                else
                {
                    AppVersion = "5.2.1"; // Fallback si fichier introuvable (ex: en debug)
                }
            }
            catch
            {
                // Any failure reading the assembly, such as a file that is not a .NET assembly,
                // keeps the fixed version and does not stop the window from being created.
                AppVersion = "5.2.1"; // Fallback de sécurité
            }
            // --- LANCEMENT AUTOMATIQUE AU DEMARRAGE ---
            // On vérifie l'état immédiatement à l'ouverture de l'application
            CheckServiceStatusCommand.Execute(null);
            InitializeSyncTables();

        }

        /// <summary>
        /// The NotifyCanExecuteChangedFor attributes re-evaluate this check whenever
        /// SelectedDatabase changes, so the command is disabled when nothing is selected.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanEditOrDeleteDatabase))]
        private void EditDatabase()
        {
            if (SelectedDatabase == null) return;

            // The editor gets a copy, so changes made in a cancelled dialog never reach the stored
            // entry.
            var win = new DatabaseEditorWindow(new DatabaseConfig
            {
                Name = SelectedDatabase.Name,
                Server = SelectedDatabase.Server,
                Port = SelectedDatabase.Port,
                ConnectionType = SelectedDatabase.ConnectionType,
                User = SelectedDatabase.User,
                Password = SelectedDatabase.Password
            });

            if (win.ShowDialog() == true)
            {
                // On met à jour l'objet existant (l'astuce pour actualiser la liste sans bug)
                SelectedDatabase.Name = win.Database.Name;
                SelectedDatabase.Server = win.Database.Server;
                SelectedDatabase.Port = win.Database.Port;
                SelectedDatabase.ConnectionType = win.Database.ConnectionType;
                SelectedDatabase.User = win.Database.User;
                SelectedDatabase.Password = win.Database.Password;

                // On force le binding à se rafraîchir
                var temp = SelectedDatabase;
                // Removing the same object and reinserting it at its own index raises collection
                // change events, which makes bound lists redraw the row. For example, an entry at
                // index 2 is removed and put back at index 2, so the order is kept.
                var i = Databases.IndexOf(temp);
                Databases.RemoveAt(i);
                Databases.Insert(i, temp);
                // The removal can clear the selection in a bound list, so the edited entry is
                // selected again.
                SelectedDatabase = temp;
            }
        }

        [RelayCommand(CanExecute = nameof(CanEditOrDeleteDatabase))]
        private void DeleteDatabase()
        {
            if (SelectedDatabase != null)
            {
                // The entry is removed only after a Yes answer; the prompt shows its name.
                var res = MessageBox.Show($"Êtes-vous sûr de vouloir supprimer la base de données '{SelectedDatabase.Name}' ?",
                                          "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (res == MessageBoxResult.Yes)
                {
                    Databases.Remove(SelectedDatabase);
                }
            }
        }

        [RelayCommand]
        private async Task TestApiConnection()
        {
            // The URL and the user are required, but an empty password is still sent.
            if (string.IsNullOrWhiteSpace(ApiUrl) || string.IsNullOrWhiteSpace(ApiUser))
            {
                MessageBox.Show("Veuillez remplir l'URL et l'utilisateur avant de tester.", "Champs manquants", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // On prend la première base configurée pour le test (le nom du Database)
            var db = Databases.FirstOrDefault();
            // The token request needs a database name, taken only from the first entry; other
            // entries are never tested.
            if (db == null || string.IsNullOrWhiteSpace(db.Name))
            {
                MessageBox.Show("Aucune base de données configurée. Le test nécessite le nom de la base (pour le champ 'Database').", "Base manquante", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using var client = new HttpClient();
                // TrimEnd removes trailing slashes so the token path is appended after exactly one
                // slash.
                var url = ApiUrl.TrimEnd('/') + "/connect/token";

                // PostAsJsonAsync serializes this anonymous object to JSON, using these lower-case
                // property names as field names.
                var data = new
                {
                    username = ApiUser,
                    password = ApiPassword,
                    database = db.Name,
                    grant_type = "offline_access"
                };

                var response = await client.PostAsJsonAsync(url, data);

                // Any 2xx status counts as success, even though the message mentions 200.
                if (response.IsSuccessStatusCode)
                {
                    MessageBox.Show("Connexion réussie ! (Code 200 OK)\nL'API a validé vos identifiants.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    MessageBox.Show("Échec de l'authentification (401).\nVérifiez votre nom d'utilisateur et mot de passe.", "Erreur d'autorisation", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // For codes other than success and 401, the response body is shown to help
                    // diagnose the error.
                    var body = await response.Content.ReadAsStringAsync();
                    MessageBox.Show($"Erreur lors de la connexion.\nCode : {response.StatusCode}\nDétails : {body}", "Erreur API", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Network failures and invalid URLs throw instead of returning a status, and they
                // end up here.
                MessageBox.Show($"Impossible de contacter le serveur :\n{ex.Message}", "Erreur Réseau", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void AddDatabase()
        {
            // On crée une nouvelle base vide pour l'envoyer à la fenêtre
            var win = new DatabaseEditorWindow(new DatabaseConfig { Name = "Nouvelle BDD" });

            if (win.ShowDialog() == true)
            {
                Databases.Add(win.Database); // On ajoute la base à notre liste si on a validé !

                // On la sélectionne automatiquement pour plus de confort
                if (SelectedDatabase == null) SelectedDatabase = win.Database;
            }
        }

        /// <summary>
        /// This is the shared CanExecute of EditDatabase and DeleteDatabase.
        /// </summary>
        private bool CanEditOrDeleteDatabase() => SelectedDatabase != null;

        [RelayCommand]
        private async Task CheckLicense()
        {
            // 🔥 SÉCURITÉ : Vérification de la base de données
            if (Databases == null || !Databases.Any())
            {
                // The license check sends a database name, so with no entries the user is offered
                // the database page. The check stops whatever the answer.
                var result = MessageBox.Show(
                    "Attention : Aucune base de données n'est configurée.\n\n" +
                    "Pour valider la licence, le connecteur doit connaître le nom de votre base de données locale.\n\n" +
                    "Voulez-vous être redirigé vers l'onglet 'Bases de Données' pour la configurer ?",
                    "Base de données manquante",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    // Navigation happens only when the application's main window is this app's
                    // MainWindow; otherwise the dialog just closes.
                    if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
                    {
                        mainWindow.RootNavigationView.Navigate(typeof(DorvaTra.Connector.UI.Views.Pages.DatabaseSettingsPage));
                    }
                }
                return;
            }

            if (string.IsNullOrWhiteSpace(LicenseKey))
            {
                MessageBox.Show("Veuillez entrer une clé de licence.", "Clé manquante", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The status is set to the neutral code before awaiting, so the view shows progress
            // during the call.
            LicenseStatusMessage = "Vérification...";
            LicenseStatusColor = 3;
            // The list is not empty here, but the first entry's name may be null; in that case
            // "N/A" is sent.
            var firstDbName = Databases.FirstOrDefault()?.Name ?? "N/A";
            var (statusCode, response) = await _apiService.CheckLicenseAsync(LicenseKey, firstDbName);

            switch (statusCode)
            {
                case 200:
                    LicenseStatusMessage = "Valide: " + (response?.Message ?? "Succès");
                    LicenseStatusColor = 1;
                    MessageBox.Show("La clé de licence est valide et authentifiée.", "Authentification Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case 401:
                    LicenseStatusMessage = "Invalide: La clé est incorrecte.";
                    LicenseStatusColor = 0;
                    MessageBox.Show("La clé de licence est incorrecte.", "Authentification Échouée", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                case 403:
                    LicenseStatusMessage = "En attente d'approbation.";
                    LicenseStatusColor = 2;
                    MessageBox.Show("La clé de licence est en attente d'approbation.", "Authentification en Attente", MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                case 404:
                    // For 404, the server's message is shown when the response carries one.
                    var errorMessage = response?.Message ?? "Ressource introuvable.";
                    LicenseStatusMessage = "Erreur 404 : " + errorMessage;
                    LicenseStatusColor = 0;
                    MessageBox.Show($"L'API a retourné une erreur :\n\n{errorMessage}", "Erreur 404", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                // 503 keeps the neutral code 3 instead of the failure code 0.
                case 503:
                    LicenseStatusMessage = "Erreur réseau.";
                    LicenseStatusColor = 3;
                    MessageBox.Show("Impossible de se connecter au serveur d'authentification. Vérifiez votre connexion internet.", "Erreur de Connexion", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                // Any other code, including 2xx codes other than 200, is reported as an unexpected
                // error with code 0.
                default:
                    LicenseStatusMessage = $"Erreur serveur (Code: {statusCode}).";
                    LicenseStatusColor = 0;
                    MessageBox.Show($"Une erreur inattendue est survenue (Code: {statusCode}).", "Erreur API", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
            }
        }
    }
}
