using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;
using DorvaTra.Connector.Core.Models;

namespace DorvaTra.Connector.Core.Services;

public partial class SyncService
{
    /// <summary>
    /// Recopie intégrale, sur demande distante, des tables synchronisées : chaque table est recréée côté Web
    /// sous un nom temporaire, remplie depuis SQL Server puis échangée atomiquement (RENAME TABLE).
    /// Une table en échec garde sa copie précédente ; la version de suivi n'avance que si toutes ont réussi.
    /// </summary>
    public async Task<ForceSyncOutcome> ExecuteRemoteForceSyncAsync(
        SqlConnection mssqlConnection,
        MySqlConnection mysqlConnection,
        DatabaseConfig dbConfig,
        ILogger logger)
    {
        var outcome = new ForceSyncOutcome();
        await InitializeDatabaseForSyncAsync(mssqlConnection, dbConfig.Name);

        // Capturé avant le chantier : si une table résiste, la version reste à l'ancienne valeur et les
        // changements dont elle a besoin seront repris au prochain cycle.
        var baseline = await GetCurrentChangeTrackingVersionAsync(mssqlConnection);
        // Resolved before the loop so missing tables are counted in the start log and never reach
        // ReplaceTableAsync.
        var tables = await ResolveForceTablesAsync(mssqlConnection, dbConfig.Name, GetSyncOrder(dbConfig.Name), outcome);
        logger.LogWarning(
            "Force remote déclenché pour '{dbName}' : recopie de {count} table(s), {absent} absente(s) de cette base Batigest ignorée(s).",
            dbConfig.Name, tables.Count, outcome.Absent.Count);

        for (var index = 0; index < tables.Count; index++)
        {
            var tableName = tables[index];
            try
            {
                var copied = await ReplaceTableAsync(mssqlConnection, mysqlConnection, tableName, dbConfig.Name, logger);
                outcome.Replaced.Add(tableName);
                logger.LogInformation(
                    "Force remote [{i}/{total}] : '{table}', {count} ligne(s) recopiée(s).",
                    index + 1, tables.Count, tableName, copied);
            }
            catch (Exception ex) when (ConnectionsAlive(mssqlConnection, mysqlConnection))
            {
                outcome.Failed.Add((tableName, ex.Message));
                logger.LogError(ex, "Force remote : échec de la recopie de '{table}' ; copie précédente conservée.", tableName);
            }
        }

        // Advancing with even one failure would skip, in the next incremental run, the changes
        // that table still needs.
        if (outcome.Failed.Count == 0)
        {
            // The baseline is stored, not the version at the end, so changes made during the copy
            // are replayed next cycle; replaying a row already copied is expected to be harmless.
            await UpdateLastSyncVersionAsync(mssqlConnection, baseline);
        }

        try
        {
            // Runs whether or not tables failed; its own failure is only logged so it never
            // changes the outcome of the table copies.
            await SyncStePrefFileIfChangedAsync(dbConfig.Name, mysqlConnection, mssqlConnection, logger, true, null, 90);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Force remote : fichier StePref.Dat non synchronisé pour '{dbName}'.", dbConfig.Name);
        }

        // Completed is set even with failures; callers tell partial success from Failed.
        outcome.Completed = true;
        logger.LogWarning(
            "Force remote terminé pour '{dbName}' : {replaced} table(s) recopiée(s), {failed} en échec.",
            dbConfig.Name, outcome.Replaced.Count, outcome.Failed.Count);
        return outcome;
    }

    // Tables dbo existantes, avec leur nom réel côté SQL Server ; les tables demandées absentes sont notées à part.
    private async Task<List<string>> ResolveForceTablesAsync(
        SqlConnection mssqlConnection,
        string localDbName,
        IEnumerable<string> requested,
        ForceSyncOutcome outcome)
    {
        var existing = await ReadNamesAsync(mssqlConnection, "SELECT name FROM sys.tables WHERE schema_id = SCHEMA_ID('dbo')", BaseScriptTimeoutSeconds);
        // Rang de chaque table dans l'ordre du catalogue ; les tables hors catalogue passent en dernier.
        var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in _catalog.For(localDbName).OrderedTableNames())
        {
            // TryAdd keeps the first rank when the catalogue repeats a name, so ranks stay 0, 1,
            // 2... in first-seen order.
            rank.TryAdd(name, rank.Count);
        }

