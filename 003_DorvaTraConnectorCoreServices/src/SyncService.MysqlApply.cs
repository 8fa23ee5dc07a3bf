/*
 * Copies SQL Server change-tracking results into MySQL and pushes MySQL client records to a remote
 * API. GetTableChangesAsync lists the changed keys since a version and skips changes tagged with
 * the sync's own context. ApplyChangesToMysqlAsync then deletes removed keys one at a time. For
 * every other change it re-reads the current rows from SQL Server and writes them in multi-row
 * upsert batches built by ExecuteMysqlUpsertBatchAsync. MySQL data errors matched by
 * IsRejectedRowError are logged and the offending row is skipped, while any other exception
 * propagates to the caller. GetMssqlColumnTypesAsync fills two per-table schema caches, and
 * ProcessClientApiCallAsync turns a ClientDef row and its addresses into API calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Models.Api;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;

namespace DorvaTra.Connector.Core.Services
{
    public partial class SyncService
    {
        // =====================================================================
        // BLOC BATCH MYSQL (UPSERTS)
        // =====================================================================
        private async Task ApplyChangesToMysqlAsync(SqlConnection mssqlConn, MySqlConnection mysqlConn, string tableName, List<ChangeTrackingInfo> changes, long sinceVersion)
        {
            // =================================================================
            // 1. TRAITEMENT DES SUPPRESSIONS (DELETE)
            // =================================================================
            var deletes = changes.Where(c => c.Operation == "D").ToList();
            // Each delete runs as its own command, so a row refused by a constraint is skipped
            // alone and does not stop the deletes that follow it.
            foreach (var delChange in deletes)
            {
                try
                {
                    // Key names become escaped MySQL identifiers and key values become numbered
                    // parameters; for keys Id and Site this builds "`Id` = @p0 AND `Site` = @p1".
                    var whereClauses = delChange.PrimaryKeys.Select((pk, idx) => $"`{EscapeMySqlIdentifier(pk.Key)}` = @p{idx}").ToList();
                    string deleteSql = $"DELETE FROM `{EscapeMySqlIdentifier(tableName)}` WHERE " + string.Join(" AND ", whereClauses);

                    using (var deleteCmd = new MySqlCommand(deleteSql, mysqlConn))
                    {
                        int i = 0;
                        foreach (var pk in delChange.PrimaryKeys)
                        {
                            // The counter follows the same dictionary enumeration order as the
                            // Select above, so @p0 always pairs with the first key clause. Key
                            // values read straight from SQL Server can be DBNull, and they are
                            // passed to MySQL as null.
                            deleteCmd.Parameters.AddWithValue($"@p{i++}", pk.Value == DBNull.Value ? null : pk.Value);
                        }
                        await deleteCmd.ExecuteNonQueryAsync();
                    }
                }
                catch (MySqlException ex) when (IsRejectedRowError(ex))
                {
                    // Suppression impossible en raison d'une contrainte MySQL (règle métier) :
                    // on ignore cette ligne pour ne pas bloquer le reste des changements.
                    _logger.LogError(ex, "Suppression refusée par MySQL sur '{TableName}' ({Keys}) : ignorée.", tableName, string.Join(", ", delChange.PrimaryKeys.Select(pk => $"{pk.Key}={pk.Value}")));
                }
            }

            // =================================================================
            // 2. TRAITEMENT DES UPSERTS (Fetch complet + INSERT ON DUPLICATE KEY UPDATE)
            // =================================================================
            var upserts = changes.Where(c => c.Operation != "D").ToList();
            // Deletes have already been applied at this point, so returning early here still
            // leaves them done.
            if (upserts.Count == 0) return;

            var pkColumns = await GetPrimaryKeyColumnsAsync(tableName, mssqlConn).ConfigureAwait(false);
            // Without primary key columns the join below cannot be built, so upserts are skipped
            // entirely for such a table.
            if (pkColumns.Count == 0) return;
            // Matching is case-insensitive because the column names later come from the reader,
            // whose casing may differ from the key list.
            var pkSet = new HashSet<string>(pkColumns, StringComparer.OrdinalIgnoreCase);

            // These are the same context bytes that GetTableChangesAsync filters on, so rows
            // written by the sync itself are left out of this fetch too.
            var syncContextBytes = System.Text.Encoding.UTF8.GetBytes("SyncDorvaTra");

            // For keys A and B this produces "T.[A] = CT.[A] AND T.[B] = CT.[B]". Each name is
            // escaped for SQL Server bracket quoting.
            string pkJoin = string.Join(" AND ", pkColumns.Select(pk => $"T.[{EscapeMssqlIdentifier(pk)}] = CT.[{EscapeMssqlIdentifier(pk)}]"));
            // Row values are taken from the live table T rather than from the change list, so
            // MySQL receives each row's current state. The ORDER BY sends older changes first, and
            // rows deleted since the change was recorded drop out of the inner join.
            string rowSelectSql = $@"
                SELECT T.*
                FROM CHANGETABLE(CHANGES dbo.[{EscapeMssqlIdentifier(tableName)}], @sinceVersion) AS CT
                INNER JOIN dbo.[{EscapeMssqlIdentifier(tableName)}] AS T ON {pkJoin}
                WHERE CT.SYS_CHANGE_OPERATION <> 'D'
                  AND (CT.SYS_CHANGE_CONTEXT IS NULL OR CT.SYS_CHANGE_CONTEXT <> @syncContext)
                ORDER BY CT.SYS_CHANGE_VERSION ASC";

            // The upsert SQL is built from the reader's own column list, so every column of the
            // SQL Server table must also exist in the MySQL table under the same name.
            var columnNames = new List<string>();
            var rows = new List<object[]>();
            try
            {
                using (var mssqlCmd = new SqlCommand(rowSelectSql, mssqlConn))
                {
                    mssqlCmd.Parameters.AddWithValue("@sinceVersion", sinceVersion);
                    mssqlCmd.Parameters.AddWithValue("@syncContext", syncContextBytes);

                    using (var reader = await mssqlCmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        int fieldCount = reader.FieldCount;
                        for (int i = 0; i < fieldCount; i++) columnNames.Add(reader.GetName(i));

                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            var rowValues = new object[fieldCount];
                            for (int col = 0; col < fieldCount; col++)
                            {
                                // Each value is normalised before it is stored: DBNull becomes
                                // null, and any DateTime below the SqlDateTime minimum also
                                // becomes null instead of being sent as is.
                                var val = reader.GetValue(col);
                                // Protection contre les dates invalides provenant de SQL Server
                                if (val is DateTime dtVal && dtVal < System.Data.SqlTypes.SqlDateTime.MinValue.Value)
                                    val = null;
                                else if (val == DBNull.Value)
                                    val = null;
                                rowValues[col] = val;
                            }
                            rows.Add(rowValues);
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                // The exception is logged with the table name and then rethrown, so the caller
                // still sees the failure.
                _logger.LogError(ex, "Erreur SQL sur table {TableName}", tableName);
                throw;
            }

            // No matching rows means every upsert has since been deleted or was made by the sync
            // itself, so there is nothing to write.
            if (rows.Count == 0 || columnNames.Count == 0) return;

            // Construire le template SQL UPSERT
            string colListSql = string.Join(", ", columnNames.Select(c => $"`{EscapeMySqlIdentifier(c)}`"));
            // Only the non-key columns are overwritten when a duplicate key is found.
            var updateCols = columnNames.Where(c => !pkSet.Contains(c)).ToList();
            // If every column is part of the key there is nothing to update, so INSERT IGNORE is
            // used and existing rows are simply left alone.
            string sqlPrefix = updateCols.Count > 0
                ? $"INSERT INTO `{EscapeMySqlIdentifier(tableName)}` ({colListSql}) VALUES "
                : $"INSERT IGNORE INTO `{EscapeMySqlIdentifier(tableName)}` ({colListSql}) VALUES ";
            string sqlSuffix = updateCols.Count > 0
                ? " ON DUPLICATE KEY UPDATE " + string.Join(", ", updateCols.Select(c => $"`{EscapeMySqlIdentifier(c)}` = VALUES(`{EscapeMySqlIdentifier(c)}`)")) + ";"
                : ";";

            // Each row uses colCount parameters. For 25 columns, 8000/25 = 320 is clamped down to
            // 200 rows; for 60 columns the limit is 133 rows, which is 7980 parameters; for more
            // than 8000 columns the result 0 is raised to 1.
            int colCount = columnNames.Count;
            // Mémoire tampon : ~8 000 slots de paramètres MySQL max par commande
            int maxRowsPerBatch = Math.Clamp(8000 / Math.Max(1, colCount), 1, 200);

            int offset = 0;
            while (offset < rows.Count)
            {
                int count = Math.Min(maxRowsPerBatch, rows.Count - offset);
                // When a multi-row batch is refused, the first handler replays it one row at a
                // time. A single-row batch falls through to the second handler, which only logs
                // it. Errors that IsRejectedRowError does not match leave the method.
                try
                {
                    // Tentative d'envoi du lot complet
                    await ExecuteMysqlUpsertBatchAsync(mysqlConn, sqlPrefix, sqlSuffix, colCount, rows, offset, count);
                }
                catch (MySqlException ex) when (IsRejectedRowError(ex) && count > 1)
                {
                    // Le lot a été rejeté par MySQL.
                    // On retente individuellement pour identifier et ignorer uniquement les lignes fautives
                    for (int singleIdx = offset; singleIdx < offset + count; singleIdx++)
                    {
                        // Rows written before the bad one remain applied. The upsert is
                        // idempotent, so replaying rows that had already been written does no
                        // harm.
                        try
                        {
                            await ExecuteMysqlUpsertBatchAsync(mysqlConn, sqlPrefix, sqlSuffix, colCount, rows, singleIdx, 1);
                        }
                        catch (MySqlException ex2) when (IsRejectedRowError(ex2))
                        {
                            // The log lists only the key columns, by matching each column position
                            // against pkSet, for example "Id=42, Site=3".
                            var badRow = rows[singleIdx];
                            string pkVals = string.Join(", ", columnNames.Select((col, idx) => new { col, idx }).Where(x => pkSet.Contains(x.col)).Select(x => $"{x.col}={badRow[x.idx]}"));
                            _logger.LogError(ex2, "Ligne refusée par MySQL sur '{TableName}' ({Keys}) : ignorée, les autres changements sont appliqués.", tableName, pkVals);
                        }
                    }
                }
                catch (MySqlException ex) when (IsRejectedRowError(ex))
                {
                    // Lot à 1 ligne rejeté au premier essai — log simple
                    var badRow = rows[offset];
                    string pkVals = string.Join(", ", columnNames.Select((col, idx) => new { col, idx }).Where(x => pkSet.Contains(x.col)).Select(x => $"{x.col}={badRow[x.idx]}"));
                    _logger.LogError(ex, "Ligne refusée par MySQL sur '{TableName}' ({Keys}) : ignorée, les autres changements sont appliqués.", tableName, pkVals);
                }
                // The offset always advances by the full batch size. On the last pass count may be
                // smaller, which still ends the loop because offset then passes rows.Count.
                offset += maxRowsPerBatch;
            }
        }

        private static async Task ExecuteMysqlUpsertBatchAsync(MySqlConnection mysqlConn, string sqlPrefix, string sqlSuffix, int colCount, List<object[]> rows, int startOffset, int rowCount)
        {
            var sb = new System.Text.StringBuilder(sqlPrefix);
            using var cmd = new MySqlCommand { Connection = mysqlConn };

            int paramIdx = 0;
            for (int r = 0; r < rowCount; r++)
            {
                if (r > 0) sb.Append(',');
                sb.Append('(');
                var row = rows[startOffset + r];
                for (int c = 0; c < colCount; c++)
                {
                    if (c > 0) sb.Append(',');
                    string paramName = $"@p{paramIdx++}";
                    sb.Append(paramName);
                    cmd.Parameters.AddWithValue(paramName, row[c]);
                }
                sb.Append(')');
            }
            sb.Append(sqlSuffix);

            cmd.CommandText = sb.ToString();
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The error numbers listed here are treated as problems with one row's data. Any
        /// MySqlException with another number returns false, so the catch filters above let it
        /// propagate.
        /// </summary>
        private static bool IsRejectedRowError(MySqlException ex)
        {
            return ex.Number switch
            {
                1048 => true, // Column cannot be null
                1264 => true, // Out of range value
                1265 => true, // Data truncated
                1292 => true, // Incorrect datetime/time value
                1366 => true, // Incorrect integer value
                1406 => true, // Data too long
                _ => false
            };
        }

        /// <summary>
        /// Doubling the backtick keeps a name inside its `...` quoting. A null name becomes an
        /// empty identifier.
        /// </summary>
        private static string EscapeMySqlIdentifier(string name) => (name ?? string.Empty).Replace("`", "``");

        /// <summary>
        /// Doubling the closing bracket keeps a name inside its [...] quoting.
        /// </summary>
        private static string EscapeMssqlIdentifier(string name) => (name ?? string.Empty).Replace("]", "]]");

        // --- MÉTHODES PRIVÉES ---
        private async Task<List<ChangeTrackingInfo>> GetTableChangesAsync(SqlConnection connection, string tableName, long sinceVersion)
        {
            var changes = new List<ChangeTrackingInfo>();
            // A table with no primary key yields an empty list, because changes are identified by
            // their key values.
            var pkColumns = await GetPrimaryKeyColumnsAsync(tableName, connection).ConfigureAwait(false);
            if (!pkColumns.Any()) return changes;

            // ANTI-BOUCLE: ignorer les changements marqués avec le contexte de synchronisation.
            // Sans ce filtre, les lignes écrites par la synchronisation elle-même seraient renvoyées vers MySQL au cycle suivant.
            byte[] syncContextBytes = System.Text.Encoding.UTF8.GetBytes("SyncDorvaTra");

            // Only the key columns of CT are selected next to the operation and version, so each
            // change row carries just enough to locate the row later.
            string pkJoin = string.Join(", ", pkColumns.Select(pk => $"CT.[{EscapeMssqlIdentifier(pk)}]"));
            // CHANGETABLE(CHANGES ...) returns one net change per key since the given version. The
            // query has no ORDER BY, so the list is in whatever order SQL Server returns it.
            string query = $@"
                SELECT CT.SYS_CHANGE_OPERATION, CT.SYS_CHANGE_VERSION, {pkJoin}
                FROM CHANGETABLE(CHANGES dbo.[{EscapeMssqlIdentifier(tableName)}], @sinceVersion) AS CT
                WHERE CT.SYS_CHANGE_CONTEXT IS NULL OR CT.SYS_CHANGE_CONTEXT <> @syncContext";

            using (var cmd = new SqlCommand(query, connection))
            {
                cmd.Parameters.AddWithValue("@sinceVersion", sinceVersion);
                cmd.Parameters.AddWithValue("@syncContext", syncContextBytes);
                using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        // SYS_CHANGE_OPERATION is a single letter; ApplyChangesToMysqlAsync treats
                        // "D" as a delete and every other value as an upsert.
                        var change = new ChangeTrackingInfo { Operation = reader["SYS_CHANGE_OPERATION"].ToString(), Version = (long)reader["SYS_CHANGE_VERSION"] };
                        // Key values are stored exactly as read, including DBNull, under the key
                        // column names returned by GetPrimaryKeyColumnsAsync.
                        foreach (var pk in pkColumns) change.PrimaryKeys[pk] = reader[pk];
                        changes.Add(change);
                    }
                }
            }
            return changes;
        }
        private async Task<Dictionary<string, string>> GetMssqlColumnTypesAsync(SqlConnection mssqlConn, string tableName, SqlTransaction trans)
        {
            // Entries are cached per database and table, and both caches are written together
            // below. A cache hit therefore returns without querying the server, and later schema
            // changes go unseen until the cache is cleared.
            string cacheKey = mssqlConn.Database + ":" + tableName;
            if (_tableSchemaCache.TryGetValue(cacheKey, out var cached)) return cached;

            var columnTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var nullableCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The filter is on TABLE_NAME only, so tables with the same name in other schemas add
            // their columns to the same dictionary.
            string query = @"SELECT COLUMN_NAME, DATA_TYPE, IS_NULLABLE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @tableName";
            using (var cmd = new SqlCommand(query, mssqlConn, trans))
            {
                cmd.Parameters.AddWithValue("@tableName", tableName);
                using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        string colName = reader.GetString(0);
                        columnTypes[colName] = reader.GetString(1).ToLower();
                        if (!reader.IsDBNull(2) && string.Equals(reader.GetString(2), "YES", StringComparison.OrdinalIgnoreCase))
                            nullableCols.Add(colName);
                    }
                }
            }
            // Only the type map is returned; the set of nullable columns can only be read from
            // _tableNullableCache.
            _tableSchemaCache[cacheKey] = columnTypes;
            _tableNullableCache[cacheKey] = nullableCols;
            return columnTypes;
        }
        private async Task<(bool Success, string ErrorMessage)> ProcessClientApiCallAsync(MySqlConnection mysqlConn, SyncLogEntry entry, ApiSettings apiSettings, string dbName)
        {
            string clientCode = entry.RowIdString;
            // Deletes are reported as a success and make no API call. The code is taken from
            // RowIdString before this check.
            if (entry.Operation == "D") return (true, "Delete ignored.");
            using var clientCmd = new MySqlCommand("SELECT * FROM ClientDef WHERE Code = @code", mysqlConn);
            clientCmd.Parameters.AddWithValue("@code", clientCode);
            CustomerPayload payload;
            string? internalId;
            List<AddressPayload> addresses;
            string? numAdr;
            string? numAdrFact;
            // The reader is closed at the end of this block, before GetAndMapAddressesAsync issues
            // more commands on the same MySqlConnection.
            using (var clientReader = await clientCmd.ExecuteReaderAsync().ConfigureAwait(false))
            {
                if (!await clientReader.ReadAsync().ConfigureAwait(false)) return (false, "Client not found");
                payload = MapReaderToCustomerPayload(clientReader);
                internalId = clientReader["InternalId"]?.ToString();
                // An InternalId equal to this constant is treated like a missing one, which makes
                // isCreation true below.
                if (internalId == "00000000-0000-0000-0000-000000000000") internalId = null;
                numAdr = clientReader["NumAdr"]?.ToString();
                numAdrFact = clientReader["NumAdrFact"]?.ToString();
            }
            addresses = await GetAndMapAddressesAsync(mysqlConn, clientCode, numAdr, numAdrFact).ConfigureAwait(false);
            // A client with no stored InternalId is created on the API side, with its addresses
            // sent inside the same payload. Otherwise the existing customer is updated and its
            // addresses are synced separately.
            bool isCreation = string.IsNullOrEmpty(internalId);
            payload.Addresses = isCreation ? addresses : null;
            var (Success, ErrorMessage) = await _apiService.UpsertCustomerAsync(apiSettings, dbName, payload, internalId).ConfigureAwait(false);
            // If the customer call fails, its error message is returned and no address calls are
            // made.
            if (!Success) return (false, ErrorMessage);

            if (!isCreation)
            {
                var localAddresses = addresses;
                // Only the first item of the returned tuple is used. If it is null, address
                // syncing is skipped and the method still reports success.
                var remoteAddresses = (await _apiService.GetCustomerAddressesAsync(apiSettings, dbName, internalId!).ConfigureAwait(false)).Item1;
                if (remoteAddresses != null)
                {
                    // Local addresses without an Id are still upserted, but they cannot protect
                    // any remote address from deletion.
                    var localAddressIds = localAddresses.Select(a => a.Id).Where(id => !string.IsNullOrEmpty(id)).ToHashSet();
                    foreach (var localAdr in localAddresses) await _apiService.UpsertCustomerAddressAsync(apiSettings, dbName, internalId!, localAdr).ConfigureAwait(false);
                    // Any remote address whose Id is not among the local Ids is deleted, so the
                    // API ends up with only the addresses held in MySQL. The method's result
                    // depends only on the customer upsert, not on these calls.
                    foreach (var remoteAdr in remoteAddresses)
                    {
                        if (!string.IsNullOrEmpty(remoteAdr.Id) && !localAddressIds.Contains(remoteAdr.Id))
                            await _apiService.DeleteCustomerAddressAsync(apiSettings, dbName, internalId!, remoteAdr.Id).ConfigureAwait(false);
                    }
                }
            }
            return (true, string.Empty);
        }
        /// <summary>
        /// Maps French-named ClientDef columns onto the API payload. A DBNull column gives an empty
        /// string through ToString rather than null, and the two amounts fall back to 0 when they
        /// are DBNull.
        /// </summary>
        private CustomerPayload MapReaderToCustomerPayload(System.Data.Common.DbDataReader reader) => new CustomerPayload
        {
            Code = reader["Code"]?.ToString(),
            Name = reader["Nom"]?.ToString(),
            Civility = MapCivility(reader["Civilite"]?.ToString()),
            Status = MapCustomerStatus(reader["Statut"]?.ToString()),
            IdentifierValue = reader["Siret"]?.ToString(),
            NaceCode = reader["APE"]?.ToString(),
            IsVatTaxPayer = ConvertToBoolean(reader["AssujettiTVA"]),
            VatNumber = reader["TVA"]?.ToString(),
            Note = reader["Note"]?.ToString(),
            IsBlocked = ConvertToBoolean(reader["CompteBloque"]),
            Type = MapCustomerType(reader["Type"]?.ToString()),
            IdentifierType = MapIdentifierType(reader["TypeIdentifiant"]?.ToString()),
            LastUpdateDate = FormatDate(reader["DateDernMaj"]),
            Payments = new PaymentInfo
            {
                OutstandingBalance = Convert.ToDecimal(reader["MontantEncours"] is DBNull ? 0 : reader["MontantEncours"]),
                OutstandingBalanceLimit = Convert.ToDecimal(reader["PlafondEncours"] is DBNull ? 0 : reader["PlafondEncours"]),
                Domiciliation = reader["Domiciliation"]?.ToString(),
                Bic = reader["BIC"]?.ToString(),
                Iban = reader["IBAN"]?.ToString()
            },
            Information = new CustomerInformation { IsMailingExclude = ConvertToBoolean(reader["ExclureMailing"]) },
            Accounts = new AccountInfo
            {
                RetentionAccount = reader["CompteRG"]?.ToString(),
                EndOfWorkRetentionAccount = reader["CompteRGFT"]?.ToString(),
                GeneralLedgerAccount = reader["Compte"]?.ToString()
            }
        };
    }
}
