/*
 * MaintenanceCommand reads typed values from its JSON Payload through getters that fall back when
 * the payload is not an object, the key is missing or the value has another kind.
 * MaintenanceOutcome is built only through Ok or Failed, which fill Result from key/value pairs.
 * WithRestart can be chained onto either. ControlStatePayload is a plain snapshot.
 */
using System.Text.Json;

namespace DorvaTra.Connector.Core.Models;

/// <summary>Commande de maintenance reçue de la plateforme avec le battement de cœur.</summary>
public class MaintenanceCommand
{
    public long Id { get; set; }
    public string Action { get; set; } = string.Empty;
    public int Attempt { get; set; }
    public JsonElement Payload { get; set; }

    /// <summary>
    /// A default JsonElement has kind Undefined, so an unset Payload reads as if every key were
    /// missing.
    /// </summary>
    private JsonElement? Get(string name)
        => Payload.ValueKind == JsonValueKind.Object && Payload.TryGetProperty(name, out var value) ? value : null;

    /// <summary>
    /// A JSON null has kind Null rather than String, so it also gives the fallback.
    /// </summary>
    public string GetString(string name, string fallback)
        => Get(name) is { ValueKind: JsonValueKind.String } value ? value.GetString() ?? fallback : fallback;

    /// <summary>
    /// A number that does not fit an Int32, such as 3.5 or 5000000000, gives the fallback.
    /// </summary>
    public int GetInt(string name, int fallback)
        => Get(name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number) ? number : fallback;

    public JsonElement? GetObject(string name)
        => Get(name) is { ValueKind: JsonValueKind.Object } value ? value : null;
}

/// <summary>Compte rendu d'une commande, renvoyé à la plateforme.</summary>
public class MaintenanceOutcome
{
    public bool Success { get; private init; }
    public Dictionary<string, object?> Result { get; } = new();
    public bool RestartRequested { get; private set; }
    public int RestartDelaySeconds { get; private set; }

    public static MaintenanceOutcome Ok(params (string Key, object? Value)[] fields) => Build(true, fields);

    public static MaintenanceOutcome Failed(string error, params (string Key, object? Value)[] fields)
    {
        // "error" is written after the fields, so a field with that key is overwritten.
        var outcome = Build(false, fields);
        outcome.Result["error"] = error;
        return outcome;
    }

    /// <summary>
    /// Mutates and returns the same instance, for example Failed("x").WithRestart(30).
    /// </summary>
    public MaintenanceOutcome WithRestart(int delaySeconds)
    {
        RestartRequested = true;
        RestartDelaySeconds = delaySeconds;
        return this;
    }

    private static MaintenanceOutcome Build(bool success, (string Key, object? Value)[] fields)
    {
        var outcome = new MaintenanceOutcome { Success = success };
        // A repeated key keeps its last value.
        foreach (var (key, value) in fields) outcome.Result[key] = value;
        return outcome;
    }
}

/// <summary>Instantané de l'état du connecteur envoyé pendant une prise en main à distance.</summary>
public class ControlStatePayload
{
    public string SyncToken { get; set; } = string.Empty;
    public string MachineUuid { get; set; } = string.Empty;
    public Dictionary<string, object?> Config { get; set; } = new();
    public string LogTail { get; set; } = string.Empty;
    public int LogLines { get; set; }
    public string LogFile { get; set; } = string.Empty;
    public string CapturedAt { get; set; } = string.Empty;
}
