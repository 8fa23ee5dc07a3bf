/*
 * Asks the platform's update endpoint (PlatformUrl in the settings) whether a newer build exists. If so, it downloads the installer to
 * the temp folder, checks its SHA-256 against the value in the reply and starts it silently.
 * CheckAndApplyUpdateAsync posts the version and token and reads the JSON reply.
 * DownloadAndLaunchAsync places the file, downloads it, then calls VerifyFileHash and
 * LaunchInstaller in that order. One HttpClient and one retry policy, built in the constructor,
 * serve both requests, and failures are logged and returned as false instead of thrown.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using DorvaTra.Connector.Core.Services;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace DorvaTra.Connector.Service
{
    public class UpdaterService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<UpdaterService> _logger;
        private readonly AsyncRetryPolicy<HttpResponseMessage> _retryPolicy;
        private readonly ConfigService _configService;

        // Chemin de la vérification de mise à jour sur la plateforme
        private const string ApiCheckPath = "/api/auth/api_connector_workers.php?action=update_check";

        public UpdaterService(ILogger<UpdaterService> logger, ConfigService configService)
        {
            _logger = logger;
            _configService = configService;
            // Le client réutilise son pool de sockets : un client jetable par vérification épuiserait
            // les ports éphémères.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            // Transport errors and 5xx responses are retried three times with a fixed 2 s pause,
            // so a request makes at most four attempts. 4xx responses come back at once and then
            // fail at EnsureSuccessStatusCode. A timeout raises TaskCanceledException, which is
            // not retried.
            _retryPolicy = Policy
                .Handle<HttpRequestException>()
                .OrResult<HttpResponseMessage>(r => (int)r.StatusCode >= 500)
                .WaitAndRetryAsync(3, _ => TimeSpan.FromSeconds(2),
                    onRetry: (outcome, delay, attempt, _) =>
                    {
                        // On a 5xx response the exception is null, so the status code becomes the
                        // logged reason.
                        var reason = outcome.Exception?.Message ?? $"HTTP {(int)outcome.Result.StatusCode}";
                        _logger.LogWarning("Tentative {attempt}/3 échouée ({reason}). Réessai dans {delay}s...",
                            attempt, reason, delay.TotalSeconds);
                        // The discarded 5xx response is released so its connection returns to the pool.
                        outcome.Result?.Dispose();
                    });
        }

        /// <summary>
        /// Interroge le serveur, compare les versions, télécharge et lance la mise à jour si besoin.
        /// </summary>
        /// <param name="currentVersion">La version locale actuelle du connecteur (ex: "5.2.2")</param>
        /// <param name="syncToken">La clé de sécurité/authentification du client</param>
        public async Task<bool> CheckAndApplyUpdateAsync(string currentVersion, string syncToken)
        {
            // Both values go into the request body. If either is missing, the check ends before
            // any network call.
            if (string.IsNullOrWhiteSpace(currentVersion) || string.IsNullOrWhiteSpace(syncToken))
            {
                _logger.LogWarning("Vérification de mise à jour ignorée : la version actuelle ou la clé de licence est introuvable.");
                return false;
            }

            try
            {
                _logger.LogInformation("Vérification des mises à jour...");

                // Envoi des paramètres de requête
                string architecture = Environment.Is64BitProcess ? "x64" : "x86";
                var requestBody = new { current_version = currentVersion, sync_token = syncToken, architecture };
                var apiCheckUrl = (await _configService.LoadConfigAsync()).PlatformUrl.TrimEnd('/') + ApiCheckPath;

                _logger.LogInformation("=> ENVOI API : version installée {version}", currentVersion);

                var response = await _retryPolicy.ExecuteAsync(() => _httpClient.PostAsJsonAsync(apiCheckUrl, requestBody));
                // After the retries, a final 5xx or any 4xx throws here, and the catch below turns
                // it into a skipped check.
                response.EnsureSuccessStatusCode();

                var jsonResponse = await response.Content.ReadAsStringAsync();

                _logger.LogInformation("=> RÉPONSE API : {json}", jsonResponse);

                // Lecture de la réponse avec System.Text.Json
                var root = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(jsonResponse);

                // latest_version is used only for logging. When it is absent, the local version is
                // shown on both sides.
                var latestVersionValue = root.TryGetProperty("latest_version", out var vProp) ? vProp.GetString() : currentVersion;

                // Only the exact status update_available starts a download. Any other or missing
                // status means the connector is up to date.
                if (root.TryGetProperty("status", out var statusProp) && statusProp.GetString() == "update_available")
                {
                    // If a reply announces an update without download_url or sha256, GetProperty
                    // throws KeyNotFoundException, which the outer catch turns into false.
                    string downloadUrl = root.GetProperty("download_url").GetString()!;
                    string expectedHash = root.GetProperty("sha256").GetString()!;

                    _logger.LogWarning("=> COMPARAISON : Locale [{local}] | En Ligne [{online}]", currentVersion, latestVersionValue);
                    _logger.LogWarning("Mise à jour détectée ! Téléchargement en cours...");
                    return await DownloadAndLaunchAsync(downloadUrl, expectedHash);
                }
                else
                {
                    _logger.LogInformation("=> COMPARAISON : Locale [{local}] | En Ligne [{online}]", currentVersion, latestVersionValue);
                    _logger.LogInformation("Le connecteur est à jour.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la vérification de la mise à jour (ignorée pour ce cycle).");
                return false;
            }
        }

        private async Task<bool> DownloadAndLaunchAsync(string downloadUrl, string expectedHash)
        {
            // The name is fixed. A file left by an earlier attempt is deleted first, and a unique
            // name is used when that delete fails.
            string tempPath = Path.Combine(Path.GetTempPath(), "DorvaTraUpdate.exe");
            try
            {
                if (File.Exists(tempPath))
                {
                    // Verrou résiduel toléré : sous Windows on ne peut pas supprimer un fichier encore
                    // tenu ouvert ; on bascule alors sur un nom unique.
                    try { File.Delete(tempPath); }
                    catch { tempPath = Path.Combine(Path.GetTempPath(), $"DorvaTraUpdate_{Guid.NewGuid():N}.exe"); }
                }

                // Téléchargement du fichier avec la politique de réessai
                using var response = await _retryPolicy.ExecuteAsync(() => _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead));
                // ResponseHeadersRead lets the body stream to disk instead of being held in
                // memory.
                response.EnsureSuccessStatusCode();

                // Copie en flux vers le fichier temporaire
                await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // The file is closed at the end of this block, before hashing opens it again
                    // for reading.
                    await response.Content.CopyToAsync(fs);
                }

                // Vérification de l'intégrité (SHA256)
                if (!VerifyFileHash(tempPath, expectedHash))
                {
                    _logger.LogCritical("Échec de la sécurité : Le hash du fichier téléchargé ne correspond pas ! Mise à jour annulée.");
                    // A file that fails the check is removed, so it cannot be launched later.
                    File.Delete(tempPath);
                    return false;
                }

                _logger.LogInformation("Fichier téléchargé et validé. Lancement de l'installeur silencieux...");

                // Lancer l'installeur avec un flag silencieux
                LaunchInstaller(tempPath);

                // True means the installer process was started, not that the installation
                // finished.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors du téléchargement de la mise à jour.");
                return false;
            }
        }

        private bool VerifyFileHash(string filePath, string expectedHash)
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hashBytes = sha256.ComputeHash(stream);
            // This gives lowercase hex with no separators; for example, bytes 0xAB 0x01 become
            // "ab01". The comparison ignores case, so an uppercase expected value also matches.
            var actualHash = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();

            return actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
        }

        private void LaunchInstaller(string installerPath)
        {
            // /SUPPRESSMSGBOXES et /VERYSILENT pour Inno Setup
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // The process is started but not awaited, and its exit code is never read.
            System.Diagnostics.Process.Start(psi);
        }
    }
}
