using System.Text.Json;
using DorvaTra.Connector.Core.Models;

namespace DorvaTra.Connector.Core.Services;

/// <summary>
/// Fichier de paramètres partagé par le service et le gestionnaire :
/// %ProgramData%\DorvaTra\config.json (à côté du cache du catalogue).
/// </summary>
public class ConfigService
{
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true
    };

    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ConfigService(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorvaTra", "config.json");
    }

    public async Task<AppSettings> LoadConfigAsync()
    {
        await _gate.WaitAsync();
        try
        {
            return await ReadAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveConfigAsync(AppSettings settings)
    {
        await _gate.WaitAsync();
        try
        {
            await WriteAsync(settings);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Relit, modifie et réécrit le fichier sans qu'une autre écriture ne s'intercale.</summary>
    public async Task<T> MutateAsync<T>(Func<AppSettings, T> change)
    {
        await _gate.WaitAsync();
        try
        {
            var settings = await ReadAsync();
            var result = change(settings);
            await WriteAsync(settings);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<AppSettings> ReadAsync()
    {
        if (!File.Exists(_path)) return new AppSettings();
        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<AppSettings>(stream, _jsonOptions) ?? new AppSettings();
    }

    private async Task WriteAsync(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tempPath = _path + ".tmp";
        await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(settings, _jsonOptions));
        File.Move(tempPath, _path, overwrite: true);
    }
}
