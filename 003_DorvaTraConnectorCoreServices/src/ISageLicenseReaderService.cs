using DorvaTra.Connector.Core.Models;

namespace DorvaTra.Connector.Core.Services;

/// <summary>Lecture des modules Batigest installés ; mise en œuvre par Observability.SageLicenseReaderService.</summary>
public interface ISageLicenseReaderService
{
    SageLicenseInfo GetLicenseInfo(bool forceReload = false);
}
