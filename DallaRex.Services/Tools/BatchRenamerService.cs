using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DallaRex.Core.Models;

namespace DallaRex.Services.Tools;

public class BatchRenamerService : IBatchRenamerService
{
    public IEnumerable<BatchRenameItem> GeneratePreview(IEnumerable<string> paths, BatchRenameOptions options)
    {
        return paths.Select((path, index) =>
        {
            string name = Path.GetFileNameWithoutExtension(path);
            if (!string.IsNullOrEmpty(options.FindText))
                name = name.Replace(options.FindText, options.ReplaceText ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            name = options.Prefix + name + options.Suffix;
            if (options.AddNumbering) name += "_" + (options.StartNumber + index);
            return new BatchRenameItem
            {
                OriginalPath = path,
                OriginalName = Path.GetFileName(path),
                NewName = name + Path.GetExtension(path)
            };
        }).ToList();
    }

    /// <summary>
    /// A renamed item then points at its new path, so a later preview starts from the current names.
    /// </summary>
    public Task<int> ApplyRenameAsync(IEnumerable<BatchRenameItem> items)
    {
        var snapshot = items.ToList();
        return Task.Run(() =>
        {
            int renamed = 0;
            foreach (var item in snapshot)
            {
                string target = Path.Combine(Path.GetDirectoryName(item.OriginalPath) ?? string.Empty, item.NewName);
                // An unchanged name is left alone. A case-only rename finds the same file where
                // names ignore case (Windows), so only another file counts as a clash.
                if (target == item.OriginalPath) continue;
                if (!string.Equals(target, item.OriginalPath, StringComparison.OrdinalIgnoreCase) && (File.Exists(target) || Directory.Exists(target)))
                {
                    item.Status = "Omis: numele există deja";
                    continue;
                }
                try
                {
                    File.Move(item.OriginalPath, target);
                    item.OriginalPath = target;
                    item.OriginalName = item.NewName;
                    item.Status = "Redenumit";
                    renamed++;
                }
                catch (Exception ex)
                {
                    item.Status = "Eroare: " + ex.Message;
                }
            }
            return renamed;
        });
    }
}
