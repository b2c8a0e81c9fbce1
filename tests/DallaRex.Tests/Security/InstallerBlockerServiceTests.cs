/*
 * Copies the sleep binary under installer names so that real processes with those names exist,
 * then lets InstallerBlockerService find them. An enabled blocker must end setup_test, leave
 * TrustedInstaller running and record one event. A disabled blocker, or an enabled one while the
 * upgrade flag file exists, must leave msiexec running. The flag path lives in the test's own temp
 * folder, and each test disables protection and kills its processes in finally.
 */
using System.Diagnostics;
using DallaRex.Core.Models;
using DallaRex.Services.Security;
using Xunit;

namespace DallaRex.Tests.Security;

/// <summary>Starts its own copy of `sleep` under an installer's name and lets the blocker find it.</summary>
public class InstallerBlockerServiceTests
{
    private readonly string _dir = TestPaths.NewTempDir();
    private string FlagFile => Path.Combine(_dir, "upgrade_in_progress.flag");

    private Process StartFakeInstaller(string name)
    {
        string exe = Path.Combine(_dir, name);
        // The copy's file name becomes the process name the blocker matches. The 60-second sleep
        // outlasts every check.
        File.Copy("/bin/sleep", exe);
        return Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false })!;
    }

    [Fact]
    public void EnabledBlockerEndsAnInstallerAndRecordsIt()
    {
        var service = new InstallerBlockerService(FlagFile);
        var raised = new List<BlockedEventInfo>();
        service.InstallerBlocked += (_, info) => raised.Add(info);
        using var installer = StartFakeInstaller("setup_test");
        using var windowsService = StartFakeInstaller("TrustedInstaller");
        try
        {
            service.EnableProtection();

            Assert.True(installer.WaitForExit(10000), "the installer was not ended");
            // A process named TrustedInstaller must survive even though protection is on.
            Assert.False(windowsService.HasExited, "Windows' own servicing process was ended");
            // The InstallerBlocked event may arrive shortly after the process is seen to exit, so
            // the test waits briefly before counting.
            Thread.Sleep(200);
            Assert.Equal("setup_test", Assert.Single(raised).ProcessName);
            Assert.Equal("setup_test", service.RecentEvents[0].ProcessName);
            Assert.Equal(1, service.BlockedCount);

            // ClearHistory empties both the event list and the blocked count.
            service.ClearHistory();
            Assert.Empty(service.RecentEvents);
            Assert.Equal(0, service.BlockedCount);
        }
        finally
        {
            // Runs even when an assertion fails, so blocking is not left on and no sleep copies
            // are left running.
            service.DisableProtection();
            if (!installer.HasExited) installer.Kill();
            if (!windowsService.HasExited) windowsService.Kill();
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DisabledOrDuringUpgradeTheInstallerKeepsRunning(bool upgradeFlag)
    {
        var service = new InstallerBlockerService(FlagFile);
        var states = new List<bool>();
        service.StateChanged += (_, on) => states.Add(on);
        service.EnableProtection();
        // With the flag, the blocker stays enabled but must let the installer live; without it,
        // the state goes true then false.
        if (upgradeFlag)
            File.WriteAllText(FlagFile, "");
        else
            service.DisableProtection();

        using var installer = StartFakeInstaller("msiexec");
        try
        {
            // The installer must still be running after 2.5 s, with no event recorded.
            Assert.False(installer.WaitForExit(2500));
            Assert.Empty(service.RecentEvents);
            Assert.Equal(upgradeFlag, service.IsEnabled);
            Assert.Equal(upgradeFlag ? new[] { true } : new[] { true, false }, states);
        }
        finally
        {
            service.DisableProtection();
            installer.Kill();
        }
    }
}
