using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DallaRex.Core.Models;

namespace DallaRex.Services.Tools;

/// <summary>Output naming and result marking shared by the image and document converters.</summary>
internal static class ConversionOutput
{
    public static ImageConversionItem NewItem(string path, string category) => new()
    {
        OriginalPath = path,
        OriginalFileName = Path.GetFileName(path),
        OriginalSizeBytes = File.Exists(path) ? new FileInfo(path).Length : 0,
        Category = category
    };

    /// <summary>
    /// "name.ext" in the output folder (beside the source when empty); when taken, "name (1).ext",
    /// "name (2).ext" and so on, so no file is ever overwritten.
    /// </summary>
    public static string UniquePath(string sourcePath, string? outputFolder, string extension)
    {
        string folder = string.IsNullOrWhiteSpace(outputFolder) ? Path.GetDirectoryName(Path.GetFullPath(sourcePath))! : outputFolder;
        Directory.CreateDirectory(folder);
        string name = Path.GetFileNameWithoutExtension(sourcePath);
        string candidate = Path.Combine(folder, name + extension);
        for (int i = 1; File.Exists(candidate); i++)
            candidate = Path.Combine(folder, $"{name} ({i}){extension}");
        return candidate;
    }

    /// <summary>
    /// Runs the conversion off the caller's thread and marks the item with its outcome. A failure is
    /// marked, not thrown; only cancellation goes through, since the view model stops on it.
    /// </summary>
    public static async Task RunAsync(ImageConversionItem item, Func<string> convert, CancellationToken cancellationToken, Action<Exception>? onFailure = null)
    {
        try
        {
            MarkSuccess(item, await Task.Run(convert, cancellationToken));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            onFailure?.Invoke(ex);
            MarkFailure(item, ex);
        }
    }

    private static void MarkSuccess(ImageConversionItem item, string resultPath)
    {
        item.ResultPath = resultPath;
        item.ResultSizeBytes = new FileInfo(resultPath).Length;
        item.Status = "Finalizat";
        item.StatusColor = "#10B981";
        item.IsSuccess = true;
    }

    private static void MarkFailure(ImageConversionItem item, Exception ex)
    {
        item.Status = "Eroare";
        item.StatusColor = "#EF4444";
        item.ErrorMessage = ex.Message;
        item.IsSuccess = false;
    }
}
