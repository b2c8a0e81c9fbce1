using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DallaRex.Services.Common;

namespace DallaRex.Services.Security;

/// <summary>
/// Maps every blocked domain (and its www. name) to 127.0.0.1 in a marked block of the hosts file.
/// A local HTTP listener answers those requests: it counts the attempt, raises DomainBlocked with
/// the requested host and redirects the browser to RedirectUrl. The domains are kept in
/// webfilter_domains.json; cloud sync merges the list the central server publishes.
/// </summary>
public class WebFilterService : IWebFilterService
{
    private const string BlockStart = "# >>> DallaRex Web Filter >>>";
    private const string BlockEnd = "# <<< DallaRex Web Filter <<<";
    private static readonly Regex DomainPattern = new(@"^(?=.{1,253}$)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$", RegexOptions.Compiled);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly object _lock = new();
    private readonly string _hostsPath;
    private readonly int _listenerPort;
    private readonly string _serverUrl;
    private readonly string _domainsFile;
    private readonly List<string> _domains = new();
    private TcpListener? _listener;
    private int _blockedAttempts;

    public bool IsEnabled { get; private set; }
    public string RedirectUrl { get; } = "http://blocked-access.example";
    public IReadOnlyCollection<string> ManualDomains
    {
        get { lock (_lock) return _domains.ToList(); }
    }
    public DateTime? LastSyncTime { get; private set; }
    public int BlockedAttemptsCount => _blockedAttempts;

    public event EventHandler<string>? DomainBlocked;
    public event EventHandler<bool>? StateChanged;
    public event EventHandler? RulesUpdated;

