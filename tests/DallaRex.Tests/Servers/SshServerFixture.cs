/*
 * Sets up a throwaway OpenSSH server for the tests. The constructor generates one host key and two
 * client keys, and writes authorized_keys and sshd_config into a fresh temp folder. It then starts
 * /usr/sbin/sshd against them and blocks until the loopback port accepts connections. Server
 * builds connection details for the current user from one of the client key files, and Dispose
 * ends the server process.
 */
using System.Diagnostics;
using DallaRex.Core.Models;

namespace DallaRex.Tests.Servers;

/// <summary>
/// Starts the system's OpenSSH server on a free loopback port with a config, host key and
/// authorized_keys of its own, for the current user, who logs in with keys generated here.
/// </summary>
public sealed class SshServerFixture : IDisposable
{
    public const string Passphrase = "parolă-cheie";
    private readonly Process _sshd;

    /// <summary>
    /// Property initializers run before the constructor body, so Dir and Port are already set when
    /// KeyGen and the config text use them.
    /// </summary>
    public string Dir { get; } = TestPaths.NewTempDir();
    public int Port { get; } = TestPaths.FreePort();

    public SshServerFixture()
    {
        KeyGen("host_key", "");
        KeyGen("client_key", "");
        KeyGen("client_key_enc", Passphrase);
        // Both public keys go into the one authorized_keys file, so either client key, with or
        // without a passphrase, can log in.
        File.WriteAllText(Path.Combine(Dir, "authorized_keys"),
            File.ReadAllText(Path.Combine(Dir, "client_key.pub")) + File.ReadAllText(Path.Combine(Dir, "client_key_enc.pub")));
        // StrictModes no keeps sshd from refusing keys over the ownership or modes of the temp
        // folder. The internal sftp subsystem serves the upload, listing and download tests.
        File.WriteAllText(Path.Combine(Dir, "sshd_config"), $"""
            Port {Port}
            ListenAddress 127.0.0.1
            HostKey {Dir}/host_key
            PidFile {Dir}/sshd.pid
            AuthorizedKeysFile {Dir}/authorized_keys
            PermitRootLogin yes
            StrictModes no
            UsePAM no
            Subsystem sftp internal-sftp
            """);
        // As root, sshd refuses to start without its privilege separation directory.
        if (Environment.UserName == "root") Directory.CreateDirectory("/run/sshd");

        string log = Path.Combine(Dir, "sshd.log");
        // -D keeps sshd in the foreground, so this Process is the server itself and Kill can end
        // it. -E sends its log to the file that is quoted when startup fails.
        _sshd = Process.Start("/usr/sbin/sshd", ["-D", "-f", Path.Combine(Dir, "sshd_config"), "-E", log]);
        TestPaths.WaitForListener(_sshd, Port, TimeSpan.FromSeconds(10),
            () => "sshd did not start: " + (File.Exists(log) ? File.ReadAllText(log) : "no log"));
    }

    /// <summary>
    /// Each call builds a new object, so a test may change it, as the unreachable-server test does
    /// with Port.
    /// </summary>
    public ServerConnectionInfo Server(string keyFile = "client_key", string passphrase = "") => new()
    {
        Name = "test",
        Host = "127.0.0.1",
        Port = Port,
        Username = Environment.UserName,
        AuthType = ServerAuthType.PrivateKey,
        PrivateKeyContent = File.ReadAllText(Path.Combine(Dir, keyFile)),
        Passphrase = passphrase
    };

    private void KeyGen(string file, string passphrase)
    {
        using var keygen = Process.Start("ssh-keygen", ["-q", "-t", "ed25519", "-N", passphrase, "-f", Path.Combine(Dir, file)]);
        keygen.WaitForExit();
        if (keygen.ExitCode != 0) throw new InvalidOperationException($"ssh-keygen failed for {file}");
    }

    public void Dispose()
    {
        // The whole tree is killed so that per-connection sshd children end along with the
        // listener.
        _sshd.Kill(entireProcessTree: true);
        _sshd.Dispose();
    }
}
