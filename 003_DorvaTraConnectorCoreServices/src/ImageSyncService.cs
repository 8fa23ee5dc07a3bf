using System.Collections.Concurrent;
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Models.Api;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace DorvaTra.Connector.Core.Services;

/// <summary>
/// Remontée des images vers la plateforme (logo de société + photos d'articles).
///
/// Le connecteur n'envoie rien à l'aveugle : le serveur fournit un manifeste
/// (condensé de chaque fichier qu'il connaît), le connecteur compare ces condensés
/// à ceux qu'il calcule localement ; seules les divergences déclenchent un envoi.
///
/// Aucune écriture dans Batigest : la base SQL Server de la société n'est que lue,
/// le logo et les photos sont lus là où ils se trouvent déjà.
///
/// Le logo est converti en WebP côté connecteur quand c'est possible ; sinon le
/// fichier part tel quel. Une image convertie côté serveur est signalée au journal.
/// </summary>
public class ImageSyncService
{
    private static readonly TimeSpan ManifestTtl = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Nom du fichier du logo, cherché à la racine du dossier de la société quand
    /// DefSte.Logo ne donne pas de fichier existant.
    /// </summary>
    private const string LogoFileName = "LogoSte.jpg";

    /// <summary>
    /// Rythme auquel le logo est revalidé même sans job qui le signale. Le logo vit
    /// dans DefSte ; ce balayage permet aussi de rattraper un logo remplacé en dehors
    /// de Batigest.
    /// </summary>
    private static readonly TimeSpan LogoSweepInterval = TimeSpan.FromHours(1);

    /// <summary>Taille maximale d'un lot de retraits envoyé à l'API.</summary>
    private const int DeleteBatchSize = 500;

    /// <summary>
    /// Un IN(…) SQL ne peut pas dépasser 2100 paramètres : on découpe les requêtes
    /// de lecture du catalogue en tranches bien en deçà de cette limite.
    /// </summary>
    private const int SqlInChunkSize = 500;

    /// <summary>Nombre maximal de refus d'article détaillés dans le journal du compte rendu.</summary>
    private const int RefusalTraceLimit = 10;

    /// <summary>
    /// Manifestes mis en cache par jeton de synchronisation. Partagé par toutes les
    /// instances du service : chaque job crée une portée de services fraîche, le
    /// cache ne doit donc pas vivre dans l'instance.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedManifest> _manifests = new();

    /// <summary>
    /// Date du dernier balayage de contrôle du logo, par jeton (voir
    /// <see cref="LogoSweepInterval"/>). Partagé comme le cache ci-dessus : les instances
    /// du service sont jetées à chaque job, le compteur ne doit pas leur être propre.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> _lastLogoSweep = new();

    /// <summary>Issue d'un envoi, distincte du succès pour rester visible dans le bilan.</summary>
    private enum UploadOutcome { Sent, Unchanged, Refused }

    private readonly ApiService _apiService;
    private readonly ImageConversionService _converter;
    private readonly ILogger<ImageSyncService> _logger;

    public ImageSyncService(
        ApiService apiService,
        ImageConversionService converter,
        ILogger<ImageSyncService> logger)
    {
        _apiService = apiService;
        _converter = converter;
        _logger = logger;
    }

    /// <summary>
    /// Point d'entrée appelé après la remontée des métadonnées.
    ///
    /// L'appelant passe SA connexion SQL Server, déjà ouverte : le connecteur ne
    /// ferme jamais une connexion qu'il ne possède pas.
    ///
    /// <paramref name="changedElementCodes"/> porte les codes touchés par le capteur.
    /// Quand il est fourni, seuls ces codes sont examinés. Quand il est absent, une
    /// passe complète réconcilie tout le catalogue, retraits compris.
    /// </summary>
    public async Task<ImageSyncReport> RunCycleAsync(
        SqlConnection mssqlConnection,
        CompanyConfig company,
        string machineUuid,
        IReadOnlyCollection<string> changedTables,
        IReadOnlyCollection<string>? changedElementCodes,
        CancellationToken cancellationToken = default)
    {
        var report = new ImageSyncReport();
        if (string.IsNullOrWhiteSpace(company.SyncToken))
            return report;

        bool fullPass = changedElementCodes == null;

        // Le logo fait partie du bilan image : un échec ici ne doit pas masquer le
        // résultat des photos d'articles ci-dessous.
        //
        // Déclenchement : job complet, table DefSte touchée ou balayage de contrôle
        // arrivé à échéance (voir IsLogoSweepDue).
        if (fullPass || changedTables.Contains("DefSte", StringComparer.OrdinalIgnoreCase)
            || IsLogoSweepDue(company.SyncToken))
        {
            try
            {
                if (await SyncLogoAsync(mssqlConnection, company, machineUuid, null, cancellationToken))
                    report.LogoUploaded = true;
                // The sweep time is stored only when the logo step completes without throwing, so
                // a failure leaves the sweep due again on the next job.
                _lastLogoSweep[company.SyncToken] = DateTime.UtcNow;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Remontée du logo impossible pour {db}.", company.DatabaseName);
                report.Failed++;
            }
        }

        if (!company.SyncElementImages)
            return report;

        // ElementDef est la seule table qui porte les chemins d'image des articles.
        if (!fullPass && !changedTables.Contains("ElementDef", StringComparer.OrdinalIgnoreCase))
            return report;

        var images = await SyncElementImagesAsync(mssqlConnection, company, machineUuid, changedElementCodes,
            null, cancellationToken);
        report.Merge(images);
        return report;
    }

