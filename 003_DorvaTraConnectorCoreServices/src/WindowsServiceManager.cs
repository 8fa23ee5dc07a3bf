/*
 * Queries and drives one Windows service, looked up by a fixed name through ServiceController,
 * with each call run on the thread pool. The local enum lists the ServiceControllerStatus values 1
 * to 7 in order after NotFound, so a status can be cast straight across, and NotFound (0) comes
 * only from the two caught exceptions. Start and stop share one helper: it acts only when the
 * service is not already in the wanted state, waits up to 30 seconds, and turns any failure into a
 * logged false. Restart stops and then starts, and skips the start if the stop failed.
 */
using System.ServiceProcess;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorvaTra.Connector.Core.Services;

/// <summary>
/// Pilote le service Windows du connecteur (ServiceController). Hors de Windows, ou sans le
/// service installé, le statut est NotFound et les commandes échouent sans lever d'exception.
/// </summary>
public class WindowsServiceManager
{
    public const string ServiceName = "DorvaTraService";
    private static readonly TimeSpan Attente = TimeSpan.FromSeconds(30);

    public enum ServiceStatus { NotFound, Stopped, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    private readonly ILogger<WindowsServiceManager> _logger;

    public WindowsServiceManager(ILogger<WindowsServiceManager>? logger = null)
    {
        _logger = logger ?? NullLogger<WindowsServiceManager>.Instance;
    }

    public Task<ServiceStatus> GetStatusAsync() => Task.Run(() =>
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            return (ServiceStatus)controller.Status;
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException)
        {
            return ServiceStatus.NotFound;
        }
    });

    public Task<bool> StartServiceAsync() => ChangeAsync(ServiceControllerStatus.Running, c => c.Start());

    public Task<bool> StopServiceAsync() => ChangeAsync(ServiceControllerStatus.Stopped, c => c.Stop());

    public async Task<bool> RestartServiceAsync() => await StopServiceAsync() && await StartServiceAsync();

    /// <summary>Démarrage automatique et redémarrage après échec, réglés par sc.exe.</summary>
    public async Task EnsureServiceConfigurationAsync()
    {
        if (!OperatingSystem.IsWindows() || await GetStatusAsync() == ServiceStatus.NotFound) return;
        // Asks sc.exe to restart the service 5000 ms after each of the first three failures, and
        // to reset the failure count after 86400 s, which is one day.
        using var sc = System.Diagnostics.Process.Start("sc.exe", $"failure {ServiceName} reset= 86400 actions= restart/5000/restart/5000/restart/5000");
        await sc!.WaitForExitAsync();
    }

    private Task<bool> ChangeAsync(ServiceControllerStatus wanted, Action<ServiceController> action) => Task.Run(() =>
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            if (controller.Status != wanted)
            {
                action(controller);
                controller.WaitForStatus(wanted, Attente);
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Service {name} : passage à {status} impossible ({error}).", ServiceName, wanted, ex.Message);
            return false;
        }
    });
}
