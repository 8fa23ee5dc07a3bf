/*
 * Loads the connector settings, builds the global Serilog logger from them, then runs a generic
 * host as a Windows service with the core services and two hosted workers. The ConfigService
 * instance that supplied the logging settings is the one registered in the container, so later
 * consumers share it. The logger is configured before the host is built because UseSerilog relies
 * on the static Log.Logger. Main blocks in host.Run until the service stops, and the logger is
 * flushed on exit.
 */
using DorvaTra.Connector.Core.Models;
using DorvaTra.Connector.Core.Services;
using DorvaTra.Connector.Service;
using Serilog;
using Serilog.Events;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using Sentry;
using Sentry.Serilog;

public class Program
{
    public static void Main(string[] args)
    {
        var configService = new ConfigService();
        // Main is synchronous, so the async load is blocked on here. The settings must exist
        // before any sink can be configured.
        var settings = configService.LoadConfigAsync().GetAwaiter().GetResult();

        // The numeric LogLevel is cast straight to the Serilog enum, so the stored value must
        // follow LogEventLevel order (0 Verbose up to 5 Fatal).
        var logLevel = (LogEventLevel)settings.LogLevel;
        
        // Vérifier si le code secret "force mode dev" est présent
        bool isDevMode = settings.SecretLogCode == "ULTRA_DEV_MODE_2024";
        
        // Forcer le niveau Debug pour la console et fichier standard
        LogEventLevel consoleAndFileLevel = isDevMode ? LogEventLevel.Debug : logLevel;

        // The global minimum gates every sink. In dev mode it drops to Debug, so the console shows
        // Debug while the standard file still filters at the user's level through
        // restrictedToMinimumLevel.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(consoleAndFileLevel)
            .Enrich.FromLogContext()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                path: Path.Combine(AppContext.BaseDirectory, "logs", "connector-.log"), 
                restrictedToMinimumLevel: logLevel, // Utiliser le niveau de log choisi par l'utilisateur pour le fichier de log standard
                rollingInterval: RollingInterval.Day, 
                fileSizeLimitBytes: 1073741824, 
                retainedFileCountLimit: settings.LogRetentionDays, 
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Sentry(o => {
                // DSN du projet
                o.Dsn = "https://00000000000000000000000000000000@o0.ingest.sentry.example/0"; 
                // Only Error and above become Sentry events. Information and above are kept as
                // breadcrumbs attached to those events.
                o.MinimumEventLevel = LogEventLevel.Error; // Envoyer les erreurs à Sentry
                o.MinimumBreadcrumbLevel = LogEventLevel.Information; // Breadcrumbs
                o.AttachStacktrace = true;
                o.SendDefaultPii = false; // Opt-out de l'envoi des IP/users
                o.Debug = isDevMode; // Activer le debug de Sentry en mode développeur
            })
            // Fichier dédié au mode Développeur
            .WriteTo.Conditional(evt => isDevMode, wt =>
                wt.File(
                    path: Path.Combine(AppContext.BaseDirectory, "logs", "dev-connector-.log"),
                    restrictedToMinimumLevel: LogEventLevel.Verbose, // Tous les niveaux
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1073741824, 
                    retainedFileCountLimit: settings.LogRetentionDays,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] ({SourceContext}) {Message:lj}{NewLine}{Exception}"
                )
            )
            .CreateLogger();

        try
        {
            Log.Information("Démarrage de l'hôte du service DorvaTra.");

            // CreateDefaultBuilder with UseSerilog routes Microsoft.Extensions.Logging output
            // through the static logger configured above.
            var host = Host.CreateDefaultBuilder(args)
                .UseWindowsService(options =>
                {
                    // The service name comes from the constant that WindowsServiceManager exposes.
                    options.ServiceName = WindowsServiceManager.ServiceName;
                })
                .UseSerilog()
                .ConfigureServices(services => AjouterServices(services, configService))
                .Build();

            host.Run();
        }
        catch (Exception ex)
        {
            // Startup or runtime failures are logged as Fatal and not rethrown, so Main returns
            // normally after the logger is flushed.
            Log.Fatal(ex, "L'hôte du service a rencontré une erreur fatale et s'est arrêté.");
            Log.CloseAndFlush();
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>Services de l'hôte : ceux du cœur, la mise à jour et les deux travailleurs.</summary>
    public static void AjouterServices(IServiceCollection services, ConfigService configService)
    {
        services.AddHttpClient(); // Enregistrement de l'IHttpClientFactory
        services.AddSingleton<ConfigService>(configService);
        services.AddSingleton<SystemInfoService>();
        services.AddSingleton<ApiService>();
        services.AddSingleton<WindowsServiceManager>();
        services.AddSingleton<SageLicenseReaderService>();
        // The interface resolves to the same singleton as the concrete registration, so both
        // injection points share one reader instance.
        services.AddSingleton<ISageLicenseReaderService>(sp => sp.GetRequiredService<SageLicenseReaderService>());
        services.AddSingleton<LegacyMigrationService>();
        services.AddSingleton<ImageConversionService>();
        services.AddSingleton<ImageSyncService>();
        services.AddSingleton<SyncCatalogService>();
        services.AddSingleton<DevisExportService>();
        services.AddSingleton<MaintenanceService>();
        // SyncService is transient, so each resolution gets a fresh instance, unlike the
        // singletons registered around it.
        services.AddTransient<SyncService>();
        services.AddSingleton<UpdaterService>();
        // Both hosted services run side by side for the host's lifetime and are started in the
        // order they are registered.
        services.AddHostedService<Worker>();
        services.AddHostedService<MaintenanceWorker>();
    }
}
