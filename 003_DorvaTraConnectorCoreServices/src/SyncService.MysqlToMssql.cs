using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;
using DorvaTra.Connector.Core.Models;
using System.Text.RegularExpressions;

namespace DorvaTra.Connector.Core.Services
{
    public partial class SyncService
    {
        /// <summary>
        /// Point d'entrée principal pour la synchronisation MySQL -> MSSQL.
        /// </summary>
        public async Task ExecuteMysqlToMssqlSyncAsync(
            SqlConnection mssqlConnection,
            MySqlConnection mysqlConnection,
            string syncToken,
            AppSettings settings,
            DatabaseConfig dbConfig)
        {
            _logger.LogInformation("Début de la synchronisation MySQL -> MSSQL.");
            
            var companyConfig = settings.Companies?.FirstOrDefault(c => c.DatabaseName == dbConfig.Name);
            var apiSettings = companyConfig != null 
                ? settings.GetApiSettingsForCompany(companyConfig) 
                : settings.ApiSettings; // Fallback
            
            await _apiService.CheckAndReportApiStatusAsync(syncToken, apiSettings, dbConfig.Name);

            var syncEntries = await GetSyncLogEntriesAsync(mysqlConnection);
            if (!syncEntries.Any())
            {
                return;
            }

            var idsToDelete = syncEntries.Select(e => e.Id).ToList();

            // Compactage du journal MySQL : plusieurs lignes successives sur (TableName, RowIdString)
            // sont condensées en UNE SEULE opération dont l'état final est le bon.
            var originalCount = syncEntries.Count;
            // Log ids are captured before compaction, so the entries merged away are still deleted
            // from the MySQL log after the commit.
            syncEntries = CompactSyncLogEntries(syncEntries);
            if (syncEntries.Count != originalCount)
            {
                _logger.LogInformation("{rawCount} modification(s) lues depuis MySQL, compactées en {count} opération(s) unique(s).",
                    originalCount, syncEntries.Count);
            }
            else
            {
                _logger.LogInformation("{count} modification(s) à traiter depuis MySQL.", syncEntries.Count);
            }

            long lastSyncVersion = await GetLastSyncVersionAsync(mssqlConnection);

            using (var transaction = mssqlConnection.BeginTransaction("WebToLocalSync"))
            {
                try
                {
                    // Runs inside the transaction before any entry, so key lookups during the loop
                    // see the same transactional state.
                    await PreloadPrimaryKeysAsync(mssqlConnection, transaction);

                    // === SET SESSION CONTEXT ===
                    // Active le flag SYNC_UTILISATEUR_EN_COURS dans la session MSSQL pour que les triggers
                    // de sync web->app (ex: sp_update_utilisateur) puissent reconnaitre cette operation
                    // comme une synchronisation distante et la laisser s'executer, au lieu de la rejeter
                    // comme une operation utilisateur. Le context est bound a la connexion ET a la
                    // transaction : il disparait automatiquement au rollback ou au commit + release.
                    using (var contextCmd = new SqlCommand(
                        "EXEC sp_set_session_context N'SyncDorvaTra', N'1'",
                        mssqlConnection,
                        transaction))
                    {
                        await contextCmd.ExecuteNonQueryAsync();
                    }

                    // On traite les données de manière séquentielle pour respecter les contraintes de clés étrangères.
                    foreach (var entry in syncEntries)
                    {
                        bool operationSucceeded = false;

                        // --- GESTION OPTIMISÉE DES CONFLITS D'ID ---
                        // On ne vérifie l'existence que si c'est une insertion potentiellement conflictuelle
                        if (entry.Operation == "I")
                        {
                            // Only single-column keys are checked for conflicts. Composite-key
                            // inserts go straight to the upsert.
                            var pks = await GetPrimaryKeyColumnsAsync(entry.TableName, mssqlConnection, transaction);
                            if (pks.Count == 1)
                            {
                                string pkCol = pks[0];
                                var colTypes = await GetMssqlColumnTypesAsync(mssqlConnection, entry.TableName, transaction);
                                string pkColType = colTypes.GetValueOrDefault(pkCol, "nvarchar");

                                // Brackets inside the table and column names are doubled so that
                                // the quoted identifier cannot be closed early. Only the key value
                                // is passed as a parameter.
                                string checkSql = $"SELECT 1 FROM [{entry.TableName.Replace("]", "]]")}] WHERE [{pkCol.Replace("]", "]]")}] = @pkVal";
                                using var checkCmd = new SqlCommand(checkSql, mssqlConnection, transaction);
                                // If the key text cannot be converted for the column type, the
                                // check runs against NULL. That never matches, so no conflict is
                                // reported.
                                var pkValue = ConvertPkValueForMssql(entry.RowIdString, pkColType);
                                checkCmd.Parameters.AddWithValue("@pkVal", pkValue ?? DBNull.Value);
                                
