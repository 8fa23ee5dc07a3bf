using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Services;
using MySql.Data.MySqlClient;
using Sentry;

namespace DorvaTra.Connector.Service;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly ConfigService _configService;
    private readonly SyncService _syncService;
    private readonly ApiService _apiService;
    private readonly SystemInfoService _systemInfoService;
    private readonly UpdaterService _updaterService;
    private AppSettings _settings = new AppSettings();
    private const string ConnectorVersion = "5.2.1";

    public Worker(
        ILogger<Worker> logger, 
        ConfigService configService, 
        SyncService syncService, 
        ApiService apiService,
        SystemInfoService systemInfoService,
        UpdaterService updaterService)
    {
        _logger = logger;
        _configService = configService;
        _syncService = syncService;
        _apiService = apiService;
        _systemInfoService = systemInfoService;
        _updaterService = updaterService;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Le service de synchronisation DorvaTra démarre.");

        try
        {
            _settings = await _configService.LoadConfigAsync();
            _logger.LogInformation("Configuration chargée avec succès.");

            var machineUuid = await _systemInfoService.GetMachineUuidAsync();
            var machineName = await _systemInfoService.GetDeviceNameAsync();

            SentrySdk.ConfigureScope(scope =>
            {
                scope.User = new SentryUser
                {
                    Id = _settings.LicenseKey, // ID du compte/licence
                    Username = machineName
                };
                scope.SetTag("connector_version", ConnectorVersion);
                scope.SetTag("machine_uuid", machineUuid); // On stocke l'UUID dans un tag pour ne pas écraser l'ID réel de l'utilisateur
            });
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Impossible de charger la configuration. Le service ne peut pas démarrer correctement.");
            return;
        }
        
        int consecutiveErrorCount = 0;
        TimeSpan baseDelay = TimeSpan.FromSeconds(10);
        TimeSpan maxDelay = TimeSpan.FromMinutes(15);
        bool isLoggingReduced = false;
        DateTime lastUpdateCheck = DateTime.MinValue;

        while (!stoppingToken.IsCancellationRequested)
        {
            // Vérification des mises à jour toutes les 24 heures
            if (DateTime.Now - lastUpdateCheck >= TimeSpan.FromHours(24))
            {
                bool isUpdating = await _updaterService.CheckAndApplyUpdateAsync(ConnectorVersion, _settings.LicenseKey);
                if (isUpdating)
                {
                    _logger.LogWarning("Une mise à jour a été lancée. Le service se met en pause et attend d'être arrêté par l'installeur...");
                    // On attend indéfiniment que l'installeur (Inno Setup) vienne nous tuer
                    await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken);
                    return;
                }
                lastUpdateCheck = DateTime.Now;
            }

            if (consecutiveErrorCount == 0)
            {
                _logger.LogInformation("Début du cycle de synchronisation à : {time}", DateTimeOffset.Now);
            }
            
            bool cycleHadErrors = false;

            foreach (var dbEntry in _settings.Databases)
            {
                var dbConfig = dbEntry.Value;
                _logger.LogInformation("Traitement de la base de données : {dbName}", dbConfig.Name);
                SentrySdk.AddBreadcrumb($"Traitement de la base : {dbConfig.Name}", "db.sync", null, null, Sentry.BreadcrumbLevel.Info);

                try
                {
                    var machineUuid = await _systemInfoService.GetMachineUuidAsync();

                    // 1. Appeler l'API pour vérifier la licence et obtenir les credentials de la DB distante
                    var (httpStatus, licenseResponse) = await _apiService.CheckLicenseAsync(_settings.LicenseKey, dbConfig.Name);

                    if (httpStatus == 200 && licenseResponse?.Status == "success" && !string.IsNullOrEmpty(licenseResponse.DbServer))
                    {
                        // 2. Mettre à jour les infos de version avant la sync
                        var batigestVersion = await _systemInfoService.GetBatigestVersionAsync();
                        _logger.LogInformation("Mise à jour des versions (Connecteur: {version}, Batigest: {batigestVersion})", ConnectorVersion, batigestVersion);
                        var updateSuccess = await _apiService.UpdateConnectorVersionAsync(_settings.LicenseKey, ConnectorVersion, batigestVersion);
                        if (!updateSuccess)
                        {
                            _logger.LogWarning("Échec de la mise à jour des versions sur l'API.");
                        }

                        // 3. Construire les chaînes de connexion dynamiques
                        var mssqlConnectionString = BuildMssqlConnectionString(dbConfig);
                        var mysqlBuilder = new MySqlConnectionStringBuilder
                        {
                            Server = licenseResponse.DbServer,
                            Port = (uint)licenseResponse.DbPort,
                            Database = licenseResponse.DbName,
                            UserID = licenseResponse.DbUser,
                            Password = licenseResponse.DbPassword,
                            ConnectionTimeout = 30,
                            Pooling = true,
                            MinimumPoolSize = 0,
                            MaximumPoolSize = 10,
                            ConnectionLifeTime = 300
                        };
                        var mysqlConnectionString = mysqlBuilder.ConnectionString;
                        
                        // Implémenter un mécanisme de retry pour les connexions aux deux bases de données
                        SqlConnection? mssqlConnection = null;
                        MySqlConnection? mysqlConnection = null;
                        bool connectionsSuccessful = false;
                        
                        for (int retry = 0; retry < 3; retry++) // 3 tentatives maximum
                        {
                            try
                            {
                                // Fermer les connexions précédentes si elles existent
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

                                // Tenter d'établir les nouvelles connexions
                                mssqlConnection = new SqlConnection(mssqlConnectionString);
                                await mssqlConnection.OpenAsync(stoppingToken);

                                mysqlConnection = new MySqlConnection(mysqlConnectionString);
                                await mysqlConnection.OpenAsync(stoppingToken);

                                connectionsSuccessful = true;
                                _logger.LogInformation("Connexions MSSQL et MySQL établies avec succès.");
                                break; // Sortir de la boucle si les deux connexions réussissent
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Échec de la connexion (tentative {retry}/{max}). Réessai dans {delay}s...", retry + 1, 3, 10);

                                if (mssqlConnection != null)
                                {
                                    try
                                    {
                                        await mssqlConnection.DisposeAsync();
                                    }
                                    catch { }
                                    mssqlConnection = null;
                                }

                                if (mysqlConnection != null)
                                {
                                    try
                                    {
                                        await mysqlConnection.DisposeAsync();
                                    }
                                    catch { }
                                    mysqlConnection = null;
                                }

                                // Attendre avant la prochaine tentative sauf si c'est la dernière
                                if (retry < 2)
                                {
                                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                                }
                            }
                        }

                        if (!connectionsSuccessful || mssqlConnection == null || mysqlConnection == null)
                        {
                            _logger.LogError("Impossible d'établir les connexions à la base de données après {max} tentatives. Cette base est ignorée pour ce cycle.", 3);
                            cycleHadErrors = true;
                            continue; // Passer à la prochaine base de données
                        }

                        using (mssqlConnection)
                        using (mysqlConnection)
                        {
                            _logger.LogInformation("Vérification et synchronisation du schéma pour {dbName}.", dbConfig.Name);
                            await _syncService.EnsureSchemaIsSynchronizedAsync(mssqlConnection, mysqlConnection, _logger);
                            await _syncService.InitializeDatabaseForSyncAsync(mssqlConnection, dbConfig.Name);

                            _logger.LogInformation("Démarrage du flux MySQL -> MSSQL.");
                            await _syncService.ExecuteMysqlToMssqlSyncAsync(mssqlConnection, mysqlConnectionString, _settings, dbConfig);

                            _logger.LogInformation("Démarrage du flux MSSQL -> MySQL.");
                            await _syncService.ExecuteMssqlToMysqlSyncAsync(mssqlConnection, mysqlConnectionString, _settings.LicenseKey, dbConfig);
                            
                            _logger.LogInformation("Mise à jour de l'heure de dernière synchronisation sur l'API.");
                            var updateTimeSuccess = await _apiService.UpdateLastSyncTimeAsync(_settings.LicenseKey, dbConfig.Name);
                            if (!updateTimeSuccess)
                            {
                                _logger.LogWarning("Échec de la mise à jour de l'heure de dernière synchronisation sur l'API.");
                            }
                        }
                    }
                    else
                    {
                        _logger.LogWarning("Échec de la récupération des identifiants distants pour {dbName}. Code: {code}. Message: {msg}. Cette base est ignorée.",
                            dbConfig.Name, httpStatus, licenseResponse?.Message ?? "Aucun message.");
                        cycleHadErrors = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Une erreur est survenue lors de la synchronisation de la base {dbName}", dbConfig.Name);
                    cycleHadErrors = true;
                }
            }

            if (cycleHadErrors)
            {
                consecutiveErrorCount++;
                
                // Calcul du délai avec backoff exponentiel
                double nextDelaySeconds = baseDelay.TotalSeconds * Math.Pow(2, consecutiveErrorCount - 1);
                TimeSpan delay = TimeSpan.FromSeconds(Math.Min(nextDelaySeconds, maxDelay.TotalSeconds));

                // Après 3 erreurs consécutives, réduire la fréquence de journalisation
                if (consecutiveErrorCount > 3 && !isLoggingReduced)
                {
                    isLoggingReduced = true;
                    _logger.LogWarning("Plus de 3 erreurs consécutives. Le service passe en mode de journalisation réduite pour préserver l'espace disque. Les tentatives continueront en arrière-plan.");
                }

                if (isLoggingReduced)
                {
                    _logger.LogInformation("Le service est en attente en raison d'erreurs persistantes. Nouvelle tentative dans {DelayMinutes} minutes et {DelaySeconds} secondes.", 
                        delay.Minutes, delay.Seconds);
                }
                else
                {
                    _logger.LogWarning("Le cycle de synchronisation a rencontré des erreurs. Nombre d'échecs consécutifs : {count}. Augmentation du délai d'attente. Prochaine tentative dans {DelayMinutes} minutes et {DelaySeconds} secondes.", 
                        consecutiveErrorCount, delay.Minutes, delay.Seconds);
                }

                await Task.Delay(delay, stoppingToken);
            }
            else
            {
                if (consecutiveErrorCount > 0)
                {
                    _logger.LogInformation("Le cycle de synchronisation a réussi. Le service reprend son fonctionnement normal.");
                    isLoggingReduced = false;
                }
                
                consecutiveErrorCount = 0;
                _logger.LogInformation("Fin du cycle de synchronisation.");

                // Délai normal entre les synchronisations réussies
                await Task.Delay(baseDelay, stoppingToken);
            }
        }
    }

    private string BuildMssqlConnectionString(DatabaseConfig config)
    {
        var builder = new SqlConnectionStringBuilder
        {
            InitialCatalog = config.Name,
            TrustServerCertificate = true
        };

        if (config.Server.Contains('\\'))
        {
            builder.DataSource = config.Server;
        }
        else
        {
            builder.DataSource = $"{config.Server},{config.Port}";
        }

        if (config.ConnectionType == "1")
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = config.User;
            builder.Password = config.Password;
        }

        return builder.ConnectionString;
    }
}
