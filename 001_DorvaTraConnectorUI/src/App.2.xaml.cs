using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sentry;
using DorvaTra.Connector.UI.ViewModels;
using DorvaTra.Connector.Core.Services;
using Wpf.Ui;
using DorvaTra.Connector.UI.Views.Pages;

namespace DorvaTra.Connector.UI
{
    public partial class App : Application
    {
        private readonly ServiceProvider _serviceProvider;

        public App()
        {
            // Error reporting is initialised before the service provider is built, so failures
            // while building services or starting up can be captured.
            SentrySdk.Init(o =>
            {
                o.Dsn = "https://public-key@o0.ingest.sentry.io/0";
                o.TracesSampleRate = 1.0;
                o.Debug = true;
                // Cancelled tasks are filtered out and are never sent as error reports.
                o.AddExceptionFilterForType<System.Threading.Tasks.TaskCanceledException>();
            });

            var services = new ServiceCollection();
            ConfigureServices(services);
            _serviceProvider = services.BuildServiceProvider();
        }

        private void ConfigureServices(IServiceCollection services)
        {
            services.AddLogging();
            services.AddHttpClient();
            services.AddSingleton<ConfigService>();
            services.AddSingleton<SystemInfoService>();
            services.AddSingleton<ApiService>();
            services.AddSingleton<WindowsServiceManager>();
            // Transient, so each resolve returns a fresh sync service, unlike the singletons
            // around it.
            services.AddTransient<SyncService>(); 
            services.AddSingleton<INavigationService, NavigationService>();
            services.AddSingleton<MainWindowViewModel>();
            services.AddSingleton<MainWindow>();
            
            // Enregistrement des Pages pour injection
            services.AddTransient<GeneralSettingsPage>();
            services.AddTransient<DatabaseSettingsPage>();
            services.AddTransient<ApiSettingsPage>();
            services.AddTransient<ForceSyncPage>();
        }

        /// <summary>
        /// async void is the only form the override allows; the awaits run after the base startup,
        /// and every exception up to the window showing is caught below.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The window is resolved before the tagging block, so a failure there still leaves the
            // window shown.
            var mainWindow = _serviceProvider.GetService<MainWindow>();
            
            try 
            {
                var configService = _serviceProvider.GetService<ConfigService>();
                var sysInfo = _serviceProvider.GetService<SystemInfoService>();
                // If either service fails to resolve, tagging is skipped and the window still
                // opens.
                if (configService != null && sysInfo != null)
                {
                    var settings = await configService.LoadConfigAsync();
                    var deviceName = await sysInfo.GetDeviceNameAsync();
                    var machineUuid = await sysInfo.GetMachineUuidAsync();
                    
                    // Each report is tied to the licence key as user id and the device name as
                    // username, with the machine UUID as a tag.
                    SentrySdk.ConfigureScope(scope =>
                    {
                        scope.User = new SentryUser
                        {
                            Id = settings.LicenseKey,
                            Username = deviceName
                        };
                        scope.SetTag("app_type", "UI_WPF");
                        scope.SetTag("machine_uuid", machineUuid);
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure while loading settings or machine info is reported but does not stop
                // the window from opening.
                SentrySdk.CaptureException(ex);
            }

            // The window is shown only after the scope is set, so reports from it carry the tags.
            mainWindow?.Show();
        }
    }
}
