namespace DorvaTra.Connector.Core.Services;

/// <summary>
/// Compte-rendu d’une synchronisation d’images, conçu pour être écrit tel quel dans les logs.
/// </summary>
public class ImageSyncReport
{
    public bool LogoUploaded { get; set; }
    public int Uploaded { get; set; }
    public int Unchanged { get; set; }
    public int Deleted { get; set; }
    public int Missing { get; set; }
    public int Failed { get; set; }

    /// <summary>
    /// Le lot a été interrompu globalement (ex. 429 clé API) ; les comptages du lot ne sont alors
    /// pas fiables.
    /// </summary>
    public bool Aborted { get; set; }
    public string? AbortReason { get; set; }

    /// <summary>Vrai si des images ont réellement été envoyées ou supprimées, ou si le logo a été envoyé.</summary>
    public bool HasActivity => LogoUploaded || Uploaded > 0 || Deleted > 0;

    /// <summary>
    /// Sums counts from several batches; flags are ORed, so one aborted batch marks the whole
    /// merged report aborted.
    /// </summary>
    public void Merge(ImageSyncReport other)
    {
        LogoUploaded |= other.LogoUploaded;
        Uploaded += other.Uploaded;
        Unchanged += other.Unchanged;
        Deleted += other.Deleted;
        Missing += other.Missing;
        Failed += other.Failed;
        Aborted |= other.Aborted;
        // Keeps the first abort reason seen; later reasons are dropped when several batches
        // aborted.
        AbortReason ??= other.AbortReason;
    }

    /// <summary>
    /// Missing and Failed do not count toward HasActivity, but are still printed so problems stay
    /// visible in the logs.
    /// </summary>
    public override string ToString() =>
        $"logo={(LogoUploaded ? "oui" : "non")}, envoyées={Uploaded}, inchangées={Unchanged}, " +
        $"retirées={Deleted}, absentes={Missing}, échecs={Failed}";
}

/// <summary>
/// L’intégralité du lot d’images a été abandonnée (ex. 429 clé API).
/// </summary>
public class ImageSyncAbortedException : Exception
{
    public ImageSyncAbortedException(string message) : base(message)
    {
    }
}
