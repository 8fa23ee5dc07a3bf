/*
 * Renumbers a row's primary key in MySQL and carries the new value into related rows, DorvaTraSync
 * log keys and optional pending in-memory log entries; two helpers serve the MSSQL side.
 * ShiftRemoteIdAsync turns off foreign key checks on the connection, gathers child tables from
 * INFORMATION_SCHEMA and two hard-coded maps, then updates parent, children and log keys in one
 * transaction. In-memory entries are rewritten only after that commit, and the finally block turns
 * foreign key checks back on whether the shift succeeded or threw. EnsureMssqlDernierCodeAsync
 * only raises a counter inside the caller's transaction, and ConvertPkValueForMssql turns key text
 * into a typed parameter value.
 */
using DorvaTra.Connector.Core.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using static System.Net.Mime.MediaTypeNames;

namespace DorvaTra.Connector.Core.Services
{
    /// <summary>
    /// Executes bidirectional synchronization between MSSQL (Batigest) and MySQL (DorvaTra).
    /// </summary>
    public partial class SyncService
    {
        /// <summary>
        /// Moves the row keyed oldId in tableName to newId and rewrites every reference it can
        /// find; a failure in the transactional part rolls back and rethrows, leaving
        /// inMemoryEntries untouched.
        /// </summary>
        private async Task ShiftRemoteIdAsync(
            MySqlConnection mysqlConn,
            string tableName,
            string pkColName,
            string oldId,
            string newId,
            List<SyncLogEntry>? inMemoryEntries = null)
        {
            // Doubles backticks so a name can sit inside backtick-quoted identifiers, e.g. "a`b"
            // becomes "a``b".
            static string Q(string name) => name.Replace("`", "``");

            // Children listed here reference the parent through a column with the same name as the
            // parent key, since they are added with pkColName as their foreign key column.
            var manualRelations = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
            {
                { "ClientDef", new List<string> { "ClientAdr" } },
                { "Devis", new List<string> { "DevisLigne", "DevisFrais", "DevisPoste", "DevisComplement", "DevisFraisLigne" } },
                { "Commande", new List<string> { "CommandeLigne", "CommandeFrais", "CommandePoste", "CommandeComplement", "CommandeFraisLigne" } },
                { "BonLivraison", new List<string> { "BonLivraisonLigne", "BonLivraisonFrais", "BonLivraisonPoste", "BonLivraisonComplement", "BonLivraisonFraisLigne" } },
                { "Facture", new List<string> { "FactureLigne", "FactureFrais", "FacturePoste", "FactureComplement", "FactureFraisLigne" } },
                { "Acompte", new List<string> { "AcompteDocAsso" } },
                { "ChantierDef", new List<string> { "ChantierFrais", "ChantierVar", "SuiviConso", "SuiviHeureSup", "SuiviLibelle", "SuiviHisto", "SuiviPrev", "SuiviMO" } }
            };

            // Children whose referencing column has its own name; one child table may appear under
            // several columns, as PlanifIntervPointage does under Interv and PlanningSAV.
            var customColumnRelations = new Dictionary<string, List<(string ChildTable, string FkCol)>>(StringComparer.OrdinalIgnoreCase)
            {
                {
                    "Interv", new List<(string, string)>
                    {
                        ("PlanningSAV", "CodeDoc"),
                        ("IntervLigne", "CodeDoc"),
                        ("SuiviMO", "CodeIntervention"),
                        ("IntervDorvaTra", "Code"),
                        ("PlanifIntervPointage", "interv_code"),
                        ("PlanifIntervBesoin", "interv_code"),
                        ("HeuresIntervLigne", "interv_code")
                    }
                },
                {
                    "PlanningSAV", new List<(string, string)>
                    {
                        ("PlanifIntervPointage", "creneau_id"),
                        ("PlanningRappelInterv", "NumAuto")
                    }
                }
            };

            // Session-level switch on this connection, so the parent key can change before its
            // children without constraint errors.
            using (var cmdOff = new MySqlCommand("SET FOREIGN_KEY_CHECKS = 0;", mysqlConn))
                await cmdOff.ExecuteNonQueryAsync();

            try
            {
                var childTables = new List<(string ChildTable, string FkCol)>();
                // Finds declared foreign keys pointing at the parent key column in the current
                // schema only.
                string discoverSql = @"
                    SELECT TABLE_NAME, COLUMN_NAME 
                    FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE 
                    WHERE REFERENCED_TABLE_NAME = @tableName 
                    AND REFERENCED_COLUMN_NAME = @pkCol 
                    AND TABLE_SCHEMA = DATABASE()";

                using (var cmd = new MySqlCommand(discoverSql, mysqlConn))
                {
                    cmd.Parameters.AddWithValue("@tableName", tableName);
                    cmd.Parameters.AddWithValue("@pkCol", pkColName);
                    using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        childTables.Add((reader.GetString(0), reader.GetString(1)));
                    }
                }

                // A manual child is skipped when that table is already known under any column.
                if (manualRelations.TryGetValue(tableName, out var manualChildren))
                {
                    foreach (var childTable in manualChildren)
                    {
                        if (!childTables.Any(c => c.ChildTable.Equals(childTable, StringComparison.OrdinalIgnoreCase)))
                        {
                            childTables.Add((childTable, pkColName));
                        }
                    }
                }

                // Custom children are deduplicated on the table and column pair, so a second
                // column of an already known table is still added.
                if (customColumnRelations.TryGetValue(tableName, out var customChildren))
                {
                    foreach (var customChild in customChildren)
                    {
                        if (!childTables.Any(c => c.ChildTable.Equals(customChild.ChildTable, StringComparison.OrdinalIgnoreCase) &&
                                                c.FkCol.Equals(customChild.FkCol, StringComparison.OrdinalIgnoreCase)))
                        {
                            childTables.Add(customChild);
                        }
                    }
                }

                // Hard-coded relations may name tables absent from this database; only existing
                // ones are updated, while childTables keeps the full list for in-memory matching
                // and the log count.
                var existingMysqlTables = await ReadMysqlTableNamesAsync(mysqlConn);
                var existingChildren = childTables.Where(c => existingMysqlTables.Contains(c.ChildTable)).ToList();

                using var mysqlTrans = await mysqlConn.BeginTransactionAsync();
                try
                {
                    // If no row holds oldId this affects zero rows and the remaining steps still
                    // run.
                    string upParentSql = $"UPDATE `{Q(tableName)}` SET `{Q(pkColName)}` = @newId WHERE `{Q(pkColName)}` = @oldId";
                    using (var cmd = new MySqlCommand(upParentSql, mysqlConn, mysqlTrans))
                    {
                        cmd.Parameters.AddWithValue("@newId", newId);
                        cmd.Parameters.AddWithValue("@oldId", oldId);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Raises the INTERV counter to newId but never lowers it; any error here is
                    // caught and the remaining updates proceed.
                    if (tableName.Equals("Interv", StringComparison.OrdinalIgnoreCase) && existingMysqlTables.Contains("DernierCode"))
                    {
                        try
                        {
                            string upDcSql = @"UPDATE `DernierCode` SET `DernierCode` = @newId WHERE `NomTable` = 'INTERV' AND (`DernierCode` IS NULL OR `DernierCode` < @newId)";
                            using (var cmd = new MySqlCommand(upDcSql, mysqlConn, mysqlTrans))
                            {
                                cmd.Parameters.AddWithValue("@newId", newId);
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }
                        catch { }
                    }

                    foreach (var child in existingChildren)
                    {
                        // Runs for every existing child, including ones with no matching rows.
                        string upChildSql = $"UPDATE `{Q(child.ChildTable)}` SET `{Q(child.FkCol)}` = @newId WHERE `{Q(child.FkCol)}` = @oldId";
                        using (var cmd = new MySqlCommand(upChildSql, mysqlConn, mysqlTrans))
                        {
                            cmd.Parameters.AddWithValue("@newId", newId);
                            cmd.Parameters.AddWithValue("@oldId", oldId);
                            await cmd.ExecuteNonQueryAsync();
                        }

                        // Each child row's sync-log key is tab-separated and begins with the
                        // parent key, so only the leading segment is rewritten. For example, oldId
                        // "A1", newId "B7" and key "A1\t3" give "B7\t3". The match on oldId plus a
                        // tab keeps "A10\t3" from matching "A1".
                        string upSyncChildSql = @"
                    UPDATE DorvaTraSync 
                    SET row_id_string = CONCAT(@newId, SUBSTRING(row_id_string, CHAR_LENGTH(@oldId) + 1))
                    WHERE table_name = @childTable 
                    AND (row_id_string = @oldId OR LEFT(row_id_string, CHAR_LENGTH(@oldId) + 1) = CONCAT(@oldId, '\t'))";
                        using (var cmd = new MySqlCommand(upSyncChildSql, mysqlConn, mysqlTrans))
                        {
                            cmd.Parameters.AddWithValue("@newId", newId);
                            cmd.Parameters.AddWithValue("@oldId", oldId);
                            cmd.Parameters.AddWithValue("@childTable", child.ChildTable);
                            await cmd.ExecuteNonQueryAsync();
                        }

                        if (tableName.Equals("Interv", StringComparison.OrdinalIgnoreCase) && child.ChildTable.Equals("SuiviMO", StringComparison.OrdinalIgnoreCase))
                        {
                            // For SuiviMO the Interv code is the second tab-separated segment.
                            // Trace with "X\tA1\t5", oldId "A1", newId "B7": the first segment is
                            // "X", the first two segments "X\tA1" are 4 characters long, the tail
                            // from position 5 is "\t5", giving "X\tB7\t5". A two-segment key
                            // "X\tA1" has an empty tail and becomes "X\tB7".
                            string upSyncSuiviMoSql = @"
                                UPDATE DorvaTraSync
                                SET row_id_string = CONCAT(
                                    SUBSTRING_INDEX(row_id_string, '\t', 1),
                                    '\t',
                                    @newId,
                                    SUBSTRING(row_id_string, CHAR_LENGTH(SUBSTRING_INDEX(row_id_string, '\t', 2)) + 1)
                                )
                                WHERE table_name = 'SuiviMO'
                                  AND SUBSTRING_INDEX(SUBSTRING_INDEX(row_id_string, '\t', 2), '\t', -1) = @oldId";
                            using (var cmd = new MySqlCommand(upSyncSuiviMoSql, mysqlConn, mysqlTrans))
                            {
                                cmd.Parameters.AddWithValue("@newId", newId);
                                cmd.Parameters.AddWithValue("@oldId", oldId);
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }
                    }

                    // The parent's own log row is keyed by the bare id, so an exact match is
                    // enough.
                    string updateSyncLogSql = "UPDATE DorvaTraSync SET row_id_string = @newId WHERE table_name = @tableName AND row_id_string = @oldId";
                    using (var cmd = new MySqlCommand(updateSyncLogSql, mysqlConn, mysqlTrans))
                    {
                        cmd.Parameters.AddWithValue("@newId", newId);
                        cmd.Parameters.AddWithValue("@oldId", oldId);
                        cmd.Parameters.AddWithValue("@tableName", tableName);
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Only after this commit do parent, children and log keys appear changed
                    // together.
                    await mysqlTrans.CommitAsync();
                }
                catch
                {
                    // A rollback failure is suppressed so the original exception is the one
                    // rethrown.
                    try { await mysqlTrans.RollbackAsync(); } catch { }
                    throw;
                }

                // Placed after the commit so pending entries keep oldId when the database work
                // failed.
                if (inMemoryEntries != null)
                {
                    foreach (var pending in inMemoryEntries)
                    {
                        // Exact ordinal match on the parent table's own entries.
                        if (pending.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase) && pending.RowIdString == oldId)
                        {
                            pending.RowIdString = newId;
                        }
                        else if (childTables.Any(c => c.ChildTable.Equals(pending.TableName, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Uses childTables, not the filtered list, so entries for tables
                            // absent from MySQL are still rewritten.
                            if (pending.RowIdString == oldId)
                            {
                                pending.RowIdString = newId;
                            }
                            else if (pending.RowIdString.StartsWith(oldId + "\t", StringComparison.Ordinal))
                            {
                                // Keeps everything after the leading id, e.g. "A1\t3" with newId
                                // "B7" becomes "B7\t3", mirroring the SQL rewrite of the log.
                                pending.RowIdString = newId + pending.RowIdString.Substring(oldId.Length);
                            }
                            else if (tableName.Equals("Interv", StringComparison.OrdinalIgnoreCase) && pending.TableName.Equals("SuiviMO", StringComparison.OrdinalIgnoreCase))
                            {
                                // Same second-segment rule as the SuiviMO log update; keys with
                                // fewer than two segments are left alone.
                                var suiviSplit = pending.RowIdString.Split('\t');
                                if (suiviSplit.Length >= 2 && suiviSplit[1] == oldId)
                                {
                                    suiviSplit[1] = newId;
                                    pending.RowIdString = string.Join("\t", suiviSplit);
                                }
                            }
                        }
                    }
                }

                // The count includes configured child tables that do not exist in this database.
                _logger.LogInformation("SHIFT RÉUSSI : {Table} ID {Old} -> {New} sur MySQL (et {ChildCount} tables enfants traitées)", tableName, oldId, newId, childTables.Count);
            }
            finally
            {
                // Restores foreign key checks on every exit from the try block, including after a
                // rethrow.
                using var cmdOn = new MySqlCommand("SET FOREIGN_KEY_CHECKS = 1;", mysqlConn);
                await cmdOn.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Raises the MSSQL counter for nomTable to code when it is empty or lower, sharing the
        /// caller's connection and transaction; errors are logged as warnings and not rethrown.
        /// </summary>
        private async Task EnsureMssqlDernierCodeAsync(SqlConnection mssqlConn, SqlTransaction trans, string nomTable, string code)
        {
            try
            {
                // The change-tracking context bytes tag this write, so change-tracking readers can
                // recognise it as made by the sync.
                var syncContextBytes = System.Text.Encoding.UTF8.GetBytes("SyncDorvaTra");
                string updSql = @"
                    WITH CHANGE_TRACKING_CONTEXT (@syncContext)
                    UPDATE [DernierCode]
                    SET [DernierCode] = @code
                    WHERE [NomTable] = @nomTable
                      AND ([DernierCode] IS NULL OR [DernierCode] < @code)";
                // The comparison is done by SQL Server on the column's own type, and a lower code
                // leaves the row unchanged.
                using (var cmd = new SqlCommand(updSql, mssqlConn, trans))
                {
                    cmd.Parameters.AddWithValue("@syncContext", syncContextBytes);
                    cmd.Parameters.AddWithValue("@nomTable", nomTable);
                    cmd.Parameters.AddWithValue("@code", code);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Mise à jour de DernierCode ({NomTable} = {Code}) ignorée.", nomTable, code);
            }
        }
        /// <summary>
        /// Maps a key read as text to a value for an MSSQL parameter, chosen from the column's type
        /// name; the type checks are case-sensitive, so "INT" falls through and stays a string.
        /// </summary>
        private object ConvertPkValueForMssql(string rawValue, string dataType)
        {
            // Any type name containing "date" or "time" matches, such as datetime, smalldatetime
            // or timestamp, and is handed to ConvertMySqlDateValue.
            if (dataType.Contains("date") || dataType.Contains("time"))
            {
                return ConvertMySqlDateValue(rawValue);
            }
            if (dataType == "int" || dataType == "smallint" || dataType == "tinyint")
            {
                // Blank, non-numeric or out-of-range text yields 0; "42" gives 42, "4.2" gives 0,
                // and smallint and tinyint are also returned as int.
                return string.IsNullOrWhiteSpace(rawValue) ? 0 : (int.TryParse(rawValue, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int r) ? r : 0);
            }
            if (dataType == "bigint")
            {
                // Same rule with long, so "9000000000" parses while blank or invalid text gives
                // 0L.
                return string.IsNullOrWhiteSpace(rawValue) ? 0L : (long.TryParse(rawValue, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long r) ? r : 0L);
            }
            // Every other type passes the text through unchanged.
            return rawValue;
        }
    }
}
