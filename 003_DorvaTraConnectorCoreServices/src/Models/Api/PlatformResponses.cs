namespace DorvaTra.Connector.Core.Models.Api;

/// <summary>Réponse du contrôle de synchronisation : statut, accès MySQL distant et consignes de la plateforme.</summary>
public class SyncAuthResponse
{
    public string? Status { get; set; }
    public string? Error { get; set; }
    public string? Reason { get; set; }
    public string? DbName { get; set; }
    public string? DbServer { get; set; }
    public int DbPort { get; set; }
    public string? DbUser { get; set; }
    public string? DbPassword { get; set; }
    public int LicenceId { get; set; }
    public int ForceStatut { get; set; }
    public int ForceRemote { get; set; }
    public int CatalogVersion { get; set; }
}

/// <summary>Réponse au battement de cœur de la maintenance à distance.</summary>
public class HeartbeatResponse
{
    public int? NextPollSeconds { get; set; }
    public bool IsUnderControl { get; set; }
    public HeartbeatControl? Control { get; set; }
    public MaintenanceCommand? Command { get; set; }
    public bool HasCommand => Command != null;
}

public class HeartbeatControl
{
    public int? WantLogs { get; set; }
}

public class PlatformUser
{
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int LicenceId { get; set; }
    public int? MaxDatabases { get; set; }
}

public class LoginResponse
{
    public string SessionToken { get; set; } = string.Empty;
    public PlatformUser? User { get; set; }
}

/// <summary>Association d'une société locale à une base cloud (association manuelle ou reprise d'une clé de licence).</summary>
public class DatabaseMappingResponse
{
    public string SyncToken { get; set; } = string.Empty;
    public int BaseId { get; set; }
    public string Label { get; set; } = string.Empty;
    public bool AlreadyDone { get; set; }
    public string? SessionToken { get; set; }
    public PlatformUser? User { get; set; }
}

/// <summary>Base cloud proposée au gestionnaire.</summary>
public class RemoteDatabase
{
    public int Id { get; set; }
    public string Label { get; set; } = string.Empty;
    public bool IsLocked { get; set; }
    public bool IsLockedByThisMachine { get; set; }
    public string? MachineName { get; set; }
    public bool IsSelectable => !IsLocked || IsLockedByThisMachine;
}

public class RemoteDatabasesResponse
{
    public List<RemoteDatabase> Databases { get; set; } = new();
    public int? MaxDatabases { get; set; }
}
