/*
 * Looks up the requested format name, ignoring case, loads the image with Magick.NET, adjusts it
 * for JPEG's lack of transparency and the ICO size limit, and writes it to a unique path in the
 * output folder. ConvertSingleAsync wraps that work in ConversionOutput.RunAsync together with the
 * item and the cancellation token. When RunAsync returns, it reports progress as 1 of 1, since
 * each call handles a single file.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DallaRex.Core.Models;
using ImageMagick;

namespace DallaRex.Services.Tools;

/// <summary>Image conversion with Magick.NET; reads any format ImageMagick knows (first frame).</summary>
public class ImageConverterService : IImageConverterService
{
    /// <summary>
    /// The keys are the names accepted in options.TargetFormat, so "jpg" and "JPG" both map to
    /// Jpeg. Any other name makes Convert throw NotSupportedException before the image is read.
    /// </summary>
    private static readonly Dictionary<string, MagickFormat> Formats = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PNG"] = MagickFormat.Png,
        ["JPG"] = MagickFormat.Jpeg,
        ["WEBP"] = MagickFormat.WebP,
        ["BMP"] = MagickFormat.Bmp,
        ["GIF"] = MagickFormat.Gif,
        ["TIFF"] = MagickFormat.Tiff,
        ["ICO"] = MagickFormat.Ico
    };

    public event Action<int, int, string>? ProgressChanged;

    public async Task<ImageConversionItem> ConvertSingleAsync(string path, ImageConversionOptions options, CancellationToken cancellationToken)
    {
        var item = ConversionOutput.NewItem(path, "Image");
        item.TargetFormat = options.TargetFormat;
        await ConversionOutput.RunAsync(item, () => Convert(path, options), cancellationToken);
        ProgressChanged?.Invoke(1, 1, item.OriginalFileName);
        return item;
    }

    private static string Convert(string path, ImageConversionOptions options)
    {
        if (!Formats.TryGetValue(options.TargetFormat, out var format))
            throw new NotSupportedException($"Format de imagine necunoscut: {options.TargetFormat}.");

        using var image = new MagickImage(path);
        if (format == MagickFormat.Jpeg && image.HasAlpha)
        {
            // JPEG has no transparency: flatten onto white instead of letting transparent pixels turn black.
            image.BackgroundColor = MagickColors.White;
            image.Alpha(AlphaAction.Remove);
        }
        // A 512x300 image becomes 256x150. Images already within 256x256 are written unscaled.
        if (format == MagickFormat.Ico && (image.Width > 256 || image.Height > 256))
            image.Resize(256, 256); // ICO holds at most 256x256; the aspect ratio is kept.

        // The extension is the lowercased key, for example "JPG" gives ".jpg" and "TIFF" gives
        // ".tiff", while the writer uses the mapped MagickFormat.
        string target = ConversionOutput.UniquePath(path, options.OutputFolder, "." + options.TargetFormat.ToLowerInvariant());
        image.Write(target, format);
        return target;
    }
}
