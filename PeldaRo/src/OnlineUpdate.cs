/*
 * Checks an update feed for a newer Windows package, downloads that package into a caller-supplied
 * directory and verifies it. FeedUri chooses the feed address. Fetch reads a small JSON feed and
 * checks its version, size, SHA-256 and relative path. It then either reuses a package already at
 * the destination or streams a new one into a uniquely named temporary file, hashing as it writes.
 * Only a file that passes every check is moved over the destination name. Hash and Hex produce
 * lowercase hex digests so they compare directly with the feed's normalized hash.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace PeldaRo {
    internal static class OnlineUpdate {
        internal const long MaxPackage = 200L * 1024 * 1024;
        internal sealed class Feed {
            public string version { get; set; }
            public long size { get; set; }
            public string sha256 { get; set; }
            public string path { get; set; }
        }
        /// <summary>
        /// The client-wide timeout is infinite so a large download is never cut off by a total
        /// limit; Fetch bounds the feed request to 10 seconds and each package read to 30 seconds
        /// of inactivity through linked tokens.
        /// </summary>
        private static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        // The private update service is the normal source and must be HTTPS. Local QA may opt in
        // to a loopback feed through an environment variable.
        internal static Uri FeedUri(string apiBase) {
            // The override is used only when it parses as an absolute loopback URI; otherwise the
            // normal HTTPS rule below applies.
            string qa = Environment.GetEnvironmentVariable("WALLPIP_QA_UPDATE_FEED");
            Uri explicitFeed;
            if (!string.IsNullOrEmpty(qa) && Uri.TryCreate(qa, UriKind.Absolute, out explicitFeed) &&
                explicitFeed.IsLoopback)
                return explicitFeed;
            Uri api;
            // Null means no usable feed; callers must handle it. Standard Uri resolution appends
            // to a base ending in "/" but replaces its last segment otherwise.
            if (string.IsNullOrEmpty(apiBase) || !Uri.TryCreate(apiBase, UriKind.Absolute, out api) ||
                api.Scheme != Uri.UriSchemeHttps) return null;
            return new Uri(api, "public/releases/windows");
        }

        /// <summary>
        /// Returns null on a 404 feed or when the feed is not newer, and returns the version once
        /// the package sits at root. Bad feeds or packages throw InvalidDataException; other HTTP
        /// failures throw from EnsureSuccessStatusCode; cancellation or timeouts throw
        /// OperationCanceledException.
        /// </summary>
        internal static async Task<Version> Fetch(
            Uri feed, Version installed, string root, Action<int> progress, CancellationToken stop) {
            Feed item;
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(stop)) {
                // Because the response is read fully before returning, these 10 seconds cover the
                // body as well as the headers.
                linked.CancelAfter(TimeSpan.FromSeconds(10));
                using (var response = await http.GetAsync(feed, HttpCompletionOption.ResponseContentRead,
                    linked.Token)) {
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
                response.EnsureSuccessStatusCode();
                string text = await response.Content.ReadAsStringAsync();
                // The cap applies after reading the body and limits what is handed to the
                // deserializer.
                if (text.Length > 4096) throw new InvalidDataException("Update feed too large");
                var serializer = new JavaScriptSerializer();
                item = serializer.Deserialize<Feed>(text);
                }
            }
            Version version;
            if (item == null || !Version.TryParse(item.version, out version) || version.Build < 0 ||
                version.Revision >= 0) throw new InvalidDataException("Update feed version");
            // An equal version is not an update.
            if (version <= installed) return null;
            if (item.size <= 0 || item.size > MaxPackage || item.sha256 == null ||
                item.sha256.Length != 64 || !item.sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("Update feed package");
            // The path must be relative, with no parent segments, backslashes, scheme or leading
            // slash.
            if (string.IsNullOrEmpty(item.path) || item.path.Contains("..") ||
                item.path.Contains("\\") || item.path.Contains("://") || item.path.StartsWith("/"))
                throw new InvalidDataException("Update feed path");
            Uri package = new Uri(feed, item.path);
            // Even after the text checks, the resolved URI must keep the feed's scheme, host and
            // port.
            if (package.Scheme != feed.Scheme || package.Host != feed.Host || package.Port != feed.Port)
                throw new InvalidDataException("Update package host");
            string destination = Path.Combine(root, "Wallpip-Windows-x64.zip");
            if (File.Exists(destination)) {
                FileInfo existing = new FileInfo(destination);
                // An existing package is reused only when its length, hash and embedded version
                // all match, which skips the download.
                if (existing.Length == item.size && Hash(destination) == item.sha256.ToLowerInvariant() &&
                    LocalUpdate.Validate(destination) == version) return version;
            }
            // A random name in the same directory keeps the final Replace or Move inside one
            // directory, and CreateNew fails instead of overwriting.
            string temporary = Path.Combine(root, ".wallpip-download-" +
                Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using (var packageResponse = await http.GetAsync(package, HttpCompletionOption.ResponseHeadersRead,
                    stop)) {
                packageResponse.EnsureSuccessStatusCode();
                // Content-Length is optional; when it is absent, the read loop enforces the size.
                if (packageResponse.Content.Headers.ContentLength.HasValue &&
                    packageResponse.Content.Headers.ContentLength.Value != item.size)
                    throw new InvalidDataException("Update package size");
                using (var source = await packageResponse.Content.ReadAsStreamAsync())
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None))
                using (var digest = System.Security.Cryptography.SHA256.Create()) {
                    byte[] buffer = new byte[128 * 1024];
                    long total = 0;
                    int last = -1;
                    using (var activity = CancellationTokenSource.CreateLinkedTokenSource(stop)) {
                    while (true) {
                        // The timer is restarted before every read, so 30 seconds limits one
                        // stalled read, not the whole download.
                        activity.CancelAfter(TimeSpan.FromSeconds(30));
                        int count = await source.ReadAsync(buffer, 0, buffer.Length, activity.Token);
                        if (count == 0) break;
                        total += count;
                        // Reading stops as soon as more bytes arrive than announced, so the file
                        // never grows past item.size.
                        if (total > item.size) throw new InvalidDataException("Update package size");
                        digest.TransformBlock(buffer, 0, count, null, 0);
                        await output.WriteAsync(buffer, 0, count, stop);
                        // For example, size 1,000,000 and total 131,072 give 13. The callback
                        // fires only when the whole percent changes.
                        int percent = (int)(total * 100 / item.size);
                        if (percent != last) {
                            last = percent;
                            if (progress != null) progress(percent);
                        }
                    }
                    }
                    digest.TransformFinalBlock(buffer, 0, 0);
                    if (total != item.size || Hex(digest.Hash) != item.sha256.ToLowerInvariant())
                        throw new InvalidDataException("Update package hash");
                }
                }
                // The embedded version is checked only after size and hash succeed.
                if (LocalUpdate.Validate(temporary) != version)
                    throw new InvalidDataException("Update package version");
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
                return version;
            } finally {
                // After success the temporary file has already been moved away. After failure it
                // is removed here, and delete errors are swallowed so they do not replace the
                // original exception.
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        private static string Hash(string path) { using (var stream = File.OpenRead(path))
            using (var hash = System.Security.Cryptography.SHA256.Create())
                return Hex(hash.ComputeHash(stream)); }
        /// <summary>
        /// BitConverter yields "AB-CD-…"; dashes are stripped and letters lowercased to match the
        /// feed hash after ToLowerInvariant.
        /// </summary>
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes)
            .Replace("-", "").ToLowerInvariant(); }
    }
}
