/*
 * Runs a bundled Node.js market script as a child process and exchanges one JSON line per request
 * over its standard input and output. A one-slot semaphore serializes requests and also guards the
 * idle shutdown and Dispose, so only one caller touches the process at a time. The runtime is
 * unpacked on first use into a folder keyed by the assembly's module version id. The process is
 * started lazily and restarted if it has exited. Each request re-arms a 30-second timer that stops
 * the process once no request is in flight.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PeldaRo
{
    sealed class MarketClient : IDisposable
    {
        readonly string directory;
        readonly Timer idle;
        readonly SemaphoreSlim serial = new SemaphoreSlim(1, 1);
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Dispose sets this before waiting on the semaphore, so requests queued behind it throw
        /// instead of restarting the process, and Request's finally stops re-arming the timer.
        /// </summary>
        volatile bool closing;
        Process process;

        public MarketClient(string data)
        {
            directory = Path.Combine(data, "market");
            idle = new Timer(CloseIdle, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Every caller holds the semaphore. The field is cleared first so later calls see no
        /// process. Closing input lets the script exit; after 5 seconds it is killed with 2 more to
        /// finish. Errors from an already-gone process are swallowed, and the handle is always
        /// disposed.
        /// </summary>
        void StopProcess()
        {
            var child = process;
            process = null;
            if (child == null) return;
            try
            {
                if (!child.HasExited)
                {
                    child.StandardInput.Close();
                    if (!child.WaitForExit(5000) && !child.HasExited)
                    {
                        child.Kill();
                        child.WaitForExit(2000);
                    }
                }
            }
            catch (InvalidOperationException) { }
            catch (IOException) { }
            finally { child.Dispose(); }
        }

        void CloseIdle(object unused)
        {
            // Skips the shutdown when a request holds the semaphore; that request re-arms the
            // timer when it ends.
            if (!serial.Wait(0)) return;
            try { StopProcess(); }
            finally { serial.Release(); }
        }

        string Runtime()
        {
            var version = Assembly.GetExecutingAssembly().ManifestModule.ModuleVersionId.ToString("N");
            var installed = Path.Combine(directory, "runtime", version);
            if (Directory.Exists(installed)) return installed;
            // Extracts into a uniquely named sibling folder and moves it into place only when
            // complete, so the installed path never holds a partial copy. The finally removes the
            // staging folder if the move did not happen.
            var next = Directory.CreateDirectory(installed + "-" + Guid.NewGuid().ToString("N")).FullName;
            try
            {
                using (var asset = Studio.Asset("local-market.zip"))
                using (var archive = new ZipArchive(asset, ZipArchiveMode.Read))
                {
                    foreach (var entry in archive.Entries)
                    {
                        var path = Path.GetFullPath(Path.Combine(next, entry.FullName));
                        // Rejects any entry whose resolved path leaves the staging folder, for
                        // example one containing ".." segments.
                        if (!path.StartsWith(next + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        using (var from = entry.Open()) using (var to = File.Create(path)) from.CopyTo(to);
                    }
                }
                Directory.Move(next, installed);
                return installed;
            }
            finally
            {
                if (Directory.Exists(next)) Directory.Delete(next, true);
            }
        }

        void Start()
        {
            if (process != null && !process.HasExited) return;
            if (process != null) process.Dispose();
            var root = Runtime();
            var info = new ProcessStartInfo(Path.Combine(root, "node.exe"), "\"local/market.mjs\" --stdio \"" + Path.Combine(directory, "inventory") + "\"")
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false)
            };
            info.EnvironmentVariables.Remove("NODE_OPTIONS");
            info.EnvironmentVariables.Remove("NODE_PATH");
            process = Process.Start(info);
        }

        public async Task<MarketSnapshot> Request(string account, int days, string method, string slot, string sku)
        {
            await serial.WaitAsync().ConfigureAwait(false);
            try
            {
                if (closing) throw new ObjectDisposedException("MarketClient");
                idle.Change(Timeout.Infinite, Timeout.Infinite);
                return await Task.Run(async delegate
                {
                    Start();
                    process.StandardInput.WriteLine(json.Serialize(new { account = account, days = days, method = method, slot = slot, sku = sku }));
                    process.StandardInput.Flush();
                    var read = process.StandardOutput.ReadLineAsync();
                    // Waits at most 35 seconds for the reply. On timeout the process is killed,
                    // which ends the pending read, and the next request starts a fresh process.
                    var winner = await Task.WhenAny(read, Task.Delay(35000)).ConfigureAwait(false);
                    if (winner != read) { if (!process.HasExited) process.Kill(); throw new TimeoutException(); }
                    var line = await read.ConfigureAwait(false);
                    if (string.IsNullOrEmpty(line)) throw new IOException("Local market exited");
                    var response = json.Deserialize<MarketSnapshot>(line);
                    // A reply is accepted only without an error and with both catalog and
                    // collection. Otherwise its error text becomes the message, or a fixed code
                    // when nothing parsed.
                    if (response == null || response.error != null || response.catalog == null || response.collection == null) throw new InvalidDataException(response == null ? "local_market_error" : response.error);
                    return response;
                }).ConfigureAwait(false);
            }
            finally { if (!closing) idle.Change(30000, Timeout.Infinite); serial.Release(); }
        }

        public void Dispose()
        {
            closing = true;
            serial.Wait();
            try
            {
                idle.Dispose();
                StopProcess();
            }
            finally { serial.Release(); }
        }
    }
}
