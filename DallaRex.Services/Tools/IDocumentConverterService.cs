using System;
using System.Threading;
using System.Threading.Tasks;
using DallaRex.Core.Models;

namespace DallaRex.Services.Tools;

/// <summary>Converts one document's text to the chosen format; failures come back as an error item, not an exception.</summary>
public interface IDocumentConverterService
{
    /// <summary>Raised when a file is done: (processed, total, file name).</summary>
    event Action<int, int, string>? ProgressChanged;

    Task<ImageConversionItem> ConvertSingleAsync(string path, DocumentConversionOptions options, CancellationToken cancellationToken);
}
