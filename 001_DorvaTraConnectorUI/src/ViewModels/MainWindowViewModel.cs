/*
 * Connects the main configuration window to the settings file, the central API and the local
 * Windows service. LoadConfiguration replaces the shared AppSettings object and copies it into
 * bindable properties, then may run a silent legacy migration and revalidate the stored session,
 * which refreshes the cloud database list and the company quota. Property changes and company
 * edits raise a dirty flag, and ForceSync offers to save before it runs. A forced sync copies the
 * selected tables, runs an image pass and then acknowledges the result to the API, writing each
 * step into SyncLog. Separate commands start, stop, restart and poll the background service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Models.Api;
using DorvaTra.Connector.Core.Services;
using DorvaTra.Connector.UI.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace DorvaTra.Connector.UI.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        private readonly ConfigService _configService;
        private readonly ApiService _apiService;
        private readonly WindowsServiceManager _serviceManager;
        private readonly LegacyMigrationService _legacyMigrationService;
        /// <summary>
        /// Resolves services on demand: the sync, image sync, system information and logger
        /// services are fetched only when a forced sync, a company editor or a failed migration
        /// needs them.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Shared by every load, save, schedule method and forced sync. It alone holds the weekly
        /// schedule, which has no bindable property. LoadConfiguration replaces the whole object,
        /// so values set here before loading are discarded.
        /// </summary>
        private AppSettings _settings = new();
        /// <summary>
        /// Empty means signed out: IsLoggedIn is derived from it on load, and
        /// LoadRemoteDatabasesAsync will not call the API without it.
        /// </summary>
        private string _sessionToken = string.Empty;
        /// <summary>
        /// True while LoadConfiguration copies stored values into properties, so those assignments
        /// are not counted as user edits by the PropertyChanged hook or MarkDirty.
        /// </summary>
        private bool _isLoadingConfig;
        /// <summary>
        /// Set by the PropertyChanged hook and by MarkDirty. It is cleared by a completed save or a
        /// load. ForceSync reads it to decide whether to ask about saving first.
        /// </summary>
        private bool _hasUnsavedChanges;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(WelcomeMessage))]
        private string _managerEmail = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(WelcomeMessage))]
        private string _userDisplayName = string.Empty;

        [ObservableProperty]
        private int _managerLicenceId;

        [ObservableProperty]
        private string _loginStatusMessage = "Prêt à se connecter.";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasLoginError))]
        private string _loginErrorMessage = string.Empty;

        /// <summary>
        /// A message made only of whitespace counts as no error.
        /// </summary>
        public bool HasLoginError => !string.IsNullOrWhiteSpace(LoginErrorMessage);

        [ObservableProperty]
        private bool _isAuthenticating;

        /// <summary>
        /// Re-evaluates CanLogin, so the login command is disabled while a request is in flight and
        /// a second login cannot start concurrently.
        /// </summary>
        partial void OnIsAuthenticatingChanged(bool value) => LoginCommand.NotifyCanExecuteChanged();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(WelcomeMessage))]
        private bool _isLoggedIn;

        /// <summary>
        /// Prefers the display name and falls back to the email. For example, with an empty display
        /// name and the email "x", the text is "Bienvenue x". With both empty it is just
        /// "Bienvenue", and it is empty whenever the user is signed out.
        /// </summary>
        public string WelcomeMessage
        {
            get
            {
                if (!IsLoggedIn) return string.Empty;
                var name = !string.IsNullOrWhiteSpace(UserDisplayName) ? UserDisplayName : ManagerEmail;
                return !string.IsNullOrWhiteSpace(name) ? "Bienvenue " + name : "Bienvenue";
            }
        }

        /// <summary>
        /// Filled by LoadRemoteDatabasesAsync and emptied on sign-out. Its count feeds the quota in
        /// CanAddCompany, and each company editor receives a copy of the list.
        /// </summary>
        public ObservableCollection<RemoteDatabase> RemoteDatabases { get; set; } = new();

        [ObservableProperty]
        private string _remoteDatabasesStatus = string.Empty;

        /// <summary>
        /// These defaults last only until LoadConfiguration overwrites them with the stored global
        /// connection settings.
        /// </summary>
        [ObservableProperty]
        private string _globalDbServer = ".\\SAGEBAT";

        [ObservableProperty]
        private string _globalDbPort = "1433";

        [ObservableProperty]
        private string _globalDbConnectionType = "0";

        /// <summary>
        /// Exposes the string-typed connection type as an index for a selector, and text that does
        /// not parse reads as 0. The setter raises IsGlobalSqlAuth itself because no attribute
        /// links that property to GlobalDbConnectionType, which is also why LoadConfiguration
        /// raises both names by hand.
        /// </summary>
        public int GlobalDbConnectionTypeIndex
        {
            get => int.TryParse(GlobalDbConnectionType, out var value) ? value : 0;
            set
            {
                GlobalDbConnectionType = value.ToString();
                OnPropertyChanged(nameof(GlobalDbConnectionTypeIndex));
                OnPropertyChanged(nameof(IsGlobalSqlAuth));
            }
        }

        [ObservableProperty]
        private string _globalDbUser = string.Empty;

        [ObservableProperty]
        private string _globalDbPassword = string.Empty;

        /// <summary>
        /// Only the exact text "0" counts as SQL authentication; any other stored value makes this
        /// false.
        /// </summary>
        public bool IsGlobalSqlAuth => GlobalDbConnectionType == "0";

        [ObservableProperty]
        private string _apiUrl = string.Empty;

        /// <summary>
        /// After loading, it holds the same CompanyConfig instances as _settings.Companies.
        /// SaveConfigurationCore copies them back into the settings list before writing.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<CompanyConfig> _companies = new();

        /// <summary>
        /// Holds the licence quota, taken from login or from the cloud database list. It is -1
        /// until one of those supplies a value, and CanAddCompany treats 0 or below as no limit
        /// unless cloud databases are listed.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AddCompanyToolTip))]
        [NotifyCanExecuteChangedFor(nameof(AddCompanyCommand))]
        private int _maxDatabases = -1;

        public string AddCompanyToolTip => CanAddCompany()
            ? "Ajouter une nouvelle société"
            : "Quota de sociétés atteint pour cette licence";

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(EditCompanyCommand))]
        [NotifyCanExecuteChangedFor(nameof(DeleteCompanyCommand))]
        [NotifyCanExecuteChangedFor(nameof(ForceSyncCommand))]
        private CompanyConfig? _selectedCompany;

        /// <summary>
        /// The sync catalog depends on the selected company's database name, so the module and
        /// table lists are rebuilt on every selection change, including a change to null.
        /// </summary>
        partial void OnSelectedCompanyChanged(CompanyConfig? value) => InitializeSyncTables();

        [ObservableProperty]
        private ObservableCollection<SyncModuleItem> _applicationModules = new();

        [ObservableProperty]
        private ObservableCollection<SyncTableItem> _environmentTables = new();

        [ObservableProperty]
        private int _overallProgress;

        [ObservableProperty]
        private string _syncLog = "Prêt à synchroniser.\n";

        [ObservableProperty]
        private int _currentItemProgress;

        [ObservableProperty]
        private string _currentItemText = "Élément en cours : -";

        [ObservableProperty]
        private bool _isServiceRunning;

        [ObservableProperty]
        private string _serviceStatusText = "Statut du service inconnu.";

        [ObservableProperty]
        private string _serviceStatusColor = "Gray";

        [ObservableProperty]
        private int _logRetentionDays;

        [ObservableProperty]
        private int _selectedLogLevel;

        /// <summary>
        /// The keys are the values stored in SelectedLogLevel. They coincide with the numeric
        /// Information, Warning and Error levels of Microsoft.Extensions.Logging, which the labels
        /// describe.
        /// </summary>
        public Dictionary<int, string> LogLevels { get; } = new()
        {
            { 2, "Normal (Info)" },
            { 3, "Succinct (Avertissements et Erreurs)" },
            { 4, "Minimum (Erreurs seulement)" }
        };

        [ObservableProperty]
        private string _appVersion = string.Empty;

        private readonly SyncCatalogService _syncCatalogService;

        /// <summary>
        /// LoadConfiguration replaces this with the stored interval. A stored value of zero or
        /// below falls back to 10.
        /// </summary>
        [ObservableProperty]
        private int _syncIntervalSeconds = 10;

        /// <summary>
        /// Each radio-style flag below is derived from the interval, so all four are re-raised
        /// whenever it changes.
        /// </summary>
        partial void OnSyncIntervalSecondsChanged(int value)
        {
            OnPropertyChanged(nameof(IsSyncInterval10s));
            OnPropertyChanged(nameof(IsSyncInterval1m));
            OnPropertyChanged(nameof(IsSyncInterval5m));
            OnPropertyChanged(nameof(IsSyncInterval10m));
        }

        /// <summary>
        /// These setters ignore false, because a radio group clears the buttons it deselects and
        /// only the newly checked one should change the interval. A stored interval such as 30
        /// leaves all four flags false.
        /// </summary>
        public bool IsSyncInterval10s
        {
            get => SyncIntervalSeconds == 10;
            set { if (value) SyncIntervalSeconds = 10; }
        }

        public bool IsSyncInterval1m
        {
            get => SyncIntervalSeconds == 60;
            set { if (value) SyncIntervalSeconds = 60; }
        }

        public bool IsSyncInterval5m
        {
            get => SyncIntervalSeconds == 300;
            set { if (value) SyncIntervalSeconds = 300; }
        }

        public bool IsSyncInterval10m
        {
            get => SyncIntervalSeconds == 600;
            set { if (value) SyncIntervalSeconds = 600; }
        }

        /// <summary>
        /// A slot is read as allowed (true) when there is no schedule or when the day or hour lies
        /// outside the grid. An unconfigured grid therefore places no restriction.
        /// </summary>
        public bool GetScheduleSlot(int day, int hour)
        {
            if (_settings.Schedule == null || day >= _settings.Schedule.Count) return true;
            if (hour >= _settings.Schedule[day].Count) return true;
            return _settings.Schedule[day][hour];
        }

        /// <summary>
        /// Out-of-range slots are ignored without error. A change that is stored here marks the
        /// configuration dirty, except during loading.
        /// </summary>
        public void SetScheduleSlot(int day, int hour, bool value)
        {
            if (_settings.Schedule == null || day >= _settings.Schedule.Count) return;
            if (hour >= _settings.Schedule[day].Count) return;
            _settings.Schedule[day][hour] = value;
            MarkDirty();
        }

        /// <summary>
        /// Overwrites every hour of every day in the shared grid in place, and the change is
        /// written by the next save.
        /// </summary>
        public void SetAllScheduleSlots(bool value)
        {
            if (_settings.Schedule == null) return;
            foreach (var day in _settings.Schedule)
                for (int i = 0; i < day.Count; i++) day[i] = value;
        }

        /// <summary>
        /// Clears all hours of grid rows 5 and 6. A grid with fewer rows skips the rows it does not
        /// have.
        /// </summary>
        public void BlockWeekends()
        {
            if (_settings.Schedule == null) return;
            foreach (int weekDay in new[] { 5, 6 })
            {
                if (weekDay >= _settings.Schedule.Count) continue;
                for (int hour = 0; hour < _settings.Schedule[weekDay].Count; hour++)
                    _settings.Schedule[weekDay][hour] = false;
            }
        }

        /// <summary>
        /// Gives a three-state header: true when every module and environment table is selected,
        /// false when none is, and null for a mix. With both collections empty, All returns true,
        /// so the header reads as checked.
        /// </summary>
        public bool? SelectAll
        {
            get
            {
                var allAppSelected = ApplicationModules.All(m => m.IsSelected);
                var allEnvSelected = EnvironmentTables.All(t => t.IsSelected);
                if (allAppSelected && allEnvSelected) return true;

                var noneSelected = !ApplicationModules.Any(m => m.IsSelected)
                                   && !EnvironmentTables.Any(t => t.IsSelected);
                if (noneSelected) return false;
                return null;
            }
            // A null value from a three-state checkbox is treated as false, so cycling to the
            // indeterminate state clears every module and table.
            set
            {
                bool val = value ?? false;
                foreach (var module in ApplicationModules)
                    module.IsSelected = val;
                foreach (var table in EnvironmentTables)
                    table.IsSelected = val;
            }
        }

        /// <summary>
        /// Covers only the environment tables. An empty list reads as true, because the first All
        /// check succeeds on no items.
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
                bool val = value ?? false;
                foreach (var table in EnvironmentTables)
                    table.IsSelected = val;
            }
        }

        /// <summary>
        /// Dependencies arrive through dependency injection. Setup then reads the displayed
        /// version, hooks quota refreshes to company changes, polls the service, builds the initial
        /// table lists and starts dirty tracking.
        /// </summary>
        public MainWindowViewModel(ConfigService configService, ApiService apiService, WindowsServiceManager serviceManager, LegacyMigrationService legacyMigrationService, SyncCatalogService syncCatalogService, IServiceProvider serviceProvider)
        {
            _configService = configService;
            _apiService = apiService;
            _serviceManager = serviceManager;
            _legacyMigrationService = legacyMigrationService;
            _syncCatalogService = syncCatalogService;
            _serviceProvider = serviceProvider;

            try
            {
                // The displayed version comes from the service assembly next to the executable,
                // limited to three components. If the file is missing, has no version or cannot be
                // read, the fixed fallback string is shown.
                var serviceDllPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DorvaTra.Connector.Service.dll");
                AppVersion = File.Exists(serviceDllPath)
                    ? AssemblyName.GetAssemblyName(serviceDllPath).Version?.ToString(3) ?? "5.5.8"
                    : "5.5.8";
            }
            catch { AppVersion = "5.5.8"; }

            // Adding or removing a company changes the count that CanAddCompany compares with the
            // quota, so the command state and tooltip are refreshed.
            Companies.CollectionChanged += (_, _) =>
            {
                AddCompanyCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(AddCompanyToolTip));
            };

            // Starts an asynchronous status poll without waiting for it, so the status text fills
            // in after construction returns.
            CheckServiceStatusCommand.Execute(null);
            // Runs before any settings are loaded, so the catalog is looked up with no company
            // name until LoadConfiguration rebuilds the lists.
            InitializeSyncTables();

            // Only these properties count as user edits here. Company and schedule edits go
            // through MarkDirty instead, and everything is ignored while _isLoadingConfig is true.
            PropertyChanged += (_, e) =>
            {
                if (_isLoadingConfig) return;
                switch (e.PropertyName)
                {
                    case nameof(SelectedLogLevel):
                    case nameof(LogRetentionDays):
                    case nameof(GlobalDbPassword):
                    case nameof(GlobalDbServer):
                    case nameof(GlobalDbPort):
                    case nameof(GlobalDbUser):
                    case nameof(GlobalDbConnectionType):
                    case nameof(ApiUrl):
                    case nameof(SyncIntervalSeconds):
                        _hasUnsavedChanges = true;
                        break;
                }
            };
        }

        private void MarkDirty()
        {
            if (!_isLoadingConfig) _hasUnsavedChanges = true;
        }

        /// <summary>
        /// Each editor receives the current API URL, session token and a copy of the cloud database
        /// list taken at the moment of opening.
        /// </summary>
        private CompanyEditorWindow CreateCompanyEditor(CompanyConfig company) => new(
            company,
            ApiUrl,
            _apiService,
            _serviceProvider.GetRequiredService<SystemInfoService>(),
            _sessionToken,
            RemoteDatabases.ToList());

        /// <summary>
        /// A new company is only added in memory and marked dirty. If the editor reports a changed
        /// cloud mapping, the whole configuration is saved at once and the cloud list is reloaded
        /// so the linked labels and quota are current.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanAddCompany))]
        private async Task AddCompany()
        {
            var editor = CreateCompanyEditor(new CompanyConfig());
            if (editor.ShowDialog() == true)
            {
                Companies.Add(editor.Company);
                // The new company is auto-selected only when nothing was selected, which also
                // rebuilds the sync tables for it.
                if (SelectedCompany == null) SelectedCompany = editor.Company;
                MarkDirty();

                if (editor.MappingChanged)
                {
                    await SaveConfigurationCore();
                    await LoadRemoteDatabasesAsync();
                }
            }
        }

        /// <summary>
        /// The editor works on a clone, so cancelling leaves the selected company untouched. On
        /// confirmation, the edited values are copied back into the same instance that Companies
        /// and _settings share.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanEditOrDeleteCompany))]
        private async Task EditCompany()
        {
            if (SelectedCompany == null) return;
            var editor = CreateCompanyEditor(SelectedCompany.Clone());
            if (editor.ShowDialog() == true)
            {
                SelectedCompany.CopyFrom(editor.Company);
                var current = SelectedCompany;
                // Removing and reinserting at the same index raises collection-change events, so
                // the bound list redraws the row. Selection is assigned again afterwards because
                // removing the item from a bound list can clear it.
                int index = Companies.IndexOf(current);
                Companies.RemoveAt(index);
                Companies.Insert(index, current);
                SelectedCompany = current;
                MarkDirty();

                if (editor.MappingChanged)
                {
                    await SaveConfigurationCore();
                    await LoadRemoteDatabasesAsync();
                }
            }
        }

        /// <summary>
        /// Deletion changes only the in-memory list after confirmation; the settings file changes
        /// on the next save.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanEditOrDeleteCompany))]
        private void DeleteCompany()
        {
            if (SelectedCompany == null) return;
            if (MessageBox.Show($"Êtes-vous sûr de vouloir supprimer la société '{SelectedCompany.DatabaseName}' ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                Companies.Remove(SelectedCompany);
                MarkDirty();
            }
        }

        /// <summary>
        /// When cloud databases are listed, the limit is the larger of the quota and their count.
        /// For example, a quota of 2 with 3 listed databases allows 3 companies, and a quota of 0
        /// with 4 listed allows 4. With none listed, the raw quota applies and 0 or below means
        /// unlimited.
        /// </summary>
        private bool CanAddCompany()
        {
            int effectiveMax = RemoteDatabases.Count > 0
                ? (MaxDatabases > 0 ? Math.Max(MaxDatabases, RemoteDatabases.Count) : RemoteDatabases.Count)
                : MaxDatabases;

            return effectiveMax <= 0 || Companies.Count < effectiveMax;
        }

        private bool CanEditOrDeleteCompany() => SelectedCompany != null;

        /// <summary>
        /// Runs in a fixed order: optional save, table selection, confirmation, table copy, image
        /// pass, then acknowledgement to the API. A failure at the copy or acknowledgement step
        /// stops the sequence with a log line. A failed image pass is only logged as a warning.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanForceSync))]
        private async Task ForceSync()
        {
            // Saving first makes the settings used for the sync match what is on screen. Declining
            // the dialog cancels the whole forced sync.
            if (_hasUnsavedChanges)
            {
                var dialog = new UnsavedChangesDialog { Owner = Application.Current.MainWindow };
                if (dialog.ShowDialog() != true) return;
                await SaveConfigurationCore();
            }

            if (SelectedCompany == null)
            {
                MessageBox.Show("Veuillez sélectionner une société cible.", "Aucune société sélectionnée", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The company is kept for the whole run, even if another one is picked in the list
            // meanwhile.
            var company = SelectedCompany;

            // Merges the tables of checked modules with the checked environment tables, dropping
            // empty names and duplicates. For example, module A with X and Y plus environment
            // table Y gives [X, Y].
            var selectedTables = ApplicationModules.Where(m => m.IsSelected).SelectMany(m => m.Tables)
                .Concat(EnvironmentTables.Where(t => t.IsSelected).Select(t => t.Name ?? string.Empty))
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct()
                .ToList();

            if (!selectedTables.Any())
            {
                MessageBox.Show("Veuillez sélectionner au moins un module ou une table à synchroniser.", "Aucune sélection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // This is read after any save above, so it reflects the company's current database
            // settings.
            var dbConfig = _settings.GetDatabaseConfigForCompany(SelectedCompany);

            var confirmMsg = $"Vous êtes sur le point de lancer une synchronisation forcée sur '{dbConfig.Name}' pour {selectedTables.Count} table(s).\n\n" +
                             $"Cette opération va ÉCRASER les données sur le serveur distant.\n\nÊtes-vous sûr ?";

            if (MessageBox.Show(confirmMsg, "Confirmation de Synchronisation Forcée", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The log is rebuilt from a single StringBuilder, and SyncLog is reassigned after each
            // append so the bound text updates.
            SyncLog = string.Empty;
            var logBuilder = new System.Text.StringBuilder();
            logBuilder.AppendLine($"[{DateTime.Now:T}] Lancement de la synchronisation forcée...");
            logBuilder.AppendLine($"Plateforme : https://app.platform.example");
            logBuilder.AppendLine($"Tables sélectionnées ({selectedTables.Count}) : {string.Join(", ", selectedTables)}");
            SyncLog = logBuilder.ToString();

            // The Progress instance is created on the UI thread, so its callbacks run there and
            // may update the builder and bound properties directly.
            var progress = new Progress<SyncProgressReport>(report =>
            {
                if (!string.IsNullOrEmpty(report.LogMessage))
                {
                    logBuilder.AppendLine($"[{DateTime.Now:T}] {report.LogMessage}");
                    SyncLog = logBuilder.ToString();
                }

                // Log-only reports carry text but no progress values, so the bars and current item
                // keep their last state.
                if (report.IsLogOnly) return;

                if (report.CurrentItemText != null) CurrentItemText = report.CurrentItemText;
                CurrentItemProgress = report.CurrentItemProgress;
                OverallProgress = report.OverallProgress;
            });

            try
            {
                var syncService = _serviceProvider.GetRequiredService<SyncService>();
                // The item's token comes from the selected company, falling back to an empty
                // string; the session token is passed alongside it.
                var outcome = await syncService.ExecuteForceSyncAsync(dbConfig, selectedTables, progress, SelectedCompany?.SyncToken ?? "", _sessionToken);

                // An incomplete run stops here, so neither the image pass nor the acknowledgement
                // happens and the database stays uninitialised on the API side.
                if (!outcome.Completed)
                {
                    logBuilder.AppendLine($"[{DateTime.Now:T}] Force interrompu : la base '{dbConfig.Name}' n'est PAS marquée comme initialisée. Corrigez l'erreur ci-dessus puis relancez le force.");
                    SyncLog = logBuilder.ToString();
                    return;
                }

                // Failed tables are listed by their first tuple item. The run still continues to
                // the image pass and acknowledgement.
                if (outcome.Failed.Count > 0)
                {
                    logBuilder.AppendLine($"[{DateTime.Now:T}] {outcome.Failed.Count} table(s) en échec, copie précédente conservée côté web : " +
                        string.Join(", ", outcome.Failed.Select(f => f.Item1)) +
                        ". Une table qui n'existait pas encore côté web sera reprise automatiquement par le service.");
                    SyncLog = logBuilder.ToString();
                }

                // The image pass has its own handler, so an exception there becomes a warning and
                // the acknowledgement still runs.
                try
                {
                    logBuilder.AppendLine($"[{DateTime.Now:T}] Reprise des images Batigest...");
                    SyncLog = logBuilder.ToString();

                    var imageSync = _serviceProvider.GetRequiredService<ImageSyncService>();
                    var systemInfoForImages = _serviceProvider.GetRequiredService<SystemInfoService>();
                    var uuid = await systemInfoForImages.GetMachineUuidAsync();

                    var imageReport = await imageSync.RunFullPassAsync(dbConfig, company, uuid, progress);
                    logBuilder.AppendLine($"[{DateTime.Now:T}] Images : {imageReport}");
                    if (imageReport.Aborted)
                        logBuilder.AppendLine($"[{DateTime.Now:T}] Reprise des images INTERROMPUE : {imageReport.AbortReason}");
                    SyncLog = logBuilder.ToString();
                }
                catch (Exception ex)
                {
                    // Walks to the innermost exception so the log shows both the outer error and
                    // its root cause; the root is added only when it differs from the outer one.
                    var baseError = ex;
                    while (baseError.InnerException != null) baseError = baseError.InnerException;
                    logBuilder.AppendLine($"[{DateTime.Now:T}] Avertissement images : {ex.GetType().Name} — {ex.Message}" +
                        (baseError == ex ? "" : $" ({baseError.GetType().Name} — {baseError.Message})"));
                    SyncLog = logBuilder.ToString();
                }

                logBuilder.AppendLine($"[{DateTime.Now:T}] Acquittement du Force auprès de l'API centrale...");
                SyncLog = logBuilder.ToString();
                // Only a successful acknowledgement marks the database as initialised. On failure,
                // the method logs a warning and returns.
                var acknowledged = await _apiService.AcknowledgeForceSyncAsync(company.SyncToken ?? "");
                if (!acknowledged)
                {
                    logBuilder.AppendLine($"[{DateTime.Now:T}] Avertissement : impossible de marquer la base comme initialisée (API injoignable). Réessayez le Force si la sync automatique ne démarre pas.");
                    SyncLog = logBuilder.ToString();
                    return;
                }
                logBuilder.AppendLine($"[{DateTime.Now:T}] Base '{dbConfig.Name}' marquée comme initialisée. La synchronisation automatique est maintenant active.");
                SyncLog = logBuilder.ToString();
            }
            catch (Exception ex)
            {
                logBuilder.AppendLine($"[{DateTime.Now:T}] ERREUR FATALE dans le ViewModel : {ex.Message}");
                SyncLog = logBuilder.ToString();
            }
        }

        private bool CanForceSync() => SelectedCompany != null;

        /// <summary>
        /// Loading follows a fixed order: copy stored values under the loading flag, then reset
        /// dirty state, then run the silent legacy migration, and finally revalidate the session.
        /// The last two steps may save and change the settings and company list again.
        /// </summary>
        [RelayCommand]
        private async Task LoadConfiguration()
        {
            // Set before any property assignment so the PropertyChanged hook and MarkDirty ignore
            // the values copied in below.
            _isLoadingConfig = true;
            _settings = await _configService.LoadConfigAsync();

            _sessionToken = _settings.SessionToken;
            ManagerEmail = _settings.UserEmail;
            UserDisplayName = _settings.UserDisplayName;
            ManagerLicenceId = _settings.UserLicenceId;
            IsLoggedIn = !string.IsNullOrEmpty(_sessionToken);
            MaxDatabases = _settings.MaxDatabases;

            SelectedLogLevel = _settings.LogLevel;
            LogRetentionDays = _settings.LogRetentionDays;
            GlobalDbServer = _settings.GlobalDbServer;
            GlobalDbPort = _settings.GlobalDbPort;
            GlobalDbConnectionType = _settings.GlobalDbConnectionType;
            GlobalDbUser = _settings.GlobalDbUser;
            GlobalDbPassword = _settings.GlobalDbPassword;
            // Setting GlobalDbConnectionType directly does not notify these two derived
            // properties, so they are raised here.
            OnPropertyChanged(nameof(GlobalDbConnectionTypeIndex));
            OnPropertyChanged(nameof(IsGlobalSqlAuth));

            ApiUrl = _settings.ApiUrl;

            // Companies are added by reference, so edits made through the UI change the objects
            // held in _settings.Companies.
            Companies.Clear();
            foreach (var c in _settings.Companies)
                Companies.Add(c);

            // Selecting the first company already rebuilds the sync tables through
            // OnSelectedCompanyChanged. The explicit call below rebuilds them again, which also
            // covers the case where no company exists and the selection does not change.
            SelectedCompany = Companies.FirstOrDefault();
            InitializeSyncTables();

            SyncIntervalSeconds = _settings.SyncIntervalSeconds > 0 ? _settings.SyncIntervalSeconds : 10;

            // A missing or empty schedule becomes 7 rows of 24 allowed hours, which is the grid
            // the schedule methods index.
            if (_settings.Schedule == null || _settings.Schedule.Count == 0)
            {
                _settings.Schedule = Enumerable.Range(0, 7).Select(_ => Enumerable.Repeat(true, 24).ToList()).ToList();
            }

            // Both flags are reset before the migration and session check, so changes those steps
            // save themselves are not reported as unsaved.
            _isLoadingConfig = false;
            _hasUnsavedChanges = false;

            // Reprise automatique : une ancienne licence locale seule (pré-compte,
            // ou un compte jamais rattaché) se migre toute seule, sans rien demander.
            if (LegacyMigrationService.NeedsMigration(_settings))
            {
                try
                {
                    if (await _legacyMigrationService.TryMigrateAsync(_settings, save: true))
                        RefreshCompaniesFromSettings();
                }
                catch (Exception ex)
                {
                    _serviceProvider.GetRequiredService<ILogger<MainWindowViewModel>>()
                        .LogError(ex, "Échec de la reprise automatique depuis l'ancienne clé de licence.");
                }
            }

            // A stored token is checked with the server before it is trusted. Validation may
            // refresh the profile, clear a revoked session or keep the token while the server is
            // unreachable.
            if (IsLoggedIn)
                await ValidateSessionAsync();
        }

        /// <summary>
        /// Recharge la liste des sociétés depuis _settings après une reprise
        /// en place, en gardant la même société sélectionnée si possible.
        /// </summary>
        private void RefreshCompaniesFromSettings()
        {
            var previous = SelectedCompany?.DatabaseName;
            Companies.Clear();
            foreach (var c in _settings.Companies)
                Companies.Add(c);
            // Re-selects by database name, otherwise the first company, or null when the list is
            // empty.
            SelectedCompany = Companies.FirstOrDefault(c => c.DatabaseName == previous) ?? Companies.FirstOrDefault();
        }

        /// <summary>
        /// Handles three outcomes: a valid session refreshes and saves the profile, then reloads
        /// the cloud list. A revoked session is cleared. Any other failure keeps the token and
        /// reports the server as unreachable.
        /// </summary>
        private async Task ValidateSessionAsync()
        {
            var (valid, user, sessionRevoked) = await _apiService.ValidateSessionAsync(_sessionToken);
            if (valid && user != null)
            {
                ManagerEmail = user.Email;
                UserDisplayName = user.DisplayName;
                ManagerLicenceId = user.LicenceId;
                _settings.UserEmail = ManagerEmail;
                _settings.UserDisplayName = UserDisplayName;
                _settings.UserLicenceId = ManagerLicenceId;
                await _configService.SaveConfigAsync(_settings);
                LoginStatusMessage = "Session active.";
                await LoadRemoteDatabasesAsync();
            }
            else if (sessionRevoked)
            {
                // This message contains "fermée", so ClearSessionAsync also shows it as a login
                // error.
                await ClearSessionAsync("Votre session a été fermée à distance. Reconnectez-vous pour relancer la synchronisation.");
            }
            else
            {
                // The local token is kept, so the user stays signed in while offline and the
                // previous cloud list is left as it was.
                LoginStatusMessage = "Session restaurée (serveur injoignable).";
                RemoteDatabasesStatus = "Serveur injoignable : la liste des bases cloud n'a pas pu être actualisée.";
            }
        }

        private async Task MergeMappingsFromDiskAsync()
        {
            // Re-reads the settings file before saving so cloud mappings already on disk are not
            // overwritten by in-memory companies that lack them. Any error is swallowed and the
            // save continues with in-memory values.
            try
            {
                var onDisk = await _configService.LoadConfigAsync();
                foreach (var company in Companies)
                {
                    // Only companies without a sync token are filled in; a company that already
                    // has one keeps its own mapping.
                    if (!string.IsNullOrEmpty(company.SyncToken)) continue;
                    // Matches companies by database name, ignoring case, and copies the token,
                    // remote database ID and remote name together so they stay consistent.
                    var persisted = onDisk.Companies.FirstOrDefault(c =>
                        string.Equals(c.DatabaseName, company.DatabaseName, StringComparison.OrdinalIgnoreCase));
                    if (persisted != null && !string.IsNullOrEmpty(persisted.SyncToken))
                    {
                        company.SyncToken = persisted.SyncToken;
                        company.SelectedRemoteDatabaseId = persisted.SelectedRemoteDatabaseId;
                        company.RemoteDatabaseName = persisted.RemoteDatabaseName;
                    }
                }
                // The migration flag can only be raised to true from disk, never reset. The
                // licence key is taken from disk only when the in-memory one is empty.
                if (onDisk.LegacyMigrationDone)
                    _settings.LegacyMigrationDone = true;
                if (string.IsNullOrEmpty(_settings.LicenseKey))
                    _settings.LicenseKey = onDisk.LicenseKey;
            }
            catch { }
        }

        /// <summary>
        /// Merges mappings from disk first, then copies session and form values into _settings,
        /// replaces its company list, and writes the file. The dirty flag is cleared only after the
        /// write returns.
        /// </summary>
        private async Task SaveConfigurationCore()
        {
            await MergeMappingsFromDiskAsync();

            ApplySessionToSettings();

            _settings.MaxDatabases = MaxDatabases;
            _settings.LogLevel = SelectedLogLevel;
            _settings.LogRetentionDays = LogRetentionDays;
            _settings.GlobalDbServer = GlobalDbServer;
            _settings.GlobalDbPort = GlobalDbPort;
            _settings.GlobalDbConnectionType = GlobalDbConnectionType;
            _settings.GlobalDbUser = GlobalDbUser;
            _settings.GlobalDbPassword = GlobalDbPassword;
            _settings.ApiUrl = ApiUrl;

            // The settings list is cleared and refilled with the shared instances from Companies,
            // so deleted companies disappear and order follows the UI.
            _settings.Companies.Clear();
            foreach (var c in Companies)
                _settings.Companies.Add(c);

            _settings.SyncIntervalSeconds = SyncIntervalSeconds;

            // Both properties are set to null on every save, so whatever they held when the file
            // was loaded is not carried forward as a value.
            _settings.Databases = null;
            _settings.ApiSettings = null;

            await _configService.SaveConfigAsync(_settings);
            _hasUnsavedChanges = false;
        }

        [RelayCommand]
        private async Task SaveConfiguration()
        {
            await SaveConfigurationCore();
            MessageBox.Show("Configuration sauvegardée avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        [RelayCommand]
        private async Task SaveAndQuitConfiguration()
        {
            // The success message box blocks until dismissed, so the application shuts down only
            // after the user acknowledges the save.
            await SaveConfiguration();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The password is read from the PasswordBox passed as the command parameter. An empty
        /// email or password is rejected before any network call.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanLogin))]
        private async Task Login(PasswordBox? passwordBox)
        {
            var password = passwordBox?.Password ?? string.Empty;

            if (string.IsNullOrWhiteSpace(ManagerEmail) || string.IsNullOrWhiteSpace(password))
            {
                LoginErrorMessage = "Veuillez saisir votre identifiant et votre mot de passe.";
                return;
            }

            IsAuthenticating = true;
            LoginErrorMessage = string.Empty;
            LoginStatusMessage = "Connexion en cours...";

            try
            {
                // The email is trimmed before sending. When the server returns a user, its email
                // replaces the typed one.
                var (success, response, errorMessage) = await _apiService.LoginAsync(ManagerEmail.Trim(), password);
                if (!success || response == null)
                {
                    IsLoggedIn = false;
                    LoginErrorMessage = errorMessage;
                    LoginStatusMessage = "Échec de la connexion.";
                    return;
                }

                _sessionToken = response.SessionToken;
                ManagerEmail = response.User?.Email ?? ManagerEmail.Trim();
                UserDisplayName = response.User?.DisplayName ?? string.Empty;
                ManagerLicenceId = response.User?.LicenceId ?? 0;
                // The quota is replaced only when the server sends one. Otherwise the previous
                // value, possibly -1, stays.
                if (response.User?.MaxDatabases is int licenceMax)
                {
                    MaxDatabases = licenceMax;
                    _settings.MaxDatabases = licenceMax;
                }
                // The session is persisted before IsLoggedIn changes, so the saved file holds the
                // new token even if loading the cloud list fails afterwards.
                ApplySessionToSettings();
                await _configService.SaveConfigAsync(_settings);

                IsLoggedIn = true;
                LoginStatusMessage = "Connecté avec succès.";
                // The password box is cleared only after a successful login; on failure the typed
                // password remains for a retry.
                if (passwordBox != null)
                    passwordBox.Password = string.Empty;

                await LoadRemoteDatabasesAsync();
            }
            catch (Exception ex)
            {
                IsLoggedIn = false;
                LoginErrorMessage = "Erreur : " + ex.Message;
                LoginStatusMessage = "Échec de la connexion.";
            }
            finally
            {
                IsAuthenticating = false;
            }
        }

        private bool CanLogin(PasswordBox? passwordBox) => !IsAuthenticating;

        /// <summary>
        /// After confirmation, a logout is sent to the server and the local session is then
        /// cleared. The result of the server call is not checked.
        /// </summary>
        [RelayCommand]
        private async Task Logout()
        {
            var confirm = MessageBox.Show(
                "Vous allez être déconnecté du compte gestionnaire.\n\n" +
                "ATTENTION : la synchronisation de TOUTES les sociétés de ce poste sera mise en pause jusqu'à votre prochaine connexion.\n\n" +
                "Continuer ?",
                "Déconnexion", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes) return;

            await _apiService.LogoutAsync(_sessionToken);
            await ClearSessionAsync("Déconnecté — synchronisation en pause.");
        }

        /// <summary>
        /// Clears the token and display name both in memory and on disk but keeps the email in the
        /// settings. The cloud list and its status are emptied, and the quota state is re-evaluated
        /// against the now-empty list.
        /// </summary>
        private async Task ClearSessionAsync(string statusMessage)
        {
            _sessionToken = string.Empty;
            UserDisplayName = string.Empty;
            _settings.SessionToken = string.Empty;
            _settings.UserDisplayName = string.Empty;
            _settings.UserEmail = ManagerEmail;
            await _configService.SaveConfigAsync(_settings);

            IsLoggedIn = false;
            LoginStatusMessage = statusMessage;
            // Only the remote-revocation message contains "fermée", so it alone is shown as a
            // login error. The expiry and logout messages appear only as status text.
            LoginErrorMessage = statusMessage.Contains("fermée") ? statusMessage : string.Empty;
            RemoteDatabases.Clear();
            RemoteDatabasesStatus = string.Empty;
            AddCompanyCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(AddCompanyToolTip));
        }

        private void ApplySessionToSettings()
        {
            _settings.SessionToken = _sessionToken;
            _settings.UserEmail = ManagerEmail;
            _settings.UserDisplayName = UserDisplayName;
            _settings.UserLicenceId = ManagerLicenceId;
        }

        /// <summary>
        /// Without a token, the list is cleared and the user is asked to sign in. With one, the
        /// result falls into success, expired session or unreachable server, and each path
        /// re-evaluates the add-company quota.
        /// </summary>
        [RelayCommand]
        private async Task LoadRemoteDatabasesAsync()
        {
            if (string.IsNullOrEmpty(_sessionToken))
            {
                RemoteDatabases.Clear();
                RemoteDatabasesStatus = "Connectez-vous pour voir les bases disponibles.";
                AddCompanyCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(AddCompanyToolTip));
                return;
            }

            // The server may also report the licence quota alongside the list and an
            // expired-session flag.
            var (success, list, sessionExpired, reportedMax) = await _apiService.GetRemoteDatabasesAsync(_sessionToken);
            if (success && list != null)
            {
                RemoteDatabases.Clear();
                foreach (var db in list)
                    RemoteDatabases.Add(db);

                // A quota reported by the server wins. Without one, a positive quota lower than
                // the number of listed databases is raised to that number. For example, a quota of
                // 2 with 3 listed becomes 3, while 0 or -1 is left as it is.
                if (reportedMax is int reported)
                {
                    MaxDatabases = reported;
                    _settings.MaxDatabases = MaxDatabases;
                }
                else if (RemoteDatabases.Count > MaxDatabases && MaxDatabases > 0)
                {
                    // Poste déjà configuré avant ce changement d'API : on rattrape
                    // sans erreur, sans réécrire la configuration.
                    MaxDatabases = RemoteDatabases.Count;
                    _settings.MaxDatabases = MaxDatabases;
                }

                // Refreshes the remote database names stored on companies so they match the labels
                // just received.
                SyncCompaniesWithRemoteDatabases();

                RemoteDatabasesStatus = RemoteDatabaseSummary.Describe(RemoteDatabases);
                AddCompanyCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(AddCompanyToolTip));
            }
            else if (sessionExpired)
            {
                await ClearSessionAsync("Votre session a expiré. Merci de vous reconnecter.");
                AddCompanyCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(AddCompanyToolTip));
            }
            else
            {
                // The previously loaded list is kept unchanged; only the status text reports the
                // failure.
                RemoteDatabasesStatus = "Serveur injoignable : la liste des bases cloud n'a pas pu être actualisée.";
                AddCompanyCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(AddCompanyToolTip));
            }
        }

        /// <summary>
        /// Updates remote database names from the current cloud list. Any change triggers one
        /// refresh of the view.
        /// </summary>
        private void SyncCompaniesWithRemoteDatabases()
        {
            bool changed = false;
            foreach (var company in Companies)
            {
                // An ID of 0 or below means the company is not linked to a cloud database, so it
                // is skipped. A linked ID missing from the list leaves the stored name unchanged.
                if (company.SelectedRemoteDatabaseId <= 0) continue;

                var remote = RemoteDatabases.FirstOrDefault(d => d.Id == company.SelectedRemoteDatabaseId);
                if (remote != null && company.RemoteDatabaseName != remote.Label)
                {
                    company.RemoteDatabaseName = remote.Label;
                    changed = true;
                }
            }

            // The view is refreshed so rows re-read the updated names.
            if (changed)
                CollectionViewSource.GetDefaultView(Companies)?.Refresh();
        }

        /// <summary>
        /// Shows an interim orange state, then polls the real status whether the start succeeded or
        /// not.
        /// </summary>
        [RelayCommand]
        private async Task StartService()
        {
            ServiceStatusText = "Démarrage en cours...";
            ServiceStatusColor = "Orange";
            try
            {
                // A false result is turned into an exception so that failures and errors from the
                // manager share the same message box and status refresh.
                if (!await _serviceManager.StartServiceAsync())
                    throw new Exception("Le service n'a pas pu démarrer (droits admin requis ?).");
                await CheckServiceStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur : " + ex.Message, "Echec du démarrage", MessageBoxButton.OK, MessageBoxImage.Error);
                await CheckServiceStatus();
            }
        }

        [RelayCommand]
        private async Task StopService()
        {
            ServiceStatusText = "Arrêt en cours...";
            ServiceStatusColor = "Orange";
            try
            {
                if (!await _serviceManager.StopServiceAsync())
                    throw new Exception("Le service n'a pas pu s'arrêter.");
                await CheckServiceStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur : " + ex.Message, "Echec de l'arrêt", MessageBoxButton.OK, MessageBoxImage.Error);
                await CheckServiceStatus();
            }
        }

        /// <summary>
        /// Maps the status by its text name. Any error while querying shows an unknown grey state
        /// and counts the service as not running.
        /// </summary>
        [RelayCommand]
        private async Task CheckServiceStatus()
        {
            try
            {
                var status = await _serviceManager.GetStatusAsync();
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
                    // Any other status, such as a pending state, is shown as its name in upper
                    // case in orange and counts as not running.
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

        /// <summary>
        /// The result message box blocks until dismissed, and the status is polled only after it is
        /// closed.
        /// </summary>
        [RelayCommand]
        private async Task RestartService()
        {
            ServiceStatusText = "Tentative de redémarrage du service...";
            var success = await _serviceManager.RestartServiceAsync();

            if (success)
                MessageBox.Show("Le service 'DorvaTraService' a été redémarré avec succès.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show("Impossible de redémarrer le service. Assurez-vous d'avoir les droits d'administrateur.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);

            await CheckServiceStatus();
        }

        /// <summary>
        /// Rebuilds the module and environment lists from the sync catalog for the current company.
        /// Previous selections are discarded, and every item starts in its default state.
        /// </summary>
        private void InitializeSyncTables()
        {
            ApplicationModules.Clear();
            EnvironmentTables.Clear();

            // The catalog is reloaded from disk each time, so changes to the file take effect on
            // the next selection change or load.
            _syncCatalogService.ReloadFromDisk();
            // Looks up the selected company's database name, otherwise the first stored company's,
            // otherwise an empty name.
            var groups = _syncCatalogService.For(SelectedCompany?.DatabaseName ?? _settings?.Companies.FirstOrDefault()?.DatabaseName ?? string.Empty).Groups;
            foreach (var group in groups)
            {
                // Environment groups are split into one checkbox per table, while every other
                // group becomes a single module that carries its whole table list into ForceSync.
                if (group.IsEnvironment)
                {
                    foreach (var tableName in group.Tables)
                    {
                        var item = new SyncTableItem { Name = tableName };
                        // Each item's change re-raises the tri-state headers, so the select-all
                        // checkboxes follow individual clicks.
                        item.PropertyChanged += (s, e) => { OnPropertyChanged(nameof(SelectAllEnvironment)); OnPropertyChanged(nameof(SelectAll)); };
                        EnvironmentTables.Add(item);
                    }
                }
                else
                {
                    var module = new SyncModuleItem { Name = group.Label, Tables = new List<string>(group.Tables) };
                    module.PropertyChanged += (s, e) => { OnPropertyChanged(nameof(SelectAll)); };
                    ApplicationModules.Add(module);
                }
            }

            OnPropertyChanged(nameof(SelectAll));
            OnPropertyChanged(nameof(SelectAllEnvironment));
        }
    }
}
