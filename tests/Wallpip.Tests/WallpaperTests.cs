/*
 * Tests the cloud wallpaper path: WallpaperManifest parsing and variant ranking for a given
 * display, and WallpaperDelivery downloading, checking, caching and rendering. Server is a
 * loopback HttpListener that handles up to four requests with the supplied handler and records
 * each Range header, or "-" when there is none; Serves answers a "bytes=N-" range with 206 and the
 * rest of the body. Catalog wraps scenes in a schemaVersion 1 manifest, Variant supplies one
 * variant's fields with the focus fixed at the centre, and Access builds a WallpaperAccess whose
 * object requests go to the test server. Photo is a generated 64x36 JPEG, and Sha is its hash
 * computed with WallpaperDelivery's own HashFile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using PeldaRo;
using Xunit;

public class WallpaperTests
{
    sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        internal readonly string Base;
        internal readonly List<string> Ranges = new List<string>();
        internal Server(Action<HttpListenerContext> handle)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Base = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Base);
            listener.Start();
            Task.Run(() =>
            {
                for (int i = 0; i < 4; i++)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch (Exception) { return; }
                    lock (Ranges) Ranges.Add(c.Request.Headers["Range"] ?? "-");
                    handle(c);
                    c.Response.Close();
                }
            });
        }
        public void Dispose() { listener.Close(); }
    }

    static Action<HttpListenerContext> Serves(byte[] body)
    {
        return c =>
        {
            string range = c.Request.Headers["Range"];
            // "bytes=" is six characters long, so "bytes=1234-" gives a starting offset of 1234.
            int from = range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
            if (range != null)
            {
                c.Response.StatusCode = 206;
                c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
            }
            // The body sent is everything from the offset on, for example 1000 - 1234 bytes... no:
            // for a 2000-byte body and offset 1234, 766 bytes with Content-Range "bytes
            // 1234-1999/2000".
            c.Response.ContentLength64 = body.Length - from;
            c.Response.OutputStream.Write(body, from, body.Length - from);
        };
    }

    static readonly byte[] Photo = Jpeg();
    static readonly string Sha = Hash(Photo);

    static byte[] Jpeg()
    {
        using (var image = new Bitmap(64, 36))
        using (var g = Graphics.FromImage(image))
        using (var m = new MemoryStream())
        {
            g.Clear(Color.SteelBlue);
            image.Save(m, ImageFormat.Jpeg);
            return m.ToArray();
        }
    }

    static string Hash(byte[] bytes)
    {
        string file = Path.GetTempFileName();
        // GetTempFileName creates an empty file that is filled and hashed, then deleted in
        // finally.
        try { File.WriteAllBytes(file, bytes); return WallpaperDelivery.HashFile(file); }
        finally { File.Delete(file); }
    }

    static object Variant(string sha, long bytes, int w, int h, string aspect, double[] safe)
    {
        return new { sha256 = sha, bytes, width = w, height = h, aspect, focus = new[] { .5, .5 }, safe };
    }

    static string Catalog(params object[] scenes)
    {
        return new JavaScriptSerializer().Serialize(new { schemaVersion = 1, version = "2025.12", scenes });
    }

    static byte[] LakeCatalog()
    {
        // The one variant carries Photo's real hash and length, so the download passes
        // verification.
        return Encoding.UTF8.GetBytes(Catalog(new { id = "lake", variants = new[] { Variant(Sha, Photo.Length, 64, 36, "16:9", new[] { .2, .2, .8, .8 }) } }));
    }

    static WallpaperAccess Access(string server, Func<byte[]> manifest, string account = "scope-1", List<int> progress = null, List<int> denied = null)
    {
        return new WallpaperAccess
        {
            Account = account,
            CanUse = () => true,
            DownloadProgress = p => { if (progress != null) progress.Add(p); },
            Denied = s => { if (denied != null) denied.Add(s); },
            Manifest = manifest,
            ObjectRequest = hash => new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(server ?? "http://127.0.0.1:9/"), "wallpapers/objects/" + hash))
        };
    }

    static void InDir(Action<string> test)
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wallpip-" + Guid.NewGuid().ToString("N"))).FullName;
        try { test(dir); }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Throwing HttpRequestException stands in for a catalog fetch with no network.
    /// </summary>
    static readonly Func<byte[]> Offline = () => throw new HttpRequestException("offline");

    [Fact]
    public void RankingPicksTheVariantAndModeForEachDisplay()
    {
        string a = new string('a', 64), b = new string('b', 64), c = new string('c', 64), d = new string('d', 64), e = new string('e', 64), f = new string('f', 64);
        WallpaperEntry lake = WallpaperManifest.Parse(Encoding.UTF8.GetBytes(Catalog(new
        {
            id = "lake",
            profiles = new Dictionary<string, object> { { "32:9", new { aspect = "32:9", mode = "fit" } }, { "21:9", new { aspect = "21:9", mode = "cover" } } },
            variants = new[]
            {
                Variant(a, 900, 3840, 2160, "16:9", new[] { .3, .3, .7, .7 }),
                Variant(b, 5000, 7680, 4320, "16:9", new[] { .3, .3, .7, .7 }),
                Variant(c, 300, 1920, 1080, "16:9", new[] { .4, .4, .6, .6 }),
                Variant(d, 900, 5120, 1440, "32:9", new[] { .2, .1, .8, .9 }),
                Variant(e, 900, 3440, 1440, "21:9", new[] { .05, .02, .95, .98 }),
                Variant(f, 900, 1080, 1920, "9:16", new[] { .1, .1, .9, .9 })
            }
        }))).scenes[0];
        // 16:9 has no profile: coverage is capped at 1, so the smaller of two large enough files wins.
        Assert.Equal(new[] { a, b, c }, lake.Ranked(2560, 1440).Take(3).Select(v => v.sha256));
        // Variant a is 16:9 like the 2560x1440 screen, so it is used in cover mode and not fit.
        Assert.False(lake.UseFit(lake.variants[0], 2560, 1440));
        // A variant whose safe area survives cover outranks a sharper one it would crop.
        Assert.Equal(f, lake.Ranked(1080, 1920).First().sha256);
        // Variant c comes second for the portrait screen.
        Assert.Equal(c, lake.Ranked(1080, 1920).ElementAt(1).sha256);
        // Under a profile only its aspect takes part; the fit profile fits even when cover keeps the safe area.
        Assert.Equal(new[] { d }, lake.Ranked(5120, 1440).Select(v => v.sha256));
        // Variant d's safe area survives cover on 5120x1440, yet the 32:9 fit profile still makes
        // it fit.
        Assert.True(lake.variants[3].FitsSafe(5120, 1440));
        Assert.True(lake.UseFit(lake.variants[3], 5120, 1440));
        Assert.Equal(new[] { e }, lake.Ranked(3440, 1440).Select(v => v.sha256));
        // Under the 21:9 cover profile, variant e covers a 3440x1440 screen.
        Assert.False(lake.UseFit(lake.variants[4], 3440, 1440));
        // A cover profile still fits when covering this screen would crop the safe area.
        Assert.True(lake.UseFit(lake.variants[4], 5000, 2000));
        // For the same variant and screen, the flag off gives 1 and the flag on gives 2, so the
        // cap at 1 applies only when the flag is off.
        Assert.Equal(1, lake.variants[3].Coverage(2560, 1440, false));
        Assert.Equal(2, lake.variants[3].Coverage(2560, 1440, true));
    }

    [Fact]
    public void CatalogParseRejectsBrokenEntries()
    {
        // This valid baseline with a fitColor and one cover profile is what each broken copy below
        // starts from.
        string json = Catalog(new
        {
            id = "lake",
            fitColor = "#0a1b2c",
            profiles = new Dictionary<string, object> { { "21:9", new { aspect = "21:9", mode = "cover" } } },
            variants = new[] { Variant(Sha, 1000, 3440, 1440, "21:9", new[] { .25, .25, .75, .75 }) }
        });
        Func<string, byte[]> utf8 = Encoding.UTF8.GetBytes;
        // A leading byte-order mark is accepted.
        Assert.Equal("21:9", WallpaperManifest.Parse(utf8("\uFEFF" + json)).scenes[0].variants[0].aspect);
        // Each copy breaks one thing: schema version 2, an unknown mode, a profile aspect that
        // differs from its key, an upper-case hash, zero bytes, a width of 40000, a safe area
        // whose first value is larger than its third, a focus value of 1.5, a colour not in
        // #rrggbb form, or a second scene with the id "lake".
        foreach (string broken in new[]
        {
            json.Replace("\"schemaVersion\":1", "\"schemaVersion\":2"),
            json.Replace("\"mode\":\"cover\"", "\"mode\":\"stretch\""),
            json.Replace("\"aspect\":\"21:9\",\"mode\"", "\"aspect\":\"16:10\",\"mode\""),
            json.Replace(Sha, Sha.ToUpperInvariant()),
            json.Replace("\"bytes\":1000", "\"bytes\":0"),
            json.Replace("\"width\":3440", "\"width\":40000"),
            json.Replace("[0.25,0.25,0.75,0.75]", "[0.75,0.25,0.25,0.75]"),
            json.Replace("[0.5,0.5]", "[0.5,1.5]"),
            json.Replace("#0a1b2c", "red"),
            json.Replace("\"scenes\":[{", "\"scenes\":[{\"id\":\"lake\",\"variants\":" + new JavaScriptSerializer().Serialize(new[] { Variant(Sha, 1000, 3440, 1440, "21:9", new[] { .25, .25, .75, .75 }) }) + "},{")
        })
        {
            // string.Replace quietly returns the same text when it finds nothing to replace, so
            // this check makes sure each copy really differs from the baseline.
            Assert.NotEqual(json, broken);
            Assert.Throws<InvalidDataException>(() => WallpaperManifest.Parse(utf8(broken)));
        }
        byte[] latin = Encoding.GetEncoding("ISO-8859-1").GetBytes(json.Replace("2025.12", "hiver é"));
        // In ISO-8859-1 the é is one byte that is not valid UTF-8; ThrowsAny also accepts
        // subclasses of ArgumentException, such as a decoder failure.
        Assert.ThrowsAny<ArgumentException>(() => WallpaperManifest.Parse(latin));
    }

    [Fact]
    public void DeliveryDownloadsVerifiesAndRendersThenServesTheAccountsCacheOffline()
    {
        InDir(dir =>
        {
            var progress = new List<int>();
            string path;
            // Prepare downloads the object and renders it at 32x18, returning the path of the
            // rendered image.
            using (var server = new Server(Serves(Photo)))
                path = new WallpaperDelivery(dir, Access(server.Base, LakeCatalog, progress: progress)).Prepare(dir, "lake", 32, 18);
            using (var png = new Bitmap(path)) Assert.Equal(new Size(32, 18), png.Size);
            // Verified objects are cached under cloud-v1/objects with the name <sha>.jpg.
            string target = Path.Combine(dir, "cloud-v1", "objects", Sha + ".jpg");
            Assert.Equal(Photo, File.ReadAllBytes(target));
            // Once the download is complete the .part file must be gone, and the progress reports
            // end at 100.
            Assert.False(File.Exists(target + ".part"));
            Assert.Equal(100, progress.Last());
            // Offline, the same account renders from its protected catalog copy and the verified object.
            Assert.Equal(path, new WallpaperDelivery(dir, Access(null, Offline)).Prepare(dir, "lake", 32, 18));
            File.Delete(path);
            // Deleting the rendered file and calling Prepare again offline re-renders it at the
            // same path.
            Assert.Equal(path, new WallpaperDelivery(dir, Access(null, Offline)).Prepare(dir, "lake", 32, 18));
            // Another account has no catalog of its own, and an object that no longer matches its hash is not used.
            Assert.Throws<IOException>(() => new WallpaperDelivery(dir, Access(null, Offline, "scope-2")).Prepare(dir, "lake", 32, 18));
            // Zero bytes of the same length no longer match the hash, so the cached object is
            // refused.
            File.WriteAllBytes(target, new byte[Photo.Length]);
            Assert.Throws<IOException>(() => new WallpaperDelivery(dir, Access(null, Offline)).Prepare(dir, "lake", 32, 18));
        });
    }

    [Fact]
    public void DownloadResumesThePartFileAndRejectsAWrongHash()
    {
        InDir(dir =>
        {
            string part = Path.Combine(dir, "cloud-v1", "objects", Sha + ".jpg.part");
            int half = Photo.Length / 2;
            Directory.CreateDirectory(Path.GetDirectoryName(part));
            // Half of the photo is already in the .part file, so the only request must ask for
            // "bytes=half-".
            File.WriteAllBytes(part, Photo.Take(half).ToArray());
            using (var server = new Server(Serves(Photo)))
            {
                new WallpaperDelivery(dir, Access(server.Base, LakeCatalog)).Prepare(dir, "lake", 32, 18);
                Assert.Equal(new[] { "bytes=" + half + "-" }, server.Ranges);
            }
            // A resumed file with a bad prefix fails the hash and is fetched once more from zero.
            File.Delete(Path.ChangeExtension(part, null));
            File.WriteAllBytes(part, new byte[half]);
            using (var server = new Server(Serves(Photo)))
            {
                new WallpaperDelivery(dir, Access(server.Base, LakeCatalog)).Prepare(dir, "lake", 32, 18);
                Assert.Equal(new[] { "bytes=" + half + "-", "-" }, server.Ranges);
            }
            Assert.Equal(Photo, File.ReadAllBytes(Path.ChangeExtension(part, null)));
        });
        InDir(dir =>
        {
            byte[] wrong = (byte[])Photo.Clone();
            // Flipping one bit makes the served body differ from Sha; the download throws and
            // leaves neither the object nor a .part file.
            wrong[wrong.Length / 2] ^= 1;
            using (var server = new Server(Serves(wrong)))
                Assert.Throws<InvalidDataException>(() => new WallpaperDelivery(dir, Access(server.Base, LakeCatalog)).Prepare(dir, "lake", 32, 18));
            string target = Path.Combine(dir, "cloud-v1", "objects", Sha + ".jpg");
            Assert.False(File.Exists(target) || File.Exists(target + ".part"));
        });
    }

    [Fact]
    public void DownloadStopsOnAHeldLockARefusalOrLostAccess()
    {
        InDir(dir =>
        {
            string target = Path.Combine(dir, "cloud-v1", "objects", Sha + ".jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // This server answers 403 to every request.
            using (var server = new Server(c => c.Response.StatusCode = 403))
            {
                // A held lock is transient: with no cached copy the call asks for a later download.
                using (new FileStream(target + ".lock", FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                {
                    // The lock file is held with FileShare.None, so Prepare cannot take it; the
                    // test expects an IOException that wraps another IOException and no request
                    // sent to the server.
                    var busy = Assert.Throws<IOException>(() => new WallpaperDelivery(dir, Access(server.Base, LakeCatalog)).Prepare(dir, "lake", 32, 18));
                    Assert.IsAssignableFrom<IOException>(busy.InnerException);
                }
                Assert.Empty(server.Ranges);
                var denied = new List<int>();
                // A 403 becomes UnauthorizedAccessException, and the status code is handed to
                // Denied.
                Assert.Throws<UnauthorizedAccessException>(() => new WallpaperDelivery(dir, Access(server.Base, LakeCatalog, denied: denied)).Prepare(dir, "lake", 32, 18));
                Assert.Equal(new[] { 403 }, denied);
            }
            Assert.False(File.Exists(target));
            using (var server = new Server(c => c.Response.StatusCode = 503))
                Assert.IsType<IOException>(Assert.Throws<IOException>(() => new WallpaperDelivery(dir, Access(server.Base, LakeCatalog)).Prepare(dir, "lake", 32, 18)).InnerException);
            var post = Access(null, LakeCatalog);
            // The object request is switched to POST, and the test expects it to be turned down
            // with InvalidDataException.
            post.ObjectRequest = hash => new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:9/wallpapers/objects/" + hash);
            Assert.Throws<InvalidDataException>(() => new WallpaperDelivery(dir, post).Prepare(dir, "lake", 32, 18));
            // Access that lapses while the catalog loads, or was never granted, stops before any download.
            var lapsed = Access(null, LakeCatalog);
            bool live = true;
            lapsed.CanUse = () => live;
            // The catalog loader itself revokes access, so the check made after loading fails and
            // the constructor throws.
            lapsed.Manifest = () => { live = false; return LakeCatalog(); };
            Assert.Throws<UnauthorizedAccessException>(() => new WallpaperDelivery(dir, lapsed));
            // A null CanUse counts as access that was never granted.
            lapsed.CanUse = null;
            Assert.Throws<UnauthorizedAccessException>(() => new WallpaperDelivery(dir, lapsed));
            // Setting the static Authorize to null makes the constructor that takes only a folder
            // refuse access.
            WallpaperDelivery.Authorize = null;
            Assert.Throws<UnauthorizedAccessException>(() => new WallpaperDelivery(dir));
        });
    }
}
