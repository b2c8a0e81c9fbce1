using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DallaRex.Core.Models;
using DallaRex.Services.Common;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace DallaRex.Services.Servers;

/// <summary>
/// Keeps servers and snippets as JSON in the data folder and talks to the servers with SSH.NET.
/// Every call opens its own connection and closes it when done.
/// </summary>
public class SshServerManagerService : ISshServerManagerService
{
    /// <summary>Prints the /proc/stat CPU line twice, one second apart, then memory, disk of / and uptime.</summary>
    private const string MetricsCommand =
        "head -n1 /proc/stat; sleep 1; head -n1 /proc/stat; grep -E '^(MemTotal|MemAvailable):' /proc/meminfo; " +
        "echo \"disk $(df -Pk / | tail -n1)\"; echo \"uptime $(cat /proc/uptime)\"";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _serversFile;
    private readonly string _snippetsFile;

    /// <param name="dataFolder">Where servers.json and ssh_snippets.json live; LocalApplicationData/DallaRex by default.</param>
    public SshServerManagerService(string? dataFolder = null)
    {
        string folder = dataFolder ?? AppDataFolder.Default;
        _serversFile = Path.Combine(folder, "servers.json");
        _snippetsFile = Path.Combine(folder, "ssh_snippets.json");
    }

    public Task<List<ServerConnectionInfo>> LoadServersAsync() => ReadListAsync<ServerConnectionInfo>(_serversFile);

