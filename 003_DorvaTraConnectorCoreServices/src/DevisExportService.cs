using System.Collections.Concurrent;
using DorvaTra.Connector.Core.Batigest;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;

namespace DorvaTra.Connector.Core.Services;

/// <summary>
/// Envoie les devis du site dans le fichier d'import <c>Documents_Vente/DorvaTra/ExportDorvatra.bcd</c>
/// que Batigest importe. Ce service ne tient pas le fichier lui-même : il se contente de le maintenir
/// en cohérence avec les demandes que le site lui confie (<c>DevisTempEnvoi</c>), et de lui remonter
/// ce qu'il advient des demandes déjà déposées.
///
/// Les devis du fichier qu'aucune demande en cours ne porte en sont retirés.
///
/// Le format du fichier n'est pas documenté par Batigest : voir <see cref="BcdExportFile"/> pour ce
/// qui a été établi dessus, et les limites connues.
/// </summary>
public class DevisExportService
{
    public const string FolderName = "DorvaTra";
    public const string FileName = "ExportDorvatra.bcd";

    private const string Table = "DevisTempEnvoi";

    private const string StatutADeposer = "a_deposer";
    private const string StatutDepose = "depose";
    private const string StatutARetirer = "a_retirer";
    private const string StatutIntegre = "integre";

    /// <summary>
    /// This is the upper limit on re-reads within one cycle when rows change between reading and
    /// writing.
    /// </summary>
    private const int PassesMax = 3;
    private const int LongueurErreur = 1000;

    // Un fichier ouvert par un autre programme empêche d'écrire dans les quelques secondes d'ouverture
    // d'Excel et peut bloquer pendant encore quelques minutes derrière un antivirus. La garde ne tolère
    // un verrou que quelques cycles : au-delà, l'entreprise doit savoir pourquoi ses devis attendent.
    private static readonly TimeSpan ToleranceVerrou = TimeSpan.FromMinutes(2);

    // Un verrou tenace n'a pas à être signalé à l'entreprise à chaque cycle. Tenu en mémoire :
    // au pire l'entreprise lira deux fois la même erreur après chaque redémarrage du service.
    private static readonly ConcurrentDictionary<string, DateTime> _verrouDepuis = new();

    // La dernière erreur de dépôt remontée au site, par base. Un devis refusé d'un cycle à l'autre
    // (antivirus sur le fichier, disque plein) ne doit pas entrer dans le journal à chaque seconde.
    private static readonly ConcurrentDictionary<string, string> _derniereErreur = new();

    // Bases sur lesquelles la table des envois de devis n'est pas encore installée : on ne l'annonce
    // qu'une fois, au lieu d'à chaque seconde.
    private static readonly ConcurrentDictionary<string, bool> _tableAbsente = new();

    private readonly ILogger<DevisExportService> _logger;

    public DevisExportService(ILogger<DevisExportService> logger)
    {
        _logger = logger;
    }

    public static string ExportPath(string localDbName)
        => Path.Combine(BatigestPaths.CompanyFolder(localDbName), FolderName, FileName);