    /// <summary>
    /// Synchronisation complète du catalogue d'images, déclenchée à la demande.
    /// Lit les chemins logo/photos d'articles de la base et les envoie, en traçant
    /// chaque étape dans le journal de synchronisation.
    /// </summary>
    public async Task<ImageSyncReport> RunFullPassAsync(
        DatabaseConfig databaseConfig,
        CompanyConfig company,
        string machineUuid,
        IProgress<SyncProgressReport>? progress,
        CancellationToken cancellationToken = default)
    {
        var report = new ImageSyncReport();

        // Bilan initial, en journal uniquement.
        Trace(progress, "Images : plateforme = https://app.platform.example");
        Trace(progress,
            $"Images : société = {company.DatabaseName}, machine = {machineUuid}, " +
            $"jeton = {Describe(company.SyncToken)}, " +
            $"photos d'articles = {(company.SyncElementImages ? "oui" : "non")}");

        if (string.IsNullOrWhiteSpace(company.SyncToken))
        {
            Trace(progress, "Images : ABANDON — cette société n'a pas de jeton de synchronisation " +
                            "(association à refaire depuis l'onglet Sociétés).");
            return report;
        }

        // This path opens and disposes its own connection, unlike RunCycleAsync, which uses the
        // caller's open connection.
        using var connection = new SqlConnection(databaseConfig.ToConnectionString());
        await connection.OpenAsync(cancellationToken);

        // Le logo est toujours examiné : c'est l'objet de cette sortie de secours.
        try
        {
            report.LogoUploaded = await SyncLogoAsync(connection, company, machineUuid, progress, cancellationToken);
            _lastLogoSweep[company.SyncToken] = DateTime.UtcNow;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Remontée du logo impossible pour {db}.", company.DatabaseName);
            Trace(progress, "Logo : ÉCHEC — " + Describe(ex));
            report.Failed++;
        }

        if (!company.SyncElementImages)
        {
            Trace(progress, "Images d'articles : option désactivée pour cette société, rien à faire.");
            return report;
        }

        var images = await SyncElementImagesAsync(connection, company, machineUuid, null, progress, cancellationToken);
        report.Merge(images);
        return report;
    }

