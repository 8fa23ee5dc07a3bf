/*
 * Holds one settings object: SQL Server connection fields and the API address are global, while
 * CompanyConfig carries each company's database name, API credentials and cloud mapping.
 * GetDatabaseConfigForCompany and GetApiSettingsForCompany merge the two into fresh DatabaseConfig
 * and ApiSettings objects on each call. The user session fields and the legacy block sit beside
 * them.
 */
namespace DorvaTra.Connector.Core.Models;

/// <summary>
/// Paramètres partagés par le service et le gestionnaire, lus et écrits par ConfigService
/// (noms JSON en snake_case, comme les commandes de maintenance les nomment).
/// </summary>
public class AppSettings
{
    public int LogLevel { get; set; } = 2;
    public int LogRetentionDays { get; set; } = 30;
    public string? SecretLogCode { get; set; }
    public int SyncIntervalSeconds { get; set; } = 10;
    /// <summary>
    /// The default is 7 lists of 24 true values, so every hour of every day is enabled. Each inner
    /// list is a separate instance.
    /// </summary>
    public List<List<bool>> Schedule { get; set; } = Enumerable.Range(0, 7).Select(_ => Enumerable.Repeat(true, 24).ToList()).ToList();

    public string GlobalDbServer { get; set; } = string.Empty;
    public string GlobalDbPort { get; set; } = "1433";
    /// <summary>
    /// "1" selects Windows authentication in DatabaseConfig.ToConnectionString, and any other value
    /// uses GlobalDbUser and GlobalDbPassword.
    /// </summary>
    public string GlobalDbConnectionType { get; set; } = "1";
    public string GlobalDbUser { get; set; } = string.Empty;
    public string GlobalDbPassword { get; set; } = string.Empty;
    public string ApiUrl { get; set; } = string.Empty;
    /// <summary>Adresse de la plateforme DorvaTra, que ApiService et la mise à jour appellent.</summary>
    public string PlatformUrl { get; set; } = "https://app.dorvatra.com";

    public List<CompanyConfig> Companies { get; set; } = new();
    public int MaxDatabases { get; set; }

    public string SessionToken { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;
    public string UserDisplayName { get; set; } = string.Empty;
    public int UserLicenceId { get; set; }

    // Anciennes installations (clé de licence unique, bases et API globales) : lues par la reprise.
    public string? LicenseKey { get; set; }
    public bool LegacyMigrationDone { get; set; }
    public Dictionary<string, DatabaseConfig>? Databases { get; set; } = new();
    public ApiSettings? ApiSettings { get; set; } = new();

    /// <summary>
    /// Only Name comes from the company, and the rest comes from the global fields. Editing the
    /// returned object does not change these settings.
    /// </summary>
    public DatabaseConfig GetDatabaseConfigForCompany(CompanyConfig company) => new DatabaseConfig
    {
        Name = company.DatabaseName,
        Server = GlobalDbServer,
        Port = GlobalDbPort,
        ConnectionType = GlobalDbConnectionType,
        User = GlobalDbUser,
        Password = GlobalDbPassword
    };

    /// <summary>
    /// Url is global, while the enabled flag and credentials come from the company.
    /// </summary>
    public ApiSettings GetApiSettingsForCompany(CompanyConfig company) => new ApiSettings
    {
        IsEnabled = company.IsApiEnabled,
        Url = ApiUrl,
        User = company.ApiUser,
        Password = company.ApiPassword
    };
}

public class ApiSettings
{
    public bool IsEnabled { get; set; }
    public string Url { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class CompanyConfig
{
    public string DatabaseName { get; set; } = string.Empty;
    public bool IsSyncEnabled { get; set; } = true;
    public bool SyncElementImages { get; set; }
    public bool IsApiEnabled { get; set; }
    public string ApiUser { get; set; } = string.Empty;
    public string ApiPassword { get; set; } = string.Empty;
    public int SelectedRemoteDatabaseId { get; set; }
    public string RemoteDatabaseName { get; set; } = string.Empty;
    public string SyncToken { get; set; } = string.Empty;

    /// <summary>
    /// Both parts are required. For example, SelectedRemoteDatabaseId 5 with an empty SyncToken is
    /// not mapped, and MappingSummary then shows "(non associée)".
    /// </summary>
    public bool IsMapped => SelectedRemoteDatabaseId > 0 && !string.IsNullOrEmpty(SyncToken);
    public string MappingSummary => IsMapped ? $"{DatabaseName} → {RemoteDatabaseName}" : $"{DatabaseName} (non associée)";

    /// <summary>
    /// A shallow copy is enough here because every property is a string, bool or int.
    /// </summary>
    public CompanyConfig Clone() => (CompanyConfig)MemberwiseClone();

    /// <summary>
    /// Copies the same nine properties in place and keeps the reference. A property added to the
    /// class must also be added here, while Clone picks it up on its own.
    /// </summary>
    public void CopyFrom(CompanyConfig other)
    {
        DatabaseName = other.DatabaseName;
        IsSyncEnabled = other.IsSyncEnabled;
        SyncElementImages = other.SyncElementImages;
        IsApiEnabled = other.IsApiEnabled;
        ApiUser = other.ApiUser;
        ApiPassword = other.ApiPassword;
        SelectedRemoteDatabaseId = other.SelectedRemoteDatabaseId;
        RemoteDatabaseName = other.RemoteDatabaseName;
        SyncToken = other.SyncToken;
    }
}
