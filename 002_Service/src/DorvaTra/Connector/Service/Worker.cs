/*
 * Runs the connector's endless synchronisation loop as a hosted background service. Startup is
 * best-effort: it adjusts the Windows service settings, loads the configuration, sets the
 * observability scope and reads the licence. Each cycle then reloads the configuration and checks
 * the weekly schedule. For every enabled company it asks the platform for authorisation, opens a
 * local SQL Server connection and a remote MySQL connection, and runs a fixed sequence of sync
 * steps. The platform's answer decides, per company, between pausing, counting towards a
 * three-strike revocation, forcing a full copy, or running the normal two-way passes. A failure in
 * any company marks the cycle as failed, which lengthens the wait before the next cycle up to a
 * 15-minute cap.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting;
using MySql.Data.MySqlClient;

namespace DorvaTra.Connector.Service;

/// <summary>
/// Only two pieces of state outlive a single cycle: the settings snapshot and the per-database 401
/// counter. Every other piece of loop state is a local inside ExecuteAsync, so it resets if the
/// worker is recreated.
/// </summary>
public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly ConfigService _configService;
    private readonly SyncService _syncService;
    private readonly ApiService _apiService;
    private readonly SystemInfoService _systemInfoService;
    private readonly UpdaterService _updaterService;
    private readonly WindowsServiceManager _serviceManager;
    private readonly LegacyMigrationService _legacyMigrationService;
    private readonly ImageSyncService _imageSyncService;
    private readonly SyncCatalogService _syncCatalogService;
    private readonly DevisExportService _devisExportService;
    private readonly ISageLicenseReaderService _sageLicenseReaderService;

    /// <summary>
    /// The same value goes to the update check, the catalog refresh, the platform's version report
    /// and the observability scope, so all four always agree on the running version.
    /// </summary>
    public const string ConnectorVersion = "5.6.0";
    /// <summary>
    /// Starts as a default instance so the loop has an object to read even if the startup load
    /// throws. Each cycle replaces it with a fresh load. Within a cycle it is changed in place
    /// (session cleared, company revoked, SQL server switched) and then saved back through
    /// ConfigService.
    /// </summary>
    private AppSettings _settings = new();

    public Worker(
        ILogger<Worker> logger,
        ConfigService configService,
        SyncService syncService,
        ApiService apiService,
        SystemInfoService systemInfoService,
        UpdaterService updaterService,
        WindowsServiceManager serviceManager,
        LegacyMigrationService legacyMigrationService,
        ImageSyncService imageSyncService,
        SyncCatalogService syncCatalogService,
        DevisExportService devisExportService,
        ISageLicenseReaderService sageLicenseReaderService)
    {
        _logger = logger;
        _configService = configService;
        _syncService = syncService;
        _apiService = apiService;
        _systemInfoService = systemInfoService;
        _updaterService = updaterService;
        _serviceManager = serviceManager;
        _legacyMigrationService = legacyMigrationService;
        _imageSyncService = imageSyncService;
        _syncCatalogService = syncCatalogService;
        _devisExportService = devisExportService;
        _sageLicenseReaderService = sageLicenseReaderService;
    }

    /// <summary>
    /// Returns in three cases: the host cancels, the last active company is revoked and the service
    /// stops itself, or cancellation ends the wait after an update starts. Every other failure is
    /// logged and the loop carries on.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Le service de synchronisation DorvaTra démarre.");

        // 0. Vérifier et corriger automatiquement les paramètres du service (isolation par profil, tag, redémarrage rapide)
        try
        {
            // A failure here is only logged, so a problem with the service settings never prevents
            // the sync loop from starting.
            await _serviceManager.EnsureServiceConfigurationAsync();
        }
        catch (Exception configEx)
        {
            _logger.LogWarning(configEx, "Impossible de vérifier/appliquer la configuration du service Windows.");
        }

        // 1. Initialiser la configuration. Le démarrage ne doit jamais dépendre
        // d'une lecture réseau : s'il n'y arrive pas, le cycle principal reprendra
        // avec un backoff et continuera d'accepter les instructions SCM.
        // La supervision Sentry peut être déclenchée immédiatement, sans attendre
        // le premier cycle de synchronisation.
        string? machineUuid;
        // Loading at startup is optional. If anything in this block throws, _settings keeps its
        // default value and the loop below retries the load at the start of every cycle.
        try
        {
            _settings = await _configService.LoadConfigAsync();
            _logger.LogInformation("Configuration chargée avec succès. Plateforme DorvaTra : {baseUrl}", _settings.PlatformUrl);
            // This UUID only feeds the observability scope. Each company reads the UUID again
            // inside the loop, and that later value is the one used for authorisation and images.
            machineUuid = await _systemInfoService.GetMachineUuidAsync();
            var deviceName = await _systemInfoService.GetDeviceNameAsync();
            Observability.AppliquerPorteeGlobale(
                Observability.PlateformeService, ConnectorVersion, machineUuid, deviceName, _settings);
            // Constat de licence au démarrage : le reader met en cache le fichier de licence Sage,
            // ce qui alimente immédiatement l'affichage des modules (ModeChantier, SAV, ChantierAvancé...)
            // dans le gestionnaire, sans attendre le premier cycle de synchronisation MSSQL.
            try
            {
                // The inner catch stops a licence read failure from reaching the outer handler,
                // which would otherwise report the whole configuration load as failed.
                var lic = _sageLicenseReaderService.GetLicenseInfo();
                _logger.LogInformation(
                    "Modules Sage Batigest Connect détectés au démarrage : ModeChantier={mode}, SAV={sav}, ChantierAvancé={adv}, ChantierSimplifié={sim}",
                    lic.ChantierMode, lic.HasSav, lic.HasChantierAvance, lic.HasChantierSimplifie);
            }
            catch (Exception licEx)
            {
                _logger.LogWarning(licEx, "Erreur non bloquante lors de la détection initiale de la licence Sage.");
            }
        }
        catch (Exception configEx)
        {
            _logger.LogWarning(configEx,
                "Impossible de charger la configuration immédiatement au démarrage. "
                + "Le service maintient l'hôte en vie et réessaiera dans la boucle principale.");
        }

        // Counts cycles in a row in which at least one company failed. It drives both the backoff
        // exponent and the switch to reduced logging, and only a cycle with no failures resets it
        // to zero.
        int consecutiveErrorCount = 0;
        TimeSpan maxDelay = TimeSpan.FromMinutes(15); // Délai max à 15 min batch
        bool isLoggingReduced = false; // Flag pour savoir si on est en mode silencieux
        // MinValue makes the first company authorised with a server in the first cycle run the
        // update check straight away.
        DateTime lastUpdateCheck = DateTime.MinValue; // Vérification des mises à jour une fois par jour minimum

        while (!stoppingToken.IsCancellationRequested)
        {
            // Recharger la configuration à chaque cycle
            try
            {
                // A failed reload keeps the previous _settings object as it is, so the cycle runs
                // on the last known configuration.
                _settings = await _configService.LoadConfigAsync();
            }
            catch
            {
                // Tolérance silencieuse en mode dégradé : on garde la dernière configuration connue
            }

            // Reprise automatique des installations v3 (clé de licence unique) :
            // tant que le connecteur n'a pas son identité SGBC (sync_token) pour au moins une
            // société, on retente la migration à chaque cycle. Dès qu'elle réussit (ou si
            // l'identité a été récupérée par un autre moyen), l'indicateur de licence est
            // retiré de la configuration : cette reprise cesse d'elle-même.
            if (LegacyMigrationService.NeedsMigration(_settings))
            {
                try
                {
                    // A failure is only logged. NeedsMigration is evaluated again on the next
                    // cycle, so the attempt repeats until the condition clears.
                    await _legacyMigrationService.TryMigrateAsync(_settings, save: true);
                }
                catch (Exception migrationEx)
                {
                    _logger.LogError(migrationEx, "Échec de la reprise automatique depuis l'ancienne clé de licence.");
                }
            }

            // Déterminer le délai normal de boucle, 10s par défaut.
            TimeSpan baseDelay = TimeSpan.FromSeconds(_settings.SyncIntervalSeconds > 0 ? _settings.SyncIntervalSeconds : 10);

            // 1. Vérifier si la synchronisation est autorisée sur le créneau horaire actuel
            if (!IsCurrentTimeAllowed(_settings))
            {
                // Outside the schedule the cycle is skipped without touching consecutiveErrorCount
                // or isLoggingReduced, so any earlier backoff state carries over to the next
                // allowed cycle.
                _logger.LogInformation("Synchronisation désactivée sur ce créneau horaire. Prochaine vérification dans {delay}s.", baseDelay.TotalSeconds);
                await Task.Delay(baseDelay, stoppingToken);
                continue;
            }

            // Log propre du début du cycle
            if (consecutiveErrorCount == 0)
            {
                _logger.LogInformation("Début du cycle de synchronisation à : {time}", DateTimeOffset.Now);
            }

            // Only real failures set this flag. Deliberate skips leave it false so they never slow
            // the loop down: a missing sync token, a closed session, or no initial Force yet.
            bool cycleHadErrors = false;

            // Filtrer les sociétés actives
            var activeCompanies = _settings.Companies.Where(c => c.IsSyncEnabled).ToList();
            if (activeCompanies.Count == 0)
            {
                // With no enabled company the loop just waits the normal interval. The error
                // counter stays as it is, and no service calls are made.
                _logger.LogWarning("Aucune société active configurée. En attente...");
                await Task.Delay(baseDelay, stoppingToken);
                continue;
            }

            foreach (var company in activeCompanies)
            {
                // Checked before each company, so a stop request never starts work for another
                // company once the current one has finished.
                if (stoppingToken.IsCancellationRequested)
                {
                    _logger.LogInformation("Arrêt du service demandé. Interruption du cycle de synchronisation.");
                    break;
                }

                // Les événements métier (Erreur/Avertissement journal, erreur structurée) de ce cycle
                // se rattachent automatiquement à cette société. Sans effet si Sentry est désactivé.
                using var portéeObservabilité = Observability.OuvrirPorteeSociete(company, 0);

                // This same object is later passed to the SQL Server fallback, which may rewrite
                // its Server in place. The connection string is therefore always rebuilt from it
                // rather than cached.
                DatabaseConfig dbConfig = _settings.GetDatabaseConfigForCompany(company);

                // Ignorer cette société côté cloud si son identifiant unique de connexion est vide (compte non finalisé)
                if (string.IsNullOrEmpty(company.SyncToken))
                {
                    _logger.LogWarning("Société '{dbName}' ignorée : aucune base cloud associée (sync_token absent).", dbConfig.Name);
                    continue;
                }

                _logger.LogInformation("Traitement de la société : {dbName}", dbConfig.Name);

                try
                {
                    // Récupérer l'UUID de la machine pour le contrôle d'accès
                    machineUuid = await _systemInfoService.GetMachineUuidAsync();

                    // Si l'UUID machine est indisponible, on ignore ce cycle pour cette société.
                    if (!SystemInfoService.IsValidUuid(machineUuid))
                    {
                        _logger.LogWarning("Identifiant matériel de la machine (UUID) temporairement indisponible pour '{dbName}'. Report au prochain cycle.", dbConfig.Name);
                        cycleHadErrors = true;
                        continue; // Continue with next company
                    }

                    // Appel v2 : contrôle de sync. + infos MSSQL + statut licence en un seul passage.
                    var (syncStatusCode, apiResponse) = await _apiService.CheckSyncAuthAsync(company.SyncToken, machineUuid, _settings.SessionToken);

                    // Rattacher la licence dès la réponse aux télémétries des cycles suivants.
                    if (apiResponse != null)
                    {
                        Observability.CompleterLicence(apiResponse.LicenceId, apiResponse.DbName);
                    }

                    // Session gestionnaire coupée dans le navigateur : on suspend SANS révoquer
                    // le jeton (distinct du kill switch 401 confirmé). La synchronisation reprend
                    // dès que l'utilisateur revient sur le connecteur et se connecte.
                    if (syncStatusCode == 403 && apiResponse?.Reason == "session_invalid")
                    {
                        // Saves only while a session token is still stored, so repeated 403
                        // answers in later cycles don't rewrite the configuration each time.
                        // cycleHadErrors stays false, so this pause does not slow the other
                        // companies down.
                        if (!string.IsNullOrEmpty(_settings.SessionToken))
                        {
                            _settings.SessionToken = string.Empty;
                            _settings.UserDisplayName = string.Empty;
                            await _configService.SaveConfigAsync(_settings);
                        }

                        _logger.LogWarning(
                            "Synchronisation en pause pour '{dbName}' : session gestionnaire fermée. " +
                            "Reconnectez-vous depuis le connecteur pour la relancer.", dbConfig.Name);
                        continue;
                    }

                    // A 401 whose Status is not "error" falls through to the generic access
                    // failure warning at the end and is not counted towards revocation.
                    if (syncStatusCode == 401 && apiResponse != null && apiResponse.Status == "error")
                    {
                        // Réponse 401 reçue pendant l'arrêt du service : c'est typiquement une coupure
                        // réseau ou un serveur SGBC injoignable au moment de l'arrêt. Appliquer le Kill
                        // Switch dans ce cas risquerait de révoquer le sync_token à tort. On ignore donc
                        // ce compteur et on quitte la boucle des sociétés.
                        if (stoppingToken.IsCancellationRequested)
                        {
                            _logger.LogWarning(
                                "Réponse 401 reçue pendant l'arrêt du service pour '{dbName}'. " +
                                "Kill Switch ignoré.",
                                dbConfig.Name);
                            break;
                        }

                        // Identifiant machine non reconnu. Soft-skip : on NE traite PAS le 401 comme une
                        // révocation, on n'incrémente PAS le compteur de kill-switch et on ne touche
                        // pas à IsSyncEnabled. Le connecteur réessaie au prochain cycle.
                        if (string.Equals(apiResponse.Reason, "machine_mismatch", StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogWarning(
                                "Authentification suspendue pour '{dbName}' : identifiant machine temporairement " +
                                "non reconnu (machine_mismatch). Report au prochain cycle.", dbConfig.Name);
                            cycleHadErrors = true;
                            continue;
                        }

                        // Réponse 401 standard = jeton invalide ou révoqué
                        int count = _consecutiveAuth401.AddOrUpdate(company.DatabaseName, 1, (_, current) => current + 1);

                        // Protection : on exige 3 401 consécutifs avant de couper définitivement, pour éviter
                        // qu'une indisponibilité réseau temporaire ne désactive la synchro de manière irréversible.
                        if (count < 3)
                        {
                            _logger.LogWarning("Authentification 401 reçue pour '{dbName}' (tentative {count}/3). Confirmation requise avant toute révocation.", dbConfig.Name, count);
                            cycleHadErrors = true;
                            continue; // Ne pas révoquer pour l'instant, on retentera au prochain cycle
                        }

                        _logger.LogCritical("ERREUR CRITIQUE (KILL SWITCH) : L'accès a été révoqué depuis le site web pour la base {dbName} (confirmé après 3 tentatives).", dbConfig.Name);

                        // Réinitialiser le compteur pour cette base puisqu'on la désactive
                        _consecutiveAuth401.TryRemove(company.DatabaseName, out _);

                        // Jeton révoqué : la société quitte la synchronisation.
                        company.SyncToken = string.Empty;
                        company.IsSyncEnabled = false;
                        await _configService.SaveConfigAsync(_settings);

                        // Arrêt complet du service uniquement s'il ne reste plus aucune société active.
                        // Sinon, un poste multi-société garde les autres sociétés opérationnelles.
                        bool hasMoreActiveCompanies = _settings.Companies.Any(c =>
                            !ReferenceEquals(c, company) &&
                            c.IsSyncEnabled &&
                            !string.IsNullOrEmpty(c.SyncToken));

                        if (!hasMoreActiveCompanies)
                        {
                            _logger.LogCritical("Plus aucune société active. Arrêt du service DorvaTra immédiat.");
                            // StopServiceAsync runs first, then the return ends ExecuteAsync
                            // without finishing the remaining companies or the backoff logic.
                            await _serviceManager.StopServiceAsync();
                            return;
                        }

                        _logger.LogWarning(
                            "La société '{dbName}' a été désactivée, mais d'autres sociétés restent actives : le service continue.",
                            dbConfig.Name);
                        continue; // Passer à la société suivante sans exploser sur les lignes ci-dessous
                    }

                    if (syncStatusCode == 200)
                    {
                        // A 200 without a "success" status or without a server name skips this
                        // block, reaches the generic warning below, and marks the cycle as failed.
                        if (apiResponse?.Status == "success" && !string.IsNullOrEmpty(apiResponse.DbServer))
                        {
                            // Succès escompté : on retire l'authentification de la liste noire
                            _consecutiveAuth401.TryRemove(company.DatabaseName, out _);

                            // Vérification des mises à jour 1 fois par jour minimum
                            if ((DateTime.Now - lastUpdateCheck) >= TimeSpan.FromHours(24))
                            {
                                bool updateStarted = await _updaterService.CheckAndApplyUpdateAsync(ConnectorVersion, company.SyncToken);
                                if (updateStarted)
                                {
                                    _logger.LogWarning("Une mise à jour a été lancée. Le service se met en pause et attend d'être arrêté par l'installeur...");
                                    // This delay never completes on its own. Only host
                                    // cancellation ends it, by throwing
                                    // OperationCanceledException, which the per-company handler
                                    // below turns into a return.
                                    await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken);
                                    return;
                                }
                                lastUpdateCheck = DateTime.Now;
                            }

                            // Tant qu'aucun Force (statut ou remote) n'a été effectué côté
                            // application, la synchronisation de cette société est ignorée.
                            if (apiResponse.ForceStatut == 0 && apiResponse.ForceRemote == 0)
                            {
                                _logger.LogWarning("Synchronisation ignorée pour '{dbName}' : aucun Force initial n'a encore été effectué.", dbConfig.Name);
                                continue;
                            }

                            // Assembler les chaînes de connexion
                            string batigestVersion = await _systemInfoService.GetBatigestVersionAsync();
                            string mssqlConnectionString = dbConfig.ToConnectionString();

                            // Pooling applies per connection string. With these settings, this
                            // company's remote connections never exceed three pooled connections,
                            // and each one is recycled after at most 60 s.
                            MySqlConnectionStringBuilder mysqlBuilder = new MySqlConnectionStringBuilder
                            {
                                Server = apiResponse.DbServer,
                                Port = (uint)apiResponse.DbPort,
                                Database = apiResponse.DbName,
                                UserID = apiResponse.DbUser,
                                Password = apiResponse.DbPassword,
                                // Paramètres pour limiter la charge sur le serveur distant
                                ConnectionTimeout = 30,
                                Pooling = true,
                                MinimumPoolSize = 0,
                                MaximumPoolSize = 3,
                                ConnectionLifeTime = 60, // Recyclage des connexions après 60s
                                ConnectionReset = true, // Recycle propre de la session serveur
                                Keepalive = 60 // Maintien de la TCP socket toutes les minutes
                            };
                            string mysqlConnectionString = mysqlBuilder.ConnectionString;

                            SqlConnection? mssqlConnection = null;
                            MySqlConnection? mysqlConnection = null;

                            bool connectionsSuccessful = false;
                            Exception? lastConnEx = null;
                            // Up to three attempts. Each attempt first disposes whatever the
                            // previous one left open, so a half-opened pair is never reused. The
                            // 10 s wait happens only between attempts: fail, 10 s, fail, 10 s,
                            // fail, then no final wait.
                            for (int retry = 0; retry < 3; retry++)
                            {
                                try
                                {
                                    if (mssqlConnection != null)
                                    {
                                        await mssqlConnection.DisposeAsync();
                                        mssqlConnection = null;
                                    }
                                    if (mysqlConnection != null)
                                    {
                                        await mysqlConnection.DisposeAsync();
                                        mysqlConnection = null;
                                    }

                                    // Tentative MSSQL locale avec repli automatique vers une instance SQL
                                    // locale alternative. Met à jour dbConfig.Server vers le serveur actif.
                                    mssqlConnection = await TryOpenMssqlWithFallbackAsync(dbConfig, mssqlConnectionString, stoppingToken);
                                    mssqlConnectionString = dbConfig.ToConnectionString(); // recalcule si fallback applique

                                    mysqlConnection = new MySqlConnection(mysqlConnectionString);

                                    // WaitAsync ends the wait as soon as the token is cancelled,
                                    // even if the open itself has not returned yet. The resulting
                                    // OperationCanceledException is rethrown below, once both
                                    // connections are released.
                                    await mysqlConnection.OpenAsync().WaitAsync(stoppingToken);

                                    connectionsSuccessful = true;
                                    _logger.LogInformation("Connexions MSSQL et MySQL établies avec succès.");
                                    break;
                                }
                                catch (OperationCanceledException)
                                {
                                    if (mssqlConnection != null) { try { await mssqlConnection.DisposeAsync(); } catch { } }
                                    if (mysqlConnection != null) { try { await mysqlConnection.DisposeAsync(); } catch { } }
                                    throw;
                                }
                                catch (Exception connEx)
                                {
                                    lastConnEx = connEx;
                                    _logger.LogWarning(connEx, "Échec de la connexion (tentative {retry}/{max}). Réessai dans {delay}s...", retry + 1, 3, 10);
                                    if (retry < 2)
                                    {
                                        await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                                    }
                                }
                            }

                            // Reached after three failed attempts. The null checks also cover the
                            // case where the flag was never set.
                            if (!connectionsSuccessful || mssqlConnection == null || mysqlConnection == null)
                            {
                                // Libérer explicitement les ressources avant de passer à la société suivante,
                                // sinon les connexions MySQL/MSSQL partiellement ouvertes restent
                                // inertes jusqu'au Dispose différé du pool (fuites / erreurs pool).
                                if (mssqlConnection != null)
                                {
                                    try { await mssqlConnection.DisposeAsync(); } catch { }
                                    mssqlConnection = null;
                                }
                                if (mysqlConnection != null)
                                {
                                    try { await mysqlConnection.DisposeAsync(); } catch { }
                                    mysqlConnection = null;
                                }
                                _logger.LogError(lastConnEx, "Impossible d'établir les connexions pour la société '{dbName}'. Société ignorée.", dbConfig.Name);
                                cycleHadErrors = true;
                                continue; // Passer à la société suivante
                            }

                            // These using statements dispose both connections on every exit from
                            // the block: normal completion, each continue inside it, and any
                            // exception.
                            using (mssqlConnection) // "using var" retirée car mssqlConnection est assignée au sein de la boucle
                            using (mysqlConnection)
                            {
                                // Rafraîchir le catalogue de synchronisation si nécessaire.
                                await _syncCatalogService.RefreshIfNeededAsync(dbConfig.Name, company.SyncToken, apiResponse.CatalogVersion, ConnectorVersion, SystemInfoService.KnownBatigestVersion(batigestVersion), stoppingToken);
                                // Le signal remote se traite avant tout autre travail pour cette
                                // société dans le cycle.
                                if (apiResponse.ForceRemote == 1)
                                {
                                    // L'application web demande une recopie des tables :
                                    // Batigest -> MySQL en replace complet, puis ACK force_remote=0.
                                    _logger.LogWarning("Force remote détecté pour '{dbName}'...", dbConfig.Name);
                                    var forced = await _syncService.ExecuteRemoteForceSyncAsync(
                                        mssqlConnection, mysqlConnection, dbConfig, _logger);
                                    // The acknowledgement is sent whether or not some tables
                                    // failed. forced.Failed is reported only in the log.
                                    var acknowledged = await _apiService.AcknowledgeForceSyncAsync(company.SyncToken);
                                    if (acknowledged)
                                    {
                                        _logger.LogWarning(
                                            "Force remote acquitté pour '{dbName}' (force_remote=0, force_statut=1) : {replaced} table(s) recopiée(s), {failed} en échec.",
                                            dbConfig.Name, forced.Replaced.Count, forced.Failed.Count);
                                    }
                                    else
                                    {
                                        // Si l'ACK échoue, le prochain cycle recevra encore
                                        // force_remote=1.
                                        _logger.LogWarning("Impossible d'acquitter le force remote pour '{dbName}'. Il sera relancé au prochain cycle.", dbConfig.Name);
                                    }
                                    continue;
                                }

                                try
                                {
                                    // The devis export uses only the MySQL connection and runs
                                    // before the normal passes. Any failure other than
                                    // cancellation is logged and the cycle continues.
                                    var devis = await _devisExportService.RunCycleAsync(mysqlConnection, dbConfig.Name, stoppingToken);
                                    if (devis.HasActivity)
                                    {
                                        _logger.LogInformation("Devis envoyés vers Batigest pour {dbName} : {report}", dbConfig.Name, devis);
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    throw;
                                }
                                catch (Exception devisEx)
                                {
                                    // Le push Web→Batigest ne doit jamais empêcher les mises à jour
                                    // article/client/stock du même cycle, ni le heartbeat de pilotage.
                                    _logger.LogWarning(devisEx, "Dépôt des devis ignoré pour {dbName}.", dbConfig.Name);
                                }

                                _logger.LogInformation("Vérification et synchronisation pour {dbName}.", dbConfig.Name);

                                // S'assurer que la connexion n'a pas été fermée par le serveur :
                                // si elle n'est pas ouverte, on la rouvre (après fermeture si Broken).
                                if (mysqlConnection!.State != System.Data.ConnectionState.Open)
                                {
                                    if (mysqlConnection.State == System.Data.ConnectionState.Broken)
                                    {
                                        await mysqlConnection.CloseAsync();
                                    }
                                    await mysqlConnection.OpenAsync().WaitAsync(stoppingToken);
                                }

                                // Neither call is wrapped, so if either one throws, both passes
                                // are skipped for this company and the cycle is marked as failed.
                                await _syncService.InitializeDatabaseForSyncAsync(mssqlConnection, dbConfig.Name);
                                await _syncService.EnsureSchemaIsSynchronizedAsync(mssqlConnection, mysqlConnection, dbConfig.Name, _logger);

                                // Fichier StePref Batigest : remonté s'il a changé.
                                // Non bloquant : une erreur ne saute pas le cycle.
                                try
                                {
                                    // Only cancellation escapes this step. Any other error is
                                    // logged as a warning, and the two passes still run.
                                    await _syncService.SyncStePrefFileIfChangedAsync(dbConfig.Name, mysqlConnection, mssqlConnection, _logger);
                                }
                                catch (OperationCanceledException)
                                {
                                    throw;
                                }
                                catch (Exception stePrefEx)
                                {
                                    _logger.LogWarning(stePrefEx, "Remontée StePref.Dat ignorée pour {dbName}.", dbConfig.Name);
                                }

                                // Passe 1 — MySQL → MSSQL (familles, articles, clients, stocks).
                                await _syncService.ExecuteMysqlToMssqlSyncAsync(mssqlConnection, mysqlConnection, company.SyncToken, _settings, dbConfig);

                                // Passe 2 — MSSQL → MySQL. Elle renvoie les tables et codes modifiés,
                                // utilisés pour la remontée des images.
                                var mssqlToMysqlOutcome = await _syncService.ExecuteMssqlToMysqlSyncAsync(mssqlConnection, mysqlConnection, company.SyncToken, dbConfig);

                                // Remontée des images. L'échec reste non bloquant pour le métier.
                                try
                                {
                                    // Uses the machine UUID read for this company earlier in this
                                    // iteration, not the one read at startup.
                                    var imageReport = await _imageSyncService.RunCycleAsync(
                                        mssqlConnection,
                                        company,
                                        machineUuid,
                                        mssqlToMysqlOutcome.ChangedTables,
                                        mssqlToMysqlOutcome.ChangedElementCodes,
                                        stoppingToken);
                                    if (imageReport.HasActivity)
                                    {
                                        _logger.LogInformation("Images de {dbName} : {report}", dbConfig.Name, imageReport);
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    throw;
                                }
                                catch (Exception imageEx)
                                {
                                    _logger.LogWarning(imageEx, "Remontée des images ignorée pour {dbName}.", dbConfig.Name);
                                }

                                // Synchronisation terminée : mise à jour de la version et de l'heure de dernière synchronisation.
                                await _apiService.UpdateConnectorVersionAsync(company.SyncToken, ConnectorVersion, batigestVersion);
                                await _apiService.UpdateLastSyncTimeAsync(company.SyncToken);

                                // Statut des modules de licence Sage : envoyé une fois par cycle.
                                var licenseSnapshot = _sageLicenseReaderService.GetLicenseInfo();
                                await _apiService.SendModulesStatusAsync(company.SyncToken, licenseSnapshot, apiResponse?.LicenceId);

                                // The continue skips the generic access failure warning just
                                // below. Leaving the using block disposes both connections.
                                continue; // Passer à la société suivante
                            } // Fin du using
                        }
                    }

                    // Reached for any status not handled above, or for a 200 whose status is not
                    // "success" or that lacks a server name. This is the only path where an
                    // authorisation answer marks the cycle as failed.
                    _logger.LogWarning("Échec de récupération des accès MySQL pour {dbName}. (Code: {code})", dbConfig.Name, syncStatusCode);
                    cycleHadErrors = true;
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("Arrêt du service demandé. Sortie de la boucle des sociétés.");
                    return; // Arrêt complet du service
                }
                catch (SqlException sqlEx) when ((sqlEx.Number == -2 || sqlEx.Number == 701) && consecutiveErrorCount < 2)
                {
                    // SQL Server saturated / worker resource exhaustion / blocking timeouts
                    // Instead of long global cycle pause, retry up to 2 times with a cooldown
                    _logger.LogWarning(sqlEx, "Blocage ou saturation SQL Server temporaire sur {dbName} (SQL {number}). Nouvelle tentative avec temporisation.", dbConfig.Name, sqlEx.Number);
                    cycleHadErrors = true;
                    continue; // Continue with next company
                }
                catch (Exception ex)
                {
                    // Any other exception only affects the current company. The remaining
                    // companies in this cycle are still processed.
                    _logger.LogError(ex, "Erreur sur la société {dbName}", dbConfig.Name);
                    cycleHadErrors = true;
                    continue;
                }
            }

            // --- BACKOFF LOGIC ---
            if (cycleHadErrors)
            {
                // Example with a 10 s base: failed cycles 1, 2, 3 and 4 in a row wait 10, 20, 40
                // and 80 s. The eighth would be 1280 s, so it is capped at 900 s and logged as 15m
                // 0s.
                consecutiveErrorCount++;

                // Backoff exponentiel : delai = baseDelay * 2^(count - 1), plafonne par maxDelay
                double nextDelaySeconds = baseDelay.TotalSeconds * Math.Pow(2, consecutiveErrorCount - 1);
                TimeSpan nextDelay = TimeSpan.FromSeconds(Math.Min(nextDelaySeconds, maxDelay.TotalSeconds));

                // From the fourth failed cycle in a row the flag stays on until a clean cycle.
                // While it is on, each wait is logged at information level instead of as a
                // warning.
                if (consecutiveErrorCount > 3 && !isLoggingReduced)
                {
                    isLoggingReduced = true;
                    _logger.LogWarning("Plus de 3 erreurs consécutives. Le service passe en mode de journalisation réduite.");
                }

                if (isLoggingReduced)
                {
                    _logger.LogInformation("En attente en raison d'erreurs persistantes. Nouvelle tentative dans {DelayMinutes}m {DelaySeconds}s.", nextDelay.Minutes, nextDelay.Seconds);
                }
                else
                {
                    _logger.LogWarning("Erreurs rencontrées. Échecs consécutifs : {count}. Prochaine tentative dans {DelayMinutes}m {DelaySeconds}s.", consecutiveErrorCount, nextDelay.Minutes, nextDelay.Seconds);
                }
                await Task.Delay(nextDelay, stoppingToken);
            }
            else
            {
                // The recovery message appears only after a failed streak, and it is also where
                // the reduced-logging flag is cleared.
                if (consecutiveErrorCount > 0)
                {
                    _logger.LogInformation("Le cycle a réussi. Reprise du fonctionnement normal.");
                    isLoggingReduced = false;
                }

                // A clean cycle resets the exponent, so the next failure starts again at the base
                // delay.
                consecutiveErrorCount = 0;
                _logger.LogInformation("Fin du cycle de synchronisation.");
                await Task.Delay(baseDelay, stoppingToken);
            }
        } // fin du while
    }

    /// <summary>
    /// Vérifie si le créneau horaire actuel est autorisé selon la matrice hebdomadaire du profil SQL.
    /// </summary>
    private static bool IsCurrentTimeAllowed(AppSettings settings)
    {
        // Si la matrice n'est pas définie ou est incomplète, on autorise par défaut
        if (settings.Schedule == null || settings.Schedule.Count < 7)
        {
            // A null schedule, or one with fewer than seven days, allows every hour of every day.
            return true;
        }

        var now = DateTime.Now;
        // DayOfWeek: Sunday=0, Monday=1, ..., Saturday=6.
        // Le JSON exige que l'index 0 mappe à Lundi, 1 à Mardi, etc. (Lundi à Dimanche).
        int dayIndex = ((int)now.DayOfWeek + 6) % 7;
        // Monday becomes (1 + 6) % 7 = 0 and Sunday becomes (0 + 6) % 7 = 6. The hour is the local
        // clock hour from 0 to 23, used directly as the index into the day.
        int hourIndex = now.Hour;

        if (dayIndex >= settings.Schedule.Count)
        {
            return true;
        }

        var dayArray = settings.Schedule[dayIndex];
        // A day list shorter than 24 allows every hour past its end. For example, 12 entries allow
        // every hour from noon onwards.
        if (hourIndex >= dayArray.Count)
        {
            return true;
        }

        // Returns the stored flag for this hour, and false pauses synchronisation for the whole
        // hour.
        return settings.Schedule[dayIndex][hourIndex];
    }

    /// <summary>
    /// Opens the company's SQL Server connection. Other local instance names are tried only when
    /// two conditions both hold: the first attempt fails with a network or instance error, and the
    /// configured server is local. Any other error, or a server that is not local, propagates
    /// unchanged.
    /// </summary>
    private async Task<SqlConnection> TryOpenMssqlWithFallbackAsync(
        DatabaseConfig dbConfig,
        string initialConnectionString,
        CancellationToken stoppingToken)
    {
        SqlConnection conn;
        try
        {
            conn = new SqlConnection(initialConnectionString);
            // Cancellation during this open throws OperationCanceledException rather than
            // SqlException, so the filter below lets it pass straight through.
            await conn.OpenAsync(stoppingToken);
            return conn;
        }
        catch (SqlException ex) when (IsNetworkOrInstanceError(ex) && DatabaseConfig.IsLocalServer(dbConfig.Server))
        {
            _logger.LogWarning(
                "Échec de connexion MSSQL sur '{Server}' ({Message}). Recherche d'une instance SQL locale alternative...",
                dbConfig.Server, ex.Message);

            // Candidates are tried in list order, and the first one that opens wins.
            var candidates = await GetLocalServerCandidatesAsync(dbConfig.Server);
            foreach (var candidate in candidates)
            {
                // Stopping between candidates leaves the loop early and rethrows the original
                // SqlException.
                if (stoppingToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // The connection string is built for the candidate without changing dbConfig,
                    // so a candidate that fails leaves the configuration untouched.
                    var altConnectionString = dbConfig.ToConnectionString(candidate);
                    conn = new SqlConnection(altConnectionString);
                    await conn.OpenAsync(stoppingToken);

                    _logger.LogInformation(
                        "Connexion MSSQL établie avec succès sur l'instance alternative '{Candidate}' pour la société '{dbName}' (la configuration indiquait '{Original}'). Mise à jour automatique de la configuration.",
                        candidate, dbConfig.Name, dbConfig.Server);

                    // Mettre à jour le serveur SQL de la société courante, ainsi que la valeur
                    // globale (persistée sur disque) si elle correspondait à l'ancien serveur
                    // ou désigne un serveur local.
                    var originalServer = dbConfig.Server;
                    // dbConfig.Server is changed in place, which the caller relies on to rebuild
                    // its connection string.
                    dbConfig.Server = candidate;
                    // The global server is replaced only if it equalled the old server or is
                    // itself local. Example: global "X", company server "X", candidate
                    // ".\SAGEBAT": the global becomes ".\SAGEBAT" and is saved.
                    if (_settings.GlobalDbServer == originalServer
                        || DatabaseConfig.IsLocalServer(_settings.GlobalDbServer))
                    {
                        _settings.GlobalDbServer = candidate;

                        try
                        {
                            // A failed save is only logged. The connection is still returned, and
                            // the new server stays in memory until the next reload replaces
                            // _settings.
                            await _configService.SaveConfigAsync(_settings);
                        }
                        catch (Exception saveEx)
                        {
                            _logger.LogWarning(saveEx, "Impossible de persister le nouveau serveur SQL '{Candidate}' dans la configuration.", candidate);
                        }
                    }

                    return conn;
                }
                catch (Exception candidateEx)
                {
                    // A failing candidate is logged only at debug level and the loop moves on. If
                    // every candidate fails, the original exception is rethrown after the loop.
                    _logger.LogDebug(candidateEx, "Échec de connexion sur l'instance candidate '{Candidate}'.", candidate);
                }
            }

            // Aucun repli n'a abouti : on propage l'exception d'origine pour le cycle principal
            throw;
        }
    }

    /// <summary>
    /// Matches by error number, or by text found anywhere in the message, case-insensitively. The
    /// message checks cover both English and French wording.
    /// </summary>
    private static bool IsNetworkOrInstanceError(SqlException ex)
    {
        return ex.Number == -1
            || ex.Number == 0
            || ex.Number == 2
            || ex.Number == 53
            || ex.Number == 258
            || ex.Number == 10054
            || ex.Number == 10061
            || ex.Message.IndexOf("network-related", StringComparison.OrdinalIgnoreCase) >= 0
            || ex.Message.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0
            || ex.Message.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0
            || ex.Message.IndexOf("introuvable", StringComparison.OrdinalIgnoreCase) >= 0
            || ex.Message.IndexOf("TCP Provider", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Builds the ordered list of instance names to try, without duplicates (case-insensitive) and
    /// without the server that just failed.
    /// </summary>
    private static async Task<List<string>> GetLocalServerCandidatesAsync(string currentServer)
    {
        var candidates = new List<string>();

        // 1. Instances SQL détectées sur la machine
        try
        {
            // Detected instances come first. If detection throws, the list simply starts with the
            // fixed defaults below.
            var detected = await MaintenanceService.DetectLocalSqlInstancesAsync();
            foreach (var inst in detected)
            {
                if (!string.IsNullOrWhiteSpace(inst)
                    && !candidates.Contains(inst, StringComparer.OrdinalIgnoreCase)
                    && !string.Equals(inst, currentServer, StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(inst);
                }
            }
        }
        catch
        {
            // Ignorer, minimum vital par défaut ci-dessous
        }

        // 2. Minimum vital par défaut (instances standards ou Sage Batigest)
        var defaultCandidates = new[]
        {
            ".\\SAGEBAT",                  // Sage Batigest spécifique
            Environment.MachineName + "\\SAGEBAT",
            "localhost\\SAGEBAT",
            "(local)\\SAGEBAT",            // Sage Batigest alternatif sans point
            "(local)",
            "."
        };

        // Each default is appended in the listed order unless it is already present or equals the
        // failed server. Example: with ".\SAGEBAT" failing and nothing detected, the list starts
        // with the machine-name SAGEBAT instance and ends with ".". The exclusion compares text
        // only, so different spellings of the same instance are still tried.
        foreach (var def in defaultCandidates)
        {
            if (!candidates.Contains(def, StringComparer.OrdinalIgnoreCase)
                && !string.Equals(def, currentServer, StringComparison.OrdinalIgnoreCase))
            {
                candidates.Add(def);
            }
        }

        // The list may be empty if detection found nothing and every default was excluded. The
        // caller then rethrows the original error.
        return candidates;
    }

    /// <summary>
    /// Strike counter keyed by database name, compared case-insensitively. It lives only in memory,
    /// so restarting the service starts every database again from zero.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _consecutiveAuth401 = new(StringComparer.OrdinalIgnoreCase);
}
