using System;
using System.Threading.Tasks;
using DallaRex.Services.Common;

namespace DallaRex.Services.Remote;

/// <summary>
/// Isolates the PC with the Windows firewall (netsh advfirewall): all traffic is blocked except to
/// and from the central server's address. Off Windows both calls return false.
/// </summary>
public class NetworkIsolationService : INetworkIsolationService
{
    private const string RuleName = "DallaRex_Isolation_AllowCentralServer";
    private readonly string _centralServerAddress;

    public bool IsIsolated { get; private set; }

    /// <param name="centralServerAddress">The only address the isolated PC can still reach.</param>
    public NetworkIsolationService(string centralServerAddress = "192.168.1.111")
    {
        _centralServerAddress = centralServerAddress;
        // The quarantine outlives a restart in the firewall, so the state is read back from its
        // rule. Task.Run keeps the wait off the caller's (UI) synchronization context.
        IsIsolated = OperatingSystem.IsWindows()
            && Task.Run(() => NetshAsync($"advfirewall firewall show rule name=\"{RuleName}\"")).GetAwaiter().GetResult();
    }

    public async Task<bool> IsolateEndpointAsync(string reason)
    {
        if (!OperatingSystem.IsWindows()) return false;
        bool ok = await NetshAsync($"advfirewall firewall add rule name=\"{RuleName}\" dir=out action=allow remoteip={_centralServerAddress}")
               && await NetshAsync($"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow remoteip={_centralServerAddress}")
               && await NetshAsync("advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound");
        if (ok) IsIsolated = true;
        return ok;
    }

    public async Task<bool> UnisolateEndpointAsync()
    {
        if (!OperatingSystem.IsWindows()) return false;
        bool ok = await NetshAsync("advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound");
        await NetshAsync($"advfirewall firewall delete rule name=\"{RuleName}\"");
        if (ok) IsIsolated = false;
        return ok;
    }

    private static Task<bool> NetshAsync(string arguments) => CommandRunner.SucceedsAsync("netsh", arguments);
}
