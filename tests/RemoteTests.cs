/*
 * Integration tests for RemoteClient, TransferQueue and SyncService against the real FTP, FTPS and
 * SFTP servers that ServerFixture starts once for the "servers" collection. Each test takes a
 * fresh remote folder from the fixture, so tests never see each other's files. Clients are built
 * from the fixture's profiles and its shared PinStore, and every log entry is collected into _log
 * for assertions about commands, responses, retries and errors. TransferQueue receives a factory
 * that builds a new client on each call. Tests that touch pins clear the shared store, because
 * every client in the collection reads the same store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DradaNo.Models;
using DradaNo.Services;
using Xunit;

namespace DradaNo.Tests
{
    [Collection("servers")]
    public class RemoteTests
    {
        private readonly ServerFixture _servers;
        /// <summary>
        /// Per test, since xUnit constructs the class for each test. Each callback locks the list
        /// before adding, because queue transfers can run in parallel; Parallelism is set to 1 only
        /// in the cancel test.
        /// </summary>
        private readonly List<LogEntry> _log = new();

        public RemoteTests(ServerFixture servers) => _servers = servers;

        /// <summary>
        /// When no config is given, a default AppConfig is used.
        /// </summary>
        private RemoteClient Client(FtpProfile profile, AppConfig config = null) =>
            new(profile, config ?? new AppConfig(), _servers.Pins, entry => { lock (_log) _log.Add(entry); });

        private TransferQueue Queue(FtpProtocol protocol, AppConfig config) =>
            new(() => Client(_servers.Profile(protocol), config), config, entry => { lock (_log) _log.Add(entry); });

        /// <summary>
        /// Each call makes its own temp subfolder, so every file can be named data.bin without
        /// clashing. The random contents make byte comparisons catch misplaced or truncated data.
        /// </summary>
        private static string LocalFile(long size)
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory("dradano-local").FullName, "data.bin");
            var bytes = new byte[size];
            Random.Shared.NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// FTP and explicit FTPS answer NOOP with a 200 reply. The SFTP row runs a shell command
        /// and expects its output to start with hello.
        /// </summary>
        [Theory]
        [InlineData(FtpProtocol.Ftp, "NOOP", "200")]
        [InlineData(FtpProtocol.FtpsExplicit, "NOOP", "200")]
        [InlineData(FtpProtocol.Sftp, "echo hello", "hello")]
        public async Task Connects_lists_and_sends_a_raw_command(FtpProtocol protocol, string command, string reply)
        {
            var folder = _servers.NewRemoteFolder(protocol);
            await using var client = Client(_servers.Profile(protocol));
            await client.ConnectAsync();
            await client.UploadFileAsync(LocalFile(1234), folder + "/a.txt", null, default);

            var item = Assert.Single(await client.ListAsync(folder));
            // The tuple checks name, full path, size 1234 and the file flag in one assertion.
            Assert.Equal(("a.txt", folder + "/a.txt", 1234L, false), (item.Name, item.FullPath, item.Size, item.IsDirectory));
            Assert.NotNull(item.Modified);
            Assert.StartsWith(reply, await client.ExecuteAsync(command));
            Assert.Contains(_log, e => e.Type == LogType.Command);
            Assert.Contains(_log, e => e.Type == LogType.Response);
        }

        [Fact]
        public async Task Logs_in_over_SFTP_with_a_key_file_and_its_passphrase()
        {
            var profile = _servers.Profile(FtpProtocol.Sftp);
            // The password is blanked so login has to go through the key file, unlocked with the
            // passphrase the fixture gave ssh-keygen.
            profile.Password = string.Empty;
            profile.SshKeyFilePath = _servers.KeyPath;
            profile.SshKeyPassphrase = _servers.KeyPassphrase;
            await using var client = Client(profile);
            await client.ConnectAsync();
            Assert.True(client.IsConnected);
        }

        [Theory]
        [InlineData(FtpProtocol.Ftp)]
        [InlineData(FtpProtocol.Sftp)]
        public async Task A_wrong_password_is_refused_without_further_attempts(FtpProtocol protocol)
        {
            var profile = _servers.Profile(protocol);
            profile.Password = "wrong";
            await using var client = Client(profile);
            await Assert.ThrowsAnyAsync<Exception>(() => client.ConnectAsync());
            Assert.False(client.IsConnected);
            // ConnectAsync must throw, and no log line may mention a second attempt, so a refused
            // login is not retried. The FTP server's auth_failed_timeout of 0.1 keeps the refusal
            // quick.
            Assert.DoesNotContain(_log, e => e.Message.Contains("attempt 2"));
        }

        [Theory]
        [InlineData(FtpProtocol.Ftp)]
        [InlineData(FtpProtocol.Sftp)]
        public async Task Makes_renames_chmods_chowns_and_deletes_folders_with_contents(FtpProtocol protocol)
        {
            var folder = _servers.NewRemoteFolder(protocol);
            await using var client = Client(_servers.Profile(protocol));
            await client.ConnectAsync();
            await client.CreateFolderAsync(folder + "/made");
            await client.CreateFolderAsync(folder + "/made/inner");
            await client.UploadFileAsync(LocalFile(10), folder + "/made/inner/f.bin", null, default);

            await client.RenameAsync(folder + "/made", folder + "/renamed");
            // The decimal number 700 must read back as drwx------, so ChmodAsync is expected to
            // treat its digits as an octal mode.
            await client.ChmodAsync(folder + "/renamed", 700);
            var renamed = Assert.Single(await client.ListAsync(folder));
            Assert.Equal(("renamed", true), (renamed.Name, renamed.IsDirectory));
            Assert.Equal("drwx------", renamed.Permissions);

            // SFTP sets the owner (here to the user it already is); pyftpdlib refuses SITE CHOWN.
            var uid = TestHome.Run("/usr/bin/id", "-u", ServerFixture.SshUser).Trim();
            // ChownAsync reports whether the change was made: the test expects true for SFTP and
            // false for FTP. The numeric uid comes from id -u.
            Assert.Equal(protocol == FtpProtocol.Sftp, await client.ChownAsync(folder + "/renamed", uid));

            // The recursive delete must remove the inner folder and its file too, leaving the test
            // folder empty.
            await client.DeleteAsync(folder + "/renamed", true);
            Assert.Empty(await client.ListAsync(folder));
        }

        [Theory]
        [InlineData(FtpProtocol.Ftp)]
        [InlineData(FtpProtocol.Sftp)]
        public async Task Upload_then_download_through_the_queue_gives_equal_bytes(FtpProtocol protocol)
        {
            var folder = _servers.NewRemoteFolder(protocol);
            var local = LocalFile(300_000);
            var back = local + ".back";
            var queue = Queue(protocol, new AppConfig());
            TransferProgressInfo last = null;
            // Keeps only the latest progress event. After the download it must report 100.0 and
            // all 300,000 bytes.
            queue.ProgressChanged += p => last = p;

            var up = new TransferJob { Direction = TransferDirection.Upload, LocalPath = local, RemotePath = folder + "/data.bin", Size = 300_000 };
            var down = new TransferJob { Direction = TransferDirection.Download, LocalPath = back, RemotePath = folder + "/data.bin", Size = 300_000 };
            await queue.RunAsync(new[] { up });
            await queue.RunAsync(new[] { down });

            Assert.Equal((JobState.Completed, JobState.Completed), (up.State, down.State));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));
            Assert.Equal((100.0, 300_000L), (last.Progress, last.TransferredBytes));
            // "2 completed" counts both RunAsync calls, so the queue's tally carries across runs.
            Assert.Equal("2 completed", queue.Summary);
        }

        [Fact]
        public async Task A_file_over_the_threshold_goes_up_in_parts_and_ends_whole()
        {
            var folder = _servers.NewRemoteFolder(FtpProtocol.Sftp);
            var config = new AppConfig();
            // A 1 MB threshold with 3 segments. The large file is 3 MiB plus 17 bytes (3,145,745),
            // so it goes up in 3 unequal parts and must still reassemble byte for byte. The
            // 1000-byte file stays under the threshold and logs no "Uploading" line.
            config.Transfer.SegmentThresholdMb = 1;
            config.Transfer.SegmentCount = 3;
            var large = LocalFile(3 * 1024 * 1024 + 17);
            var small = LocalFile(1000);
            var queue = Queue(FtpProtocol.Sftp, config);
            var jobs = new[]
            {
                new TransferJob { Direction = TransferDirection.Upload, LocalPath = large, RemotePath = folder + "/large.bin", Size = new FileInfo(large).Length },
                new TransferJob { Direction = TransferDirection.Upload, LocalPath = small, RemotePath = folder + "/small.bin", Size = 1000 },
            };
            await queue.RunAsync(jobs);

            Assert.All(jobs, j => Assert.Equal(JobState.Completed, j.State));
            // Reads the uploads straight from the server's disk under SshHome, bypassing the
            // client. This works because NewRemoteFolder returns SshHome/name for SFTP.
            Assert.Equal(File.ReadAllBytes(large), File.ReadAllBytes(Path.Combine(_servers.SshHome, Path.GetFileName(folder), "large.bin")));
            Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(Path.Combine(_servers.SshHome, Path.GetFileName(folder), "small.bin")));
            Assert.Contains(_log, e => e.Message == $"Uploading {folder}/large.bin as 3 parts");
            Assert.DoesNotContain(_log, e => e.Message.StartsWith($"Uploading {folder}/small.bin"));
        }

        [Theory]
        [InlineData(FtpProtocol.Ftp)]
        [InlineData(FtpProtocol.Sftp)]
        public async Task Sync_up_then_sync_down_mirrors_the_tree(FtpProtocol protocol)
        {
            var folder = _servers.NewRemoteFolder(protocol);
            var source = Directory.CreateTempSubdirectory("dradano-sync").FullName;
            Directory.CreateDirectory(Path.Combine(source, "sub", "deeper"));
            Directory.CreateDirectory(Path.Combine(source, "empty"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "bravo");
            File.WriteAllText(Path.Combine(source, "sub", "deeper", "c.txt"), "charlie");
            var queue = Queue(protocol, new AppConfig());
            await using var client = Client(_servers.Profile(protocol));
            await client.ConnectAsync();

            // Planning again straight after the upload must yield nothing. After a.txt is
            // rewritten with longer text (5 characters becomes 13), the plan holds only that file.
            await queue.RunAsync(await SyncService.PlanUploadAsync(client, source, folder, true));
            Assert.Empty(await SyncService.PlanUploadAsync(client, source, folder, true));
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha, longer");
            var changed = await SyncService.PlanUploadAsync(client, source, folder, true);
            Assert.Equal(folder + "/a.txt", Assert.Single(changed).RemotePath);
            await queue.RunAsync(changed);

            var target = Directory.CreateTempSubdirectory("dradano-sync").FullName;
            await queue.RunAsync(await SyncService.PlanDownloadAsync(client, folder, target, true));
            // Both trees are indexed the same way, and Dirs and Files are sorted before comparing,
            // so listing order does not matter.
            var expected = SyncService.IndexLocal(source);
            var actual = SyncService.IndexLocal(target);
            Assert.Equal(expected.Dirs.OrderBy(d => d), actual.Dirs.OrderBy(d => d));
            Assert.Equal(expected.Files.OrderBy(f => f.Key), actual.Files.OrderBy(f => f.Key));
            Assert.Equal("alpha, longer", File.ReadAllText(Path.Combine(target, "a.txt")));
        }

        [Fact]
        public async Task Cancel_leaves_the_jobs_cancelled()
        {
            var folder = _servers.NewRemoteFolder(FtpProtocol.Ftp);
            var local = LocalFile(1024 * 1024);
            var queue = Queue(FtpProtocol.Ftp, new AppConfig());
            // Four 1 MiB uploads run one at a time. CancelAll is called before the run task is
            // awaited, and every job must still end Cancelled.
            queue.Parallelism = 1;
            var jobs = Enumerable.Range(0, 4).Select(i => new TransferJob { Direction = TransferDirection.Upload, LocalPath = local, RemotePath = $"{folder}/{i}.bin", Size = 1024 * 1024 }).ToList();

            var run = queue.RunAsync(jobs);
            queue.CancelAll();
            await run;
            Assert.All(jobs, j => Assert.Equal(JobState.Cancelled, j.State));
        }

        [Theory]
        [InlineData(FtpProtocol.FtpsExplicit)]
        [InlineData(FtpProtocol.Sftp)]
        public async Task Trust_on_first_use_pins_then_refuses_a_changed_key(FtpProtocol protocol)
        {
            var profile = _servers.Profile(protocol);
            // Pins are keyed by host and port. The first connect on an empty store pins the
            // server's key. Overwriting that pin with "changed" makes the next connect throw and
            // log an error.
            var key = $"127.0.0.1:{profile.Port}";
            _servers.Pins.Clear();
            await using (var first = Client(profile))
                await first.ConnectAsync();
            Assert.NotNull(_servers.Pins.Get(key));

            _servers.Pins.Set(key, "changed");
            await using var second = Client(profile);
            await Assert.ThrowsAnyAsync<Exception>(() => second.ConnectAsync());
            Assert.Contains(_log, e => e.Type == LogType.Error && e.Message.Contains("changed"));
            _servers.Pins.Clear();
        }

        [Fact]
        public async Task Strict_refuses_what_the_system_does_not_trust_and_accept_all_takes_it()
        {
            _servers.Pins.Clear();
            var config = new AppConfig();
            // The fixture's self-signed certificate is not trusted by the system, so strict mode
            // must refuse it, with no retry. With accept-all, the SFTP connect succeeds and
            // records no pin for the SFTP port.
            config.Security.CertificateValidation = "strict";
            await using (var strict = Client(_servers.Profile(FtpProtocol.FtpsExplicit), config))
                await Assert.ThrowsAnyAsync<Exception>(() => strict.ConnectAsync());
            Assert.DoesNotContain(_log, e => e.Message.Contains("attempt 2"));

            config.Security.CertificateValidation = "accept-all";
            await using var accepting = Client(_servers.Profile(FtpProtocol.Sftp), config);
            await accepting.ConnectAsync();
            Assert.Null(_servers.Pins.Get($"127.0.0.1:{_servers.SftpPort}"));
        }
    }
}
