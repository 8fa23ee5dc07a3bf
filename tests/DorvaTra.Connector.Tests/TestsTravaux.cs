/*
 * Integration tests that each run one connector job through the services wired by Program,
 * resolved from the shared Banc fixture. The jobs covered are the hosted workers, quote export,
 * logo sync, legacy licence migration, the sync catalog fallback and update download. Each test
 * checks its outcome in what the fake platform recorded (reports, command responses, images), in
 * MySQL rows or in files on disk. Because every test shares one fixture instance, the test that
 * edits settings removes its changes at the end.
 */
using System.Text;
using DorvaTra.Connector.Core.Batigest;
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Services;
using DorvaTra.Connector.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MySql.Data.MySqlClient;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace DorvaTra.Connector.Tests;

/// <summary>Un test par travail, par les classes que le service câble.</summary>
[Collection("Banc")]
public class TestsTravaux(Banc banc)
{
    [Fact]
    public async Task Le_service_demarre_s_authentifie_et_repond_aux_commandes_de_maintenance()
    {
        // Both worker types must be registered as hosted services, and all of them are started so
        // the auth report and the answer to maintenance command 1 can reach the platform.
        var travailleurs = banc.Services.GetServices<IHostedService>().ToList();
        Assert.Contains(travailleurs, t => t is Worker);
        Assert.Contains(travailleurs, t => t is MaintenanceWorker);
        foreach (var t in travailleurs) await t.StartAsync(CancellationToken.None);
        try
        {
            // Polls every 500 ms for up to 60 s until both the "sync_auth" report and a response
            // to command 1 exist. If the deadline passes, the asserts below fail instead of the
            // test hanging.
            var limite = DateTime.UtcNow.AddSeconds(60);
            while (!(banc.Plateforme.Rapports.ContainsKey("sync_auth") && banc.Plateforme.Reponses.ContainsKey(1)) && DateTime.UtcNow < limite)
                await Task.Delay(500);
            Assert.True(banc.Plateforme.Rapports.ContainsKey("sync_auth"));
            // The response JSON must carry a success field set to true.
            Assert.True(banc.Plateforme.Reponses[1]!["success"]!.GetValue<bool>());
        }
        finally
        {
            // The 5-second token bounds shutdown, and the finally block stops the workers even
            // when an assertion above failed.
            using var arret = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            foreach (var t in travailleurs) await t.StopAsync(arret.Token);
        }
    }

    [Fact]
    public async Task Les_devis_valides_sont_deposes_dans_le_dossier_Batigest_et_marques_deposes()
    {
        await using var mysql = await banc.MySqlAsync();
        // Encodes a single BCD document with code "DV-T1" and type "D" as the payload stored in
        // the row.
        var bcd = BcdExportFile.Ecrire([new BcdExportFile.Document("DV-T1", "D", "<DOCUMENT CODEDOC=\"DV-T1\" TYPEDOC=\"D\"><LIGNE/></DOCUMENT>")]);
        // Deleting first lets the insert run again against a database left by earlier runs, and
        // the row starts in status 'a_deposer' with a validation date.
        await using (var insertion = new MySqlCommand(
            "DELETE FROM DevisTempEnvoi WHERE Code = @code; INSERT INTO DevisTempEnvoi (Code, Statut, Jeton, Bcd, DateValidation) VALUES (@code, 'a_deposer', 'j1', @bcd, NOW())", mysql))
        {
            insertion.Parameters.AddWithValue("@code", "DV-T1");
            insertion.Parameters.AddWithValue("@bcd", bcd);
            await insertion.ExecuteNonQueryAsync();
        }

        // One export cycle on the same connection; the test expects it to write the file and move
        // the row to "depose".
        await banc.Services.GetRequiredService<DevisExportService>().RunCycleAsync(mysql, Banc.Base, CancellationToken.None);

        // Parses the file at the export path for this base to confirm the quote landed in it.
        var fichier = BcdExportFile.Lire(await File.ReadAllBytesAsync(DevisExportService.ExportPath(Banc.Base)));
        Assert.Contains(fichier, d => d.Code == "DV-T1");
        await using var lecture = new MySqlCommand("SELECT Statut FROM DevisTempEnvoi WHERE Code = 'DV-T1'", mysql);
        Assert.Equal("depose", await lecture.ExecuteScalarAsync());
    }

