/*
 * Tests of single rules and error paths against the shared fixture. They cover the sync-auth
 * answers from the stub platform, an unreachable address, two maintenance commands, private
 * SyncService members reached by reflection (journal compaction, column mapping, key rewriting),
 * the settings round trip, hardware id filtering, company folder naming, quote files, and when
 * migration is needed.
 */
using System.Data;
using System.Reflection;
using System.Text;
using System.Text.Json;
using DorvaTra.Connector.Core.Batigest;
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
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

        // The stub does not check an empty session, so the known token alone yields success. An
        // unknown token gets 401. A non-empty session that the stub never issued gets 403 with the
        // reason session_invalid.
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
        // Port 9 on the loopback address is expected to refuse connections; the call must then
        // report a status code of 0 rather than throw.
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

        // The right password must succeed, and the wrong one must report the 401 from the token
        // endpoint under status_code.
        Assert.True((await maintenance.ExecuteAsync(Commande("api"), CancellationToken.None)).Success);
        var refus = await maintenance.ExecuteAsync(Commande("faux"), CancellationToken.None);
        Assert.Equal((false, 401), (refus.Success, (int)refus.Result["status_code"]!));
    }

    [Fact]
    public async Task La_commande_UpdateConfig_refuse_une_cle_que_Apply_ne_lirait_pas()
    {
        var refus = await banc.Services.GetRequiredService<MaintenanceService>().ExecuteAsync(new MaintenanceCommand
        {
            Id = 8, Action = "UpdateConfig",
            Payload = JsonSerializer.SerializeToElement(new { settings = new Dictionary<string, int> { ["Log_Level"] = 4 } })
        }, CancellationToken.None);
        // Log_Level must be refused as a key Apply would not read, so Success has to be false.
        Assert.False(refus.Success);
    }

    /// <summary>
    /// Calls a non-public instance or static method of SyncService by name, with a null target for
    /// static methods. The result is cast unchecked, so a renamed method fails with a
    /// NullReferenceException.
    /// </summary>
    private static T Prive<T>(object? cible, string methode, params object?[] arguments) =>
        (T)typeof(SyncService).GetMethod(methode, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(cible, arguments)!;

    [Fact]
    public void Le_journal_compacte_rejoue_une_mise_a_jour_apres_le_parent_qu_elle_designe()
    {
        SyncLogEntry E(int id, string table, string cle, string op) => new() { Id = id, TableName = table, RowIdString = cle, Operation = op };
        var compacte = Prive<List<SyncLogEntry>>(null, "CompactSyncLogEntries", new List<SyncLogEntry>
        {
            E(1, "Interv", "A", "U"), E(2, "ClientDef", "P", "I"), E(3, "Interv", "A", "U"),
            E(4, "Devis", "D", "I"), E(5, "DevisLigne", "D\t1", "I"), E(6, "Devis", "D", "U")
        });
        // Traced: the two updates of Interv A collapse into one, which lands after ClientDef P at
        // the place of the later entry (id 3). Devis D's insert and then update collapse into a
        // single insert kept at id 4, ahead of its line D\t1.
        Assert.Equal(["P:I", "A:U", "D:I", "D\t1:I"], compacte.Select(e => $"{e.RowIdString}:{e.Operation}"));
    }

    [Fact]
    public void Le_schema_distant_reprend_le_type_de_chaque_colonne_SQL_Server()
    {
        var table = new DataTable();
        foreach (var nom in new[] { "COLUMN_NAME", "DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH", "IS_NULLABLE", "NUMERIC_PRECISION", "NUMERIC_SCALE", "IsIdentity" })
            table.Columns.Add(nom, typeof(object));
        table.Rows.Add("Qte", "smallint", DBNull.Value, "YES", 5, 0, 0);
        table.Rows.Add("Prix", "decimal", DBNull.Value, "NO", 18, 4, 0);
        table.Rows.Add("Notes", "varchar", -1, "YES", DBNull.Value, DBNull.Value, 0);
        // ColumnInfo is a private nested type built from one reader row, true and null; its
        // Definition property gives the MySQL column text.
        var colonne = typeof(SyncService).GetNestedType("ColumnInfo", BindingFlags.NonPublic)!;
        var definitions = new List<string>();
        using var lecteur = table.CreateDataReader();
        while (lecteur.Read()) definitions.Add((string)colonne.GetProperty("Definition")!.GetValue(Activator.CreateInstance(colonne, lecteur, true, null))!);
        // Expected: smallint keeps its type, decimal keeps precision 18 and scale 4 with NO turned
        // into NOT NULL, and varchar with length -1 (unbounded) becomes LONGTEXT.
        Assert.Equal(["`Qte` SMALLINT NULL", "`Prix` DECIMAL(18, 4) NOT NULL", "`Notes` LONGTEXT NULL"], definitions);
    }

    [Fact]
    public async Task Le_decalage_d_un_code_distant_reecrit_les_cles_du_journal_caractere_par_caractere()
    {
        await using var mysql = await banc.MySqlAsync();
        async Task Executer(string sql) { await using var commande = new MySqlCommand(sql, mysql); await commande.ExecuteNonQueryAsync(); }
        // Journal keys join their parts with a tab. The second row differs from É_1 only by A in
        // place of _, and the third row holds É_1 as its middle part.
        await Executer("CREATE TABLE Interv (Code VARCHAR(20) PRIMARY KEY); CREATE TABLE IntervLigne (CodeDoc VARCHAR(20)); CREATE TABLE SuiviMO (CodeIntervention VARCHAR(20)); " +
            "INSERT INTO Interv VALUES ('É_1'); INSERT INTO DorvaTraSync (table_name, row_id_string, operation) VALUES ('IntervLigne', 'É_1\t3', 'I'), ('IntervLigne', 'ÉA1\t4', 'I'), ('SuiviMO', 'é\tÉ_1\t5', 'I')");
        try
        {
            // Moving Code from É_1 to IN9 must rewrite only parts exactly equal to É_1. ÉA1 would
            // match under SQL LIKE, where _ stands for any single character, so it must stay
            // unchanged.
            await Prive<Task>(banc.Services.GetRequiredService<SyncService>(), "ShiftRemoteIdAsync", mysql, "Interv", "Code", "É_1", "IN9", null);
            var cles = new List<string>();
            await using var lecture = new MySqlCommand("SELECT row_id_string FROM DorvaTraSync WHERE table_name IN ('IntervLigne', 'SuiviMO') ORDER BY id", mysql);
            await using (var lecteur = await lecture.ExecuteReaderAsync())
                while (await lecteur.ReadAsync()) cles.Add(lecteur.GetString(0));
            Assert.Equal(["IN9\t3", "ÉA1\t4", "é\tIN9\t5"], cles);
        }
        finally
        {
            // Runs even when the assertion fails, so the tables and journal rows do not leak into
            // other tests on the shared database.
            await Executer("DROP TABLE Interv, IntervLigne, SuiviMO; DELETE FROM DorvaTraSync WHERE table_name IN ('IntervLigne', 'SuiviMO')");
        }
    }

    [Fact]
    public async Task Les_parametres_enregistres_sont_ceux_que_le_service_relit()
    {
        var config = new ConfigService(Path.Combine(banc.Racine, "partage-ui.json"));
        var reglages = new AppSettings { LogLevel = 4, ApiUrl = "http://127.0.0.1:5080", Companies = { banc.Societe.Clone() } };
        // One cell of the schedule grid is switched off to check that the grid survives the round
        // trip.
        reglages.Schedule[2][13] = false;
        await config.SaveConfigAsync(reglages);

        var relus = await config.LoadConfigAsync();
        Assert.Equal((4, "http://127.0.0.1:5080", Banc.Jeton, false), (relus.LogLevel, relus.ApiUrl, relus.Companies[0].SyncToken, relus.Schedule[2][13]));
        Assert.Contains("\"sync_token\"", await File.ReadAllTextAsync(Path.Combine(banc.Racine, "partage-ui.json")));
    }

    [Fact]
    public void Les_identifiants_materiels_factices_sont_refuses()
    {
        // The all-zero and all-F forms count as placeholders and are refused; a normally formed
        // value is accepted.
        Assert.False(SystemInfoService.IsValidUuid("N/A"));
        Assert.False(SystemInfoService.IsValidUuid("00000000-0000-0000-0000-000000000000"));
        Assert.False(SystemInfoService.IsValidUuid("ffffffff-ffff-ffff-ffff-ffffffffffff"));
        Assert.True(SystemInfoService.IsValidUuid("4C4C4544-0042-3510-8052-B7C04F4E4D32"));
    }

    [Fact]
    public void Le_dossier_de_la_societe_se_deduit_du_nom_de_la_base()
    {
        // Two worked cases: a_b_c_d gives c_d and x_y gives y.
        Assert.Equal("c_d", BatigestPaths.CompanyFolderName("a_b_c_d"));
        Assert.Equal("y", BatigestPaths.CompanyFolderName("x_y"));
    }

    [Fact]
    public void Un_fichier_de_devis_doit_tenir_exactement_un_document_sous_EXPDOCVTE()
    {
        var deux = BcdExportFile.Ecrire([
            new BcdExportFile.Document("A", "D", "<DOCUMENT CODEDOC=\"A\"></DOCUMENT>"),
            new BcdExportFile.Document("B", "D", "<DOCUMENT CODEDOC=\"B\"></DOCUMENT>")]);
        // Content written with two documents must be rejected by DocumentUnique, and bytes whose
        // root is not EXPDOCVTE must be rejected by Lire.
        Assert.Throws<BcdFormatException>(() => BcdExportFile.DocumentUnique(deux));
        Assert.Throws<BcdFormatException>(() => BcdExportFile.Lire(Encoding.Latin1.GetBytes("<AUTRE/>")));
    }

    [Fact]
    public void La_reprise_ne_concerne_que_les_societes_nommees_sans_jeton_sous_une_cle()
    {
        var societe = new CompanyConfig { DatabaseName = "BTG_DOS_X" };
        // Migration is needed only when a license key is set and a company has a database name.
        // None of these companies carries a sync token.
        Assert.False(LegacyMigrationService.NeedsMigration(new AppSettings { Companies = { societe } }));
        Assert.True(LegacyMigrationService.NeedsMigration(new AppSettings { LicenseKey = "CLE", Companies = { societe } }));
        Assert.False(LegacyMigrationService.NeedsMigration(new AppSettings { LicenseKey = "CLE", Companies = { new CompanyConfig() } }));
    }
}
