/*
 * The catalog keeps a flat list of tables, each with a sync rank and tracking flags, and named
 * groups that list table names. Find and OrderedTableNames are the only lookups.
 */
namespace DorvaTra.Connector.Core.Models.Api;

/// <summary>
/// Catalogue des tables synchronisables d'une société, tel que l'API le livre
/// (ou la liste embarquée de SyncCatalogSeed), et mis en cache par SyncCatalogService.
/// </summary>
public class SyncCatalog
{
    public bool Available { get; set; }
    public int Version { get; set; }
    public bool Changed { get; set; }
    public string? BatigestVersion { get; set; }
    public string? ResolvedForBatigest { get; set; }
    public List<SyncCatalogTable> Tables { get; set; } = new();
    public List<SyncCatalogGroup> Groups { get; set; } = new();

    /// <summary>
    /// The match ignores case. With duplicate names the first one wins, and an unknown name gives
    /// null.
    /// </summary>
    public SyncCatalogTable? Find(string name)
        => Tables.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// OrderBy is stable, so tables with equal SyncOrder keep their list order. The result is lazy
    /// and reads Tables when it is enumerated.
    /// </summary>
    public IEnumerable<string> OrderedTableNames()
        => Tables.OrderBy(t => t.SyncOrder).Select(t => t.Name);
}

public class SyncCatalogTable
{
    public string Name { get; set; } = string.Empty;
    public int SyncOrder { get; set; }
    public bool ChangeTracking { get; set; }
    public bool TrackColumnsUpdated { get; set; }
    public bool SkipAutoIncrement { get; set; }
}

public class SyncCatalogGroup
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public List<string> Tables { get; set; } = new();
}
