/*
 * Builds the dependency container once in the constructor, after Sentry is initialized from the
 * values held by Observability. On startup it loads the saved settings and the machine identity
 * and tags later Sentry events with them, then shows the main window. Core services, the main
 * window and its view model are singletons shared across the app, while SyncService and the
 * settings pages are transient, so each resolution gives a new instance. A failure while gathering
 * that startup context is sent to Sentry and does not stop the window from opening. The file also
 * holds the value converters that App.xaml registers as resources.
 */
using System;
using System.Net.Http;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Wpf.Ui;
using Wpf.Ui.Appearance;
using DorvaTra.Connector.Core.Services;
using DorvaTra.Connector.Core.Models.Api;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Xaml;
using DorvaTra.Connector.UI.ViewModels;
using DorvaTra.Connector.UI.Views.Pages;
using System.Globalization;
using System.Windows.Data;
using Wpf.Ui.Controls;

namespace DorvaTra.Connector.UI;

public partial class App : Application
{
    /// <summary>
    /// Built once in the constructor and kept for the app's lifetime, so every type resolved in
    /// OnStartup must be registered before BuildServiceProvider runs.
    /// </summary>
    private readonly ServiceProvider _serviceProvider;

    /// <summary>
    /// The same string goes into the Sentry release name and into the global scope, so every event
    /// carries one version.
    /// </summary>
    private const string ConnectorVersion = "5.5.8";

    public App()
    {
        // Initialized first, in the constructor, so the SDK is ready before any service is built
        // and before OnStartup calls CaptureException.
        Sentry.SentrySdk.Init(o =>
        {
            o.Dsn = Observability.Dsn;
            o.Environment = Observability.Environnement;
            o.Release = Observability.Release(ConnectorVersion);
            o.TracesSampleRate = Observability.TauxTraces;
            o.AttachStacktrace = true;
            // Default PII is off, and every event also passes through Observability.Filtrer before
            // it is sent; a null result from that callback drops the event.
            o.SendDefaultPii = false;
            o.SetBeforeSend((sentryEvent, _) => Observability.Filtrer(sentryEvent));
            // SDK diagnostic output is turned on only when the environment string is exactly
            // "dev".
            o.Debug = Observability.Environnement == "dev";
        });

        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();
    }

    private void ConfigureServices(IServiceCollection services)
    {
        services.AddLogging();

        // Registers IHttpClientFactory for the services that take it as a dependency.
        services.AddHttpClient();

        // Core
        services.AddSingleton<ConfigService>();
        services.AddSingleton<SystemInfoService>();
        services.AddSingleton<SageLicenseReaderService>();
        // The interface registration forwards to the concrete singleton, so resolving either type
        // returns the same single instance rather than two.
        services.AddSingleton<ISageLicenseReaderService>(sp => sp.GetRequiredService<SageLicenseReaderService>());
        services.AddSingleton<ApiService>();
        services.AddSingleton<WindowsServiceManager>();
        services.AddSingleton<LegacyMigrationService>();
        services.AddSingleton<ImageConversionService>();
        services.AddSingleton<ImageSyncService>();
        services.AddSingleton<SyncCatalogService>();

        // Transient, so every resolution creates a new SyncService.
        services.AddTransient<SyncService>();

        // UI Services
        services.AddSingleton<INavigationService, NavigationService>();
        
        // ViewModels & Windows
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<MainWindow>(); // Resolves MainWindowViewModel automatically
        
        // Pages
        services.AddTransient<GeneralSettingsPage>();
        // Pages are transient, so each navigation that resolves one gets a new page instance.
        services.AddTransient<CompanySettingsPage>();
        services.AddTransient<PlanningSettingsPage>();
        services.AddTransient<ForceSyncPage>();
    }

    /// <summary>
    /// The awaits below run before Show, so the window appears only after the Sentry scope has been
    /// applied or the attempt has failed.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        
        // Resolved before the try block, so a failure in the telemetry setup cannot stop the
        // window from being shown; the null-conditional Show covers a missing registration.
        var mainWindow = _serviceProvider.GetService<MainWindow>();

        try
        {
            var config = _serviceProvider.GetService<ConfigService>();
            var sysInfo = _serviceProvider.GetService<SystemInfoService>();
            // GetService returns null instead of throwing for an unregistered type; skipping the
            // block then leaves Sentry without the global scope.
            if (config != null && sysInfo != null)
            {
                var settings = await config.LoadConfigAsync();
                var deviceName = await sysInfo.GetDeviceNameAsync();
                var uuid = await sysInfo.GetMachineUuidAsync();
                Observability.AppliquerPorteeGlobale(
                    Observability.PlateformeInterface, ConnectorVersion, uuid, deviceName, settings);
                // Company tags are applied only when exactly one company is configured, at index
                // 0; with zero or several companies only the global scope is set.
                if (settings.Companies.Count == 1)
                {
                    Observability.AppliquerSociete(settings.Companies[0], 0);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while loading the settings or the device identity is reported and then
            // swallowed, so startup goes on.
            Sentry.SentrySdk.CaptureException(ex);
        }

        mainWindow?.Show();
    }
}

/// <summary>
/// True becomes Visible, and anything else, null or non-bool included, becomes Collapsed;
/// ConvertBack returns true only for Visible, so Hidden maps back to false.
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return (value is bool b && b) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return value is Visibility v && v == Visibility.Visible;
    }
}

/// <summary>
/// A non-string value becomes null through the as cast and is collapsed, like an empty or
/// whitespace-only string; the conversion is one-way.
/// </summary>
public class StringNotEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

/// <summary>
/// Only a boxed true gives green; false, null or any other value gives red, and every call creates
/// a new brush.
/// </summary>
public class BoolToGreenRedConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool b && b)
        {
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 174, 96)); // Green
        }
        return new SolidColorBrush(System.Windows.Media.Color.FromRgb(192, 57, 43)); // Red
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

/// <summary>
/// Mirror of BoolToVisibilityConverter: true collapses and null shows; ConvertBack returns true for
/// both Collapsed and Hidden.
/// </summary>
public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return (value is bool b && b) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return value is Visibility v && v != Visibility.Visible;
    }
}