    /// <summary>
    /// Remonte le logo de la société s'il a changé. Les quatre issues possibles
    /// (envoi, inchangé, refus, aucun fichier) sont toutes tracées : la synchro est le
    /// seul recours quand le logo n'apparaît pas côté plateforme.
    /// </summary>
    public async Task<bool> SyncLogoAsync(
        SqlConnection connection,
        CompanyConfig company,
        string machineUuid,
        IProgress<SyncProgressReport>? progress = null,
        CancellationToken cancellationToken = default)
    {
        string? logoPath = await ResolveLogoPathAsync(connection, company, progress, cancellationToken);
        if (logoPath == null)
            return false;

        string sourceHash = await ImageConversionService.ComputeSourceHashAsync(logoPath, cancellationToken);
        long length = FileLength(logoPath);
        Trace(progress, $"Logo : fichier retenu « {logoPath} » ({length:N0} octets), empreinte {Short(sourceHash)}.");

        ConnectorImageManifest? manifest = await GetManifestAsync(company, machineUuid, progress, cancellationToken);
        // The server hash is compared case-insensitively, so the same digest written in upper or
        // lower case hex is treated as equal.
        if (manifest?.Logo != null
            && string.Equals(manifest.Logo.SourceHash, sourceHash, StringComparison.OrdinalIgnoreCase))
        {
            Trace(progress, "Logo : le serveur détient déjà exactement ce fichier — aucun envoi nécessaire.");
            return false;
        }

        // With no manifest the logo is still sent, unlike article photos, because it is a single
        // file and the server reports an unchanged result itself.
        if (manifest == null)
        {
            Trace(progress, "Logo : manifeste serveur indisponible — l'envoi est tenté quand même.");
        }
        else
        {
            Trace(progress, manifest.Logo == null
                ? "Logo : le serveur n'en détient encore aucun pour cette société — premier envoi."
                : "Logo : le serveur en détient un d'empreinte " + Short(manifest.Logo.SourceHash) +
                  ", différent — remplacement.");
        }

        ImageConversionResult converted =
            await _converter.ConvertAsync(logoPath, lossless: true, cancellationToken);
        Trace(progress, converted.WasConverted
            ? $"Logo : converti en WebP, {converted.SourceBytes:N0} -> {converted.SentBytes:N0} octets."
            : $"Logo : conversion locale non retenue, le fichier part tel quel ({converted.SentBytes:N0} octets).");
        try
        {
            Trace(progress, "Logo : envoi vers https://app.platform.example/api/v4/connector/images/logo...");
            (bool success, ConnectorImageUploadResult? uploaded, string? error) = await _apiService.UploadImageAsync(
                company.SyncToken, machineUuid, null, converted.Path, converted.UploadFileName, sourceHash,
                cancellationToken);

            if (!success)
            {
                _logger.LogWarning("Logo refusé par l'API pour {db} : {error}", company.DatabaseName, error);
                Trace(progress, "Logo : REFUSÉ par l'API — " + error);
                return false;
            }

            if (uploaded?.Transcoded == true)
            {
                WarnServerSideTranscode(logoPath);
                Trace(progress, "Logo : converti CÔTÉ SERVEUR — la conversion locale a échoué, " +
                                "l'envoi a été bien plus lourd que nécessaire.");
            }

            // Recording the hash prevents a second send of the same logo while this manifest stays
            // cached.
            if (manifest != null)
                manifest.Logo = new ConnectorImageEntry { SourceHash = sourceHash };

            // An unchanged status from the server still returns false, so LogoUploaded reports
            // only real replacements.
            if (string.Equals(uploaded?.Status, "unchanged", StringComparison.Ordinal))
            {
                Trace(progress, "Logo : déjà à jour côté serveur (objet " + uploaded?.Path + ").");
                return false;
            }

            _logger.LogInformation("Logo de société remonté pour {db}.", company.DatabaseName);
            Trace(progress, $"Logo : ENVOYÉ — objet « {uploaded?.Path} » ({uploaded?.FileSize:N0} octets).");
            return true;
        }
        finally
        {
            CleanUp(converted);
        }
    }