    public async Task<DevisExportReport> RunCycleAsync(MySqlConnection mysql, string localDbName, CancellationToken cancellationToken)
    {
        var rapport = new DevisExportReport();

        var demandes = await LireDemandesAsync(mysql, localDbName, cancellationToken);
        if (demandes.Count == 0)
        {
            // Rien à déposer : le fichier n'est pas touché.
            _verrouDepuis.TryRemove(localDbName, out _);
            return rapport;
        }

        var dossier = BatigestPaths.CompanyFolder(localDbName);
        var chemin = ExportPath(localDbName);

        try
        {
            if (!Directory.Exists(dossier))
            {
                // Le serveur distant ne voit pas un disque qui n'est pas monté : ne pas créer un
                // arborescence sauvage à sa place, les demandes attendent.
                throw new DevisExportException($"Dossier de la société Batigest introuvable : {dossier}");
            }

            // Only the service's own subfolder is created, inside a company folder whose existence
            // was checked just above.
            Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);

            // Tant qu'une transition rejoue, relire les demandes et repasser, au plus PassesMax fois.
            for (var passe = 1; passe <= PassesMax; passe++)
            {
                // A pass returns true once every state change it tried found its row unchanged. A
                // false result means another writer moved a row in the meantime, so the requests
                // are read again and merged once more. The second condition stops this after
                // PassesMax passes (3), even if the last pass still replayed. The remaining work
                // then waits for the next cycle.
                if (await PasseAsync(mysql, chemin, demandes, rapport, cancellationToken) || passe >= PassesMax)
                {
                    break;
                }

                demandes = await LireDemandesAsync(mysql, localDbName, cancellationToken);
            }

            // A pass that reached the end clears both the lock timer and the last reported error.
            // The "restored" message is logged only if an error had actually been reported.
            _verrouDepuis.TryRemove(localDbName, out _);
            if (_derniereErreur.TryRemove(localDbName, out _))
            {
                _logger.LogInformation("Dépôt des devis de {dbName} rétabli : {path}", localDbName, chemin);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the IOException filters below never treat a
            // shutdown as a deposit failure.
            throw; // arrêt du service en cours
        }
        catch (IOException exception) when (EstUnVerrou(exception))
        {
            // Passager le temps que celui qui tient le fichier le rende.
            var verrouDepuis = _verrouDepuis.GetOrAdd(localDbName, DateTime.UtcNow);
            // GetOrAdd keeps the time of the first lock seen. The lock is only reported as an
            // error once it has lasted ToleranceVerrou (2 minutes). Until then the cycle gives up
            // quietly.
            if (DateTime.UtcNow - verrouDepuis < ToleranceVerrou)
            {
                _logger.LogInformation("Fichier d'import de {dbName} ouvert par un autre programme : dépôt remis au cycle suivant.", localDbName);
                return rapport;
            }

            await SignalerAsync(mysql, localDbName, demandes,
                "Le fichier " + chemin + " est ouvert par un autre programme (Batigest ?) : dépôt en attente.",
                exception, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                    or DevisExportException or Batigest.BcdFormatException)
        {
            // A DevisExportException already carries a message written for the company and is
            // passed through unchanged. The other exception types are wrapped with the file path.
            var message = exception switch
            {
                DevisExportException => exception.Message,
                Batigest.BcdFormatException => $"Le fichier {chemin} est illisible : {exception.Message} Dépôt suspendu.",
                UnauthorizedAccessException => "Accès refusé au fichier " + chemin + ". Vérifiez les droits du service DorvaTra sur ce dossier.",
                _ => "Écriture impossible dans " + chemin + " : " + exception.Message,
            };

            await SignalerAsync(mysql, localDbName, demandes, message, exception, cancellationToken);
        }

        return rapport;
    }

    /// <summary>
    /// Une passe : relire le fichier, fusionner ce qui est en attente, l'écrire si le résultat diffère,
    /// puis reporter les transitions sur les lignes qui n'ont pas changé entre-temps.
    /// </summary>
    /// <returns>True quand aucune transition n'a rejoué : il ne reste plus qu'à attendre le cycle suivant.</returns>
    private async Task<bool> PasseAsync(MySqlConnection mysql, string chemin, List<Demande> demandes, DevisExportReport rapport, CancellationToken cancellationToken)
    {
        var flux = OuvrirExistant(chemin);
        try
        {
            // A missing file is treated as empty, so the first deposit creates it.
            var existants = flux is null
                ? new List<BcdExportFile.Document>()
                : BcdExportFile.Lire(await LireToutAsync(flux, cancellationToken));

            var plan = Planifier(existants, demandes);

            if (plan.Documents.Count == 0)
            {
                // Plus rien ne doit être dans le fichier : il est supprimé.
                if (flux is not null)
                {
                    // The handle was opened with FileShare.None and must be released first,
                    // otherwise File.Delete would hit the service's own lock. Setting it to null
                    // stops the finally block from disposing it a second time.
                    flux.Dispose();
                    flux = null;
                    File.Delete(chemin);
                }
            }
            else if (plan.FichierModifie)
            {
                // The file did not exist when the pass began, so it is created here. It gets the
                // same exclusive share mode as OuvrirExistant, which stops another program from
                // opening it while it is only partly written.
                flux ??= new FileStream(chemin, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                await EcrireAsync(flux, plan.Documents, cancellationToken);
            }

            foreach (var orphelin in plan.Orphelins)
            {
                _logger.LogInformation("Devis {code} retiré du fichier d'import : aucune demande en cours.", orphelin);
            }

            return await AppliquerAsync(mysql, plan.Transitions, rapport, cancellationToken);
        }
        finally
        {
            flux?.Dispose();
        }
    }

    // --- Plan d'une passe (sans entrée-sortie) ---

    internal sealed record Demande(string Code, string Statut, string Jeton, DateTime? DateDepot, byte[]? Bcd);

    /// <summary>
    /// Ce qu'une passe fera, calculé à partir du fichier lu et des demandes lues. Les effets de bord
    /// — lire le fichier, l'écrire, parler à MySQL — sont autour : ainsi la fusion se teste sans
    /// monter ni fichier ni serveur.
    /// </summary>
    internal sealed record Plan(
        List<BcdExportFile.Document> Documents,
        List<Transition> Transitions,
        List<string> Orphelins,
        bool FichierModifie);

    /// <summary>
    /// Fusionne ce qui est en attente dans ce qui est déjà dans le fichier.
    ///
    /// Plusieurs devis peuvent avoir le même code : seul le premier du fichier servira à la fusion.
    /// </summary>
    internal static Plan Planifier(List<BcdExportFile.Document> existants, List<Demande> demandes)
    {
        // Only the first document per code is kept, in file order. A replacement or removal
        // therefore acts on one entry per code, and later duplicates are dropped from the written
        // file.
        var documents = existants.GroupBy(d => d.Code, StringComparer.Ordinal)
                                 .Select(groupe => groupe.First())
                                 .ToList();

        var transitions = new List<Transition>();
        // This set is built from the file as it was read, not from the merged list. A request
        // deposited in this same pass is therefore never treated as integrated or removed on the
        // strength of the merge alone.
        var codesDansLeFichier = new HashSet<string>(existants.Select(d => d.Code), StringComparer.Ordinal);

        // Les codes actifs (à déposer ou déposés) sont ceux que le fichier doit porter jusqu'à
        // l'intégration par Batigest.
        var actifs = new HashSet<string>(StringComparer.Ordinal);

        foreach (var demande in demandes)
        {
            switch (demande.Statut)
            {
                case StatutADeposer:
                    BcdExportFile.Document document;
                    try
                    {
                        // A missing blob is passed as an empty array. Any format failure then ends
                        // in the catch below instead of a null dereference.
                        document = BcdExportFile.DocumentUnique(demande.Bcd ?? Array.Empty<byte>());
                    }
                    catch (Batigest.BcdFormatException exception)
                    {
                        transitions.Add(Transition.Noter(demande, "Fichier du devis illisible : " + exception.Message));
                        continue;
                    }

                    // A blob that carries another code would overwrite or add the wrong quote, so
                    // the request only gets an error note.
                    if (!string.Equals(document.Code, demande.Code, StringComparison.Ordinal))
                    {
                        transitions.Add(Transition.Noter(demande,
                            $"Le fichier du devis porte le code « {document.Code} » au lieu de « {demande.Code} »."));
                        continue;
                    }

                    actifs.Add(demande.Code);
                    // An existing document with the same code is replaced at its current position,
                    // so the order of the other quotes in the file is kept.
                    var position = documents.FindIndex(d => d.Code == demande.Code);
                    if (position >= 0)
                    {
                        documents[position] = document;
                    }
                    else
                    {
                        documents.Add(document);
                    }
                    transitions.Add(Transition.Deposer(demande));
                    break;

                case StatutDepose:
                    // A deposited quote that is no longer in the file was taken by the program, so
                    // the request becomes integrated.
                    if (codesDansLeFichier.Contains(demande.Code))
                    {
                        actifs.Add(demande.Code);
                        // Toujours dans le fichier : une erreur ancienne ne décrit plus ce qui se passe.
                        transitions.Add(Transition.EffacerErreur(demande));
                    }
                    else
                    {
                        transitions.Add(Transition.Integrer(demande));
                    }
                    break;

                case StatutARetirer:
                    if (codesDansLeFichier.Contains(demande.Code))
                    {
                        transitions.Add(Transition.Retirer(demande));
                    }
                    else if (demande.DateDepot is not null)
                    {
                        // Le fichier a été intégré avant que le retrait ne soit vu : le devis existe
                        // déjà dans Batigest, l'entreprise doit le savoir plutôt que de le « retirer »
                        // pour la forme.
                        transitions.Add(Transition.Integrer(demande));
                    }
                    else
                    {
                        // The quote was never deposited, so the request row is simply deleted.
                        transitions.Add(Transition.Retirer(demande));
                    }
                    break;
            }
        }

        // Les devis du fichier qu'aucune demande active ne porte, hors retraits demandés, sont
        // signalés comme orphelins. On identifie par code, pas par position.
        var orphelins = documents.Where(d => !actifs.Contains(d.Code)
                                             && !demandes.Any(x => x.Code == d.Code && x.Statut == StatutARetirer))
                                  .Select(d => d.Code)
                                  .ToList();

        // Anything not held by a pending or deposited request leaves the file. This covers
        // requested removals, orphans and quotes whose request was rejected above.
        documents.RemoveAll(d => !actifs.Contains(d.Code));

        // The comparison is by content and in order. Replacing a document with identical bytes
        // leaves the file untouched. Any reordering, or a duplicate code dropped by the grouping,
        // counts as a change and causes a rewrite.
        var modifie = !documents.Select(d => d.Contenu).SequenceEqual(existants.Select(d => d.Contenu));

        return new Plan(documents, transitions, orphelins, modifie);
    }

    // --- Effets de bord ---

    private static async Task<byte[]> LireToutAsync(FileStream flux, CancellationToken cancellationToken)
    {
        // The handle is fresh, but the read starts from 0 explicitly so it does not depend on any
        // earlier use of the stream.
        flux.Position = 0;
        using var memoire = new MemoryStream();
        await flux.CopyToAsync(memoire, cancellationToken);
        return memoire.ToArray();
    }

    /// <summary>
    /// Écrit le contenu complet (les autres devis en fond) dans le flux tenu par la garde —
    /// tronque les octets d'un contenu plus long que le nouveau — puis pousse l'écriture jusqu'au
    /// disque.
    /// </summary>
    private static async Task EcrireAsync(FileStream flux, List<BcdExportFile.Document> documents, CancellationToken cancellationToken)
    {
        var octets = BcdExportFile.Ecrire(documents);
        flux.Position = 0;
        await flux.WriteAsync(octets, cancellationToken);
        // The content is rewritten from offset 0 without reopening the file. When the new content
        // is shorter, the bytes beyond it would survive, so the length is cut to match. For
        // example, 900 new bytes written over 1200 old bytes leave 1200 bytes until this line
        // runs.
        flux.SetLength(octets.Length);
        await flux.FlushAsync(cancellationToken);
        // FlushAsync only empties the .NET buffer. Flush(true) also asks the operating system to
        // write its cache to disk, so the file is complete before the statuses are reported to the
        // site as deposited.
        flux.Flush(true);
    }

    /// <summary>Le flux du fichier d'import — null s'il n'existe pas encore.</summary>
    private static FileStream? OuvrirExistant(string chemin)
    {
        try
        {
            return new FileStream(chemin, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Violation de partage ou de verrou (erreurs 32 et 33) : un autre programme tient le fichier.
    /// </summary>
    private static bool EstUnVerrou(IOException exception)
    {
        // The low 16 bits of the HResult hold the Win32 error code. For example, 0x80070020 &
        // 0xFFFF gives 32 (sharing violation), and 0x80070021 gives 33 (lock violation).
        var erreur = exception.HResult & 0xFFFF;
        return erreur == 32 || erreur == 33;
    }

    private async Task<List<Demande>> LireDemandesAsync(MySqlConnection mysql, string localDbName, CancellationToken cancellationToken)
    {
        var demandes = new List<Demande>();

        try
        {
            await using var commande = new MySqlCommand(
                "SELECT Code, Statut, Jeton, DateDepot, " +
                "CASE WHEN Statut = @aDeposer THEN Bcd END AS Bcd " +
                "FROM `" + Table + "` " +
                "WHERE Statut IN (@aDeposer, @depose, @aRetirer) " +
                "ORDER BY DateValidation, Code", mysql);
            commande.Parameters.AddWithValue("@aDeposer", StatutADeposer);
            commande.Parameters.AddWithValue("@depose", StatutDepose);
            commande.Parameters.AddWithValue("@aRetirer", StatutARetirer);

            await using var lecteur = await commande.ExecuteReaderAsync(cancellationToken);
            while (await lecteur.ReadAsync(cancellationToken))
            {
                demandes.Add(new Demande(
                    lecteur.GetString(0),
                    lecteur.GetString(1),
                    lecteur.GetString(2),
                    lecteur.IsDBNull(3) ? null : lecteur.GetDateTime(3),
                    lecteur.IsDBNull(4) ? null : (byte[])lecteur.GetValue(4)));
            }
        }
        catch (MySqlException exception) when (exception.Number == (int)MySqlErrorCode.NoSuchTable)
        {
            // TryAdd succeeds only the first time for each database, so a missing table is
            // announced once.
            if (_tableAbsente.TryAdd(localDbName, true))
            {
                _logger.LogInformation("Envoi de devis vers Batigest inactif pour {dbName} : table {table} absente.", localDbName, Table);
            }
            // An empty list makes RunCycleAsync return before it touches the file.
            return demandes;
        }

        // Once the table can be read again, the entry is cleared, so a later disappearance is
        // announced again.
        _tableAbsente.TryRemove(localDbName, out _);
        return demandes;
    }

    /// <returns>True quand aucune transition n'a rejoué sur l'état lu.</returns>
    private async Task<bool> AppliquerAsync(MySqlConnection mysql, List<Transition> transitions, DevisExportReport rapport, CancellationToken cancellationToken)
    {
        var stable = true;

        foreach (var transition in transitions)
        {
            await using var commande = new MySqlCommand(transition.Sql, mysql);
            commande.Parameters.AddWithValue("@code", transition.Code);
            commande.Parameters.AddWithValue("@jeton", transition.Jeton);
            commande.Parameters.AddWithValue("@attendu", transition.StatutAttendu);
            // Removals and error notes do not use @nouveau in their SQL. An empty string keeps the
            // parameter defined for every statement.
            commande.Parameters.AddWithValue("@nouveau", transition.NouveauStatut ?? string.Empty);
            // Error text is capped at LongueurErreur (1000) characters. A null or empty text
            // becomes an empty string.
            commande.Parameters.AddWithValue("@erreur", Tronquer(transition.Erreur));

            var lignes = await commande.ExecuteNonQueryAsync(cancellationToken);

            if (!transition.ChangeEtat)
            {
                // Noter only writes when the stored error differs. When it is the same, zero rows
                // are affected, so a rejection repeated from one cycle to the next is neither
                // counted nor logged again.
                if (transition.Genre == GenreTransition.Erreur && lignes > 0)
                {
                    rapport.Erreurs++;
                    _logger.LogWarning("Devis {code} non déposé : {erreur}", transition.Code, transition.Erreur);
                }
                continue;
            }

            // Zero rows means the guard (code, token, status read) no longer matched. The change
            // is not counted, and the pass is marked as not stable.
            if (lignes == 0)
            {
                // La demande a changé pendant la passe (retirée de l'écran, jeton régénéré) : ce que
                // cette ligne racontait n'existe plus. La prochaine passe relira l'état courant.
                stable = false;
                continue;
            }

            switch (transition.Genre)
            {
                case GenreTransition.Deposer:
                    rapport.Deposes++;
                    _logger.LogInformation("Devis {code} déposé dans le fichier d'import de Batigest.", transition.Code);
                    break;
                case GenreTransition.Integrer:
                    rapport.Integres++;
                    _logger.LogInformation("Devis {code} intégré par Batigest (disparu du fichier d'import).", transition.Code);
                    break;
                case GenreTransition.Retirer:
                    rapport.Retires++;
                    _logger.LogInformation("Devis {code} retiré du fichier d'import (envoi annulé).", transition.Code);
                    break;
            }
        }

        return stable;
    }

    /// <summary>
    /// Annonce l'échec d'un dépôt à l'entreprise : sur chaque demande en cours d'envoi du dossier,
    /// avec la cause. Sans ça, un fichier verrouillé ou illisible laisserait des demandes
    /// « A déposer » pendant des heures sans explication.
    /// </summary>
    private async Task SignalerAsync(MySqlConnection mysql, string localDbName, List<Demande> demandes, string message, Exception exception, CancellationToken cancellationToken)
    {
        // The same message as last time is logged at information level only. A new message
        // replaces the stored one and is logged as an error with its exception.
        if (_derniereErreur.TryGetValue(localDbName, out var precedent) && precedent == message)
        {
            _logger.LogInformation("Dépôt des devis de {dbName} toujours en échec : {message}", localDbName, message);
        }
        else
        {
            _derniereErreur[localDbName] = message;
            _logger.LogError(exception, "Dépôt des devis de {dbName} impossible : {message}", localDbName, message);
        }

        try
        {
            var transitions = demandes.Select(d => Transition.Noter(d, message)).ToList();
            // A separate report is used so that error notes from a failed cycle do not add to the
            // counts of the real report.
            await AppliquerAsync(mysql, transitions, new DevisExportReport(), cancellationToken);
        }
        catch (MySqlException secondaire)
        {
            // La base est injoignable à son tour : l'échec reste dans le journal du service.
            _logger.LogWarning(secondaire, "Erreur de dépôt non remontée au site pour {dbName}.", localDbName);
        }
    }

    private static string Tronquer(string? texte)
    {
        if (string.IsNullOrEmpty(texte))
        {
            return string.Empty;
        }

        // Un message d'erreur peut être long : juste assez pour expliquer l'échec.
        return texte.Length <= LongueurErreur ? texte : texte[..LongueurErreur];
    }

    // --- Plan d'une transition (codage pur) ---

    internal enum GenreTransition
    {
        Deposer,
        Integrer,
        Retirer,
        Erreur,
        EffacerErreur
    }

    /// <summary>
    /// Ce qu'une passe doit dire au site à propos d'une demande, et sous quelle garde. Toutes les
    /// écritures portent la garde (code, jeton, statut lus) : un retrait ou une régénération de
    /// jeton entre la lecture et l'écriture n'est pas écrasé — la demande compte une transition
    /// rejouée, pas une transition effectuée.
    ///
    /// Seules les transitions qui déplacent le statut (<see cref="ChangeEtat"/>) comptent pour la
    /// stabilité de la passe ; noter ou effacer une erreur ne ferme rien.
    /// </summary>
    internal sealed record Transition(
        GenreTransition Genre,
        string Code,
        string Jeton,
        string StatutAttendu,
        string? NouveauStatut,
        string? Erreur,
        string Sql)
    {
        // Partagée par toutes les écritures : une ligne que la garde n'atteint plus n'est pas touchée.
        private const string Garde = " WHERE Code = @code AND Jeton = @jeton AND Statut = @attendu";

        /// <summary>À Batigest : à partir de maintenant il peut intégrer le devis, le site peut le retirer.</summary>
        public static Transition Deposer(Demande d) => new(GenreTransition.Deposer, d.Code, d.Jeton, d.Statut, StatutDepose, null,
            "UPDATE `" + Table + "` SET Statut = @nouveau, DateDepot = NOW(), DateEtat = NOW(), Erreur = NULL, DateErreur = NULL" + Garde);

        /// <summary>Disparu du fichier sans drapeau de retrait : Batigest l'a intégré. Événement définitif.</summary>
        public static Transition Integrer(Demande d) => new(GenreTransition.Integrer, d.Code, d.Jeton, d.Statut, StatutIntegre, null,
            "UPDATE `" + Table + "` SET Statut = @nouveau, DateIntegration = NOW(), DateEtat = NOW(), Erreur = NULL, DateErreur = NULL" + Garde);

        /// <summary>
        /// A removal deletes the request row under the same guard, so it has no new status and no
        /// error.
        /// </summary>
        public static Transition Retirer(Demande d) => new(GenreTransition.Retirer, d.Code, d.Jeton, d.Statut, null, null,
            "DELETE FROM `" + Table + "`" + Garde);

        /// <summary>
        /// La dernière erreur de dépôt, pour que l'entreprise ne la cherche pas dans le journal du
        /// service. L'écriture n'a lieu que si elle change quelque chose
        /// (<c>NOT (Erreur &lt;=&gt; @erreur)</c>) : un devis refusé d'un cycle à l'autre n'est pas
        /// réécrit à chaque cycle avec la même erreur.
        /// </summary>
        public static Transition Noter(Demande d, string message) => new(GenreTransition.Erreur, d.Code, d.Jeton, d.Statut, null, message,
            "UPDATE `" + Table + "` SET DateErreur = NOW(), Erreur = @erreur" + Garde + " AND NOT (Erreur <=> @erreur)");

        /// <summary>Une demande revenue dans le fichier : une erreur ancienne ne décrit plus ce qui se passe.</summary>
        public static Transition EffacerErreur(Demande d) => new(GenreTransition.EffacerErreur, d.Code, d.Jeton, d.Statut, null, null,
            "UPDATE `" + Table + "` SET Erreur = NULL, DateErreur = NULL" + Garde + " AND Erreur IS NOT NULL");

        /// <summary>
        /// Only these three kinds move a request's status. Noting or clearing an error never makes
        /// a pass unstable.
        /// </summary>
        public bool ChangeEtat => Genre is GenreTransition.Deposer or GenreTransition.Integrer or GenreTransition.Retirer;
    }
}
