using DorvaTra.Connector.Core.Models;
using Microsoft.Extensions.Logging;

namespace DorvaTra.Connector.Core.Services;

/// <summary>
/// Mise à niveau automatique des connecteurs déjà installés.
///
/// <para>
/// Avant cette version, le connecteur pilotait toutes les routes avec la clé de licence. Chaque
/// société est désormais associée à une base cloud via un <c>sync_token</c>.
/// </para>
/// <para>
/// Les connecteurs installés n'ont rien à faire ; ils rattrapent ce retard ici. Si l'association est
/// impossible, la reprise n'est pas marquée terminée et une nouvelle tentative a lieu après
/// l'intervalle de reprise.
/// </para>
/// </summary>
public class LegacyMigrationService
{
    // Intervalle entre deux tentatives de reprise.
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(15);

    private readonly ApiService _apiService;
    private readonly ConfigService _configService;
    private readonly ILogger<LegacyMigrationService> _logger;

    // Anti-flood : une seule alerte quand le rattrapage revient encore bredouille.
    private bool _hasLoggedGiveUpHint;

    // Prochaine tentative autorisée ; espace les appels au serveur.
    private System.DateTime _nextAttemptUtc = System.DateTime.MinValue;

    public LegacyMigrationService(ApiService apiService, ConfigService configService, ILogger<LegacyMigrationService> logger)
    {
        _apiService = apiService;
        _configService = configService;
        _logger = logger;
    }

    /// <summary>Vrai s'il reste des sociétés à rattraper.</summary>
    public static bool NeedsMigration(AppSettings settings)
    {
        // Without a licence key there is nothing to migrate from, so even companies lacking a
        // token are not reported as pending.
        if (string.IsNullOrWhiteSpace(settings.LicenseKey))
        {
            return false;
        }

        // Companies with no database name are skipped: the server is asked by database name, so
        // they could never be linked here.
        return settings.Companies.Any(c => string.IsNullOrEmpty(c.SyncToken) && !string.IsNullOrWhiteSpace(c.DatabaseName));
    }

    /// <param name="save">
    /// Faux quand l'appelant se charge lui-même de persister les paramètres.
    /// </param>
    public async Task<bool> TryMigrateAsync(AppSettings settings, bool save = true)
    {
        if (!NeedsMigration(settings))
        {
            return false;
        }

        // Throttles calls; MinValue lets the very first call through, MaxValue after success
        // blocks every later one on this instance.
        if (DateTime.UtcNow < _nextAttemptUtc)
        {
            return false;
        }

        // Same filter as NeedsMigration, so only companies still without a token are sent; ones
        // linked on an earlier pass are not retried.
        var pending = settings.Companies
            .Where(c => string.IsNullOrEmpty(c.SyncToken) && !string.IsNullOrWhiteSpace(c.DatabaseName))
            .ToList();

        _logger.LogInformation("Reprise automatique depuis l'ancienne clé de licence : {count} société(s) à associer.", pending.Count);

        var anyMigrated = false;
        var allResolved = true;

        foreach (var company in pending)
        {
            try
            {
                // NeedsMigration already rejected a blank key and the filter rejected blank names,
                // so both non-null assertions hold here.
                var (success, result, error) = await _apiService.MigrateLegacyLicenseAsync(settings.LicenseKey!, company.DatabaseName!);
                if (success && result != null)
                {
                    company.SyncToken = result.SyncToken;
                    company.SelectedRemoteDatabaseId = result.BaseId;
                    company.RemoteDatabaseName = result.Label;
                    anyMigrated = true;

                    // Le serveur peut fournir des identifiants de session neufs, comme pour un login
                    // classique.
                    if (!string.IsNullOrEmpty(result.SessionToken))
                    {
                        settings.SessionToken = result.SessionToken;
                        // Falls back to the stored email and name when the server sends a session
                        // without user details.
                        settings.UserEmail = result.User?.Email ?? settings.UserEmail;
                        settings.UserDisplayName = result.User?.DisplayName ?? settings.UserDisplayName;
                    }

                    _logger.LogWarning(
                        "Société '{local}' associée automatiquement à la base cloud '{remote}' (id {id}){suffix}.",
                        company.DatabaseName,
                        result.Label,
                        result.BaseId,
                        result.AlreadyDone ? " — association déjà existante" : string.Empty);
                }
                else
                {
                    allResolved = false;
                    _logger.LogWarning(
                        "Reprise impossible pour la société '{local}' : {error}. Nouvelle tentative au prochain cycle.",
                        company.DatabaseName,
                        error);
                }
            }
            catch (Exception ex)
            {
                allResolved = false;
                _logger.LogError(ex, "Erreur inattendue lors de la reprise de la société '{local}'.", company.DatabaseName);
            }
        }

        // Also checks every company, including those without a database name, so a company that
        // can never be linked keeps the migration open.
        if (allResolved && settings.Companies.All(c => !string.IsNullOrEmpty(c.SyncToken)))
        {
            settings.LegacyMigrationDone = true;
            // MaxValue makes later calls on this instance return false without any server call.
            _nextAttemptUtc = DateTime.MaxValue;
            _logger.LogWarning("Reprise terminée : toutes les sociétés utilisent désormais un sync_token.");
        }
        else
        {
            // Nouvelle tentative après l'intervalle ; les sociétés déjà reprises ne sont plus concernées.
            _nextAttemptUtc = DateTime.UtcNow + RetryInterval;

            // Aide au diagnostic : sans ce repère, une reprise qui ne se termine jamais revient en
            // silence. Signal unique : inutile de réafficher un indice déjà montré.
            if (!_hasLoggedGiveUpHint)
            {
                // Set before logging so the hint appears once per instance, however many retries
                // fail.
                _hasLoggedGiveUpHint = true;
                _logger.LogWarning(
                    "Reprise incomplète. Nouvelle tentative dans {minutes} min. Si cela persiste, vérifiez que le champ « base locale » de la société côté web correspond exactement au nom de la base Sage configurée sur ce poste.",
                    RetryInterval.TotalMinutes);
            }
        }

        // Settings are saved only when at least one company changed; a pass where everything
        // failed writes nothing, even though the next attempt time moved.
        if (anyMigrated && save)
        {
            await _configService.SaveConfigAsync(settings);
        }

        return anyMigrated;
    }
}