    /// <summary>
    /// Résolution du fichier du logo :
    ///   1. <c>DefSte.Logo</c>, qui peut contenir le chemin complet du fichier ;
    ///   2. à défaut, en repli, la convention de dossier <c>dossier de la société + LogoSte.jpg</c>.
    /// </summary>
    private async Task<string?> ResolveLogoPathAsync(
        SqlConnection? connection, CompanyConfig company,
        IProgress<SyncProgressReport>? progress, CancellationToken cancellationToken)
    {
        var candidates = new List<string>();

        string? fromDatabase = connection == null ? null : await ReadDefSteLogoAsync(connection, cancellationToken);
        Trace(progress, string.IsNullOrWhiteSpace(fromDatabase)
            ? "Logo : DefSte.Logo est vide ou absent — repli sur la convention de dossier."
            : "Logo : DefSte.Logo = « " + fromDatabase.Trim() + " »");
        if (!string.IsNullOrWhiteSpace(fromDatabase))
        {
            string trimmed = fromDatabase.Trim();
            candidates.Add(trimmed);
            // Chemin UNC amputé d'un backslash initial : on tente aussi la forme réparée.
            if (trimmed.StartsWith(@"\", StringComparison.Ordinal) &&
                !trimmed.StartsWith(@"\\", StringComparison.Ordinal))
            {
                candidates.Add(@"\" + trimmed);
            }
        }

        // The folder convention is always the last candidate, whatever DefSte.Logo holds, so a
        // stale database path falls back to it.
        candidates.Add(Path.Combine(BatigestPaths.CompanyFolder(company.DatabaseName), LogoFileName));

        foreach (var candidate in candidates)
        {
            var resolved = ResolveExistingPath(candidate);
            Trace(progress, resolved == null
                ? $"Logo : chemin essayé « {candidate} » -> introuvable ({Why(candidate)})."
                : $"Logo : chemin essayé « {candidate} » -> TROUVÉ.");
            if (resolved != null)
                return resolved;
        }

        _logger.LogDebug("Aucun logo trouvé pour {db}. Chemins essayés : {paths}",
            company.DatabaseName, string.Join(" | ", candidates));
        Trace(progress, "Logo : AUCUN fichier trouvé — rien à envoyer. " +
                        "Vérifier DefSte.Logo et l'accès au partage depuis le compte qui exécute le connecteur.");
        return null;
    }

    /// <summary>Raison lisible d'un <see cref="File.Exists"/> négatif, pour le journal de synchro.</summary>
    private static string Why(string candidate)
    {
        try
        {
            string? dir = Path.GetDirectoryName(candidate);
            if (string.IsNullOrWhiteSpace(dir))
                return "chemin sans dossier";
            return Directory.Exists(dir)
                ? $"dossier accessible, fichier absent"
                : $"dossier « {dir} » inaccessible ou inexistant";
        }
        catch (Exception ex)
        {
            return ex.GetType().Name;
        }
    }

    /// <summary>
    /// Renvoie le chemin s'il existe tel quel, avec une tentative de réparation des
    /// UNC tronqués que stockent certains postes (<c>\serveur\…</c> au lieu de
    /// <c>\\serveur\…</c>).
    /// </summary>
    private string? ResolveExistingPath(string rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
            return null;

        string trimmed = rawPath.Trim();
        try
        {
            if (File.Exists(trimmed))
                return trimmed;

            // UNC amputé du serveur : \nom-du-serveur\… -> \\nom-du-serveur\…
            if (trimmed.StartsWith(@"\", StringComparison.Ordinal) &&
                !trimmed.StartsWith(@"\\", StringComparison.Ordinal))
            {
                string repaired = @"\" + trimmed;
                if (File.Exists(repaired))
                {
                    _logger.LogDebug("Chemin UNC réparé : {from} -> {to}", trimmed, repaired);
                    return repaired;
                }
            }
        }
        catch (Exception ex)
        {
            // Chemin excessivement long, caractères invalides, etc.
            _logger.LogDebug(ex, "Chemin inexploitable : {path}", trimmed);
        }
        return null;
    }

    /// <summary>
    /// Lit <c>DefSte.Logo</c> si la colonne existe. Toute erreur renvoie <c>null</c> :
    /// la résolution se replie alors sur la convention de dossier.
    /// </summary>
    private async Task<string?> ReadDefSteLogoAsync(
        SqlConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            if (!await HasColumnAsync(connection, "DefSte", "Logo", cancellationToken))
                return null;

            await using var command = new SqlCommand("SELECT TOP 1 Logo FROM dbo.DefSte", connection);
            object? value = await command.ExecuteScalarAsync(cancellationToken);
            // Only the first row is read; an empty column gives an empty string, which the caller
            // treats as absent.
            return value == null || value == DBNull.Value ? null : value.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Lecture de DefSte.Logo impossible ; repli sur la convention de dossier.");
            return null;
        }
    }

    /// <summary>
    /// Moteur du catalogue d'images. <paramref name="codes"/> borne l'examen à un
    /// lot précis (capteur) ; <c>null</c> déclenche la passe complète avec collecte
    /// des retraits.
    /// </summary>
    public async Task<ImageSyncReport> SyncElementImagesAsync(
        SqlConnection mssqlConnection,
        CompanyConfig company,
        string machineUuid,
        IReadOnlyCollection<string>? codes,
        IProgress<SyncProgressReport>? progress,
        CancellationToken cancellationToken = default)
    {
        var report = new ImageSyncReport();
        bool fullPass = codes == null;

        // Certaines bases n'exposent pas la colonne : sans elle tout ce bloc est
        // facultatif.
        if (!await HasColumnAsync(mssqlConnection, "ElementDef", "CheminImage", cancellationToken))
        {
            _logger.LogWarning(
                "La table ElementDef de {db} ne porte pas de colonne CheminImage : " +
                "remontée des photos d'articles ignorée.", company.DatabaseName);
            return report;
        }

        // Sans le manifeste on n'a pas de quoi trier : rien n'est lu ni envoyé.
        ConnectorImageManifest? manifest = await GetManifestAsync(company, machineUuid, progress, cancellationToken);
        if (manifest == null)
        {
            Trace(progress, "Images d'articles : ABANDON — manifeste serveur indisponible, " +
                            "envoyer le catalogue à l'aveugle coûterait des gigaoctets pour rien.");
            report.Failed++;
            return report;
        }

        IReadOnlyList<(string Code, string? Path)> localImages =
            await ReadElementImagePathsAsync(mssqlConnection, codes, cancellationToken);

        _logger.LogInformation("Images d'articles ({mode}) pour {db} : {count} article(s) à examiner.",
            fullPass ? "passe complète" : "incrémental", company.DatabaseName, localImages.Count);
        // Progression proportionnelle au NOMBRE D'ARTICLES à examiner, jamais au compte
        // de fichiers réellement envoyés : un catalogue déjà à jour consomme aussi de la
        // barre.
        Trace(progress, $"Images d'articles ({(fullPass ? "passe complète" : "incrémental")}) : " +
                        $"{localImages.Count} article(s) à examiner.");

        int examined = 0;
        foreach ((string code, string? imagePath) in localImages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            examined++;
            progress?.Report(new SyncProgressReport
            {
                CurrentItemText = $"Images d'articles ({examined}/{localImages.Count})",
                CurrentItemProgress = localImages.Count == 0 ? 100 : (examined * 100) / localImages.Count,
            });
            // Blank paths appear only in incremental reads; they are skipped here and handled as
            // removals after the loop.
            if (string.IsNullOrWhiteSpace(imagePath))
                continue; // plus d'image : le retrait passera par la collecte ci-dessous.

            string? resolved = ResolveExistingPath(imagePath);
            // A missing file counts as Missing, not Failed, and in a full pass its server image is
            // then removed because the code was read with a path but is not in the manifest's kept
            // set only if skipped; it is kept because its path is non-blank.
            if (resolved == null)
            {
                _logger.LogDebug("Image introuvable pour l'article {code} : {path}", code, imagePath);
                report.Missing++;
                continue;
            }

            try
            {
                (UploadOutcome outcome, string? error) = await UploadElementImageAsync(
                    company, machineUuid, manifest, code, resolved, cancellationToken);
                switch (outcome)
                {
                    case UploadOutcome.Sent:
                        report.Uploaded++;
                        break;
                    case UploadOutcome.Unchanged:
                        report.Unchanged++;
                        break;
                    default:
                        // Refusals are detailed only while Failed is below 10; Failed also counts
                        // exceptions, so earlier thrown errors shrink the number of refusals
                        // shown, and the single summary line appears when Failed equals 10
                        // exactly.
                        if (report.Failed < RefusalTraceLimit)
                            Trace(progress, "Image de l'article " + code + " : REFUSÉE — " + error);
                        else if (report.Failed == RefusalTraceLimit)
                            Trace(progress, "Images d'articles : refus suivants non détaillés " +
                                            "(le total figure dans le compte rendu de fin).");
                        report.Failed++;
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ImageSyncAbortedException ex)
            {
                // Insister ne servirait à rien : le passage s'arrête et le compte rendu
                // dit pourquoi.
                _logger.LogWarning("Remontée des images interrompue pour {db} : {reason}",
                    company.DatabaseName, ex.Message);
                Trace(progress, "Images d'articles : INTERROMPUES — " + ex.Message);
                report.Failed++;
                report.Aborted = true;
                report.AbortReason = ex.Message;
                return report;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Image non remontée pour l'article {code}.", code);
                Trace(progress, "Image de l'article " + code + " : ÉCHEC — " + Describe(ex));
                report.Failed++;
            }
        }

        // Removals run after the upload loop and only over the shared manifest, so a code uploaded
        // earlier in this pass is already present there and is kept if it still has a path.
        List<string> removals = CollectRemovals(manifest, localImages, fullPass);
        if (removals.Count > 0)
            report.Deleted += await RemoveAsync(company, machineUuid, manifest, removals, cancellationToken);

        return report;
    }

    /// <summary>
    /// Confronte au manifeste, puis convertit et envoie : aucun envoi si le serveur
    /// détient déjà le bon condensé.
    /// </summary>
    private async Task<(UploadOutcome outcome, string? error)> UploadElementImageAsync(
        CompanyConfig company, string machineUuid, ConnectorImageManifest manifest,
        string code, string imagePath, CancellationToken cancellationToken)
    {
        // Le condensé est toujours calculé sur les OCTETS DU FICHIER SOURCE.
        string sourceHash = await ImageConversionService.ComputeSourceHashAsync(imagePath, cancellationToken);

        // The key lookup uses the manifest dictionary's own comparer, while the hash comparison
        // ignores case.
        if (manifest.Elements.TryGetValue(code, out var knownHash)
            && string.Equals(knownHash, sourceHash, StringComparison.OrdinalIgnoreCase))
        {
            return (UploadOutcome.Unchanged, null);
        }

        // Article photos are not transcoded locally, so the server may convert them; only the logo
        // asks for local conversion.
        ImageConversionResult converted =
            await _converter.ConvertAsync(imagePath, lossless: false, cancellationToken);
        try
        {
            (bool success, ConnectorImageUploadResult? uploaded, string? warn) = await _apiService.UploadImageAsync(company.SyncToken, machineUuid, code,
                    converted.Path, converted.UploadFileName, sourceHash, cancellationToken);

            if (!success)
            {
                // Quota dépassé ou synchro révoquée : poursuivre rejouerait le même
                // refus sur chaque photo restante.
                if (IsFatal(warn!))
                    throw new ImageSyncAbortedException(warn!);
                _logger.LogWarning("Image refusée pour l'article {code} : {error}", code, warn);
                return (UploadOutcome.Refused, warn);
            }

            // Image convertie côté serveur : on le signale pour que l'opérateur repère
            // une conversion locale qui ne tient pas.
            if (uploaded?.Transcoded == true)
                WarnServerSideTranscode(imagePath);

            // The cached manifest is updated in place so a later image with the same code and
            // bytes in this job counts as unchanged without a server round trip; the entry is
            // shared through the static cache by every job using this token until it expires.
            manifest.Elements[code] = sourceHash;
            return (string.Equals(uploaded?.Status, "unchanged", StringComparison.Ordinal)
                ? UploadOutcome.Unchanged
                : UploadOutcome.Sent, null);
        }
        finally
        {
            CleanUp(converted);
        }
    }

    /// <summary>
    /// Articles dont le retrait est dû : ceux que le serveur détient encore et qui
    /// n'ont plus d'image, auxquels, en passe complète, s'ajoutent ceux que le
    /// serveur détient sans plus jamais les retrouver dans la base. En passe
    /// incrémentale, ce second cas n'est pas traité : le capteur ne signale que les
    /// lignes touchées, il n'a pas connaissance des suppressions.
    /// </summary>
    private static List<string> CollectRemovals(
        ConnectorImageManifest manifest,
        IReadOnlyList<(string Code, string? Path)> localImages,
        bool fullPass)
    {
        var removals = new HashSet<string>(StringComparer.Ordinal);

        // In incremental mode the query returns rows with empty paths, so a code whose path was
        // cleared is removed here only if the server still holds an image for it.
        foreach ((string code, string? path) in localImages)
        {
            // Codes are matched with ordinal comparison, so a server code differing only in case
            // is treated as a different article.
            if (string.IsNullOrWhiteSpace(path) && manifest.Elements.ContainsKey(code))
                removals.Add(code);
        }

        if (fullPass)
        {
            // Only codes with a non-blank path count as present; in a full pass blank paths are
            // already filtered by the query, so any server code not read back here is removed.
            var localCodes = new HashSet<string>(
                localImages.Where(x => !string.IsNullOrWhiteSpace(x.Path)).Select(x => x.Code),
                StringComparer.Ordinal);

            // Every code the server knows but the full read did not return is removed, including
            // codes whose path exists but whose file was missing or failed to upload this time.
            foreach (string knownCode in manifest.Elements.Keys)
            {
                if (!localCodes.Contains(knownCode))
                    removals.Add(knownCode);
            }
        }

        return removals.ToList();
    }

    private async Task<int> RemoveAsync(CompanyConfig company, string machineUuid, ConnectorImageManifest manifest, List<string> codes, CancellationToken cancellationToken)
    {
        int deleted = 0;
        foreach (var batch in Chunk(codes, DeleteBatchSize))
        {
            cancellationToken.ThrowIfCancellationRequested();
            (bool success, int count, string? warn) =
                await _apiService.DeleteElementImagesAsync(company.SyncToken, machineUuid, batch, cancellationToken);
            if (!success)
            {
                _logger.LogWarning("Retrait d'images refusé pour {db} : {error}", company.DatabaseName, warn);
                // Le manifeste reste intact : le retrait sera rejoué au prochain job.
                continue;
            }

            // Codes leave the manifest only when the batch succeeds; a refused batch keeps them,
            // so the same removals are collected again on the next job.
            foreach (string code in batch)
                manifest.Elements.Remove(code);
            // The count comes from the API and may be lower than the batch size, for example when
            // some codes were already gone on the server.
            deleted += count;
        }

        if (deleted > 0)
            _logger.LogInformation("{count} image(s) d'article retirée(s) pour {db}.", deleted, company.DatabaseName);
        return deleted;
    }

    /// <summary>
    /// Lit les chemins d'image du catalogue, par code. <paramref name="codes"/> null :
    /// tout le catalogue, articles avec chemin seulement ; sinon uniquement les codes
    /// donnés, par tranches, avec leur chemin éventuellement vide.
    ///
    /// En passe complète, un article dont le chemin a été vidé est absent du relevé :
    /// c'est ce qui déclenche le retrait.
    /// </summary>
    private async Task<IReadOnlyList<(string Code, string? Path)>> ReadElementImagePathsAsync(
        SqlConnection connection, IReadOnlyCollection<string>? codes, CancellationToken cancellationToken)
    {
        var results = new List<(string, string?)>();

        if (codes == null)
        {
            const string sql = "SELECT Code, CheminImage FROM dbo.ElementDef " +
                               "WHERE CheminImage IS NOT NULL AND LTRIM(RTRIM(CheminImage)) <> ''";
            await using var command = new SqlCommand(sql, connection);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                string? code = reader["Code"]?.ToString();
                if (!string.IsNullOrWhiteSpace(code))
                    results.Add((code.Trim(), reader["CheminImage"]?.ToString()?.Trim()));
            }
            return results;
        }

        // Each batch of at most 500 codes uses parameters @c0 to @c499, well below the SQL Server
        // limit of 2100 parameters per command.
        foreach (var batch in Chunk(codes.ToList(), SqlInChunkSize))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Codes not found in ElementDef produce no row, so a deleted article in an incremental
            // job is neither uploaded nor removed.
            var parameters = batch.Select((_, i) => "@c" + i).ToList();
            string sql = "SELECT Code, CheminImage FROM dbo.ElementDef WHERE Code IN (" + string.Join(",", parameters) + ")";

            await using var command = new SqlCommand(sql, connection);
            for (int i = 0; i < batch.Count; i++)
                command.Parameters.AddWithValue("@c" + i, batch[i]);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                string? code = reader["Code"]?.ToString();
                if (!string.IsNullOrWhiteSpace(code))
                    results.Add((code.Trim(), reader["CheminImage"]?.ToString()?.Trim()));
            }
        }
        return results;
    }

