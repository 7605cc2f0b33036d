/*
 * Keeps a daily gift offer in step with the server and signs users in through Google with a
 * loopback redirect. Refresh reads the gift policy, using server time to clear an expired pending
 * claim or replay a live one, and stores the offer only when it passes every check. ClaimGiftAsync
 * runs under the serial semaphore and saves a claim record before replaying it.
 * PublicGoogleInteractive builds a verifier and challenge, opens a local listener, launches the
 * browser, waits for the code through WaitForCode, and exchanges it with PostPublic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace PeldaRo {
    internal sealed partial class PipCloud {
        async Task Refresh() {
            await LoadCards();
            Dictionary<string, object> s = await Send("companions/pip/gifts/policy", null, true, null, await DeviceProofHeaders(), null,
                default(CancellationToken), null);
            // Server time n, not the local clock, drives every deadline and day check below.
            long n = Timestamp(Field(s, "serverTime"));
            if (session.ClaimId != null) {
                // The comparison is inclusive, so a claim whose deadline equals n, say both 1000,
                // counts as expired and is dropped.
                if (Timestamp(session.ClaimDeadline) <= n) {
                    ClearPending();
                    Save();
                } else await ReplayGift();
            }
            string day = DateTimeOffset.FromUnixTimeSeconds(n).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string parcel = Field(s, "giftId");
            // The offer is dropped if its day differs from server day, its id is not a GUID, it is
            // already claimed, it was issued after n, or its submit window has closed.
            if (Field(s, "gameDay") != day || !Guid.TryParse(parcel, out _) || Field(s, "claimedAt") != null ||
                Timestamp(Field(s, "issuedAt")) > n ||
                Timestamp(Field(s, "submitBy")) <= n) ClearGift();
            else if (replayedDay == day) ClearGift();
            else {
                this.day = day; this.parcel = parcel;
                deadline = Field(s, "submitBy");
                // The server time and the stopwatch seconds are recorded at the same moment.
                policyAnchor = n;
                policyTick = (long)clock.Elapsed.TotalSeconds;
            }
        }
        async Task<bool> ClaimGiftAsync(string utcDay) {
            await serial.WaitAsync();
            try {
                if (!Owns || utcDay == null || utcDay != OfferedDay) return false;
                // Only the first attempt creates a record, so a retry reuses the saved ClaimId and
                // ClaimKey rather than making a new key.
                if (session.ClaimId == null) {
                    session.ClaimId = parcel; session.ClaimDay = day; session.ClaimDeadline = deadline;
                    session.ClaimKey = Guid.NewGuid().ToString();
                    Save();
                }
                // A pending claim for a different day blocks this one, and nothing is replayed.
                if (session.ClaimDay != utcDay) return false;
                await RefreshAccess();
                await ReplayGift();
                replayedDay = utcDay;
                return true;
            } finally { serial.Release(); }
        }
        internal static async Task<Dictionary<string, object>> PostPublic(PipServiceConfig cfg, string route, object body,
            CancellationToken cancel, string bearer = null) {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(cfg.apiBase), route))) {
                req.Content = new StringContent(ser.Serialize(body), Encoding.UTF8, "application/json");
                if (bearer != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                using (HttpResponseMessage res = await http.SendAsync(req, cancel)) {
                    string raw = await res.Content.ReadAsStringAsync();
                    // An empty body gives null, which is returned as null on success.
                    Dictionary<string, object> data = string.IsNullOrEmpty(raw) ? null : ser.Deserialize<Dictionary<string, object>>(raw);
                    if (!res.IsSuccessStatusCode) {
                        IDictionary<string, object> err = data != null && data.TryGetValue("error", out object fault) ? fault as IDictionary<string, object> : null;
                        // The thrown code comes from the body's error.code when present, otherwise
                        // the status name.
                        throw new PipHttpError((int)res.StatusCode, Field(err, "code") ?? res.StatusCode.ToString(), 0);
                    }
                    return data;
                }
            }
        }
        internal static async Task<Dictionary<string, object>> PublicGoogleInteractive(PipServiceConfig cfg, CancellationToken cancel) {
            // The verifier is 32 random bytes in Url64 form, and the challenge is the Url64
            // SHA-256 of its ASCII text.
            byte[] verifier = new byte[32]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(verifier);
            string verifierText = Url64(verifier), challenge;
            using (SHA256 hash = SHA256.Create()) challenge = Url64(hash.ComputeHash(Encoding.ASCII.GetBytes(verifierText)));
            // Port 0 lets the system pick a free port, which is then put into the redirect
            // address.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try {
                string next = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/wallpip-google";
                Dictionary<string, object> start = await PostPublic(cfg, "auth/google/start", new {
                    challenge, next
                }, cancel, null);
                string signInUrl = Field(start, "url");
                // Only an https address is passed to the shell.
                if (signInUrl == null || !signInUrl.StartsWith("https://", StringComparison.Ordinal)) throw new InvalidDataException("Sign-in address");
                ProcessStartInfo shell = new ProcessStartInfo(signInUrl); shell.UseShellExecute = true; Process.Start(shell);
                string authCode = (await WaitForCode(listener, cancel)).code;
                return await PostPublic(cfg, "auth/google/exchange", new { code = authCode, verifier = verifierText }, cancel, null);
            } finally {
                // The listener is stopped on success, failure and cancellation.
                listener.Stop();
            }
        }
        static async Task<(string code, string state)> WaitForCode(TcpListener listener, CancellationToken cancel) {
            TaskCompletionSource<(string code, string state)> result = new TaskCompletionSource<(string code, string state)>();
            // The five-minute limit applies regardless of the cancellation token.
            Task timeout = Task.Delay(TimeSpan.FromMinutes(5));
            using (cancel.Register(() => result.TrySetCanceled())) {
                async Task accept() {
                    // Stopping the listener makes the pending accept throw, which ends this loop.
                    while (!result.Task.IsCompleted) {
                        TcpClient peer;
                        try { peer = await listener.AcceptTcpClientAsync(); }
                        catch (ObjectDisposedException) { break; }
                        catch (SocketException) { break; }
                        catch (InvalidOperationException) { break; }
                        // Each connection is handled on its own task, and Serve is given the
                        // shared result.
                        _ = Task.Run(() => Serve(peer, result));
                    }
                }
                _ = Task.Run(accept);
                Task first = await Task.WhenAny(result.Task, timeout);
                listener.Stop();
                // If cancellation fires, result.Task wins the race in a canceled state, and the
                // await below throws.
                if (first != result.Task) throw new TimeoutException("Google sign-in");
                return await result.Task;
            }
        }
    }
}
