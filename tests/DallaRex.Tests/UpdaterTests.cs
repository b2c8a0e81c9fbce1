/*
 * Runs the built updater in a child dotnet process and checks the target folder, the exit code and
 * the updater's log. Its inputs are zip packages and an installer script made in a temp folder.
 * RunUpdater points TMPDIR at the test's tmp folder, so the log and flag file that the updater
 * keeps under its temp path land where Log and the assertions read them. Versions are compared
 * through the product versions of two managed assemblies copied in as DallaRex.exe.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

namespace DallaRex.Tests;

/// <summary>Runs the built DallaRexUpdater as a process, its temp folder pointed at the test's own.</summary>
public class UpdaterTests
{
    /// <summary>
    /// Each test instance gets a fresh root that holds app, pkg and tmp.
    /// </summary>
    private readonly string _root = TestPaths.NewTempDir();

    // Two managed assemblies with different product versions stand in for DallaRex.exe builds.
    private static readonly string OldExe = typeof(DallaRex.Core.Models.LicenseInfo).Assembly.Location;
    /// <summary>
    /// This assembly's product version differs from the Core one, so packaging one or the other as
    /// DallaRex.exe meets or misses a target version.
    /// </summary>
    private static readonly string NewExe = typeof(FactAttribute).Assembly.Location;
    private static string VersionOf(string path) => FileVersionInfo.GetVersionInfo(path).ProductVersion!;

    private string Target => Path.Combine(_root, "app");
    /// <summary>
    /// Read on each access, after the updater has exited.
    /// </summary>
    private string Log => File.ReadAllText(Path.Combine(_root, "tmp", "DallaRex_Update", "updater_exec.log"));

    private string MakeZip(string name, params (string entry, string source)[] files)
    {
        // All packages go into pkg, so a portable fallback zip made here sits beside the package
        // the updater is given.
        string zip = Path.Combine(_root, "pkg", name);
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var (entry, source) in files)
            archive.CreateEntryFromFile(source, entry);
        return zip;
    }

    private int RunUpdater(params string[] args)
    {
        // The updater is taken from its own bin folder under the same configuration as this test
        // build, and the test fails early if it is missing.
        string dll = Path.Combine(TestPaths.RepoRoot, "DallaRex.Updater", "bin", TestPaths.Configuration, "net10.0", "DallaRexUpdater.dll");
        Assert.True(File.Exists(dll), "updater not built: " + dll);
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        Directory.CreateDirectory(Path.Combine(_root, "tmp"));
        // On Unix the .NET temp path follows TMPDIR, which moves the updater's DallaRex_Update
        // folder under _root/tmp.
        psi.Environment["TMPDIR"] = Path.Combine(_root, "tmp");
        using var p = Process.Start(psi)!;
        // The updater waits up to 90 s for an installer package.
        Assert.True(p.WaitForExit(150000), "updater did not finish");
        return p.ExitCode;
    }

    [Fact]
    public void ZipPackageMeetingTheVersionIsExtracted()
    {
        // The target version is the packaged exe's own, so it is met. The lang entry checks that
        // subfolders are created.
        string zip = MakeZip("update.zip", ("DallaRex.exe", OldExe), (Path.Combine("lang", "ro.txt"), OldExe));

        int code = RunUpdater("--target-dir", Target, "--package", zip, "--target-version", VersionOf(OldExe));

        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(Target, "DallaRex.exe")));
        Assert.True(File.Exists(Path.Combine(Target, "lang", "ro.txt")));
        Assert.Contains("Successfully extracted ZIP", Log);
        Assert.Contains("Version matches: True", Log);
        // The in-progress flag must be gone once the update has finished.
        Assert.False(File.Exists(Path.Combine(_root, "tmp", "DallaRex_Update", "upgrade_in_progress.flag")));
    }

    [Fact]
    public void UnmetVersionAppliesThePortableFallbackBesideThePackage()
    {
        string target = VersionOf(NewExe);
        string zip = MakeZip("update.zip", ("DallaRex.exe", OldExe));
        // The main zip only has the old exe, so the target is missed. The fallback named
        // DallaRex_v{target}_Portable.zip beside it carries an exe with that version and must be
        // applied.
        MakeZip($"DallaRex_v{target}_Portable.zip", ("DallaRex.exe", NewExe));

        int code = RunUpdater("--target-dir", Target, "--package", zip, "--target-version", target);

        Assert.Equal(0, code);
        Assert.Equal(target, VersionOf(Path.Combine(Target, "DallaRex.exe")));
        Assert.Contains("Applying fallback ZIP extraction", Log);
    }

    [Fact]
    public void UnmetVersionWithoutFallbackFails()
    {
        string zip = MakeZip("update.zip", ("DallaRex.exe", OldExe));

        // No fallback zip exists in pkg, so the run must end with exit code 1.
        int code = RunUpdater("--target-dir", Target, "--package", zip, "--target-version", VersionOf(NewExe));

        Assert.Equal(1, code);
        Assert.Contains("Target version not met", Log);
        Assert.Contains("Version matches: False", Log);
    }

    /// <summary>
    /// Marked unsupported on Windows because the installer is a /bin/sh script made executable
    /// through Unix file modes.
    /// </summary>
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void InstallerRunningPastNinetySecondsIsEndedBeforeTheFallback()
    {
        string target = VersionOf(NewExe);
        MakeZip($"DallaRex_v{target}_Portable.zip", ("DallaRex.exe", NewExe));
        // An installer that never finishes by itself and leaves its process id beside it.
        string installer = Path.Combine(_root, "pkg", "setup.exe");
        // $$ is the shell's process id, and exec replaces the shell with sleep under that same id.
        // The pid file therefore names the process the updater has to end.
        File.WriteAllText(installer, "#!/bin/sh\necho $$ > \"$0.pid\"\nexec sleep 600\n");
        File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        int code = RunUpdater("--target-dir", Target, "--package", installer, "--target-version", target);

        Assert.Equal(0, code);
        int pid = int.Parse(File.ReadAllText(installer + ".pid"));
        // GetProcessById throws ArgumentException when no process has that id, which shows the
        // installer was ended.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        Assert.Contains("terminating it", Log);
        // After ending the installer, the portable fallback still installs the target version.
        Assert.Equal(target, VersionOf(Path.Combine(Target, "DallaRex.exe")));
    }

    [Fact]
    public void ZipSlipEntryIsNotWrittenAndExtractionFails()
    {
        // The ../ entry would resolve one level above app, into _root. It must be refused,
        // extraction reported as failed, and the fallback check started; the exit code is not
        // asserted.
        string zip = MakeZip("update.zip", ("DallaRex.exe", OldExe), ("../escaped.txt", OldExe));

        RunUpdater("--target-dir", Target, "--package", zip, "--target-version", VersionOf(OldExe));

        Assert.False(File.Exists(Path.Combine(_root, "escaped.txt")));
        Assert.Contains("Zip Slip attempt blocked", Log);
        Assert.Contains("ZIP extraction completed with errors", Log);
        Assert.Contains("Checking local fallback ZIP", Log);
    }
}
