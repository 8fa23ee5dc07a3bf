/*
 * xUnit fixture shared by every test in the collection named Banc. It creates a temporary root
 * folder and points the share environment variable at a folder under it. It makes sure a machine
 * id file exists, starts the stub platform on a free local port, writes a settings file aimed at
 * that platform, and registers the application's services from that file. Tests can start more
 * stub servers or write more settings files. All servers, the service provider and the root folder
 * are disposed of at the end.
 */
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Services;
using DorvaTra.Connector.Stubs.PlatformApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using Xunit;

namespace DorvaTra.Connector.Tests;

/// <summary>
/// Banc d'essai partagé : la plateforme de stubs/ sur un port libre, MariaDB (.ci/mariadb), un
/// fichier de paramètres temporaire et les services câblés comme Program.cs les câble.
/// </summary>
public sealed class Banc : IAsyncLifetime
{
    public const string Jeton = "jeton-de-synchronisation-local";
    public const string Base = "BTG_DOS_TEST";

    public string Racine { get; } = Directory.CreateTempSubdirectory("dorvatra-").FullName;
    public PlatformStub Plateforme { get; private set; } = null!;
    public ServiceProvider Services { get; private set; } = null!;
    public CompanyConfig Societe { get; } = new() { DatabaseName = Base, SyncToken = Jeton, IsApiEnabled = true, ApiUser = "api", ApiPassword = "api" };
    private readonly List<WebApplication> _serveurs = new();

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("FY_BATIGEST_SHARE", Path.Combine(Racine, "partage"));
        Directory.CreateDirectory(Path.Combine(Racine, "partage", BatigestPaths.CompanyFolderName(Base)));
        // This file lives in the machine-wide application data folder and is kept if it already
        // exists, so it outlives each run; DisposeAsync never deletes it.
        var uuid = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorvaTra", "machine.uuid");
        if (!File.Exists(uuid))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(uuid)!);
            await File.WriteAllTextAsync(uuid, Guid.NewGuid().ToString());
        }

        (Plateforme, var adresse) = await DemarrerAsync();
        var config = await ConfigAsync(adresse, "config.json");
        var services = new ServiceCollection().AddLogging();
        Program.AjouterServices(services, config);
        Services = services.BuildServiceProvider();
    }

    /// <summary>Démarre une plateforme de stubs/ ; les arguments remplacent ses données de départ.</summary>
    public async Task<(PlatformStub, string)> DemarrerAsync(params string[] donnees)
    {
        // Port 0 lets the system pick a free port, and images go under the root folder. Extra
        // arguments come last, so they override an earlier value with the same key, for example
        // --Plateforme:ForceRemote=1.
        var app = PlatformStub.Creer(["--urls=http://127.0.0.1:0", $"--Plateforme:Images={Path.Combine(Racine, "images")}", .. donnees]);
        await app.StartAsync();
        _serveurs.Add(app);
        // Urls is read after StartAsync, when it holds the address actually bound rather than port
        // 0.
        return (app.Services.GetRequiredService<PlatformStub>(), app.Urls.First());
    }

    public async Task<ConfigService> ConfigAsync(string adresse, string fichier)
    {
        var config = new ConfigService(Path.Combine(Racine, fichier));
        await config.SaveConfigAsync(new AppSettings { PlatformUrl = adresse, ApiUrl = adresse, Companies = { Societe } });
        return config;
    }

    public async Task<MySqlConnection> MySqlAsync()
    {
        var connexion = new MySqlConnection(Plateforme.ChaineMySql());
        await connexion.OpenAsync();
        return connexion;
    }

    public async Task DisposeAsync()
    {
        await Services.DisposeAsync();
        foreach (var app in _serveurs) await app.DisposeAsync();
        Directory.Delete(Racine, true);
    }
}

[CollectionDefinition("Banc")]
public class CollectionBanc : ICollectionFixture<Banc> { }
