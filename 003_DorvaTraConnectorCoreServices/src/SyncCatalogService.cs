using System.Collections.Concurrent;
using System.Text.Json;
using DorvaTra.Connector.Core.Models.Api;
using Microsoft.Extensions.Logging;

namespace DorvaTra.Connector.Core.Services;

/// <summary>
/// Catalogue de synchronisation <b>côté API</b> (source de vérité) : la liste des
/// tables à synchroniser pour chaque base locale Batigest.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="SyncCatalogSeed"/> n'est que la <b>solution de repli</b> tant qu'aucun
/// catalogue n'a été reçu pour une base locale.
/// </para>
/// <para>
/// Le catalogue est <b>mémorisé par société</b> : une machine cliente peut avoir
/// plusieurs sociétés, et chacune a sa propre base locale Batigest à suivre. Le cache
/// est conservé sur disque et peut être relu avec <see cref="ReloadFromDisk"/>.
/// </para>
/// </remarks>
public class SyncCatalogService
{
    private readonly string _cachePath;
    private readonly ApiService _apiService;
    private readonly SystemInfoService _systemInfoService;
    private readonly ILogger<SyncCatalogService> _logger;

    /// <summary>
    /// Lookups ignore case, so "Base1" and "base1" share one entry; Key also trims the name, so "
    /// base1 " maps to that entry too.
    /// </summary>
    private readonly ConcurrentDictionary<string, SyncCatalog> _catalogs = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _diskGate = new(1, 1);
    /// <summary>
    /// This flag is set before the read and is not locked, so two first callers can both read the
    /// file; each only overwrites entries with the same values.
    /// </summary>
    private bool _diskLoaded;

    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public SyncCatalogService(
        ApiService apiService,
        SystemInfoService systemInfoService,
        ILogger<SyncCatalogService> logger)
    {
        _apiService = apiService;
        _systemInfoService = systemInfoService;
        _logger = logger;

        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        _cachePath = Path.Combine(common, "DorvaTra", "sync-catalog.json");
    }

    /// <summary>
    /// Liste des tables à synchroniser pour une base locale. Jamais vide : à défaut de
    /// catalogue reçu, c'est <see cref="SyncCatalogSeed"/> qui s'applique.
    /// </summary>
    public SyncCatalog For(string localDbName)
    {
        EnsureDiskLoaded();

        // An empty held entry falls back to the seed, so the result always has tables.
        return _catalogs.TryGetValue(Key(localDbName), out var catalog) && catalog.Tables.Count > 0
            ? catalog
            : SyncCatalogSeed.Build();
    }

    /// <summary>
    /// Version de catalogue avec laquelle synchroniser <paramref name="localDbName"/>
    /// (0 tant que rien n'a été reçu).
    /// </summary>
    public int VersionFor(string localDbName)
    {
        EnsureDiskLoaded();
        return _catalogs.TryGetValue(Key(localDbName), out var catalog) ? catalog.Version : 0;
    }