    public async Task SaveServersAsync(List<ServerConnectionInfo> servers)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_serversFile)!);
        await using var stream = File.Create(_serversFile);
        await JsonSerializer.SerializeAsync(stream, servers, JsonOptions);
    }

    /// <summary>The stored snippets, or the built-in set when none are stored.</summary>
    public async Task<List<SshSnippet>> LoadSnippetsAsync()
    {
        var stored = await ReadListAsync<SshSnippet>(_snippetsFile);
        return stored.Count > 0 ? stored : new List<SshSnippet>
        {
            new() { Name = "Timp de funcționare", CommandTemplate = "uptime" },
            new() { Name = "Spațiu pe disc", CommandTemplate = "df -h" },
            new() { Name = "Memorie", CommandTemplate = "free -h" },
            new() { Name = "Procese (top CPU)", CommandTemplate = "ps aux --sort=-%cpu | head -n 15" },
            new() { Name = "Porturi deschise", CommandTemplate = "ss -tulpn" },
            new() { Name = "Servicii eșuate", CommandTemplate = "systemctl --failed" }
        };
    }

    /// <summary>
    /// Reads the figures from a Linux server. A server that cannot be connected to comes back
    /// offline; other failures, such as output that cannot be read, throw.
    /// </summary>
    public async Task<ServerLiveMetrics> PollMetricsAsync(ServerConnectionInfo info)
    {
        try
        {
            return await RunAsync(info, c => new SshClient(c), async client =>
            {
                using var command = client.CreateCommand(MetricsCommand);
                await command.ExecuteAsync();
                return ParseMetrics(info.Id, command.Result);
            });
        }
        catch (IOException)
        {
            return new ServerLiveMetrics { ServerId = info.Id, IsOnline = false, LastUpdated = DateTime.Now };
        }
    }

    /// <summary>Runs the command and returns its output followed by its error output.</summary>
    public Task<string> ExecuteCommandAsync(ServerConnectionInfo info, string command, int timeoutSeconds) =>
        RunAsync(info, c => new SshClient(c), async client =>
        {
            using var cmd = client.CreateCommand(command);
            cmd.CommandTimeout = TimeSpan.FromSeconds(timeoutSeconds);
            try
            {
                await cmd.ExecuteAsync();
            }
            catch (SshOperationTimeoutException ex)
            {
                throw new TimeoutException($"Comanda nu s-a încheiat în {timeoutSeconds} secunde.", ex);
            }
            return (cmd.Result + cmd.Error).TrimEnd();
        });

    public Task<List<SftpRemoteItem>> ListRemoteDirectoryAsync(ServerConnectionInfo info, string remotePath) =>
        RunAsync(info, c => new SftpClient(c), client => client.ListDirectoryAsync(remotePath, CancellationToken.None)
            .Where(f => f.Name != "." && f.Name != "..")
            .Select(f => new SftpRemoteItem
            {
                Name = f.Name,
                FullPath = f.FullName,
                IsDirectory = f.IsDirectory,
                SizeBytes = f.Length,
                LastModified = f.LastWriteTime
            })
            .ToListAsync().AsTask());

    /// <summary>Puts the local file into the remote folder under its own name; progress gets the bytes sent so far.</summary>
    public Task UploadFileAsync(ServerConnectionInfo info, string localPath, string remoteDir, Action<ulong> progress) =>
        RunAsync(info, c => new SftpClient(c), async client =>
        {
            await using var stream = File.OpenRead(localPath);
            await client.UploadFileAsync(stream, remoteDir.TrimEnd('/') + "/" + Path.GetFileName(localPath),
                new InlineProgress<UploadFileProgressReport>(r => progress(r.TotalBytesUploaded)), CancellationToken.None);
            return true;
        });

    /// <summary>
    /// Fetches the remote file into the local folder under its own name; progress gets the bytes
    /// read so far. The file is written beside it first, so a failed download leaves the folder as it was.
    /// </summary>
    public Task DownloadFileAsync(ServerConnectionInfo info, string remotePath, string localDir, Action<ulong> progress) =>
        RunAsync(info, c => new SftpClient(c), async client =>
        {
            string target = Path.Combine(localDir, remotePath[(remotePath.LastIndexOf('/') + 1)..]);
            string partial = target + ".dallarex-part";
            try
            {
                await using (var stream = File.Create(partial))
                    await client.DownloadFileAsync(remotePath, stream,
                        new InlineProgress<DownloadFileProgressReport>(r => progress(r.TotalBytesDownloaded)), CancellationToken.None);
                File.Move(partial, target, true);
            }
            finally
            {
                File.Delete(partial);
            }
            return true;
        });

    /// <summary>Connects a new client, runs the work and closes the connection.</summary>
    private static async Task<T> RunAsync<TClient, T>(ServerConnectionInfo info, Func<ConnectionInfo, TClient> create, Func<TClient, Task<T>> work)
        where TClient : BaseClient
    {
        TClient? client = null;
        try
        {
            client = create(CreateConnectionInfo(info));
            await client.ConnectAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            client?.Dispose();
            throw new IOException($"Conectarea la {info.Host}:{info.Port} a eșuat: {ex.Message}", ex);
        }

        using (client)
        {
            return await work(client);
        }
    }

    private static ConnectionInfo CreateConnectionInfo(ServerConnectionInfo info)
    {
        AuthenticationMethod auth = info.AuthType == ServerAuthType.PrivateKey
            ? new PrivateKeyAuthenticationMethod(info.Username, new PrivateKeyFile(
                new MemoryStream(Encoding.UTF8.GetBytes(info.PrivateKeyContent)),
                string.IsNullOrEmpty(info.Passphrase) ? null : info.Passphrase))
            : new PasswordAuthenticationMethod(info.Username, info.Password);
        return new ConnectionInfo(info.Host, info.Port, info.Username, auth);
    }

    /// <summary>Parses the output of <see cref="MetricsCommand"/>; each line is found by its first word.</summary>
    private static ServerLiveMetrics ParseMetrics(string serverId, string output)
    {
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(f => f.Length > 1)
            .ToList();
        string[] Line(string key, int index = 0) => lines.Where(f => f[0] == key).ElementAtOrDefault(index)
            ?? throw new InvalidDataException($"Serverul nu a raportat „{key}” (metricile se citesc doar de pe servere Linux).");
        long Number(string text) => long.Parse(text, CultureInfo.InvariantCulture);

        // user nice system idle iowait irq softirq steal: idle time is idle + iowait.
        long[] first = Line("cpu").Skip(1).Take(8).Select(Number).ToArray();
        long[] second = Line("cpu", 1).Skip(1).Take(8).Select(Number).ToArray();
        long total = second.Sum() - first.Sum();
        long idle = second[3] + second[4] - first[3] - first[4];

        long memTotal = Number(Line("MemTotal:")[1]) * 1024;
        long memAvailable = Number(Line("MemAvailable:")[1]) * 1024;
        // "disk <filesystem> <1K-blocks> <used> <available> <capacity> <mount>"
        string[] disk = Line("disk");

        return new ServerLiveMetrics
        {
            ServerId = serverId,
            IsOnline = true,
            CpuPercent = total > 0 ? Math.Round(100.0 * (total - idle) / total, 1) : 0,
            MemoryUsedBytes = memTotal - memAvailable,
            MemoryTotalBytes = memTotal,
            DiskUsedBytes = Number(disk[3]) * 1024,
            DiskTotalBytes = Number(disk[2]) * 1024,
            Uptime = TimeSpan.FromSeconds(double.Parse(Line("uptime")[1], CultureInfo.InvariantCulture)),
            LastUpdated = DateTime.Now
        };
    }

    private static async Task<List<T>> ReadListAsync<T>(string file)
    {
        if (!File.Exists(file)) return new List<T>();
        await using var stream = File.OpenRead(file);
        return await JsonSerializer.DeserializeAsync<List<T>>(stream) ?? new List<T>();
    }
}
