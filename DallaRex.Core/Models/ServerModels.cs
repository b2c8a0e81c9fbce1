using System;

namespace DallaRex.Core.Models;

/// <summary>How the SSH login is made.</summary>
public enum ServerAuthType
{
    Password,
    PrivateKey
}

/// <summary>A server saved in the server manager, with its SSH login.</summary>
public class ServerConnectionInfo
{
    /// <summary>A fresh id for every new server, so the view model can tell new from edited ones.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 22;
    public string Username { get; set; } = string.Empty;
    public ServerAuthType AuthType { get; set; }
    public string Password { get; set; } = string.Empty;
    /// <summary>The private key file's text (OpenSSH, PEM or PuTTY format).</summary>
    public string PrivateKeyContent { get; set; } = string.Empty;
    /// <summary>The private key's passphrase; empty when the key is not encrypted.</summary>
    public string Passphrase { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public string ColorTag { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool AutoRefreshMetrics { get; set; } = true;
}

/// <summary>The figures one poll reads from a Linux server.</summary>
public class ServerLiveMetrics
{
    public string ServerId { get; set; } = string.Empty;
    public bool IsOnline { get; set; }
    public double CpuPercent { get; set; }
    public long MemoryUsedBytes { get; set; }
    public long MemoryTotalBytes { get; set; }
    /// <summary>Use of the root file system (/).</summary>
    public long DiskUsedBytes { get; set; }
    public long DiskTotalBytes { get; set; }
    public TimeSpan Uptime { get; set; }
    /// <summary>When the server was last polled; null before the first poll.</summary>
    public DateTime? LastUpdated { get; set; }
}

/// <summary>A ready-made shell command offered in the terminal.</summary>
public class SshSnippet
{
    public string Name { get; set; } = string.Empty;
    public string CommandTemplate { get; set; } = string.Empty;
}

/// <summary>An entry of a remote (SFTP) or local folder listing.</summary>
public class SftpRemoteItem
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public long SizeBytes { get; set; }
    public DateTime LastModified { get; set; }
}
