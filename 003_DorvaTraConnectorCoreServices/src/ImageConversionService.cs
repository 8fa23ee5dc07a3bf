using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Processing;

namespace DorvaTra.Connector.Core.Services;

/// <summary>
/// Réencode les images d'un devis en WebP avant envoi, côté poste client.
///
/// Toute image ignorée (trop volumineuse, non chargeable, erreur d'encodage, résultat pas plus léger)
/// part telle quelle.
/// </summary>
public class ImageConversionService
{
    /// <summary>Arête maximale, en px : assez pour imprimer sur devis sans alourdir l'envoi.</summary>
    private const int MaxEdge = 1600;

    /// <summary>Qualité WebP du mode compressé : on tasse sans perte visible.</summary>
    private const int LossyQuality = 82;

    /// <summary>Au-delà, on ne charge pas l'image en mémoire : elle part telle quelle. ImageSharp décode en
    /// totalité (mémoire ≈ taille décodée).</summary>
    private const long MaxSourceBytes = 64L * 1024 * 1024;

    private readonly ILogger<ImageConversionService> _logger;

    public ImageConversionService(ILogger<ImageConversionService> logger)
    {
        _logger = logger;
    }

    /// <summary>Empreinte SHA-256 d'un fichier, en hexadécimal minuscule.</summary>
    public static async Task<string> ComputeSourceHashAsync(string path, CancellationToken cancellationToken = default)
    {
        // FileShare.ReadWrite lets the hash be computed even while another process holds the file
        // open for writing; the 64 KiB buffer and async flag suit a sequential read.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, true);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken);
        // Always 64 lowercase hex characters, so hashes can be compared as plain strings.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <param name="lossless">True pour un WebP sans perte.</param>
    /// <returns>L'image prête à envoyer. <see cref="ImageConversionResult.IsTemporary"/> signale qu'un
    /// fichier temporaire a été créé et qu'il faut le supprimer une fois l'envoi fait.</returns>
    public async Task<ImageConversionResult> ConvertAsync(string sourcePath, bool lossless, CancellationToken cancellationToken = default)
    {
        var info = new FileInfo(sourcePath);
        if (!info.Exists) throw new FileNotFoundException("Image introuvable.", sourcePath);

        // The size is checked before loading, because decoding pulls the whole image into memory.
        if (info.Length > MaxSourceBytes)
        {
            _logger.LogWarning("Image ignorée pour la conversion, trop volumineuse ({size:N0} octets) : {path}. Envoyée telle quelle.", info.Length, sourcePath);
            return ImageConversionResult.Passthrough(sourcePath, Path.GetFileName(sourcePath));
        }

        // A fresh GUID per call keeps parallel conversions from sharing a temp file.
        var targetPath = Path.Combine(Path.GetTempPath(), $"dorvatra_img_{Guid.NewGuid():N}.webp");

        try
        {
            using var image = await Image.LoadAsync(sourcePath, cancellationToken);

            // Only images with an edge over the limit are shrunk. ResizeMode.Max keeps the aspect
            // ratio inside the 1600 box, e.g. 4000×3000 becomes 1600×1200 and 1200×2400 becomes
            // 800×1600.
            if (image.Width > MaxEdge || image.Height > MaxEdge)
            {
                image.Mutate(context => context.Resize(new ResizeOptions
                {
                    Size = new SixLabors.ImageSharp.Size(MaxEdge, MaxEdge),
                    Mode = ResizeMode.Max
                }));
            }

            var encoder = !lossless
                ? new WebpEncoder { FileFormat = WebpFileFormatType.Lossy, Quality = LossyQuality }
                : new WebpEncoder { FileFormat = WebpFileFormatType.Lossless };

            await image.SaveAsync(targetPath, encoder, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            TryDelete(targetPath);
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(targetPath);
            _logger.LogWarning(ex, "Conversion WebP impossible pour {path} : l'image part telle quelle, le serveur la convertira.", sourcePath);
            return ImageConversionResult.Passthrough(sourcePath, Path.GetFileName(sourcePath));
        }

        var converted = new FileInfo(targetPath);
        // An empty output or one not smaller than the source is dropped, so the conversion never
        // makes an upload heavier.
        if (converted.Length == 0 || converted.Length >= info.Length)
        {
            // Le fichier d'origine est déjà aussi léger (ex. PNG minuscule) : rien à gagner, on
            // envoie l'original pour ne rien réencoder à tort.
            TryDelete(targetPath);
            return ImageConversionResult.Passthrough(sourcePath, Path.GetFileName(sourcePath));
        }

        _logger.LogDebug(
            "Image convertie : {source} ({from:N0} o) -> WebP ({to:N0} o, -{saved:N0} %)",
            Path.GetFileName(sourcePath), info.Length, converted.Length,
            (int)((1d - (double)converted.Length / info.Length) * 100));

        return new ImageConversionResult(
            targetPath,
            Path.GetFileNameWithoutExtension(sourcePath) + ".webp",
            isTemporary: true,
            wasConverted: true,
            sourceBytes: info.Length,
            sentBytes: converted.Length);
    }

    /// <summary>
    /// A failed deletion is only logged at debug level; the temp file then stays behind and the
    /// caller is not told.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Fichier temporaire non supprimé : {path}", path);
        }
    }
}
