/*
 * Checks that the endpoint agent posts a licence reset to a local test server, and that services
 * built on Windows-only calls report failures or empty results on another OS instead of throwing.
 */
using DallaRex.Services.Remote;
using DallaRex.Services.Security;
using DallaRex.Tests.Security;
using Xunit;

namespace DallaRex.Tests.Remote;

public class EndpointAgentServiceTests
{
    [Fact]
    public async Task LicenseResetReachesTheServerWithThisPcsHardwareId()
    {
        // The server answers every request with this JSON body and records each request for the
        // assertions.
        using var server = new TestHttpServer("{\"status\":\"ok\"}");
        // An empty temp data folder means no stored licence, so the service starts on the Free
        // tier.
        var license = new LicenseService(TestPaths.NewTempDir());

        // The second argument points the agent at the test server instead of its default address.
        await new EndpointAgentService(license, server.Url).ResetLicenseOnServerAsync();

        var request = Assert.Single(server.Requests);
        Assert.Equal("POST", request.Method);
        // The body must carry this PC's hardware id and the Free tier that the reset announces.
        Assert.Contains(license.GetHardwareId(), request.Body);
        Assert.Contains("\"tier\":\"Free\"", request.Body);
    }
}

/// <summary>Registry, netsh and net share are Windows calls: elsewhere each reports its failure.</summary>
public class WindowsOnlyServicesTests
{
    [Fact]
    public async Task OffWindowsEachServiceReturnsItsFailureWithoutThrowing()
    {
        // The test only has meaning off Windows; on Windows it stops here before any service could
        // change the machine's policy.
        Assert.False(OperatingSystem.IsWindows());

        var usb = new UsbStorageBlockerService().SetUsbStorageBlocked(true);
        Assert.False(usb.Success);
        Assert.NotEmpty(usb.Message);
        Assert.False(new UsbStorageBlockerService().QueryCurrentStatus());

        var restrictions = new SystemRestrictionService();
        // Calls whose results are not checked, here and RestoreLockScreenPolicies below, are made
        // only to show they do not throw.
        restrictions.ApplyAllRestrictions(true);
        Assert.False(restrictions.SetTaskManagerBlocked(true).Success);
        Assert.False(restrictions.SetControlPanelBlocked(false).Success);
        Assert.False(restrictions.QueryTaskManagerStatus());
        Assert.False(restrictions.QueryControlPanelStatus());
        WorkstationUnlockService.RestoreLockScreenPolicies();

        var isolation = new NetworkIsolationService("127.0.0.1");
        Assert.False(await isolation.IsolateEndpointAsync("test"));
        Assert.False(await isolation.UnisolateEndpointAsync());
        Assert.False(isolation.IsIsolated);

        var shares = new NetworkShareAuditService();
        Assert.Empty(await shares.GetActiveSharesAsync());
        Assert.False(await shares.CloseShareAsync("Users"));
        Assert.Equal(0, await shares.CloseAllSharesAsync());
    }

    [Fact]
    public void DomainInfoOffWindowsIsAStandaloneWorkstationWithProtectedServices()
    {
        var info = DomainAndServerProtectionService.Instance.GetEnvironmentInfo();

        // Off Windows, the environment reads as a standalone workstation in WORKGROUP with no
        // roles.
        Assert.False(info.IsDomainController || info.IsDomainJoined || info.IsWindowsServer);
        Assert.Equal("WORKGROUP", info.DomainOrWorkgroupName);
        Assert.Empty(info.ActiveRoles);
        // Even on a standalone workstation, the protected list still includes these three
        // services.
        Assert.Subset(new HashSet<string>(info.ProtectedServices), new HashSet<string> { "Netlogon", "KDC", "W32Time" });
    }
}
