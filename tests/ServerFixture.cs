/*
 * Shared test infrastructure. TestHome redirects HOME before any test runs and offers helpers to
 * pick free ports, run a command to completion, start a long-lived process, and wait for a port to
 * accept. ServerFixture uses these once per "servers" collection. It starts two pyftpdlib servers
 * over one folder, one plain and one with explicit TLS, plus an sshd for SFTP. It also creates or
 * reuses a local system account with a password and a key pair. On dispose it kills the processes
 * and deletes its folder. Test parallelization is disabled for the assembly, because tests share
 * environment variables, the HOME tree and the pin store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using DradaNo.Models;
using DradaNo.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DradaNo.Tests
{
    public static class TestHome
    {
        /// <summary>The app keeps its files under the user's data folder: point HOME at a throwaway one.</summary>
        [ModuleInitializer]
        public static void Init()
        {
            // ModuleInitializer runs once when the assembly loads, before any test. XDG_DATA_HOME
            // is cleared so that .NET derives LocalApplicationData from HOME.
            var home = Directory.CreateTempSubdirectory("dradano-home").FullName;
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            // Without it .NET gives an empty LocalApplicationData and the files land in the working folder.
            Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port, which is read back and released for
            // the caller to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string Run(string file, params string[] args)
        {
            var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            // Standard output is read in full, then standard error. The combined text becomes the
            // exception message on a non-zero exit, or else the return value that callers such as
            // id -u parse.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException($"{file} failed: {output}");
            return output;
        }

        public static Process Start(string file, params string[] args)
        {
            var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            var process = Process.Start(start)!;
            // Standard error is drained asynchronously while the process runs.
            process.BeginErrorReadLine();
            return process;
        }

        public static void WaitForPort(int port)
        {
            // Polls every 100 ms for up to 15 seconds. Before the deadline, a refused connection
            // is swallowed and retried. After it, the filter is false and the SocketException
            // propagates, failing fixture setup.
            for (var deadline = DateTime.UtcNow.AddSeconds(15); ; Thread.Sleep(100))
            {
                try { using var client = new TcpClient("127.0.0.1", port); return; }
                catch (SocketException) when (DateTime.UtcNow < deadline) { }
            }
        }
    }

    /// <summary>
    /// pyftpdlib (FTP and explicit FTPS) and OpenSSH's sshd (SFTP) on free ports of 127.0.0.1, with
    /// a throwaway user, password and key. sshd runs as root with its own config file.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// The script takes port, root, user, password and cert as arguments. A cert of "-" selects
        /// plain FTP; any other value selects the TLS handler with that PEM as its certificate
        /// file.
        /// </summary>
        private const string FtpServerScript = @"
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer
port, root, user, password, cert = sys.argv[1:6]
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, root, perm='elradfmwMT')
handler = TLS_FTPHandler if cert != '-' else FTPHandler
if cert != '-':
    handler.certfile = cert
handler.authorizer = authorizer
handler.auth_failed_timeout = 0.1
FTPServer(('127.0.0.1', int(port)), handler).serve_forever()
";
        public const string SshUser = "dradanotest";
        private readonly List<Process> _processes = new();

        public string Root { get; } = Directory.CreateTempSubdirectory("dradano-servers").FullName;
        /// <summary>
        /// A new random password for each run. The N format gives 32 hex digits, so nothing in it
        /// ends the quoted string passed to chpasswd.
        /// </summary>
        public string Password { get; } = Guid.NewGuid().ToString("N");
        public string KeyPassphrase { get; } = "key-passphrase";
        public string KeyPath => Path.Combine(Root, "userkey");
        public string SshHome => Path.Combine(Root, "home");
        public int FtpPort { get; } = TestHome.FreePort();
        public int FtpsPort { get; } = TestHome.FreePort();
        public int SftpPort { get; } = TestHome.FreePort();
        public PinStore Pins { get; } = new();

        public ServerFixture()
        {
            var ftpRoot = Path.Combine(Root, "ftp");
            Directory.CreateDirectory(ftpRoot);
            // A self-signed RSA certificate for CN=localhost, valid from a day ago to a day ahead.
            // The certificate and its PKCS#8 key go into one PEM file for pyftpdlib.
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            var certPath = Path.Combine(Root, "ftps.pem");
            File.WriteAllText(certPath, certificate.ExportCertificatePem() + "\n" + rsa.ExportPkcs8PrivateKeyPem() + "\n");
            // Both FTP servers share ftpRoot, so a folder made by NewRemoteFolder is visible over
            // both plain FTP and FTPS.
            _processes.Add(TestHome.Start("/usr/bin/python3", "-c", FtpServerScript, FtpPort.ToString(), ftpRoot, SshUser, Password, "-"));
            _processes.Add(TestHome.Start("/usr/bin/python3", "-c", FtpServerScript, FtpsPort.ToString(), ftpRoot, SshUser, Password, certPath));

            // The SFTP user's home lies under Root, which it must be able to enter.
            TestHome.Run("/bin/chmod", "755", Root);
            // If the user is missing, id exits non-zero, Run throws InvalidOperationException, and
            // useradd creates it. An existing user just has its home moved to this run's SshHome.
            try { TestHome.Run("/usr/bin/id", SshUser); TestHome.Run("/usr/sbin/usermod", "-d", SshHome, SshUser); }
            catch (InvalidOperationException) { TestHome.Run("/usr/sbin/useradd", "-d", SshHome, "-s", "/bin/sh", SshUser); }
            Directory.CreateDirectory(SshHome);
            TestHome.Run("/bin/chown", SshUser, SshHome);
            TestHome.Run("/bin/sh", "-c", $"echo '{SshUser}:{Password}' | /usr/sbin/chpasswd");
            // The host key is unencrypted. The user key is protected by KeyPassphrase, and its
            // public half becomes authorized_keys.
            TestHome.Run("/usr/bin/ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(Root, "hostkey"));
            TestHome.Run("/usr/bin/ssh-keygen", "-q", "-t", "ed25519", "-N", KeyPassphrase, "-f", KeyPath);
            File.Copy(KeyPath + ".pub", Path.Combine(Root, "authorized_keys"));
            // StrictModes no stops sshd from checking ownership and modes of the key and home
            // paths, which here belong to the test process rather than the SFTP user.
            // internal-sftp serves SFTP inside sshd.
            File.WriteAllText(Path.Combine(Root, "sshd_config"), $@"Port {SftpPort}
ListenAddress 127.0.0.1
HostKey {Root}/hostkey
PidFile {Root}/sshd.pid
AuthorizedKeysFile {Root}/authorized_keys
StrictModes no
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers {SshUser}
Subsystem sftp internal-sftp
");
            // sshd needs this privilege-separation folder to exist before it starts.
            Directory.CreateDirectory("/run/sshd");
            // -D keeps sshd in the foreground so the tracked process is the server itself, and -e
            // sends its log to standard error.
            _processes.Add(TestHome.Start("/usr/sbin/sshd", "-D", "-e", "-f", Path.Combine(Root, "sshd_config")));

            TestHome.WaitForPort(FtpPort);
            TestHome.WaitForPort(FtpsPort);
            TestHome.WaitForPort(SftpPort);
        }

        /// <summary>
        /// Returns a new profile on each call, so tests can change fields without affecting others.
        /// </summary>
        public FtpProfile Profile(FtpProtocol protocol) => new()
        {
            Host = "127.0.0.1",
            Port = protocol == FtpProtocol.Sftp ? SftpPort : protocol == FtpProtocol.FtpsExplicit ? FtpsPort : FtpPort,
            Username = SshUser,
            Password = Password,
            Protocol = protocol,
        };

        /// <summary>A new empty folder on the server, as a remote path.</summary>
        public string NewRemoteFolder(FtpProtocol protocol)
        {
            var name = Guid.NewGuid().ToString("N");
            // The SFTP folder is made directly in the user's home and chowned to that user so it
            // can write there. Its remote path is the absolute server path. The FTP path is
            // relative to the FTP root.
            if (protocol == FtpProtocol.Sftp)
            {
                Directory.CreateDirectory(Path.Combine(SshHome, name));
                TestHome.Run("/bin/chown", SshUser, Path.Combine(SshHome, name));
                return SshHome + "/" + name;
            }
            Directory.CreateDirectory(Path.Combine(Root, "ftp", name));
            return "/" + name;
        }

        public void Dispose()
        {
            foreach (var process in _processes)
            {
                // Kill(true) also ends child processes. A process that has already exited throws
                // InvalidOperationException, which is ignored, as is an IOException while deleting
                // Root.
                try { process.Kill(true); } catch (InvalidOperationException) { }
                process.Dispose();
            }
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Binds ServerFixture to the "servers" name, so one instance is shared by every class marked
    /// with that collection.
    /// </summary>
    [CollectionDefinition("servers")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
