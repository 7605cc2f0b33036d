/*
 * Resolves a wallpaper scene for each monitor and applies it through the Windows desktop-wallpaper
 * COM interface. Wallpapers.ApplyToDisplays walks the displays and picks a scene for each one. It
 * then asks WallpaperDelivery.Prepare for an image path sized to that display. Prepare reads the
 * signed-in account's parsed catalog (WallpaperManifest), ranks variants with
 * WallpaperEntry.Ranked, downloads and hash-checks the object, and caches the catalog under DPAPI.
 * Without a network it falls back to that cached catalog and to objects already on disk.
 * Per-display choices and the set of known monitors carry state between runs, and the first
 * recoverable failure is rethrown only after that state is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;
using System.Net;

namespace PeldaRo
{
internal sealed class WallpaperEntry
{
    public string id { get; set; }
    public string fitColor { get; set; }
    public Dictionary<string, WallpaperProfile> profiles { get; set; }
    public WallpaperVariant[] variants { get; set; }
    /// <summary>
    /// Picks a profile key from the monitor's width/height ratio. For example, 5120x1440 gives 3.56
    /// and "32:9", 3440x1440 gives 2.39 and "21:9", and 1080x1920 gives 0.56 and "9:16". A 16:9
    /// monitor (1.78) gets no key, so no profile applies.
    /// </summary>
    private WallpaperProfile RequiredProfile(int w, int h)
    {
        double aspect = w / (double)h;
        string family = aspect >= 3 ? "32:9" : (aspect >= 2.15 ? "21:9" : (aspect < 1 ? "9:16" : null));
        WallpaperProfile profile;
        return family != null && profiles != null && profiles.TryGetValue(family, out profile) ? profile : null;
    }
    /// <summary>
    /// Returns true when the scene's profile for this monitor demands "fit", or when the variant's
    /// FitsSafe check fails for this size. Ranked calls it to choose which Coverage measure to
    /// compare.
    /// </summary>
    internal bool UseFit(WallpaperVariant v, int w, int h)
    {
        WallpaperProfile profile = RequiredProfile(w, h);
        return (profile != null && profile.mode == "fit") || !v.FitsSafe(w, h);
    }
    /// <summary>
    /// Orders variants best-first, and Prepare takes the first or walks them in order. With a
    /// profile, only variants of the profile's aspect are kept; Parse guarantees at least one
    /// exists, so the online First call has something to return. Ties fall through five keys in
    /// turn: fit eligibility, coverage capped at 1 so every fully covering variant ties, closeness
    /// of shape, smaller byte size, and finally hash order, which makes the choice deterministic.
    /// </summary>
    internal IEnumerable<WallpaperVariant> Ranked(int w, int h)
    {
        WallpaperProfile rule = RequiredProfile(w, h);
        // The shape key is the absolute log of the variant-to-monitor ratio, rounded to two
        // places. A 3840x2160 variant on a 2560x1440 monitor scores 0, while on 3440x1440 it
        // scores about 0.30.
        return (rule == null ? Enumerable.AsEnumerable(variants) : Enumerable.Where(variants, delegate(WallpaperVariant v) { return v.aspect == rule.aspect; }))
            .OrderByDescending(delegate(WallpaperVariant v) { return (rule != null && rule.mode == "fit") || v.FitsSafe(w, h); })
            .ThenByDescending(delegate(WallpaperVariant v) { return Math.Min(1, v.Coverage(w, h, UseFit(v, w, h))); })
            .ThenBy(delegate(WallpaperVariant v) { return Math.Round(Math.Abs(Math.Log((double)v.width * h / ((double)v.height * w))), 2); })
            .ThenBy(delegate(WallpaperVariant v) { return v.bytes; })
            .ThenBy(delegate(WallpaperVariant v) { return v.sha256; }, StringComparer.Ordinal);
    }
}

internal sealed class WallpaperManifest
{
    public int schemaVersion { get; set; }
    public string version { get; set; }
    public WallpaperEntry[] scenes { get; set; }
    /// <summary>
    /// Accepts only an array of exactly count values that all lie in 0..1 inclusive. A null array
    /// fails.
    /// </summary>
    private static bool Unit(double[] values, int count)
    {
        return values != null && values.Length == count && Enumerable.All(values, delegate(double v) { return v >= 0 && v <= 1; });
    }
    /// <summary>
    /// Turns raw catalog bytes into a manifest and rejects anything out of bounds with
    /// InvalidDataException. Both the online catalog and the cached copies pass through it, so
    /// Ranked and Prepare can rely on these rules.
    /// </summary>
    internal static WallpaperManifest Parse(byte[] raw)
    {
        // The same 1 MiB cap applies to the byte count here and to the serializer's MaxJsonLength
        // below.
        if (raw == null || raw.Length == 0 || raw.Length > 1048576)
            throw new InvalidDataException("Invalid wallpaper catalog length.");
        var serializer = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 16 };
        // The strict UTF-8 decoder throws on malformed bytes instead of substituting characters. A
        // leading byte-order mark is stripped before deserializing.
        WallpaperManifest manifest = serializer.Deserialize<WallpaperManifest>(new UTF8Encoding(false, true).GetString(raw).TrimStart('\uFEFF'));
        if (manifest == null || manifest.schemaVersion != 1 || String.IsNullOrWhiteSpace(manifest.version) ||
            manifest.version.Length > 128 || manifest.scenes == null || manifest.scenes.Length == 0 || manifest.scenes.Length > 64)
            throw new InvalidDataException("Invalid wallpaper catalog.");
        // Uses ordinal comparison, so scene ids that differ only in letter case count as distinct,
        // while exact duplicates are rejected.
        var scenes = new HashSet<string>(StringComparer.Ordinal);
        foreach (WallpaperEntry scene in manifest.scenes)
        {
            if (scene == null || String.IsNullOrEmpty(scene.id) || !scenes.Add(scene.id) || scene.variants == null || scene.variants.Length == 0 || scene.variants.Length > 128)
                throw new InvalidDataException("Invalid wallpaper scene.");
            if (scene.fitColor != null && !Regex.IsMatch(scene.fitColor, "\\A#[0-9a-fA-F]{6}\\z"))
                throw new InvalidDataException("Invalid wallpaper composition color.");
            // Every profile must name a mode of "fit" or "cover" and an aspect that at least one
            // variant carries. This keeps the filtered list in Ranked non-empty.
            if (scene.profiles != null && (scene.profiles.Count > 16 || Enumerable.Any(scene.profiles.Values, delegate(WallpaperProfile p) {
                    return p == null || (p.mode != "fit" && p.mode != "cover") ||
                        !Enumerable.Any(scene.variants, delegate(WallpaperVariant v) { return v != null && v.aspect == p.aspect; });
                })))
                throw new InvalidDataException("Invalid wallpaper composition profile.");
            foreach (WallpaperVariant v in scene.variants)
            {
                // Each variant needs a lowercase SHA-256 hex hash, a size between 1 byte and 256
                // MiB, and a two-value focus and four-value safe box in 0..1. The safe box's first
                // value must be below its third and its second below its fourth.
                if (v == null || !WallpaperDelivery.IsHash(v.sha256) || v.bytes < 1 || v.bytes > 268435456 ||
                    !AdaptiveWallpaper.SafeSize(v.width, v.height) || !Unit(v.focus, 2) || !Unit(v.safe, 4) ||
                    v.safe[0] >= v.safe[2] || v.safe[1] >= v.safe[3] || String.IsNullOrEmpty(v.aspect))
                    throw new InvalidDataException("Invalid wallpaper variant.");
            }
        }
        return manifest;
    }
}

/// <summary>
/// Fetches catalogs and image objects for one authorized account. The constructor loads the online
/// catalog once, and Prepare then serves any number of displays from it or from the DPAPI-protected
/// local cache.
/// </summary>
internal sealed class WallpaperDelivery
{
    /// <summary>
    /// Used only when the constructor gets no explicit access object. If it is null or returns
    /// null, construction throws UnauthorizedAccessException.
    /// </summary>
    internal static Func<WallpaperAccess> Authorize;
    private readonly WallpaperAccess access;
    /// <summary>
    /// Content-addressed image store shared by all accounts, with files named by their SHA-256.
    /// </summary>
    private readonly string objects;
    /// <summary>
    /// Per-account directory of encrypted catalog copies, named by a hash of the account text.
    /// </summary>
    private readonly string catalogDirectory;
    /// <summary>
    /// Null when the service gave no catalog or the request failed transiently; Prepare then goes
    /// straight to the cache.
    /// </summary>
    private readonly WallpaperManifest online;
    /// <summary>
    /// Kept verbatim so that Remember caches exactly the bytes that were validated.
    /// </summary>
    private readonly byte[] manifestBytes;
    /// <summary>
    /// Redirects, cookies and automatic decompression are turned off. The byte counts and
    /// Content-Range checks in Download therefore apply to the raw response body.
    /// </summary>
    private static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.None });

    internal WallpaperDelivery(string dir, WallpaperAccess given = null)
    {
        access = given ?? (Authorize == null ? null : Authorize());
        if (access == null)
            throw new UnauthorizedAccessException("Sign in to select a wallpaper.");
        access.Check();
        string right = Path.Combine(dir, "cloud-v1");
        objects = Path.Combine(right, "objects");
        catalogDirectory = Path.Combine(right, "catalogs", HashText(access.Account));
        Directory.CreateDirectory(objects);
        Directory.CreateDirectory(catalogDirectory);
        // A transient failure leaves manifestBytes null and the instance runs offline. Any other
        // failure, including a catalog that Parse rejects, aborts construction.
        if (access.Manifest != null)
        {
            try { manifestBytes = access.Manifest(); }
            catch (Exception ex) { if (!Transient(ex)) throw; }
            if (manifestBytes != null)
                online = WallpaperManifest.Parse(manifestBytes);
            access.Check();
        }
    }
    internal void Check() { access.Check(); }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the form HashFile produces. Uppercase hashes
    /// are rejected.
    /// </summary>
    internal static bool IsHash(string value)
    {
        return value != null && value.Length == 64 && Enumerable.All(value, delegate(char c) { return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'); });
    }
    /// <summary>
    /// Returns a lowercase hex SHA-256 of the UTF-8 text. For account names this gives a
    /// fixed-length name that is safe to use as a file name.
    /// </summary>
    internal static string HashText(string value)
    {
        using (SHA256 hash = SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
    }
    internal static string HashFile(string file)
    {
        using (FileStream stream = File.OpenRead(file))
        using (SHA256 hash = SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Checks the length first, so a file of the wrong size is rejected without hashing.
    /// </summary>
    private static bool Verified(string file, WallpaperVariant v)
    {
        FileInfo info = new FileInfo(file);
        return info.Exists && info.Length == v.bytes && HashFile(file) == v.sha256;
    }
    /// <summary>
    /// Classifies failures worth retrying or covering with the cache. Prepare and the constructor
    /// rethrow anything else.
    /// </summary>
    private static bool Transient(Exception ex)
    {
        // An HttpRequestException without an inner cause counts as transient. Otherwise the
        // innermost cause decides.
        if (ex is HttpRequestException)
            return ex.InnerException == null || Transient(ex.InnerException);
        if (ex is WebException)
        {
            WebException web = (WebException)ex;
            HttpWebResponse response = web.Response as HttpWebResponse;
            if (response == null)
                return web.Status != WebExceptionStatus.TrustFailure && web.Status != WebExceptionStatus.SecureChannelFailure;
            int status = (int)response.StatusCode;
            return status == 408 || status == 429 || status >= 500;
        }
        // EndOfStreamException from an interrupted download is an IOException and so counts as
        // transient. UnauthorizedAccessException does not.
        return (ex is IOException && !(ex is InvalidDataException)) || ex is TimeoutException || ex is OperationCanceledException;
    }
    /// <summary>
    /// Replaces the target when one exists and otherwise moves the temp file into place, so readers
    /// see either the old file or the new one.
    /// </summary>
    private static void Publish(string temp, string path)
    {
        if (File.Exists(path))
            File.Replace(temp, path, null);
        else
            File.Move(temp, path);
    }
    /// <summary>
    /// The random suffix keeps concurrent writers from sharing a temp file. The finally block
    /// removes the temp file if publishing failed.
    /// </summary>
    internal static void WriteAtomic(string path, byte[] bytes)
    {
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            Publish(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Binds each protected catalog to the account and scene, so a file copied to another account's
    /// or scene's name does not unprotect.
    /// </summary>
    private byte[] Entropy(string scene)
    {
        return Encoding.UTF8.GetBytes("Wallpip wallpaper v1|" + access.Account + "|" + scene);
    }
    /// <summary>
    /// A zero width gives the size-independent name. Remember and Prepare try the size-specific
    /// file first.
    /// </summary>
    private string CatalogPath(string scene, int w, int h)
    {
        string name = w > 0 ? scene + "-" + w + "x" + h : scene;
        return Path.Combine(catalogDirectory, name + ".bin");
    }
    /// <summary>
    /// Writes the validated catalog to both the size-specific and the generic cache file. A file
    /// that already decrypts to identical bytes is skipped. A file that fails to decrypt is
    /// overwritten.
    /// </summary>
    private void Remember(string scene, int w, int h)
    {
        access.Check();
        byte[] entropy = Entropy(scene);
        byte[] protectedBytes = null;
        foreach (string path in new string[] { CatalogPath(scene, w, h), CatalogPath(scene, 0, 0) })
        {
            if (File.Exists(path))
            {
                try
                {
                    if (ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser).SequenceEqual(manifestBytes))
                        continue;
                }
                catch (CryptographicException) { }
            }
            // Protection runs at most once, and only when some file needs writing.
            if (protectedBytes == null)
                protectedBytes = ProtectedData.Protect(manifestBytes, entropy, DataProtectionScope.CurrentUser);
            WriteAtomic(path, protectedBytes);
        }
    }
    /// <summary>
    /// Returns a prepared image path for one scene and monitor size. The online path is tried
    /// first, and transient failures fall through to the cache. Non-transient failures, such as an
    /// authorization refusal or a checksum mismatch, propagate.
    /// </summary>
    internal string Prepare(string dir, string scene, int w, int h)
    {
        if (Array.IndexOf(Wallpapers.Ids, scene) < 0 || !AdaptiveWallpaper.SafeSize(w, h))
            throw new ArgumentException("Unknown wallpaper or invalid monitor size.");
        access.Check();
        Exception failure = null;
        if (online != null)
        {
            WallpaperEntry entry = Enumerable.FirstOrDefault(online.scenes, delegate(WallpaperEntry item) { return item.id == scene; });
            if (entry == null)
                throw new InvalidDataException("Wallpaper unavailable in this catalog.");
            // Parse guarantees the scene has variants, and any profile filter keeps at least one,
            // so First does not run out.
            WallpaperVariant variant = Enumerable.First(entry.Ranked(w, h));
            try
            {
                string source = Fetch(variant);
                string path = AdaptiveWallpaper.Prepare(dir, entry, variant, source, w, h);
                Remember(scene, w, h);
                return path;
            }
            catch (Exception ex)
            {
                // Remember runs only after a successful compose. A failed attempt therefore never
                // replaces the last working cached catalog.
                if (!Transient(ex)) throw;
                failure = ex;
            }
        }
        // Network outages or a recoverable local failure may keep
        // using exactly the validated catalog that this account last cached.
        access.Check();
        // Each cached catalog is parsed again. The first ranked variant whose object is already on
        // disk and matches its hash and size wins.
        foreach (string catalog in new string[] { CatalogPath(scene, w, h), CatalogPath(scene, 0, 0) })
        {
            if (!File.Exists(catalog)) continue;
            byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(catalog), Entropy(scene), DataProtectionScope.CurrentUser);
            WallpaperManifest cachedManifest = WallpaperManifest.Parse(raw);
            WallpaperEntry cached = Enumerable.First(cachedManifest.scenes, delegate(WallpaperEntry item) { return item.id == scene; });
            foreach (WallpaperVariant v in cached.Ranked(w, h))
            {
                string path = ObjectPath(v);
                if (Verified(path, v))
                    return AdaptiveWallpaper.Prepare(dir, cached, v, path, w, h);
            }
        }
        // The transient online error, if any, is kept as the inner exception.
        throw new IOException("This wallpaper needs an online download.", failure);
    }
    private string ObjectPath(WallpaperVariant v)
    {
        return Path.Combine(objects, v.sha256 + ".jpg");
    }
    /// <summary>
    /// Returns the verified object path, downloading or resuming into a ".part" file when needed.
    /// The part file is published under the final name only after a full hash check.
    /// </summary>
    private string Fetch(WallpaperVariant variant)
    {
        string target = ObjectPath(variant);
        if (Verified(target, variant))
            return target;
        access.Check();
        if (access.ObjectRequest == null)
            throw new IOException("Wallpaper download unavailable.");
        // The exclusive lock file serializes downloads of the same object across threads and
        // processes. The check inside repeats because another holder may have finished the file
        // meanwhile.
        using (new FileStream(target + ".lock", FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
        {
            if (Verified(target, variant))
                return target;
            string part = target + ".part";
            // A leftover part file sets the resume offset. For example, 3,000,000 bytes already
            // present for a 5,000,000-byte object resumes at 3,000,000.
            long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A part file at full size may already be complete. Anything larger, or a full-size
            // file that fails the hash, is discarded and the download restarts from zero.
            if (offset >= variant.bytes)
            {
                if (offset == variant.bytes && Verified(part, variant))
                {
                    access.Check();
                    Publish(part, target);
                    return target;
                }
                File.Delete(part);
                offset = 0;
            }
            Download(variant, part, offset);
            if (!Verified(part, variant))
            {
                File.Delete(part);
                // A corrupt resumed file gets one fresh full download. A corrupt full download is
                // not retried.
                if (offset > 0) Download(variant, part, 0);
                if (!Verified(part, variant))
                {
                    if (File.Exists(part)) File.Delete(part);
                    throw new InvalidDataException("Wallpaper checksum mismatch.");
                }
            }
            access.Check();
            Publish(part, target);
            return target;
        }
    }
    /// <summary>
    /// Streams the object into part starting at offset. Any HTTP, range or size mismatch throws,
    /// which leaves a partial file for Fetch to judge.
    /// </summary>
    private void Download(WallpaperVariant v, string part, long offset)
    {
        access.Check();
        using (HttpRequestMessage request = access.ObjectRequest(v.sha256))
        {
            Uri url = request == null ? null : request.RequestUri;
            // The request must be an absolute GET over HTTPS, or over HTTP to a loopback host,
            // with no user info in the URL.
            if (url == null || !url.IsAbsoluteUri || request.Method != HttpMethod.Get ||
                ((url.Scheme != Uri.UriSchemeHttps && (!url.IsLoopback || url.Scheme != Uri.UriSchemeHttp)) || url.UserInfo.Length != 0))
                throw new InvalidDataException("Invalid wallpaper download address.");
            if (offset > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);
            // The four-minute deadline covers headers and body. Disposing the input stream on
            // cancellation unblocks a Read that would otherwise hang.
            using (CancellationTokenSource deadline = new CancellationTokenSource(TimeSpan.FromMinutes(4)))
            using (HttpResponseMessage response = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).GetAwaiter().GetResult())
            {
                int status = (int)response.StatusCode;
                // A 416 on a resumed request restarts the whole object from byte zero through a
                // recursive call with offset 0.
                if (offset > 0 && status == 416)
                {
                    response.Dispose();
                    Download(v, part, 0);
                    return;
                }
                // Refusals are reported through Denied before throwing, which Install maps to
                // Unauthorized or Expired.
                if (status == 401 || status == 403 || status == 409)
                {
                    if (access.Denied != null) access.Denied(status);
                    throw new UnauthorizedAccessException("Wallpaper access denied.");
                }
                if (status == 408 || status == 429 || status >= 500)
                    throw new IOException("Wallpaper service temporarily unavailable.");
                // A partial response must cover exactly offset through the last byte of an object
                // of the catalog's size. For example, resuming 3,000,000 of 5,000,000 requires the
                // range 3000000-4999999/5000000.
                if (status == 206)
                {
                    ContentRangeHeaderValue range = response.Content.Headers.ContentRange;
                    if (range == null || range.Unit != "bytes" || range.From != offset || range.To != v.bytes - 1 || range.Length != v.bytes)
                        throw new InvalidDataException("Invalid wallpaper byte range.");
                }
                else if (status == 200)
                {
                    // A 200 means the server sent the whole object, so the file is truncated by
                    // FileMode.Create and written from the start.
                    offset = 0;
                }
                else
                {
                    throw new InvalidDataException("Unexpected wallpaper response.");
                }
                // A Content-Length header, when present, must match the bytes still expected.
                Nullable<long> length = response.Content.Headers.ContentLength;
                if (length != null && length.Value != v.bytes - offset)
                    throw new InvalidDataException("Unexpected wallpaper size.");
                using (FileStream output = new FileStream(part, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None))
                using (Stream input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (CancellationTokenRegistration cancelRead = deadline.Token.Register(input.Dispose))
                {
                    byte[] buffer = new byte[65536];
                    long total = offset;
                    int lastPercent = -1;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += read;
                        // Stops as soon as the body exceeds the catalog size, before the extra
                        // bytes are written.
                        if (total > v.bytes) throw new InvalidDataException("Wallpaper exceeds manifest size.");
                        output.Write(buffer, 0, read);
                        // Progress is reported only when the whole percent changes. For example,
                        // 1,310,720 of 5,000,000 bytes reports 26.
                        int percent = (int)(total * 100L / v.bytes);
                        if (access.DownloadProgress != null && percent != lastPercent)
                        {
                            lastPercent = percent;
                            access.DownloadProgress(percent);
                        }
                    }
                    // A short body throws EndOfStreamException, which Transient treats as
                    // retryable, and the part file stays for a later resume.
                    if (total != v.bytes) throw new EndOfStreamException("Wallpaper download interrupted.");
                }
            }
        }
    }
}

/// <summary>
/// Per-display wallpaper selection and application, with choices persisted as JSON in the given
/// directory.
/// </summary>
internal static class Wallpapers
{
    private const string All = "*";
    /// <summary>
    /// Returns the two older ids followed by the six Collection ids.
    /// </summary>
    private static string[] LegacyAndCollection()
    {
        var result = new List<string> { "lake", "aurora" };
        result.AddRange(Collection);
        return result.ToArray();
    }
    /// <summary>
    /// Creates the shell COM object for the given CLSID. Callers release it with
    /// FinalReleaseComObject when done.
    /// </summary>
    internal static IDesktopWallpaper Open()
    {
        Type type = Type.GetTypeFromCLSID(new Guid("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD"), true);
        return (IDesktopWallpaper)Activator.CreateInstance(type);
    }
    internal static readonly string[] Collection = { "ukraine_a", "iceland_f", "usa_a", "europe_k", "japan_b", "alps_c" };
    /// <summary>
    /// Static fields initialize in text order, so Collection must stay declared above Ids.
    /// Otherwise AddRange would receive null.
    /// </summary>
    internal static readonly string[] Ids = LegacyAndCollection();

    /// <summary>
    /// Finds which scene a current wallpaper path belongs to. The file must sit directly in dir and
    /// be named "id.bmp" or start with "id-v", and the first matching id in Ids is returned.
    /// </summary>
    private static string Owned(string path, string dir)
    {
        if (String.IsNullOrEmpty(path) || !String.Equals(Path.GetDirectoryName(path), dir, StringComparison.OrdinalIgnoreCase)) return null;
        string name = Path.GetFileName(path);
        foreach (string id in Ids)
            if (name.Equals(id + ".bmp", StringComparison.OrdinalIgnoreCase) || name.StartsWith(id + "-v", StringComparison.OrdinalIgnoreCase))
                return id;
        return null;
    }

    /// <summary>
    /// Missing or malformed JSON yields an empty map. Keys are compared case-insensitively, like
    /// device paths.
    /// </summary>
    private static Dictionary<string, WallpaperChoice> LoadChoices(string dir)
    {
        string path = Path.Combine(dir, "wallpaper-displays.json");
        if (File.Exists(path))
        {
            try
            {
                var serializer = new JavaScriptSerializer();
                Dictionary<string, WallpaperChoice> values = serializer.Deserialize<Dictionary<string, WallpaperChoice>>(File.ReadAllText(path));
                if (values != null)
                    return new Dictionary<string, WallpaperChoice>(values, StringComparer.OrdinalIgnoreCase);
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }
        return new Dictionary<string, WallpaperChoice>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same temp-then-replace pattern as WriteAtomic, so a crash leaves either the old
    /// file or the new one.
    /// </summary>
    private static void SaveChoices(string dir, Dictionary<string, WallpaperChoice> choices)
    {
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "wallpaper-displays.json");
        string temp = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            var serializer = new JavaScriptSerializer();
            File.WriteAllText(temp, serializer.Serialize(choices));
            if (File.Exists(path))
                File.Replace(temp, path, null);
            else
                File.Move(temp, path);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Looks up the device's entry and falls back to the "*" global entry. A scene not in Ids
    /// yields an empty choice.
    /// </summary>
    internal static WallpaperChoice Selection(string dir, string device)
    {
        Dictionary<string, WallpaperChoice> choices = LoadChoices(dir);
        WallpaperChoice choice;
        if ((choices.TryGetValue(device ?? "*", out choice) || choices.TryGetValue("*", out choice)) &&
            choice != null && Array.IndexOf(Ids, choice.Scene) >= 0)
            return new WallpaperChoice { Scene = choice.Scene };
        return new WallpaperChoice();
    }

    internal static List<WallpaperDisplay> Displays()
    {
        IDesktopWallpaper api = Open();
        try { return Displays(api); }
        finally { Marshal.FinalReleaseComObject(api); }
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromRect(ref Native.WinRect rect, uint flags);
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint x, out uint y);

    /// <summary>
    /// Converts the monitor's DPI to a multiplier of 96, so 144 DPI gives 1.5. Falls back to 1.0
    /// when the monitor or DPI is unavailable.
    /// </summary>
    private static double ScaleFor(Native.WinRect rect)
    {
        uint x, y;
        IntPtr monitor = MonitorFromRect(ref rect, 0);
        if (monitor == IntPtr.Zero || GetDpiForMonitor(monitor, 0, out x, out y) != 0 || x == 0)
            return 1.0;
        return x / 96.0;
    }

    /// <summary>
    /// Displays with an empty rectangle, or whose rectangle query throws COMException, are left
    /// out.
    /// </summary>
    private static List<WallpaperDisplay> Displays(IDesktopWallpaper api)
    {
        var result = new List<WallpaperDisplay>();
        uint count = api.GetMonitorDevicePathCount();
        for (uint i = 0; i < count; i++)
        {
            string id = api.GetMonitorDevicePathAt(i);
            try
            {
                Native.WinRect rect = api.GetMonitorRECT(id);
                if (rect.R > rect.L && rect.B > rect.T)
                    result.Add(new WallpaperDisplay { Id = id, Width = rect.R - rect.L, Height = rect.B - rect.T, Scale = ScaleFor(rect) });
            }
            catch (COMException) { }
        }
        return result;
    }

    /// <summary>
    /// Applies one scene to all displays, or with a null scene restores each display's stored
    /// choice.
    /// </summary>
    internal static void Apply(string dir, string requested, HashSet<string> known, ref string lastScene)
    {
        Apply(dir, null, requested == null ? null : new WallpaperChoice { Scene = requested }, known, ref lastScene);
    }

    internal static void Apply(string dir, string device, WallpaperChoice choice, HashSet<string> known, ref string lastScene)
    {
        IDesktopWallpaper api = Open();
        try { ApplyToDisplays(api, dir, device, choice, known, ref lastScene); }
        finally { Marshal.FinalReleaseComObject(api); }
    }

    /// <summary>
    /// Puts scene on one display with the given access. An access refusal counts as Expired once
    /// CanUse no longer holds, transient failures as RetryNeeded.
    /// </summary>
    internal static WallpaperOutcome Install(string dir, string scene, WallpaperDisplay display, WallpaperAccess access)
    {
        // Install reports its result as an outcome value and does not throw for the exception
        // types it catches.
        string last = null;
        IDesktopWallpaper api = Open();
        try
        {
            // A fresh empty known set makes the target display count as newly seen, and the
            // targeted path ignores that set anyway because a choice is given.
            ApplyToDisplays(api, dir, display.Id, new WallpaperChoice { Scene = scene }, new HashSet<string>(StringComparer.OrdinalIgnoreCase), ref last, access);
            return WallpaperOutcome.Installed;
        }
        catch (UnauthorizedAccessException) { return access.CanUse() ? WallpaperOutcome.Unauthorized : WallpaperOutcome.Expired; }
        catch (IOException) { return WallpaperOutcome.RetryNeeded; }
        catch (InvalidDataException) { return WallpaperOutcome.Failed; }
        catch (COMException) { return WallpaperOutcome.Failed; }
        finally { Marshal.FinalReleaseComObject(api); }
    }

    /// <summary>
    /// With a choice, applies it to every display or only to device. With a null choice, re-applies
    /// stored choices following the rules inside the loop. Afterwards known holds the monitors seen
    /// in this run.
    /// </summary>
    internal static void ApplyToDisplays(IDesktopWallpaper api, string dir, string device, WallpaperChoice choice,
        HashSet<string> known, ref string lastScene, WallpaperAccess access = null)
    {
        // Copies the choice with its normalized scene, so the caller's object is never stored in
        // choices.
        if (choice != null) choice = new WallpaperChoice { Scene = choice.Normalized().Scene };
        var monitors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, WallpaperChoice> choices = LoadChoices(dir);
        var pathsToSet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var requested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        WallpaperDelivery delivery = null;
        Exception preferred = null;
        bool found = false;
        // Failures for one display are recorded and the loop moves on, so one bad monitor does not
        // block the others.
        foreach (WallpaperDisplay display in Displays(api))
        {
            string id = display.Id;
            monitors.Add(id);
            if (device != null && !String.Equals(device, id, StringComparison.OrdinalIgnoreCase)) continue;
            found = true;
            try
            {
                string previous = api.GetWallpaper(id);
                string owned = Owned(previous, dir);
                WallpaperChoice target = choice;
                if (target == null)
                {
                    choices.TryGetValue(id, out target);
                    // A display showing one of our scenes keeps its stored choice only when it
                    // matches that scene. A known display showing another wallpaper, and every
                    // display on the first run, are left alone; a newly attached one gets the global choice.
                    if (owned != null)
                    {
                        // The scene actually on screen takes precedence over a stale stored
                        // choice.
                        if (target == null || target.Scene != owned) target = new WallpaperChoice { Scene = owned };
                    }
                    else
                    {
                        // An empty known set marks the first run, when non-owned wallpapers are
                        // never replaced.
                        if (known.Contains(id) || known.Count == 0) continue;
                        if (target == null) choices.TryGetValue(All, out target);
                    }
                }
                if (target == null || Array.IndexOf(Ids, target.Scene) < 0) continue;
                // Delivery is created, and access authorized, only when some display actually
                // needs a scene.
                if (delivery == null) delivery = new WallpaperDelivery(dir, access);
                string preparedPath = delivery.Prepare(dir, target.Scene, display.Width, display.Height);
                // A display already showing the prepared file is not set again, but it still
                // counts as requested.
                if (!String.Equals(previous, preparedPath, StringComparison.OrdinalIgnoreCase))
                    pathsToSet[id] = preparedPath;
                requested.Add(id);
            }
            catch (Exception ex)
            {
                // Only IO, data and COM failures are deferred. Anything else, such as an access
                // refusal, aborts the run at once.
                if (!(ex is IOException || ex is InvalidDataException || ex is COMException)) throw;
                if (preferred == null) preferred = ex;
                // A display that was not known before stays unknown after a failure,
                // so it is treated as new on the next run.
                if (!known.Contains(id)) monitors.Remove(id);
            }
        }
        // An explicit choice for a specific device fails when Windows did not list that device.
        if (choice != null && !found)
            throw new InvalidOperationException("Windows не сообщает выбранный экран.");
        if (delivery != null) delivery.Check();
        // When a choice was applied and the desktop reports wallpaper position 5, the position is
        // changed to 4 before any wallpaper is set.
        if (choice != null && requested.Count > 0 && api.GetPosition() == 5)
            api.SetPosition(4);
        // pathsToSet only has entries after delivery was created, so delivery is non-null inside
        // this loop.
        foreach (KeyValuePair<string, string> pair in pathsToSet)
        {
            delivery.Check();
            try { api.SetWallpaper(pair.Key, pair.Value); }
            catch (COMException ex)
            {
                requested.Remove(pair.Key);
                if (!known.Contains(pair.Key)) monitors.Remove(pair.Key);
                if (preferred == null) preferred = ex;
            }
        }
        // Stores the choice for each display that took it. The "*" entry and lastScene change only
        // when all displays were targeted and nothing failed.
        if (choice != null && requested.Count > 0)
        {
            foreach (string id in requested)
                choices[id] = choice;
            if (device == null && preferred == null)
            {
                choices[All] = choice;
                lastScene = choice.Scene;
            }
            SaveChoices(dir, choices);
        }
        // Known is replaced and not merged, so monitors absent from this run are forgotten.
        known.Clear();
        known.UnionWith(monitors);
        // The first deferred failure is rethrown with its original stack, after choices and known
        // monitors were saved.
        if (preferred != null) ExceptionDispatchInfo.Capture(preferred).Throw();
    }
}
}