    [Fact]
    public async Task Le_logo_de_la_societe_est_converti_et_envoye_une_seule_fois()
    {
        // A 16×16 solid-colour JPEG saved as LogoSte.jpg in the company folder serves as the
        // source logo.
        using (var image = new Image<Rgba32>(16, 16, new Rgba32(200, 30, 30)))
            await image.SaveAsJpegAsync(Path.Combine(BatigestPaths.CompanyFolder(Banc.Base), "LogoSte.jpg"));
        var images = banc.Services.GetRequiredService<ImageSyncService>();
        var uuid = await banc.Services.GetRequiredService<SystemInfoService>().GetMachineUuidAsync();

        // The first sync returns true and the platform stores an image, while a second call with
        // the same logo returns false, so an unchanged logo is not sent again.
        Assert.True(await images.SyncLogoAsync(null, banc.Societe, uuid));
        Assert.True(banc.Plateforme.Images.ContainsKey(""));
        Assert.False(await images.SyncLogoAsync(null, banc.Societe, uuid));
    }

    [Fact]
    public async Task L_ancienne_cle_de_licence_est_refusee_et_les_reglages_restent_sans_jeton()
    {
        var config = banc.Services.GetRequiredService<ConfigService>();
        // Adds a licence key and a company without a sync token, which makes the legacy migration
        // path applicable.
        await config.MutateAsync(s =>
        {
            s.LicenseKey = "CLE-LICENCE-QUELCONQUE";
            s.Companies.Add(new CompanyConfig { DatabaseName = "BTG_DOS_ANCIENNE" });
            return true;
        });
        var reglages = await config.LoadConfigAsync();

        // The fake platform does not know this key, so migration fails and the direct API call
        // reports the unknown-key error.
        Assert.False(await banc.Services.GetRequiredService<LegacyMigrationService>().TryMigrateAsync(reglages));
        var (reussi, _, erreur) = await banc.Services.GetRequiredService<ApiService>().MigrateLegacyLicenseAsync("CLE-LICENCE-QUELCONQUE", "BTG_DOS_ANCIENNE");
        Assert.False(reussi);
        Assert.Equal("Clé de licence inconnue.", erreur);

        // Reloading from storage checks that the failure persisted nothing: the token stays null
        // or empty and the migration flag stays unset.
        var relus = await config.LoadConfigAsync();
        Assert.Empty(relus.Companies.Single(c => c.DatabaseName == "BTG_DOS_ANCIENNE").SyncToken ?? "");
        Assert.False(relus.LegacyMigrationDone);
        // Removes the key and the test company so later tests on the shared fixture start from the
        // same settings.
        await config.MutateAsync(s => { s.LicenseKey = null; return s.Companies.RemoveAll(c => c.DatabaseName == "BTG_DOS_ANCIENNE"); });
    }

    [Fact]
    public async Task Sans_catalogue_de_la_plateforme_la_liste_embarquee_reste_en_usage()
    {
        var catalogues = banc.Services.GetRequiredService<SyncCatalogService>();

        // Without a catalog from the platform, refresh returns false and the table order stays
        // that of the embedded seed.
        Assert.False(await catalogues.RefreshIfNeededAsync(Banc.Base, Banc.Jeton, 3, Worker.ConnectorVersion, "12.1"));
        Assert.Equal(SyncCatalogSeed.Build().OrderedTableNames(), catalogues.For(Banc.Base).OrderedTableNames());
    }

    [Fact]
    public async Task La_mise_a_jour_annoncee_est_telechargee_et_son_empreinte_verifiee()
    {
        var installeur = Path.Combine(banc.Racine, "installeur.exe");
        await File.WriteAllTextAsync(installeur, "installeur " + Guid.NewGuid());
        // Starts a separate platform announcing version 9.9.9 with this installer, then builds a
        // fresh container whose config points at it.
        var (_, adresse) = await banc.DemarrerAsync("--Plateforme:MiseAJour:Version=9.9.9", $"--Plateforme:MiseAJour:Fichier={installeur}");
        var services = new ServiceCollection().AddLogging();
        Program.AjouterServices(services, await banc.ConfigAsync(adresse, "config-maj.json"));
        await using var fournisseur = services.BuildServiceProvider();

        // After the update check, the temporary DorvaTraUpdate.exe must have exactly the
        // installer's content.
        await fournisseur.GetRequiredService<UpdaterService>().CheckAndApplyUpdateAsync(Worker.ConnectorVersion, Banc.Jeton);

        // Seul un fichier dont l'empreinte correspond reste dans le dossier temporaire.
        Assert.Equal(await File.ReadAllTextAsync(installeur), await File.ReadAllTextAsync(Path.Combine(Path.GetTempPath(), "DorvaTraUpdate.exe")));
    }
}
