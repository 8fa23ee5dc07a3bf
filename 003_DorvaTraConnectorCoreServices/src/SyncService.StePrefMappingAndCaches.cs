/*
 * Mirrors a company's StePref.Dat settings file into a single-row MySQL table, skipping the
 * rebuild when the file is unchanged, and holds the helpers that turn Batigest rows and codes into
 * API payload values. The sync first looks for a logo path in MSSQL to help resolve the file, then
 * checks the shared static cache twice: a cheap check on write time and size, then a SHA-256 of
 * the content. Only after the drop, create and insert all succeed is the cache entry marked as
 * synced. The rest of the file holds static, case-insensitive caches shared by every SyncService
 * instance, and a column descriptor that builds MySQL column definitions from either MSSQL or
 * MySQL schema rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DorvaTra.Connector.Core.Models.Api;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;

namespace DorvaTra.Connector.Core.Services;

/// <summary>
/// Service de synchronisation des données locales.
/// Gère l'envoi des données de Batigest vers le cloud.
/// </summary>
public partial class SyncService
{
    /// <summary>
    /// Synchronise StePref.Dat uniquement s'il a changé depuis le dernier envoi.
    /// Utilise la dernière date de modification du fichier pour éviter de relire
    /// des fichiers volumineux (~800 KB+) à chaque cycle de synchronisation.
    /// </summary>
    public async Task<bool> SyncStePrefFileIfChangedAsync(string localDbName, MySqlConnection mysqlConn, SqlConnection? mssqlConn = null, ILogger? logger = null, bool force = false, Action<int, string, string?, int>? report = null, int baseProgress = 90)
    {
        // Falls back to the service's own logger, so every log call below has a target even when
        // the caller passes none.
        var log = logger ?? _logger;

        // Determine logo path dynamically if mssqlConn is provided
        string? declaredLogoPath = null;
        // The logo lookup runs only on an already open MSSQL connection. SyncStePrefFileAsync
        // passes null here, so on that path the file is resolved without a logo hint.
        if (mssqlConn != null && mssqlConn.State == System.Data.ConnectionState.Open)
        {
            try
            {
                // The OBJECT_ID and COL_LENGTH guards make the batch return no row when DefSte or
                // its Logo column is missing, so ExecuteScalarAsync yields null instead of
                // throwing.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand("IF OBJECT_ID('dbo.DefSte', 'U') IS NOT NULL AND COL_LENGTH('dbo.DefSte', 'Logo') IS NOT NULL SELECT TOP 1 Logo FROM dbo.DefSte", mssqlConn);
                var sqlLogoPath = await cmd.ExecuteScalarAsync();
                if (sqlLogoPath != null && sqlLogoPath != DBNull.Value)
                {
                    declaredLogoPath = sqlLogoPath.ToString();
                }
            }
            catch { /* Ponctuel, on continue avec fallback */ }
        }

        // Resolve the exact StePref.Dat path, using the declared logo path as a hint.
        var filePath = BatigestPaths.ResolveStePrefPath(localDbName, declaredLogoPath);

        // A missing file reports completion at 100 and returns false, which is the same result as
        // an unchanged file.
        if (filePath == null || !File.Exists(filePath))
        {
            report?.Invoke(baseProgress, "Fichier StePref.Dat absent pour cette société.", "StePref.Dat", 100);
            return false;
        }

        var fileInfo = new FileInfo(filePath);

        // Fast-path: if the file hasn't changed since last successful push, skip the entire
        // parse + MySQL rebuild cycle.
        if (!force &&
            _stePrefFileCache.TryGetValue(localDbName, out var cachedEntry) &&
            cachedEntry.SyncedToRemote &&
            cachedEntry.LastWriteTimeUtc == fileInfo.LastWriteTimeUtc &&
            cachedEntry.Length == fileInfo.Length)
        {
            // Fast path: the entry must be marked SyncedToRemote and match both write time and
            // size, so a failed earlier push or any touch of the file falls through to the hash
            // check.
            return false;
        }

        byte[] byteContent;
        try
        {
            byteContent = await File.ReadAllBytesAsync(filePath);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Impossible de lire le fichier '{path}' pour '{dbName}'.", filePath, localDbName);
            return false;
        }

        // Convert.ToHexString gives 64 uppercase hex characters. The comparison below ignores
        // case, so a hash stored in either case still matches.
        var currentHash = Convert.ToHexString(SHA256.HashData(byteContent));
        if (!force &&
            _stePrefFileCache.TryGetValue(localDbName, out var hashCacheEntry) &&
            hashCacheEntry.SyncedToRemote &&
            string.Equals(hashCacheEntry.Hash, currentHash, StringComparison.OrdinalIgnoreCase))
        {
            // The entry is a class instance held by the dictionary, so updating it in place lets
            // the next cycle take the cheaper timestamp path after a touch that did not change the
            // content.
            hashCacheEntry.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
            hashCacheEntry.Length = fileInfo.Length;
            return false;
        }

        var configData = new Dictionary<string, string>();
        // The file is read a second time, as lines, for parsing. The hash above describes the
        // bytes from the first read.
        var lines = await File.ReadAllLinesAsync(filePath);
        // Only lines shaped "[name]rest" count. For "[Ab-c]xyz" the key becomes "Abc" and the
        // value "xyz". Lines without brackets are ignored.
        var sectionRegex = new Regex(@"^\[([^\]]+)\](.*)$");

        foreach (var line in lines)
        {
            var match = sectionRegex.Match(line.Trim());
            if (match.Success)
            {
                // Removing every character outside letters, digits and underscore makes the key
                // usable as a backquoted MySQL column name. A name that is empty after this step
                // is dropped.
                var tableName = Regex.Replace(match.Groups[1].Value, @"[^a-zA-Z0-9_]", "");
                if (!string.IsNullOrEmpty(tableName))
                {
                    // A repeated or colliding key overwrites the earlier value, so the last line
                    // wins; for example "[A-B]" and "[AB]" both map to "AB".
                    configData[tableName] = match.Groups[2].Value;
                }
            }
        }

        // This early return also guarantees that the CREATE and INSERT builders below have at
        // least one column, so trimming their trailing separators never cuts into the id column.
        if (configData.Count == 0)
        {
            report?.Invoke(baseProgress, "Fichier StePref.Dat vide ou sans sections valides.", "StePref.Dat", 100);
            return false;
        }

        report?.Invoke(baseProgress, $"Synchronisation de StePref.Dat ({configData.Count} paramètres)...", "StePref.Dat", 50);

        // A Broken connection must be closed before OpenAsync can reopen it. A connection that is
        // already open is used as is.
        if (mysqlConn.State != System.Data.ConnectionState.Open)
        {
            if (mysqlConn.State == System.Data.ConnectionState.Broken)
            {
                await mysqlConn.CloseAsync();
            }
            await mysqlConn.OpenAsync();
        }

        // Création dynamique de la table de configuration pour MySQL
        var tableNameTarget = "steprefdat";

        // The table is dropped and rebuilt on each push because its columns follow the sections in
        // the current file, and those can change between versions of the file.
        using (var cmdDrop = mysqlConn.CreateCommand())
        {
            cmdDrop.CommandText = $"DROP TABLE IF EXISTS `{tableNameTarget}`";
            await cmdDrop.ExecuteNonQueryAsync();
        }

        var createSql = new StringBuilder($"CREATE TABLE `{tableNameTarget}` (`id` INT AUTO_INCREMENT PRIMARY KEY, ");
        foreach (var pair in configData)
        {
            // Every setting becomes a nullable VARCHAR(50) column, which is why values are cut to
            // 50 characters when inserted.
            createSql.Append($"`{pair.Key}` VARCHAR(50) NULL, ");
        }
        // Removes the final ", " left by the loop before the closing parenthesis is added.
        createSql.Length -= 2;
        createSql.Append(");");

        using (var cmdCreate = mysqlConn.CreateCommand())
        {
            cmdCreate.CommandText = createSql.ToString();
            await cmdCreate.ExecuteNonQueryAsync();
        }

        // Insertion des données
        var insertSql = new StringBuilder($"INSERT INTO `{tableNameTarget}` (");
        var valuesSql = new StringBuilder("VALUES (");
        var parameters = new List<MySqlParameter>();

        int param_index = 0;
        foreach (var pair in configData)
        {
            insertSql.Append($"`{pair.Key}`,");
            valuesSql.Append($"@p{param_index},");
            // Values go in as parameters @p0, @p1 and so on. A 60-character value is stored as its
            // first 50 characters to fit the VARCHAR(50) column.
            parameters.Add(new MySqlParameter($"@p{param_index}", pair.Value.Length > 50 ? pair.Value.Substring(0, 50) : pair.Value));
            param_index++;
        }
        // Removes the trailing comma from both the column list and the placeholder list before
        // they are joined into one statement.
        insertSql.Length -= 1;
        valuesSql.Length -= 1;
        insertSql.Append(") ").Append(valuesSql).Append(");");

        using (var cmdInsert = mysqlConn.CreateCommand())
        {
            cmdInsert.CommandText = insertSql.ToString();
            cmdInsert.Parameters.AddRange(parameters.ToArray());
            await cmdInsert.ExecuteNonQueryAsync();
        }

        // Record success only after the MySQL write lands, so a mid-run failure retries next cycle.
        _stePrefFileCache[localDbName] = new StePrefCacheEntry
        {
            LastWriteTimeUtc = fileInfo.LastWriteTimeUtc,
            Length = fileInfo.Length,
            Hash = currentHash,
            SyncedToRemote = true
        };
        // Logs only the first 8 hex characters of the 64-character hash, followed by an ellipsis.
        log.LogInformation("Fichier StePref.Dat synchronisé pour '{dbName}' ({count} paramètres, empreinte {hash}).", localDbName, configData.Count, currentHash[..Math.Min(8, currentHash.Length)] + "…");
        report?.Invoke(baseProgress, $"Fichier StePref.Dat synchronisé avec succès.", "StePref.Dat", 100);

        // True means a rebuild and insert happened. Every skip or early exit above returns false.
        return true;
    }

    /// <summary>
    /// Forces a full rebuild that skips both cache checks and runs without an MSSQL connection, so
    /// no logo hint is used.
    /// </summary>
    private async Task SyncStePrefFileAsync(string localDbName, MySqlConnection mysqlConn, Action<int, string, string?, int>? report, int baseProgress)
    {
        await SyncStePrefFileIfChangedAsync(localDbName, mysqlConn, null, _logger, force: true, report, baseProgress);
    }

    // ──────────────────────────────────────────────────────────────
    // MAPPING API SOCIÉTÉ
    // ──────────────────────────────────────────────────────────────

    private async Task<List<AddressPayload>> GetAndMapAddressesAsync(MySqlConnection mysqlConn, string clientCode, string? defaultAddressNum, string? billingAddressNum)
    {
        // Builds one payload per ClientAdr row whose code matches and whose TypeTiers is 'Cli'.
        // The list is empty when the client has no addresses.
        var addresses = new List<AddressPayload>();

        string addressSql = @"
                SELECT CA.*, P.InternalId AS PaysInternalId 
                FROM ClientAdr CA 
                LEFT JOIN Pays P ON CA.CodePays = P.Code 
                WHERE CA.Code = @code AND CA.TypeTiers = 'Cli'";

        // The reader stays open until the method returns, so the connection cannot serve another
        // command during the loop.
        using var addressCmd = new MySqlCommand(addressSql, mysqlConn);
        addressCmd.Parameters.AddWithValue("@code", clientCode);
        using var addressReader = await addressCmd.ExecuteReaderAsync();

        while (await addressReader.ReadAsync())
        {
            // A DBNull Num becomes an empty string through ToString, so a null default or billing
            // number never matches such a row.
            var addrNum = addressReader["Num"]?.ToString();

            string? countryIso = null;
            var paysInternalId = addressReader["PaysInternalId"]?.ToString();
            // The LEFT JOIN leaves PaysInternalId as DBNull when no country matches. That gives an
            // empty string here, so the country reference stays null.
            if (!string.IsNullOrEmpty(paysInternalId))
            {
                countryIso = paysInternalId;
            }

            var internalId = addressReader["InternalId"]?.ToString();
            if (internalId == "00000000-0000-0000-0000-000000000000") internalId = null;

            addresses.Add(new AddressPayload
            {
                Id = internalId,
                AddressLabel = addressReader["Libelle"]?.ToString(),
                FirstLineAddress = addressReader["Adr"]?.ToString(),
                SecondLineAddress = addressReader["SuiteAdr"]?.ToString(),
                ZipCode = addressReader["CP"]?.ToString(),
                City = addressReader["Ville"]?.ToString(),
                CountryCode = countryIso != null ? new ApiReferenceObject(countryIso) : null,
                Interlocutor = addressReader["Interloc"]?.ToString(),
                Phone = addressReader["Tel"]?.ToString(),
                Mobile = addressReader["Portable"]?.ToString(),
                Fax = addressReader["Fax"]?.ToString(),
                Email = addressReader["EMail"]?.ToString(),
                Information = addressReader["Com"]?.ToString(),
                IsDefault = (addrNum == defaultAddressNum),
                IsBilling = (addrNum == billingAddressNum)
            });
        }

        return addresses;
    }

    /// <summary>
    /// Codes outside the three listed, including null, map to null.
    /// </summary>
    private string? MapCivility(string? civiliteSql)
    {
        return civiliteSql switch
        {
            "M" => "Monsieur",
            "Mme" => "Madame",
            "Mlle" => "Mademoiselle",
            _ => null
        };
    }

    /// <summary>
    /// Values are lowered before comparison, so "True", "O" and "Y" count as true. Null, DBNull and
    /// any other text count as false.
    /// </summary>
    private bool ConvertToBoolean(object? value)
    {
        if (value == null || value == DBNull.Value) return false;
        var strVal = value.ToString().ToLower();
        return strVal == "true" || strVal == "1" || strVal == "-1" || strVal == "o" || strVal == "y";
    }

    private string? FormatDate(object? dateSql)
    {
        // Anything that is not a DateTime, DBNull included, yields null.
        if (dateSql is DateTime dt)
        {
            // MySQL DATETIME columns are tz-naive, so the connector stores server-local wall-clock values.
            // If a value is flagged as "Unspecified", treat it as local time before emitting UTC offset.
            var localDt = dt.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(dt, DateTimeKind.Local)
                : dt;
            // The "o" format on a Local or Utc DateTime includes the offset, or a trailing Z for
            // Utc, so the API receives an unambiguous instant.
            return localDt.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        }
        return null;
    }

    private string? MapIdentifierType(string? typeIdSql)
    {
        // Maps the numeric codes "1" to "8" to identifier-type keys. Any other code, including
        // null, yields null.
        return typeIdSql switch
        {
            "1" => "identifierType_SIRET",
            "2" => "identifierType_EuropStructOutFR",
            "3" => "identifierType_StructOutEU",
            "4" => "identifierType_RIDET",
            "5" => "identifierType_TahitiNumber",
            "6" => "identifierType_Other",
            "7" => "identifierType_Particular",
            "8" => "identifierType_DUNS",
            _ => null
        };
    }

    private string? MapCustomerType(string? typeClientSql)
    {
        // Unlisted letters and null map to null, so an unknown code is sent as an empty field.
        return typeClientSql switch
        {
            "C" => "customerType_Customer",
            "P" => "customerType_Prospect",
            "T" => "customerType_Contact",
            _ => null
        };
    }

    private string? MapCustomerStatus(string? statusClientSql)
    {
        // Same approach as the customer type mapping: only "P", "E" and "A" are recognised.
        return statusClientSql switch
        {
            "P" => "customerStatus_Particular",
            "E" => "customerStatus_Company",
            "A" => "customerStatus_Administration",
            _ => null
        };
    }

    /// <summary>
    /// Names that fail IsSafeIdentifier are dropped before BatigestName maps the rest. The catalog
    /// order is kept.
    /// </summary>
    private List<string> GetSyncOrder(string localDbName)
    {
        // Table order comes from the remote catalog, cached per local DB.
        return _catalog.For(localDbName).OrderedTableNames()
            .Where(IsSafeIdentifier)
            .Select(name => BatigestName(localDbName, name))
            .ToList();
    }

    // Per-table flag from the remote catalog: skip the IDENTITY auto-increment rewrite
    // on tables marked as such.
    private bool SkipAutoIncrementFor(string localDbName, string tableName)
    {
        // A blank database name, or a table missing from the catalog, gives false, so the
        // auto-increment rewrite stays on by default.
        if (string.IsNullOrWhiteSpace(localDbName)) return false;
        return _catalog.For(localDbName).Find(tableName)?.SkipAutoIncrement == true;
    }

    // ──────────────────────────────────────────────────────────────
    // GESTION DU SCHÉMA MYSQL
    // ──────────────────────────────────────────────────────────────

    // Cache statique pour les schémas Batigest (MSSQL)
    private static readonly ConcurrentDictionary<string, Dictionary<string, string>> _tableSchemaCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These caches are static, so every SyncService instance shares them. All keys compare without
    /// regard to case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HashSet<string>> _tableNullableCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, List<string>> _primaryKeyCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, List<string>> _identityColumnCache = new(StringComparer.OrdinalIgnoreCase);

    // Cache pour les dates de modification Batigest (MSSQL)
    private static readonly ConcurrentDictionary<string, DateTime> _mssqlTableModifyDates = new(StringComparer.OrdinalIgnoreCase);
    // Cache pour les dates de synchronisation du schéma (MySQL)
    private static readonly ConcurrentDictionary<string, DateTime> _syncedSchemaModifyDates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds, per database name, a flag recording that the primary-key cache has been filled.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> _preloadedPkDatabases = new(StringComparer.OrdinalIgnoreCase);

    // Cache des fichiers StePref.Dat : tracks last-write-time + size + empreinte contenu (SHA256) pour skip le re-parse + la reconstruction MySQL.
    // `SyncedToRemote` is set only after the MySQL rebuild succeeds, so a mid-run failure
    // does not poison the cache — next cycle will force a re-sync until the write lands.
    private sealed class StePrefCacheEntry
    {
        /// <summary>
        /// Together with Length, this is the cheap change check compared before hashing.
        /// </summary>
        public DateTime LastWriteTimeUtc { get; set; }
        public long Length { get; set; }
        public string Hash { get; set; } = string.Empty;
        /// <summary>
        /// Stays false until the MySQL rebuild completes. While false, both fast paths are
        /// disabled.
        /// </summary>
        public bool SyncedToRemote { get; set; }
    }
    private static readonly ConcurrentDictionary<string, StePrefCacheEntry> _stePrefFileCache = new(StringComparer.OrdinalIgnoreCase);

    // Écarts de schéma MSSQL déjà signalés, pour ne logguer qu'une fois par (localDbName, table[, reason]).
    private static readonly ConcurrentDictionary<string, string> _reportedGaps = new(StringComparer.OrdinalIgnoreCase);

    // Per-DB+table consecutive MSSQL-bootstrap failures, plus the last failure time used to enforce
    // the BootstrapRetryDelay back-off window.
    private static readonly ConcurrentDictionary<string, (int CatalogVersion, DateTime FailedAtUtc)> _bootstrapFailures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One hour between bootstrap retries for a database and table entry recorded in
    /// _bootstrapFailures.
    /// </summary>
    private static readonly TimeSpan BootstrapRetryDelay = TimeSpan.FromHours(1);

    private static readonly ConcurrentDictionary<string, HashSet<string>> _batigestTables = new(StringComparer.OrdinalIgnoreCase);

    private class ColumnInfo
    {
        public string Name { get; }
        public string Definition { get; }

        /// <summary>
        /// Reads one schema row. isMssql selects INFORMATION_SCHEMA-style columns plus IsIdentity;
        /// otherwise it reads the Field, Type, Null and Extra columns of a MySQL column listing.
        /// </summary>
        public ColumnInfo(IDataReader reader, bool isMssql, string? autoIncrementColumn = null)
        {
            if (isMssql)
            {
                Name = reader["COLUMN_NAME"].ToString()!;
                var dataType = reader["DATA_TYPE"].ToString()!.ToLower();
                // DBNull, as for non-character types, becomes null. A value of -1 is kept and
                // later selects LONGTEXT or LONGBLOB.
                int? maxLength = reader["CHARACTER_MAXIMUM_LENGTH"] != DBNull.Value
                    ? Convert.ToInt32(reader["CHARACTER_MAXIMUM_LENGTH"])
                    : null;
                var isNullable = reader["IS_NULLABLE"].ToString()!.Equals("YES", StringComparison.OrdinalIgnoreCase);
                var isIdentity = reader["IsIdentity"] != DBNull.Value && Convert.ToInt32(reader["IsIdentity"]) == 1;
                // Only the column named by autoIncrementColumn keeps its identity as
                // AUTO_INCREMENT. When that name is null, every identity column is created as a
                // plain typed column.
                var isAutoIncrementColumn = autoIncrementColumn != null && Name.Equals(autoIncrementColumn, StringComparison.OrdinalIgnoreCase);
                // The column's own type name, with precision and scale for decimals, is used as is
                // for types absent from the switch.
                var columnType = dataType is "decimal" or "numeric" ? $"DECIMAL({reader["NUMERIC_PRECISION"]}, {reader["NUMERIC_SCALE"]})" : dataType;
                Definition = ConvertMssqlTypeToMySql(Name, dataType, maxLength, isNullable, isIdentity, columnType, !isAutoIncrementColumn);
                return;
            }

            Name = reader["Field"].ToString()!;
            var type = reader["Type"].ToString();
            var nullable = reader["Null"].ToString()!.Equals("YES", StringComparison.OrdinalIgnoreCase);
            var autoIncrement = reader["Extra"].ToString()!.Contains("auto_increment");
            // A MySQL-sourced column reuses its reported type verbatim, adding NULL or NOT NULL
            // and AUTO_INCREMENT when Extra says so.
            Definition = $"`{Name}` {type}{(nullable ? " NULL" : " NOT NULL")}{(autoIncrement ? " AUTO_INCREMENT" : "")}";
        }

        private string ConvertMssqlTypeToMySql(string name, string type, int? len, bool nullable, bool identity, string originalType, bool skipAutoIncrement)
        {
            var definition = new StringBuilder($"`{name}` ");
            // An identity column that keeps auto-increment is forced to INT regardless of its
            // MSSQL type, so it can carry AUTO_INCREMENT.
            if (identity && !skipAutoIncrement)
            {
                definition.Append("INT");
            }
            else
            {
                // An nvarchar of length 100 gives VARCHAR(100), and one of length -1 gives
                // LONGTEXT. Unlisted types fall back to the uppercased originalType.
                definition.Append(type switch
                {
                    "varchar" or "char" or "nvarchar" or "nchar" => len != -1 ? $"VARCHAR({len})" : "LONGTEXT",
                    "text" or "ntext" => "LONGTEXT",
                    "bit" => "TINYINT(1)",
                    "int" => "INT",
                    "float" => "DOUBLE",
                    "datetime" => "DATETIME",
                    "varbinary" => len != -1 ? $"VARBINARY({len})" : "LONGBLOB",
                    "uniqueidentifier" => "CHAR(36)",
                    "money" => "DECIMAL(19, 4)",
                    _ => originalType.ToUpper()
                });
            }

            definition.Append(nullable ? " NULL" : " NOT NULL");
            if (identity && !skipAutoIncrement)
            {
                definition.Append(" AUTO_INCREMENT");
            }
            return definition.ToString();
        }
    }
}
