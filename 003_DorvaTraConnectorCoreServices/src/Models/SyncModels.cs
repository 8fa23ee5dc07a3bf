/*
 * Data carriers with no logic: a progress update, the per-table lists a forced sync fills, the
 * changed tables and element codes of one pass, one row of the remote change journal, and a
 * tracked change with its version and key values.
 */
namespace DorvaTra.Connector.Core.Models;

public class SyncProgressReport
{
    public int OverallProgress { get; set; }
    public string? LogMessage { get; set; }
    public string? CurrentItemText { get; set; }
    public int CurrentItemProgress { get; set; }
    /// <summary>Ligne de journal seule : les barres de progression ne bougent pas.</summary>
    public bool IsLogOnly { get; set; }
}

public class ForceSyncOutcome
{
    public List<string> Absent { get; } = new();
    public List<string> Replaced { get; } = new();
    public List<(string Table, string Message)> Failed { get; } = new();
    public bool Completed { get; set; }
}

public class MssqlSyncOutcome
{
    public List<string> ChangedTables { get; } = new();
    public List<string> ChangedElementCodes { get; } = new();
}

/// <summary>Ligne de la table DorvaTraSync de la base distante.</summary>
public class SyncLogEntry
{
    public int Id { get; set; }
    public string TableName { get; set; } = string.Empty;
    public string RowIdString { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
}

public class ChangeTrackingInfo
{
    public string? Operation { get; set; }
    public long Version { get; set; }
    /// <summary>
    /// Column names are matched ignoring case, so setting "Code" after "CODE" overwrites the same
    /// entry.
    /// </summary>
    public Dictionary<string, object> PrimaryKeys { get; } = new(StringComparer.OrdinalIgnoreCase);
}
