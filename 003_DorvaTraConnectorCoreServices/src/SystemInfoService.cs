using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Management;
using DorvaTra.Connector.Core.Models.Api;

namespace DorvaTra.Connector.Core.Services;

/// <summary>
/// Service de collecte des informations système.
/// </summary>
public class SystemInfoService
{
    /// <summary>
    /// GetBatigestVersionAsync returns this value when no version can be read, and
    /// KnownBatigestVersion treats it as no version.
    /// </summary>
    public const string UnknownBatigestVersion = "1.0.0";

    /// <summary>
    /// Static, so every instance shares the first valid UUID found. Reads and writes go through
    /// _uuidLock.
    /// </summary>
    private static string? _cachedMachineUuid;

    private readonly IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// Trims the input and returns null for null, empty or the placeholder version, so callers can
    /// tell a real version apart from the fallback.
    /// </summary>
    public static string? KnownBatigestVersion(string? raw)
    {
        var trimmed = raw?.Trim();
        return string.IsNullOrEmpty(trimmed) || trimmed == UnknownBatigestVersion
            ? null
            : trimmed;
    }

    public SystemInfoService(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Rejects blank values, "N/A" and the all-zero and all-F GUIDs. Any other non-blank text is
    /// accepted, with no check on its format.
    /// </summary>
    public static bool IsValidUuid(string? uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return false;
        var normalized = uuid.Trim();
        if (string.Equals(normalized, "N/A", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(normalized, "00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(normalized, "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    private static readonly object _uuidLock = new();

    /// <summary>
    /// Obtient l'UUID de la machine de manière résiliente avec cache disque et retentatives.
    /// </summary>
    public async Task<string> GetMachineUuidAsync()
    {
        lock (_uuidLock)
        {
            // The lock covers only the field access. The file and WMI lookups below run outside
            // it.
            if (IsValidUuid(_cachedMachineUuid)) return _cachedMachineUuid!;
        }

        // 1. Chercher dans le cache disque en premier (non bloquant)
        var cachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DorvaTra",
            "machine.uuid"
        );

        try
        {
            if (File.Exists(cachePath))
            {
                // A file holding an invalid value is ignored and WMI is tried next. It is
                // overwritten once WMI gives a valid UUID.
                var cached = (await File.ReadAllTextAsync(cachePath).ConfigureAwait(false))?.Trim();
                if (IsValidUuid(cached))
                {
                    lock (_uuidLock)
                    {
                        _cachedMachineUuid = cached;
                    }
                    return cached!;
                }
            }
        }
        catch { /* fallback to WMI below */ }

        // 2. Si pas de cache disque, tenter de lire depuis WMI avec 3 retentatives (non bloquant)
        string uuid = "N/A";
        // Three attempts with 2-second pauses between them, so a persistently failing query costs
        // about 4 seconds of delay before "N/A" is returned.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // The WMI query runs on a thread-pool thread, so the caller's thread is not
                // blocked. It returns the first valid UUID among the results.
                uuid = await Task.Run(() => {
                    using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                    foreach (var result in searcher.Get())
                    {
                        var val = result["UUID"]?.ToString()?.Trim();
                        if (IsValidUuid(val)) return val!;
                    }
                    return "N/A";
                }).ConfigureAwait(false);

                if (IsValidUuid(uuid)) break;
            }
            catch { }

            if (attempt < 3)
            {
                await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
        }

        if (IsValidUuid(uuid))
        {
            lock (_uuidLock)
            {
                _cachedMachineUuid = uuid;
            }

            // Sauvegarder sur disque pour la prochaine fois
            try
            {
                var dir = Path.GetDirectoryName(cachePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Failure to write the cache file is ignored; the UUID is still returned and kept
                // in memory.
                await File.WriteAllTextAsync(cachePath, uuid).ConfigureAwait(false);
            }
            catch { /* silent */ }

            return uuid;
        }

        return "N/A";
    }

    /// <summary>
    /// Obtient le nom de l'appareil.
    /// </summary>
    public Task<string> GetDeviceNameAsync()
    {
        try
        {
            var deviceName = System.Net.Dns.GetHostName();
            return Task.FromResult(deviceName);
        }
        catch (Exception)
        {
            return Task.FromResult("unknown_device");
        }
    }

    /// <summary>
    /// Obtient l'adresse IP publique de la machine.
    /// </summary>
    public async Task<string> GetPublicIpAsync()
    {
        try
        {
            var httpClient = _httpClientFactory.CreateClient();
            var response = await httpClient.GetStringAsync("https://api.ipify.org");
            return response;
        }
        catch (Exception)
        {
            return "0.0.0.0";
        }
    }

    /// <summary>
    /// Récupère la version de Batigest à partir du fichier Batig.dat
    /// </summary>
    public async Task<string> GetBatigestVersionAsync()
    {
        try
        {
            string? batigestPath = null;

            // 1. Rechercher dans la Base de Registre (clés BTGCNCT enregistrées par le Connecteur Sage/Batigest)
            string hklmKey = @"SOFTWARE\Sage\BTGCNCT";
            // Opens the 32-bit registry view explicitly, so the key is looked up in the same place
            // whether the process runs as 32-bit or 64-bit.
            using (var reg32 = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
            {
                using (var reg = reg32.OpenSubKey(hklmKey))
                {
                    if (reg != null)
                    {
                        var val = reg.GetValue("CheminExe") as string;
                        if (!string.IsNullOrEmpty(val))
                        {
                            // CheminExe may name the executable or its folder. For a file, its
                            // directory is used.
                            if (File.Exists(val)) batigestPath = Path.GetDirectoryName(val);
                            else if (Directory.Exists(val)) batigestPath = val;
                            else batigestPath = val;
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(batigestPath) && Directory.Exists(batigestPath))
            {
                string batDatFile = Path.Combine(batigestPath, "Batig.dat");
                if (File.Exists(batDatFile))
                {
                    var lines = await File.ReadAllLinesAsync(batDatFile);
                    foreach (var line in lines)
                    {
                        // For a line "VersionCom:X.Y", splitting on ':' returns "X.Y". If the
                        // value itself contains a colon, only the text up to that colon is kept.
                        if (line.Trim().StartsWith("VersionCom", StringComparison.OrdinalIgnoreCase))
                        {
                            var parts = line.Split(':');
                            if (parts.Length > 1)
                            {
                                return parts[1].Trim();
                            }
                        }
                    }
                }
            }

        }
        catch (Exception)
        {
        }

        // Reached when the registry key, folder, file or VersionCom line is missing, or when any
        // step throws.
        return UnknownBatigestVersion;
    }
}
