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
        private readonly ConfigService _configService;
        private readonly ApiService _apiService;
        private readonly WindowsServiceManager _serviceManager;
        private readonly IServiceProvider _serviceProvider;
        private AppSettings _settings = new AppSettings();

        [ObservableProperty]
        private string _licenseKey;

        [ObservableProperty]
        private string _serviceStatusText = "Statut du service inconnu.";

        [ObservableProperty]
        private string _licenseStatusMessage = "Prêt pour la vérification.";

        /// <summary>
        /// Integer status code shared by CheckLicense: 1 for valid, 0 for invalid or error, 2 for
        /// pending approval, 3 for neutral, checking or network trouble.
        /// </summary>
        [ObservableProperty]
        private int _licenseStatusColor = 3;

        [ObservableProperty]
        private string _apiUrl;

        [ObservableProperty]
        private string _apiUser;

        [ObservableProperty]
        private string _apiPassword;

        [ObservableProperty]
        private bool _isApiEnabled;

        [ObservableProperty]
        private ObservableCollection<DatabaseConfig> _databases = new ObservableCollection<DatabaseConfig>();

        [ObservableProperty]
        private ObservableCollection<SyncModuleItem> _applicationModules = new ObservableCollection<SyncModuleItem>();

        [ObservableProperty]
        private ObservableCollection<SyncTableItem> _environmentTables = new ObservableCollection<SyncTableItem>();

        /// <summary>
        /// Tri-state master checkbox over both lists: true only when every module and every
        /// environment table is checked, false when none is, null for any mix. With both lists
        /// empty, All() holds and the box reads true.
        /// </summary>
        public bool? SelectAll
        {
            get
            {
                bool appsAllSelected = ApplicationModules.All(m => m.IsSelected);
                bool envAllSelected = EnvironmentTables.All(t => t.IsSelected);

                if (appsAllSelected && envAllSelected) return true;
                if (!ApplicationModules.Any(m => m.IsSelected) && !EnvironmentTables.Any(t => t.IsSelected)) return false;
                return null;
            }
            set
            {
                // A null from the checkbox's third state counts as "uncheck everything". Each
                // IsSelected change raises PropertyChanged, which re-raises SelectAll through the
                // handlers set up in InitializeSyncTables.
                bool isChecked = value ?? false;
                foreach (var module in ApplicationModules) module.IsSelected = isChecked;
                foreach (var table in EnvironmentTables) table.IsSelected = isChecked;
            }
        }

        [ObservableProperty]
        private string _appVersion = string.Empty;
        /// <summary>
        /// Keys are the stored log level values and the strings are what the ComboBox shows. A
        /// saved level outside 2–4 has no entry here.
        /// </summary>
        public Dictionary<int, string> LogLevels { get; } = new() { { 2, "Normal (Info)" }, { 3, "Succinct (Avertissements et Erreurs)" }, { 4, "Minimum (Erreurs seulement)" } };
        [ObservableProperty]
        private int _logRetentionDays;

        // Propriété pour le ComboBox dans l'UI
        [ObservableProperty]
        private int _selectedLogLevel;

        [ObservableProperty]
        private int _overallProgress;

        [ObservableProperty]
        private string _syncLog = "Prêt à synchroniser.\n";


        // PROPRIÉTÉS MÉMOIRE POUR LA PROGRESSION INDIVIDUELLE
        [ObservableProperty]
        private int _currentItemProgress;

        [ObservableProperty]
        private string _currentItemText = "Élément en cours : -";

        // On ajoute [NotifyCanExecuteChangedFor] pour que les boutons s'activent tout seuls
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(EditDatabaseCommand))]
        [NotifyCanExecuteChangedFor(nameof(DeleteDatabaseCommand))]
        private DatabaseConfig _selectedDatabase;

        [ObservableProperty]
        private bool _isServiceRunning;

        /// <summary>
        /// Tri-state box for the environment tables only. It reads true when the list is empty,
        /// because All() holds on an empty sequence.
        /// </summary>
        public bool? SelectAllEnvironment
        {
            get
            {
                if (EnvironmentTables.All(t => t.IsSelected)) return true;
                if (EnvironmentTables.All(t => !t.IsSelected)) return false;
                return null;
            }
            set
            {
                bool isChecked = value ?? false;
                foreach (var table in EnvironmentTables)
                {
                    table.IsSelected = isChecked;
                }
            }
        }

        [ObservableProperty]
        private string _serviceStatusColor = "Gray"; // Gris = Inconnu


        // Constructeur avec injection de dépendances
        public MainWindowViewModel(ConfigService configService, ApiService apiService, WindowsServiceManager serviceManager, IServiceProvider serviceProvider)
        {
            _configService = configService;
            _apiService = apiService;
            _serviceManager = serviceManager;
            _serviceProvider = serviceProvider;

            // --- RECUPERATION DYNAMIQUE DE LA VERSION DU SERVICE ---
            try
            {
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
                // Any failure reading the assembly, such as a file that is not a valid assembly,
                // falls back to the same fixed text rather than stopping the window from being
                // built.
                AppVersion = "5.2.1"; // Fallback de sécurité
            }
            // --- LANCEMENT AUTOMATIQUE AU DEMARRAGE ---
            // On vérifie l'état immédiatement à l'ouverture de l'application
            CheckServiceStatusCommand.Execute(null);
            // Must run in the constructor so both checkbox lists exist before the view binds to
            // them. The status check above is not awaited, so its result can arrive after
            // construction finishes.
            InitializeSyncTables();

        }

        /// <summary>
        /// Only the "database selected" rule gates the button. The empty-selection case is checked
        /// inside, because the command is not re-evaluated when checkboxes change.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanForceSync))]
        private async Task ForceSync()
        {
            // 1. Vérifications préliminaires
            if (SelectedDatabase == null)
            {
                MessageBox.Show("Veuillez sélectionner une base de données cible.", "Aucune base sélectionnée", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // On récupère les tables sélectionnées avec une requête LINQ 2 en 1 (Distinct pour éviter les doublons)
            var allTablesToPush = ApplicationModules.Where(m => m.IsSelected).SelectMany(m => m.Tables)
                .Concat(EnvironmentTables.Where(t => t.IsSelected).Select(t => t.Name ?? string.Empty))
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct()
                .ToList();

            // Empty names are filtered out above. A module list with only blanks therefore also
            // ends up here.
            if (!allTablesToPush.Any())
            {
                MessageBox.Show("Veuillez sélectionner au moins un module ou une table à synchroniser.", "Aucune sélection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 2. Demande de confirmation stricte
            var confirm = MessageBox.Show(
                $"Vous êtes sur le point de lancer une synchronisation forcée sur la base '{SelectedDatabase.Name}' pour {allTablesToPush.Count} table(s).\n\n" +
                "Cette opération va ÉCRASER les données sur le serveur distant.\n\n" +
                "Êtes-vous sûr de vouloir continuer ?",
                "Confirmation de Synchronisation Forcée",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes) return;

            // 3. Lancement physique
            SyncLog = string.Empty;
            // One builder collects every log line and SyncLog is reassigned with its whole text
            // each time, so the bound TextBox always shows the full log.
            var logBuilder = new System.Text.StringBuilder();
            logBuilder.AppendLine($"[{DateTime.Now:T}] Lancement de la synchronisation forcée...");
            logBuilder.AppendLine($"Tables sélectionnées ({allTablesToPush.Count}) : {string.Join(", ", allTablesToPush)}");
            SyncLog = logBuilder.ToString();

            // --- MISE EN PLACE DU PROGRES REPORT ---
            var progress = new Progress<SyncProgressReport>(report =>
            {
                // Mise à jour des logs
                if (!string.IsNullOrEmpty(report.LogMessage))
                {
                    logBuilder.AppendLine($"[{DateTime.Now:T}] {report.LogMessage}");
                    SyncLog = logBuilder.ToString();
                }

                // A null text leaves the current item label as it is, while an empty string clears
                // it. Both progress values are applied on every report.
                if (report.CurrentItemText != null)
                    CurrentItemText = report.CurrentItemText;

                // Mise à jour de la progression
                CurrentItemProgress = report.CurrentItemProgress;
                OverallProgress = report.OverallProgress;
            });

            try
            {
                // 4. Lancement du cerveau Core
                var _logger = _serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SyncService>>();
                // A new SyncService is built for each run, with the logger taken from the
                // container. The licence key is passed as the API key, and null becomes empty.
                var syncService = new DorvaTra.Connector.Core.Services.SyncService(_serviceManager, _apiService, _logger);
                var cleanApiKey = LicenseKey ?? string.Empty;
                await syncService.ExecuteForceSyncAsync(SelectedDatabase, allTablesToPush, progress, cleanApiKey);
            }
            catch (Exception ex)
            {
                // Errors are only appended to the log. The progress bars keep whatever value they
                // last reached.
                logBuilder.AppendLine($"[{DateTime.Now:T}] ERREUR FATALE dans le ViewModel : {ex.Message}");
                SyncLog = logBuilder.ToString();
            }




        }

        /// <summary>
        /// Builds both selection lists once. Modules can share tables (SuiviMO and SuiviHeureSup
        /// appear in Chantiers and Interventions), so the same name can come from several sources.
        /// ForceSync removes the duplicates with Distinct.
        /// </summary>
        private void InitializeSyncTables()
        {
            // --- 1. LE CATALOGUE DES MODULES ---
            // Ce dictionnaire contient les noms des modules et leurs tables SQL exactes
            var moduleCatalog = new Dictionary<string, List<string>>
    {
        {
            "Clients", new List<string> { 
                "ClientDef",            // En-tête Client (Code, Nom, Adresse principale) 
                "ClientAdr"             // Adresses supplémentaires de facturation/livraison 
            }
        },
        {
            "Eléments", new List<string> { 
                "ElementDef",           // Fiche article principale (Réf, Libellé, Prix) 
                "ElementCompo",         // Composition de l'ouvrage (Main d'œuvre + Fournitures) 
                "ElementEntretien",     // Gammes d'entretien liées aux ouvrages
                "ElementFrais",         // Sous-détail des frais de déplacement
                "ElementMat",           // Matériaux spécifiques rattachés à un élément
                "ElementMvtStock",      // Historique détaillé des entrées/sorties de stock
                "ElementPrixAchat",     // Grille tarifaire personnalisée par fournisseur
                "ElementRemp",          // "En l'absence de" : Produits de remplacement possibles
                "ElementStock",         // État du stock en temps réel par dépôt
                "ElementSuppr",         // Produits supprimés et non visibles
                "ElementTxtStd",        // Textes standards pour les documents
                "ElementTxtStdCrit",    // Critères d'application des textes standards
                "ElementTxtStdLig"      // Lignes de texte des modèles standards
            }
        },
        {
            "Commandes", new List<string> { 
                "Commande",             // En-tête de la commande client
                "CommandeLigne",        // Détail des lignes de la commande
                "CommandeComplement",   // Infos bancaires et commerciales associées
                "CommandePoste",        // Postes de travail affectés à la commande
                "CommandeFrais",        // Frais de gestion et de transport
                "CommandeFraisLigne"    // Détail des frais par unité
            }
        },
        {
            "Bons de Livraison", new List<string> { 
                "BonLivraison",         // En-tête du BL généré
                "BonLivraisonLigne",    // Articles livrés
                "BonLivraisonComplement", // Conditions de règlement du bon
                "BonLivraisonPoste",    // Ventilation du temps de pose
                "BonLivraisonFrais",    // Frais annexes du dossier
                "BonLivraisonFraisLigne" // Détail ligne par ligne des frais 
            }
        },
        {
            "Devis", new List<string> { 
                "Devis",                // En-tête d'offre commerciale
                "DevisLigne",           // Articles proposés au client
                "DevisComplement",      // Infos de pied de page et banque
                "DevisPoste",           // Postes de travail pour le devis
                "DevisFrais",           // Frais de structure du devis
                "DevisFraisLigne"       // Détail du calcul des frais
            }
        },
        {
            "Factures", new List<string> { 
                "Facture",              // En-tête de la facture de vente
                "FactureLigne",         // Articles facturés
                "FacturePoste",         // Ventilation de la main d'œuvre
                "FactureFrais",         // Frais de facturation
                "FactureFraisLigne",    // Détail des frais
                "FactureComplement",    // Accompte initial déduit ou infos de règlement
                "FinancRgl",            // Registre de suivi des règlements reçus
                "FinancEcheancier"      // Échéancier des paiements associés 
            }
        },
        {
            "Chantiers", new List<string> { 
                "ChantierDef",          // Définition globale du chantier
                "ChantierVar",          // Variables complémentaires du dossier
                "ChantierFrais",        // Frais spécifiques au chantier
                "SuiviMO",              // Suivi du temps passé par les techniciens
                "SuiviConso",           // Consommation réelle des matériaux
                "SuiviHeureSup",        // Heures supplémentaires pointées
                "SuiviLibelle",         // Libellés associés aux interventions
                "SuiviHisto",           // Historique des modifications du suivi
                "SuiviPrev"             // Prévisionnels de chantier
            }
        },
        {
            "Contrats", new List<string> { 
                "Contrat",              // En-tête du contrat
                "ContratGar",           // Périodes de garantie contractuelle
                "ContratGarLigne",      // Articles couverts par la garantie
                "ContratInterv",        // Planification des interventions du contrat
                "ContratIntervLigne",   // Détail des préstations incluses
                "ContratPR"             // Pièces de rechange prévues au contrat
            }
        },
        {
            "Contrats Type", new List<string> { 
                "ContratType",          // En-tête du modèle de contrat
                "ContratTypeInterv",    // Interventions standards du modèle
                "ContratTypeIntervLigne", // Détail des actions du modèle
                "ContratTypePR"         // Pièces standards du modèle
            }
        },
        {
            "Interventions", new List<string> { 
                "Interv",               // En-tête du bon d'intervention/SAV
                "IntervLigne",          // Actions réalisées lors de la visite
                "PlanningSAV",          // Créneaux horaires des techniciens
                "SuiviMO",              // Temps de main d'œuvre consommé
                "SuiviHeureSup"         // Heures de nuit ou supplémentaires
            }
        },
        {
            "Acomptes", new List<string> { 
                "Acompte",              // Suivi des demandes d'acompte client
                "AcompteDocAsso"        // Documents liés (Commande ou Facture)
            }
        }
    };

            // --- 2. CRÉATION DES ITEMS AVEC SYNCHRONISATION ---
            foreach (var entry in moduleCatalog)
            {
                // Each module keeps a reference to its catalog list. ForceSync sends these names
                // as they are, so they must match the source table names exactly.
                var newModule = new SyncModuleItem
                {
                    Name = entry.Key,
                    Tables = entry.Value
                };

                // Cette ligne magique déclenche OnPropertyChanged("SelectAll")
                // dès que tu coches/décoches le module dans la vue
                newModule.PropertyChanged += (s, e) => OnPropertyChanged(nameof(SelectAll));

                ApplicationModules.Add(newModule);
            }

            // --- 3. LE CATALOGUE DES TABLES ORPHELINES (Environnement) ---
            // Ces tables n'appartiennent à aucun département spécifique
            var environmentTablesList = new List<string>
    {
        "Civilite", 
        "CodeTaxe", 
        "Configtaxe", 
        "CorresPaye", 
        "DecUnit", 
        "DefPostes",    // Postes de travail de la société
        "DefSte", 
        "DefSteCompta", // Paramètres comptables
        "DeviseE", 
        "EtatInt",      // États d'intervention
        "Fabricant", 
        "FamilleArticle", 
        "FamilleOuvrage",
        "FinancModeReg", 
        "FinancModeRegLig", 
        "FinancRepart",
        "Fournisseur", 
        "Groupe",       // Groupes d'utilisateurs et droits
        "HeureSup", 
        "JFeriesHebdo", 
        "Monnaies", 
        "ModesReg", 
        "Pays", 
        "PriorInt",     // Priorités d'intervention
        "Representant", 
        "Salarie",      // Techniciens
        "SecteurGeo",   // Zones géographiques
        "SousTraitant", 
        "SysVues",      // Vues SQL système
        "SysProperties", // Propriétés de l'application
        "SysFiltres", 
        "SysFiltresListe", 
        "RubPayeChant", 
        "RubPayeSal", 
        "RubriquePaye", 
        "Tva", 
        "DernierCode",   // Compteurs de numérotation
        "SysVersions"    // Versionning de la base (sys_versions)
    };

            // Environment tables notify both the environment box and the master box, since each
            // one's state depends on these items.
            foreach (var name in environmentTablesList)
            {
                var newTable = new SyncTableItem { Name = name };
                newTable.PropertyChanged += (s, e) =>
                {
                    OnPropertyChanged(nameof(SelectAllEnvironment));
                    OnPropertyChanged(nameof(SelectAll));
                };
                EnvironmentTables.Add(newTable);
            }
        }

        // Fonction qui détermine si on a le droit de cliquer sur Sync
        private bool CanForceSync()
        {
            return SelectedDatabase != null;
        }

        [RelayCommand(CanExecute = nameof(CanEditOrDeleteDatabase))]
        private void EditDatabase()
        {
            if (SelectedDatabase == null) return;

            // The dialog edits a copy, so cancelling leaves the listed object unchanged. Values
            // are copied back onto the existing instance only when the dialog returns true.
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
                // Removing and reinserting the same instance at the same index raises collection
                // change events, so the list redraws fields that may not send their own
                // notifications. The removal can clear the selection, so it is set again
                // afterwards.
                var i = Databases.IndexOf(temp);
                Databases.RemoveAt(i);
                Databases.Insert(i, temp);
                SelectedDatabase = temp;
            }
        }

        [RelayCommand(CanExecute = nameof(CanEditOrDeleteDatabase))]
        private void DeleteDatabase()
        {
            if (SelectedDatabase != null)
            {
                var res = MessageBox.Show($"Êtes-vous sûr de vouloir supprimer la base de données '{SelectedDatabase.Name}' ?",
                                          "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (res == MessageBoxResult.Yes)
                {
                    // After removal the selection is left to the list control. If it becomes null,
                    // edit and delete turn off through NotifyCanExecuteChangedFor.
                    Databases.Remove(SelectedDatabase);
                }
            }
        }

        [RelayCommand]
        private async Task TestApiConnection()
        {
            if (string.IsNullOrWhiteSpace(ApiUrl) || string.IsNullOrWhiteSpace(ApiUser))
            {
                MessageBox.Show("Veuillez remplir l'URL et l'utilisateur avant de tester.", "Champs manquants", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // On prend la première base configurée pour le test (le nom du Database)
            var db = Databases.FirstOrDefault();
            if (db == null || string.IsNullOrWhiteSpace(db.Name))
            {
                MessageBox.Show("Aucune base de données configurée. Le test nécessite le nom de la base (pour le champ 'Database').", "Base manquante", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using var client = new HttpClient();
                var url = ApiUrl.TrimEnd('/') + "/connect/token";

                var data = new
                {
                    username = ApiUser,
                    password = ApiPassword,
                    database = db.Name,
                    grant_type = "offline_access"
                };

                // The body is sent as JSON, not form-encoded. A 2xx is reported as success, and
                // 401 gets its own message. Any other status shows the raw response body.
                var response = await client.PostAsJsonAsync(url, data);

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
                    var body = await response.Content.ReadAsStringAsync();
                    MessageBox.Show($"Erreur lors de la connexion.\nCode : {response.StatusCode}\nDétails : {body}", "Erreur API", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Network failures, bad URLs and timeouts all end up here, so the message reports
                // the exception text as it is.
                MessageBox.Show($"Impossible de contacter le serveur :\n{ex.Message}", "Erreur Réseau", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        [RelayCommand]
        private async Task StartService()
        {
            ServiceStatusText = "Démarrage en cours...";
            ServiceStatusColor = "Orange";
            try
            {
                bool success = await _serviceManager.StartServiceAsync();
                // A false result is turned into an exception so the same catch shows the message
                // and refreshes the status.
                if (!success) throw new Exception("Le service n'a pas pu démarrer (droits admin requis ?).");

                await CheckServiceStatus(); // On met à jour l'affiche
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur : {ex.Message}", "Echec du démarrage", MessageBoxButton.OK, MessageBoxImage.Error);
                await CheckServiceStatus(); // On remet à jour au cas où
            }
        }

        [RelayCommand]
        private async Task StopService()
        {
            ServiceStatusText = "Arrêt en cours...";
            ServiceStatusColor = "Orange";
            try
            {
                bool success = await _serviceManager.StopServiceAsync();
                if (!success) throw new Exception("Le service n'a pas pu s'arrêter.");

                await CheckServiceStatus(); // On met à jour l'affiche
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur : {ex.Message}", "Echec de l'arrêt", MessageBoxButton.OK, MessageBoxImage.Error);
                await CheckServiceStatus(); // On remet à jour
            }
        }

        [RelayCommand]
        private async Task CheckServiceStatus()
        {
            try
            {
                var status = await _serviceManager.GetStatusAsync();

                // Matches on the status name as text, so "Running" and "Stopped" must match the
                // enum member names exactly. Any other state, such as a pending one, is shown
                // upper-cased in orange.
                switch (status.ToString())
                {
                    case "Running":
                        ServiceStatusText = "SERVICE ACTIF";
                        ServiceStatusColor = "Green";
                        IsServiceRunning = true;
                        break;
                    case "Stopped":
                        ServiceStatusText = "SERVICE ARRÊTÉ";
                        ServiceStatusColor = "#e74c3c";
                        IsServiceRunning = false;
                        break;
                    default:
                        ServiceStatusText = status.ToString().ToUpper();
                        ServiceStatusColor = "Orange";
                        IsServiceRunning = false;
                        break;
                }
            }
            catch
            {
                ServiceStatusText = "INCONNU";
                ServiceStatusColor = "Gray";
                IsServiceRunning = false;
            }
        }

        [RelayCommand]
        private async Task RestartService()
        {
            // No try here, unlike start and stop. An exception from the restart call is not caught
            // by this method, and the status refresh below is then skipped.
            ServiceStatusText = "Tentative de redémarrage du service...";

            var success = await _serviceManager.RestartServiceAsync();
            if (success)
            {
                MessageBox.Show("Le service 'DorvaTraService' a été redémarré avec succès.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Impossible de redémarrer le service. Assurez-vous que l'application est lancée avec les droits d'administrateur.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            await CheckServiceStatus();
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

        private bool CanEditOrDeleteDatabase() => SelectedDatabase != null;

        [RelayCommand]
        private async Task LoadConfiguration()
        {
            // _settings is replaced by the loaded object. Settings this view does not edit are
            // kept in it and written back on save.
            _settings = await _configService.LoadConfigAsync();

            LicenseKey = _settings.LicenseKey;
            SelectedLogLevel = _settings.LogLevel;
            LogRetentionDays = _settings.LogRetentionDays;
            IsApiEnabled = _settings.ApiSettings.IsEnabled;
            ApiUrl = _settings.ApiSettings.Url;
            ApiUser = _settings.ApiSettings.User;
            ApiPassword = _settings.ApiSettings.Password;

            // Only the dictionary values are kept, so the order of the list follows the
            // dictionary's order. The original keys are dropped and rebuilt on save.
            Databases.Clear();
            foreach (var db in _settings.Databases.Values)
            {
                Databases.Add(db);
            }
            // Selects the first base, or null when none exist, which turns off sync, edit and
            // delete.
            SelectedDatabase = Databases.FirstOrDefault();
        }

        [RelayCommand]
        private async Task SaveConfiguration()
        {
            _settings.LicenseKey = LicenseKey ?? string.Empty;
            _settings.LogLevel = SelectedLogLevel;
            _settings.LogRetentionDays = LogRetentionDays;

            _settings.ApiSettings.IsEnabled = IsApiEnabled;
            _settings.ApiSettings.Url = ApiUrl ?? string.Empty;
            _settings.ApiSettings.User = ApiUser ?? string.Empty;
            _settings.ApiSettings.Password = ApiPassword ?? string.Empty;

            // Keys are renumbered from the list order every time, for example three bases become
            // database_1, database_2 and database_3, whatever keys were loaded.
            _settings.Databases.Clear();
            int dbIndex = 1;
            foreach (var db in Databases)
            {
                _settings.Databases[$"database_{dbIndex++}"] = db;
            }

            // The success box always appears once the save call returns. Exceptions from saving
            // are not caught here.
            await _configService.SaveConfigAsync(_settings);

            MessageBox.Show("Configuration sauvegardée avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        [RelayCommand]
        private async Task SaveAndQuitConfiguration()
        {
            // On réutilise la logique de sauvegarde existante
            await SaveConfiguration();

            // On ferme l'intégralité de l'application proprement
            System.Windows.Application.Current.Shutdown();
        }

        [RelayCommand]
        private async Task CheckLicense()
        {
            // 🔥 SÉCURITÉ : Vérification de la base de données
            if (Databases == null || !Databases.Any())
            {
                var result = MessageBox.Show(
                    "Attention : Aucune base de données n'est configurée.\n\n" +
                    "Pour valider la licence, le connecteur doit connaître le nom de votre base de données locale.\n\n" +
                    "Voulez-vous être redirigé vers l'onglet 'Bases de Données' pour la configurer ?",
                    "Base de données manquante",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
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

            LicenseStatusMessage = "Vérification...";
            LicenseStatusColor = 3;
            // Only the first configured base is sent, never the selected one. Because of the guard
            // above it always exists, though its name may be null, which becomes "N/A".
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
                    var errorMessage = response?.Message ?? "Ressource introuvable.";
                    LicenseStatusMessage = "Erreur 404 : " + errorMessage;
                    LicenseStatusColor = 0;
                    MessageBox.Show($"L'API a retourné une erreur :\n\n{errorMessage}", "Erreur 404", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                // Here 503 is shown as a network problem with the neutral colour rather than as a
                // server error.
                case 503:
                    LicenseStatusMessage = "Erreur réseau.";
                    LicenseStatusColor = 3;
                    MessageBox.Show("Impossible de se connecter au serveur d'authentification. Vérifiez votre connexion internet.", "Erreur de Connexion", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                default:
                    LicenseStatusMessage = $"Erreur serveur (Code: {statusCode}).";
                    LicenseStatusColor = 0;
                    MessageBox.Show($"Une erreur inattendue est survenue (Code: {statusCode}).", "Erreur API", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
            }
        }
    }
}