                                // A row written by an earlier run of this sync (its log not yet
                                // cleared) carries no foreign change and is no conflict.
                                bool exists = await checkCmd.ExecuteScalarAsync() != null
                                    && await GetRowVersionAsync(mssqlConnection, transaction, entry.TableName, pks, new[] { pkValue }, lastSyncVersion) > 0;

                                if (exists)
                                {
                                    _logger.LogWarning("CONFLIT DÉTECTÉ : {Table} ID {Id} existe déjà en local. Tentative de renumérotation distante...", entry.TableName, entry.RowIdString);
                                    
                                    string oldId = entry.RowIdString;
                                    // The new id is taken above the maximum of both databases, so
                                    // it is free on the web side and on the local side.
                                    string newId = await GetNextAvailableIdAsync(mssqlConnection, transaction, mysqlConnection, entry.TableName, pkCol, pkColType);
                                    
                                    // On effectue le décalage en arrière-plan sur MySQL
                                    await ShiftRemoteIdAsync(mysqlConnection, entry.TableName, pkCol, oldId, newId, syncEntries);
                                    
                                    // The entry is renamed after the remote shift, so the upsert
                                    // below reads and writes the row under its new id.
                                    entry.RowIdString = newId; // Mise à jour de l'entrée courante pour l'insertion suivante
                                }
                            }
                        }

                        // --- SPECIAL API LOGIC FOR ClientDef ---
                        if (entry.TableName.Equals("ClientDef", StringComparison.OrdinalIgnoreCase) && (apiSettings?.IsEnabled ?? false))
                        {
                            var (success, msg) = await ProcessClientApiCallAsync(mysqlConnection, entry, apiSettings, dbConfig.Name);
                            operationSucceeded = success;
                            if (!success)
                            {
                                // Si l'API est configurée mais échoue pour un client, on considère cela comme un échec critique pour ce client.
                                // On stoppe toute la synchronisation (pas de commit) pour ne pas valider des données incohérentes.
                                _logger.LogError("Échec CRITIQUE API pour le client {id}. La synchronisation est interrompue pour préserver les données. Erreur : {msg}", entry.RowIdString, msg);
                                throw new Exception($"Erreur bloquante API sur ClientDef : {msg}");
                            }
                            // When the ClientDef call succeeds, the rest of the loop is skipped,
                            // so no local write and no warning happen for this entry.
                            continue;
                        }

                        int rowsAffected = 0;
                        if (entry.Operation == "I" || entry.Operation == "U")
                        {
                            rowsAffected = await ApplyUpsertToMssqlAsync(mysqlConnection, mssqlConnection, transaction, entry, lastSyncVersion);
                            
                            // Synchronisation du compteur DernierCode pour les interventions
                            if (rowsAffected > 0 && entry.Operation == "I" && entry.TableName.Equals("Interv", StringComparison.OrdinalIgnoreCase))
                            {
                                // Runs only when the insert changed at least one row, so the
                                // INTERV counter follows codes actually written.
                                await EnsureMssqlDernierCodeAsync(mssqlConnection, transaction, "INTERV", entry.RowIdString);
                            }
                        }
                        else if (entry.Operation == "D")
                        {
                            rowsAffected = await ApplyDeleteToMssqlAsync(mssqlConnection, transaction, entry, lastSyncVersion);
                        }

                        // A zero row count is only logged as a warning and does not stop the sync.
                        if (rowsAffected != 0) operationSucceeded = true;

                        if (!operationSucceeded)
                        {
                            _logger.LogWarning("L'opération pour l'entrée {entryId} (Table: {tableName}) n'a rien changé ou a échoué logiquement.", entry.Id, entry.TableName);
                        }
                    }

                    // Commit comes before the MySQL log is cleared. If the delete fails after a
                    // commit, the entries stay and are replayed on the next run. The upsert or
                    // delete paths then have to tolerate rows that were already applied.
                    await transaction.CommitAsync();
                    _logger.LogInformation("Transaction MSSQL validée. Données Web intégrées.");

                    if (idsToDelete.Any())
                    {
                        await DeleteSyncLogEntriesBulkAsync(mysqlConnection, idsToDelete);
                    }
                }
                catch (Exception ex)
                {
                    // The rollback covers only MSSQL work. Remote renumbering done by
                    // ShiftRemoteIdAsync and ClientDef API calls have already happened and are not
                    // undone here. A transaction already committed has no connection left to roll back.
                    if (transaction.Connection != null) await transaction.RollbackAsync();
                    _logger.LogError(ex, "ERREUR CRITIQUE lors de l'import MySQL -> MSSQL. Transaction annulée.");
                    throw;
                }
                finally
                {
                    // Libere le context de session (cleanup securite). Meme si le context disparaitrait
                    // automatiquement a la fin de la session, on le libere explicitement pour ne pas
                    // laisser de trace dans le pool de connexions.
                    using (var releaseCmd = new SqlCommand(
                        "EXEC sp_set_session_context N'SyncDorvaTra', NULL",
                        mssqlConnection))
                    {
                        await releaseCmd.ExecuteNonQueryAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Compacte une liste d'entrées ordonnées du journal de synchronisation.
        /// Les lignes successives sur un même (TableName, RowIdString) sont fusionnées
        /// en une seule opération représentative de l'état final.
        /// Exemples :
        ///  - I puis U             → I   (la ligne naît avec son état final)
        ///  - I puis ... puis D    → D dernier (la ligne est supprimée)
        ///  - D puis I ou D puis U → U  (la ligne est restaurée avec son nouvel état)
        ///  - sinon                → état final simple de la dernière entrée
        /// L'ordre MySQL (Id croissant) est conservé pour les paires de tables différentes : une
        /// insertion garde la place de sa première entrée, les autres opérations celle de leur dernière.
        /// </summary>
        private static List<SyncLogEntry> CompactSyncLogEntries(List<SyncLogEntry> entries)
        {
            // An empty or single-entry list is returned unchanged, without being copied.
            if (entries.Count <= 1) return entries;

            var result = new List<SyncLogEntry?>(entries.Count);
            var indexByKey = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var entry in entries)
            {
                // The table name is upper-cased so that keys differing only in case merge, while
                // the row id is compared exactly. The NUL separator keeps a table/id split from
                // colliding with another split of the same characters.
                var key = entry.TableName.ToUpperInvariant() + "\0" + entry.RowIdString;
                if (!indexByKey.TryGetValue(key, out var index))
                {
                    indexByKey[key] = result.Count;
                    // A copy is stored so that later merges rewrite the copy's Operation and Id
                    // and never the caller's entries. Only these four fields are carried over.
                    result.Add(new SyncLogEntry
                    {
                        Id = entry.Id,
                        TableName = entry.TableName,
                        RowIdString = entry.RowIdString,
                        Operation = entry.Operation
                    });
                    continue;
                }

                var existing = result[index]!;
                var prevOp = existing.Operation;
                var currentOp = entry.Operation;

                if (prevOp == "I" && currentOp == "U")
                {
                    // Naissance puis modification : l'insertion contient déjà l'état courant.
                    existing.Operation = "I";
                }
                else if (currentOp == "D")
                {
                    // Suppression : l'état final est l'absence de la ligne.
                    existing.Operation = "D";
                }
                else if (prevOp == "D" && (currentOp == "I" || currentOp == "U"))
                {
                    // Restauration après suppression : on rejoue l'insertion/maj avec l'état courant.
                    // L'UPSERT gère les deux cas (présent ou absent en remote).
                    existing.Operation = "U";
                }
                else
                {
                    existing.Operation = currentOp;
                }

                // RowIdString reste identique par clé ; Id prend la valeur la plus récente.
                existing.Id = entry.Id;
                // Hors insertion, l'état final se rejoue à la place de la dernière entrée, après
                // les lignes (parents) qu'il peut désigner.
                if (existing.Operation != "I")
                {
                    result[index] = null;
                    indexByKey[key] = result.Count;
                    result.Add(existing);
                }
            }

            return result.OfType<SyncLogEntry>().ToList();
        }

        /// <summary>
        /// Trouve le prochain ID disponible (Max + 1) en vérifiant les deux bases.
        /// </summary>
        private async Task<string> GetNextAvailableIdAsync(
            SqlConnection mssqlConn, 
            SqlTransaction trans, 
            MySqlConnection mysqlConn, 
            string tableName, 
            string pkColumn, 
            string pkColType)
        {
            // Only these SQL Server integer types take the numeric path. Any other type, including
            // decimal, is treated as a code string.
            bool isNumeric = pkColType is "int" or "bigint" or "smallint" or "tinyint";

            string mssqlTable = tableName.Replace("]", "]]");
            string mssqlColumn = pkColumn.Replace("]", "]]");
            string mysqlTable = tableName.Replace("`", "``");
            string mysqlColumn = pkColumn.Replace("`", "``");

            if (isNumeric)
            {
                // Starts at 0, so an empty table on both sides yields "1".
                long maxId = 0;
                
                // MSSQL Max
                using (var cmdMssql = new SqlCommand($"SELECT COALESCE(MAX(CAST([{mssqlColumn}] AS BIGINT)), 0) FROM [{mssqlTable}]", mssqlConn, trans))
                {
                    var res = await cmdMssql.ExecuteScalarAsync();
                    // CAST to BIGINT makes MAX compare numbers instead of text, for example 10
                    // above 9.
                    if (res != null && res != DBNull.Value && long.TryParse(res.ToString(), out long m)) maxId = Math.Max(maxId, m);
                }

                // MySQL Max
                try
                {
                    using (var cmdMysql = new MySqlCommand($"SELECT COALESCE(MAX(CAST(`{mysqlColumn}` AS SIGNED)), 0) FROM `{mysqlTable}`", mysqlConn))
                    {
                        var res = await cmdMysql.ExecuteScalarAsync();
                        if (res != null && res != DBNull.Value && long.TryParse(res.ToString(), out long m)) maxId = Math.Max(maxId, m);
                    }
                }
                catch { /* Table peut n'exister que dans l'une des deux */ }

                return (maxId + 1).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // Cas ALPHANUMERIQUE (ex: DorvaTra 12 caractères)
                string? currentMax = null;

                using (var cmdMssql = new SqlCommand($"SELECT TOP 1 [{mssqlColumn}] FROM [{mssqlTable}] ORDER BY LEN([{mssqlColumn}]) DESC, [{mssqlColumn}] DESC", mssqlConn, trans))
                {
                    var res = await cmdMssql.ExecuteScalarAsync();
                    if (res != null && res != DBNull.Value && !string.IsNullOrWhiteSpace(res.ToString()))
                        currentMax = res.ToString()!.Trim();
                }

                try
                {
                    using (var cmdMysql = new MySqlCommand($"SELECT `{mysqlColumn}` FROM `{mysqlTable}` ORDER BY CHAR_LENGTH(`{mysqlColumn}`) DESC, `{mysqlColumn}` DESC LIMIT 1", mysqlConn))
                    {
                        var res = await cmdMysql.ExecuteScalarAsync();
                        if (res != null && res != DBNull.Value && !string.IsNullOrWhiteSpace(res.ToString()))
                            currentMax = MaxCodeString(currentMax, res.ToString()!.Trim());
                    }
                }
                catch { }

                // Synchronisation avec le compteur global DernierCode pour l'Interv (DorvaTra)
                if (tableName.Equals("Interv", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // DernierCode may sit above the highest existing Interv code, so it is
                        // included to avoid handing out a code the counter already reserved.
                        using (var cmdMssql = new SqlCommand($"SELECT [DernierCode] FROM [DernierCode] WHERE [NomTable] = 'INTERV'", mssqlConn, trans))
                        {
                            var res = await cmdMssql.ExecuteScalarAsync();
                            if (res != null && res != DBNull.Value && !string.IsNullOrWhiteSpace(res.ToString()))
                                currentMax = MaxCodeString(currentMax, res.ToString()!.Trim());
                        }
                    }
                    catch { /* Table peut ne pas exister */ }
                }

                // The string path falls back to "00000001" when both sides are empty or blank.
                if (string.IsNullOrWhiteSpace(currentMax)) return "00000001";

                // Tentative d'incrément intelligent
                return SmartIncrement(currentMax);
            }
        }

        /// <summary>
        /// Retourne le code le plus élevé parmi deux valeurs (numériques ou alphanumériques).
        /// Pour les codes typés DorvaTra (prefix + suffix numérique), compare sur la partie numérique.
        /// </summary>
        private static string MaxCodeString(string? a, string? b)
        {
            // Whichever side is blank loses. If both are blank, b is returned as given.
            if (string.IsNullOrWhiteSpace(a)) return b!;
            if (string.IsNullOrWhiteSpace(b)) return a!;

            // Comparaison intelligente pour codes type PREFIX + NNNNNNN
            var mA = Regex.Match(a, @"^(.*?)(\d+)$");
            var mB = Regex.Match(b, @"^(.*?)(\d+)$");
            // The numeric suffix is compared only when both prefixes are equal ignoring case.
            // Example: "IN0009" against "IN10" gives "IN10", because 10 is greater than 9.
            if (mA.Success && mB.Success
                && string.Equals(mA.Groups[1].Value, mB.Groups[1].Value, StringComparison.OrdinalIgnoreCase)
                && long.TryParse(mA.Groups[2].Value, out long nA)
                && long.TryParse(mB.Groups[2].Value, out long nB))
            {
                return nB > nA ? b : a;
            }
            // For mismatched prefixes or suffixes too long for a long, plain ordinal comparison
            // decides.
            return string.CompareOrdinal(b, a) > 0 ? b : a;
        }

        private string SmartIncrement(string input)
        {
            // Unreachable from GetNextAvailableIdAsync, which already returns "00000001" for blank
            // input.
            if (string.IsNullOrWhiteSpace(input)) return "1";

            // On cherche le bloc de chiffres à la fin de la chaîne
            var match = Regex.Match(input, @"^(.*?)(\d+)$");
            if (match.Success)
            {
                string prefix = match.Groups[1].Value;
                string numericPart = match.Groups[2].Value;
                int length = numericPart.Length;

                // A digit run beyond the long range fails to parse, and the code falls through to
                // appending "1".
                if (long.TryParse(numericPart, out long num))
                {
                    num++;
                    // On reconstruit en gardant les zéros de tête (ex: "SITE-000000001" -> "SITE-000000002")
                    string nextNum = num.ToString().PadLeft(length, '0');
                    return prefix + nextNum;
                }
            }

            // Si pas de chiffre à la fin, on ajoute un suffixe
            return input + "1";
        }
    }
}
