/*
 * Tests three utility services against real files and this machine. FileHashService hashes a
 * three-byte file, BatchRenamerService previews and applies renames in a temp folder, and
 * DnsManagerService reads the resolver setup.
 */
using System.Collections.ObjectModel;
using DallaRex.Core.Models;
using DallaRex.Services.Tools;
using Xunit;

namespace DallaRex.Tests.Tools;

public class ToolsUtilityTests
{
    /// <summary>
    /// An empty expected value only reports the hashes. The SHA-1 in upper case with surrounding
    /// spaces still counts as a match, so case and outer whitespace are ignored. The last row is
    /// the MD5 with only its final digit changed, which is a mismatch.
    /// </summary>
    [Theory]
    [InlineData("", "Calculat cu succes", "#10B981")]
    [InlineData(" A9993E364706816ABA3E25717850C26C9CD0D89D ", "✓ Identic (Autentic)", "#10B981")]
    [InlineData("900150983cd24fb0d6963f7d28e17f73", "⚠ Discrepanță (Modificat/Corupt)", "#EF4444")]
    public async Task HashesKnownContentAndComparesExpected(string expected, string status, string color)
    {
        string file = Path.Combine(TestPaths.NewTempDir(), "abc.txt");
        File.WriteAllText(file, "abc");

        var item = await new FileHashService().CalculateHashAsync(file, expected);

        // These are the standard MD5, SHA-1, SHA-256 and SHA-512 digests of abc, in lower-case
        // hex.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", item.Md5);
        Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", item.Sha1);
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", item.Sha256);
        Assert.Equal("ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f", item.Sha512);
        Assert.Equal((status, color), (item.MatchStatus, item.MatchColor));
    }

    [Fact]
    public async Task RenamePreviewsAndAppliesSkippingClashes()
    {
        string dir = TestPaths.NewTempDir();
        var paths = new[] { "photo-a.txt", "photo-b.txt" }.Select(n => Path.Combine(dir, n)).ToList();
        paths.ForEach(p => File.WriteAllText(p, p));
        // This file already holds the name the second file will be given.
        File.WriteAllText(Path.Combine(dir, "2024_img-b_v_6.txt"), "already here");
        var service = new BatchRenamerService();
        // With these options photo-a.txt becomes 2024_img-a_v_5.txt. FindText matches "photo"
        // despite the case difference, then the prefix, the suffix and _5 go around the name
        // before the extension. The second file takes 6.
        var options = new BatchRenameOptions { Prefix = "2024_", Suffix = "_v", FindText = "PHOTO", ReplaceText = "img", AddNumbering = true, StartNumber = 5 };

        var items = new ObservableCollection<BatchRenameItem>(service.GeneratePreview(paths, options));
        // The preview shows both new names. Applying renames only the first, since the second
        // target exists, and returns that count of 1.
        int renamed = await service.ApplyRenameAsync(items);

        Assert.Equal(new[] { "2024_img-a_v_5.txt", "2024_img-b_v_6.txt" }, items.Select(i => i.NewName));
        Assert.Equal(1, renamed);
        // After a rename the item's OriginalPath points at the new file.
        Assert.Equal(("Redenumit", Path.Combine(dir, "2024_img-a_v_5.txt")), (items[0].Status, items[0].OriginalPath));
        Assert.True(File.Exists(items[0].OriginalPath) && !File.Exists(paths[0]));
        Assert.Equal("Omis: numele există deja", items[1].Status);
        // The clashing file keeps its content, and the skipped source is still in place.
        Assert.Equal("already here", File.ReadAllText(Path.Combine(dir, "2024_img-b_v_6.txt")));
        Assert.True(File.Exists(paths[1]));
    }

    [Fact]
    public async Task DnsReadsThisMachinesResolverAndAppliesOnlyOnWindows()
    {
        var service = new DnsManagerService();
        // The expected servers come from /etc/resolv.conf, so the test needs a machine with that
        // file. Splitting on a null separator array splits on whitespace.
        var servers = File.ReadAllLines("/etc/resolv.conf")
            .Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Where(t => t.Length > 1 && t[0] == "nameserver").Select(t => t[1]).ToList();

        var (primary, secondary, isDhcp) = await service.GetCurrentDnsAsync();

        // A missing first or second nameserver is reported as "-".
        Assert.Equal(servers.ElementAtOrDefault(0) ?? "-", primary);
        Assert.Equal(servers.ElementAtOrDefault(1) ?? "-", secondary);
        Assert.False(isDhcp);
        // Applying a profile and flushing the cache both report false on this machine.
        Assert.False(await service.ApplyDnsProfileAsync(service.GetPredefinedProfiles().First()));
        Assert.False(await service.FlushDnsCacheAsync());
    }
}
