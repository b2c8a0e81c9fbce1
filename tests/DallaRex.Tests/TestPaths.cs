using System.Diagnostics;
using System.Net.Sockets;

namespace DallaRex.Tests;

/// <summary>Where the built projects and a test's own scratch folder are.</summary>
internal static class TestPaths
{
    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "DallaRex.sln")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("DallaRex.sln not found above the test output.");
        }
    }

    /// <summary>The test output's configuration folder (Debug or Release), as the updater is built alike.</summary>
    public static string Configuration => new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    public static int FreePort()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Waits until the server accepts connections on the loopback port. When it exits or the time
    /// runs out, it is ended and the start fails with the given reason.
    /// </summary>
    public static void WaitForListener(Process server, int port, TimeSpan timeout, Func<string> failure)
    {
        for (var watch = Stopwatch.StartNew(); ; Thread.Sleep(100))
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException) when (!server.HasExited && watch.Elapsed < timeout)
            {
            }
            catch (SocketException)
            {
                server.Kill(true);
                throw new InvalidOperationException(failure());
            }
        }
    }

    public static string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "dallarex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
