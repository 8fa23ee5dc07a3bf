using Microsoft.Data.SqlClient;

namespace DorvaTra.Connector.Core.Models;

public class DatabaseConfig
{
    public string Name { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public string Port { get; set; } = "1433";
    /// <summary>"0" = authentification SQL Server, "1" = Windows.</summary>
    public string ConnectionType { get; set; } = "1";
    public string User { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    /// <summary>Serveur de ce poste : ".", "(local)", "localhost", le nom de la machine, suivis ou non d'une instance.</summary>
    public static bool IsLocalServer(string? server)
    {
        var host = (server ?? string.Empty).Split('\\', ',')[0].Trim();
        return host is "." or "(local)" or "127.0.0.1"
            || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    /// <param name="server">Autre serveur à essayer sans modifier la configuration ; par défaut <see cref="Server"/>.</param>
    public string ToConnectionString(string? server = null)
    {
        server ??= Server;
        var builder = new SqlConnectionStringBuilder
        {
            InitialCatalog = Name,
            TrustServerCertificate = true
        };

        // Une instance nommée se résout sans port ; sinon le port est donné.
        builder.DataSource = server.Contains('\\') ? server : $"{server},{Port}";

        if (ConnectionType == "1")
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = User;
            builder.Password = Password;
        }

        return builder.ConnectionString;
    }
}
