/*
 * Pushes rows from MySQL into SQL Server and keeps the MySQL schema in line with SQL Server. Each
 * change-log entry carries a table name and a tab-separated primary-key string. The upsert and
 * delete paths turn that key into typed SQL Server values, check Change Tracking versions against
 * the last synced version, and write inside the caller's SqlTransaction, tagging their writes with
 * a fixed change-tracking context. The schema methods create missing MySQL tables, either with an
 * initial data copy or as empty tables, and add or alter MySQL columns. They call
 * MarkSchemaSynchronized only when a table's work succeeded.
 */
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Models.Api;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text;
namespace DorvaTra.Connector.Core.Services
{
    public partial class SyncService
    {
        /// <summary>Applique un UPSERT depuis MySQL vers MSSQL</summary>
        private async Task<int> ApplyUpsertToMssqlAsync(
            MySqlConnection mysqlConn,
            SqlConnection mssqlConn,
            SqlTransaction transaction,
            SyncLogEntry entry,
            long lastSyncVersion)
        {
            // SQL Server Change Tracking : le contexte identifie nos propres écritures.
            byte[] syncContext = System.Text.Encoding.UTF8.GetBytes("SyncDorvaTra");
            // 1. Identifier la clé primaire
            var pkColumns = await GetPrimaryKeyColumnsAsync(entry.TableName, mssqlConn, transaction);
            // Key parts are matched to pkColumns by position, so the tab-separated order in
            // RowIdString must follow the order GetPrimaryKeyColumnsAsync returns. For example,
            // "12\tA" against [Id, Code] gives Id = "12" and Code = "A".
            var pkValues = entry.RowIdString.Split('\t').Select(s => s.Trim()).ToArray();

            // A count mismatch is logged and yields 0, the same result as a row that no longer
            // exists, so the caller cannot tell these two cases apart from the return value.
            if (pkColumns.Count != pkValues.Length)
            {
                _logger.LogError("Incohérence des clés primaires pour {table} (ID: {rowId})",
                    entry.TableName, entry.RowIdString);
                return 0;
            }

            // 2. Lire les types de colonnes MSSQL pour conversion correcte
            var mssqlColumnTypes = await GetMssqlColumnTypesAsync(mssqlConn, entry.TableName, transaction);

            // Convertir les PKs au bon type SQL Server pour éviter l'erreur "converting the varchar value to int"
            var cacheKey = $"{mssqlConn.Database}:{entry.TableName}";
            // When the cache has no entry for this database and table, the empty set makes every
            // column count as NOT NULL. Null dates then get the fixed fallback date in step 6
            // instead of DBNull.
            var nullableColumns = _tableNullableCache.GetValueOrDefault(cacheKey)
                ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var typedPkValues = new object[pkValues.Length];
            for (int i = 0; i < pkValues.Length; i++)
            {
                string pkColumnName = pkColumns[i];
                // Columns missing from the type map default to "nvarchar", so
                // ConvertPkValueForMssql treats their key part as text.
                string pkType = mssqlColumnTypes.GetValueOrDefault(pkColumnName, "nvarchar");
                typedPkValues[i] = ConvertPkValueForMssql(pkValues[i], pkType);
            }

            // 3. Récupérer la ligne depuis MySQL (connexion unique)
            // Utiliser des backticks pour MySQL afin d'éviter les conflits avec les mots-clés réservés (ex: Order)
            var whereClauses = pkColumns
                .Select((col, i) => $"`{col}` = @p{i}")
                .ToList();

            // pkColumns and the table name are placed straight into the SQL text with backticks,
            // while the key values go in as @p0..@pN parameters in the same order as whereClauses.
            var mysqlSelectQuery = $"SELECT * FROM `{entry.TableName}` WHERE {string.Join(" AND ", whereClauses)}";

            using (var selectCmd = new MySqlCommand(mysqlSelectQuery, mysqlConn))
            {
                // Utiliser les PKs typés pour la requête MySQL aussi (correspondance de type)
                for (int i = 0; i < pkValues.Length; i++)
                {
                    string pkColumnName = pkColumns[i];
                    // The type names are compared as exact strings. Only these four integer names
                    // cause the converted value to be sent to MySQL; every other type sends the
                    // trimmed raw string.
                    string mssqlPkType = mssqlColumnTypes.GetValueOrDefault(pkColumnName, "nvarchar");

                    // Pour MySQL bigint, utiliser le nombre converti si MSSQL est numérique
                    object mysqlPkValue = (mssqlPkType == "int" || mssqlPkType == "bigint" || mssqlPkType == "smallint" || mssqlPkType == "tinyint")
                        ? typedPkValues[i]
                        : pkValues[i];

                    selectCmd.Parameters.AddWithValue($"@p{i}", mysqlPkValue);
                }

                // The reader stays open through the SQL Server checks and the writes below, so no
                // other command can run on mysqlConn until this using block ends. SingleRow is
                // enough because the full key identifies a single row.
                using (var reader = await selectCmd.ExecuteReaderAsync(CommandBehavior.SingleRow))
                {
                    // A missing MySQL row gives 0 without touching SQL Server; a delete entry for
                    // the same key is handled by ApplyDeleteToMssqlAsync.
                    if (!await reader.ReadAsync())
                    {
                        // Ligne supprimée ou introuvable
                        return 0;
                    }

                    // 4. Vérifier l'existence dans MSSQL AVANT de construire les paramètres.
                    var mssqlWhereClauses = pkColumns
                        .Select((col, i) => $"[{col}] = @p{i}")
                        .ToList();

                    // These where clauses are reused by the conflict read and by the UPDATE, so
                    // their @p names must keep matching typedPkValues.
                    var checkExistQuery = $"SELECT 1 FROM [{entry.TableName}] WHERE {string.Join(" AND ", mssqlWhereClauses)}";

                    bool existsInMssql;
                    using (var checkCmd = new SqlCommand(checkExistQuery, mssqlConn, transaction))
                    {
                        for (int i = 0; i < typedPkValues.Length; i++)
                        {
                            checkCmd.Parameters.AddWithValue($"@p{i}", typedPkValues[i] ?? DBNull.Value);
                        }

                        var exists = await checkCmd.ExecuteScalarAsync();
                        // ExecuteScalarAsync gives null when no row matches, so any non-null
                        // result means the key already exists and the path below is UPDATE rather
                        // than INSERT.
                        existsInMssql = exists != null;
                    }

                    // 5. Détection de conflit (Batigest prioritaire, arbitrage COLONNE par colonne) :
                    // Si la ligne a été modifiée côté Batigest depuis la dernière synchro, on ne
                    // l'écrase pas bêtement ligne-à-ligne. On récupère le masque des colonnes
                    // modifiées côté Batigest, qui sont conservées ; les autres colonnes Web sont fusionnées.
                    HashSet<string>? batigestConflictColumns = null; // colonnes modifiées côté Batigest (si conflit colonne)
                    // This stays null unless a conflict with a usable change mask is found. In
                    // that case it is used only to skip columns whose Web value already equals the
                    // current SQL Server value.
                    Dictionary<string, object?>? mssqlCurrentRow = null; // valeurs actuelles côté Batigest
                    long conflictRowVersion = 0;

                    if (existsInMssql)
                    {
                        try
                        {
                            // lastSyncVersion is the Change Tracking version from the previous
                            // sync. A conflict means SQL Server changed this row after it, and
                            // changeMask tells which columns changed.
                            var (conflictExists, rowVersion, changeMask) = await GetRowConflictInfoAsync(mssqlConn, transaction, entry.TableName, pkColumns, typedPkValues, lastSyncVersion);
                            if (conflictExists)
                            {
                                conflictRowVersion = rowVersion;
                                if (changeMask == null)
                                {
                                    // masque indisponible/non fiable : on ne peut pas arbitrer colonne par colonne,
                                    // on retombe sur la priorité Batigest ligne-à-ligne (on ignore le changement Web).
                                    _logger.LogWarning("CONFLIT UPDATE (Priorité Batigest) sur '{Table}' ({Id}) : ligne modifiée dans Batigest (v{vRow} > v{vLast}) sans masque partiel de colonnes.",
                                        entry.TableName, entry.RowIdString, conflictRowVersion, lastSyncVersion);
                                    // -1 marks a change deliberately discarded in favour of the
                                    // SQL Server side; callers receive it in place of a row count.
                                    return -1;
                                }

                                // Only the column names from the mask are protected. Other Web
                                // columns can still be merged into the row.
                                batigestConflictColumns = await GetColumnsInChangeMaskAsync(mssqlConn, transaction, entry.TableName, changeMask);

                                // Lire les valeurs ACTUELLES des colonnes en conflit côté Batigest
                                mssqlCurrentRow = await ReadMssqlRowValuesAsync(mssqlConn, transaction, entry.TableName, mssqlWhereClauses, typedPkValues);
                            }
                        }
                        catch (Exception ex)
                        {
                            // After an exception the conflict variables keep their null values, so
                            // the method goes on as a plain overwrite tagged with the sync
                            // context.
                            _logger.LogWarning(ex, "Erreur lors de la vérification de conflit pour {table}. On force l'écrasement.", entry.TableName);
                        }
                    }

                    // Identifier les colonnes IDENTITY (exclues des UPDATE, Batigest gère son autoincré)
                    var identityColumns = await GetIdentityColumnsAsync(entry.TableName, mssqlConn, transaction);

                    // 6. Lire et préparer les paramètres typés depuis le résultat MySQL
                    var parameters = new List<SqlParameter>();

                    // Exactly one SqlParameter is added per reader column, on every branch, so
                    // parameters[i] and the name @val{i} always match column ordinal i. The UPDATE
                    // and INSERT steps below index parameters by that ordinal.
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string colName = reader.GetName(i);
                        object val = reader.GetValue(i);
                        // The type is looked up by the MySQL column name, so a MySQL column
                        // missing from the SQL Server map is handled as nvarchar text.
                        string sqlType = mssqlColumnTypes.GetValueOrDefault(colName, "nvarchar");

                        object paramValue;

                        // Traitement robuste des dates MySQL -> MSSQL
                        if (sqlType.Contains("date") || sqlType.Contains("time"))
                        {
                            // Type names containing "date" or "time" (date, datetime, datetime2,
                            // time and similar) go through ConvertMySqlDateValue. Its DBNull
                            // result is kept only for columns known to be nullable.
                            paramValue = ConvertMySqlDateValue(val);
                            if (paramValue == DBNull.Value && !nullableColumns.Contains(colName))
                            {
                                // Colonne NOT NULL : date zéro Batigest (1899-12-30) plutôt que DBNull qui échouerait
                                paramValue = new DateTime(1899, 12, 30, 0, 0, 0);
                            }
                        }
                        // Traitement robuste des textes
                        else if (sqlType.Contains("char") || sqlType.Contains("text"))
                        {
                            // Non-null values are passed as their ToString() form, so numbers or
                            // dates stored in a text column reach SQL Server as strings.
                            paramValue = (val != null && val != DBNull.Value) ? val.ToString() : DBNull.Value;
                        }
                        // Colonnes BINARY/VARBINARY/image transmises telles quelles, sauf TVADoc de la table Interv
                        // qui, vide ou NULL, reçoit la valeur 01-20-20
                        else if (sqlType.Contains("binary") || sqlType == "image")
                        {
                            // The MySQL value is passed on unchanged, apart from the single table
                            // and column override below.
                            paramValue = val;
                            if (entry.TableName.Equals("Interv", StringComparison.OrdinalIgnoreCase) &&
                                colName.Equals("TVADoc", StringComparison.OrdinalIgnoreCase))
                            {
                                // An empty byte array is treated like NULL here, so both get the
                                // fixed three-byte value.
                                if (paramValue == null || paramValue == DBNull.Value || (paramValue is byte[] bArr && bArr.Length == 0))
                                {
                                    paramValue = new byte[] { 0x01, 0x20, 0x20 };
                                }
                            }
                            // The type is set to VarBinary explicitly because SqlClient cannot
                            // infer a binary type from a DBNull value.
                            var parameter = new SqlParameter($"@val{i}", SqlDbType.VarBinary)
                            {
                                Value = paramValue ?? DBNull.Value
                            };
                            parameters.Add(parameter);
                            // continue is needed because the parameter was already added. Falling
                            // through would add a second @val{i} and shift every later
                            // parameters[i].
                            continue;
                        }
                        else
                        {
                            paramValue = val;
                        }

                        // Values with no special handling, such as numbers, are passed as-is and
                        // SqlClient infers their SQL type.
                        parameters.Add(new SqlParameter($"@val{i}", paramValue ?? DBNull.Value));
                    }

                    // 7. Appliquer l'UPDATE ou INSERT
                    if (existsInMssql)
                    {
                        // Mise à jour : Filtrer les colonnes IDENTITY et clés primaires de la clause SET.
                        // En mode MERGE (conflit avec colonnes protégées), on EXCLUT aussi les colonnes
                        // modifiées côté Batigest (priorité Batigest), et on retire les valeurs déjà
                        // appliquées à l'identique (aucun changement à pousser).
                        var setClauses = new List<string>();
                        // These ordinals decide which @val parameters are attached to the UPDATE;
                        // parameters for skipped columns must stay off the command.
                        var paramIndicesToInclude = new HashSet<int>();
                        var mergedWebColumns = new List<string>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string colName = reader.GetName(i);
                            // Key and IDENTITY columns never appear in SET. The key only selects
                            // the row, and SQL Server does not allow updating an IDENTITY column.
                            if (pkColumns.Contains(colName, StringComparer.OrdinalIgnoreCase) ||
                                identityColumns.Contains(colName, StringComparer.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            // Merge mode applies only when a conflict came with a usable change
                            // mask. Without one, every remaining column is written.
                            if (batigestConflictColumns != null)
                            {
                                if (batigestConflictColumns.Contains(colName))
                                {
                                    continue;
                                }
                                // Example: if the Web side sends Prix = 10 and SQL Server already
                                // holds 10, the column is skipped, so it does not count as a
                                // merged change.
                                if (mssqlCurrentRow != null
                                    && mssqlCurrentRow.TryGetValue(colName, out var currentVal)
                                    && AreSqlValuesEqual(parameters[i].Value, currentVal))
                                {
                                    continue;
                                }
                                mergedWebColumns.Add(colName);
                            }

                            setClauses.Add($"[{colName}] = @val{i}");
                            paramIndicesToInclude.Add(i);
                        }

                        // In merge mode an empty SET means every Web change was either protected
                        // or already in place, so nothing is written and -1 is returned.
                        if (batigestConflictColumns != null && !setClauses.Any())
                        {
                            _logger.LogWarning("CONFLIT RÉSOLU (Priorité Batigest) sur '{Table}' ({Id}, v{vRow} > v{vLast}) : colonne(s) modifiée(s) côté Batigest conservée(s) [{Cols}].",
                                entry.TableName, entry.RowIdString, conflictRowVersion, lastSyncVersion,
                                string.Join(", ", batigestConflictColumns));
                            return -1;
                        }

                        if (setClauses.Any())
                        {
                            string setClausesString = string.Join(", ", setClauses);
                            // Only a merging UPDATE runs without the sync context. Change Tracking
                            // then records it like a change made on the SQL Server side.
                            string contextClause = batigestConflictColumns == null ? "WITH CHANGE_TRACKING_CONTEXT (@syncContext)" : string.Empty;
                            string updateQuery = $@"
                        {contextClause}
                        UPDATE [{entry.TableName}] 
                        SET {setClausesString} 
                        WHERE {string.Join(" AND ", mssqlWhereClauses)}";

                            using var checkCmd = new SqlCommand(updateQuery, mssqlConn, transaction);
                            // The context parameter is added only when the statement text refers
                            // to @syncContext, keeping the clause and its parameter in step.
                            if (batigestConflictColumns == null) checkCmd.Parameters.AddWithValue("@syncContext", syncContext);

                            // The SqlParameter objects from the shared list are attached directly;
                            // only one command (this UPDATE or the INSERT) is built per call, so
                            // each parameter belongs to just one command.
                            foreach (int i in paramIndicesToInclude)
                            {
                                checkCmd.Parameters.Add(parameters[i]);
                            }

                            for (int i = 0; i < typedPkValues.Length; i++)
                            {
                                checkCmd.Parameters.AddWithValue($"@p{i}", typedPkValues[i] ?? DBNull.Value);
                            }

                            // With the WHERE on the full primary key, the count is normally 1, or
                            // 0 if the row disappeared after the existence check.
                            int affected = await checkCmd.ExecuteNonQueryAsync();
                            if (batigestConflictColumns != null)
                            {
                                _logger.LogWarning("CONFLIT FUSIONNÉ sur '{Table}' ({Id}, v{vRow} > v{vLast}) : colonne(s) Batigest conservée(s) [{BtgCols}], colonne(s) Web fusionnée(s) [{WebCols}].",
                                    entry.TableName, entry.RowIdString, conflictRowVersion, lastSyncVersion,
                                    string.Join(", ", batigestConflictColumns),
                                    string.Join(", ", mergedWebColumns));
                            }
                            // When setClauses is empty outside merge mode (only key or IDENTITY
                            // columns were read), execution leaves this block and the method
                            // returns 0.
                            return affected;
                        }
                    }
                    else
                    {
                        // Insertion : toutes les colonnes, y compris IDENTITY (via IDENTITY_INSERT)
                        var columns = new List<string>();
                        var valuePlaceholders = new List<string>();
                        var insertParams = new List<SqlParameter>();

                        // Set when any read column is an IDENTITY column, so the explicit MySQL
                        // value is inserted and both sides keep the same generated ID.
                        bool insertRequiresIdentityInsert = false;

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string colName = reader.GetName(i);
                            if (identityColumns.Contains(colName, StringComparer.OrdinalIgnoreCase))
                            {
                                insertRequiresIdentityInsert = true;
                            }
                            // Si c'est la colonne IDENTITY, on l'inclut maintenant pour propager l'ID réel
                            columns.Add($"[{colName}]");
                            valuePlaceholders.Add($"@val{i}");
                            // All columns are included here, so parameters and placeholders keep
                            // their ordinal names without any gaps to account for.
                            insertParams.Add(parameters[i]);
                        }

                        if (columns.Any())
                        {
                            StringBuilder insertQueryBuilder = new StringBuilder();
                            if (insertRequiresIdentityInsert)
                            {
                                // IDENTITY_INSERT is switched on and off in the same batch as the
                                // INSERT, so the setting applies only to this one statement on
                                // this connection.
                                insertQueryBuilder.Append($"SET IDENTITY_INSERT [{entry.TableName}] ON; ");
                            }
                            insertQueryBuilder.Append("WITH CHANGE_TRACKING_CONTEXT (@syncContext) ");
                            insertQueryBuilder.Append($"INSERT INTO [{entry.TableName}] ({string.Join(", ", columns)}) VALUES ({string.Join(", ", valuePlaceholders)});");
                            if (insertRequiresIdentityInsert)
                            {
                                insertQueryBuilder.Append($" SET IDENTITY_INSERT [{entry.TableName}] OFF;");
                            }

                            string insertQuery = insertQueryBuilder.ToString();

                            using var checkCmd = new SqlCommand(insertQuery, mssqlConn, transaction);
                            checkCmd.Parameters.AddWithValue("@syncContext", syncContext);
                            checkCmd.Parameters.AddRange(insertParams.ToArray());
                            // Returns the inserted row count. If the reader had no columns the
                            // block is skipped and the method returns 0.
                            return await checkCmd.ExecuteNonQueryAsync();
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>Applique un DELETE depuis MySQL vers MSSQL</summary>
        private async Task<int> ApplyDeleteToMssqlAsync(
            SqlConnection mssqlConn,
            SqlTransaction transaction,
            SyncLogEntry entry,
            long lastSyncVersion = 0)
        {
            // Voir ApplyUpsertToMssqlAsync : les DELETE de sync sont marqués par le contexte de suivi.
            byte[] syncContext = System.Text.Encoding.UTF8.GetBytes("SyncDorvaTra");
            var pkColumns = await GetPrimaryKeyColumnsAsync(entry.TableName, mssqlConn, transaction);
            // Same key parsing as ApplyUpsertToMssqlAsync: tab-separated values that must line up
            // with pkColumns.
            var pkValues = entry.RowIdString.Split('\t').Select(s => s.Trim()).ToArray();

            // Unlike the upsert path, a key count mismatch is not logged here; it simply yields 0.
            if (pkColumns.Count != pkValues.Length)
                return 0;

            // Convertir les PKs pour MSSQL
            var mssqlColumnTypes = await GetMssqlColumnTypesAsync(mssqlConn, entry.TableName, transaction);
            var typedPkValues = new object[pkValues.Length];
            for (int i = 0; i < pkValues.Length; i++)
            {
                string pkColumnName = pkColumns[i];
                string pkType = mssqlColumnTypes.GetValueOrDefault(pkColumnName, "nvarchar");
                typedPkValues[i] = ConvertPkValueForMssql(pkValues[i], pkType);
            }

            // Détection de conflit : si le row a été modifié côté MSSQL depuis la dernière synchro, on n'applique pas le delete
            if (lastSyncVersion > 0)
            {
                // The conflict check runs only for a positive lastSyncVersion. With the default 0,
                // the delete is applied without any version check.
                long currentVersion = await GetRowVersionAsync(mssqlConn, transaction, entry.TableName, pkColumns, typedPkValues, lastSyncVersion);
                // Example: lastSyncVersion 40 and a row version of 45 means SQL Server changed the
                // row after the last sync, so the Web delete is dropped and -1 is returned.
                if (currentVersion > lastSyncVersion)
                {
                    _logger.LogWarning("CONFLIT SUPPRESSION (Priorité Batigest) : '{Table}' ({Id}) a été modifiée dans Batigest (v{vRow} > v{vLast}) depuis la dernière synchronisation. Suppression Web annulée.",
                        entry.TableName, entry.RowIdString, currentVersion, lastSyncVersion);
                    return -1;
                }
            }

            var whereClause = pkColumns.Select((col, i) => $"[{col}] = @p{i}");

            // The delete carries the sync context, so Change Tracking readers can recognise it as
            // written by the sync.
            var query = $@"
        WITH CHANGE_TRACKING_CONTEXT (@syncContext)
        DELETE FROM [{entry.TableName}] 
        WHERE {string.Join(" AND ", whereClause)}";

            using var cmd = new SqlCommand(query, mssqlConn, transaction);
            cmd.Parameters.AddWithValue("@syncContext", syncContext);
            for (int i = 0; i < typedPkValues.Length; i++)
            {
                cmd.Parameters.AddWithValue($"@p{i}", typedPkValues[i] ?? DBNull.Value);
            }

            // Returns 0 when no row has this key, for example if it was already deleted.
            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Compare l'architecture de MSSQL et MySQL. Si une table manque côté MySQL, elle est créée et ses données reprises.
        /// </summary>
        public async Task EnsureSchemaIsSynchronizedAsync(DbConnection mssqlConn, DbConnection mysqlConn, string localDbName, ILogger logger)
        {
            // Both connections must be the concrete SQL Server and MySQL types; otherwise the
            // method returns without doing anything.
            if (mssqlConn is not SqlConnection mssqlConnection || mysqlConn is not MySqlConnection mysqlConnection)
                return;

            SyncCatalog catalog = _catalog.For(localDbName);
            // Read once before the loop; tables created later in this call are not added to this
            // set.
            var webTables = await ReadMysqlTableNamesAsync(mysqlConnection);

            // Tables are visited in sync order, so the first one missing in MySQL is bootstrapped
            // before the later ones.
            foreach (var tableName in GetSyncOrder(localDbName))
            {
                if (webTables.Contains(tableName)) continue;
                // A table missing from SQL Server as well has nothing to copy and is skipped.
                if (!await MssqlTableExistsAsync(mssqlConnection, tableName)) continue;

                // Pas de reprise initiale d'une table dont le suivi est attendu mais non activé côté MSSQL.
                bool missingChangeTracking = (catalog.Find(tableName)?.ChangeTracking ?? true)
                    && !await IsChangeTrackedAsync(mssqlConnection, tableName);
                // A table with no catalog entry is treated as needing Change Tracking, so it is
                // skipped until tracking is enabled on SQL Server.
                if (missingChangeTracking) continue;

                // Table absente côté Web : reprise initiale de ses données avant qu'elle
                // n'intègre le cycle de synchronisation.
                var failureKey = localDbName + "|" + tableName;
                int catalogVersion = _catalog.VersionFor(localDbName);
                // After a failure the same table is skipped while the catalog version is unchanged
                // and BootstrapRetryDelay has not passed. Either a new catalog version or an
                // expired delay allows a new attempt.
                if (_bootstrapFailures.TryGetValue(failureKey, out var past)
                    && past.CatalogVersion == catalogVersion
                    && DateTime.UtcNow - past.FailedAtUtc < BootstrapRetryDelay)
                {
                    continue;
                }

                logger.LogWarning("Table '{tableName}' absente côté Web : création et reprise initiale des données...", tableName);
                try
                {
                    // The MySQL table is built from the SQL Server definition;
                    // SkipAutoIncrementFor decides whether AUTO_INCREMENT is left out for this
                    // table.
                    var createTableSql = await GenerateCreateTableSqlAsync(tableName, mssqlConnection, SkipAutoIncrementFor(localDbName, tableName));
                    using (var createCmd = mysqlConnection.CreateCommand())
                    {
                        createCmd.CommandText = createTableSql;
                        await createCmd.ExecuteNonQueryAsync();
                    }
                    int copied = await CopyTableDataToMysqlAsync(mssqlConnection, mysqlConnection, tableName, logger);
                    logger.LogWarning("Reprise initiale de '{tableName}' terminée : {count} ligne(s) copiée(s). La table suit désormais le cycle de synchronisation normal.", tableName, copied);
                    // The failure record is cleared only after both creation and copy succeed, and
                    // then the table is marked as schema-synchronized.
                    _bootstrapFailures.TryRemove(failureKey, out _);
                    MarkSchemaSynchronized(localDbName, tableName);
                }
                catch (Exception ex)
                {
                    // Recording the catalog version and the UTC time is what lets the backoff
                    // check above skip this table on later calls.
                    _bootstrapFailures[failureKey] = (catalogVersion, DateTime.UtcNow);
                    logger.LogError(ex, "Échec de la reprise initiale de '{tableName}'. Table supprimée côté Web ; nouvel essai au prochain changement du catalogue, ou dans {minutes} minutes.", tableName, (int)BootstrapRetryDelay.TotalMinutes);
                    // Sans ce nettoyage, la table créée mais incomplète serait considérée
                    // comme présente au prochain cycle.
                    try
                    {
                        using var dropCmd = mysqlConnection.CreateCommand();
                        dropCmd.CommandText = $"DROP TABLE IF EXISTS `{tableName}`";
                        // Any error while dropping is caught and logged separately, so the
                        // original failure stays the one reported for the bootstrap.
                        await dropCmd.ExecuteNonQueryAsync();
                    }
                    catch (Exception dropEx)
                    {
                        logger.LogError(dropEx, "Impossible de supprimer la table '{tableName}' après échec de la reprise.", tableName);
                    }
                }

                // Une seule reprise initiale par appel.
                return;
            }
        }

        /// <summary>
        /// Aligns the MySQL schema with SQL Server for each listed table. Missing tables are
        /// created empty, or skipped when createMissingTables is false. Existing tables get missing
        /// columns added and differing columns modified. Columns that exist only in MySQL are left
        /// alone, and no data is copied.
        /// </summary>
        public async Task SynchronizeSchemaAsync(
            DbConnection mssqlConn,
            DbConnection mysqlConn,
            List<string> tablesToSync,
            IProgress<SyncProgressReport>? progress,
            string localDbName = "",
            bool createMissingTables = true)
        {
            progress?.Report(new SyncProgressReport { CurrentItemText = "Début de la synchronisation du schéma..." });

            foreach (var tableName in tablesToSync)
            {
                // TableExistsAsync takes the general DbConnection, while table creation below
                // needs a SqlConnection for the SQL Server side.
                var mysqlSchemaExists = await TableExistsAsync(mysqlConn, tableName);

                // Table absente côté Web : la reprise initiale des données relève du bootstrap
                // (EnsureSchemaIsSynchronizedAsync).
                if (!mysqlSchemaExists && !createMissingTables)
                {
                    _logger.LogInformation("Table '{tableName}' pas encore présente côté Web : en attente de sa reprise initiale.", tableName);
                    continue;
                }

                bool skipAutoIncrement = SkipAutoIncrementFor(localDbName, tableName);
                // The SQL Server columns come as MySQL-style definitions, which are used directly
                // in CREATE, ADD COLUMN and MODIFY COLUMN below.
                var mssqlColumns = await GetTableColumnsAsync(tableName, mssqlConn, skipAutoIncrement);

                if (!mysqlSchemaExists)
                {
                    progress?.Report(new SyncProgressReport { LogMessage = $"Table '{tableName}' manquante, création..." });
                    // When mssqlConn is not a SqlConnection, the missing table is neither created
                    // nor marked, and no error is logged.
                    if (mssqlConn is SqlConnection mssqlConnSql)
                    {
                        try
                        {
                            string createTableSql = await GenerateCreateTableSqlAsync(tableName, mssqlConnSql, skipAutoIncrement);
                            using var createCmd = mysqlConn.CreateCommand();
                            createCmd.CommandText = createTableSql;
                            await createCmd.ExecuteNonQueryAsync();
                            // The new table is marked as synchronized only when the CREATE
                            // succeeds; a failure is logged and the loop moves on.
                            MarkSchemaSynchronized(localDbName, tableName);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, $"ERREUR création table '{tableName}'");
                        }
                    }
                }
                else
                {
                    var mysqlColumns = await GetTableColumnsAsync(tableName, mysqlConn, skipAutoIncrement);
                    var mysqlColumnNames = mysqlColumns.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Any failed ALTER on this table keeps it unmarked, so it is tried again on a
                    // later call.
                    bool allAltersSucceeded = true;

                    var columnsToAdd = mssqlColumns.Where(c => !mysqlColumnNames.Contains(c.Name)).ToList();
                    foreach (var col in columnsToAdd)
                    {
                        try
                        {
                            using var createCmd = mysqlConn.CreateCommand();
                            // Each column is added in its own statement, so one failing column
                            // does not stop the others.
                            createCmd.CommandText = $"ALTER TABLE `{tableName}` ADD COLUMN {col.Definition};";
                            await createCmd.ExecuteNonQueryAsync();
                        }
                        catch (Exception ex)
                        {
                            allAltersSucceeded = false;
                            _logger.LogError(ex, $"ERREUR ajout colonne '{col.Name}'");
                        }
                    }

                    // On modifie les colonnes qui diffèrent
                    var columnsToModify = mssqlColumns.Where(c => mysqlColumnNames.Contains(c.Name));
                    foreach (var mssqlCol in columnsToModify)
                    {
                        // First cannot fail here, because columnsToModify holds only names found
                        // in the same case-insensitive set built from mysqlColumns.
                        var mysqlCol = mysqlColumns.First(c => c.Name.Equals(mssqlCol.Name, StringComparison.OrdinalIgnoreCase));
                        // Definitions are compared after normalization, so differences in spacing,
                        // letter case or integer display width alone do not cause a MODIFY.
                        if (NormalizeColumnDefinition(mssqlCol.Definition) != NormalizeColumnDefinition(mysqlCol.Definition))
                        {
                            try
                            {
                                using var createCmd = mysqlConn.CreateCommand();
                                createCmd.CommandText = $"ALTER TABLE `{tableName}` MODIFY COLUMN {mssqlCol.Definition};";
                                await createCmd.ExecuteNonQueryAsync();
                            }
                            catch (Exception ex)
                            {
                                allAltersSucceeded = false;
                                _logger.LogError(ex, $"ERREUR modif colonne '{mssqlCol.Name}'");
                            }
                        }
                    }
                    // Also true when nothing needed changing, so a table with matching columns is
                    // marked as synchronized.
                    if (allAltersSucceeded)
                    {
                        MarkSchemaSynchronized(localDbName, tableName);
                    }
                }
            }
        }

        private static string NormalizeColumnDefinition(string definition)
        {
            // Example: "`Qte` int(11) NOT NULL" becomes "`QTE`INT(11)NOTNULL" here, and then
            // "`QTE`INTNOTNULL" after the first regex.
            string normalized = definition.Replace(" ", string.Empty).ToUpperInvariant();
            // The backtick before the type name keeps the INT pattern from matching inside BIGINT
            // or SMALLINT, which have their own patterns below.
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"`INT\(\d+\)", "`INT");
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"`BIGINT\(\d+\)", "`BIGINT");
            return System.Text.RegularExpressions.Regex.Replace(normalized, @"`SMALLINT\(\d+\)", "`SMALLINT");
        }

        private async Task DeleteSyncLogEntriesBulkAsync(MySqlConnection mysqlConn, List<int> ids)
        {
            // An empty list returns before any SQL runs, which avoids sending an empty IN () list.
            if (!ids.Any()) return;
            // The int IDs are joined into a comma list inside the IN clause, removing all the
            // given log entries with one statement.
            var idString = string.Join(",", ids);
            using var cmd = new MySqlCommand($"DELETE FROM DorvaTraSync WHERE id IN ({idString})", mysqlConn);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