    private static async Task<bool> HasColumnAsync(
        SqlConnection connection, string table, string column, CancellationToken cancellationToken)
    {
        const string sql = "SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS " +
                           "WHERE TABLE_NAME = @table AND COLUMN_NAME = @column";
        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@table", table);
        command.Parameters.AddWithValue("@column", column);
        // The check matches the table name in any schema, while the later queries read dbo; a
        // same-named table elsewhere would pass the check.
        return await command.ExecuteScalarAsync(cancellationToken) != null;
    }

    private async Task<ConnectorImageManifest?> GetManifestAsync(
        CompanyConfig company,
        string machineUuid,
        IProgress<SyncProgressReport>? progress,
        CancellationToken cancellationToken)
    {
        // The cache key is the sync token, so two companies never share a manifest, and an expired
        // entry is kept until a fresh one replaces it.
        if (_manifests.TryGetValue(company.SyncToken, out var cached) && !cached.IsExpired)
            return cached.Manifest;

        (bool success, ConnectorImageManifest? manifest, string? error) =
            await _apiService.GetImageManifestAsync(company.SyncToken, machineUuid, cancellationToken);
        if (!success || manifest == null)
        {
            _logger.LogWarning("Manifeste des images indisponible pour {db} : {error}", company.DatabaseName, error);
            Trace(progress, "Manifeste : ÉCHEC sur https://app.platform.example/api/v4/connector/images/manifest — " + error);
            // Repli sur le manifeste expiré s'il y en a un ; sinon null : pas d'envoi
            // aveugle tant que le serveur ne répond pas.
            return cached?.Manifest;
        }

        Trace(progress,
            $"Manifeste : reçu (base #{manifest.BaseId}, " +
            $"logo {(manifest.Logo == null ? "absent" : "présent")}, " +
            $"{manifest.Elements.Count} photo(s) d'article connue(s)).");
        // A fresh fetch replaces the whole entry, discarding local edits made to the previous
        // manifest object.
        _manifests[company.SyncToken] = new CachedManifest(manifest);
        return manifest;
    }

