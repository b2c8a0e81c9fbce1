using System.Collections.Generic;
using System.Threading.Tasks;
using DallaRex.Core.Models;

namespace DallaRex.Services.Tools;

public interface IBatchRenamerService
{
    IEnumerable<BatchRenameItem> GeneratePreview(IEnumerable<string> paths, BatchRenameOptions options);

    /// <summary>Renames each item to its NewName, skipping names that already exist; returns how many were renamed.</summary>
    Task<int> ApplyRenameAsync(IEnumerable<BatchRenameItem> items);
}
