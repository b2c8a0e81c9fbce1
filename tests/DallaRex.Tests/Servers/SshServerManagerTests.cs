/*
 * Runs SshServerManagerService against the shared local sshd. The tests cover command execution
 * with both client keys, a command timeout, metrics from a reachable and an unreachable port, and
 * SFTP upload, listing and download, including a download that fails. SshStorageTests separately
 * checks that saved servers and the default snippets come back through a settings folder.
 */
using Xunit;
using DallaRex.Core.Models;
using DallaRex.Services.Servers;

namespace DallaRex.Tests.Servers;

/// <summary>
/// IClassFixture makes xUnit start one sshd for all tests in this class and dispose it after the
/// last one.
/// </summary>
public class SshServerManagerTests : IClassFixture<SshServerFixture>
{
    private readonly SshServerFixture _sshd;
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own service with its own
    /// temp folder.
    /// </summary>
    private readonly SshServerManagerService _service = new(TestPaths.NewTempDir());

    public SshServerManagerTests(SshServerFixture sshd) => _sshd = sshd;

    [Theory]
    [InlineData("client_key", "")]
    [InlineData("client_key_enc", SshServerFixture.Passphrase)]
    public async Task CommandOutputAndErrorOutputComeBack(string keyFile, string passphrase)
    {
        // Standard output and standard error come back in one string: stdout first, joined by a
        // newline, with no trailing newline. The last argument is the timeout that the next test
        // exceeds.
        string result = await _service.ExecuteCommandAsync(_sshd.Server(keyFile, passphrase), "echo salut; echo greșit >&2", 20);

        Assert.Equal("salut\ngreșit", result);
    }

    [Fact]
    public async Task CommandRunningPastItsTimeoutThrows()
    {
        // sleep 10 outlasts a timeout of 1, and that must surface as TimeoutException rather than
        // as a returned result.
        await Assert.ThrowsAsync<TimeoutException>(() => _service.ExecuteCommandAsync(_sshd.Server(), "sleep 10", 1));
    }

    [Fact]
    public async Task MetricsAreReadFromTheServer()
    {
        var server = _sshd.Server();

        var m = await _service.PollMetricsAsync(server);

        Assert.Equal(server.Id, m.ServerId);
        Assert.True(m.IsOnline);
        Assert.InRange(m.CpuPercent, 0, 100);
        // A lower bound of 1 means used memory and disk must be read as nonzero and no larger than
        // their totals.
        Assert.InRange(m.MemoryUsedBytes, 1, m.MemoryTotalBytes);
        Assert.InRange(m.DiskUsedBytes, 1, m.DiskTotalBytes);
        Assert.True(m.Uptime > TimeSpan.Zero);
        Assert.InRange(m.LastUpdated!.Value, DateTime.Now.AddMinutes(-1), DateTime.Now);
    }

    [Fact]
    public async Task UnreachableServerComesBackOffline()
    {
        var server = _sshd.Server();
        // A port just released by FreePort has no listener, so the connection fails. The poll must
        // still return a result for the same server marked offline, instead of throwing.
        server.Port = TestPaths.FreePort();

        var m = await _service.PollMetricsAsync(server);

        Assert.Equal((server.Id, false), (m.ServerId, m.IsOnline));
        Assert.InRange(m.LastUpdated!.Value, DateTime.Now.AddMinutes(-1), DateTime.Now);
    }

    [Fact]
    public async Task FailedDownloadLeavesTheLocalFileAlone()
    {
        string local = TestPaths.NewTempDir(), remote = TestPaths.NewTempDir();
        File.WriteAllText(Path.Combine(local, "lipsa.txt"), "local");

        // The remote folder is new and empty, so the file is missing there. The download target is
        // a local folder, and the remote name clashes with the file already in it.
        await Assert.ThrowsAnyAsync<Exception>(() => _service.DownloadFileAsync(_sshd.Server(), remote + "/lipsa.txt", local, _ => { }));

        // Afterwards the local folder still holds just the one file with its old content: the
        // failed download neither truncates it nor leaves a partial or renamed copy.
        Assert.Equal(new[] { Path.Combine(local, "lipsa.txt") }, Directory.GetFiles(local));
        Assert.Equal("local", File.ReadAllText(Path.Combine(local, "lipsa.txt")));
    }

    [Fact]
    public async Task FileRoundTripsThroughUploadListAndDownload()
    {
        var server = _sshd.Server();
        string local = TestPaths.NewTempDir(), remote = TestPaths.NewTempDir(), back = TestPaths.NewTempDir();
        byte[] data = new byte[300_000];
        Random.Shared.NextBytes(data);
        File.WriteAllBytes(Path.Combine(local, "date.bin"), data);
        ulong uploaded = 0, downloaded = 0;

        // A destination ending in / is a folder, and the file keeps its name there. The callbacks
        // receive byte counts, and the last value each one stored must equal the 300,000-byte file
        // size.
        await _service.UploadFileAsync(server, Path.Combine(local, "date.bin"), remote + "/", n => uploaded = n);
        var listing = await _service.ListRemoteDirectoryAsync(server, remote);
        await _service.DownloadFileAsync(server, listing.Single().FullPath, back, n => downloaded = n);

        var item = Assert.Single(listing);
        Assert.Equal(("date.bin", remote + "/date.bin", false, data.Length), (item.Name, item.FullPath, item.IsDirectory, item.SizeBytes));
        Assert.Equal((ulong)data.Length, uploaded);
        Assert.Equal((ulong)data.Length, downloaded);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(back, "date.bin")));
    }
}

public class SshStorageTests
{
    [Fact]
    public async Task SavedServersLoadBackAndSnippetsDefaultToTheBuiltInSet()
    {
        string dir = TestPaths.NewTempDir();
        var servers = new List<ServerConnectionInfo>
        {
            new() { Name = "web", Host = "10.0.0.5", Port = 2222, Username = "admin", Password = "p@s" },
            new() { Name = "db", Host = "db.local", AuthType = ServerAuthType.PrivateKey, PrivateKeyContent = "KEY", Passphrase = "pp", AutoRefreshMetrics = false }
        };

        // Each step uses a new service on the same folder, so loaded data must come from disk.
        // Before any save the list is empty.
        Assert.Empty(await new SshServerManagerService(dir).LoadServersAsync());
        await new SshServerManagerService(dir).SaveServersAsync(servers);
        var loaded = await new SshServerManagerService(dir).LoadServersAsync();

        // Id is compared too, so it must be persisted rather than regenerated on load. Password,
        // key content, passphrase and AutoRefreshMetrics must round-trip as well.
        Assert.Equal(
            servers.Select(s => (s.Id, s.Name, s.Host, s.Port, s.Username, s.AuthType, s.Password, s.PrivateKeyContent, s.Passphrase, s.AutoRefreshMetrics)),
            loaded.Select(s => (s.Id, s.Name, s.Host, s.Port, s.Username, s.AuthType, s.Password, s.PrivateKeyContent, s.Passphrase, s.AutoRefreshMetrics)));
        // No snippets were saved in this folder, so the loaded set is the built-in one, which
        // includes uptime.
        Assert.Contains(await new SshServerManagerService(dir).LoadSnippetsAsync(), s => s.CommandTemplate == "uptime");
    }
}