    /// <summary>Vrai si le logo doit être revalidé sans attendre un job « images » ciblé.</summary>
    private static bool IsLogoSweepDue(string syncToken)
    {
        if (!_lastLogoSweep.TryGetValue(syncToken, out var last)) return true;
        // With a one hour interval, a sweep at 10:00 UTC makes the next one due from 11:00 UTC
        // onward, whatever jobs ran in between.
        return DateTime.UtcNow - last >= LogoSweepInterval;
    }

    /// <summary>
    /// Invalide le manifeste et le dernier balayage du logo d'un jeton : au prochain
    /// passage les relevés locaux sont rejoués entièrement.
    /// </summary>
    public static void Forget(string syncToken)
    {
        // Removing the entries makes the next job fetch a fresh manifest and check the logo
        // immediately.
        _manifests.TryRemove(syncToken, out _);
        _lastLogoSweep.TryRemove(syncToken, out _);
    }

    /// <summary>Journal de synchronisation : ligne IsLogOnly, jamais un échec du compte rendu.</summary>
    private static void Trace(IProgress<SyncProgressReport>? progress, string message)
    {
        progress?.Report(new SyncProgressReport { LogMessage = message, IsLogOnly = true });
    }

    /// <summary>Condensé raccourci pour les lignes du journal, ou <c>(vide)</c>.</summary>
    private static string Short(string? hash)
    {
        // The first 12 characters are kept, with an ellipsis even when the hash is 12 characters
        // or shorter.
        return string.IsNullOrWhiteSpace(hash) ? "(vide)" : hash[..Math.Min(12, hash.Length)] + "…";
    }

