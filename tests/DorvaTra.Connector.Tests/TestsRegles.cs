using System.Text;
using System.Text.Json;
using DorvaTra.Connector.Core.Batigest;
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DorvaTra.Connector.Tests;

/// <summary>Règles et chemins d'erreur sur lesquels les travaux reposent.</summary>
[Collection("Banc")]
public class TestsRegles(Banc banc)
{
    [Fact]
    public async Task Le_controle_de_synchronisation_distingue_jeton_inconnu_et_session_fermee()
    {
        var api = banc.Services.GetRequiredService<ApiService>();
        var uuid = Guid.NewGuid().ToString();

        var (code, reponse) = await api.CheckSyncAuthAsync(Banc.Jeton, uuid, "");
        Assert.Equal((200, "success", "dorvatra"), (code, reponse!.Status, reponse.DbName));

        (code, reponse) = await api.CheckSyncAuthAsync("jeton-revoque", uuid, "");
        Assert.Equal((401, "error"), (code, reponse!.Status));

        (code, reponse) = await api.CheckSyncAuthAsync(Banc.Jeton, uuid, "session-fermee");
        Assert.Equal((403, "session_invalid"), (code, reponse!.Reason));
    }

    [Fact]
    public async Task Une_plateforme_injoignable_rend_le_code_0()
    {
        var config = await banc.ConfigAsync("http://127.0.0.1:9", "config-injoignable.json");
        var api = new ApiService(banc.Services.GetRequiredService<IHttpClientFactory>(),
            banc.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ApiService>>(), config);

        Assert.Equal(0, (await api.CheckSyncAuthAsync(Banc.Jeton, "uuid", null)).Item1);
    }

    [Fact]
    public async Task La_commande_TestApi_obtient_un_jeton_de_Batigest_Connect_ou_signale_le_refus()
    {
        var maintenance = banc.Services.GetRequiredService<MaintenanceService>();
        MaintenanceCommand Commande(string motDePasse) => new()
        {
            Id = 7, Action = "TestApi",
            Payload = JsonSerializer.SerializeToElement(new { api_user = "api", api_password = motDePasse, database_name = Banc.Base })
        };

        Assert.True((await maintenance.ExecuteAsync(Commande("api"), CancellationToken.None)).Success);
        var refus = await maintenance.ExecuteAsync(Commande("faux"), CancellationToken.None);
        Assert.Equal((false, 401), (refus.Success, (int)refus.Result["status_code"]!));
    }

    [Fact]
    public async Task Les_parametres_enregistres_sont_ceux_que_le_service_relit()
    {
        var config = new ConfigService(Path.Combine(banc.Racine, "partage-ui.json"));
        var reglages = new AppSettings { LogLevel = 4, ApiUrl = "http://127.0.0.1:5080", Companies = { banc.Societe.Clone() } };
        reglages.Schedule[2][13] = false;
        await config.SaveConfigAsync(reglages);

        var relus = await config.LoadConfigAsync();
        Assert.Equal((4, "http://127.0.0.1:5080", Banc.Jeton, false), (relus.LogLevel, relus.ApiUrl, relus.Companies[0].SyncToken, relus.Schedule[2][13]));
        Assert.Contains("\"sync_token\"", await File.ReadAllTextAsync(Path.Combine(banc.Racine, "partage-ui.json")));
    }

    [Fact]
    public void Les_identifiants_materiels_factices_sont_refuses()
    {
        Assert.False(SystemInfoService.IsValidUuid("N/A"));
        Assert.False(SystemInfoService.IsValidUuid("00000000-0000-0000-0000-000000000000"));
        Assert.False(SystemInfoService.IsValidUuid("ffffffff-ffff-ffff-ffff-ffffffffffff"));
        Assert.True(SystemInfoService.IsValidUuid("4C4C4544-0042-3510-8052-B7C04F4E4D32"));
    }

    [Fact]
    public void Le_dossier_de_la_societe_se_deduit_du_nom_de_la_base()
    {
        Assert.Equal("c_d", BatigestPaths.CompanyFolderName("a_b_c_d"));
        Assert.Equal("y", BatigestPaths.CompanyFolderName("x_y"));
    }

    [Fact]
    public void Un_fichier_de_devis_doit_tenir_exactement_un_document_sous_EXPDOCVTE()
    {
        var deux = BcdExportFile.Ecrire([
            new BcdExportFile.Document("A", "D", "<DOCUMENT CODEDOC=\"A\"></DOCUMENT>"),
            new BcdExportFile.Document("B", "D", "<DOCUMENT CODEDOC=\"B\"></DOCUMENT>")]);
        Assert.Throws<BcdFormatException>(() => BcdExportFile.DocumentUnique(deux));
        Assert.Throws<BcdFormatException>(() => BcdExportFile.Lire(Encoding.Latin1.GetBytes("<AUTRE/>")));
    }

    [Fact]
    public void La_reprise_ne_concerne_que_les_societes_nommees_sans_jeton_sous_une_cle()
    {
        var societe = new CompanyConfig { DatabaseName = "BTG_DOS_X" };
        Assert.False(LegacyMigrationService.NeedsMigration(new AppSettings { Companies = { societe } }));
        Assert.True(LegacyMigrationService.NeedsMigration(new AppSettings { LicenseKey = "CLE", Companies = { societe } }));
        Assert.False(LegacyMigrationService.NeedsMigration(new AppSettings { LicenseKey = "CLE", Companies = { new CompanyConfig() } }));
    }
}
