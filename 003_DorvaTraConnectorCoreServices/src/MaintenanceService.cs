using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using Microsoft.Data.SqlClient;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Models.Api;

namespace DorvaTra.Connector.Core.Services;

/// <summary>
/// Exécute les commandes de maintenance rapides (phase 1) que le cloud
/// DorvaTra peut expédier à un connecteur.
///
/// Contrat de <see cref="ExecuteAsync"/> : il ne lève quasiment jamais — un
/// échec est renvoyé sous forme de <see cref="MaintenanceOutcome"/> non
/// réussi, car le résultat est relayé à la plateforme et doit y être lisible.
/// </summary>
public class MaintenanceService
{
    /// <summary>
    /// Clés de configuration modifiables à distance. Toute autre clé reçue
    /// dans une commande <c>update_config</c> entraîne un refus explicite.
    /// </summary>
    public static readonly string[] ConfigurableKeys =
    {
        "log_level",
        "log_retention_days",
        "sync_interval_seconds",
        "schedule",
        "global_db_server",
        "global_db_port",
        "global_db_conn_type",
        "global_db_user",
        "global_db_password",
        "api_url",
        "companies",
    };

    /// <summary>Valeur sentinelle signifiant « secret inchangé » : elle n'écrase jamais le secret stocké.</summary>
    public const string SecretPlaceholder = "__FY_INCHANGE__";

    /// <summary>Taille maximale lue en fin de fichier de journal pour une requête <c>get_logs</c>.</summary>
    private const int LogTailBytes = 2 * 1024 * 1024;

    /// <summary>Masque appliqué à toute valeur de configuration ou de variable d'environnement jugée sensible.</summary>
    private const string Mask = "***masqué***";

    /// <summary>Motifs de valeurs sensibles éventuellement imprimées dans le journal. Traités en dernier recours : un connecteur ne doit pas journaliser de secret.</summary>
    private static readonly Regex[] SecretPatterns =
    {
        new(@"(?i)\b(password|pwd)\s*=\s*[^;,\s""]+", RegexOptions.Compiled),
        new(@"(?i)""(password|pwd|secret|sync_token|session_token|access_token|token|api_password)""\s*:\s*""[^""]*""", RegexOptions.Compiled),
        new(@"(?i)\b(sync_token|session_token|access_token|api_key)\s*=\s*[^&;,\s""]+", RegexOptions.Compiled),
        new(@"\b[a-fA-F0-9]{64,}\b", RegexOptions.Compiled),
    };

    private readonly ConfigService _configService;
    private readonly WindowsServiceManager _serviceManager;
    private readonly SystemInfoService _systemInfoService;
    private readonly ILogger<MaintenanceService> _logger;

    public MaintenanceService(
        ConfigService configService,
        WindowsServiceManager serviceManager,
        SystemInfoService systemInfoService,
        ILogger<MaintenanceService> logger)
    {
        _configService = configService;
        _serviceManager = serviceManager;
        _systemInfoService = systemInfoService;
        _logger = logger;
    }

    /// <summary>
    /// Point d'entrée unique des commandes de maintenance.
    /// </summary>
    public async Task<MaintenanceOutcome> ExecuteAsync(MaintenanceCommand command, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Commande de maintenance reçue : {action} (n°{id}, tentative {attempt}).",
            command.Action,
            command.Id,
            command.Attempt);

        try
        {
            return command.Action switch
            {
                "Ping" => await HandlePingAsync(),
                "GetLogs" => await HandleGetLogsAsync(command, cancellationToken),
                "UpdateConfig" => await HandleUpdateConfigAsync(command),
                "RestartService" => await HandleRestartAsync(command),
                "DetectSqlInstances" => await HandleDetectSqlInstancesAsync(),
                "DiscoverDatabases" => await HandleDiscoverDatabasesAsync(command),
                "TestSql" => await HandleTestSqlAsync(command),
                "TestApi" => await HandleTestApiAsync(command),
                "ForceSync" => await HandleForceSyncCommandAsync(command, cancellationToken),
                _ => UnknownAction(command),
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being turned into a failed outcome, so a host
            // shutting down stops the command rather than reporting a bogus failure to the
            // platform.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Échec de la commande {action} (n°{id}).", command.Action, command.Id);
            return MaintenanceOutcome.Failed(
                ex.GetType().Name + " : " + ex.Message,
                ("action", command.Action));
        }
    }

    // Une action inconnue doit échouer explicitement : c'est le mécanisme
    // par lequel la plateforme apprend qu'il faut mettre ce connecteur à jour avant de relancer.
    private MaintenanceOutcome UnknownAction(MaintenanceCommand command)
    {
        _logger.LogWarning(
            "Action de maintenance inconnue : {action}. Ce connecteur ne sait pas la traiter.",
            command.Action);
        return MaintenanceOutcome.Failed(
            $"Action « {command.Action} » inconnue de ce connecteur. Une mise à jour est probablement nécessaire.",
            ("action", command.Action),
            ("supported", new[] { "Ping", "GetLogs", "UpdateConfig", "RestartService", "DetectSqlInstances", "DiscoverDatabases", "TestSql", "TestApi", "ForceSync" }));
    }

    // ------------------------------------------------------------------
    // Actions
    // ------------------------------------------------------------------

    private async Task<MaintenanceOutcome> HandlePingAsync()
    {
        var status = await BuildStatusAsync();
        return MaintenanceOutcome.Ok(
            ("pong", true),
            ("status", status));
    }

    // Lecture uniquement de la fin du journal, avec une borne haute en
    // octets (LogTailBytes) : le dernier fichier peut peser des centaines de Mo en journal
    // debug et ne doit jamais être chargé en entier.
    private async Task<MaintenanceOutcome> HandleGetLogsAsync(MaintenanceCommand command, CancellationToken cancellationToken)
    {
        // The requested line count is clamped to 1..2000. Zero or a negative value gives 1 line,
        // and 10000 gives 2000.
        var requested = Math.Max(1, Math.Min(2000, command.GetInt("lines", 100)));
        // Any value other than "dev" selects the normal connector-*.log files.
        var wantDev = command.GetString("file", "connector") == "dev";
        var prefix = wantDev ? "dev-connector-" : "connector-";

        var directory = Path.Combine(AppContext.BaseDirectory, "logs");
        if (!Directory.Exists(directory))
        {
            return MaintenanceOutcome.Failed($"Aucun répertoire de journaux sur ce poste ({directory}).");
        }

        var files = new DirectoryInfo(directory)
            .GetFiles(prefix + "*.log")
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToList();
        if (files.Count == 0)
        {
            return MaintenanceOutcome.Failed(
                wantDev
                    ? "Aucun journal de développement : ce poste ne tourne pas en mode développeur."
                    : $"Aucun fichier de journal dans {directory}.");
        }

        // On part du fichier le plus récent et on remonte en arrière tant qu'il
        // faut.
        var lines = new List<string>();
        var readFiles = new List<string>();
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each call asks only for the lines still missing. With requested = 100 and 30 lines
            // found in the newest file, the next, older file is asked for 70.
            var tail = await ReadTailAsync(file.FullName, requested - lines.Count, cancellationToken);
            // An empty file, or one holding only a single cut line, adds nothing and is skipped so
            // it does not appear in the reported file list.
            if (tail.Count == 0)
            {
                continue;
            }
            // Older files are read after newer ones, so their lines are inserted at the front to
            // keep the result in chronological order. readFiles follows the same order.
            lines.InsertRange(0, tail);
            readFiles.Insert(0, file.Name);
            if (lines.Count >= requested)
            {
                break;
            }
        }

