/*
 * Holds the queries that SyncService uses to move rows between a SQL Server database and a MySQL
 * database. On the SQL Server side it reads change-tracking versions and column masks, skipping
 * changes tagged with the sync's own context, reads the current values of a row, lists primary-key
 * and identity columns, and reads or writes the last synced version kept in dbo.DorvaTra. On the
 * MySQL side it reads the DorvaTraSync log oldest first, checks whether a table exists and
 * describes its columns. Key and identity lists are cached under "database:table" keys in the
 * class's cache dictionaries, and PreloadPrimaryKeysAsync fills the key cache in one query so
 * later lookups skip the per-table query. Helpers compare values across types, convert MySQL dates
 * for SQL Server, and build a MySQL CREATE TABLE from a SQL Server schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using MySql.Data.MySqlClient;
using DorvaTra.Connector.Core.Models;
using Microsoft.Extensions.Logging;

namespace DorvaTra.Connector.Core.Services
{
    public partial class SyncService
    {
        private async Task<long> GetRowVersionAsync(SqlConnection conn, SqlTransaction trans, string tableName, List<string> pkCols, object[] pkVals, long sinceVersion = 0)
        {
            // The change mask is dropped here; 0 means no outside change after sinceVersion was
            // found, or the lookup failed.
            var (found, currentVersion, _) = await GetRowConflictInfoAsync(conn, trans, tableName, pkCols, pkVals, sinceVersion);
            return found ? currentVersion : 0L;
        }

        // Retourne (found=true, version, changeMask) si une modification non-DorvaTra existe depuis sinceVersion.
        // changeMask = Colonne SYS_CHANGE_COLUMNS (varbinary) indiquant les colonnes modifiées.
        private async Task<(bool found, long version, byte[]? changeMask)> GetRowConflictInfoAsync(SqlConnection conn, SqlTransaction trans, string tableName, List<string> pkCols, object[] pkVals, long sinceVersion)
        {
            // Any error, such as change tracking being off for the table or sinceVersion being too
            // old, is swallowed and reported as "not found" rather than thrown.
            try
            {
                // These bytes are compared with SYS_CHANGE_CONTEXT, so rows the sync itself wrote
                // under this context are ignored and only changes made by other writers count.
                var contextBytes = Encoding.UTF8.GetBytes("SyncDorvaTra");

                // Table and column names are bracket-quoted with "]" doubled, while key values go
                // in as @p0, @p1… in pkCols order. So pkVals must list values in that same order.
                // With DESC and TOP 1, only the newest matching change is returned.
                string sql = $@"
                    SELECT TOP 1 CT.SYS_CHANGE_VERSION, CT.SYS_CHANGE_COLUMNS
                    FROM CHANGETABLE(CHANGES dbo.[{tableName.Replace("]", "]]")}], @sinceVersion) AS CT 
                    WHERE ({string.Join(" AND ", pkCols.Select((c, i) => $"CT.[{c.Replace("]", "]]")}] = @p{i}"))})
                      AND (CT.SYS_CHANGE_CONTEXT IS NULL OR CT.SYS_CHANGE_CONTEXT <> @syncContext)
                    ORDER BY CT.SYS_CHANGE_VERSION DESC";
                using var cmd = new SqlCommand(sql, conn, trans);
                cmd.Parameters.AddWithValue("@sinceVersion", sinceVersion);
                cmd.Parameters.AddWithValue("@syncContext", contextBytes);
                // A null key value becomes DBNull.Value, because AddWithValue does not accept a
                // plain null.
                for (int i = 0; i < pkVals.Length; i++) cmd.Parameters.AddWithValue($"@p{i}", pkVals[i] ?? DBNull.Value);

                // SingleRow is enough because the query returns at most one row.
                using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SingleRow);
                if (!await reader.ReadAsync()) return (false, 0, null);

                // A row at or below sinceVersion is reported as not found. The version is still
                // returned in that case, but GetRowVersionAsync ignores it because found is false.
                var version = reader.IsDBNull(0) ? 0L : Convert.ToInt64(reader.GetValue(0));
                if (version <= sinceVersion) return (false, version, null);

                // SYS_CHANGE_COLUMNS is NULL for inserts and deletes, and for updates where column
                // tracking does not apply. In those cases the mask is null and no column list can
                // be derived.
                var changeMask = reader.IsDBNull(1) ? null : (byte[])reader.GetValue(1);
                return (true, version, changeMask);
            }
            catch { return (false, 0, null); }
        }

        // Décode SYS_CHANGE_COLUMNS (bitmask) → noms des colonnes qui ont changé.
        private async Task<HashSet<string>> GetColumnsInChangeMaskAsync(SqlConnection conn, SqlTransaction trans, string tableName, byte[] changeMask)
        {
            // Names are matched case-insensitively so callers can look them up without caring
            // about letter case.
            var modified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // On réutilise la même transaction pour requêter la vue système dans la même connexion
            using var cmd = new SqlCommand(@"
                SELECT c.name
                FROM sys.columns c
                WHERE c.object_id = OBJECT_ID(N'dbo.[' + @tableName + N']')
                  AND CHANGE_TRACKING_IS_COLUMN_IN_MASK(c.column_id, @mask) = 1", conn, trans);
            // The table name is joined into N'dbo.[' + name + N']' on the server, so a name
            // holding "]" would not resolve, and the query would then return no columns.
            cmd.Parameters.AddWithValue("@tableName", tableName);
            cmd.Parameters.Add(new SqlParameter("@mask", SqlDbType.VarBinary) { Value = changeMask });
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // On vérifie s'il y a des valeurs NULL dans la BD avant d'appeler GetString
                if (!reader.IsDBNull(0))
                {
                    modified.Add(reader.GetString(0));
                }
            }
            return modified;
        }

        // Lit les valeurs actuelles de toutes les colonnes d'une ligne Batigest.
        // Retourne un dictionnaire { nom_colonne → valeur_sql }.
        private async Task<Dictionary<string, object?>> ReadMssqlRowValuesAsync(SqlConnection conn, SqlTransaction trans, string tableName, List<string> whereClauses, object[] typedPkValues)
        {
            // The result is empty when no row matches, so callers must treat an empty dictionary
            // as a missing row.
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // Each entry of whereClauses must refer to the parameters @p0, @p1… in the same order
            // as typedPkValues, since only those names are bound below.
            string sql = "SELECT * FROM [" + tableName.Replace("]", "]]") + "] WHERE " + string.Join(" AND ", whereClauses);
            using var cmd = new SqlCommand(sql, conn, trans);
            for (int i = 0; i < typedPkValues.Length; i++)
                cmd.Parameters.AddWithValue($"@p{i}", typedPkValues[i] ?? DBNull.Value);
            using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SingleRow);
            if (await reader.ReadAsync())
                for (int i = 0; i < reader.FieldCount; i++)
                    values[reader.GetName(i)] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
            return values;
        }

        // Compare deux valeurs SQL/DorvaTra en gérant les arrondis et les types multiples.
        private static bool AreSqlValuesEqual(object? a, object? b)
        {
            // Both null and DBNull count as SQL NULL, so a C# null and a database NULL compare
            // equal.
            var aNull = a == null || a == DBNull.Value;
            var bNull = b == null || b == DBNull.Value;
            if (aNull && bNull) return true;
            // From here on, both sides hold a value. Byte arrays are compared by content, and two
            // DateTimes count as equal when they are less than one second apart: 10:00:00.400 and
            // 10:00:00.900 differ by 0.5 s, so they are equal.
            if (aNull || bNull) return false;

            // Comparaison optimisée pour les tableaux d'octets (Blobs)
            if (a is byte[] bytesA && b is byte[] bytesB)
                return bytesA.AsSpan().SequenceEqual(bytesB);

            // Comparaison de dates avec tolérance d'arrondi
            if (a is DateTime dtA && b is DateTime dtB)
                return Math.Abs((dtA - dtB).TotalSeconds) < 1;

            // Comparaison des nombres/chaînes de types différents
            if (a is IConvertible && b is IConvertible && a.GetType() != b.GetType())
            {
                // Only values of different runtime types take this path. For example, int 5 and
                // decimal 5.00 become "5" and "5.00", both parse to decimal 5, and the method
                // returns true. If either side does not parse, the trimmed invariant strings are
                // compared exactly.
                try
                {
                    // Values are trimmed first, so padded text such as "12 " still matches the
                    // number 12.
                    var aStr = Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture)?.Trim();
                    var bStr = Convert.ToString(b, System.Globalization.CultureInfo.InvariantCulture)?.Trim();

                    if (decimal.TryParse(aStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal dA) &&
                        decimal.TryParse(bStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal dB))
                    {
                        return dA == dB;
                    }
                    return string.Equals(aStr, bStr, StringComparison.Ordinal);
                }
                catch { }
            }

            // Same-type values, and any mixed-type values whose conversion threw, end up here with
            // the type's own Equals, so strings here are compared with case counting.
            return object.Equals(a, b);
        }

        // Pré-charge toutes les clés primaires en une seule requête pour accélérer la synchro
        private async Task PreloadPrimaryKeysAsync(SqlConnection mssqlConn, SqlTransaction? trans = null)
        {
            // The preload runs once per database name: a database already marked in
            // _preloadedPkDatabases, or an empty name, returns at once.
            string dbName = mssqlConn.Database;
            if (string.IsNullOrWhiteSpace(dbName) || _preloadedPkDatabases.ContainsKey(dbName))
                return;

            try
            {
                using var cmd = new SqlCommand(@"
                    SELECT Col.Table_Name, Col.COLUMN_NAME
                    FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS Tab
                    INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE Col
                        ON Col.Constraint_Name = Tab.Constraint_Name
                       AND Col.Table_Name = Tab.Table_Name
                    WHERE Tab.Constraint_Type = 'PRIMARY KEY'
                    ORDER BY Col.Table_Name, Col.ORDINAL_POSITION", mssqlConn, trans);
                using var reader = await cmd.ExecuteReaderAsync();
                // Because the query sorts by table and ORDINAL_POSITION, each list keeps the order
                // of the key's columns, which is the order callers use for @p parameters.
                var grouped = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                while (await reader.ReadAsync())
                {
                    string tableName = reader.GetString(0);
                    string colName = reader.GetString(1);
                    if (!grouped.TryGetValue(tableName, out var cols))
                    {
                        cols = new List<string>();
                        grouped[tableName] = cols;
                    }
                    cols.Add(colName);
                }

                // Keys use the same "database:table" form as GetPrimaryKeyColumnsAsync, so those
                // lookups hit this cache. Tables with no primary key get no entry here.
                foreach (var (tableName, cols) in grouped)
                    _primaryKeyCache[$"{dbName}:{tableName}"] = cols;

                // The database is marked as done only after a full read. After a failure it stays
                // unmarked and a later call tries again, while each table falls back to its own
                // query meanwhile.
                _preloadedPkDatabases[dbName] = true;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Pré-chargement groupé des clés primaires ignoré pour '{dbName}', repli unitaire.", dbName);
            }
        }

        private async Task<List<string>> GetPrimaryKeyColumnsAsync(string tableName, SqlConnection mssqlConn, SqlTransaction? trans = null)
        {
            string cacheKey = $"{mssqlConn.Database}:{tableName}";
            // A copy is returned so callers can change their list without altering the cached one.
            if (_primaryKeyCache.TryGetValue(cacheKey, out var cachedPkCols))
                return new List<string>(cachedPkCols);

            // Only deadlocks (error 1205) are retried, waiting 100 ms and then 200 ms. On the
            // third attempt the filter no longer matches and the exception reaches the caller.
            // Other errors are thrown at once.
            int maxRetries = 3;
            int attempt = 1;
            while (attempt <= maxRetries)
            {
                try
                {
                    var pkCols = new List<string>();
                    using var cmd = new SqlCommand(@"
                        SELECT Col.COLUMN_NAME
                        FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS Tab, INFORMATION_SCHEMA.KEY_COLUMN_USAGE Col
                        WHERE Col.Constraint_Name = Tab.Constraint_Name AND Col.Table_Name = Tab.Table_Name
                          AND Constraint_Type = 'PRIMARY KEY' AND Col.Table_Name = @tableName
                        ORDER BY Col.ORDINAL_POSITION", mssqlConn, trans);
                    cmd.Parameters.AddWithValue("@tableName", tableName);
                    using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync()) pkCols.Add(reader.GetString(0));
                    // A table without a primary key caches an empty list, so it is not queried
                    // again.
                    _primaryKeyCache[cacheKey] = pkCols;
                    return new List<string>(pkCols);
                }
                catch (SqlException ex) when (ex.Number == 1205 && attempt < maxRetries)
                {
                    _logger.LogWarning("Deadlock SQL Server détecté dans GetPrimaryKeyColumnsAsync pour la table {tableName} (tentative {attempt}/{maxRetries}). Nouvelle tentative...", tableName, attempt, maxRetries);
                    await Task.Delay(100 * attempt);
                    attempt++;
                }
            }
            return new List<string>();
        }

        private async Task<List<string>> GetIdentityColumnsAsync(string tableName, SqlConnection mssqlConn, SqlTransaction? trans = null)
        {
            string cacheKey = $"{mssqlConn.Database}:{tableName}";
            // Cached by "database:table" like the primary keys, and a copy is returned for the
            // same reason.
            if (_identityColumnCache.TryGetValue(cacheKey, out var cachedIdCols))
                return new List<string>(cachedIdCols);

            var identityCols = new List<string>();
            // OBJECT_ID is given the bare name, so it is resolved against the connection's default
            // schema. An unknown table gives no rows and an empty cached list.
            string query = "SELECT name FROM sys.identity_columns WHERE OBJECT_ID = OBJECT_ID(@tableName)";

            using var cmd = new SqlCommand(query, mssqlConn, trans);
            cmd.Parameters.AddWithValue("@tableName", tableName);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) identityCols.Add(reader.GetString(0));

            _identityColumnCache[cacheKey] = identityCols;
            return new List<string>(identityCols);
        }

        private async Task<long> GetLastSyncVersionAsync(SqlConnection connection)
        {
            // ExecuteScalar takes the first column of the first row, so with several rows only one
            // of them is read.
            string query = "SELECT LastSynchVersion FROM dbo.DorvaTra";
            using var cmd = new SqlCommand(query, connection);
            var result = await cmd.ExecuteScalarAsync();
            // An empty DorvaTra table gives null, which becomes version 0.
            return result != null ? Convert.ToInt64(result) : 0;
        }

        private async Task<long> GetCurrentChangeTrackingVersionAsync(SqlConnection connection)
        {
            using var cmd = new SqlCommand("SELECT CHANGE_TRACKING_CURRENT_VERSION()", connection);
            var result = await cmd.ExecuteScalarAsync();
            // CHANGE_TRACKING_CURRENT_VERSION() returns NULL (DBNull) when change tracking is off,
            // which gives 0 like an empty result.
            return result != null && result != DBNull.Value ? Convert.ToInt64(result) : 0;
        }

        private async Task UpdateLastSyncVersionAsync(SqlConnection connection, long newVersion)
        {
            // There is no WHERE clause, so every row of dbo.DorvaTra is updated.
            string query = "UPDATE dbo.DorvaTra SET LastSynchVersion = @newVersion, LastUpdateTimestamp = GETDATE()";
            using var cmd = new SqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@newVersion", newVersion);
            await cmd.ExecuteNonQueryAsync();
        }

        private async Task<List<SyncLogEntry>> GetSyncLogEntriesAsync(MySqlConnection mysqlConn)
        {
            var entries = new List<SyncLogEntry>();
            // Entries come back oldest first so that operations are replayed in the order they
            // were logged.
            string query = "SELECT id, table_name, row_id_string, operation FROM DorvaTraSync ORDER BY timestamp ASC";
            using var cmd = new MySqlCommand(query, mysqlConn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                entries.Add(new SyncLogEntry
                {
                    Id = reader.GetInt32("id"),
                    TableName = reader.GetString("table_name"),
                    RowIdString = reader.GetString("row_id_string"),
                    Operation = reader.GetString("operation")
                });
            }
            return entries;
        }

        private object ConvertMySqlDateValue(object? mysqlValue)
        {
            // Every outcome is either a DateTime that SQL Server's datetime type can hold or
            // DBNull.Value. The method never throws on bad input.
            if (mysqlValue == null || mysqlValue == DBNull.Value)
                return DBNull.Value;
            
            // SqlDateTime.MinValue is the lowest datetime value (year 1753), and anything earlier
            // becomes NULL rather than failing on insert.
            if (mysqlValue is DateTime dt)
                return dt < System.Data.SqlTypes.SqlDateTime.MinValue.Value ? DBNull.Value : dt;
            
            if (mysqlValue is string sDate)
            {
                // MySQL's zero date "0000-00-00", with or without a time, has no DateTime
                // equivalent and is stored as NULL.
                if (string.IsNullOrWhiteSpace(sDate) || sDate.StartsWith("0000-00-00"))
                    return DBNull.Value;
                
                // Only these four exact layouts are accepted. For example, a day-first string with
                // slashes and no time matches "dd/MM/yyyy", while other layouts fall through to
                // NULL.
                string[] formats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" };
                if (DateTime.TryParseExact(sDate, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate))
                {
                    return parsedDate < System.Data.SqlTypes.SqlDateTime.MinValue.Value ? DBNull.Value : parsedDate;
                }
            }
            
            // This is also reached for any type other than DateTime or string, such as a number.
            return DBNull.Value; // Retourne NULL en cas d'échec
        }

        private async Task<string> GenerateCreateTableSqlAsync(string tableName, SqlConnection mssqlConn, bool skipAutoIncrement = false, string? targetName = null)
        {
            // The columns are read from the SQL Server schema, and each ColumnInfo supplies its
            // own Definition text. The key is looked up before the empty check, so a missing table
            // still costs that query.
            var columns = await GetTableColumnsAsync(tableName, mssqlConn, skipAutoIncrement);
            var primaryKeys = await GetPrimaryKeyColumnsAsync(tableName, mssqlConn);
            if (columns.Count == 0) throw new InvalidOperationException($"Table '{tableName}' introuvable dans la base Batigest.");

            var sb = new StringBuilder();
            // targetName lets the MySQL table take a different name from the source table. Names
            // are backtick-quoted but not escaped.
            sb.AppendLine($"CREATE TABLE `{targetName ?? tableName}` (");
            sb.AppendLine(string.Join(",\n", columns.Select(c => "  " + c.Definition)));
            // The key clause begins with ",\n" because the column lines above end without a
            // trailing comma.
            if (primaryKeys.Any()) sb.AppendLine($",\n  PRIMARY KEY ({string.Join(", ", primaryKeys.Select(c => $"`{c}`"))})");
            sb.AppendLine(");");
            return sb.ToString();
        }

        private async Task<bool> TableExistsAsync(DbConnection connection, string tableName)
        {
            // A Broken connection must be closed before it can be opened again. An already open
            // connection is reused as it is.
            if (connection.State != ConnectionState.Open)
            {
                if (connection.State == ConnectionState.Broken) await connection.CloseAsync();
                await connection.OpenAsync();
            }

            using var command = connection.CreateCommand();
            // DATABASE() and LIMIT are MySQL syntax, so this only works on a MySQL connection, and
            // only checks the current database.
            command.CommandText = "SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @tableName LIMIT 1;";
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@tableName";
            parameter.Value = tableName;
            command.Parameters.Add(parameter);

            // ExecuteScalar gives null when no row matches, which means the table does not exist.
            return await command.ExecuteScalarAsync() != null;
        }

        private async Task<List<ColumnInfo>> GetTableColumnsAsync(string tableName, IDbConnection connection, bool skipAutoIncrement = false)
        {
            var columns = new List<ColumnInfo>();
            if (connection is SqlConnection mssqlConn)
            {
                // Unless skipAutoIncrement is set, the first primary-key column is passed to every
                // ColumnInfo as autoIncrementColumn.
                string? autoIncrementColumn = null;
                if (!skipAutoIncrement)
                {
                    var pkCols = await GetPrimaryKeyColumnsAsync(tableName, mssqlConn);
                    autoIncrementColumn = pkCols.FirstOrDefault();
                }

                // The filter is on TABLE_NAME only, without a schema, and the command runs outside
                // any transaction.
                using var cmd = new SqlCommand(@"
                    SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, IS_NULLABLE, NUMERIC_PRECISION, NUMERIC_SCALE,
                    COLUMNPROPERTY(object_id(TABLE_SCHEMA + '.' + TABLE_NAME), COLUMN_NAME, 'IsIdentity') AS IsIdentity
                    FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @tableName", mssqlConn);
                cmd.Parameters.AddWithValue("@tableName", tableName);
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync()) columns.Add(new ColumnInfo(reader, true, autoIncrementColumn));
            }
            else if (connection is MySqlConnection mysqlConn)
            {
                // On MySQL the columns come from DESCRIBE, with backticks in the name doubled. Any
                // other connection type returns an empty list.
                using var cmd = new MySqlCommand("DESCRIBE `" + tableName.Replace("`", "``") + "`", mysqlConn);
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync()) columns.Add(new ColumnInfo(reader, false, null));
            }
            return columns;
        }
    }
}
