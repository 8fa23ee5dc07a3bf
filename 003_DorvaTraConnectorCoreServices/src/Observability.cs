/*
 * Sets up Sentry reporting for the connector and reads which optional Sage Batigest Connect
 * modules are licensed on the machine. The static Observability class takes the DSN, environment
 * and trace sample rate from environment variables. It fills the global scope with machine and
 * configuration tags, pushes a per-company scope for a sync cycle, and offers Filtrer to drop
 * events whose exception chain shows a cancellation or an expected network failure.
 * SageLicenseReaderService finds the Batigest install folder through the registry, initialises the
 * native Sage library with four .ovp files and queries three options, caching the outcome for
 * twelve hours. Every failure on that path yields a fail-open SageLicenseInfo instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DorvaTra.Connector.Core.Models;
using Microsoft.Extensions.Logging;
using Sentry;

namespace DorvaTra.Connector.Core.Services
{
    public static class Observability
    {
        public const string PlateformeService = "connector_service";
        public const string PlateformeInterface = "connector_ui";

        // DSN Sentry par défaut, remplaçable via FY_SENTRY_DSN.
        private const string DsnParDefaut = "https://SENTRY_PUBLIC_KEY_PLACEHOLDER@sentry.example/7";

        /// <summary>
        /// Only an unset variable falls back to the built-in DSN, because the ?? operator keeps a
        /// variable that is set to an empty string.
        /// </summary>
        public static string Dsn => Environment.GetEnvironmentVariable("FY_SENTRY_DSN") ?? DsnParDefaut;

        /// <summary>
        /// Environnement rapporté à Sentry : forcé via FY_SENTRY_ENVIRONMENT, sinon dérivé de
        /// l'adresse de l'API (dev / beta / prod).
        /// </summary>
        public static string Environnement
        {
            get
            {
                // A non-blank override wins and is trimmed and lower-cased, so " Beta " reports
                // beta. Otherwise the API address is tested for the local and dev markers first,
                // then for beta.; the address written here contains none of them, so the result is
                // prod.
                var forcee = Environment.GetEnvironmentVariable("FY_SENTRY_ENVIRONMENT");
                if (!string.IsNullOrWhiteSpace(forcee)) return forcee.Trim().ToLowerInvariant();
                var api = "https://app.dorvatra.com".ToLowerInvariant();
                if (api.Contains("localhost") || api.Contains("127.0.0.1") || api.Contains("dev.")) return "dev";
                if (api.Contains("beta.")) return "beta";
                return "prod";
            }
        }

        /// <summary>Version publiée dans le release Sentry.</summary>
        public static string Release(string version) => $"dorvatra-connector@{version}";

        public static double TauxTraces
        {
            get
            {
                // An unset or unparsable value gives 0.0. Parsing uses the invariant culture with
                // NumberStyles.Float, which has no thousands separator, so 0.25 is read but 0,25
                // fails and also gives 0.0. Parsed values are clamped, so 1.5 becomes 1.0 and -0.2
                // becomes 0.0.
                var raw = Environment.GetEnvironmentVariable("FY_SENTRY_TRACES_SAMPLE_RATE");
                return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var valeur)
                    ? Math.Clamp(valeur, 0.0, 1.0)
                    : 0.0;
            }
        }

        /// <summary>
        /// Portée globale : utilisateur, tags du poste et contexte de configuration.
        /// </summary>
        public static void AppliquerPorteeGlobale(string plateforme, string version,
            string machineUuid, string machineName, AppSettings? settings)
        {
            // The user id falls back to poste-inconnu for a null or blank uuid. The machine_uuid
            // tag only replaces null, so a blank uuid is tagged as given. The username prefers the
            // display name from settings and falls back to the machine name, which is also used
            // when settings is null.
            SentrySdk.ConfigureScope(scope =>
            {
                scope.User = new SentryUser
                {
                    Id = string.IsNullOrWhiteSpace(machineUuid) ? "poste-inconnu" : machineUuid,
                    Username = string.IsNullOrWhiteSpace(settings?.UserDisplayName) ? machineName : settings!.UserDisplayName
                };
                scope.SetTag("platform", plateforme);
                scope.SetTag("app_env", Environnement);
                scope.SetTag("connector_version", version);
                scope.SetTag("machine_uuid", machineUuid ?? "inconnu");
                scope.SetTag("api_base", "https://app.dorvatra.com");
                // Without settings only the five machine-level tags above are set; the company
                // count, migration flag and configuration context need a loaded AppSettings.
                if (settings is not null)
                {
                    // The context records the SQL server, port and authentication mode, but
                    // session_ouverte only says whether a session token is present, not what it
                    // is. A connection type of exactly "1" is reported as Windows and any other
                    // value, null included, as SQL. societes_actives counts companies with
                    // IsSyncEnabled, while companies_count counts them all.
                    scope.SetTag("companies_count", settings.Companies.Count.ToString());
                    scope.SetTag("legacy_migrated", settings.LegacyMigrationDone ? "true" : "false");

                    // Configuration du poste, jointe à chaque événement.
                    scope.Contexts["Configuration du poste"] = new Dictionary<string, object?>
                    {
                        ["serveur_sql"] = settings.GlobalDbServer,
                        ["port_sql"] = settings.GlobalDbPort,
                        ["authentification"] = settings.GlobalDbConnectionType == "1" ? "Windows" : "SQL",
                        ["intervalle_secondes"] = settings.SyncIntervalSeconds,
                        ["societes_actives"] = settings.Companies.FindAll(c => c.IsSyncEnabled).Count,
                        ["quota_societes"] = settings.MaxDatabases,
                        ["session_ouverte"] = !string.IsNullOrEmpty(settings.SessionToken)
                    };
                }
            });
        }

        /// <summary>Portée locale : vaut pour CE cycle de sync, elle ne fuit pas sur la société d'après.</summary>
        public static IDisposable? OuvrirPorteeSociete(CompanyConfig company, int licenceId = 0)
        {
            // PushScope starts a new scope copied from the current one, so the global tags stay
            // and the company tags land on the copy. The caller must dispose the returned handle
            // when the cycle ends; that returns to the outer scope and keeps these tags off the
            // next company. The push has to come before AppliquerSociete, otherwise the tags would
            // be written to the outer scope.
            var porteeExterne = SentrySdk.PushScope();
            AppliquerSociete(company, licenceId);
            return porteeExterne;
        }

        /// <summary>
        /// Tags de la société en cours. Le SyncToken n'est tagué que par son empreinte.
        /// </summary>
        public static void AppliquerSociete(CompanyConfig company, int licenceId = 0)
        {
            SentrySdk.ConfigureScope(scope =>
            {
                // A licence id of zero or less leaves licence_id alone, so a value already set in
                // the current scope is kept.
                if (licenceId > 0) scope.SetTag("licence_id", licenceId.ToString());
                scope.SetTag("base_id", company.SelectedRemoteDatabaseId.ToString());
                scope.SetTag("db_name", string.IsNullOrWhiteSpace(company.RemoteDatabaseName) ? "non-associee" : company.RemoteDatabaseName);
                scope.SetTag("db_source", company.DatabaseName);
                // The raw SyncToken is never tagged, only its 12-character fingerprint, which
                // still lets events carrying the same token be grouped.
                scope.SetTag("sync_token_fp", Empreinte(company.SyncToken));
                scope.SetTag("images_articles", company.SyncElementImages ? "true" : "false");
            });
        }

        public static void CompleterLicence(int licenceId, string dbName)
        {
            // Ids of zero or less change nothing. A blank dbName keeps the db_name tag already in
            // the scope, such as non-associee from AppliquerSociete.
            if (licenceId <= 0) return;
            SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag("licence_id", licenceId.ToString());
                if (!string.IsNullOrWhiteSpace(dbName)) scope.SetTag("db_name", dbName);
            });
        }

        public static string Empreinte(string secret)
        {
            // Null or empty gives aucun. Otherwise the UTF-8 bytes are hashed with SHA-256, and
            // the 64 hex characters are cut to the first 12, which is 6 bytes, then lower-cased;
            // the same secret always yields the same fingerprint.
            if (string.IsNullOrEmpty(secret)) return "aucun";
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
            return Convert.ToHexString(hash)[..12].ToLowerInvariant();
        }

        /// <summary>
        /// Écarte les événements attendus : arrêt du connecteur, connexions coupées ou refusées,
        /// échecs TLS, serveurs SQL / MySQL injoignables et erreurs de connexion HTTP.
        /// </summary>
        public static SentryEvent? Filtrer(SentryEvent sentryEvent)
        {
            // Events without an exception, such as plain messages, are always kept.
            var exception = sentryEvent.Exception;
            if (exception is null) return sentryEvent;

            // Le mécanisme d'abandon lève souvent la SocketException en racine d'une
            // HttpRequestException / MySqlException / SqlException : on remonte la
            // chaîne ENTIÈRE via InnerException, pas seulement le type de surface.
            var toutesLesExceptions = ExtraireToutesLesExceptions(exception);

            // A single matching level anywhere in the chain drops the whole event. For each level,
            // from the surface exception down, the rules are tried in order. Message tests cover
            // both French and English wordings. MySqlException and HttpIOException are matched by
            // type name, so no compile-time reference to those types is needed, while SqlException
            // is referenced by its full type.
            foreach (var erreur in toutesLesExceptions)
            {
                // Arrêt volontaire.
                if (erreur is TaskCanceledException or OperationCanceledException) return null;

                // Connexion coupée ou refusée.
                //   10053 → connexion abandonnée localement.
                //   10054 → fermée par l'hôte distant.
                //   10061 → connexion refusée.
                if (erreur is SocketException se &&
                    (se.ErrorCode == 10054 || se.ErrorCode == 10053 || se.ErrorCode == 10061 ||
                     se.SocketErrorCode == SocketError.ConnectionRefused ||
                     se.Message.Contains("fermée par l’hôte distant") ||
                     se.Message.Contains("réinitialisée") ||
                     se.Message.Contains("abandonnée par un logiciel") ||
                     se.Message.Contains("expressément refusée") ||
                     se.Message.Contains("Connection refused"))) return null;

                // IOException levées en cascade à partir d'une coupure TCP ou TLS.
                if (erreur is IOException ioe &&
                    (ioe.Message.Contains("I/O error occurred") ||
                     ioe.Message.IndexOf("handshake", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     ioe.Message.IndexOf("SSL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     ioe.Message.Contains("response ended prematurely"))) return null;

                // Échec TLS « Authentication to host ... failed ».
                if (erreur is AuthenticationException ae &&
                    (ae.Message.IndexOf("Authentication to host", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     ae.Message.IndexOf("handshake", StringComparison.OrdinalIgnoreCase) >= 0)) return null;

                // Même échec, porté par un message non typé.
                if (erreur.Message.IndexOf("Authentication to host", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (erreur.Message.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     erreur.Message.IndexOf("I/O error", StringComparison.OrdinalIgnoreCase) >= 0)) return null;

                // MySQL injoignable.
                if (erreur.GetType().Name == "MySqlException" &&
                    (erreur.Message.Contains("Timeout expired") ||
                     erreur.Message.Contains("Unable to connect") ||
                     erreur.Message.Contains("Fatal error encountered"))) return null;

                // SQL Server injoignable.
                if (erreur is Microsoft.Data.SqlClient.SqlException se2 &&
                    (se2.Number == -1 || se2.Number == 0 || se2.Number == 2 || se2.Number == 53 || se2.Number == 258 || se2.Number == 10054 || se2.Number == 10061 ||
                     se2.Message.Contains("A network-related or instance-specific error occurred", StringComparison.OrdinalIgnoreCase) ||
                     se2.Message.Contains("The wait operation timed out", StringComparison.OrdinalIgnoreCase) ||
                     se2.Message.Contains("Le serveur n'a pas été trouvé ou n'était pas accessible", StringComparison.OrdinalIgnoreCase) ||
                     se2.Message.Contains("Dépassement du délai", StringComparison.OrdinalIgnoreCase) ||
                     se2.Message.Contains("The server was not found or was not accessible", StringComparison.OrdinalIgnoreCase)))
                {
                    return null;
                }

                // HttpRequestException de connexion/noms/SSL
                if (erreur is HttpRequestException hre &&
                    (hre.HttpRequestError == HttpRequestError.ConnectionError ||
                     hre.HttpRequestError == HttpRequestError.NameResolutionError ||
                     hre.Message.IndexOf("SSL connection could not be established", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     hre.Message.IndexOf("expressément refusée", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     hre.Message.IndexOf("actively refused", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     hre.Message.IndexOf("Connection refused", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     hre.Message.IndexOf("Hôte inconnu", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     hre.Message.IndexOf("No such host", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // An HttpRequestException is dropped on its connection or name-resolution
                    // category or on one of the listed message texts; any other category passes on
                    // to the next level of the chain.
                    return null;
                }

                // Réponse HTTP interrompue.
                if (erreur.GetType().Name == "HttpIOException" &&
                    erreur.Message.Contains("response ended prematurely")) return null;
            }

            // Les exceptions SQL, MySQL et d'URI restantes sont conservées.
            if (ContientType(exception, "MySqlException"))
                return sentryEvent;

            if (ContientType(exception, "SqlException"))
                return sentryEvent;

            if (ContientType(exception, "UriFormatException"))
                return sentryEvent;

            // Anything not matched by a rule at any level is kept unchanged, whatever its type.
            return sentryEvent;
        }

        /// <summary>
        /// Indique si un niveau quelconque de la chaîne est du type donné.
        /// Comparaison par nom court ou nom qualifié (Name ou FullName).
        /// </summary>
        private static bool ContientType(Exception exception, string nomDuType)
        {
            // Because both Name and FullName are compared, a short name such as SqlException
            // matches a type of that name in any namespace.
            return ExtraireToutesLesExceptions(exception)
                .Exists(e => e.GetType().Name == nomDuType ||
                             e.GetType().FullName == nomDuType);
        }

        /// <summary>
        /// Retourne la liste des exceptions de la chaîne (racine + InnerException + AggregateException.InnerExceptions).
        /// </summary>
        private static List<Exception> ExtraireToutesLesExceptions(Exception racine)
        {
            // Walks the chain breadth-first from the root. An AggregateException contributes every
            // entry of InnerExceptions, and any other exception contributes its single
            // InnerException. Exception does not override Equals, so Contains compares references;
            // an exception reachable twice is listed once, and the walk cannot loop. Example: an
            // HttpRequestException wrapping an IOException wrapping a SocketException yields those
            // three in that order.
            var liste = new List<Exception>();
            var file = new Queue<Exception>();
            file.Enqueue(racine);

            while (file.Count > 0)
            {
                var courant = file.Dequeue();
                if (!liste.Contains(courant)) liste.Add(courant);

                // The InnerException of an AggregateException is the first entry of
                // InnerExceptions, so following only the collection loses nothing.
                if (courant is AggregateException ae)
                {
                    foreach (var inner in ae.InnerExceptions)
                        if (inner is not null && !liste.Contains(inner)) file.Enqueue(inner);
                }
                else if (courant.InnerException is not null && !liste.Contains(courant.InnerException))
                {
                    file.Enqueue(courant.InnerException);
                }
            }
            return liste;
        }
    }

        /// <summary>
        /// Reports which optional Batigest Connect modules are present, asking sage.common.dll and
        /// caching one SageLicenseInfo per instance for twelve hours.
        /// </summary>
        public class SageLicenseReaderService : ISageLicenseReaderService
        {
            private readonly ILogger<SageLicenseReaderService> _logger;
            /// <summary>
            /// Null until the first read; after that it holds the last result, success or
            /// fail-open.
            /// </summary>
            private SageLicenseInfo? _cachedInfo;
            /// <summary>
            /// Passed unchanged as the lVersion argument of PersoDllInit.
            /// </summary>
            private const long BatigestVersionConstant = 0x00120000;
            /// <summary>
            /// Written together with _cachedInfo on every exit of the read, so the age check
            /// measures from the last attempt, whether it succeeded or failed.
            /// </summary>
            private DateTime _lastReadTime = DateTime.MinValue;
            /// <summary>
            /// Serialises the native read so that at most one thread runs PersoDllInit at a time.
            /// </summary>
            private readonly object _lock = new object();

            public SageLicenseReaderService(ILogger<SageLicenseReaderService> logger)
            {
                _logger = logger;
            }

            public SageLicenseInfo GetLicenseInfo(bool forceReload = false)
            {
                // Fast path without the lock: a cached result younger than twelve hours is
                // returned unless forceReload is set. Example: after a read at 08:00 UTC, a call
                // at 19:59 reuses it, and one at 20:00 reads again because TotalHours is then
                // exactly 12.
                if (!forceReload && _cachedInfo != null && (DateTime.UtcNow - _lastReadTime).TotalHours < 12)
                {
                    return _cachedInfo;
                }

                lock (_lock)
                {
                // Checked again under the lock because another thread may have finished a read
                // while this one waited, which avoids a second native call.
                if (!forceReload && _cachedInfo != null && (DateTime.UtcNow - _lastReadTime).TotalHours < 12)
                {
                    return _cachedInfo;
                }

                // Every exit path, failures included, stores its result and timestamp. A fail-open
                // result is therefore also reused for twelve hours unless forceReload is passed.
                try
                {
                // A null path from the lookup and a path missing on disk both lead to fail-open.
                string installPath = GetBatigestInstallPath();
                if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath))
                {
                    _logger.LogWarning("Répertoire d'installation Batigest Connect introuvable dans le registre. Application du mode de repli fail-open (tous modules actifs).");
                    _cachedInfo = SageLicenseInfo.CreateFailOpen("Répertoire Batigest Connect introuvable.");
                    _lastReadTime = DateTime.UtcNow;
                    return _cachedInfo;
                }

                string pathParam = Path.Combine(installPath, "parpgm.ovp");
                string pathSoc = Path.Combine(installPath, "inssoc.ovp");
                string pathPerso = Path.Combine(installPath, "perpro.ovp");
                string pathExpert = Path.Combine(installPath, "expert.ovp");

                // All four files must exist; if any one is missing the native library is never
                // called.
                if (!File.Exists(pathParam) || !File.Exists(pathSoc) || !File.Exists(pathPerso) || !File.Exists(pathExpert))
                {
                    _logger.LogWarning("Fichiers de licence .ovp manquants dans '{path}'. Application du mode de repli fail-open (tous modules actifs).", installPath);
                    _cachedInfo = SageLicenseInfo.CreateFailOpen("Fichiers .ovp manquants.");
                    _lastReadTime = DateTime.UtcNow;
                    return _cachedInfo;
                }

                // The instance handle and both icon ids are passed as zero. A return of 0 is
                // treated as success and any other value as failure.
                short initResult = NativeMethods.PersoDllInit(IntPtr.Zero, pathParam, pathSoc, pathPerso, pathExpert, 0, 0, BatigestVersionConstant);

                if (initResult != 0)
                {
                    _logger.LogWarning("PersoDllInit a retourné un code d'erreur ({code}). Application du mode de repli fail-open.", initResult);
                    _cachedInfo = SageLicenseInfo.CreateFailOpen($"PersoDllInit code {initResult}");
                    _lastReadTime = DateTime.UtcNow;
                    return _cachedInfo;
                }

                // The options are queried only after a successful init, and their three results
                // are stored as returned.
                bool hasSav = NativeMethods.PersoGetOp(46);
                bool hasChantierAvance = NativeMethods.PersoGetOp(47);
                bool hasChantierSimplifie = NativeMethods.PersoGetOp(48);

                // The advanced mode wins over the simplified one: with both options true the mode
                // is avance, and with neither it is aucun.
                string chantierMode = "aucun";
                if (hasChantierAvance)
                {
                    chantierMode = "avance";
                }
                else if (hasChantierSimplifie)
                {
                    chantierMode = "simplifie";
                }

                // AllModulesEnabled is false on this path, so the three flags carry the detected
                // state, and DetectionSource records that they came from PersoGetOp.
                _cachedInfo = new SageLicenseInfo
                {
                    ChantierMode = chantierMode,
                    DetectionSource = "perso_get_op",
                    AllModulesEnabled = false,
                    HasSav = hasSav,
                    HasChantierAvance = hasChantierAvance,
                    HasChantierSimplifie = hasChantierSimplifie,
                    Timestamp = DateTime.UtcNow
                };

                _lastReadTime = DateTime.UtcNow;

                _logger.LogInformation("Modules Sage Batigest Connect détectés : ModeChantier={mode}, SAV={sav}, ChantierAvancé={adv}, ChantierSimplifié={sim}",
                    chantierMode, hasSav, hasChantierAvance, hasChantierSimplifie);

                return _cachedInfo;
            }
            catch (DllNotFoundException dllEx)
            {
                // This catch and the next two cover the P/Invoke layer: the DLL cannot be loaded,
                // an export is missing, or the image does not match the process. Each keeps the
                // exception message as the fail-open reason.
                _logger.LogWarning(dllEx, "sage.common.dll introuvable sur le système. Mode fail-open appliqué.");
                _cachedInfo = SageLicenseInfo.CreateFailOpen(dllEx.Message);
                _lastReadTime = DateTime.UtcNow;
                return _cachedInfo;
            }
            catch (EntryPointNotFoundException entryEx)
            {
                _logger.LogWarning(entryEx, "Point d'entrée P/Invoke introuvable dans sage.common.dll. Mode fail-open appliqué.");
                _cachedInfo = SageLicenseInfo.CreateFailOpen(entryEx.Message);
                _lastReadTime = DateTime.UtcNow;
                return _cachedInfo;
            }
            catch (BadImageFormatException imgEx)
            {
                _logger.LogWarning(imgEx, "Incompatibilité d'architecture (32/64 bits) avec sage.common.dll. Mode fail-open appliqué.");
                _cachedInfo = SageLicenseInfo.CreateFailOpen(imgEx.Message);
                _lastReadTime = DateTime.UtcNow;
                return _cachedInfo;
            }
            catch (Exception ex)
            {
                // Any other exception also degrades to fail-open with its message, so nothing
                // thrown inside this try reaches the caller.
                _logger.LogWarning(ex, "Erreur imprévue lors de la détection des modules Sage. Mode fail-open appliqué.");
                _cachedInfo = SageLicenseInfo.CreateFailOpen(ex.Message);
                _lastReadTime = DateTime.UtcNow;
                return _cachedInfo;
            }
            }
        }

            /// <summary>
            /// Tries the 32-bit registry view first, then the process's default view, then a fixed
            /// folder, and returns null when none of them gives anything. A CheminExe value naming
            /// an existing file yields its folder, so C:\App\prog.exe gives C:\App. Any other
            /// non-blank value is taken as the folder itself, with trailing backslashes removed.
            /// Registry errors are swallowed so the next source is tried.
            /// </summary>
            private static string? GetBatigestInstallPath()
            {
                try
                {
                    using (var hive32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                    using (var key32 = hive32.OpenSubKey(@"SOFTWARE\Sage\BTGCNCT"))
                    {
                        var exePath = key32?.GetValue("CheminExe") as string;
                        if (!string.IsNullOrWhiteSpace(exePath))
                        {
                            if (File.Exists(exePath))
                            {
                                return Path.GetDirectoryName(exePath);
                            }
                            return exePath.TrimEnd('\\');
                        }
                    }
                }
                catch
                {
                    // Ignorer les erreurs d'accès au registre et tenter les autres chemins
                }

                try
                {
                    // In a 32-bit process the default view is the 32-bit one, so this second try
                    // only reads a different key in a 64-bit process.
                    using (var hiveDef = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default))
                    using (var keyDef = hiveDef.OpenSubKey(@"SOFTWARE\Sage\BTGCNCT"))
                    {
                        var exePath = keyDef?.GetValue("CheminExe") as string;
                        if (!string.IsNullOrWhiteSpace(exePath))
                        {
                            if (File.Exists(exePath))
                            {
                                return Path.GetDirectoryName(exePath);
                            }
                            return exePath.TrimEnd('\\');
                        }
                    }
                }
                catch
                {
                }

                // Fallback sur le chemin par défaut
                if (Directory.Exists(@"C:\Sage\BatigestConnect"))
                {
                    return @"C:\Sage\BatigestConnect";
                }

                // GetLicenseInfo treats null the same as a missing folder and falls back to
                // fail-open.
                return null;
            }

            private static class NativeMethods
            {
                /// <summary>
                /// The four file paths are marshalled as ANSI strings with the stdcall convention.
                /// The short result is the init status that GetLicenseInfo compares with 0.
                /// </summary>
                [DllImport("sage.common.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
                public static extern short PersoDllInit(
                    IntPtr hInst,
                    string lpFileParam,
                    string lpFileSoc,
                    string lpFilePerso,
                    string lpFileExpert,
                    ushort idIconGroup,
                    ushort idIconAppl,
                    long lVersion);

                /// <summary>
                /// The bool return is marshalled by default as a 4-byte Win32 BOOL, where any
                /// nonzero value means true.
                /// </summary>
                [DllImport("sage.common.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
                public static extern bool PersoGetOp(long lOption);
            }
        }
}