    /// <summary>Le jeton n'est jamais écrit en entier dans le journal.</summary>
    private static string Describe(string? token)
    {
        return string.IsNullOrWhiteSpace(token)
            ? "ABSENT"
            : $"présent ({token.Length} caractères)";
    }

    /// <summary>
    /// Message lisible d'une exception : la cause interne compte, c'est elle qui dit pourquoi
    /// l'envoi HTTP a échoué (DNS, TLS, délai dépassé).
    /// </summary>
    private static string Describe(Exception exception)
    {
        Exception root = exception;
        // The innermost exception is used because wrappers such as HttpRequestException usually
        // hide the socket or TLS cause below them.
        while (root.InnerException != null)
            root = root.InnerException;
        return root == exception
            ? $"{exception.GetType().Name} : {exception.Message}"
            : $"{exception.GetType().Name} : {exception.Message} ({root.GetType().Name} : {root.Message})";
    }

    private static long FileLength(string path)
    {
        // A file that cannot be read reports 0 bytes, which only affects the trace line.
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }

    /// <summary>
    /// Vrai si un refus rend la poursuite inutile (quota dépassé, synchro révoquée,
    /// schéma des images absent côté serveur) : le passage est stoppé et le compte
    /// rendu dit pourquoi, au lieu de rejouer chaque image pour un même refus.
    /// </summary>
    private static bool IsFatal(string error) =>
        error.Contains("QUOTA_EXCEEDED", StringComparison.Ordinal) ||
        error.Contains("CONNECTOR_SYNC_REVOKED", StringComparison.Ordinal) ||
        error.Contains("CONNECTOR_IMAGES_SCHEMA_MISSING", StringComparison.Ordinal);

