/*
 * Prepares a local SQL Server database for synchronisation and runs a forced full copy of selected
 * tables from a remote MySQL database into it. Initialization runs an embedded SQL script batch by
 * batch. It then enables change tracking on catalogue tables that exist and are not yet tracked,
 * and logs absent, refused or differently-cased tables only when that set changes. Listing the
 * tables also records each table's modify_date and drops the per-table structure caches when that
 * date moves; NeedsSchemaCheck and MarkSchemaSynchronized compare against these dates. The forced
 * sync stops the Windows service, gets remote credentials from the API, opens both connections,
 * initializes, copies the resolved tables and syncs StePref.Dat, then restarts the service in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Models.Api;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;

namespace DorvaTra.Connector.Core.Services;

public partial class SyncService
{
    private readonly WindowsServiceManager _serviceManager;
    private readonly ApiService _apiService;
    private readonly SystemInfoService _systemInfoService;
    private readonly ILogger<SyncService> _logger;
    /// <summary>
    /// Supplies, per local database name, the table catalogue whose entries say whether a table
    /// wants change tracking and column-level tracking.
    /// </summary>
    private readonly SyncCatalogService _catalog;

    // Délai des commandes de service.sql et de l'activation du suivi des modifications.
    private const int BaseScriptTimeoutSeconds = 120;

    public SyncService(WindowsServiceManager serviceManager, ApiService apiService,
        SystemInfoService systemInfoService, SyncCatalogService catalog, ILogger<SyncService> logger)
    {
        _serviceManager = serviceManager;
        _apiService = apiService;
        _systemInfoService = systemInfoService;
        _catalog = catalog;
        _logger = logger;
    }

    /// <summary>
    /// Prépare la base de données SQL Server pour la synchronisation.
    /// </summary>
    /// <param name="connection">Connexion SQL Server</param>
    /// <param name="dbName">Nom de la base de données</param>
    public async Task InitializeDatabaseForSyncAsync(SqlConnection connection, string dbName)
    {
        try
        {
            // The script runs before change tracking is enabled. An exception from either step is
            // logged with the database name and rethrown to the caller.
            await RunBaseScriptAsync(connection, dbName);
            await EnableChangeTrackingAsync(connection, dbName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Une erreur est survenue lors de l'initialisation de la base de données '{dbName}'.", dbName);
            throw;
        }
    }
    
    /// <summary>
    /// Reads service.sql from the assembly's embedded resources, replaces the BTG_DOS token with
    /// the target database name, and runs the result on the open connection. A missing resource is
    /// only logged and the method returns normally, so initialization still goes on to change
    /// tracking.
    /// </summary>
    private async Task RunBaseScriptAsync(SqlConnection connection, string dbName)
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var resourceName = "DorvaTra.Connector.Core.service.sql"; 
        string script;

        using (var stream = assembly.GetManifestResourceStream(resourceName))
        {
            if (stream == null)
            {
                _logger.LogError("La ressource SQL embarquée '{resourceName}' est introuvable.", resourceName);
                return;
            }
            using var reader = new StreamReader(stream);
            script = await reader.ReadToEndAsync();
        }
        
        // Replace BTG_DOS with the target database name
        script = script.Replace("BTG_DOS", dbName);
        
        // ExecuteNonQuery cannot run a GO separator, so the text is cut on the literal "GO". The
        // split is case-sensitive and matches GO anywhere, so any other uppercase GO in the script
        // would also cut a batch.
        var commands = script.Split(new[] { "GO" }, StringSplitOptions.RemoveEmptyEntries);
        
        for (var index = 0; index < commands.Length; index++)
        {
            var commandText = commands[index];
            // Whitespace-only pieces, such as the line breaks between two adjacent separators, are
            // skipped.
            if (string.IsNullOrWhiteSpace(commandText)) continue;
            
            // Every batch gets the 120-second timeout. SqlExceptions other than a timeout
            // propagate without the extra log below.
            using var command = new SqlCommand(commandText, connection)
            { CommandTimeout = BaseScriptTimeoutSeconds };
            try
            {
                await command.ExecuteNonQueryAsync();
            }
            catch (SqlException e) when (e.Number == -2) // -2 : délai dépassé
            {
                // Error -2 is the client-side timeout. The log gives a 1-based position such as
                // 3/7 and the start of the batch, and the rethrow stops the remaining batches.
                _logger.LogError(e,
                    "Délai de {timeout} s dépassé sur le lot {index}/{count} de service.sql pour '{dbName}' — attente de verrou probable. Début du lot : {sql}",
                    BaseScriptTimeoutSeconds, index + 1, commands.Length, dbName, Abbreviate(commandText));
                throw;
            }
        }
    }

    /// <summary>
    /// Début d'une commande SQL suffisant pour l'identifier dans un log : sans ça, un
    /// timeout sur service.sql ne dit pas sur quelle requête il survient.
    /// </summary>
    private static string Abbreviate(string sql)
    {
        // Collapses every run of whitespace, newlines included, into one space so the batch fits
        // on a single log line.
        string flat = System.Text.RegularExpressions.Regex.Replace(sql, @"\s+", " ").Trim();
        // Keeps at most 120 characters: a 300-character batch becomes its first 120 characters
        // followed by an ellipsis.
        return flat.Length <= 120 ? flat : flat[..120] + "…";
    }

    /// <summary>
    /// Active le suivi des modifications sur les tables du catalogue local qui le demandent
    /// et qui ne sont pas encore suivies. Une table du catalogue absente de la base est
    /// ignorée ; un rejet par SQL Server est remonté dans le journal.
    /// </summary>
    private async Task EnableChangeTrackingAsync(SqlConnection connection, string dbName)
    {
        var catalog = _catalog.For(dbName);
        // The returned set is case-insensitive and keeps the server's casing. It is stored per
        // database so BatigestName can later map a catalogue name to the stored name.
        var existing = await ReadTablesAndRefreshSchemaCacheAsync(connection, dbName, BaseScriptTimeoutSeconds);
        _batigestTables[dbName] = existing;

        // Only entries flagged for tracking whose names pass IsSafeIdentifier are kept, because
        // these names are concatenated into SQL text below. Each rejected name is logged by
        // IsSafeIdentifier.
        var wanted = catalog.Tables
            .Where(t => t.ChangeTracking && IsSafeIdentifier(t.Name))
            .ToList();
        // With nothing wanted, the method returns before ReportChangeTrackingGaps, so casing
        // differences are not reported in that case either.
        if (wanted.Count == 0) return;

        // Tracked table names, compared case-insensitively like the listed tables.
        var tracked = await ReadNamesAsync(connection, "SELECT OBJECT_NAME(object_id) FROM sys.change_tracking_tables", BaseScriptTimeoutSeconds);

        // Uses every catalogue table, not only tracked ones. A catalogue entry "clients" with a
        // database table "Clients" yields ("clients", "Clients"), because the case-insensitive
        // lookup returns the stored name and the ordinal comparison sees the difference.
        List<(string Catalog, string Batigest)> recased = catalog.Tables
            .Where(t => existing.TryGetValue(t.Name, out var actual) && !string.Equals(actual, t.Name, StringComparison.Ordinal))
            .Select(t => (t.Name, BatigestName(dbName, t.Name)))
            .ToList();

        // Wanted tables that match no dbo table even when casing is ignored.
        var absent = wanted
            .Where(t => !existing.Contains(t.Name))
            .Select(t => t.Name)
            .ToList();

        // Present but untracked tables. A table tracked under any casing is skipped.
        var toEnable = wanted
            .Where(t => existing.Contains(t.Name) && !tracked.Contains(t.Name))
            .ToList();

        var enabled = new List<string>();
        var refused = new List<(string Table, string Reason)>();
        foreach (var table in toEnable)
        {
            // The statement uses the database's own casing of the name.
            string name = BatigestName(dbName, table.Name);
            string trackColumns = table.TrackColumnsUpdated ? "ON" : "OFF";
            // The IF guard repeats the existence and tracking checks on the server, so a table
            // that became tracked in the meantime is left alone instead of raising an error.
            string sql =
                "\nIF OBJECT_ID('dbo." + name + "') IS NOT NULL" +
                "\n   AND NOT EXISTS (SELECT 1 FROM sys.change_tracking_tables" +
                "\n                    WHERE object_id = OBJECT_ID('dbo." + name + "'))" +
                "\nBEGIN" +
                "\n    ALTER TABLE dbo.[" + name + "] ENABLE CHANGE_TRACKING WITH (TRACK_COLUMNS_UPDATED = " + trackColumns + ");" +
                "\nEND";
            // Each table is attempted on its own, so a refusal on one does not stop the others.
            try
            {
                using var cmd = new SqlCommand(sql, connection)
                {
                    CommandTimeout = BaseScriptTimeoutSeconds
                };
                await cmd.ExecuteNonQueryAsync();
                // Counted as enabled once the statement runs without error, even if the
                // server-side guard skipped the ALTER.
                enabled.Add(name);
            }
            catch (Exception ex)
            {
                // The message is kept for the error log in ReportChangeTrackingGaps.
                refused.Add((name, ex.Message));
            }
        }

        if (enabled.Count > 0)
        {
            _logger.LogWarning("Change Tracking activé sur {count} table(s) de '{dbName}' : {tables}.",
                enabled.Count, dbName, string.Join(", ", enabled));
        }

        ReportChangeTrackingGaps(dbName, absent, refused, recased);
    }

    /// <summary>
    /// Nom réel de la table dans la base Batigest (casse comprise), ou le nom du catalogue
    /// s'il n'est pas connu.
    /// </summary>
    private static string BatigestName(string localDbName, string catalogName)
    {
        // Falls back to the catalogue name when the database was never listed or has no such
        // table. _batigestTables is static and shared, so the mapping reflects the last
        // EnableChangeTrackingAsync run for that database.
        if (!_batigestTables.TryGetValue(localDbName, out var tables) || !tables.TryGetValue(catalogName, out var actual))
            return catalogName;
        return actual;
    }

    /// <summary>
    /// Journalise les tables absentes, refusées ou saisies avec une autre casse, une seule
    /// fois tant que la situation ne change pas.
    /// </summary>
    private void ReportChangeTrackingGaps(string dbName, List<string> absent,
        List<(string Table, string Reason)> refused, List<(string Catalog, string Batigest)> recased)
    {
        // The key is sorted so list order does not matter. Absent and refused names sort
        // case-insensitively, recased names ordinally. Example: absent {B, a}, nothing refused,
        // recased {x} gives "a|B##x". With nothing to report the key is "##".
        string signature =
            string.Join("|", absent.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)) + "#" +
            string.Join("|", refused.Select(r => r.Table).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)) + "#" +
            string.Join("|", recased.Select(r => r.Catalog).OrderBy(n => n, StringComparer.Ordinal));

        // The last key is kept per database. An identical key returns without logging, so repeated
        // initializations stay silent until the situation changes.
        bool alreadyReported = _reportedGaps.TryGetValue(dbName, out var previous);
        if (alreadyReported && previous == signature) return;
        _reportedGaps[dbName] = signature;

        if (recased.Count > 0)
        {
            _logger.LogWarning(
                "Catalogue de '{dbName}' : nom(s) de table saisi(s) avec une autre casse que dans Batigest ({tables}). La synchronisation emploie le nom Batigest ; corrigez le catalogue pour lever l'ambiguïté.",
                dbName, string.Join(", ", recased.Select(r => r.Catalog + " → " + r.Batigest)));
        }

        if (absent.Count == 0 && refused.Count == 0)
        {
            // The all-tracked message needs an earlier key that did not start with "##", meaning
            // the previous report listed absent or refused tables. A first run with no gaps logs
            // nothing.
            if (alreadyReported && !previous!.StartsWith("##", StringComparison.Ordinal))
            {
                _logger.LogWarning("Change Tracking : toutes les tables du catalogue sont désormais suivies sur '{dbName}'.", dbName);
            }
            return;
        }

        if (absent.Count > 0)
        {
            _logger.LogWarning(
                "{count} table(s) du catalogue absente(s) de la base Batigest '{dbName}' : {tables}. Elles sont ignorées ; la synchronisation des autres se poursuit normalement.",
                absent.Count, dbName, string.Join(", ", absent));
        }

        // Each refused table gets its own error entry carrying the SQL Server message.
        foreach (var (table, reason) in refused)
        {
            _logger.LogError(
                "Change Tracking refusé par SQL Server sur '{table}' ({dbName}) : {reason} La table ne sera NI suivie NI reprise tant que ce n'est pas corrigé — la cause habituelle est une table sans clé primaire.",
                table, dbName, reason);
        }
    }

    /// <summary>
    /// Liste les tables du schéma dbo de la base et invalide les caches de structure
    /// d'une table dont le modify_date SQL Server a changé depuis la lecture précédente.
    /// </summary>
    private async Task<HashSet<string>> ReadTablesAndRefreshSchemaCacheAsync(SqlConnection connection, string dbName, int timeoutSeconds = 120)
    {
        // Case-insensitive so lookups by catalogue name ignore casing, while TryGetValue still
        // returns the name as stored.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = new SqlCommand("SELECT name, modify_date FROM sys.tables WHERE schema_id = SCHEMA_ID('dbo')", connection)
        {
            CommandTimeout = timeoutSeconds
        };
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Rows with a null name are skipped.
            if (reader.IsDBNull(0)) continue;
            string name = reader.GetString(0);
            names.Add(name);
            // A table with no modify_date is still listed, but its caches and stored date are left
            // untouched.
            if (reader.IsDBNull(1)) continue;
            var lastModify = reader.GetDateTime(1);
            // The key combines database and table, e.g. "MyDb:Clients", using the server's casing
            // of the table name.
            string cacheKey = dbName + ":" + name;
            // Caches are dropped only when an earlier date exists and differs. The first listing
            // of a table just records its date.
            if (_mssqlTableModifyDates.TryGetValue(cacheKey, out var previousModify)
                && previousModify != lastModify)
            {
                _tableSchemaCache.TryRemove(cacheKey, out _);
                _tableNullableCache.TryRemove(cacheKey, out _);
                _primaryKeyCache.TryRemove(cacheKey, out _);
                _identityColumnCache.TryRemove(cacheKey, out _);
                // Removing the synced date makes NeedsSchemaCheck return true for this table until
                // MarkSchemaSynchronized records the new date.
                _syncedSchemaModifyDates.TryRemove(cacheKey, out _);
                _logger.LogInformation(
                    "Changement de structure SQL Server détecté sur '{table}' ({dbName}, modify_date={date:O}) : caches invalidés.",
                    name, dbName, lastModify);
            }
            // Always stores the latest date, which the next listing compares against.
            _mssqlTableModifyDates[cacheKey] = lastModify;
        }
        return names;
    }

    /// <summary>
    /// Structure de la table à revérifier : modify_date SQL Server inconnu, jamais marqué
    /// comme synchronisé, ou différent de celui mémorisé à son dernier succès.
    /// </summary>
    private static bool NeedsSchemaCheck(string localDbName, string tableName)
    {
        // A blank database name cannot form a key, so a check is always requested.
        if (string.IsNullOrWhiteSpace(localDbName)) return true;
        string cacheKey = localDbName + ":" + tableName;
        if (!_mssqlTableModifyDates.TryGetValue(cacheKey, out var lastModify)) return true;
        // Example: listed at T and marked at T gives false. A later listing at T2 gives true until
        // the table is marked again.
        return !_syncedSchemaModifyDates.TryGetValue(cacheKey, out var syncedModify)
            || syncedModify != lastModify;
    }

    /// <summary>
    /// Mémorise le modify_date SQL Server de la table qui vient d'être structurellement
    /// revalidée.
    /// </summary>
    private static void MarkSchemaSynchronized(string localDbName, string tableName)
    {
        // A blank database name records nothing.
        if (string.IsNullOrWhiteSpace(localDbName)) return;
        string cacheKey = localDbName + ":" + tableName;
        // Only a date already read by ReadTablesAndRefreshSchemaCacheAsync can be recorded, so an
        // unlisted table keeps needing a check.
        if (_mssqlTableModifyDates.TryGetValue(cacheKey, out var lastModify))
        {
            _syncedSchemaModifyDates[cacheKey] = lastModify;
        }
    }

    /// <summary>
    /// Collects the first column of each row into a case-insensitive set, skipping nulls.
    /// </summary>
    private static async Task<HashSet<string>> ReadNamesAsync(SqlConnection connection, string sql, int timeoutSeconds = 120)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = new SqlCommand(sql, connection)
        {
            CommandTimeout = timeoutSeconds
        };
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            if (!reader.IsDBNull(0)) names.Add(reader.GetString(0));
        }
        return names;
    }

    /// <summary>
    /// The name is passed as a parameter and bracketed on the server side. Type 'U' limits the
    /// match to user tables in dbo.
    /// </summary>
    private static async Task<bool> MssqlTableExistsAsync(SqlConnection connection, string tableName)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.[' + @name + N']', N'U') IS NULL THEN 0 ELSE 1 END",
            connection);
        cmd.Parameters.AddWithValue("@name", tableName);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1;
    }

    /// <summary>
    /// An unknown name gives a null object_id, which matches no row, so the result is false.
    /// </summary>
    private static async Task<bool> IsChangeTrackedAsync(SqlConnection connection, string tableName)
    {
        using var cmd = new SqlCommand(
            "SELECT COUNT(*) FROM sys.change_tracking_tables WHERE object_id = OBJECT_ID(N'dbo.[' + @name + N']')",
            connection);
        cmd.Parameters.AddWithValue("@name", tableName);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
    }

    /// <summary>
    /// Accepts 1 to 128 characters that start with a letter or underscore and continue with
    /// letters, digits or underscores. char.IsLetter accepts any Unicode letter, so "Détail"
    /// passes, while spaces, dots, brackets and hyphens fail. Each rejection logs the name.
    /// </summary>
    private bool IsSafeIdentifier(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128)
        {
            _logger.LogError("Nom de table refusé par le connecteur : « {name} ».", name);
            return false;
        }
        if (!(char.IsLetter(name[0]) || name[0] == '_'))
        {
            _logger.LogError("Nom de table refusé par le connecteur : « {name} ».", name);
            return false;
        }
        foreach (char ch in name)
        {
            if (!(char.IsLetterOrDigit(ch) || ch == '_'))
            {
                _logger.LogError("Nom de table refusé par le connecteur : « {name} ».", name);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Reports progress from 5 to 100 through the callback and returns the outcome. Errors are
    /// reported and logged rather than thrown, and Completed is set only when the copy loop and the
    /// StePref.Dat step both finish.
    /// </summary>
    public async Task<ForceSyncOutcome> ExecuteForceSyncAsync(
        DatabaseConfig localDbConfig,
        List<string> tablesToSync,
        IProgress<SyncProgressReport> progress,
        string syncToken,
        string sessionToken)
    {
        var outcome = new ForceSyncOutcome();
        // Holds the last reported percentage, so warnings and the critical error reuse it.
        int overallProgress = 0;

        void report(int ov, string log, string item, int itemProg) =>
            progress.Report(new SyncProgressReport { OverallProgress = ov, LogMessage = log, CurrentItemText = item, CurrentItemProgress = itemProg });

        try
        {
            // Arrêt du service
            report(overallProgress = 5, "Arrêt du service DorvaTra...", "Service Windows", 50);
            // The service is stopped before either database is touched. The finally block restarts
            // it on every path, including a failed stop.
            await _serviceManager.StopServiceAsync();
            
            // Get credentials via API (dbServer + port injectés par le serveur)
            report(overallProgress = 10, "Récupération des identifiants de la base de données distante...", "API", 25);
            var machineUuid = await _systemInfoService.GetMachineUuidAsync();
            var (authCode, authResponse) = await _apiService.CheckSyncAuthAsync(syncToken, machineUuid, sessionToken);

            // The checks run in order: 403 is a lost manager session and 0 is no answer. Any other
            // non-200 code, a non-success status or a missing DbName fails with the API error or
            // the HTTP code. Each throw lands in the outer catch.
            if (authCode == 403)
                throw new Exception("Compte gestionnaire déconnecté. Reconnectez-vous depuis l'écran de connexion avant de lancer une synchronisation forcée.");
            if (authCode == 0)
                throw new Exception("Serveur DorvaTra injoignable. Vérifiez la connexion internet du poste, puis relancez la synchronisation.");
            if (authCode != 200 || authResponse?.Status != "success" || authResponse.DbName == null)
                throw new Exception("Échec de l'authentification via API : " + (authResponse?.Error ?? $"HTTP {authCode}"));

            report(overallProgress = 15, "Identifiants récupérés pour la base : " + authResponse.DbName, "API", 100);

            // Create remote MySQL connection string with port injected by the server
            var mysqlBuilder = new MySqlConnectionStringBuilder
            {
                Server = authResponse.DbServer,
                Port = (uint)authResponse.DbPort,
                Database = authResponse.DbName,
                UserID = authResponse.DbUser,
                Password = authResponse.DbPassword,
                AllowUserVariables = true,
                AllowLoadLocalInfile = true,
                Pooling = false
            };
            // With pooling disabled, disposing the connection closes the physical link before the
            // service restarts.
            var mysqlConnectionString = mysqlBuilder.ConnectionString;

            // Create local SQL Server connection string
            var mssqlConnectionString = localDbConfig.ToConnectionString();

            // Both connections are disposed at the end of this block, before the finally block
            // runs.
            using (var mssqlConnection = new SqlConnection(mssqlConnectionString))
            using (var mysqlConnection = new MySqlConnection(mysqlConnectionString))
            {
                await mssqlConnection.OpenAsync();
                report(overallProgress = 20, "Connecté à la base de données locale (MSSQL).", "Connexion MSSQL", 100);

                await mysqlConnection.OpenAsync();
                report(overallProgress = 25, "Connecté à la base de données distante (MySQL).", "Connexion MySQL", 100);

                // Initialize DB
                report(overallProgress = 28, "Activation du suivi des modifications (Change Tracking)...", "Change Tracking", 50);
                try
                {
                    await InitializeDatabaseForSyncAsync(mssqlConnection, localDbConfig.Name);
                }
                catch (Exception ex)
                {
                    // A failed initialization is only a warning here, and the copy still proceeds.
                    report(overallProgress, "AVERTISSEMENT : suivi des modifications non vérifié (" + ex.Message + "). Le service l'activera à son redémarrage.", "Change Tracking", 100);
                }

                // Requested names missing from the local database are collected in outcome.Absent
                // and reported just below.
                var tables = await ResolveForceTablesAsync(mssqlConnection, localDbConfig.Name, tablesToSync, outcome);
                if (outcome.Absent.Count > 0)
                    report(overallProgress, $"{outcome.Absent.Count} table(s) absente(s) de cette base Batigest, ignorée(s) : {string.Join(", ", outcome.Absent)}", "Schéma", 100);

                report(overallProgress = 30, $"Recopie de {tables.Count} table(s)...", "Données", 0);

                for (var i = 0; i < tables.Count; i++)
                {
                    var tableName = tables[i];
                    // Spreads the copies over 30 to 90. With 4 tables, the tables start at 30, 45,
                    // 60 and 75. With no tables the loop never runs, so there is no division by
                    // zero.
                    overallProgress = 30 + (int)(((double)i / tables.Count) * 60);
                    report(overallProgress, $"--- Recopie de '{tableName}' ---", "Données: " + tableName, 0);
                    try
                    {
                        int rows = await ReplaceTableAsync(mssqlConnection, mysqlConnection, tableName, localDbConfig.Name, _logger);
                        outcome.Replaced.Add(tableName);
                        report(overallProgress, $"{rows} ligne(s) recopiée(s).", "Données: " + tableName, 100);
                    }
                    catch (Exception ex) when (ConnectionsAlive(mssqlConnection, mysqlConnection))
                    {
                        // This handler runs only when ConnectionsAlive returns true for both
                        // connections. Otherwise the exception leaves the loop for the outer
                        // catch, the remaining tables are skipped and Completed stays false.
                        outcome.Failed.Add((tableName, ex.Message));
                        _logger.LogError(ex, "Force : échec de la recopie de '{table}'.", tableName);
                        report(overallProgress, $"ERREUR sur '{tableName}' : {ex.Message} — copie précédente conservée.", "Données: " + tableName, 100);
                    }
                }

                // StePref.Dat
                report(90, "Démarrage de la synchronisation du fichier configuration...", "StePref.Dat", 0);
                try
                {
                    // The report helper and base value 90 let StePref.Dat progress use the same
                    // callback.
                    await SyncStePrefFileAsync(localDbConfig.Name, mysqlConnection, report, 90);
                }
                catch (Exception ex)
                {
                    // A StePref.Dat failure is a warning only and does not prevent completion.
                    _logger.LogWarning(ex, "Force : fichier StePref.Dat non synchronisé.");
                    report(90, "AVERTISSEMENT : StePref.Dat non synchronisé (" + ex.Message + ").", "StePref.Dat", 100);
                }

                // Set even when some tables failed; those failures are listed in outcome.Failed.
                outcome.Completed = true;
                report(overallProgress = 95, outcome.Failed.Count == 0
                    ? "Synchronisation terminée."
                    : $"Synchronisation terminée avec {outcome.Failed.Count} table(s) en échec.",
                    "Finalisation", 50);
            }
        }
        catch (Exception ex)
        {
            // Reports the exception type and message at the last known percentage.
            report(overallProgress, "ERREUR CRITIQUE : " + ex.GetType().Name + " - " + ex.Message, "Erreur", 100);
            _logger.LogError(ex, "Erreur critique lors de la synchronisation forcée.");
        }
        finally
        {
            report(100, "Tentative de redémarrage du service DorvaTra...", "Service Windows", 100);
            // If StartServiceAsync throws, the exception leaves the method and the outcome is not
            // returned.
            await _serviceManager.StartServiceAsync();
            report(100, "Opération terminée.", "Terminé", 100);
        }

        return outcome;
    }
}
