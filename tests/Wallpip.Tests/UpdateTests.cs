/*
 * Covers local update cleanup after a restart, the online update feed and its download checks
 * against a loopback HttpListener, and the per-user start-at-sign-in registry entry. xUnit creates
 * a new instance for each test, so each test gets its own temp folder, which Dispose deletes.
 * LocalUpdate finishes some of its cleanup in the background, so the tests either poll for the
 * result or wait for the thread pool before they assert.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using PeldaRo;
using Xunit;

// The release tests run alone, so no other test's work is on the thread pool when they wait for theirs.
[CollectionDefinition("release", DisableParallelization = true)]
public class ReleaseCollection { }

[Collection("release")]
public class UpdateTests : IDisposable
{
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wallpip-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Newer is the installed version with its build number raised by one.
    /// </summary>
    static readonly Version Newer = new Version(LocalUpdate.Installed.Major, LocalUpdate.Installed.Minor, LocalUpdate.Installed.Build + 1);

    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// The lower-case hex SHA-256 of the bytes is the form the fake feed publishes.
    /// </summary>
    static string Hex(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

    // Returns once the pool has taken every item queued before this call and no worker is busy.
    static void WaitForQueuedWork()
    {
        var reached = new ManualResetEventSlim();
        ThreadPool.QueueUserWorkItem(_ => reached.Set());
        // The work item may take up to 5 seconds to run; after that the loop polls every 20 ms,
        // 250 times or about 5 seconds, until no pool worker is busy. If that never happens it
        // returns without failing and leaves the decision to the caller's assertions.
        Assert.True(reached.Wait(5000));
        for (int i = 0; i < 250; i++)
        {
            ThreadPool.GetAvailableThreads(out int free, out _);
            ThreadPool.GetMaxThreads(out int max, out _);
            if (free == max) return;
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void TheRestartCleansTheWorkFolderUnlessAFailedApplyKeptBackups()
    {
        // The test expects Apply to return 2 when it is given this test process's own id.
        Assert.Equal(2, LocalUpdate.Apply(Process.GetCurrentProcess().Id));
        Func<string, string> folder = token => Path.Combine(LocalUpdate.Root, ".peldaro-update-" + token);
        Func<string> stage = () =>
        {
            string token = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(folder(token));
            File.WriteAllText(Path.Combine(folder(token), "new-0"), "staged");
            return token;
        };
        // gone polls every 20 ms for up to 100 tries, about 2 seconds, because removal happens in
        // the background.
        Func<string, bool> gone = token => { for (int i = 0; i < 100 && Directory.Exists(folder(token)); i++) Thread.Sleep(20); return !Directory.Exists(folder(token)); };
        string package = Path.Combine(LocalUpdate.Root, LocalUpdate.PackageName);
        // The real package file under LocalUpdate.Root is overwritten and then deleted below, so
        // its bytes are saved here and written back in finally.
        byte[] shipped = File.Exists(package) ? File.ReadAllBytes(package) : null;
        try
        {
            string failed = stage();
            // A staged folder that holds only new-0 is removed even though the apply is reported
            // as failed.
            LocalUpdate.CleanAfterRestart(failed, true);
            Assert.True(gone(failed));
            string kept = stage();
            // An old-1 file counts as a backup; with failed set to true the folder has to survive.
            // WaitForQueuedWork lets any background deletion run first, so the check that follows
            // means something.
            File.WriteAllText(Path.Combine(folder(kept), "old-1"), "backup");
            LocalUpdate.CleanAfterRestart(kept, true);
            WaitForQueuedWork();
            Assert.True(File.Exists(Path.Combine(folder(kept), "old-1")));
            File.WriteAllText(package, "applied");
            // A token that climbs out with "../" is ignored, and the package file stays.
            LocalUpdate.CleanAfterRestart("../" + kept, false);
            Assert.True(File.Exists(package));
            // A valid token with success removes both the staged folder and the package file, and
            // the package is then polled for until it is gone.
            LocalUpdate.CleanAfterRestart(kept, false);
            Assert.True(gone(kept));
            for (int i = 0; i < 100 && File.Exists(package); i++) Thread.Sleep(20);
            Assert.False(File.Exists(package));
        }
        finally { if (shipped != null) File.WriteAllBytes(package, shipped); }
    }

    /// <summary>
    /// Fake update feed: the feed URL answers with Json, or 404 while Json is null, and any other
    /// path answers with Body; Asked records every requested path.
    /// </summary>
    sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        internal readonly List<string> Asked = new List<string>();
        internal readonly Uri Feed;
        internal string Json;
        internal readonly byte[] Body = Encoding.ASCII.GetBytes("package");

        internal Server()
        {
            // Listening on port 0 lets the system pick a free loopback port, which is read and
            // released so HttpListener can take it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Feed = new Uri("http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/releases/windows");
            free.Stop();
            listener.Prefixes.Add(new Uri(Feed, "/").ToString());
            listener.Start();
            Task.Run(async () =>
            {
                // The loop serves at most 20 requests; once Dispose closes the listener,
                // GetContextAsync throws and the task ends.
                for (int n = 0; n < 20; n++)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    Asked.Add(context.Request.Url.AbsolutePath);
                    byte[] reply = context.Request.Url == Feed ? (Json == null ? null : Encoding.UTF8.GetBytes(Json)) : Body;
                    if (reply == null) context.Response.StatusCode = 404;
                    else context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            });
        }

        internal void Offer(Version version, string sha256, string path)
        {
            // The anonymous object serializes to the feed fields version, size, sha256 and path,
            // with size always the length of Body.
            Json = new JavaScriptSerializer().Serialize(new { version = version.ToString(), size = Body.Length, sha256, path });
        }

        public void Dispose() { listener.Close(); }
    }

    [Fact]
    public void DownloadRefusesWhatTheFeedDoesNotVouchFor()
    {
        // An http base is refused with null, while an https base gets public/releases/windows
        // appended.
        Assert.Null(OnlineUpdate.FeedUri("http://pip.invalid/v1/"));
        Assert.Equal("https://pip.invalid/v1/public/releases/windows", OnlineUpdate.FeedUri("https://pip.invalid/v1/").ToString());
        using (var server = new Server())
        {
            Uri feed;
            try
            {
                // The environment override is accepted even though it is plain http on loopback;
                // it is cleared in finally so later tests do not inherit it.
                Environment.SetEnvironmentVariable("WALLPIP_QA_UPDATE_FEED", server.Feed.ToString());
                feed = OnlineUpdate.FeedUri(null);
            }
            finally { Environment.SetEnvironmentVariable("WALLPIP_QA_UPDATE_FEED", null); }
            Assert.Equal(server.Feed, feed);
            Func<Version, Version> fetch = installed => OnlineUpdate.Fetch(feed, installed, dir, null, CancellationToken.None).GetAwaiter().GetResult();
            // With no offer the feed returns 404, and Fetch returns null.
            Assert.Null(fetch(new Version(0, 0, 0)));
            server.Offer(Newer, Hex(server.Body), "Wallpip-Windows-x64.zip");
            // An offer equal to the installed version returns null and downloads nothing.
            Assert.Null(fetch(Newer));
            server.Offer(Newer, new string('0', 64), "Wallpip-Windows-x64.zip");
            // An all-zero hash does not match the downloaded body, so the download is rejected.
            Assert.Throws<InvalidDataException>(() => fetch(LocalUpdate.Installed));
            // A path that climbs out with "../" is rejected as well.
            server.Offer(Newer, Hex(server.Body), "../Wallpip-Windows-x64.zip");
            Assert.Throws<InvalidDataException>(() => fetch(LocalUpdate.Installed));
            Assert.Empty(Directory.GetFileSystemEntries(dir));
            // Exactly one .zip was requested, by the bad-hash fetch, so the "../" path was turned
            // down before any download, and the empty folder shows that no rejected file was left
            // behind.
            Assert.Equal(1, server.Asked.Count(p => p.EndsWith(".zip")));
        }
    }

    [Fact]
    public void StartAtSignInWritesTheTrayCommandAndRemovesIt()
    {
        // The expected entry is the quoted assembly path followed by --tray.
        string command = "\"" + typeof(LocalUpdate).Assembly.Location + "\" --tray";
        Func<object> stored = () =>
        {
            // The value named PeldaRoStudio is read from the current user's Run key; a missing key
            // counts as no entry.
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                return key == null ? null : key.GetValue("PeldaRoStudio");
        };
        // finally turns the setting off even when an assert fails, so the test leaves no Run entry
        // behind.
        try
        {
            Assert.True(LoginStartup.SetEnabled(true));
            Assert.True(LoginStartup.Enabled());
            Assert.Equal(command, stored());
            Assert.True(LoginStartup.SetEnabled(false));
            Assert.False(LoginStartup.Enabled());
            Assert.Null(stored());
        }
        finally { LoginStartup.SetEnabled(false); }
    }
}