    /// <summary>Avertit d'une image convertie côté serveur, faute de conversion locale.</summary>
    private void WarnServerSideTranscode(string sourcePath)
    {
        _logger.LogWarning(
            "Image convertie côté serveur ({path}) : la conversion locale a échoué, l'envoi a " +
            "été bien plus lourd que nécessaire.",
            sourcePath);
    }

    private void CleanUp(ImageConversionResult converted)
    {
        // Only temporary conversion outputs are deleted; when the source file is sent as is it
        // must never be removed.
        if (!converted.IsTemporary)
            return;
        try
        {
            if (File.Exists(converted.Path))
                File.Delete(converted.Path);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Fichier temporaire non supprimé : {path}", converted.Path);
        }
    }

    private static IEnumerable<List<T>> Chunk<T>(List<T> source, int size)
    {
        // The last chunk takes the rest: 1,200 codes with size 500 give chunks of 500, 500 and
        // 200; an empty list gives none.
        for (int i = 0; i < source.Count; i += size)
            yield return source.GetRange(i, Math.Min(size, source.Count - i));
    }

    /// <summary>Manifeste en cache, valable <see cref="ManifestTtl"/> après sa réception.</summary>
    private sealed class CachedManifest
    {
        private readonly DateTime _fetchedAt = DateTime.UtcNow;

        public CachedManifest(ConnectorImageManifest manifest)
        {
            Manifest = manifest;
        }

        public ConnectorImageManifest Manifest { get; }

        /// <summary>
        /// Expiry is strictly greater than 15 minutes from the moment the cache entry was built,
        /// not from when the server produced the manifest.
        /// </summary>
        public bool IsExpired => DateTime.UtcNow - _fetchedAt > ManifestTtl;
    }
}
