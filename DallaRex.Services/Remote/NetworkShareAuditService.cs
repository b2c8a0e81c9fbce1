using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DallaRex.Core.Models;
using DallaRex.Services.Common;

namespace DallaRex.Services.Remote;

/// <summary>
/// Lists and closes shares with `net share` on Windows. Closing all leaves the administrative
/// shares (names ending in $). Off Windows there are no shares to list or close.
/// </summary>
public class NetworkShareAuditService : INetworkShareAuditService
{
    public async Task<IEnumerable<NetworkShareItem>> GetActiveSharesAsync()
    {
        if (!OperatingSystem.IsWindows()) return Enumerable.Empty<NetworkShareItem>();
        try
        {
            var (exitCode, output) = await CommandRunner.RunAsync("net", "share");
            return exitCode == 0 ? ParseNetShare(output) : Enumerable.Empty<NetworkShareItem>();
        }
        catch
        {
            return Enumerable.Empty<NetworkShareItem>();
        }
    }

    public async Task<bool> CloseShareAsync(string shareName)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(shareName)) return false;
        return await CommandRunner.SucceedsAsync("net", $"share \"{shareName}\" /delete /y");
    }

    public async Task<int> CloseAllSharesAsync()
    {
        int closed = 0;
        foreach (var share in (await GetActiveSharesAsync()).Where(s => !s.Name.EndsWith("$")))
        {
            if (await CloseShareAsync(share.Name)) closed++;
        }
        return closed;
    }

    /// <summary>
    /// The rows follow the dashed line; columns are separated by two or more spaces. The closing
    /// "completed successfully" sentence has single spaces only, so it is not a row.
    /// </summary>
    private static List<NetworkShareItem> ParseNetShare(string output)
    {
        var shares = new List<NetworkShareItem>();
        var lines = output.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        int dashLine = lines.FindIndex(l => l.StartsWith("----"));
        foreach (var line in lines.Skip(dashLine + 1))
        {
            var parts = Regex.Split(line.Trim(), @"\s{2,}");
            if (parts[0].Length == 0 || (parts.Length == 1 && parts[0].Contains(' '))) continue;
            bool hasPath = parts.Length > 1 && (parts[1].Contains(":\\") || parts[1].StartsWith("\\\\"));
            shares.Add(new NetworkShareItem
            {
                Name = parts[0],
                Path = hasPath ? parts[1] : string.Empty,
                Remark = string.Join(" ", parts.Skip(hasPath ? 2 : 1))
            });
        }
        return shares;
    }
}