    /// <param name="hostsPath">The system hosts file.</param>
    /// <param name="listenerPort">Port the blocked domains land on (80 for browsers).</param>
    /// <param name="serverUrl">Central server that publishes the domain list.</param>
    /// <param name="dataDirectory">Folder of the stored domain list.</param>
    public WebFilterService(string? hostsPath = null, int listenerPort = 80, string serverUrl = "http://192.168.1.111", string? dataDirectory = null)
    {
        _hostsPath = hostsPath ?? (OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts")
            : "/etc/hosts");
        _listenerPort = listenerPort;
        _serverUrl = serverUrl.TrimEnd('/');
        _domainsFile = Path.Combine(dataDirectory ?? AppDataFolder.Default, "webfilter_domains.json");

        try
        {
            if (File.Exists(_domainsFile))
                _domains.AddRange(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_domainsFile)) ?? new List<string>());
        }
        catch
        {
            // A damaged list starts empty.
        }
    }

    public void EnableFilter()
    {
        lock (_lock)
        {
            if (!IsEnabled)
            {
                try
                {
                    _listener = new TcpListener(IPAddress.Loopback, _listenerPort);
                    _listener.Start();
                    _ = AcceptLoopAsync(_listener);
                }
                catch
                {
                    // The port is taken: the hosts block still keeps the domains unreachable.
                    _listener = null;
                }
                IsEnabled = true;
            }
            WriteHostsBlock(_domains);
        }
        StateChanged?.Invoke(this, true);
    }

    public void DisableFilter()
    {
        lock (_lock)
        {
            _listener?.Stop();
            _listener = null;
            IsEnabled = false;
            WriteHostsBlock(new List<string>());
        }
        StateChanged?.Invoke(this, false);
    }

    public (bool Success, string Message) AddDomain(string domain)
    {
        string? normalized = Normalize(domain);
        if (normalized == null)
            return (false, $"'{domain}' nu este un nume de domeniu valid.");

        lock (_lock)
        {
            if (_domains.Contains(normalized))
                return (false, $"Domeniul '{normalized}' este deja în lista de blocare.");
            _domains.Add(normalized);
            SaveRules();
        }
        RulesUpdated?.Invoke(this, EventArgs.Empty);
        return (true, $"Domeniul '{normalized}' a fost adăugat în lista de blocare.");
    }

    public void RemoveDomain(string domain)
    {
        lock (_lock)
        {
            if (!_domains.Remove(Normalize(domain) ?? domain)) return;
            SaveRules();
        }
        RulesUpdated?.Invoke(this, EventArgs.Empty);
    }

    public async Task<(bool Success, string Message)> SyncWithCloudAsync()
    {
        List<string> remote;
        try
        {
            string json = await Http.GetStringAsync(_serverUrl + "/api/webfilter/domains");
            remote = JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch (Exception ex)
        {
            return (false, $"Serverul central nu a putut fi contactat: {ex.Message}");
        }

        int added = 0;
        lock (_lock)
        {
            foreach (var domain in remote.Select(Normalize).OfType<string>())
            {
                if (_domains.Contains(domain)) continue;
                _domains.Add(domain);
                added++;
            }
            SaveRules();
            LastSyncTime = DateTime.Now;
        }
        RulesUpdated?.Invoke(this, EventArgs.Empty);
        return (true, $"Sincronizare reușită: {added} domenii noi primite de la serverul central.");
    }

    /// <summary>Lower case, without scheme, path, port or a leading www.; null when not a domain name.</summary>
    private static string? Normalize(string input)
    {
        string d = input.Trim().ToLowerInvariant();
        int scheme = d.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) d = d[(scheme + 3)..];
        d = d.Split('/', '?', '#')[0].Split(':')[0].TrimEnd('.');
        if (d.StartsWith("www.")) d = d[4..];
        return DomainPattern.IsMatch(d) ? d : null;
    }

    /// <summary>Called under the lock: stores the list and, while enabled, rewrites the hosts block.</summary>
    private void SaveRules()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_domainsFile)!);
            File.WriteAllText(_domainsFile, JsonSerializer.Serialize(_domains));
        }
        catch
        {
            // The list stays in memory for this session.
        }
        if (IsEnabled) WriteHostsBlock(_domains);
    }

    /// <summary>Replaces the marked block with one holding the given domains; other lines stay as they are.</summary>
    private void WriteHostsBlock(List<string> domains)
    {
        try
        {
            var lines = File.Exists(_hostsPath) ? File.ReadAllLines(_hostsPath).ToList() : new List<string>();
            int start = lines.IndexOf(BlockStart);
            int end = lines.IndexOf(BlockEnd);
            if (start >= 0 && end > start) lines.RemoveRange(start, end - start + 1);

            if (domains.Count > 0)
            {
                lines.Add(BlockStart);
                foreach (var d in domains)
                {
                    lines.Add("127.0.0.1 " + d);
                    lines.Add("127.0.0.1 www." + d);
                }
                lines.Add(BlockEnd);
            }
            File.WriteAllLines(_hostsPath, lines);
        }
        catch
        {
            // Writing the hosts file needs administrator rights; without them the filter cannot apply.
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch
            {
                return; // Stopped.
            }
            _ = AnswerAsync(client);
        }
    }

    private async Task AnswerAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var head = new StringBuilder();
                var buffer = new byte[4096];
                while (!head.ToString().Contains("\r\n\r\n") && head.Length < 16384)
                {
                    int read = await stream.ReadAsync(buffer, cts.Token);
                    if (read == 0) break;
                    head.Append(Encoding.ASCII.GetString(buffer, 0, read));
                }

                string host = head.ToString().Split("\r\n")
                    .FirstOrDefault(l => l.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))?[5..].Trim().Split(':')[0] ?? string.Empty;

                Interlocked.Increment(ref _blockedAttempts);
                DomainBlocked?.Invoke(this, host);

                byte[] response = Encoding.ASCII.GetBytes($"HTTP/1.1 302 Found\r\nLocation: {RedirectUrl}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(response, cts.Token);
            }
            catch
            {
                // A broken request is dropped.
            }
        }
    }
}
