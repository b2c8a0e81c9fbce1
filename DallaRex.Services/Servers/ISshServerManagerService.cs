using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DallaRex.Core.Models;

namespace DallaRex.Services.Servers;

/// <summary>Serverele salvate, fragmentele de comenzi și lucrul prin SSH/SFTP cu un server.</summary>
public interface ISshServerManagerService
{
    Task<List<ServerConnectionInfo>> LoadServersAsync();
    Task SaveServersAsync(List<ServerConnectionInfo> servers);
    Task<List<SshSnippet>> LoadSnippetsAsync();
    Task<ServerLiveMetrics> PollMetricsAsync(ServerConnectionInfo info);
    Task<string> ExecuteCommandAsync(ServerConnectionInfo info, string command, int timeoutSeconds);
    Task<List<SftpRemoteItem>> ListRemoteDirectoryAsync(ServerConnectionInfo info, string remotePath);
    Task UploadFileAsync(ServerConnectionInfo info, string localPath, string remoteDir, Action<ulong> progress);
    Task DownloadFileAsync(ServerConnectionInfo info, string remotePath, string localDir, Action<ulong> progress);
}
