/*
 * Runs a hosted loop that, after a startup delay plus a random offset, reports device state to the
 * platform once per cycle and runs any commands it gets back. ExecuteAsync drives the loop and
 * owns the failure counter. RunCycleAsync loads the configuration and keeps only companies that
 * have a sync token. It captures one status snapshot, sends it for each company, keeps the
 * shortest poll interval the replies suggest and passes commands to HandleCommandAsync. NextDelay
 * then uses the failure counter, whether a command ran and the stored suggestion to choose the
 * wait before the next cycle. Each cycle is awaited before the next wait starts, so cycles never
 * overlap.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Models.Api;
using DorvaTra.Connector.Core.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DorvaTra.Connector.Service
{
    /// <summary>
    /// Travailleur de la maintenance à distance : envoie périodiquement les battements à la plateforme
    /// et traite les éventuelles instructions du support.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Premier battement après un court délai de démarrage, puis toutes les
    /// <see cref="HeartbeatInterval"/> secondes, avec un décalage de 0–10 s pour ne pas frapper la plateforme
    /// en rafale quand des centaines d'appareils démarrent en même temps après une coupure. L'intervalle
    /// effectif est celui que la plateforme suggère (accélération à la demande pendant une intervention). Les
    /// échecs réseau ne font pas tomber le service : aucun battement ne rattrape un autre et le suivant
    /// repart normalement après le backoff.
    /// </para>
    /// Toute la logique (capture de l'état, exécution des ordres) vit dans
    /// <see cref="MaintenanceService"/>.
    /// </remarks>
    public class MaintenanceWorker : BackgroundService
    {
        /// <summary>Intervalle nominal entre deux battements : une fois par minute.</summary>
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(60);
        /// <summary>Intervalle quand une instruction a été traitée : on resynchronise vite.</summary>
        private static readonly TimeSpan BusyInterval = TimeSpan.FromSeconds(5);
        /// <summary>Plafond du backoff d'erreur.</summary>
        private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);
        /// <summary>Délai avant le premier battement, laissé au poste pour finir de démarrer.</summary>
        private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(15);

        private readonly ILogger<MaintenanceWorker> _logger;
        private readonly ConfigService _configService;
        private readonly ApiService _apiService;
        private readonly SystemInfoService _systemInfoService;
        private readonly MaintenanceService _maintenance;

        /// <summary>Décalage aléatoire (0–10 s) figé au démarrage : étale la plateforme au-delà du cycle d'une minute.</summary>
        private readonly TimeSpan _jitter = TimeSpan.FromMilliseconds(Random.Shared.Next(0, 10000));

        /// <summary>Nombre d'échecs consécutifs (pilote le backoff et la journalisation réduite).</summary>
        private int _consecutiveFailures;
        /// <summary>Bascule la journalisation en mode réduit après quelques échecs, pour que le journal
        /// ne déborde pas pendant une panne prolongée. Remise à zéro au premier cycle réussi.</summary>
        private bool _loggingReduced;
        /// <summary>Intervalle préconisé par la plateforme au dernier battement (le plus court des associations).</summary>
        private TimeSpan? _serverSuggestedInterval;

        public MaintenanceWorker(
            ILogger<MaintenanceWorker> logger,
            ConfigService configService,
            ApiService apiService,
            SystemInfoService systemInfoService,
            MaintenanceService maintenance)
        {
            _logger = logger;
            _configService = configService;
            _apiService = apiService;
            _systemInfoService = systemInfoService;
            _maintenance = maintenance;
        }

        /// <inheritdoc />
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The logged interval is the nominal one. The real wait changes once the platform
            // suggests a cadence or failures trigger backoff.
            _logger.LogInformation(
                "Maintenance à distance : battement toutes les {interval}s (décalage de {jitter} ms).",
                HeartbeatInterval.TotalSeconds, (int)_jitter.TotalMilliseconds);

            try
            {
                // The first contact is spread by the same jitter used later: with a 3.2 s jitter
                // the first cycle starts 18.2 s after launch. A stop request during this wait ends
                // the service before any cycle runs.
                await Task.Delay(StartupDelay + _jitter, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                bool handledCommand = false;

                try
                {
                    // A cycle that returns normally counts as a success even when it skipped its
                    // work (unreadable configuration, no company, no machine UUID). Those cases
                    // reset the backoff instead of growing it.
                    handledCommand = await RunCycleAsync(stoppingToken);
                    if (_consecutiveFailures > 0)
                    {
                        // This is logged even while reduced logging is on, so the end of an outage
                        // shows in the log after errors stopped being written.
                        _logger.LogInformation("Maintenance : contact rétabli avec la plateforme.");
                    }
                    _consecutiveFailures = 0;
                    _loggingReduced = false;
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Only cancellation from the stop token ends the loop. An
                    // OperationCanceledException from anything else, such as an HTTP timeout, goes
                    // to the general handler below and counts as a failure.
                    _logger.LogInformation("Maintenance à distance : arrêt demandé.");
                    break;
                }
                catch (Exception ex)
                {
                    // Failures 1 to 4 are each logged as errors. On the fourth, the switch to
                    // reduced logging is announced, and later errors stay silent until a
                    // successful cycle clears both the counter and the flag.
                    _consecutiveFailures++;
                    if (!_loggingReduced)
                    {
                        _logger.LogError(ex, "Cycle de maintenance en échec (n°{count}).", _consecutiveFailures);
                    }
                    if (_consecutiveFailures > 3 && !_loggingReduced)
                    {
                        _loggingReduced = true;
                        _logger.LogWarning("Maintenance : échecs persistants, journalisation réduite jusqu'au rétablissement.");
                    }
                }

                try
                {
                    // A stop request during this wait leaves the loop without starting another
                    // cycle.
                    await Task.Delay(NextDelay(handledCommand), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Un cycle : expédie l'état de l'appareil pour chaque association sous licence et traite les
        /// éventuelles instructions de la plateforme.
        /// </summary>
        /// <returns><see langword="true"/> si au moins une commande a été traitée.</returns>
        private async Task<bool> RunCycleAsync(CancellationToken stoppingToken)
        {
            AppSettings config;
            try
            {
                config = await _configService.LoadConfigAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Maintenance : configuration illisible, cycle ignoré.");
                // Returning false here, instead of throwing, leaves the failure counter unchanged.
                // The end of the method is not reached, so the previous suggested interval also
                // stays in place.
                return false;
            }

            // Companies without a sync token cannot authenticate, so they are dropped before any
            // network call.
            var associations = config.Companies
                .Where(company => !string.IsNullOrWhiteSpace(company.SyncToken))
                .ToList();
            if (associations.Count == 0)
            {
                _logger.LogDebug("Maintenance : aucune association, rien à signaler.");
                return false;
            }

            var machineUuid = await _systemInfoService.GetMachineUuidAsync();
            // Without a valid UUID, no company gets a heartbeat in this cycle.
            if (!SystemInfoService.IsValidUuid(machineUuid))
            {
                _logger.LogWarning("Maintenance : identifiant matériel de la machine (UUID) temporairement indisponible, battement reporté.");
                return false;
            }

            // L'état est capturé une fois par cycle et envoyé pour chaque association sous licence.
            var status = await _maintenance.BuildStatusAsync();
            bool handledCommand = false;
            // Holds the shortest interval suggested by any reply in this cycle. It stays null when
            // no reply carries a positive value, which sends NextDelay back to the nominal minute.
            TimeSpan? minSuggested = null;

            foreach (var company in associations)
            {
                // Checked for each company, so a stop request does not wait for the remaining
                // heartbeats.
                stoppingToken.ThrowIfCancellationRequested();

                // Les anomalies d'une association (réseau, licence, panne API) ne doivent pas bloquer les
                // battements des associations suivantes.
                var (ok, payload, error) = await _apiService.SendHeartbeatAsync(
                    company.SyncToken, machineUuid, "5.6.0", status, stoppingToken);

                // A failed or empty reply skips only this company. Nothing from it affects the
                // suggested interval or the commands.
                if (!ok || payload == null)
                {
                    _logger.LogDebug("Heartbeat sans réponse pour '{db}' : {error}", company.DatabaseName, error);
                    continue;
                }

                // Null, zero and negative values are ignored. With replies that suggest 30 s and
                // 10 s, minSuggested ends at 10 s.
                if (payload.NextPollSeconds is > 0)
                {
                    var suggested = TimeSpan.FromSeconds(payload.NextPollSeconds.Value);
                    if (minSuggested == null || suggested < minSuggested) minSuggested = suggested;
                }

                // Instantané détaillé vers l'espace « Appareils » : uniquement pendant une demande
                // explicite, avec le nombre d'entrées de journal que la plateforme a demandé (want_logs).
                if (payload.IsUnderControl)
                {
                    // Snapshot errors are caught here, so a pending command in the same reply is
                    // still processed.
                    try
                    {
                        // 200 log entries are requested when the reply carries no control section.
                        var wantLogs = payload.Control?.WantLogs ?? 200;
                        var controlState = await _maintenance.BuildControlStateAsync(
                            company.SyncToken, machineUuid, "5.6.0", wantLogs, stoppingToken);
                        var (sent, sendError) = await _apiService.SendControlStateAsync(
                            company.SyncToken, machineUuid, controlState, stoppingToken);
                        if (!sent)
                        {
                            _logger.LogWarning("Instantané de maintenance non déposé pour '{db}' : {error}", company.DatabaseName, sendError);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Erreur lors de la capture de l'instantané de maintenance pour '{db}'.", company.DatabaseName);
                    }
                }

                if (payload.HasCommand)
                {
                    // The flag is set before the command runs. A command whose result could not be
                    // reported still shortens the next wait to BusyInterval.
                    handledCommand = true;
                    await HandleCommandAsync(company, machineUuid, payload.Command!, stoppingToken);

                    // On repousse l'état rafraîchi après une mise à jour de la configuration, pour que
                    // l'espace « Appareils » reflète tout de suite la nouvelle configuration au lieu
                    // d'attendre le battement suivant.
                    if (payload.IsUnderControl &&
                        string.Equals(payload.Command!.Action, "UpdateConfig", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // The refreshed snapshot is built after the command has run. Its send
                            // result is not checked, and a failure is only logged at debug level.
                            var wantLogs = payload.Control?.WantLogs ?? 200;
                            var refreshed = await _maintenance.BuildControlStateAsync(
                                company.SyncToken, machineUuid, "5.6.0", wantLogs, stoppingToken);
                            await _apiService.SendControlStateAsync(
                                company.SyncToken, machineUuid, refreshed, stoppingToken);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogDebug(ex, "Impossible de déposer l'instantané rafraîchi après UpdateConfig.");
                        }
                    }
                }
            }

            // This value is replaced on every cycle that gets this far, so a suggestion lasts only
            // until the next completed cycle. Cycles that return early or throw keep the old
            // value.
            _serverSuggestedInterval = minSuggested;
            return handledCommand;
        }

        /// <summary>
        /// Exécute une instruction puis renvoie son résultat. S'il ne passe pas, l'instruction reste
        /// en attente côté plateforme.
        /// </summary>
        private async Task HandleCommandAsync(CompanyConfig company, string machineUuid, MaintenanceCommand command, CancellationToken stoppingToken)
        {
            MaintenanceOutcome outcome;
            try
            {
                // Any exception other than shutdown cancellation goes up through RunCycleAsync. It
                // skips the remaining companies, counts as a failed cycle and sends no response
                // for this command.
                outcome = await _maintenance.ExecuteAsync(command, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Arrêt du service en plein milieu d'une instruction : aucune réponse n'est envoyée.
                _logger.LogInformation("Commande n°{id} interrompue par l'arrêt du service : aucune réponse envoyée, elle sera reprise.", command.Id);
                // Rethrowing lets ExecuteAsync see the cancellation and stop the loop.
                throw;
            }

            // CancellationToken.None lets the result of a finished command reach the platform even
            // if shutdown has begun in the meantime.
            var (responseOk, responseError) = await _apiService.SendCommandResponseAsync(
                company.SyncToken, machineUuid, command.Id, outcome.Success, outcome.Result, CancellationToken.None);

            if (!responseOk)
            {
                _logger.LogWarning("Résultat de la commande n°{id} non remonté : {error}. Le serveur la reprendra.",
                    command.Id, responseError);
                // Returning here also skips any requested restart, so the process stays up while
                // the platform has not received the result.
                return;
            }

            _logger.LogInformation("Commande n°{id} ({action}) terminée : {issue}.",
                command.Id, command.Action, outcome.Success ? "succès" : "échec");

            if (outcome.RestartRequested)
            {
                // Le résultat est déjà remonté à la plateforme avant la coupure du processus.
                _maintenance.TriggerRestart(outcome.RestartDelaySeconds);
            }
        }

        /// <summary>
        /// Prochaine attente. Les erreurs successives doublent l'intervalle (plafonné à <see cref="MaxBackoff"/>) :
        /// pas de troupeau qui martèle un réseau ou une API en panne. Après une commande traitée, le
        /// battement suivant arrive vite. Sinon, l'intervalle est prolongé du décalage anti-rafale.
        /// </summary>
        private TimeSpan NextDelay(bool handledCommand)
        {
            if (_consecutiveFailures > 0)
            {
                // The wait doubles from 60 s: failure 1 waits 60 s, 2 waits 120 s, 3 waits 240 s,
                // and 4 would wait 480 s but is capped at 300 s. The exponent stops at 5, so the
                // value stays bounded however many failures build up.
                var backoff = HeartbeatInterval.TotalSeconds * Math.Pow(2, Math.Min(_consecutiveFailures - 1, 5));
                return TimeSpan.FromSeconds(Math.Min(backoff, MaxBackoff.TotalSeconds));
            }

            // A handled command overrides the platform's suggestion and gives 5 s.
            if (handledCommand) return BusyInterval;

            // La plateforme pilote la cadence ; intervalle nominal si elle n'a pas répondu avec une directive.
            if (_serverSuggestedInterval is { } suggested)
            {
                // Intervalle court (15 s ou moins) : pas de gigue.
                return suggested <= TimeSpan.FromSeconds(15) ? suggested : suggested + _jitter;
            }

            // With a jitter of 4,200 ms, the nominal wait is 64.2 s.
            return HeartbeatInterval + _jitter;
        }
    }
}
