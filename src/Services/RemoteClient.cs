/*
 * Wraps a single FTP, FTPS or SFTP login behind one set of file operations, and each public method
 * checks whether _sftp or _ftp is live and calls the matching library. ConnectAsync must run
 * before the file operations: it builds the client, retries failed connects, and sends every
 * certificate or host key through Trust, which reads and writes the shared PinStore. Commands and
 * replies reach the caller's log action, from FluentFTP's own trace for FTP and from explicit Log
 * calls for SFTP. SFTP transfers and partial writes copy through CopyAsync, while FTP ones use
 * FluentFTP's upload and download calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DradaNo.Models;
using FluentFTP;
using FluentFTP.Exceptions;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using FtpProfile = DradaNo.Models.FtpProfile;

namespace DradaNo.Services
{
    /// <summary>
    /// One login to a server over FTP, FTPS (FluentFTP) or SFTP (SSH.NET). Parallel transfers and
    /// segments each open their own.
    /// </summary>
    public sealed class RemoteClient : IAsyncDisposable
    {
        private readonly FtpProfile _profile;
        private readonly AppConfig _config;
        private readonly PinStore _pins;
        private readonly Action<LogEntry> _log;
        /// <summary>
        /// At most one of these is non-null, since the profile's protocol decides which one
        /// ConnectAsync creates; DisconnectAsync clears both.
        /// </summary>
        private AsyncFtpClient _ftp;
        private SftpClient _sftp;
        /// <summary>
        /// Written by Trust on every check; ConnectAsync reads it to stop retrying once a
        /// certificate or host key was refused, as another attempt would meet the same key.
        /// </summary>
        private bool _trustRefused;

        public RemoteClient(FtpProfile profile, AppConfig config, PinStore pins, Action<LogEntry> log)
        {
            _profile = profile;
            _config = config;
            _pins = pins;
            // A null log action becomes a no-op, so Log never has to test it.
            _log = log ?? (_ => { });
        }

        public bool IsSftp => _profile.Protocol == FtpProtocol.Sftp;
        /// <summary>
        /// _sftp is asked first; with no client, or after DisconnectAsync, the answer is false,
        /// which is what makes the transfer queue reconnect.
        /// </summary>
        public bool IsConnected => _sftp?.IsConnected ?? _ftp?.IsConnected ?? false;

        public async Task ConnectAsync(CancellationToken ct = default)
        {
            // ConnectAttempts of 0 or less still gives one try; with 3, attempts 1 and 2 may retry
            // and attempt 3 rethrows on failure.
            var attempts = Math.Max(1, _config.Connection.ConnectAttempts);
            for (int attempt = 1; ; attempt++)
            {
                // Reset before each attempt so a refusal left over from an earlier ConnectAsync
                // call does not block retries in this one.
                _trustRefused = false;
                try
                {
                    Log(LogType.Info, $"Connecting to {_profile.Host}:{_profile.Port} ({_profile.Protocol}), attempt {attempt} of {attempts}");
                    if (IsSftp)
                    {
                        _sftp = new SftpClient(CreateSshInfo());
                        // Subscribed before connecting because SSH.NET raises HostKeyReceived
                        // during the handshake; CanTrust false aborts the connection.
                        _sftp.HostKeyReceived += OnHostKey;
                        await _sftp.ConnectAsync(ct);
                    }
                    else
                    {
                        await ConnectFtpAsync(ct);
                    }
                    Log(LogType.Success, $"Connected to {_profile.Host}");
                    return;
                }
                // A wrong login or a refused certificate fails the same way every time.
                catch (Exception ex) when (attempt < attempts && !_trustRefused && ex is not (FtpAuthenticationException or SshAuthenticationException or OperationCanceledException))
                {
                    Log(LogType.Warning, $"Attempt {attempt} failed: {ex.Message}");
                    // The half-built client is dropped so the next round starts from a fresh
                    // SftpClient or AsyncFtpClient.
                    await DisconnectAsync();
                }
                catch
                {
                    // Last-attempt, login, cancel and trust failures also release the client
                    // before the exception reaches the caller, leaving IsConnected false.
                    await DisconnectAsync();
                    throw;
                }
            }
        }

        private async Task ConnectFtpAsync(CancellationToken ct)
        {
            // SslProtocols.None leaves the TLS version to the operating system, and
            // RestrictAlgorithms narrows it to TLS 1.2 and 1.3. Plain FTP gets no encryption.
            var config = new FtpConfig
            {
                EncryptionMode = _profile.Protocol switch
                {
                    FtpProtocol.FtpsExplicit => FtpEncryptionMode.Explicit,
                    FtpProtocol.FtpsImplicit => FtpEncryptionMode.Implicit,
                    _ => FtpEncryptionMode.None,
                },
                SslProtocols = _config.Security.RestrictAlgorithms ? SslProtocols.Tls12 | SslProtocols.Tls13 : SslProtocols.None,
            };
            _ftp = new AsyncFtpClient(_profile.Host, _profile.Username, _profile.Password, _profile.Port, config);
            // FluentFTP's trace goes through OnFtpLog, which supplies the command and response
            // lines that the SFTP branches write by hand.
            _ftp.LegacyLogger = OnFtpLog;
            // The fingerprint is the uppercase hex SHA-256 of the certificate's DER bytes;
            // systemTrusted is true only when .NET's chain check found no policy error.
            _ftp.ValidateCertificate += (control, e) =>
                e.Accept = Trust(Convert.ToHexString(SHA256.HashData(e.Certificate.GetRawCertData())), e.PolicyErrors == System.Net.Security.SslPolicyErrors.None);
            await _ftp.Connect(ct);
        }

        private ConnectionInfo CreateSshInfo()
        {
            var methods = new List<AuthenticationMethod>();
            // The key method is added before the password method; with neither a key file nor a
            // password the method array stays empty.
            if (!string.IsNullOrEmpty(_profile.SshKeyFilePath))
            {
                // An empty passphrase opens the key file as unencrypted.
                var key = string.IsNullOrEmpty(_profile.SshKeyPassphrase)
                    ? new PrivateKeyFile(_profile.SshKeyFilePath)
                    : new PrivateKeyFile(_profile.SshKeyFilePath, _profile.SshKeyPassphrase);
                methods.Add(new PrivateKeyAuthenticationMethod(_profile.Username, key));
            }
            if (!string.IsNullOrEmpty(_profile.Password))
                methods.Add(new PasswordAuthenticationMethod(_profile.Username, _profile.Password));

            var info = new ConnectionInfo(_profile.Host, _profile.Port, _profile.Username, methods.ToArray());
            // Names are copied with ToList before removal, since changing a dictionary while
            // enumerating its Keys throws. Matching is by substring, so
            // diffie-hellman-group14-sha1 goes while diffie-hellman-group14-sha256 stays, and
            // hmac-sha1 goes while hmac-sha2-256 stays.
            if (_config.Security.RestrictAlgorithms)
            {
                // Modern only: no SHA-1 key exchange, no CBC or 3DES ciphers, SHA-2 MACs.
                foreach (var name in info.KeyExchangeAlgorithms.Keys.Where(k => k.Contains("sha1")).ToList())
                    info.KeyExchangeAlgorithms.Remove(name);
                foreach (var name in info.Encryptions.Keys.Where(k => k.Contains("cbc") || k.Contains("3des")).ToList())
                    info.Encryptions.Remove(name);
                foreach (var name in info.HmacAlgorithms.Keys.Where(k => !k.Contains("sha2")).ToList())
                    info.HmacAlgorithms.Remove(name);
            }
            return info;
        }

        /// <summary>
        /// Host keys go through the same pin check as FTPS certificates, by their SHA-256
        /// fingerprint string, with no system verdict.
        /// </summary>
        private void OnHostKey(object sender, HostKeyEventArgs e) => e.CanTrust = Trust(e.FingerPrintSHA256, null);

        /// <summary>
        /// Checks a certificate or host key by Security.CertificateValidation. systemTrusted is null
        /// for SSH host keys, which no system store vouches for.
        /// </summary>
        private bool Trust(string fingerprint, bool? systemTrusted)
        {
            // Pins are keyed by host and port, so the same host on two ports keeps two pins.
            var key = $"{_profile.Host}:{_profile.Port}";
            var pinned = _pins.Get(key);
            var mode = SecuritySettings.FromString(_config.Security.CertificateValidation);
            // AcceptAll takes anything. Strict follows the system verdict for certificates, but
            // takes an SSH key only if it equals the stored pin, so an unpinned host key is
            // refused. Any other mode accepts an unknown server or one matching its pin, and
            // refuses a changed fingerprint.
            var trusted = mode switch
            {
                CertValidationMode.AcceptAll => true,
                CertValidationMode.Strict => systemTrusted ?? pinned == fingerprint,
                _ => pinned == null || pinned == fingerprint,
            };
            // Only TrustOnFirstUse mode records a pin, and only while none is stored.
            if (trusted && pinned == null && mode == CertValidationMode.TrustOnFirstUse)
            {
                _pins.Set(key, fingerprint);
                Log(LogType.Info, $"Pinned {key}: {fingerprint}");
            }
            if (!trusted)
                Log(LogType.Error, pinned != null && pinned != fingerprint
                    ? $"The certificate or host key of {key} changed ({fingerprint}, pinned {pinned}); refused"
                    : $"The certificate or host key of {key} is not trusted; refused");
            // Written on every check, so the flag reflects the latest certificate or key examined.
            _trustRefused = !trusted;
            return trusted;
        }

        /// <summary>FluentFTP prefixes "Command:", "Response:", "Status:", and "&gt;" for its own calls.</summary>
        private void OnFtpLog(FtpTraceLevel level, string message)
        {
            var text = message.Trim();
            // Lines tagged Command: or Response: keep those types whatever the level. Other lines
            // follow the trace level, and Info lines starting with '>' drop to Debug.
            var type = text.StartsWith("Command:") ? LogType.Command
                : text.StartsWith("Response:") ? LogType.Response
                : level switch
                {
                    FtpTraceLevel.Error => LogType.Error,
                    FtpTraceLevel.Warn => LogType.Warning,
                    FtpTraceLevel.Info when !text.StartsWith('>') => LogType.Info,
                    _ => LogType.Debug,
                };
            // One leading tag and the spaces after it are stripped, e.g. "Response: 230 Logged in"
            // becomes "230 Logged in".
            Log(type, Regex.Replace(text, @"^(>|Command:|Response:|Status:)\s*", string.Empty));
        }

        private void Log(LogType type, string message) => _log(new LogEntry { Type = type, Message = message });

        public async Task DisconnectAsync()
        {
            // The FTP Disconnect can fail on a dead connection; that error is ignored so Dispose
            // still runs and the field is cleared.
            if (_ftp != null)
            {
                try { await _ftp.Disconnect(); } catch { }
                _ftp.Dispose();
                _ftp = null;
            }
            if (_sftp != null)
            {
                // SSH.NET's Dispose also closes the session, so no separate Disconnect is awaited.
                _sftp.Dispose();
                _sftp = null;
            }
        }

        /// <summary>
        /// Allows "await using", as TransferQueue does for each worker and segment client.
        /// </summary>
        public ValueTask DisposeAsync() => new(DisconnectAsync());

        public async Task<List<FtpItem>> ListAsync(string path, CancellationToken ct = default)
        {
            var items = new List<FtpItem>();
            // Both branches fill FtpItem the same way, so callers cannot tell which protocol
            // listed the folder.
            if (_sftp != null)
            {
                Log(LogType.Command, $"LIST {path}");
                await foreach (var f in _sftp.ListDirectoryAsync(path, ct))
                {
                    // SFTP listings include the folder itself and its parent; dropping them keeps
                    // recursive walks such as IndexRemoteAsync from looping.
                    if (f.Name == "." || f.Name == "..") continue;
                    // PermissionsOf reads the nine flags in owner, group, others order, e.g. a
                    // folder with owner rwx and group and others r-x gives "drwxr-xr-x".
                    items.Add(new FtpItem { Name = f.Name, FullPath = f.FullName, IsDirectory = f.IsDirectory, Size = f.Length, Modified = f.LastWriteTime, Permissions = PermissionsOf(f.IsDirectory,
                        f.OwnerCanRead, f.OwnerCanWrite, f.OwnerCanExecute, f.GroupCanRead, f.GroupCanWrite, f.GroupCanExecute, f.OthersCanRead, f.OthersCanWrite, f.OthersCanExecute) });
                }
            }
            else
            {
                // LIST rather than MLSD: MLSD leaves out the Unix permissions unless asked for them.
                foreach (var f in await _ftp.GetListing(path, FtpListOption.ForceList, ct))
                {
                    // FluentFTP leaves Modified at DateTime.MinValue when the listing had no date,
                    // and that becomes null. Permissions are the server's raw text, or empty when
                    // there is none.
                    items.Add(new FtpItem
                    {
                        Name = f.Name,
                        FullPath = f.FullName,
                        IsDirectory = f.Type == FtpObjectType.Directory,
                        Size = f.Size,
                        Modified = f.Modified == DateTime.MinValue ? null : f.Modified,
                        Permissions = f.RawPermissions ?? string.Empty,
                    });
                }
            }
            // true sorts before false under OrderByDescending, so folders come first; names then
            // compare ordinally ignoring case, e.g. "a.txt" before "B.txt".
            return items.OrderByDescending(i => i.IsDirectory).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>"drwxr-xr-x" from the nine owner, group and others read/write/execute bits.</summary>
        private static string PermissionsOf(bool isDirectory, params bool[] bits) =>
            (isDirectory ? "d" : "-") + string.Concat(bits.Select((on, i) => on ? "rwx"[i % 3] : '-'));

        public async Task CreateFolderAsync(string path)
        {
            if (_sftp != null)
            {
                Log(LogType.Command, $"MKDIR {path}");
                await _sftp.CreateDirectoryAsync(path);
            }
            else
            {
                await _ftp.CreateDirectory(path);
            }
        }

        public async Task RenameAsync(string from, string to)
        {
            if (_sftp != null)
            {
                Log(LogType.Command, $"RENAME {from} {to}");
                await _sftp.RenameFileAsync(from, to, CancellationToken.None);
            }
            else
            {
                await _ftp.Rename(from, to);
            }
        }

        /// <summary>mode is written as its octal digits, e.g. 755.</summary>
        public async Task ChmodAsync(string path, int mode)
        {
            if (_sftp != null)
            {
                Log(LogType.Command, $"CHMOD {mode} {path}");
                // ChangePermissions is synchronous in SSH.NET, so it runs on the thread pool. The
                // same digit number, e.g. 755, goes to both protocols.
                await Task.Run(() => _sftp.ChangePermissions(path, (short)mode));
            }
            else
            {
                await _ftp.Chmod(path, mode);
            }
        }

        /// <summary>
        /// SFTP sets the owner by numeric user id; FTP asks with SITE CHOWN, which many servers
        /// refuse. False when the server refused.
        /// </summary>
        public async Task<bool> ChownAsync(string path, string owner)
        {
            if (_sftp != null)
            {
                Log(LogType.Command, $"CHOWN {owner} {path}");
                // The owner is changed by reading the attributes, replacing UserId and writing
                // them back; owner must parse as an integer, or int.Parse throws before anything
                // is sent.
                var attributes = await _sftp.GetAttributesAsync(path, CancellationToken.None);
                attributes.UserId = int.Parse(owner);
                await Task.Run(() => _sftp.SetAttributes(path, attributes));
                return true;
            }
            // SITE commands are server extensions, so a refusal comes back as false rather than an
            // exception.
            var reply = await _ftp.Execute($"SITE CHOWN {owner} {path}");
            if (!reply.Success)
                Log(LogType.Warning, $"The server refused to change the owner: {reply.Code} {reply.Message}");
            return reply.Success;
        }

        public async Task DeleteAsync(string path, bool isDirectory)
        {
            // FTP hands a file or a whole folder to FluentFTP in one call.
            if (_sftp == null)
            {
                if (isDirectory) await _ftp.DeleteDirectory(path);
                else await _ftp.DeleteFile(path);
                return;
            }
            if (isDirectory)
            {
                // SFTP removes a folder only after its contents: each entry is deleted depth-first
                // through this method, then the emptied folder itself.
                foreach (var item in await ListAsync(path))
                    await DeleteAsync(item.FullPath, item.IsDirectory);
            }
            Log(LogType.Command, $"DELETE {path}");
            if (isDirectory) await _sftp.DeleteDirectoryAsync(path);
            else await _sftp.DeleteFileAsync(path, CancellationToken.None);
        }

        /// <summary>FTP sends the command as typed; SFTP runs it as a shell command over the same SSH login.</summary>
        public async Task<string> ExecuteAsync(string command, CancellationToken ct = default)
        {
            if (_sftp == null)
            {
                var reply = await _ftp.Execute(command, ct);
                // Code and message are joined, and Trim drops the space when either is empty.
                return $"{reply.Code} {reply.Message}".Trim();
            }
            Log(LogType.Command, command);
            // Opens a separate SSH session per command, with the same credentials, algorithm
            // limits and host key check as the SFTP login, and closes it when the method returns.
            using var ssh = new SshClient(CreateSshInfo());
            ssh.HostKeyReceived += OnHostKey;
            await ssh.ConnectAsync(ct);
            using var cmd = ssh.CreateCommand(command);
            await cmd.ExecuteAsync(ct);
            // Standard output comes first, then standard error.
            var result = (cmd.Result + cmd.Error).TrimEnd();
            Log(LogType.Response, result);
            return result;
        }

        public async Task UploadFileAsync(string localPath, string remotePath, IProgress<long> progress, CancellationToken ct)
        {
            if (_sftp != null)
            {
                Log(LogType.Command, $"PUT {remotePath}");
                // SFTP copies the whole stream, with count set to long.MaxValue; FileMode.Create
                // replaces any existing remote file.
                await using var source = File.OpenRead(localPath);
                await using var target = await _sftp.OpenAsync(remotePath, FileMode.Create, FileAccess.Write, ct);
                await CopyAsync(source, target, long.MaxValue, progress, ct);
                return;
            }
            // Overwrite replaces the remote file, true lets FluentFTP create missing remote
            // folders, and no checksum check follows.
            var status = await _ftp.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, true, FtpVerify.None, new ActionProgress<FtpProgress>(p => progress?.Report(p.TransferredBytes)), ct);
            // Failed becomes an IOException so the transfer queue can retry the job or mark it
            // failed; other statuses return normally.
            if (status == FtpStatus.Failed)
                throw new IOException($"Upload of {remotePath} failed.");
        }

        public async Task DownloadFileAsync(string remotePath, string localPath, IProgress<long> progress, CancellationToken ct)
        {
            if (_sftp != null)
            {
                Log(LogType.Command, $"GET {remotePath}");
                await using var source = await _sftp.OpenAsync(remotePath, FileMode.Open, FileAccess.Read, ct);
                await using var target = File.Create(localPath);
                await CopyAsync(source, target, long.MaxValue, progress, ct);
                return;
            }
            var status = await _ftp.DownloadFile(localPath, remotePath, FtpLocalExists.Overwrite, FtpVerify.None, new ActionProgress<FtpProgress>(p => progress?.Report(p.TransferredBytes)), ct);
            // As with uploads, a Failed status is raised as an IOException.
            if (status == FtpStatus.Failed)
                throw new IOException($"Download of {remotePath} failed.");
        }

        /// <summary>
        /// Writes count bytes of the local file from offset into the remote file at the same offset.
        /// SFTP writes anywhere in a file; FTP servers refuse a restart point past the end of a file,
        /// so segments need SFTP. truncate empties the remote file first.
        /// </summary>
        public async Task WriteAtAsync(string localPath, string remotePath, long offset, long count, bool truncate, IProgress<long> progress, CancellationToken ct)
        {
            Log(LogType.Command, $"PUT {remotePath} at {offset} ({count} bytes)");
            await using var source = File.OpenRead(localPath);
            source.Seek(offset, SeekOrigin.Begin);
            // truncate picks Create, which empties the file; otherwise OpenOrCreate keeps the
            // bytes other segments wrote. Both streams sit at offset, so the part lands where it
            // lies locally.
            await using var target = await _sftp.OpenAsync(remotePath, truncate ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write, ct);
            target.Seek(offset, SeekOrigin.Begin);
            await CopyAsync(source, target, count, progress, ct);
        }

        private static async Task CopyAsync(Stream source, Stream target, long count, IProgress<long> progress, CancellationToken ct)
        {
            // Reads at most 81920 bytes at a time: with count 100000, the first read asks for
            // 81920 and the second for the 18080 left.
            var buffer = new byte[81920];
            long copied = 0;
            int read;
            // Stops at count bytes or at the end of the source, whichever comes first, so a
            // shorter source ends early without error.
            while (copied < count && (read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, count - copied)), ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                copied += read;
                // Reports the running total for this call, not the size of each chunk.
                progress?.Report(copied);
            }
        }

        /// <summary>
        /// Joins with exactly one slash: ("/pub/", "a") and ("/pub", "a") both give "/pub/a", and
        /// ("/", "a") gives "/a".
        /// </summary>
        public static string Combine(string directory, string name) => directory.TrimEnd('/') + "/" + name;

        public static string ParentOf(string path)
        {
            var trimmed = path.TrimEnd('/');
            var slash = trimmed.LastIndexOf('/');
            // Trailing slashes are ignored: "/pub/a/" gives "/pub", while "/a", "a" and "/" all
            // give "/".
            return slash <= 0 ? "/" : trimmed.Substring(0, slash);
        }
    }
}
