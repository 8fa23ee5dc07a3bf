/*
 * REMPLAÇANT LOCAL (stubs/) de la plateforme DorvaTra, serveur de l'entreprise qui n'est pas
 * disponible ici, et de l'API Batigest Connect d'une société. Il ne sert que les routes
 * qu'appellent ApiService et UpdaterService, à partir des données de départ de appsettings.json
 * (section Plateforme) : jetons, compte gestionnaire, accès MariaDB, commandes de maintenance en
 * attente, fichier de mise à jour. À son démarrage il crée dans MariaDB les tables que le site
 * tient d'habitude (DorvaTraSync, DevisTempEnvoi). Il refuse toute clé de licence, exprès.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using MySql.Data.MySqlClient;

namespace DorvaTra.Connector.Stubs.PlatformApi;

public class PlatformStub
{
    private readonly IConfigurationSection _donnees;
    private readonly ILogger<PlatformStub> _logger;
    private readonly string _dossierImages;
    private int _forceRemote;
    private string? _posteAssocie;

    public ConcurrentDictionary<string, bool> Sessions { get; } = new();
    public ConcurrentQueue<JsonObject> Commandes { get; } = new();
    public ConcurrentDictionary<long, JsonNode?> Reponses { get; } = new();
    public ConcurrentDictionary<string, JsonObject> Rapports { get; } = new();
    public ConcurrentDictionary<string, string> Images { get; } = new();
    public ConcurrentDictionary<string, JsonObject> Clients { get; } = new();
    private readonly ConcurrentDictionary<string, bool> _jetonsConnect = new();

    public PlatformStub(IConfiguration configuration, ILogger<PlatformStub> logger)
    {
        _donnees = configuration.GetSection("Plateforme");
        _logger = logger;
        _forceRemote = _donnees.GetValue<int>("ForceRemote");
        _dossierImages = Path.GetFullPath(_donnees["Images"] ?? "images");
        long id = 0;
        foreach (var commande in _donnees.GetSection("Commandes").GetChildren())
        {
            Commandes.Enqueue(new JsonObject
            {
                ["id"] = ++id,
                ["action"] = commande["Action"],
                ["attempt"] = 1,
                ["payload"] = Noeud(commande.GetSection("Payload")) ?? new JsonObject()
            });
        }
    }

    /// <summary>Section de configuration en JSON : objet, tableau si ses clés sont 0, 1, 2…, sinon sa valeur (nombre ou booléen s'il en a la forme).</summary>
    private static JsonNode? Noeud(IConfigurationSection section)
    {
        var enfants = section.GetChildren().ToList();
        if (enfants.Count == 0)
            return long.TryParse(section.Value, out var nombre) ? nombre : bool.TryParse(section.Value, out var oui) ? oui : (JsonNode?)section.Value;
        if (enfants.Select(e => e.Key).SequenceEqual(Enumerable.Range(0, enfants.Count).Select(i => i.ToString())))
            return new JsonArray(enfants.Select(Noeud).ToArray());
        return new JsonObject(enfants.Select(e => KeyValuePair.Create(e.Key, Noeud(e))));
    }

    public static void Main(string[] args) => Creer(args).Run();

    public static WebApplication Creer(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.AddSingleton<PlatformStub>();
        var app = builder.Build();
        var stub = app.Services.GetRequiredService<PlatformStub>();
        app.Lifetime.ApplicationStarted.Register(stub.CreerTables);

        app.MapPost("/api/auth/api_connector_workers.php", async (HttpRequest req, string action)
            => stub.Traiter(action, await req.ReadFromJsonAsync<JsonObject>() ?? new JsonObject(), $"{req.Scheme}://{req.Host}"));
        app.MapGet("/mise-a-jour", () => Results.File(Path.GetFullPath(stub._donnees["MiseAJour:Fichier"]!), "application/octet-stream"));

        app.MapGet("/api/v4/connector/images/manifest", (HttpRequest req) => stub.JetonValide(req.Headers["X-Sync-Token"])
            ? Results.Json(new JsonObject
            {
                ["base_id"] = stub._donnees.GetValue<int>("BaseId"),
                ["logo"] = stub.Images.TryGetValue("", out var logo) ? new JsonObject { ["source_hash"] = logo } : null,
                ["elements"] = new JsonObject(stub.Images.Where(i => i.Key != "").Select(i => KeyValuePair.Create(i.Key, (JsonNode?)i.Value)))
            })
            : Refus(401, "Jeton de synchronisation inconnu."));
        app.MapPost("/api/v4/connector/images/delete", async (HttpRequest req) =>
        {
            if (!stub.JetonValide(req.Headers["X-Sync-Token"])) return Refus(401, "Jeton de synchronisation inconnu.");
            var codes = (await req.ReadFromJsonAsync<JsonObject>())?["codes"]?.AsArray().Select(c => c!.ToString()) ?? [];
            return Results.Json(new JsonObject { ["deleted"] = codes.Count(c => stub.Images.TryRemove(c, out _)) });
        });
        app.MapPost("/api/v4/connector/images/{route}", async (HttpRequest req, string route) =>
        {
            if (!stub.JetonValide(req.Headers["X-Sync-Token"])) return Refus(401, "Jeton de synchronisation inconnu.");
            var form = await req.ReadFormAsync();
            var fichier = form.Files["file"];
            if (fichier == null || (route == "element") == string.IsNullOrEmpty(form["code"])) return Refus(400, "Envoi incomplet.");
            var code = route == "logo" ? "" : form["code"].ToString();
            var empreinte = form["source_hash"].ToString();
            var inchangee = stub.Images.TryGetValue(code, out var connue) && connue == empreinte;
            Directory.CreateDirectory(stub._dossierImages);
            var chemin = Path.Combine(stub._dossierImages, (code == "" ? "logo" : code) + Path.GetExtension(fichier.FileName));
            await using (var flux = File.Create(chemin)) await fichier.CopyToAsync(flux);
            stub.Images[code] = empreinte;
            return Results.Json(new JsonObject { ["status"] = inchangee ? "unchanged" : "stored", ["path"] = chemin, ["file_size"] = fichier.Length, ["transcoded"] = false });
        });

        // API Batigest Connect de la société : jeton puis clients et adresses.
        app.MapPost("/connect/token", async (HttpRequest req) =>
        {
            var b = await req.ReadFromJsonAsync<JsonObject>() ?? new JsonObject();
            if (Texte(b, "username") != stub._donnees["Connect:User"] || Texte(b, "password") != stub._donnees["Connect:Password"])
                return Refus(401, "invalid_grant");
            var jeton = Guid.NewGuid().ToString("N");
            stub._jetonsConnect[jeton] = true;
            return Results.Json(new JsonObject { ["access_token"] = jeton, ["token_type"] = "Bearer" });
        });
        var clients = app.MapGroup("/customers").AddEndpointFilter(async (context, next) =>
            stub._jetonsConnect.ContainsKey(context.HttpContext.Request.Headers.Authorization.ToString().Replace("Bearer ", ""))
                ? await next(context) : Refus(401, "Jeton Batigest Connect invalide."));
        clients.MapPost("", (JsonObject client) => stub.EnregistrerClient(Guid.NewGuid().ToString(), client));
        clients.MapPut("/{id}", (string id, JsonObject client) => stub.EnregistrerClient(id, client));
        clients.MapGet("/{id}/addresses", (string id) => stub.Clients.TryGetValue(id, out var c)
            ? Results.Json(c["addresses"] ?? new JsonArray()) : Refus(404, "Client inconnu."));
        clients.MapPut("/{id}/addresses/{adresse}", (string id, string adresse, JsonObject adr) => stub.Adresses(id, a =>
        {
            a.Remove(a.FirstOrDefault(x => Texte(x!.AsObject(), "id") == adresse));
            a.Add(adr);
        }));
        clients.MapDelete("/{id}/addresses/{adresse}", (string id, string adresse) => stub.Adresses(id, a => a.Remove(a.FirstOrDefault(x => Texte(x!.AsObject(), "id") == adresse))));
        return app;
    }

    private IResult EnregistrerClient(string id, JsonObject client)
    {
        client["addresses"] ??= Clients.TryGetValue(id, out var ancien) ? ancien["addresses"]?.DeepClone() : new JsonArray();
        Clients[id] = client;
        return Results.Json(new JsonObject { ["id"] = id });
    }

    private IResult Adresses(string id, Action<JsonArray> modifier)
    {
        if (!Clients.TryGetValue(id, out var client)) return Refus(404, "Client inconnu.");
        lock (client) modifier(client["addresses"]!.AsArray());
        return Results.Json(new JsonObject { ["id"] = id });
    }

    /// <summary>Actions du connecteur, toutes sur le même point d'entrée (?action=…).</summary>
    public IResult Traiter(string action, JsonObject b, string adresse)
    {
        var jeton = Texte(b, "sync_token");
        var session = Texte(b, "session_token");
        switch (action)
        {
            case "login":
                if (Texte(b, "email") != _donnees["Email"] || Texte(b, "password") != _donnees["Password"])
                    return Refus(401, "Adresse e-mail ou mot de passe incorrect.");
                var nouvelle = Guid.NewGuid().ToString("N");
                Sessions[nouvelle] = true;
                return Results.Json(new JsonObject { ["session_token"] = nouvelle, ["user"] = Utilisateur() });
            case "logout":
                Sessions.TryRemove(session ?? "", out _);
                return Succes();
            case "validate_session":
                return SessionValide(session) ? Results.Json(new JsonObject { ["user"] = Utilisateur() }) : Refus(401, "Session expirée.");
            case "databases":
                if (!SessionValide(session)) return Refus(401, "Session expirée.");
                return Results.Json(new JsonObject
                {
                    ["databases"] = new JsonArray(new JsonObject
                    {
                        ["id"] = _donnees.GetValue<int>("BaseId"),
                        ["label"] = _donnees["BaseLabel"],
                        ["is_locked"] = _posteAssocie != null,
                        ["is_locked_by_this_machine"] = _posteAssocie != null && _posteAssocie == Texte(b, "machine_name"),
                        ["machine_name"] = _posteAssocie
                    }),
                    ["max_databases"] = _donnees.GetValue<int>("MaxDatabases")
                });
            case "map_database":
                if (!SessionValide(session)) return Refus(401, "Session expirée.");
                if (Texte(b, "base_id") != _donnees["BaseId"]) return Refus(404, "Base cloud inconnue.");
                if (_posteAssocie != null && _posteAssocie != Texte(b, "machine_name")) return Refus(409, "Base verrouillée sur une autre machine.");
                _posteAssocie = Texte(b, "machine_name");
                return Results.Json(Association(null));
            case "migrate_license":
                return Refus(404, "Clé de licence inconnue.");
            case "check_license":
                return Refus(401, "Clé de licence inconnue.");
            case "update_check":
                var derniere = _donnees["MiseAJour:Version"]!;
                var fichier = _donnees["MiseAJour:Fichier"];
                if (!JetonValide(jeton)) return Refus(401, "Jeton de synchronisation inconnu.");
                if (string.IsNullOrEmpty(fichier) || Version.Parse(derniere) <= Version.Parse(Texte(b, "current_version")!))
                    return Results.Json(new JsonObject { ["status"] = "up_to_date", ["latest_version"] = derniere });
                using (var flux = File.OpenRead(Path.GetFullPath(fichier)))
                    return Results.Json(new JsonObject
                    {
                        ["status"] = "update_available",
                        ["latest_version"] = derniere,
                        ["download_url"] = adresse + "/mise-a-jour",
                        ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(flux))
                    });
        }

        if (!JetonValide(jeton)) return Refus(401, "Jeton de synchronisation inconnu.");
        Rapports[action] = b;
        switch (action)
        {
            case "sync_auth":
                if (!string.IsNullOrEmpty(session) && !SessionValide(session))
                    return Results.Json(new JsonObject { ["status"] = "error", ["reason"] = "session_invalid" }, statusCode: 403);
                return Results.Json(AccesBase());
            case "force_ack":
                _forceRemote = 0;
                return Succes();
            case "heartbeat":
                Commandes.TryDequeue(out var commande);
                return Results.Json(new JsonObject { ["next_poll_seconds"] = 60, ["is_under_control"] = false, ["command"] = commande });
            case "command_response":
                Reponses[b["command_id"]!.GetValue<long>()] = b.DeepClone();
                return Succes();
            case "sync_catalog":
                return Results.Json(new JsonObject { ["available"] = false, ["version"] = _donnees.GetValue<int>("CatalogVersion"), ["changed"] = false });
            case "update_version" or "last_sync" or "modules_status" or "api_status" or "control_state":
                return Succes();
            default:
                return Refus(404, "Action inconnue : " + action);
        }
    }

    /// <summary>Crée les tables que le site tient dans la base MySQL de la société.</summary>
    public void CreerTables()
    {
        try
        {
            using var connexion = new MySqlConnection(ChaineMySql());
            connexion.Open();
            using var commande = new MySqlCommand(
                "CREATE TABLE IF NOT EXISTS DorvaTraSync (id BIGINT AUTO_INCREMENT PRIMARY KEY, table_name VARCHAR(128) NOT NULL, " +
                "row_id_string VARCHAR(255) NOT NULL, operation CHAR(1) NOT NULL, timestamp DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6));" +
                "CREATE TABLE IF NOT EXISTS DevisTempEnvoi (Code VARCHAR(64) NOT NULL PRIMARY KEY, Statut VARCHAR(16) NOT NULL, Jeton VARCHAR(64) NOT NULL, " +
                "Bcd LONGBLOB NULL, DateValidation DATETIME NULL, DateDepot DATETIME NULL, DateIntegration DATETIME NULL, DateEtat DATETIME NULL, " +
                "Erreur VARCHAR(500) NULL, DateErreur DATETIME NULL);", connexion);
            commande.ExecuteNonQuery();
            _logger.LogInformation("Tables DorvaTraSync et DevisTempEnvoi prêtes dans {db}.", connexion.Database);
        }
        catch (MySqlException ex)
        {
            _logger.LogWarning("Base MySQL injoignable, tables non créées : {error}", ex.Message);
        }
    }

    public string ChaineMySql() => new MySqlConnectionStringBuilder
    {
        Server = _donnees["MySql:Server"],
        Port = _donnees.GetValue<uint>("MySql:Port"),
        Database = _donnees["MySql:Database"],
        UserID = _donnees["MySql:User"],
        Password = _donnees["MySql:Password"]
    }.ConnectionString;

    private JsonObject AccesBase() => new()
    {
        ["status"] = "success",
        ["db_name"] = _donnees["MySql:Database"],
        ["db_server"] = _donnees["MySql:Server"],
        ["db_port"] = _donnees.GetValue<int>("MySql:Port"),
        ["db_user"] = _donnees["MySql:User"],
        ["db_password"] = _donnees["MySql:Password"],
        ["licence_id"] = _donnees.GetValue<int>("LicenceId"),
        ["force_statut"] = _forceRemote == 1 ? 0 : 1,
        ["force_remote"] = _forceRemote,
        ["catalog_version"] = _donnees.GetValue<int>("CatalogVersion")
    };

    private JsonObject Association(string? session) => new()
    {
        ["sync_token"] = _donnees["SyncToken"],
        ["base_id"] = _donnees.GetValue<int>("BaseId"),
        ["label"] = _donnees["BaseLabel"],
        ["session_token"] = session
    };

    private JsonObject Utilisateur() => new()
    {
        ["email"] = _donnees["Email"],
        ["display_name"] = _donnees["DisplayName"],
        ["licence_id"] = _donnees.GetValue<int>("LicenceId"),
        ["max_databases"] = _donnees.GetValue<int>("MaxDatabases")
    };

    private bool JetonValide(string? jeton) => !string.IsNullOrEmpty(jeton) && jeton == _donnees["SyncToken"];
    private bool SessionValide(string? session) => !string.IsNullOrEmpty(session) && Sessions.ContainsKey(session);
    private static string? Texte(JsonObject b, string cle) => b[cle]?.ToString();
    private static IResult Succes() => Results.Json(new JsonObject { ["status"] = "success" });
    private static IResult Refus(int code, string erreur) => Results.Json(new JsonObject { ["status"] = "error", ["error"] = erreur }, statusCode: code);
}
