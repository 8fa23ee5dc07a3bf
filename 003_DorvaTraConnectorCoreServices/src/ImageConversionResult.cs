namespace DorvaTra.Connector.Core.Services;

/// <summary>
/// Image prête à être envoyée : soit la version réencodée en WebP (fichier temporaire),
/// soit l'original tel quel.
/// </summary>
public sealed class ImageConversionResult
{
    public ImageConversionResult(string path, string uploadFileName, bool isTemporary, bool wasConverted, long sourceBytes, long sentBytes)
    {
        Path = path;
        UploadFileName = uploadFileName;
        IsTemporary = isTemporary;
        WasConverted = wasConverted;
        SourceBytes = sourceBytes;
        SentBytes = sentBytes;
    }

    /// <summary>Fichier à envoyer.</summary>
    public string Path { get; }

    /// <summary>Nom sous lequel le fichier sera envoyé (extension WebP si converti).</summary>
    public string UploadFileName { get; }

    /// <summary>True si <see cref="Path"/> est un fichier temporaire créé par la conversion.</summary>
    public bool IsTemporary { get; }

    /// <summary>
    /// False for every passthrough, whatever the reason it was skipped.
    /// </summary>
    public bool WasConverted { get; }

    public long SourceBytes { get; }

    /// <summary>
    /// Equals SourceBytes when nothing was converted.
    /// </summary>
    public long SentBytes { get; }

    /// <summary>L'envoi part du fichier d'origine, sans conversion.</summary>
    public static ImageConversionResult Passthrough(string path, string fileName)
    {
        // A missing file gives 0 for both sizes instead of throwing.
        var size = File.Exists(path) ? new FileInfo(path).Length : 0;
        // Not temporary, so the caller must never delete this path after the upload.
        return new ImageConversionResult(path, fileName, false, false, size, size);
    }
}
