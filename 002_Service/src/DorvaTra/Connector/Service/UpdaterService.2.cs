using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DorvaTra.Connector.Service
{
    public class UpdaterService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<UpdaterService> _logger;
        private const string ApiCheckUrl = "https://api.connector-updates.example/api/v1/update/check";

        public UpdaterService(ILogger<UpdaterService> logger)
        {
            _logger = logger;
            _httpClient = new HttpClient();
        }

        public async Task<bool> CheckAndApplyUpdateAsync(string currentVersion, string licenseKey)
        {
            try
            {
                _logger.LogInformation("Vérification des mises à jour...");
                string architecture = Environment.Is64BitProcess ? "x64" : "x86";
                
                var requestData = new
                {
                    current_version = currentVersion,
                    license_key = licenseKey,
                    architecture = architecture
                };

                // Log du JSON envoyé pour vérification (sans la clé de licence)
                string jsonRequest = System.Text.Json.JsonSerializer.Serialize(new { current_version = currentVersion, architecture = architecture });
                _logger.LogInformation("=> ENVOI API : {json}", jsonRequest);

                var response = await _httpClient.PostAsJsonAsync(ApiCheckUrl, requestData);
                response.EnsureSuccessStatusCode();

                var jsonString = await response.Content.ReadAsStringAsync();
                _logger.LogInformation("=> RÉPONSE API : {json}", jsonString);

                var jsonResponse = JsonSerializer.Deserialize<JsonElement>(jsonString);
                string latestVersion = jsonResponse.TryGetProperty("latest_version", out var v) ? v.GetString() : currentVersion;

                if (jsonResponse.TryGetProperty("status", out var statusProp) && statusProp.GetString() == "update_available")
                {
                    string downloadUrl = jsonResponse.GetProperty("download_url").GetString();
                    string sha256 = jsonResponse.GetProperty("sha256").GetString();

                    _logger.LogWarning("=> COMPARAISON : Locale [{local}] | En Ligne [{online}]", currentVersion, latestVersion);
                    _logger.LogWarning("Mise à jour détectée ! Téléchargement en cours...");

                    bool isDownloaded = await DownloadAndLaunchAsync(downloadUrl, sha256);
                    
                    return isDownloaded; // Retourne true si l'installeur a bien été lancé
                }
                
                _logger.LogInformation("=> COMPARAISON : Locale [{local}] | En Ligne [{online}]", currentVersion, latestVersion);
                _logger.LogInformation("Le connecteur est à jour.");
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la vérification de la mise à jour (ignorée pour ce cycle).");
                return false;
            }
        }

        private async Task<bool> DownloadAndLaunchAsync(string downloadUrl, string expectedHash)
        {
            string tempPath = Path.Combine(Path.GetTempPath(), "DorvaTraUpdate.exe");

            try
            {
                var response = await _httpClient.GetAsync(downloadUrl);
                response.EnsureSuccessStatusCode();

                await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await response.Content.CopyToAsync(fs);
                }

                // Vérification du hash SHA-256
                if (!VerifyFileHash(tempPath, expectedHash))
                {
                    _logger.LogCritical("Échec de la sécurité : Le hash du fichier téléchargé ne correspond pas ! Mise à jour annulée.");
                    File.Delete(tempPath);
                    return false;
                }

                _logger.LogInformation("Fichier téléchargé et validé. Lancement de l'installeur silencieux...");
                
                // Le service va passer en pause, mais l'installeur s'occupera de l'arrêter proprement.
                LaunchInstaller(tempPath);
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
            using (var sha = SHA256.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    byte[] hash = sha.ComputeHash(stream);
                    string computedHash = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    
                    return computedHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        private void LaunchInstaller(string installerPath)
        {
            var processInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            
            Process.Start(processInfo);
        }
    }
}
