namespace DorvaTra.Connector.Core.Models;

/// <summary>Images que la plateforme détient déjà pour une base : logo et photos d'articles (code → empreinte).</summary>
public class ConnectorImageManifest
{
    public int BaseId { get; set; }
    public ConnectorImageEntry? Logo { get; set; }
    public Dictionary<string, string> Elements { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public class ConnectorImageEntry
{
    public string SourceHash { get; set; } = string.Empty;
}

/// <summary>Réponse de la plateforme à l'envoi d'une image.</summary>
public class ConnectorImageUploadResult
{
    public string? Status { get; set; }
    public string? Path { get; set; }
    public long FileSize { get; set; }
    public bool Transcoded { get; set; }
}
