using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using DallaRex.Services.Security;

namespace DallaRex.Services.Remote;

/// <summary>Tells the central server that this PC's hardware id is back on the free tier.</summary>
public class EndpointAgentService : IEndpointAgentService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly ILicenseService _licenseService;
    private readonly string _serverUrl;

    /// <param name="serverUrl">The central administration server.</param>
    public EndpointAgentService(ILicenseService licenseService, string serverUrl = "http://192.168.1.111")
    {
        _licenseService = licenseService;
        _serverUrl = serverUrl.TrimEnd('/');
    }

    public async Task ResetLicenseOnServerAsync()
    {
        var body = new
        {
            hardware_id = _licenseService.GetHardwareId(),
            computer_name = Environment.MachineName,
            tier = "Free"
        };
        using var response = await Http.PostAsJsonAsync(_serverUrl + "/api/endpoint/license/reset", body);
        response.EnsureSuccessStatusCode();
    }
}
