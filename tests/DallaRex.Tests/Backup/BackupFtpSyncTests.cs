/*
 * Drives FtpBackupSyncService against the shared pyftpdlib fixture and checks results by reading
 * the server's folder straight from disk through Remote(). Each test saves a config with NewConfig
 * and NewService, and the service reloads it the way the view model does. The tests then call
 * RunSyncAsync or wait for the automatic sync. File times are set explicitly, so newer-wins
 * decisions and versioning have a clear winner. The constructor and Dispose create and remove the
 * per-test folders around each test.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using DallaRex.Services.Backup;
using Xunit;

namespace DallaRex.Tests.Backup;

/// <summary>
/// The backup service as BackupViewModel uses it, against a real FTP server. Each test has its own
/// config folder, local folder and folder on the server. BackupConfig.ConfigDirectory is static,
/// so every test that uses it stays in this one class (run one at a time).
/// </summary>
public sealed class BackupFtpSyncTests : IClassFixture<BackupFtpServer>, IDisposable
{
    /// <summary>
    /// The two stamps lie an hour apart, so whichever side of a local/remote pair gets Newer is
    /// plainly the later edit.
    /// </summary>
    private static readonly DateTime Older = DateTime.UtcNow.AddHours(-2);
    private static readonly DateTime Newer = DateTime.UtcNow.AddHours(-1);

    private readonly BackupFtpServer _server;
    private readonly string _configDir = TestPaths.NewTempDir();
    private readonly string _localDir = TestPaths.NewTempDir();
    /// <summary>
    /// A GUID-named server folder per test keeps remote files apart on the one server that the
    /// whole class shares.
    /// </summary>
    private readonly string _remoteDir = "/" + Guid.NewGuid().ToString("N");

    public BackupFtpSyncTests(BackupFtpServer server)
    {
        _server = server;
        // ConfigDirectory is static, so every test points it at its own folder here. Save, Load
        // and the Versions folder checked below all resolve under it.
        BackupConfig.ConfigDirectory = _configDir;
        // The test's server folder is created on disk directly, so it already exists when the FTP
        // server is first asked about it.
        Directory.CreateDirectory(Remote(""));
    }

    public void Dispose()
    {
        foreach (string dir in new[] { _configDir, _localDir, Remote("") })
            Directory.Delete(dir, true);
    }

    /// <summary>Where a file of this test's server folder is on disk.</summary>
    private string Remote(string rel) => Path.Combine(_server.Root, _remoteDir.TrimStart('/'), rel);

    private string Local(string rel) => Path.Combine(_localDir, rel);

    /// <summary>
    /// The password parameter lets the connection test try a failing login. AutoSync starts off, so
    /// nothing syncs unless a test asks for it, and *.tmp files are ignored in both directions.
    /// </summary>
    private BackupConfig NewConfig(string password = BackupFtpServer.Password) => new()
    {
        Host = "127.0.0.1",
        Port = _server.Port,
        Username = BackupFtpServer.User,
        Password = password,
        RemoteDir = _remoteDir,
        LocalDir = _localDir,
        UseTls = false,
        Timeout = 10,
        AutoSync = false,
        IgnorePatterns = new() { "*.tmp" }
    };

    /// <summary>A service that loads the saved config for syncing, as the view model's does at start.</summary>
    private FtpBackupSyncService NewService(Action<BackupConfig> edit)
    {
        // The config is edited and saved before the service exists, and ReloadConfig then reads it
        // back. The service therefore works from the saved file, not from this object.
        var config = NewConfig();
        edit(config);
        config.Save();
        var service = new FtpBackupSyncService(null);
        service.ReloadConfig();
        return service;
    }

    private static void Write(string path, string text, DateTime utc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // Writing the file stamps it with the current time, so the chosen time is set afterwards;
        // the sync compares these times.
        File.SetLastWriteTimeUtc(path, utc);
    }

    [Theory]
    [InlineData(BackupFtpServer.Password, true, "reușită")]
    [InlineData("wrong", false, "parolă greșită")]
    public async Task TestConnectionReportsTheLoginResult(string password, bool expected, string reason)
    {
        // With the fixture's password the result is true and the message contains "reușită"; with
        // "wrong" it is false and the message contains "parolă greșită".
        var (ok, message) = await new FtpBackupSyncService(null).TestConnectionAsync(NewConfig(password));

        Assert.Equal(expected, ok);
        Assert.Contains(reason, message);
    }

    [Theory]
    [InlineData("upload_only")]
    [InlineData("download_only")]
    [InlineData("twoway")]
    public async Task SyncMovesNewAndNewerFilesByModeOnce(string mode)
    {
        // upload_only gives up=true and down=false, download_only the reverse, and twoway both.
        bool up = mode != "download_only", down = mode != "upload_only";
        // The setup has a local-only file in a subfolder, a pair edited locally last, a pair
        // edited remotely last, a remote-only file in a subfolder and one ignored *.tmp file on
        // each side.
        Write(Local("sub/local.txt"), "L", Newer);
        Write(Local("edited-here.txt"), "L2", Newer);
        Write(Remote("edited-here.txt"), "R1", Older);
        Write(Local("edited-there.txt"), "L1", Older);
        Write(Remote("edited-there.txt"), "R2", Newer);
        Write(Remote("rsub/remote.txt"), "R", Newer);
        Write(Local("skip.tmp"), "x", Newer);
        Write(Remote("skip-too.tmp"), "x", Newer);
        // The disabled item points at a local folder that does not exist; it must still not exist
        // afterwards, which shows disabled items are skipped.
        string disabledDir = Local("disabled");
        var service = NewService(c => c.SyncFolders = new()
        {
            new BackupFolderItem { LocalPath = _localDir, RemotePath = _remoteDir, SyncMode = mode },
            new BackupFolderItem { LocalPath = disabledDir, RemotePath = _remoteDir, SyncMode = "twoway", IsEnabled = false }
        });
        var completed = new List<int>();
        service.SyncCompleted += (count, _) => completed.Add(count);

        await service.RunSyncAsync();

        Assert.Equal(up, File.Exists(Remote("sub/local.txt")));
        // In download_only mode the newer local edit is not uploaded, so the server keeps its
        // older R1.
        Assert.Equal(up ? "L2" : "R1", File.ReadAllText(Remote("edited-here.txt")));
        Assert.Equal(down, File.Exists(Local("rsub/remote.txt")));
        Assert.Equal(down ? "R2" : "L1", File.ReadAllText(Local("edited-there.txt")));
        Assert.False(File.Exists(Remote("skip.tmp")) || File.Exists(Local("skip-too.tmp")) || Directory.Exists(disabledDir));
        // For example, twoway expects 4 (local.txt and edited-here.txt up, remote.txt and
        // edited-there.txt down), and each one-way mode expects 2.
        int expected = (up ? 2 : 0) + (down ? 2 : 0);
        // SyncCompleted is raised exactly once per run, carrying the total count.
        Assert.Equal(new[] { expected }, completed);
        Assert.Equal(expected, service.SyncedFilesCount);

        // The second run has nothing to move: it must end with status "success", raise no second
        // SyncCompleted and leave SyncedFilesCount at the first run's total.
        string? lastStatus = null;
        service.StatusChanged += (_, type) => lastStatus = type;
        await service.RunSyncAsync();

        Assert.Equal("success", lastStatus);
        Assert.Single(completed);
        Assert.Equal(expected, service.SyncedFilesCount);
        // LastSyncTime must have left its initial "Niciodată" text.
        Assert.NotEqual("Niciodată", service.LastSyncTime);
    }

    [Fact]
    public async Task VersioningKeepsTheNewestMaxVersionsOfOverwrittenFiles()
    {
        // Only the top-level SyncMode is set, with no SyncFolders list, and versioning keeps at
        // most two copies per file.
        var service = NewService(c => { c.SyncMode = "download_only"; c.MaxVersionsPerFile = 2; });
        Write(Remote("doc.txt"), "remote", Newer);

        // Each round writes an older local copy that the newer remote file then overwrites, so the
        // rounds archive old1, old2 and old3 in turn. With a limit of 2, old1 must be dropped.
        for (int i = 1; i <= 3; i++)
        {
            Write(Local("doc.txt"), "old" + i, Older);
            await service.RunSyncAsync();
            Assert.Equal("remote", File.ReadAllText(Local("doc.txt")));
        }

        // Archived copies are searched at any depth under the config folder's Versions directory.
        var kept = Directory.GetFiles(Path.Combine(_configDir, "Versions"), "*", SearchOption.AllDirectories);
        Assert.Equal(new[] { "old2", "old3" }, kept.Select(File.ReadAllText).Order());
    }

    [Fact]
    public async Task StopSyncCancelsAnUploadSlowedByTheBandwidthLimit()
    {
        // 2 MiB of zeros, which takes about 32 seconds at 64 KB/s.
        File.WriteAllBytes(Local("big.bin"), new byte[2 * 1024 * 1024]);
        var service = NewService(c => { c.SyncMode = "upload_only"; c.BandwidthLimitKbps = 64; });
        // At 64 KB/s the first 128 KB take about two seconds; unlimited they would take milliseconds.
        service.ProgressChanged += (file, current, _) => { if (current >= 128 * 1024) service.StopSync(); };
        string? lastStatus = null;
        service.StatusChanged += (_, type) => lastStatus = type;
        var watch = Stopwatch.StartNew();

        // At least one second has to pass, which shows the limit throttled the upload. The run
        // must then end with status "warning", count nothing and leave no partial file on the
        // server.
        await service.RunSyncAsync();

        Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(15));
        Assert.Equal("warning", lastStatus);
        Assert.False(service.IsSyncing);
        Assert.Equal(0, service.SyncedFilesCount);
        Assert.False(File.Exists(Remote("big.bin")));
    }

    [Fact]
    public async Task AutoSyncSyncsByItselfUntilTurnedOff()
    {
        Write(Local("auto.txt"), "auto", Newer);
        // RunSyncAsync is never called here: with AutoSync on and a one-second interval, the
        // reloaded service has to start syncing by itself.
        var service = NewService(c => { c.SyncMode = "upload_only"; c.AutoSync = true; c.CheckIntervalSeconds = 1; });
        // Continuations run asynchronously so the awaiting test code does not run inline on the
        // thread that raises SyncCompleted.
        var completed = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.SyncCompleted += (count, _) => completed.TrySetResult(count);

        // A count of 1 means only auto.txt was uploaded.
        Assert.Equal(1, await completed.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.True(File.Exists(Remote("auto.txt")));

        // AutoSync is switched off through SaveConfig, and any sync already running is allowed to
        // finish. The 2.5 s wait that follows covers more than two intervals, so a later.txt
        // upload would have happened if the timer were still active.
        service.Config.AutoSync = false;
        service.SaveConfig(service.Config);
        do await Task.Delay(100); while (service.IsSyncing);
        Write(Local("later.txt"), "later", Newer);
        await Task.Delay(2500);
        Assert.False(File.Exists(Remote("later.txt")));
    }

    [Fact]
    public async Task ServiceMadeForAConnectionTestNeverSyncs()
    {
        Write(Local("auto.txt"), "auto", Newer);
        var saved = NewConfig();
        saved.SyncMode = "upload_only";
        saved.AutoSync = true;
        saved.CheckIntervalSeconds = 1;
        saved.Save();

        var tester = new FtpBackupSyncService(null);
        Assert.True((await tester.TestConnectionAsync(NewConfig())).Item1);
        await Task.Delay(2500);

        Assert.False(File.Exists(Remote("auto.txt")));
        // Keeps the tester reachable through the delay, so a collected service cannot account for
        // the missing upload.
        GC.KeepAlive(tester);
    }

    [Fact]
    public async Task CloudExplorerListsAndDownloadsFilesAndTrees()
    {
        Write(Remote("dir/a.bin"), new string('a', 10), Newer);
        Write(Remote("dir/sub/b.bin"), new string('b', 20), Newer);
        var service = NewService(_ => { });
        // The listed folder is the configured RemoteDir joined with "dir".
        string dir = FtpBackupSyncService.CombinePaths(_remoteDir, "dir");

        var items = await service.ListDirectoryAsync(dir);

        // The directory comes before the file and reports size 0. RelativePath is measured from
        // the configured RemoteDir, not from the listed folder.
        Assert.Equal(new[] { ("sub", true, 0L, "dir/sub"), ("a.bin", false, 10L, "dir/a.bin") },
            items.Select(i => (i.Name, i.IsDirectory, i.Size, i.RelativePath)));
        // The local folder "one" does not exist beforehand; the download has to create it.
        Assert.True(await service.DownloadRemoteFileAsync(items[1].FullPath, Local("one/a.bin"), new Progress<(long, long)>()));
        Assert.Equal(new string('a', 10), File.ReadAllText(Local("one/a.bin")));

        var (count, bytes) = await service.DownloadRemoteFolderRecursiveAsync(dir, Local("tree"), new Progress<(string, long, long)>());

        // a.bin (10 bytes) plus sub/b.bin (20 bytes) gives 2 files and 30 bytes, with the
        // subfolder recreated locally.
        Assert.Equal((2, 30L), (count, bytes));
        Assert.Equal(new string('b', 20), File.ReadAllText(Local("tree/sub/b.bin")));
    }

    [Fact]
    public void ConfigSavesAndLoadsEveryField()
    {
        // Every property is given a value different from its default. The padded password checks
        // that surrounding spaces are stored as given.
        var config = new BackupConfig
        {
            Host = "nas", Port = 2121, Username = "user", Password = " pass ", RemoteDir = "/r", UseTls = false,
            PassiveMode = false, Timeout = 9, LocalDir = "L", SyncMode = "twoway", CheckIntervalSeconds = 30,
            Autostart = false, StartMinimized = false, IgnorePatterns = new() { "*.bak" }, EnableVersioning = false,
            MaxVersionsPerFile = 3, EnableScheduledBackup = true, ScheduledBackupTime = "07:30", BandwidthLimitKbps = 256,
            AutoSync = false, AdminLocked = true,
            SyncFolders = new() { new BackupFolderItem { Name = "Docs", LocalPath = "D", RemotePath = "/d", SyncMode = "upload_only", IsEnabled = false } }
        };

        config.Save();

        // The round trip is compared as serialised JSON, so nested lists such as SyncFolders and
        // IgnorePatterns are compared by content.
        Assert.Equal(JsonSerializer.Serialize(config), JsonSerializer.Serialize(BackupConfig.Load()));
        var defaults = new BackupConfig();
        // Fails for any public property left at its default above, so a property that is never
        // saved cannot pass unnoticed.
        foreach (var property in typeof(BackupConfig).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            Assert.NotEqual(JsonSerializer.Serialize(property.GetValue(defaults)), JsonSerializer.Serialize(property.GetValue(config)));
    }
}
