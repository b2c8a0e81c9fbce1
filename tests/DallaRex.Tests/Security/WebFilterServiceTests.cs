/*
 * Exercises WebFilterService with every path injected: a hosts file and data folder in the test's
 * temp folder, a redirect listener on a free port and a configurable server URL. The tests cover
 * the marked hosts block, domain normalisation and persistence, the listener's redirect, and
 * merging domains from the server. Tests that enable the filter disable it in finally so the
 * listener is released.
 */
using System.Net;
using DallaRex.Services.Security;
using Xunit;

namespace DallaRex.Tests.Security;

/// <summary>The filter with its hosts file, listener port, server and data folder pointed at this test.</summary>
public class WebFilterServiceTests
{
    private readonly string _dir = TestPaths.NewTempDir();
    private readonly int _port = TestPaths.FreePort();
    private string Hosts => Path.Combine(_dir, "hosts");

    private WebFilterService NewService(string serverUrl = "http://127.0.0.1:9") => new(Hosts, _port, serverUrl, _dir);

    [Fact]
    public void EnableWritesTheMarkedBlockAndDisableRemovesIt()
    {
        // The original lines, a comment included, must survive enabling and disabling unchanged.
        string[] original = { "127.0.0.1 localhost", "# keep this line", "10.0.0.5 nas.local" };
        File.WriteAllLines(Hosts, original);
        var service = NewService();
        service.AddDomain("blocked.test");

        service.EnableFilter();
        var enabled = File.ReadAllLines(Hosts);
        service.DisableFilter();

        Assert.Equal(original, enabled.Take(3));
        Assert.Contains("127.0.0.1 blocked.test", enabled);
        Assert.Contains("127.0.0.1 www.blocked.test", enabled);
        Assert.Equal("# >>> DallaRex Web Filter >>>", enabled[3]);
        Assert.Equal(original, File.ReadAllLines(Hosts));
        Assert.False(service.IsEnabled);
    }

    [Fact]
    public void AddDomainNormalisesAndRefusesBadOrDuplicateNames()
    {
        var service = NewService();
        int updates = 0;
        service.RulesUpdated += (_, _) => updates++;

        Assert.True(service.AddDomain("https://www.Example.com/x").Success);
        Assert.False(service.AddDomain("example.com").Success);
        Assert.False(service.AddDomain("not a domain").Success);
        Assert.False(service.AddDomain("localhost").Success);

        Assert.Equal(new[] { "example.com" }, service.ManualDomains);
        Assert.Equal(1, updates);
        // A new service over the same folder sees the list, so adds and removals are saved in the
        // data folder.
        Assert.Equal(new[] { "example.com" }, NewService().ManualDomains);

        service.RemoveDomain("example.com");
        Assert.Empty(NewService().ManualDomains);
    }

    [Fact]
    public async Task ListenerRedirectsABlockedHostCountsAndRaisesIt()
    {
        // An empty hosts file is enough for the filter to enable.
        File.WriteAllText(Hosts, "");
        var service = NewService();
        string? blocked = null;
        service.DomainBlocked += (_, host) => blocked = host;
        service.EnableFilter();
        try
        {
            // Redirects are not followed, so the 302 itself can be checked.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{_port}/page");
            // The request goes to the listener on loopback but names a host that was never added;
            // the listener still answers it with a redirect.
            request.Headers.Host = "ads.blocked.test";

            using var response = await client.SendAsync(request);

            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.Equal(service.RedirectUrl, response.Headers.Location!.OriginalString);
            Assert.Equal(1, service.BlockedAttemptsCount);
            Assert.Equal("ads.blocked.test", blocked);
        }
        finally
        {
            service.DisableFilter();
        }
    }

    [Fact]
    public async Task CloudSyncMergesTheServersDomains()
    {
        // The server sends a URL, a domain already on the list and an invalid name. Only
        // ads.example.org is new, which is why the message must contain 1.
        using var server = new TestHttpServer("[\"https://ads.example.org/banner\", \"example.com\", \"bad name\"]");
        var service = NewService(server.Url);
        service.AddDomain("example.com");

        var (success, message) = await service.SyncWithCloudAsync();

        Assert.True(success, message);
        Assert.Contains("1", message);
        // Existing domains stay first, and merged ones follow in the order received.
        Assert.Equal(new[] { "example.com", "ads.example.org" }, service.ManualDomains);
        Assert.NotNull(service.LastSyncTime);
        Assert.Equal("/api/webfilter/domains", server.Requests.Single().Path);

        // A fresh free port with nothing listening makes the sync fail, and LastSyncTime stays
        // null.
        var offline = NewService($"http://127.0.0.1:{TestPaths.FreePort()}");
        Assert.False((await offline.SyncWithCloudAsync()).Success);
        Assert.Null(offline.LastSyncTime);
    }
}