    /// <summary>
    /// Recharge le catalogue si l'API en annonce un plus récent.
    /// </summary>
    /// <returns><c>true</c> si un catalogue neuf a été enregistré.</returns>
    public async Task<bool> RefreshIfNeededAsync(
        string localDbName,
        string syncToken,
        int remoteVersion,
        string connectorVersion,
        string? batigestVersion,
        CancellationToken cancellationToken = default)
    {
        EnsureDiskLoaded();

        // Zero or a negative number means the API declares no catalogue, so nothing is fetched and
        // the embedded list stays in use.
        if (remoteVersion <= 0)
        {
            return false;              // L'API ne déclare pas de catalogue : on reste sur la liste embarquée.
        }

        var key = Key(localDbName);
        var held = _catalogs.TryGetValue(key, out var current) ? current : null;
        var localVersion = held?.Version ?? 0;

        // Deux déclencheurs de requête : la VERSION annoncée par l'API et la version de
        // Batigest pour laquelle le catalogue a été calculé.
        var batigestChanged = held is not null
            && !string.Equals(held.ResolvedForBatigest ?? string.Empty, batigestVersion ?? string.Empty, StringComparison.Ordinal);

        // Example: 3 is held for Batigest "12.1" and 3 is announced. Nothing is fetched unless the
        // Batigest version now differs, in which case since=0 is sent.
        if (localVersion == remoteVersion && !batigestChanged)
        {
            return false;
        }

        // Si Batigest a changé, on demande la liste complète (since=0).
        var machineUuid = await _systemInfoService.GetMachineUuidAsync().ConfigureAwait(false);
        var (fetched, catalog, error) = await _apiService.GetSyncCatalogAsync(
            syncToken, machineUuid, batigestChanged ? 0 : localVersion, connectorVersion, batigestVersion, cancellationToken);

        if (!fetched || catalog is null)
        {
            _logger.LogWarning(
                "Catalogue de '{db}' non rechargé (version locale {local}, annoncée {remote}) : {error}",
                localDbName, localVersion, remoteVersion, error);
            return false;
        }

        if (!catalog.Available)
        {
            _logger.LogInformation(
                "L'API ne porte pas de catalogue : '{db}' reste sur sa liste embarquée.",
                localDbName);
            return false;
        }

        if (!catalog.Changed)
        {
            return false;
        }

        // Garde-fou : ne jamais persister un catalogue vide une fois posé, il
        // empêcherait toute synchronisation de la société.
        if (catalog.Tables.Count == 0)
        {
            _logger.LogError(
                "Catalogue vide reçu pour '{db}' (version {version}) : ignoré, la liste précédente est conservée.",
                localDbName, catalog.Version);
            return false;
        }

        // The version is kept before the entry is replaced; once replaced, only the value captured
        // here can be logged as the old version.
        var previous = localVersion;
        // The Batigest version in use is stored with the entry, so the next call can tell when the
        // catalogue has to be rebuilt.
        catalog.ResolvedForBatigest = batigestVersion;
        _catalogs[key] = catalog;
        await PersistAsync(cancellationToken).ConfigureAwait(false);

        if (batigestChanged)
        {
            _logger.LogWarning(
                "Catalogue de '{db}' recalculé pour Batigest {previousBatigest} → {batigest} : {count} table(s) suivie(s).",
                localDbName, held?.ResolvedForBatigest ?? "inconnue", catalog.BatigestVersion ?? "inconnue", catalog.Tables.Count);
        }
        else
        {
            _logger.LogWarning(
                "Catalogue de '{db}' mis à jour : version {previous} → {version}, {count} table(s) suivie(s) (Batigest {batigest}).",
                localDbName, previous, catalog.Version, catalog.Tables.Count, catalog.BatigestVersion ?? "inconnue");
        }

        return true;
    }

    /// <summary>
    /// Recharge le catalogue depuis le cache disque.
    /// </summary>
    public void ReloadFromDisk()
    {
        _diskLoaded = false;
        EnsureDiskLoaded();
    }

    private void EnsureDiskLoaded()
    {
        if (_diskLoaded)
        {
            return;
        }

        // The flag is raised before the read so that a missing or unreadable file is tried only
        // once; ReloadFromDisk is the way to try again.
        _diskLoaded = true;

        try
        {
            if (!File.Exists(_cachePath))
            {
                return;
            }

            var json = File.ReadAllText(_cachePath);
            var items = JsonSerializer.Deserialize<Dictionary<string, SyncCatalog>>(json, _jsonOptions);
            if (items is null)
            {
                return;
            }

            foreach (var item in items)
            {
                // Entries that are null or have no tables are skipped, so For never hands out an
                // empty list that came from the cache.
                if (item.Value?.Tables.Count > 0)
                {
                    _catalogs[Key(item.Key)] = item.Value;
                }
            }

            _logger.LogInformation(
                "Catalogue de synchronisation relu depuis le cache : {count} société(s).", _catalogs.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cache du catalogue illisible ({path}) : repli sur la liste embarquée.", _cachePath);
        }
    }

    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        // Only one write runs at a time; without this, two refreshes could write the same temp
        // file at once.
        await _diskGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var directory = Path.GetDirectoryName(_cachePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The whole dictionary is written each time, so the file holds every company and not
            // only the one that changed.
            var json = JsonSerializer.Serialize(_catalogs, _jsonOptions);
            var tempPath = _cachePath + ".tmp";
            // The data goes to a temp file first and is then moved over the cache, so a write that
            // breaks part way does not leave half a file at the real path.
            await File.WriteAllTextAsync(tempPath, json, cancellationToken).ConfigureAwait(false);
            File.Move(tempPath, _cachePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // A failed write is logged only; the new catalogue stays in memory until the process
            // ends.
            _logger.LogWarning(ex, "Impossible d'écrire le cache du catalogue ({path}).", _cachePath);
        }
        finally
        {
            _diskGate.Release();
        }
    }

    private static string Key(string? localDbName)
        => string.IsNullOrWhiteSpace(localDbName) ? "(defaut)" : localDbName.Trim();
}
