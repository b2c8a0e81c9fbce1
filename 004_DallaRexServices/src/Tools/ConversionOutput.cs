using System;
using System.IO;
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

    public static void MarkSuccess(ImageConversionItem item, string resultPath)
    {
        item.ResultPath = resultPath;
        item.ResultSizeBytes = new FileInfo(resultPath).Length;
        item.Status = "Finalizat";
        item.StatusColor = "#10B981";
        item.IsSuccess = true;
    }

    public static void MarkFailure(ImageConversionItem item, Exception ex)
    {
        item.Status = "Eroare";
        item.StatusColor = "#EF4444";
        item.ErrorMessage = ex.Message;
        item.IsSuccess = false;
    }
}