        var tables = new List<string>();
        // Unsafe identifiers are dropped silently rather than reported as absent, because they are
        // later spliced into SQL text between backticks and brackets. Duplicates are compared
        // ignoring case, so "Client" and "client" give one copy. Tables outside the catalogue get
        // int.MaxValue and keep their requested order among themselves, since OrderBy is stable.
        foreach (var name in requested.Where(IsSafeIdentifier).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => rank.GetValueOrDefault(n, int.MaxValue)))
        {
            if (existing.TryGetValue(name, out var realName))
            {
                // The name as SQL Server spells it is kept rather than the requested spelling, so
                // later SELECT and CREATE statements use the real case.
                tables.Add(realName);
            }
            else
            {
                outcome.Absent.Add(name);
            }
        }

        return tables;
    }

    // Une erreur n'est traitée table par table que si les deux connexions sont encore ouvertes ; sinon elle remonte.
    private static bool ConnectionsAlive(SqlConnection mssqlConnection, MySqlConnection mysqlConnection) =>
        mssqlConnection.State == ConnectionState.Open && mysqlConnection.State == ConnectionState.Open;

    /// <summary>
    /// Crée la table temporaire `tableName__fyn` avec le schéma SQL Server, la remplit, puis l'échange atomiquement
    /// avec la table en service par RENAME TABLE (l'ancienne devient `tableName__fyo`), ou la renomme simplement si
    /// la table n'existait pas encore côté Web.
    ///
    /// L'ancienne copie __fyo est ensuite supprimée ; si la suppression échoue, elle le sera au prochain remplacement.
    /// </summary>
    private async Task<int> ReplaceTableAsync(
        SqlConnection mssqlConnection,
        MySqlConnection mysqlConnection,
        string tableName,
        string localDbName,
        ILogger logger)
    {
        var freshName = tableName + "__fyn";
        var staleName = tableName + "__fyo";
        // The stale name is the longest of the two, being as long as the fresh one. MySQL caps
        // identifiers at 64 characters, so checking it alone covers both; a 60-character table
        // name already fails here.
        if (staleName.Length > 64)
        {
            throw new InvalidOperationException("Nom de table trop long pour une recopie par échange : '" + tableName + "'.");
        }

        // Résidus éventuels d'un remplacement précédent.
        await ExecuteMysqlAsync(mysqlConnection, $"DROP TABLE IF EXISTS `{freshName}`, `{staleName}`");

        int copied;
        try
        {
            var freshDdl = await GenerateCreateTableSqlAsync(
                tableName,
                mssqlConnection,
                SkipAutoIncrementFor(localDbName, tableName),
                freshName);
            await ExecuteMysqlAsync(mysqlConnection, freshDdl);
            // throwOnError is true so one failed batch aborts the swap instead of swapping in a
            // table with missing rows.
            copied = await CopyTableDataToMysqlAsync(mssqlConnection, mysqlConnection, tableName, logger, true, freshName);

            if (await TableExistsAsync(mysqlConnection, tableName))
            {
                // Both renames run in one RENAME TABLE statement, which MySQL applies atomically,
                // so readers see either the old table or the new one, never neither. Splitting it
                // into two statements would leave a moment with no table under tableName.
                await ExecuteMysqlAsync(mysqlConnection, $"RENAME TABLE `{tableName}` TO `{staleName}`, `{freshName}` TO `{tableName}`");
            }
            else
            {
                await ExecuteMysqlAsync(mysqlConnection, $"RENAME TABLE `{freshName}` TO `{tableName}`");
            }
        }
        catch
        {
            // Nettoyage de la table temporaire (ExecuteMysqlAsync rouvre la connexion si elle est rompue) :
            // sans effet sur tableName, qui reste intacte.
            try
            {
                // The fresh table is dropped only on failure; tableName was not renamed unless
                // RENAME succeeded, so it keeps its previous rows.
                await ExecuteMysqlAsync(mysqlConnection, $"DROP TABLE IF EXISTS `{freshName}`");
            }
            catch
            {
            }
            // Rethrowing lets the caller decide between keeping the old copy and dropping the
            // table.
            throw;
        }

        try
        {
            // Done outside the try above: the swap has already happened, so a failure here must
            // not be reported as a failed copy.
            await ExecuteMysqlAsync(mysqlConnection, $"DROP TABLE IF EXISTS `{staleName}`");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Ancienne copie `{stale}` non supprimée ; elle le sera au prochain remplacement.", staleName);
        }

        // Called only after a successful swap, so the incremental path does not re-check a schema
        // just rebuilt from SQL Server.
        MarkSchemaSynchronized(localDbName, tableName);
        return copied;
    }

    /// <summary>
    /// Exécute une commande MySQL, en rouvrant au préalable la connexion si elle est fermée ou rompue.
    /// </summary>
    private static async Task ExecuteMysqlAsync(MySqlConnection mysqlConnection, string sql)
    {
        if (mysqlConnection.State != ConnectionState.Open)
        {
            // A broken connection must be closed before it can be opened again.
            if (mysqlConnection.State == ConnectionState.Broken)
            {
                await mysqlConnection.CloseAsync();
            }
            await mysqlConnection.OpenAsync();
        }

        using var cmd = new MySqlCommand(sql, mysqlConnection);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Copie les données d'une table SQL Server vers MySQL (ou vers targetTable si fourni),
    /// par INSERT multi-rangs paramétrés de 1 000 lignes au plus.
    /// throwOnError : propage l'erreur d'un lot au lieu de la journaliser et de passer au lot suivant.
    /// </summary>
    private async Task<int> CopyTableDataToMysqlAsync(
        SqlConnection mssqlConnection,
        MySqlConnection mysqlConnection,
        string tableName,
        ILogger logger,
        bool throwOnError = false,
        string? targetTable = null)
    {
        // 1. Lecture complète depuis SQL Server
        var dataTable = new DataTable();
        using (var adapter = new SqlDataAdapter($"SELECT * FROM [{tableName}]", mssqlConnection))
        {
            // The whole table is held in memory; large tables cost as much memory as their data.
            adapter.Fill(dataTable);
        }

        // No INSERT is built for an empty table, since a VALUES list with no rows is invalid SQL.
        if (dataTable.Rows.Count == 0)
            return 0;

        // 2. Colonnes avec backticks pour le INSERT
        var columnNames = dataTable.Columns.Cast<DataColumn>()
            .Select(c => "`" + c.ColumnName + "`");
        var sqlHeader = $"INSERT INTO `{targetTable ?? tableName}` ({string.Join(", ", columnNames)}) VALUES ";

        // 3. Construction d'un INSERT multi-rangs avec paramètres
        var sql = new StringBuilder(sqlHeader);
        var parameters = new List<MySqlParameter>();
        var rowIndex = 0;

        foreach (DataRow row in dataTable.Rows)
        {
            // Ajout des placeholders pour cette ligne
            sql.Append($"({string.Join(", ", Enumerable.Range(0, dataTable.Columns.Count).Select(idx => $"@p{rowIndex * dataTable.Columns.Count + idx}"))}),");

            for (var i = 0; i < dataTable.Columns.Count; i++)
            {
                var value = row[i];
                // Dates before SqlDateTime.MinValue (1753-01-01) are sent as NULL; the target
                // column must accept NULL for these rows.
                if (value is DateTime dt && dt < SqlDateTime.MinValue.Value)
                {
                    value = DBNull.Value; // Évite les dates corrompues MSSQL (ex: 0001-01-01) qui bug MySQL
                }
                parameters.Add(new MySqlParameter($"@p{rowIndex * dataTable.Columns.Count + i}", value));
            }

            rowIndex++;

            // Envoi du lot toutes les 1 000 lignes et à la dernière ligne
            if (rowIndex % 1000 == 0 || rowIndex == dataTable.Rows.Count)
            {
                // Retire la dernière virgule
                sql.Length--;

                using var cmd = new MySqlCommand(sql.ToString(), mysqlConnection);
                cmd.Parameters.AddRange(parameters.ToArray());
                try
                {
                    await cmd.ExecuteNonQueryAsync();
                }
                catch (Exception ex)
                {
                    if (throwOnError)
                        throw;
                    // Without throwOnError the failed batch is skipped and the returned count
                    // still includes its rows.
                    logger.LogError(ex, "Erreur d'insertion pour la table {table}", tableName);
                }

                sql.Clear().Append(sqlHeader);
                parameters.Clear();
            }
        }

        // Equals the number of rows read, not the number actually inserted.
        return rowIndex;
    }
    #region Workflow de synchronisation SQL Server -> MySQL

    /// <summary>
    /// Exécute le workflow de synchronisation depuis SQL Server vers MySQL :
    /// 1. Récupérer les changements depuis le suivi de changements SQL Server
    /// 2. Appliquer les changements (INSERT/UPDATE/DELETE) sur la base web
    /// </summary>
    public async Task<MssqlSyncOutcome> ExecuteMssqlToMysqlSyncAsync(
        SqlConnection mssqlConnection,
        MySqlConnection mysqlConnection,
        string syncToken,
        DatabaseConfig localDbConfig)
    {
        var outcome = new MssqlSyncOutcome();
        var lastSyncVersion = await GetLastSyncVersionAsync(mssqlConnection);
        var currentVersion = await GetCurrentChangeTrackingVersionAsync(mssqlConnection);

        // Nothing has changed since the last run, so no table is queried and the version is left
        // as it is.
        if (currentVersion == lastSyncVersion)
        {
            return outcome;
        }

        var catalog = _catalog.For(localDbConfig.Name);

        // Seules les tables effectivement suivies côté SQL Server (et non exclues du suivi par le catalogue) sont interrogées.
        var tracked = await ReadNamesAsync(
            mssqlConnection,
            "SELECT OBJECT_NAME(object_id) FROM sys.change_tracking_tables",
            BaseScriptTimeoutSeconds);
        var tablesToSync = GetSyncOrder(localDbConfig.Name)
            .Where(name => tracked.Contains(name) && (catalog.Find(name)?.ChangeTracking ?? true))
            .ToList();

        // Tables présentes côté Web ; celles dont l'historique a été purgé sont recopiées intégralement.
        var webTables = await ReadMysqlTableNamesAsync(mysqlConnection);
        // Runs before the changes are read, so purged tables are replaced whole and their partial
        // change lists are skipped below.
        var reloaded = await ReloadPurgedTablesAsync(mssqlConnection, mysqlConnection, tablesToSync, webTables, lastSyncVersion, localDbConfig.Name);

        // Loaded after the reload so primary keys reflect any rebuilt tables.
        await PreloadPrimaryKeysAsync(mssqlConnection, null);

        // 1. Collecter les changements pour TOUTES les tables concernées
        var tablesWithChanges = new List<(string TableName, List<ChangeTrackingInfo> Changes)>();
        foreach (var tableName in tablesToSync)
        {
            var changes = await GetTableChangesAsync(mssqlConnection, tableName, lastSyncVersion);
            if (changes.Any())
            {
                tablesWithChanges.Add((tableName, changes));
            }
        }

        if (!tablesWithChanges.Any())
        {
            // The version moves on even when nothing relevant changed, so the same empty range is
            // not scanned again.
            await UpdateLastSyncVersionAsync(mssqlConnection, currentVersion);
            return outcome;
        }

        outcome.ChangedTables.AddRange(tablesWithChanges.Select(x => x.TableName));
        // FirstOrDefault on a tuple list yields a default tuple whose Changes is null when
        // ElementDef did not change, hence the null test.
        var elementDefChanges = tablesWithChanges.FirstOrDefault(x =>
            string.Equals(x.TableName, "ElementDef", StringComparison.OrdinalIgnoreCase)).Changes;
        if (elementDefChanges != null)
        {
            foreach (var change in elementDefChanges)
            {
                if (change.PrimaryKeys.TryGetValue("Code", out var code) && code != null && code is not DBNull)
                {
                    var codeText = code.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(codeText))
                    {
                        outcome.ChangedElementCodes.Add(codeText);
                    }
                }
            }
        }

        _logger.LogInformation(
            "Détection de changements sur {count} table(s). Version {vOld} -> {vNew}",
            tablesWithChanges.Count, lastSyncVersion, currentVersion);

        // 2. Application des changements de SCHÉMA en premier, uniquement pour les tables présentes côté Web,
        // non recopiées ci-dessus, qui ont réellement des données modifiées.
        try
        {
            var tablesToCheckSchema = tablesWithChanges
                .Select(t => t.TableName)
                .Where(t => webTables.Contains(t) && !reloaded.Contains(t) && NeedsSchemaCheck(localDbConfig.Name, t))
                .ToList();

            if (tablesToCheckSchema.Count > 0)
            {
                await SynchronizeSchemaAsync(mssqlConnection, mysqlConnection, tablesToCheckSchema, null, localDbConfig.Name, false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur non bloquante lors de la mise à jour du schéma (Mode Incrémental).");
        }

        // 3. Application de CHAQUE changement un par un (INSERT / UPDATE / DELETE)
        foreach (var (tableName, changes) in tablesWithChanges)
        {
            // A table absent on the web side gets no partial changes; seeding copies it whole
            // later.
            if (!webTables.Contains(tableName))
            {
                _logger.LogInformation(
                    "Changements de '{tableName}' ignorés : la table sera reprise intégralement lors de son amorçage.",
                    tableName);
                continue;
            }

            if (reloaded.Contains(tableName))
            {
                continue;
            }

            _logger.LogInformation("Traitement de {count} changement(s) pour la table {tableName}", changes.Count, tableName);

            await ApplyChangesToMysqlAsync(mssqlConnection, mysqlConnection, tableName, changes, lastSyncVersion);
        }

        // 4. Mise à jour de la version de synchronisation
        await UpdateLastSyncVersionAsync(mssqlConnection, currentVersion);
        _logger.LogInformation("Synchronisation incrémentale terminée avec succès.");
        return outcome;
    }

    /// <summary>
    /// Repère les tables dont l'historique de changements a été purgé depuis la dernière synchronisation
    /// (cleanup_version au-delà du checkpoint) : les changements incrémentaux n'y sont plus complets.
    /// Ces tables, si elles existent côté Web, sont recopiées intégralement par échange atomique (RENAME TABLE).
    /// Une table dont la recopie échoue est supprimée côté Web pour être reprise par l'amorçage automatique.
    /// </summary>
    private async Task<HashSet<string>> ReloadPurgedTablesAsync(
        SqlConnection mssqlConnection,
        MySqlConnection mysqlConnection,
        List<string> tablesToSync,
        HashSet<string> webTables,
        long lastSyncVersion,
        string localDbName)
    {
        HashSet<string> purged;
        var reloaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using (var cmd = new SqlCommand(
            "SELECT OBJECT_NAME(object_id) FROM sys.change_tracking_tables " +
            "WHERE ISNULL(cleanup_version, 0) > @last",
            mssqlConnection))
        {
            cmd.Parameters.AddWithValue("@last", lastSyncVersion);
            purged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var reader = await cmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    if (!reader.IsDBNull(0))
                    {
                        // OBJECT_NAME returns NULL for an object dropped meanwhile; such rows are
                        // skipped.
                        purged.Add(reader.GetString(0));
                    }
                }
            }
        }

        var toReload = tablesToSync.Where(table => purged.Contains(table) && webTables.Contains(table))
            .ToList();
        if (toReload.Count == 0)
        {
            return reloaded;
        }

        _logger.LogWarning(
            "Historique de changements purgé depuis la dernière synchronisation de '{dbName}' (poste arrêté ou en pause plus de deux jours) : recopie intégrale de {count} table(s).",
            localDbName, toReload.Count);
        foreach (var tableName in toReload)
        {
            try
            {
                await ReplaceTableAsync(mssqlConnection, mysqlConnection, tableName, localDbName, _logger);
                reloaded.Add(tableName);
            }
            catch (Exception ex) when (ConnectionsAlive(mssqlConnection, mysqlConnection))
            {
                _logger.LogError(ex,
                    "Recopie de '{tableName}' impossible après purge de son historique : table supprimée côté Web, l'amorçage automatique la reprendra.",
                    tableName);
                // Dropping the table makes the automatic seeding rebuild it, instead of applying
                // changes onto a copy known to be incomplete.
                await ExecuteMysqlAsync(mysqlConnection, "DROP TABLE IF EXISTS `" + tableName + "`");
                // Removed from the shared set so the caller also skips this table's schema check
                // and changes.
                webTables.Remove(tableName);
            }
        }

        _logger.LogWarning("Recopie après purge terminée pour '{dbName}' : {ok}/{count} table(s).", localDbName, reloaded.Count, toReload.Count);
        return reloaded;
    }

    private static async Task<HashSet<string>> ReadMysqlTableNamesAsync(MySqlConnection mysqlConnection)
    {
        if (mysqlConnection.State != ConnectionState.Open)
        {
            if (mysqlConnection.State == ConnectionState.Broken)
            {
                await mysqlConnection.CloseAsync();
            }
            await mysqlConnection.OpenAsync();
        }

        using var cmd = new MySqlCommand(
            "SELECT TABLE_NAME, @@lower_case_table_names " +
            "FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE()",
            mysqlConnection);
        using var reader = await cmd.ExecuteReaderAsync();

        var rows = new List<string>();
        var caseSensitive = true;
        while (await reader.ReadAsync())
        {
            rows.Add(reader.GetString(0));
            // Every row carries the same server setting; 0 means names are case sensitive. With no
            // rows the set stays case sensitive.
            caseSensitive = Convert.ToInt64(reader.GetValue(1)) == 0;
        }

        return new HashSet<string>(rows, caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
    }
    #endregion
}
