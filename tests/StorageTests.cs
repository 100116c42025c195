/*
 * Tests for the storage and update services, which write under the redirected HOME. Config and
 * server profiles must round-trip through their JSON files and survive corrupt files. The local
 * listing must order its entries, and the update service must check a manifest and verify
 * downloads. A small HttpListener server, Served, gives the update tests fixed replies by path on
 * a free loopback port, so no outside network is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DradaNo.Models;
using DradaNo.Services;
using Xunit;

namespace DradaNo.Tests
{
    public class StorageTests
    {
        [Fact]
        public async Task Config_saved_then_loaded_is_the_same_and_a_corrupt_file_gives_defaults()
        {
            var service = new ConfigService();
            var config = new AppConfig();
            config.Transfer.SegmentCount = 6;
            config.Security.CertificateValidation = "strict";
            config.Logging.Level = "warn";
            config.Update.ManifestUrl = "https://example.invalid/update.json";
            await service.SaveAsync(config);

            var loaded = await service.LoadAsync();
            Assert.Equal((6, "strict", "warn", "https://example.invalid/update.json"),
                (loaded.Transfer.SegmentCount, loaded.Security.CertificateValidation, loaded.Logging.Level, loaded.Update.ManifestUrl));

            // After the file is made invalid JSON, LoadAsync returns defaults instead of throwing.
            // This is checked through SegmentCount, which the test had set to 6.
            File.WriteAllText(service.ConfigPath, "{ not json");
            Assert.Equal(new AppConfig().Transfer.SegmentCount, (await service.LoadAsync()).Transfer.SegmentCount);
        }

        [Fact]
        public async Task Profiles_saved_then_loaded_keep_their_fields()
        {
            var storage = new ProfileStorageService();
            var profile = new FtpProfile { Name = "box", Host = "h", Port = 2222, Username = "u", Password = "p", Protocol = FtpProtocol.Sftp, RemotePath = "/srv", SshKeyFilePath = "/k", SshKeyPassphrase = "pp" };
            await storage.SaveProfilesAsync(new List<FtpProfile> { profile });

            var loaded = Assert.Single(await storage.LoadProfilesAsync());
            Assert.Equal((profile.Id, "box", "h", 2222, "u", "p", FtpProtocol.Sftp, "/srv", "/k", "pp"),
                (loaded.Id, loaded.Name, loaded.Host, loaded.Port, loaded.Username, loaded.Password, loaded.Protocol, loaded.RemotePath, loaded.SshKeyFilePath, loaded.SshKeyPassphrase));

            // An unreadable file gives no servers, but the next save must not destroy it.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradaNo", "profiles.json");
            // The corrupt file is the saved JSON plus a trailing brace. Loading it gives an empty
            // list, and the following save must first copy the unreadable file to
            // profiles.json.bak.
            var saved = File.ReadAllText(path);
            File.WriteAllText(path, saved + "{");
            Assert.Empty(await storage.LoadProfilesAsync());
            await storage.SaveProfilesAsync(new List<FtpProfile>());
            Assert.Equal(saved + "{", File.ReadAllText(path + ".bak"));
        }

        [Fact]
        public void Local_listing_puts_the_parent_then_folders_then_files()
        {
            var root = Directory.CreateTempSubdirectory("dradano-list").FullName;
            File.WriteAllText(Path.Combine(root, "a.txt"), "abc");
            Directory.CreateDirectory(Path.Combine(root, "z-folder"));

            var items = LocalFileService.List(root);
            // z-folder comes before a.txt despite the alphabet, because folders follow the parent
            // entry and precede files. Size 3 is the length of "abc".
            Assert.Equal(new[] { "..", "z-folder", "a.txt" }, items.Select(i => i.Name));
            Assert.True(items[0].IsParentDirectory);
            Assert.Equal((3L, false), (items[2].Size, items[2].IsDirectory));
        }

        /// <summary>Serves fixed bodies by path on 127.0.0.1 until disposed.</summary>
        private sealed class Served : IDisposable
        {
            private readonly HttpListener _listener = new();
            public string Url { get; }

            /// <summary>
            /// A background loop handles one request at a time and replies 404 for unknown paths.
            /// Dispose closes the listener, which ends IsListening.
            /// </summary>
            public Served(Dictionary<string, byte[]> bodies)
            {
                Url = $"http://127.0.0.1:{TestHome.FreePort()}/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                _ = Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        var context = await _listener.GetContextAsync();
                        // A request for "/newer.json" looks up the key "newer.json".
                        var body = bodies.GetValueOrDefault(context.Request.Url!.AbsolutePath.TrimStart('/'));
                        context.Response.StatusCode = body == null ? 404 : 200;
                        if (body != null) await context.Response.OutputStream.WriteAsync(body);
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
        }

        private static byte[] Manifest(string version, string url, string sha256) =>
            Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"url\":\"{url}\",\"sha256\":\"{sha256}\"}}");

        [Fact]
        public async Task Update_check_offers_only_a_newer_version_and_refuses_a_bad_one()
        {
            using var served = new Served(new Dictionary<string, byte[]>
            {
                ["newer.json"] = Manifest("v1.2.0", "https://example.invalid/setup.exe", "00"),
                ["same.json"] = Manifest(UpdateService.CurrentVersion, "https://example.invalid/setup.exe", "00"),
                ["bad.json"] = Manifest("one point two", "https://example.invalid/setup.exe", "00"),
            });
            var updates = new UpdateService();

            // A "v"-prefixed newer version is offered with its URL. The current version yields
            // null, and an unparseable version throws InvalidOperationException.
            var offered = await updates.CheckAsync(served.Url + "newer.json");
            Assert.Equal(("v1.2.0", "https://example.invalid/setup.exe"), (offered.Version, offered.Url));
            Assert.Null(await updates.CheckAsync(served.Url + "same.json"));
            // The settings window reads the same file with the reflection serializer.
            Assert.Equal("v1.2.0", System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(Manifest("v1.2.0", "u", "s")).Version);
            await Assert.ThrowsAsync<InvalidOperationException>(() => updates.CheckAsync(served.Url + "bad.json"));
        }

        [Fact]
        public async Task An_update_download_is_kept_only_when_its_SHA256_matches()
        {
            var installer = Encoding.UTF8.GetBytes("installer bytes");
            using var served = new Served(new Dictionary<string, byte[]> { ["setup.exe"] = installer });
            var updates = new UpdateService();
            // The expected digest is the lowercase hex SHA-256 of the served bytes. DownloadAsync
            // returns the path of the kept file.
            var sha = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant();

            var file = await updates.DownloadAsync(new UpdateManifest { Version = "2.0.0", Url = served.Url + "setup.exe", Sha256 = sha });
            Assert.Equal(installer, File.ReadAllBytes(file));

            var bad = new UpdateManifest { Version = "2.0.1", Url = served.Url + "setup.exe", Sha256 = new string('0', 64) };
            // A non-matching digest throws InvalidDataException. The glob then expects no file for
            // 2.0.1 to remain in UpdateCacheDir, which assumes cached names carry the version.
            await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(bad));
            Assert.Empty(Directory.GetFiles(UpdateService.UpdateCacheDir, "*2.0.1*"));
        }
    }
}
