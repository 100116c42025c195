using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DradaNo.Models;

namespace DradaNo.Services
{
    /// <summary>
    /// Single-source app updates driven by a JSON manifest.
    ///
    /// GitHub (or any host) is only the *dumb* artifact store — you publish the update once and every
    /// shipped client learns about it. Serve <c>DradaNo-Setup.exe</c> and its <c>.sha256</c> sidecar as
    /// GitHub Release assets, then keep one static <c>update.json</c> pointing at the latest:
    ///
    ///   https://github.com/&lt;owner&gt;/&lt;repo&gt;/releases/latest/download/update.json
    ///
    /// Because every client reads that single file, republishing it ships the update everywhere.
    /// No web page, server runtime or DNS work is involved.
    /// </summary>
    public sealed class UpdateService
    {
        // Short timeout; for the installer download it bounds only the wait for response headers.
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

        public static string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        public static string UpdateCacheDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradaNo", "updates");

        /// <summary>
        /// Fetches the manifest. Returns the manifest when it offers a version newer than the running
        /// build, or null when the app is already current.
        /// </summary>
        public async Task<UpdateManifest> CheckAsync(string manifestUrl, CancellationToken ct = default)
        {
            var uri = RequireHttpUrl(manifestUrl, "update manifest");

            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // Asks intermediate caches not to serve a stale manifest.
            request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");

            using var response = await Http.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();

            // The manifest is a few hundred bytes; refuse anything implausible before parsing so a
            // hostile or misconfigured host cannot push a huge payload at the deserializer.
            var raw = await response.Content.ReadAsStringAsync(ct);
            // The body is already fully buffered here. The limit counts UTF-16 characters, not
            // bytes.
            if (raw.Length > 64 * 1024)
                throw new InvalidOperationException("Update manifest is implausibly large (>64 KB).");

            var manifest = JsonSerializer.Deserialize(raw, AppJsonContext.Default.UpdateManifest)
                          ?? throw new InvalidOperationException("Update manifest is empty.");

            // "v1.2.3" parses as 1.2.3. A blank version becomes "0", which Version.TryParse
            // rejects because it needs at least two parts, so this throws.
            if (!Version.TryParse(Normalize(manifest.Version), out var latest) ||
                !Version.TryParse(Normalize(CurrentVersion), out var current))
            {
                throw new InvalidOperationException($"Update manifest has an invalid version: '{manifest.Version}'.");
            }

            // An equal version returns null. Missing parts compare lower, so a manifest "1.2" is
            // older than a running "1.2.0".
            return latest > current ? manifest : null;
        }

        /// <summary>
        /// Streams the installer into the local cache, hashes it, and only promotes it to its final
        /// name once the SHA-256 matches the manifest. On any failure — network or checksum — the
        /// partial/bad file is deleted, so nothing ever executes an unverified payload.
        /// </summary>
        public async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<long> progress = null,
            CancellationToken ct = default)
        {
            var uri = RequireHttpUrl(manifest.Url, "installer URL");

            Directory.CreateDirectory(UpdateCacheDir);
            // One cache file per version. Downloading the same version again replaces it.
            var file = Path.Combine(UpdateCacheDir, $"DradaNo-Setup-{Sanitize(manifest.Version)}.exe");
            var tmp = file + ".tmp";

            try
            {
                using (var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    // ContentLength is absent for chunked replies. The completeness check below is
                    // then skipped.
                    var total = response.Content.Headers.ContentLength;

                    await using var source = await response.Content.ReadAsStreamAsync(ct);
                    await using var target = File.Create(tmp);
                    var buffer = new byte[81920];
                    long copied = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), ct);
                        copied += read;
                        progress?.Report(copied);
                    }

                    if (total.HasValue && copied != total.Value)
                        throw new IOException($"Download incomplete ({copied} of {total.Value} bytes).");
                }

                // The response block has closed the temp file, so it can be reopened for hashing
                // and then moved.
                var actual = await Sha256HexAsync(tmp, ct);
                // ToHexString gives uppercase hex, and the comparison ignores case. Lowercasing
                // only affects the error message. A null Sha256 throws here, and the finally still
                // removes the temp file.
                var expected = manifest.Sha256.Trim().ToLowerInvariant();
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(tmp);
                    throw new InvalidDataException(
                        $"SHA-256 mismatch — expected {expected}, got {actual}. The download was discarded.");
                }

                // The final name only ever appears after the hash matched.
                File.Move(tmp, file, overwrite: true);
                return file;
            }
            finally
            {
                // Covers network errors, a short read, cancellation and a bad hash. After a
                // successful Move the temp file is already gone.
                if (File.Exists(tmp))
                {
                    try { File.Delete(tmp); } catch { /* best effort */ }
                }
            }
        }

        /// <summary>
        /// Launches the verified installer elevated. The caller should exit the app afterwards so the
        /// installer can replace the running binary.
        /// </summary>
        public static void StartInstaller(string setupPath)
        {
            try
            {
                // Verb "runas" only takes effect with UseShellExecute set to true.
                Process.Start(new ProcessStartInfo
                {
                    FileName = setupPath,
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /UPDATE=1",
                    UseShellExecute = true,
                    Verb = "runas" // per-machine install → elevation is required
                });
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // ERROR_CANCELLED: the user declined the UAC prompt. Surface a clean, typed cancellation
                // so the UI can differentiate "user declined" from a real launch failure.
                throw new OperationCanceledException("Installation cancelled at the User Account Control prompt.");
            }
        }

        // ------------------------------------------------------------------ helpers

        private static Uri RequireHttpUrl(string url, string what)
        {
            if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri))
                throw new InvalidOperationException($"The {what} URL is missing or not a valid absolute URL.");

            var isHttps = uri.Scheme == Uri.UriSchemeHttps;
            var isLoopback = uri.Scheme == Uri.UriSchemeHttp && (uri.IsLoopback || uri.Host == "localhost");
            if (!isHttps && !isLoopback)
                throw new InvalidOperationException($"The {what} URL must use HTTPS ({uri.Host} did not).");

            return uri;
        }

        private static async Task<string> Sha256HexAsync(string path, CancellationToken ct)
        {
            await using var stream = File.OpenRead(path);
            using var sha = SHA256.Create();
            var hash = await sha.ComputeHashAsync(stream, ct);
            // Uppercase hex, 64 characters for SHA-256.
            return Convert.ToHexString(hash);
        }

        private static string Normalize(string version) =>
            string.IsNullOrWhiteSpace(version) ? "0" : version.Trim().TrimStart('v', 'V');

        /// <summary>
        /// Makes the manifest version safe as a file name, e.g. "1.2/3" becomes "1.2_3".
        /// </summary>
        private static string Sanitize(string value)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                value = value.Replace(c, '_');
            return value;
        }
    }
}
