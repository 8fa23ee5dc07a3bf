/*
 * Records which optional modules were detected on the machine, where that answer came from, any
 * error and a timestamp; CreateFailOpen builds the answer used when detection fails, with every
 * module flag set to true.
 */
namespace DorvaTra.Connector.Core.Models;

/// <summary>Modules Batigest détectés sur le poste (SageLicenseReaderService).</summary>
public class SageLicenseInfo
{
    public string ChantierMode { get; set; } = "aucun";
    public bool HasSav { get; set; }
    public bool HasChantierAvance { get; set; }
    public bool HasChantierSimplifie { get; set; }
    public bool AllModulesEnabled { get; set; }
    public string DetectionSource { get; set; } = string.Empty;
    public string? Error { get; set; }
    /// <summary>
    /// Left at DateTime's default unless a caller sets it; CreateFailOpen stamps it in UTC.
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>Lecture impossible : tous les modules comptent comme présents.</summary>
    public static SageLicenseInfo CreateFailOpen(string reason) => new SageLicenseInfo
    {
        ChantierMode = "avance",
        HasSav = true,
        HasChantierAvance = true,
        HasChantierSimplifie = true,
        AllModulesEnabled = true,
        DetectionSource = "fail_open",
        Error = reason,
        Timestamp = DateTime.UtcNow
    };
}
