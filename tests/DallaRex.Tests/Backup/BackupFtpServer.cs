/*
 * Runs pyftpdlib through python3 as a child process that serves a fresh temp folder on a free
 * loopback port with one write-enabled login. The constructor returns only once the port answers.
 * Dispose kills the process tree, waits for it to exit and deletes the served folder along with
 * anything the tests left in it.
 */
using System.Diagnostics;

namespace DallaRex.Tests.Backup;

/// <summary>Debian's pyftpdlib serving a temp folder on 127.0.0.1, started once per test class.</summary>
public sealed class BackupFtpServer : IDisposable
{
    public const string User = "backup";
    public const string Password = "s3cret";
    private readonly Process _process;

    public string Root { get; } = TestPaths.NewTempDir();
    public int Port { get; }

    public BackupFtpServer()
    {
        Port = TestPaths.FreePort();

        var start = new ProcessStartInfo("/usr/bin/python3")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // -w allows writes so uploads succeed, and -d makes Root the server's root, so a file
        // uploaded to /x/y.txt lands at Root/x/y.txt on disk.
        foreach (string arg in new[] { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", Port.ToString(), "-w", "-d", Root, "-u", User, "-P", Password })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        // The server logs every command; the pipes are drained so it never blocks on them.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // After 15 seconds without a listener, the failure text tells a process that exited, with
        // its exit code, from one that is still running but silent.
        TestPaths.WaitForListener(_process, Port, TimeSpan.FromSeconds(15),
            () => _process.HasExited ? $"pyftpdlib exited with code {_process.ExitCode}." : "pyftpdlib did not answer.");
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(Root, true);
    }
}