        // Masking happens after the lines are assembled and before anything leaves the machine.
        // The lines returned and the count reported are the masked ones.
        var scrubbed = lines.Select(Scrub).ToList();
        _logger.LogInformation(
            "Journal remonté : {count} ligne(s) depuis {files}.",
            scrubbed.Count,
            string.Join(", ", readFiles));
        return MaintenanceOutcome.Ok(
            ("lines", scrubbed),
            ("line_count", scrubbed.Count),
            ("requested", requested),
            ("files", readFiles),
            ("directory", directory),
            ("scrubbed", true));
    }

    /// <summary>
    /// Lit au plus <paramref name="maxLines"/> lignes en fin de fichier, sans
    /// jamais ouvrir le fichier en écriture — le journal reste ouvert par son écrivain.
    /// </summary>
    private static async Task<List<string>> ReadTailAsync(string path, int maxLines, CancellationToken cancellationToken)
    {
        if (maxLines <= 0)
        {
            return new List<string>();
        }

        // FileShare.ReadWrite | FileShare.Delete lets the logger keep appending and lets rotation
        // or retention delete the file while it is open here. Without them the open would fail on
        // the file currently being written.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, useAsync: true);
        var length = stream.Length;
        var start = Math.Max(0L, length - LogTailBytes);
        stream.Seek(start, SeekOrigin.Begin);

        // The buffer covers at most LogTailBytes, so a 300 MB file still allocates only 2 MB. A
        // 500 KB file is read whole from offset 0, with start = 0.
        var buffer = new byte[length - start];
        var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
        // Only the bytes actually read are decoded, so a file that shrinks between the Length
        // check and the read does not leave trailing zero bytes in the text. Starting mid-file can
        // split a multi-byte UTF-8 character, but that can only happen on the first line, which is
        // discarded below.
        var text = Encoding.UTF8.GetString(buffer, 0, read);

        // Si l'on a sauté un préfixe, la première ligne est presque certainement
        // tronquée : on l'écarte plutôt que de transmettre une fausse ligne.
        if (start > 0)
        {
            var cut = text.IndexOf('\n');
            // If the 2 MB window holds no newline at all, the whole text is one partial line and
            // is dropped, so a file made of a single huge line gives no lines rather than a
            // truncated one.
            text = cut < 0 ? string.Empty : text[(cut + 1)..];
        }

        var all = text.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0).ToList();
        // Keeps the last maxLines lines, for example 500 non-empty lines with maxLines = 100 gives
        // GetRange(400, 100). Empty lines are removed before counting, so blank lines never use up
        // the quota.
        return all.Count <= maxLines ? all : all.GetRange(all.Count - maxLines, maxLines);
    }

    /// <summary>Remplace chaque valeur sensible détectée par un masque avant transmission.</summary>
    private static string Scrub(string line)
    {
        foreach (var pattern in SecretPatterns)
        {
            // Patterns run in order on the already-replaced text. The last one masks any run of 64
            // or more hexadecimal characters, whatever key it sits under.
            line = pattern.Replace(line, Mask);
        }
        return line;
    }

    // Deux verrous :
    //  1. seules ConfigurableKeys peuvent être touchées, tout le reste est refusé en bloc avec
    //     la liste des champs non autorisés ;
    //  2. la valeur SecretPlaceholder signifie « secret inchangé » et
    //     n'écrase jamais le secret stocké.
    private async Task<MaintenanceOutcome> HandleUpdateConfigAsync(MaintenanceCommand command)
    {
        var proposed = command.GetObject("settings");
        if (proposed is null)
        {
            return MaintenanceOutcome.Failed("Charge utile invalide : « settings » est absent ou n'est pas un objet.");
        }

        // Key names are compared with exact case, as Apply reads them, so "Log_Level" is refused
        // here rather than accepted and never applied.
        var unknown = proposed.Value
            .EnumerateObject()
            .Select(property => property.Name)
            .Where(name => !ConfigurableKeys.Contains(name, StringComparer.Ordinal))
            .ToList();
        // The whole request is refused if a single key is not allowed, and nothing is written.
        // This keeps a partly applied change from being reported as a success.
        if (unknown.Count > 0)
        {
            return MaintenanceOutcome.Failed(
                "Champs non modifiables à distance : " + string.Join(", ", unknown) + ".",
                ("refused", unknown),
                ("allowed", ConfigurableKeys));
        }

        // Apply runs inside MutateAsync, and what it returns is what gets reported. Fields that
        // already held the proposed value are left out of the report.
        var applied = await _configService.MutateAsync(settings => Apply(settings, proposed.Value));

        _logger.LogWarning(
            "Configuration modifiée à distance (commande n°{id}) : {changes}.",
            command.Id,
            applied.Count > 0 ? string.Join(", ", applied.Keys) : "aucun changement effectif");
        return MaintenanceOutcome.Ok(
            ("applied", applied),
            ("applied_count", applied.Count),
            ("restart_required", false));
    }

    /// <summary>
    /// Applique les champs reçus sur <paramref name="settings"/> et renvoie ce
    /// qui a réellement changé — un champ annoncé mais identique à la valeur
    /// stockée ne figure pas dans le résultat, pour que le compte rendu reflète
    /// ce qui a eu un effet. Chaque valeur est validée avant écriture : une
    /// entrée invalide est simplement ignorée, elle ne corrompt pas le reste.
    /// </summary>
    private static Dictionary<string, object?> Apply(AppSettings settings, JsonElement proposed)
    {
        var applied = new Dictionary<string, object?>();

        if (proposed.TryGetProperty("log_level", out var logLevel) && logLevel.TryGetInt32(out var level))
        {
            // Out-of-range log levels are clamped to 0..5, not rejected. For example 9 is stored
            // as 5 and -1 is stored as 0.
            level = Math.Clamp(level, 0, 5);
            if (settings.LogLevel != level)
            {
                settings.LogLevel = level;
                applied["log_level"] = level;
            }
        }

        if (proposed.TryGetProperty("log_retention_days", out var retention) && retention.TryGetInt32(out var days))
        {
            // Retention is clamped to 1..90 days, so 0 becomes 1 and 365 becomes 90.
            days = Math.Clamp(days, 1, 90);
            if (settings.LogRetentionDays != days)
            {
                settings.LogRetentionDays = days;
                applied["log_retention_days"] = days;
            }
        }

        if (proposed.TryGetProperty("sync_interval_seconds", out var interval) && interval.TryGetInt32(out var seconds)
            && seconds is 10 or 60 or 300 or 600)
        {
            if (settings.SyncIntervalSeconds != seconds)
            {
                settings.SyncIntervalSeconds = seconds;
                applied["sync_interval_seconds"] = seconds;
            }
        }

        if (proposed.TryGetProperty("schedule", out var schedule) && schedule.ValueKind == JsonValueKind.Array)
        {
            var grid = ReadSchedule(schedule);
            if (grid is not null)
            {
                settings.Schedule = grid;
                // A valid grid is always reported as replaced, even when it is the same as the
                // stored one, because no comparison is made.
                applied["schedule"] = "grille 7×24 remplacée";
            }
        }

        if (proposed.TryGetProperty("global_db_server", out var server) && server.ValueKind == JsonValueKind.String)
        {
            var value = server.GetString()?.Trim() ?? string.Empty;
            // A blank or whitespace-only server is ignored, so the server cannot be cleared
            // remotely. A blank user or API URL, by contrast, is stored as empty.
            if (!string.IsNullOrEmpty(value) && settings.GlobalDbServer != value)
            {
                settings.GlobalDbServer = value;
                applied["global_db_server"] = value;
            }
        }
        if (proposed.TryGetProperty("global_db_port", out var port))
        {
            // Envoyé tantôt en nombre, tantôt en chaîne.
            var value = port.ValueKind == JsonValueKind.Number ? port.GetInt32().ToString() : port.GetString()?.Trim();
            if (!string.IsNullOrEmpty(value) && settings.GlobalDbPort != value)
            {
                settings.GlobalDbPort = value;
                applied["global_db_port"] = value;
            }
        }
        if (proposed.TryGetProperty("global_db_conn_type", out var connType))
        {
            var value = connType.ValueKind == JsonValueKind.Number ? connType.GetInt32().ToString() : connType.GetString()?.Trim();
            // 0 = authentification SQL Server, 1 = Windows : aucune autre valeur n'a de sens ici.
            if (value is "0" or "1")
            {
                if (settings.GlobalDbConnectionType != value)
                {
                    settings.GlobalDbConnectionType = value;
                    applied["global_db_conn_type"] = value;
                }
            }
        }
        if (proposed.TryGetProperty("global_db_user", out var user) && user.ValueKind == JsonValueKind.String)
        {
            var value = user.GetString()?.Trim() ?? string.Empty;
            if (settings.GlobalDbUser != value)
            {
                settings.GlobalDbUser = value;
                applied["global_db_user"] = value;
            }
        }
        if (proposed.TryGetProperty("global_db_password", out var password) && password.ValueKind == JsonValueKind.String)
        {
            var value = password.GetString() ?? string.Empty;
            // The placeholder keeps the stored password. An empty string is a real value and
            // clears it.
            if (value != SecretPlaceholder && settings.GlobalDbPassword != value)
            {
                settings.GlobalDbPassword = value;
                // Only a marker is reported, never the new password, because the applied map is
                // logged and sent to the platform.
                applied["global_db_password"] = "***modifié***";
            }
        }
        if (proposed.TryGetProperty("api_url", out var apiUrl) && apiUrl.ValueKind == JsonValueKind.String)
        {
            var value = apiUrl.GetString()?.Trim() ?? string.Empty;
            if (settings.ApiUrl != value)
            {
                settings.ApiUrl = value;
                applied["api_url"] = value;
            }
        }

        if (proposed.TryGetProperty("companies", out var companies) && companies.ValueKind == JsonValueKind.Object)
        {
            var touched = new List<string>();
            // Chaque société est retrouvée par son nom, jamais par index.
            foreach (var entry in companies.EnumerateObject())
            {
                // The existing company is looked up by the JSON key, compared without case against
                // DatabaseName.
                var company = settings.Companies.FirstOrDefault(c => string.Equals(c.DatabaseName, entry.Name, StringComparison.OrdinalIgnoreCase));

                if (entry.Value.ValueKind == JsonValueKind.Object
                    && entry.Value.TryGetProperty("_deleted", out var deleted) && TryReadBool(deleted, out var gone) && gone)
                {
                    if (company is not null)
                    {
                        settings.Companies.Remove(company);
                        touched.Add(entry.Name + " [supprimée]");
                    }
                    continue;
                }

                // Non-object entries, such as a null or a string, are skipped without creating a
                // company.
                if (entry.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                if (company is null)
                {
                    var dbName = entry.Name;
                    // Un onglet créé à distance porte son nom de base dans "database_name".
                    if (entry.Value.TryGetProperty("database_name", out var alias)
                        && alias.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(alias.GetString()))
                    {
                        // When database_name is given, the new company uses that name instead of
                        // the key. A later request with the same key will then not find it and
                        // will create it again, unless the key equals that name.
                        dbName = alias.GetString()!.Trim();
                    }
                    company = new CompanyConfig { DatabaseName = dbName };
                    settings.Companies.Add(company);
                    touched.Add(company.DatabaseName + " [créée]");
                }

                if (entry.Value.TryGetProperty("is_sync_enabled", out var syncEnabled) && TryReadBool(syncEnabled, out var syncFlag) && company.IsSyncEnabled != syncFlag)
                {
                    company.IsSyncEnabled = syncFlag;
                    touched.Add($"{entry.Name}.is_sync_enabled={syncFlag}");
                }
                if (entry.Value.TryGetProperty("is_api_enabled", out var apiEnabled) && TryReadBool(apiEnabled, out var apiFlag) && company.IsApiEnabled != apiFlag)
                {
                    company.IsApiEnabled = apiFlag;
                    touched.Add($"{entry.Name}.is_api_enabled={apiFlag}");
                }
                if (entry.Value.TryGetProperty("sync_element_images", out var images) && TryReadBool(images, out var imagesFlag) && company.SyncElementImages != imagesFlag)
                {
                    company.SyncElementImages = imagesFlag;
                    touched.Add($"{entry.Name}.sync_element_images={imagesFlag}");
                }
                if (entry.Value.TryGetProperty("api_user", out var apiUserElement) && apiUserElement.ValueKind == JsonValueKind.String)
                {
                    var value = apiUserElement.GetString()?.Trim() ?? string.Empty;
                    if (company.ApiUser != value)
                    {
                        company.ApiUser = value;
                        touched.Add($"{entry.Name}.api_user={value}");
                    }
                }
                if (entry.Value.TryGetProperty("api_password", out var apiPasswordElement) && apiPasswordElement.ValueKind == JsonValueKind.String)
                {
                    var value = apiPasswordElement.GetString() ?? string.Empty;
                    // The placeholder leaves the stored API password untouched, while an empty
                    // string clears it. The report only records that it changed.
                    if (value != SecretPlaceholder && company.ApiPassword != value)
                    {
                        company.ApiPassword = value;
                        touched.Add($"{entry.Name}.api_password=***modifié***");
                    }
                }
                // Only a JSON integer is accepted here. The value "12" as a string is ignored.
                if (entry.Value.TryGetProperty("selected_remote_database_id", out var remoteId) && remoteId.TryGetInt32(out var id) && company.SelectedRemoteDatabaseId != id)
                {
                    company.SelectedRemoteDatabaseId = id;
                    touched.Add($"{company.DatabaseName}.selected_remote_database_id={id}");
                }
                if (entry.Value.TryGetProperty("remote_database_name", out var remoteName) && remoteName.ValueKind == JsonValueKind.String)
                {
                    var value = remoteName.GetString()?.Trim() ?? string.Empty;
                    if (company.RemoteDatabaseName != value)
                    {
                        company.RemoteDatabaseName = value;
                        touched.Add($"{company.DatabaseName}.remote_database_name={value}");
                    }
                }
                if (entry.Value.TryGetProperty("sync_token", out var syncToken) && syncToken.ValueKind == JsonValueKind.String)
                {
                    var value = syncToken.GetString()?.Trim() ?? string.Empty;
                    // An empty sync token is ignored, so a company's token cannot be cleared
                    // through this path.
                    if (!string.IsNullOrEmpty(value) && company.SyncToken != value)
                    {
                        company.SyncToken = value;
                        touched.Add($"{company.DatabaseName}.sync_token=***mis à jour***");
                    }
                }
            }
            if (touched.Count > 0)
            {
                applied["companies"] = touched;
            }
        }

        return applied;
    }

    /// <summary>
    /// Lit une grille planning 7 jours × 24 heures : 7 tableaux de 24 booléens.
    /// Renvoie <c>null</c> au moindre défaut de forme plutôt que d'écraser la
    /// grille locale avec une valeur incohérente.
    /// </summary>
    private static List<List<bool>>? ReadSchedule(JsonElement schedule)
    {
        var days = schedule.EnumerateArray().ToList();
        // Exactly 7 days of 24 hours each are required. Any other shape returns null and the
        // stored grid is left unchanged.
        if (days.Count != 7)
        {
            return null;
        }

        var grid = new List<List<bool>>(7);
        foreach (var day in days)
        {
            if (day.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            var hours = day.EnumerateArray().ToList();
            if (hours.Count != 24)
            {
                return null;
            }
            // Inside a well-formed grid, any hour that is not a boolean or a number becomes false
            // instead of rejecting the grid.
            grid.Add(hours.Select(hour => TryReadBool(hour, out var open) && open).ToList());
        }
        return grid;
    }

    private static bool TryReadBool(JsonElement element, out bool value)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.True:
                value = true;
                return true;
            case JsonValueKind.False:
                value = false;
                return true;
            case JsonValueKind.Number:
                // Numbers count as booleans, with 0 being false and any other integer true. A
                // non-integer number such as 1.5 reads as false but still counts as a value that
                // was read.
                value = element.TryGetInt32(out var number) && number != 0;
                return true;
            default:
                value = false;
                return false;
        }
    }

    private async Task<MaintenanceOutcome> HandleRestartAsync(MaintenanceCommand command)
    {
        // The delay is clamped to 0..300 seconds, and defaults to 5.
        var delay = Math.Clamp(command.GetInt("delay_seconds", 5), 0, 300);
        var reason = command.GetString("reason", "Demande de maintenance à distance.");

        var serviceStatus = await _serviceManager.GetStatusAsync();
        // Any status other than NotFound, including stopped, still schedules the restart.
        if (serviceStatus == WindowsServiceManager.ServiceStatus.NotFound)
        {
            return MaintenanceOutcome.Failed(
                $"Le service Windows « {WindowsServiceManager.ServiceName} » est introuvable : ce processus ne tourne pas comme service.",
                ("service_status", serviceStatus.ToString()));
        }

        _logger.LogWarning(
            "Redémarrage demandé à distance (commande n°{id}) dans {delay}s. Motif : {reason}",
            command.Id,
            delay,
            reason);
        return MaintenanceOutcome.Ok(
                ("restart_scheduled", true),
                ("delay_seconds", delay),
                ("reason", reason),
                ("service_status", serviceStatus.ToString()))
            .WithRestart(delay);
    }

    /// <summary>
    /// Lance le redémarrage du service après un court délai à un processus
    /// détaché : un service ne peut pas redémarrer le service dont il tourne,
    /// et il a besoin d'un délai pour faire remonter l'acquittement de la
    /// commande vers la plateforme avant de mourir.
    /// </summary>
    public bool TriggerRestart(int delaySeconds)
    {
        // The wait is at least 1 second even when the delay is 0, so the detached process always
        // pauses before stopping the service. Steps are joined with "&", so net start runs even if
        // net stop fails.
        var script = $"timeout /t {Math.Max(1, delaySeconds)} /nobreak > nul & " +
                     $"net stop {WindowsServiceManager.ServiceName} & " +
                     $"net start {WindowsServiceManager.ServiceName}";
        try
        {
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{script}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (process is null)
            {
                _logger.LogError("Le relais de redémarrage n'a pas pu être lancé.");
                // Returns false instead of throwing, so the caller can report that no restart will
                // happen.
                return false;
            }
            _logger.LogWarning(
                "Relais de redémarrage lancé (PID {pid}). Le service s'arrêtera dans {delay}s.",
                process.Id,
                delaySeconds);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Impossible de lancer le relais de redémarrage du service.");
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Auto-découverte & Test de connexion (phase 1)
    // ------------------------------------------------------------------

    /// <summary>
    /// Détecte les instances SQL Server installées sur cette machine via la
    /// valeur <c>InstalledInstances</c> du registre Windows
    /// (HKLM\SOFTWARE\Microsoft\Microsoft SQL Server et son miroir WOW6432Node).
    /// </summary>
    public static async Task<List<string>> DetectLocalSqlInstancesAsync()
    {
        return await Task.Run(() =>
        {
            var instances = new List<string>();
            string machineName = Environment.MachineName;

            string[] registryPaths =
            {
                @"SOFTWARE\Microsoft\Microsoft SQL Server",
                @"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server"
            };

            foreach (var path in registryPaths)
            {
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(path);
                    if (key == null) continue;

                    if (key.GetValue("InstalledInstances") is string[] installed)
                    {
                        foreach (var inst in installed)
                        {
                            // The default instance MSSQLSERVER is addressed by the machine name
                            // alone, while a named instance becomes MACHINE\NAME. Duplicates
                            // between the 64-bit and WOW6432Node views are merged without regard
                            // to case.
                            string instanceName = inst.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                                ? machineName
                                : machineName + @"\" + inst;

                            if (!instances.Contains(instanceName, StringComparer.OrdinalIgnoreCase))
                            {
                                instances.Add(instanceName);
                            }
                        }
                    }
                }
                catch
                {
                    // On ignore les erreurs de lecture du registre (permissions ou absence).
                }
            }

            // When nothing is found in the registry, two guessed names are returned so the list is
            // never empty. These are candidates and have not been verified to exist.
            if (instances.Count == 0)
            {
                instances.Add(machineName + @"\SAGEBAT");
                instances.Add(machineName);
            }

            return instances;
        });
    }

    /// <summary>Détecte les instances SQL installées localement.</summary>
    private async Task<MaintenanceOutcome> HandleDetectSqlInstancesAsync()
    {
        var instances = await DetectLocalSqlInstancesAsync();
        _logger.LogInformation("Détection SQL Server exécutée : {count} instance(s) trouvée(s).", instances.Count);
        return MaintenanceOutcome.Ok(
            ("instances", instances),
            ("count", instances.Count),
            ("machine_name", Environment.MachineName));
    }

    /// <summary>
    /// Extrait le nom réel d'une base Sage depuis une ligne de ste.dat.
    /// Reconnaît deux formats :
    ///   - « DatabaseName: BASE1 »
    ///   - « Fichier1=BASE1 »
    /// </summary>
    private static string? ExtractDatabaseName(string line)
    {
        var trimmed = line.Trim();

        // The DatabaseName form takes everything after the first colon. A line with a missing or
        // empty value yields nothing.
        if (trimmed.StartsWith("DatabaseName", StringComparison.OrdinalIgnoreCase))
        {
            int colonIdx = trimmed.IndexOf(':');
            if (colonIdx >= 0)
            {
                var val = trimmed[(colonIdx + 1)..].Trim();
                if (val.Length > 0) return val;
            }
            return null;
        }

        // Any line containing "Fichier" anywhere is split on "=", and the second piece is used.
        // For "Fichier1=BASE1=x" this gives "BASE1".
        if (trimmed.Contains("Fichier", StringComparison.OrdinalIgnoreCase))
        {
            var parts = trimmed.Split('=');
            if (parts.Length > 1)
            {
                var val = parts[1].Trim();
                if (val.Length > 0) return val;
            }
        }

        return null;
    }

    /// <summary>
    /// Découvre les bases Sage : lit CheminExe sous HKLM\SOFTWARE\Sage\BTGCNCT
    /// (vue 32 bits), en déduit le dossier d'installation, puis examine chaque
    /// sous-dossier contenant ste.dat et en extrait les noms réels.
    /// </summary>
    // Lecture seule du registre et des fichiers ste.dat déjà présents dans le dossier
    // d'installation.
    public static async Task<List<string>> DiscoverSageDatabasesAsync()
    {
        return await Task.Run(() =>
        {
            var databases = new List<string>();

            try
            {
                string? sageDir = null;

                // Lecture registre (vue 32 bits).
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var sageKey = baseKey.OpenSubKey(@"SOFTWARE\Sage\BTGCNCT"))
                {
                    if (sageKey != null)
                    {
                        var sageExe = sageKey.GetValue("CheminExe") as string;
                        if (!string.IsNullOrEmpty(sageExe))
                        {
                            // CheminExe may hold either an executable path or a folder. Anything
                            // that exists as neither leaves sageDir null, and no database is
                            // found.
                            sageDir = File.Exists(sageExe) ? Path.GetDirectoryName(sageExe) : (Directory.Exists(sageExe) ? sageExe : null);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(sageDir) && Directory.Exists(sageDir))
                {
                    foreach (var subDir in Directory.GetDirectories(sageDir))
                    {
                        var stePath = Path.Combine(subDir, "ste.dat");
                        if (!File.Exists(stePath)) continue;

                        try
                        {
                            var lines = File.ReadAllLines(stePath);
                            foreach (var line in lines)
                            {
                                var dbName = ExtractDatabaseName(line);
                                if (dbName != null && !databases.Contains(dbName, StringComparer.OrdinalIgnoreCase))
                                {
                                    databases.Add(dbName);
                                }
                            }
                        }
                        catch
                        {
                            // On ignore les erreurs de lecture de ste.dat pour ce sous-dossier.
                        }
                    }
                }
            }
            catch
            {
                // On ignore les erreurs d'accès au registre.
            }

            return databases;
        });
    }

    /// <summary>
    /// Interroge directement SQL Server <c>sys.databases</c> : une société peut
    /// être stockée directement en SQL Server, pas seulement via des fichiers
    /// ste.dat. Tout échec est silencieux : la découverte par ste.dat reste
    /// valable à elle seule.
    /// </summary>
    // Requête en lecture seule « SELECT name FROM sys.databases », aucune écriture.
    public async Task<List<string>> QuerySqlServerDatabasesAsync(string server, string port, string connType, string user, string password)
    {
        var databases = new List<string>();
        try
        {
            // A blank server returns an empty list without trying to connect.
            if (string.IsNullOrWhiteSpace(server)) return databases;

            var builder = new SqlConnectionStringBuilder
            {
                DataSource = string.IsNullOrWhiteSpace(port) ? server : $"{server},{port}",
                IntegratedSecurity = connType == "1",
                TrustServerCertificate = true,
                ConnectTimeout = 8,
            };
            if (connType != "1")
            {
                builder.UserID = user ?? string.Empty;
                builder.Password = password ?? string.Empty;
            }

            await using var conn = new SqlConnection(builder.ConnectionString);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // System databases are left out. Names are deduplicated without regard to case.
            cmd.CommandText = @"SELECT name FROM sys.databases WHERE name NOT IN ('master','tempdb','model','msdb') ORDER BY name";
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = reader.GetString(0);
                if (!string.IsNullOrWhiteSpace(name) && !databases.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    databases.Add(name);
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are logged only at debug level and give an empty list, so discovery from
            // ste.dat files still succeeds on its own.
            _logger.LogDebug(ex, "Interrogation directe SQL Server non aboutie (serveur {server}).", server);
        }
        return databases;
    }

    /// <summary>
    /// Découvre les noms de bases : réutilise le paramétrage global SQL Server
    /// de la machine, puis fusionne les résultats de
    /// <see cref="DiscoverSageDatabasesAsync"/> (fichiers ste.dat) et
    /// <see cref="QuerySqlServerDatabasesAsync"/> (interrogation directe SQL
    /// Server). Tous les chemins sont en lecture seule.
    /// </summary>
    // Paramètres transmis par la plateforme ou, à défaut, paramétrage global déjà
    // saisi dans le connecteur.
    private async Task<MaintenanceOutcome> HandleDiscoverDatabasesAsync(MaintenanceCommand command)
    {
        var settings = await _configService.LoadConfigAsync();
        var server = command.GetString("server", settings.GlobalDbServer);
        var port = command.GetString("port", settings.GlobalDbPort);
        var connType = command.GetString("conn_type", settings.GlobalDbConnectionType);
        var user = command.GetString("user", settings.GlobalDbUser);
        var password = command.GetString("password", string.Empty);
        // A placeholder or empty password is replaced by the stored one only when the server and
        // port match the stored settings, trimmed and compared without case. This keeps the stored
        // password from being sent to a different host. Otherwise an empty password is used.
        if (password == SecretPlaceholder || string.IsNullOrEmpty(password))
        {
            password = IsStoredSqlTarget(settings, server, port) ? settings.GlobalDbPassword : string.Empty;
        }

        var sageDatabases = await DiscoverSageDatabasesAsync();
        var sqlDatabases = await QuerySqlServerDatabasesAsync(server, port, connType, user, password);

        var merged = new List<string>(sageDatabases);
        foreach (var db in sqlDatabases)
        {
            if (!merged.Contains(db, StringComparer.OrdinalIgnoreCase)) merged.Add(db);
        }
        // The merged list is sorted without regard to case. Names from ste.dat take precedence
        // when the same name differs only by case.
        merged.Sort(StringComparer.OrdinalIgnoreCase);

        _logger.LogInformation("Découverte de bases : {total} base(s) ({sage} Sage, {sql} SQL Server).", merged.Count, sageDatabases.Count, sqlDatabases.Count);
        return MaintenanceOutcome.Ok(
            ("databases", merged),
            ("count", merged.Count),
            ("sage_databases", sageDatabases),
            ("sql_databases", sqlDatabases));
    }

    /// <summary>
    /// Teste une connexion via la plateforme sans changer la config globale actuelle (test ou premier usage)
    /// </summary>
    // Exécute « SELECT @@VERSION » avec les identifiants transmis (ou ceux du
    // paramétrage global en repli lorsque le serveur visé est celui du paramétrage),
    // en lecture seule, pour confirmer l'accès au moteur.
    private async Task<MaintenanceOutcome> HandleTestSqlAsync(MaintenanceCommand command)
    {
        var settings = await _configService.LoadConfigAsync();
        var server = command.GetString("server", settings.GlobalDbServer);
        var port = command.GetString("port", settings.GlobalDbPort);
        var connType = command.GetString("conn_type", settings.GlobalDbConnectionType);
        var user = command.GetString("user", settings.GlobalDbUser);
        var password = command.GetString("password", string.Empty);
        // Same rule as discovery: the stored password is reused only when the target is the stored
        // server and port.
        if (password == SecretPlaceholder || string.IsNullOrEmpty(password))
        {
            password = IsStoredSqlTarget(settings, server, port) ? settings.GlobalDbPassword : string.Empty;
        }

        // This check follows the password fallback, so an empty server fails here without
        // attempting any connection.
        if (string.IsNullOrWhiteSpace(server))
        {
            return MaintenanceOutcome.Failed("Serveur SQL Server non renseigné.");
        }

        try
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = string.IsNullOrWhiteSpace(port) ? server : $"{server},{port}",
                IntegratedSecurity = connType == "1",
                TrustServerCertificate = true,
                ConnectTimeout = 12,
            };
            if (connType != "1")
            {
                builder.UserID = user ?? string.Empty;
                builder.Password = password ?? string.Empty;
            }

            await using var conn = new SqlConnection(builder.ConnectionString);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT @@VERSION";
            var version = (string?)await cmd.ExecuteScalarAsync() ?? "SQL Server";
            // @@VERSION spans several lines, and only the first is kept for the message. A null
            // result is reported as "SQL Server".
            var firstLine = version.Split('\n', StringSplitOptions.None)[0].Trim();

            _logger.LogInformation("Test SQL Server réussi sur {server} : {ver}", server, firstLine);
            return MaintenanceOutcome.Ok(
                ("connected", true),
                ("server", server),
                ("version", firstLine),
                ("message", "Connexion réussie à SQL Server (" + firstLine + ")."));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Test de connexion SQL Server échoué sur {server}", server);
            // The driver's error message is returned to the platform as is, so it can show why the
            // login failed.
            return MaintenanceOutcome.Failed(
                "Échec de la connexion SQL Server : " + ex.Message,
                ("connected", false),
                ("server", server),
                ("error", ex.Message));
        }
    }

    /// <summary>
    /// Ouvre réellement une session sur l'API locale (/connect/token)
    /// pour vérifier que les identifiants fonctionnent, sans sauvegarder les
    /// valeurs ni toucher aux jetons actuels.
    /// </summary>
    // Authentifie avec les identifiants fournis par la plateforme (repli sur le mot
    // de passe déjà stocké côté connecteur si placeholder ou vide, uniquement vers
    // l'URL d'API du paramétrage) et interprète les
    // codes de l'API locale : succès, 401 identifiants refusés, autre code = erreur API.
    private async Task<MaintenanceOutcome> HandleTestApiAsync(MaintenanceCommand command)
    {
        var settings = await _configService.LoadConfigAsync();
        var apiUrl = command.GetString("api_url", settings.ApiUrl).TrimEnd('/');
        var apiUser = command.GetString("api_user", "");
        var apiPassword = command.GetString("api_password", "");
        var dbName = command.GetString("database_name", "");

        if (string.IsNullOrWhiteSpace(apiUrl))
        {
            return MaintenanceOutcome.Failed("URL de l'API Batigest Connect non renseignée.");
        }

        // The stored API password is reused only for the named company, only when it has one, and
        // only when the target URL equals the stored API URL once trimmed of a trailing "/" and
        // compared without case.
        if (apiPassword == SecretPlaceholder || string.IsNullOrEmpty(apiPassword))
        {
            var storedApiUrl = (settings.ApiUrl ?? string.Empty).Trim().TrimEnd('/');
            var company = settings.Companies.FirstOrDefault(c => string.Equals(c.DatabaseName, dbName, StringComparison.OrdinalIgnoreCase));
            if (company != null && !string.IsNullOrEmpty(company.ApiPassword)
                && string.Equals(apiUrl.Trim(), storedApiUrl, StringComparison.OrdinalIgnoreCase))
            {
                apiPassword = company.ApiPassword;
            }
        }

        if (string.IsNullOrWhiteSpace(apiUser))
        {
            return MaintenanceOutcome.Failed("Utilisateur API non renseigné.");
        }
        if (string.IsNullOrWhiteSpace(dbName))
        {
            return MaintenanceOutcome.Failed("Nom de la base locale non renseigné.");
        }

        try
        {
            // A new client is created for each test with a 12-second timeout. When the test
            // exceeds it, the timeout exception is reported below as an unreachable server.
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(12);

            var url = $"{apiUrl}/connect/token";
            var request = new
            {
                username = apiUser,
                password = apiPassword,
                database_name = dbName,
                scope = "offline_access"
            };

            // The token request is sent as JSON. Whatever token comes back is not read or stored,
            // so the current session is left as it is.
            var response = await client.PostAsJsonAsync(url, request);
            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Test API Batigest Connect réussi sur {url} pour {db}", apiUrl, dbName);
                return MaintenanceOutcome.Ok(
                    ("status_code", (int)response.StatusCode),
                    ("message", "Connexion API validée (Code 200 OK)."),
                    ("database", dbName));
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return MaintenanceOutcome.Failed(
                    "Échec de l'authentification API (Code 401 Unauthorized) : vérifiez l'utilisateur et le mot de passe API.",
                    ("status_code", 401),
                    ("database", dbName));
            }
            else
            {
                // For status codes other than 2xx and 401, the raw response body is passed back to
                // the platform to help with diagnosis.
                var respText = await response.Content.ReadAsStringAsync();
                return MaintenanceOutcome.Failed(
                    $"Erreur API (Code {(int)response.StatusCode}) : {respText}",
                    ("status_code", (int)response.StatusCode),
                    ("database", dbName),
                    ("response", respText));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Test de connexion API échoué sur {url}", apiUrl);
            return MaintenanceOutcome.Failed(
                "Impossible de joindre le serveur API (" + apiUrl + ") : " + ex.Message,
                ("error", ex.Message),
                ("api_url", apiUrl));
        }
    }

    private static bool IsStoredSqlTarget(AppSettings settings, string? server, string? port)
    {
        // The match is on both server and port. An empty port matches only when the stored port is
        // also empty.
        return string.Equals((server ?? string.Empty).Trim(), (settings.GlobalDbServer ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals((port ?? string.Empty).Trim(), (settings.GlobalDbPort ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------
    // Force Sync & Commandes de Maintenance (phase 2)
    // ------------------------------------------------------------------

    /// <summary>
    /// Récepteur de la commande ForceSync : retrouve la société visée (par son
    /// nom, sinon la première société synchronisée) et vérifie qu'elle est
    /// associée à une base cloud avant d'acquitter la demande.
    /// </summary>
    private async Task<MaintenanceOutcome> HandleForceSyncCommandAsync(MaintenanceCommand command, CancellationToken cancellationToken)
    {
        var dbName = command.GetString("database_name", "");
        _logger.LogInformation("Demande de synchronisation forcée reçue pour '{db}' (commande n°{id}).", dbName, command.Id);

        var settings = await _configService.LoadConfigAsync();
        // If the name is not found, or is empty, the first company with sync enabled is used
        // instead, and the outcome names the company actually chosen.
        var company = settings.Companies.FirstOrDefault(c => string.Equals(c.DatabaseName, dbName, StringComparison.OrdinalIgnoreCase))
            ?? settings.Companies.FirstOrDefault(c => c.IsSyncEnabled);
        if (company is null)
        {
            return MaintenanceOutcome.Failed($"Aucune société correspondante trouvée pour '{dbName}'.");
        }
        // A company without a sync token is not linked to a cloud database, so the request is
        // refused instead of being acknowledged.
        if (string.IsNullOrEmpty(company.SyncToken))
        {
            return MaintenanceOutcome.Failed($"La société '{company.DatabaseName}' n'a pas de jeton de synchronisation (non associée à une base cloud).");
        }

        // This only acknowledges the request after validation, and no sync is started in this
        // method.
        return MaintenanceOutcome.Ok(
            ("scheduled", true),
            ("database_name", company.DatabaseName),
            ("message", $"Synchronisation forcée demandée pour '{company.DatabaseName}'."));
    }

    // ------------------------------------------------------------------
    // Etat remonte a la plateforme
    // ------------------------------------------------------------------

    /// <summary>
    /// Etat condense renvoye par l'action <c>ping</c>.
    /// </summary>
    public async Task<Dictionary<string, object?>> BuildStatusAsync()
    {
        var status = new Dictionary<string, object?>();

        // Each section is filled in its own try block, so one failure adds an *_error key and the
        // rest of the status is still returned.
        try
        {
            var settings = await _configService.LoadConfigAsync();
            status["companies_total"] = settings.Companies.Count;
            status["companies_active"] = settings.Companies.Count(c => c.IsSyncEnabled);
            status["companies_mapped"] = settings.Companies.Count(c => c.IsMapped);
            status["sync_interval_seconds"] = settings.SyncIntervalSeconds;
            status["log_level"] = settings.LogLevel;
            status["session_open"] = !string.IsNullOrEmpty(settings.SessionToken);
        }
        catch (Exception ex)
        {
            status["config_error"] = ex.Message;
        }

        try
        {
            status["machine_name"] = await _systemInfoService.GetDeviceNameAsync();
            status["batigest_version"] = await _systemInfoService.GetBatigestVersionAsync();
        }
        catch (Exception ex)
        {
            status["system_error"] = ex.Message;
        }

        try
        {
            var serviceStatus = await _serviceManager.GetStatusAsync();
            status["service_status"] = serviceStatus.ToString();
        }
        catch (Exception ex)
        {
            status["service_error"] = ex.Message;
        }

        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(AppContext.BaseDirectory) ?? "C:\\");
            if (drive.IsReady)
            {
                // Sizes are reported in whole MiB, so 5368709120 bytes gives 5120.
                status["disk_free_mb"] = drive.AvailableFreeSpace / (1024 * 1024);
                status["disk_total_mb"] = drive.TotalSize / (1024 * 1024);
            }
        }
        catch (Exception ex)
        {
            status["disk_error"] = ex.Message;
        }

        // Uptime uses local time on both sides and is truncated to whole minutes.
        status["uptime_minutes"] = (int)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMinutes;
        status["local_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        return status;
    }

    /// <summary>
    /// Dernières lignes des journaux <c>connector-*.log</c>, en partant du plus récent.
    /// Même parcours à l'envers que <see cref="HandleGetLogsAsync"/>, pour qu'un
    /// rapport périodique et une consultation à la demande restent cohérents.
    /// Les valeurs sont masquées par <see cref="Scrub"/> — un connecteur ne
    /// journalise pas de secret, mais on ne fait jamais confiance à cela pour
    /// des données qui sortent de la machine.
    /// </summary>
    public async Task<(string Excerpt, int LineCount, string Source)> ReadRecentLogsTailAsync(int maxLines, CancellationToken cancellationToken)
    {
        // Same 1..2000 clamp as GetLogs, for example maxLines = 0 gives 1 line. Only
        // connector-*.log files are read here, never the dev files.
        var requested = Math.Max(1, Math.Min(2000, maxLines));
        var directory = Path.Combine(AppContext.BaseDirectory, "logs");
        if (!Directory.Exists(directory))
        {
            return (string.Empty, 0, string.Empty);
        }

        var files = new DirectoryInfo(directory)
            .GetFiles("connector-*.log")
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToList();
        if (files.Count == 0)
        {
            return (string.Empty, 0, string.Empty);
        }

        var lines = new List<string>();
        // Source names the newest file even if the lines came from older files as well, or if it
        // contributed no lines.
        var latestFile = files[0].Name;
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var tail = await ReadTailAsync(file.FullName, requested - lines.Count, cancellationToken);
            if (tail.Count == 0)
            {
                continue;
            }
            lines.InsertRange(0, tail);
            if (lines.Count >= requested)
            {
                break;
            }
        }

        var scrubbed = lines.Select(Scrub).ToList();
        // Lines are joined with "\n". An empty result gives an empty excerpt and count 0.
        return (string.Join("\n", scrubbed), scrubbed.Count, latestFile);
    }

    /// <summary>
    /// Construit la fiche complete du poste : connexion SQL (mots de passe
    /// remplaces par un indicateur de presence), gestionnaire de societes
    /// (mot de passe API remplace par un indicateur de presence), planning,
    /// versions locales, instances SQL detectees et bases suggerees, etat du
    /// service, plus la fin du journal.
    /// Lecture seule : aucune tache de synchronisation n'est declenchee.
    /// </summary>
    public async Task<ControlStatePayload> BuildControlStateAsync(
        string syncToken,
        string machineUuid,
        string connectorVersion,
        int wantLogs,
        CancellationToken cancellationToken)
    {
        var settings = await _configService.LoadConfigAsync();
        var serviceStatus = (await _serviceManager.GetStatusAsync()).ToString();
        var batigestVersion = await _systemInfoService.GetBatigestVersionAsync();
        var detectedInstances = await DetectLocalSqlInstancesAsync();

        // Bases suggerees : fichiers ste.dat, completes par SQL Server si un serveur est parametre.
        var suggestedDbs = await DiscoverSageDatabasesAsync();
        if (!string.IsNullOrWhiteSpace(settings.GlobalDbServer))
        {
            // The stored credentials are used directly here, because a locally stored password is
            // already in use. A failure only leaves the suggestions at the ste.dat names.
            var sqlDatabases = await QuerySqlServerDatabasesAsync(settings.GlobalDbServer, settings.GlobalDbPort, settings.GlobalDbConnectionType, settings.GlobalDbUser, settings.GlobalDbPassword);
            foreach (var db in sqlDatabases)
            {
                if (!suggestedDbs.Contains(db, StringComparer.OrdinalIgnoreCase)) suggestedDbs.Add(db);
            }
        }
        suggestedDbs.Sort(StringComparer.OrdinalIgnoreCase);

        var config = new Dictionary<string, object?>
        {
            ["general"] = new Dictionary<string, object?>
            {
                ["log_level"] = settings.LogLevel,
                ["log_retention_days"] = settings.LogRetentionDays,
                ["session_open"] = !string.IsNullOrWhiteSpace(settings.SessionToken),
                ["user_display_name"] = settings.UserDisplayName,
                ["user_email"] = settings.UserEmail,
                ["service_status"] = serviceStatus,
                ["dev_mode"] = !string.IsNullOrWhiteSpace(settings.SecretLogCode),
            },
            ["sql"] = new Dictionary<string, object?>
            {
                ["global_db_server"] = settings.GlobalDbServer,
                ["global_db_port"] = settings.GlobalDbPort,
                ["global_db_conn_type"] = settings.GlobalDbConnectionType,
                ["global_db_user"] = settings.GlobalDbUser,
                ["has_password"] = !string.IsNullOrEmpty(settings.GlobalDbPassword),
            },
            ["api"] = new Dictionary<string, object?>
            {
                ["api_url"] = settings.ApiUrl,
            },
            ["planning"] = new Dictionary<string, object?>
            {
                ["sync_interval_seconds"] = settings.SyncIntervalSeconds,
                ["schedule"] = settings.Schedule,
            },
            ["machine"] = new Dictionary<string, object?>
            {
                ["connector_version"] = connectorVersion,
                ["batigest_version"] = batigestVersion,
                ["local_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            },
            ["detected_sql_instances"] = detectedInstances,
            ["suggested_databases"] = suggestedDbs,
            ["companies"] = settings.Companies.Select(c => new Dictionary<string, object?>
            {
                ["database_name"] = c.DatabaseName,
                ["mapping_summary"] = c.MappingSummary,
                ["is_mapped"] = c.IsMapped,
                ["selected_remote_database_id"] = c.SelectedRemoteDatabaseId,
                ["remote_database_name"] = c.RemoteDatabaseName,
                ["is_sync_enabled"] = c.IsSyncEnabled,
                ["sync_element_images"] = c.SyncElementImages,
                ["is_api_enabled"] = c.IsApiEnabled,
                ["api_user"] = c.ApiUser,
                ["has_api_password"] = !string.IsNullOrEmpty(c.ApiPassword),
            }).ToList(),
        };

        // Logs are read last, after the configuration snapshot has been built.
        var (logTail, logLines, logFile) = await ReadRecentLogsTailAsync(wantLogs, cancellationToken);
        return new ControlStatePayload
        {
            SyncToken = syncToken,
            MachineUuid = machineUuid,
            Config = config,
            LogTail = logTail,
            LogLines = logLines,
            LogFile = logFile,
            CapturedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        };
    }
}
