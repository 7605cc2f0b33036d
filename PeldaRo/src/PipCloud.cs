/*
 * Implements the Wallpip service client's session, gift, sign-in, support, trial and licensing
 * calls. Public entry points such as Sync, Claim, SendCode and AdoptGoogle take the shared serial
 * gate and then run a matching Core method, so network work that changes the stored session runs
 * one call at a time. Gift data comes from the cards/gifts download into session claim fields and
 * the day, parcel and deadline fields; SendPending then posts those claim fields back. Google
 * sign-in uses a one-shot local HTTP listener to receive the browser redirect. Support calls use
 * extra URL and certificate checks for direct uploads and image downloads.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace PeldaRo
{
    internal sealed partial class PipCloud
    {
        /// <summary>
        /// RefreshAccessCore runs while the gate is held. Core methods therefore call one another
        /// directly, not through these gated wrappers.
        /// </summary>
        private async Task RefreshAccess()
        {
            await serial.WaitAsync();
            try { await RefreshAccessCore(); } finally { serial.Release(); }
        }

        /// <summary>
        /// Refreshes access first and then posts the address held in email to phone/code, all under
        /// one hold of the gate, so a concurrent Sync cannot run in between.
        /// </summary>
        internal async Task SendCode()
        {
            await serial.WaitAsync();
            try
            {
                await RefreshAccessCore();
                await Send("phone/code", new { phone = email });
            }
            finally { serial.Release(); }
        }

        /// <summary>
        /// Builds a newline-joined message from a fixed tag, account, device, purpose and the
        /// current Unix seconds, signs it with the given CNG key, and posts only the time and the
        /// URL-safe signature. The other signed fields come from the session and the caller.
        /// </summary>
        private async Task<Dictionary<string, object>> SignedRequest(CngKey key, string purpose)
        {
            var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var message = Encoding.ASCII.GetBytes(
                "wallpip-request-v2\n" + session.Account + "\n" + session.Device + "\n" +
                purpose + "\n" + time);
            byte[] raw;
            using (var dsa = new ECDsaCng(key))
                raw = dsa.SignData(message);
            return await Send("request", new { time, signature = Url64(raw) });
        }

        internal async Task Sync()
        {
            await serial.WaitAsync();
            try { await SyncCore(); }
            finally { serial.Release(); }
        }

        /// <summary>
        /// Accepts exactly eleven characters: the ten-character prefix followed by a digit from 1
        /// to 7. For example, "pip-card-03" passes, while "pip-card-08" and "pip-card-3" fail.
        /// </summary>
        internal static bool ValidCard(string id)
        {
            return id != null && id.Length == 11 && id.StartsWith(
                "pip-card-0", StringComparison.Ordinal) && id[10] >= '1' && id[10] <= '7';
        }

        /// <summary>
        /// AssumeUniversal reads a string with no offset as UTC. An unparsable or absent value
        /// throws instead of returning zero.
        /// </summary>
        private static long Timestamp(string value)
        {
            DateTimeOffset parsed;
            if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                                         DateTimeStyles.AssumeUniversal, out parsed))
                throw new InvalidDataException("Missing server timestamp");
            return parsed.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Returns the gift day only while the estimated server date still equals it. The estimate
        /// is the anchor plus the local monotonic time since policyTick. For example, with anchor
        /// 1000, tick 40 and elapsed 100 seconds, the estimate is 1060.
        /// </summary>
        internal string OfferedDay
        {
            get
            {
                if (!Owns || parcel == null) return null;
                var today = DateTimeOffset.FromUnixTimeSeconds(
                    policyAnchor + (long)clock.Elapsed.TotalSeconds - policyTick)
                    .UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return today == day ? day : null;
            }
        }
        /// <summary>
        /// Counts distinct consecutive visit ids for the offered day, capped at 2. Repeating the
        /// same id does not count, so ids A, A, B, C give 1, 1, 2, 2. Any mismatch with OfferedDay
        /// returns 0 without touching the session.
        /// </summary>
        internal int Visit(string utcDay, string id)
        {
            if (OfferedDay == null || utcDay != OfferedDay || string.IsNullOrEmpty(id))
                return 0;
            // A new day resets the counter and the remembered id before counting.
            if (session.VisitDay != utcDay)
            {
                session.VisitDay = utcDay;
                session.Visits = 0;
                session.PreviousVisit = null;
            }
            if (session.PreviousVisit != id)
            {
                session.PreviousVisit = id;
                session.Visits = Math.Min(2, session.Visits + 1);
                // Saves only when the count or the remembered id actually changed.
                Save();
            }
            return session.Visits;
        }
        private void ClearGift() { day = parcel = deadline = null; }
        private void ClearPending()
        {
            session.ClaimId = session.ClaimKey = session.ClaimDay = session.ClaimDeadline = null;
        }
        /// <summary>
        /// Produces a timestamp and an HMAC-SHA256 over the decimal seconds followed directly by
        /// the device id, keyed with the session secret and encoded as standard Base64.
        /// </summary>
        private async Task<Dictionary<string, string>> GiftProof()
        {
            var seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var body = Encoding.UTF8.GetBytes(seconds.ToString(CultureInfo.InvariantCulture) +
                                              session.Device);
            using (var hmac = new HMACSHA256(session.Secret))
            {
                return new Dictionary<string, string> {
                    { "ts", seconds.ToString(CultureInfo.InvariantCulture) },
                    { "signature", Convert.ToBase64String(hmac.ComputeHash(body)) }
                };
            }
        }

        /// <summary>
        /// Does nothing unless all four claim fields are present. The ids and keys are stored as
        /// parallel pipe-joined lists that must split into equal counts.
        /// </summary>
        private async Task SendPending()
        {
            if (session.ClaimId == null || session.ClaimKey == null ||
                session.ClaimDay == null || session.ClaimDeadline == null) return;
            try
            {
                var ids = session.ClaimId.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                var keys = session.ClaimKey.Split('|');
                if (ids.Length != keys.Length)
                    throw new InvalidDataException("Mismatched bounded gift claim");
                var cards = new object[ids.Length];
                for (int i = 0; i < ids.Length; i++)
                    cards[i] = new { cardId = ids[i], idempotencyKey = keys[i] };
                // Clears and saves the pending claim only after the post returns. A failure other
                // than the handled statuses rethrows with the stored claim left in place.
                await Send("cards/claim", new {
                    day = session.ClaimDay, expiresAt = session.ClaimDeadline,
                    cards, visit = session.ClaimVisit
                });
                ClearPending();
                Save();
            }
            catch (WebException web)
            {
                var response = web.Response as HttpWebResponse;
                int code = response == null ? 0 : (int)response.StatusCode;
                // For 409 or 410, RecordGiftReference decides the outcome. When it returns false,
                // the stored claim is dropped and saved; otherwise the claim is kept as it is. A
                // missing response counts as status 0 and is rethrown.
                if (code == 409 || code == 410)
                {
                    if (!RecordGiftReference())
                    {
                        ClearPending();
                        Save();
                    }
                    return;
                }
                throw;
            }
        }
        /// <summary>
        /// Downloads active gifts and turns them into both the pending claim fields and the
        /// in-memory gift state. Any non-200 answer or missing response leaves everything
        /// unchanged.
        /// </summary>
        private async Task LoadGifts()
        {
            HttpWebResponse response = null;
            try { response = (HttpWebResponse)await Send("cards/gifts", null, false, null, null, null, default(CancellationToken), 8, true); }
            catch (WebException web) { response = web.Response as HttpWebResponse; }
            if (response == null || response.StatusCode != HttpStatusCode.OK) return;
            using (response) using (var stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                var buffer = new byte[16384];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The body is capped at 12288 bytes in total. Because a single read may return
                    // more, the check adds the pending chunk before writing it.
                    if (memory.Length + read > 12288)
                        throw new InvalidDataException("Oversized gift collection");
                    memory.Write(buffer, 0, read);
                }
                var records = ReadActiveGifts(memory.ToArray());
                if (records.Length == 0) return;
                // The first record supplies the day and expiry used for the whole batch. Every
                // record contributes its card id and idempotency key to the pipe-joined lists.
                day = records[0].Day; deadline = records[0].ExpiresAt;
                var ids = new List<string>();
                var keys = new List<string>();
                foreach (var record in records)
                {
                    ids.Add(record.CardId);
                    keys.Add(record.IdempotencyKey);
                }
                session.ClaimId = string.Join("|", ids.ToArray());
                session.ClaimKey = string.Join("|", keys.ToArray());
                session.ClaimDay = records[0].Day;
                session.ClaimDeadline = records[0].ExpiresAt;
                DateTimeOffset now = DateTimeOffset.UtcNow, expires;
                // The anchor reset and nextGift rebuild happen only when the first record's expiry
                // parses. Otherwise the claim fields above are still set, but nextGift keeps its
                // previous value.
                if (DateTimeOffset.TryParse(records[0].ExpiresAt, CultureInfo.InvariantCulture,
                                            DateTimeStyles.AssumeUniversal, out expires))
                {
                    var after = policyAnchor + (long)clock.Elapsed.TotalSeconds - policyTick;
                    var acquired = after;
                    long ignoredAfter;
                    // If ParseGiftMoment reads the response Date header and yields an earlier
                    // moment than the local estimate, that earlier moment becomes the acquisition
                    // time.
                    if (ParseGiftMoment(
                        response.Headers[HttpResponseHeader.Date], now.ToUnixTimeSeconds(),
                        out ignoredAfter) && ignoredAfter < acquired) acquired = ignoredAfter;
                    policyAnchor = acquired; policyTick = after;
                    PremiumGift.FromRecords(records, acquired, expires.ToUnixTimeSeconds(),
                                            after, out nextGift);
                    // Rebuilding nextGift discards any pending gift match. The visited flag and
                    // source then follow whether FromRecords produced a gift.
                    pendingGift = null; pendingGiftMatched = false;
                    SetVisited(nextGift != null, nextGift == null ? null : nextGift.Source);
                }
            }
        }

        internal async Task<bool> Claim(string utcDay)
        {
            await serial.WaitAsync();
            try { return await ClaimCore(utcDay); }
            finally { serial.Release(); }
        }

        /// <summary>
        /// URL-safe Base64 without padding. For example, 32 bytes encode to 44 characters with one
        /// '=', which leaves 43 characters after trimming.
        /// </summary>
        private static string Url64(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        /// <summary>
        /// Runs the loopback sign-in flow on a worker thread. It starts a listener on port 53338,
        /// asks the service for a start URL, checks that URL, opens it in the browser, waits for
        /// the redirect, then completes sign-in with the returned code.
        /// </summary>
        internal static async Task<Dictionary<string, object>> GoogleSignIn(PipServiceConfig cfg, CancellationToken cancel)
        {
            return await Task.Run(async () =>
            {
                foreach (string host in new[] { "127.0.0.1", "[::1]" })
                {
                    TcpListener listener = null;
                    try
                    {
                        // The listener binds an IPv6 socket with IPv6Only turned off, so an
                        // IPv4-mapped loopback address also accepts IPv4 connections.
                        listener = new TcpListener(host == "[::1]" ? IPAddress.IPv6Loopback : IPAddress.Loopback.MapToIPv6(), 53338);
                        listener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                        listener.Start();
                        var redirect = "http://" + host + ":53338/wallpip-google";
                        // Thirty-two random bytes form the state. The callback's state must decode
                        // back to exactly these bytes.
                        var stateBytes = new byte[32]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(stateBytes);
                        var state = Url64(stateBytes);
                        var opened = await PostPublic(cfg, "auth/google/start", new { redirectUri = redirect, pidSupport = false, state }, cancel);
                        var pending = Field(opened, "pendingId");
                        var url = Field(opened, "url");
                        // The pending id must be 1 to 160 characters from the URL-safe set, and a
                        // URL must be present.
                        if (string.IsNullOrEmpty(pending) || pending.Length > 160 ||
                            !Regex.IsMatch(pending, @"\A[A-Za-z0-9_~-]+\z") ||
                            string.IsNullOrEmpty(url)) throw new InvalidDataException("Malformed sign-in response");
                        Uri start; Uri expectedGoogle, serviceStart;
                        // The start URL must be https, have no fragment, and have the same scheme,
                        // host and path as apiBase joined with auth/google/start. Only its query
                        // may differ.
                        if (!Uri.TryCreate(url, UriKind.Absolute, out start) ||
                            start.Scheme != "https" ||
                            !Uri.TryCreate(cfg.apiBase, UriKind.Absolute, out serviceStart) ||
                            !Uri.TryCreate(new Uri(serviceStart, "auth/google/start"),
                                           start.Query, out expectedGoogle) ||
                            start.GetLeftPart(UriPartial.Path) != expectedGoogle.GetLeftPart(UriPartial.Path) ||
                            start.Fragment.Length != 0)
                            throw new InvalidDataException("Unsigned sign-in bootstrap");
                        // Query keys are unescaped, with '+' read as space. The query is rejected
                        // when keys repeat or when it already carries any code, state or token
                        // parameter.
                        var query = start.Query.TrimStart('?').Split('&');
                        var keys = new List<string>();
                        foreach (var item in query)
                        {
                            var separator = item.IndexOf('=');
                            var key = separator < 0 ? item : item.Substring(0, separator);
                            keys.Add(Uri.UnescapeDataString(key.Replace('+', ' ')));
                        }
                        if (keys.Count != query.Length || keys.Distinct(StringComparer.Ordinal).Count() != keys.Count ||
                            Array.Exists(new[] { "code", "state", "id_token", "access_token", "token" },
                                         item => keys.Contains(item)))
                            throw new InvalidDataException("Unsigned sign-in bootstrap");
                        Process.Start(url);
                        // Blocks until Serve completes the result with the redirect's code and
                        // state, or until cancel fires.
                        var (received, returnedState) = await WaitForCode(listener, cancel);
                        byte[] callbackState;
                        // The code must be 1 to 512 characters from the URL-safe set plus '.', and
                        // the state must decode back to the exact 32 random bytes.
                        if (string.IsNullOrEmpty(received) ||
                            received.Length > 512 || received.IndexOf(' ') >= 0 ||
                            received.IndexOf((char)0) >= 0 ||
                            !Regex.IsMatch(received, @"\A[A-Za-z0-9._~-]+\z") ||
                            !Base64Url(returnedState, out callbackState) || callbackState.Length != 32 ||
                            !callbackState.SequenceEqual(stateBytes))
                            throw new InvalidDataException("Invalid Google callback");
                        // Sends the optional bootstrapToken from the start response with the
                        // completion. Reading the session and account fields afterwards makes a
                        // response lacking either one fail before it is returned.
                        var auth = await PostPublic(cfg, "auth/google/complete",
                            new { pendingId = pending, code = received, state, redirectUri = redirect },
                            cancel, Field(opened, "bootstrapToken"));
                        Field(auth, "session"); Field(auth, "account");
                        return auth;
                    }
                    finally { if (listener != null) listener.Stop(); }
                }
                throw new InvalidOperationException("Wallpip sign-in is already waiting");
            });
        }
        /// <summary>
        /// Handles one browser connection with 5-second socket timeouts. Only a GET whose target
        /// starts with /wallpip-google completes the result; other requests get a 404, or no answer
        /// at all when no request line was read.
        /// </summary>
        private static void Serve(TcpClient client, TaskCompletionSource<(string code, string state)> result)
        {
            using (client)
            {
                client.ReceiveTimeout = client.SendTimeout = 5000;
                var stream = client.GetStream();
                string request = ReadRequestLine(stream);
                var target = request != null && request.StartsWith("GET ", StringComparison.Ordinal)
                    ? request.Split(' ')[1] : "";
                if (!target.StartsWith("/wallpip-google", StringComparison.Ordinal))
                {
                    if (request != null) Answer(stream, 404, "");
                    return;
                }
                string code = null, state = null;
                // Takes code and state from the query, with '+' read as space. A key that appears
                // more than once keeps its last value.
                if (target.Contains("?"))
                    foreach (var pair in target.Substring(target.IndexOf('?') + 1).Split('&'))
                    {
                        var equals = pair.IndexOf('=');
                        if (equals > 0 && pair.Substring(0, equals) == "code")
                            code = Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
                        else if (equals > 0 && pair.Substring(0, equals) == "state")
                            state = Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
                    }
                // Both outcomes get a 200 page. TrySet calls let later connections reach this
                // point without throwing once the result is already set.
                bool ok = !string.IsNullOrEmpty(code);
                Answer(stream, 200, Page(ok));
                if (ok) result.TrySetResult((code, state));
                else result.TrySetException(new OperationCanceledException("Google sign-in was cancelled"));
            }
        }
        /// <summary>
        /// Reads the request line byte by byte up to LF, dropping CR, with an 8192-byte cap. It
        /// then drains headers up to 16384 bytes until a CRLFCRLF or LFLF blank line, so the
        /// request is consumed before the answer is written.
        /// </summary>
        private static string ReadRequestLine(Stream stream)
        {
            var bytes = new List<byte>(); var one = new byte[1];
            try
            {
                while (bytes.Count < 8192 && stream.Read(one, 0, 1) == 1) { if (one[0] == 10) break; if (one[0] != 13) bytes.Add(one[0]); }
                var rest=new List<byte>();
                while(rest.Count < 16384 && stream.Read(one, 0, 1) == 1) {
                    rest.Add(one[0]); int n = rest.Count;
                    if (n >= 4 && rest[n-4] == 13 && rest[n-3] == 10 && rest[n-2] == 13 && rest[n-1] == 10 ||
                        n >= 2 && rest[n-2] == 10 && rest[n-1] == 10) break;
                }
            }
            catch (IOException) {}
            return bytes.Count > 0 ? Encoding.ASCII.GetString(bytes.ToArray()) : null;
        }
        /// <summary>
        /// Any status other than 200 gets the reason phrase "Not Found". Content-Length counts
        /// UTF-8 bytes, which differs from the character count for the Cyrillic page text.
        /// </summary>
        private static void Answer(Stream stream, int status, string html)
        {
            var body = Encoding.UTF8.GetBytes(html); var headers = Encoding.ASCII.GetBytes(
                "HTTP/1.1 " + status + (status == 200 ? " OK" : " Not Found") +
                "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length +
                "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
            try { stream.Write(headers, 0, headers.Length); stream.Write(body, 0, body.Length); stream.Flush(); }
            catch (IOException) {}
        }
        /// <summary>
        /// Builds a self-contained page with inline styles and no scripts. The heading and message
        /// change with ok, and the message text is bilingual.
        /// </summary>
        private static string Page(bool ok)
        {
            string a = ok ? "Готово — вернитесь в Wallpip" : "Вход не завершён";
            string b = ok ? "Вход через Google выполнен. Эту вкладку можно закрыть. / Sign-in complete — you can close this tab." :
                "Вход через Google отменён. Вернитесь в Wallpip и попробуйте ещё раз. / Google sign-in was cancelled.";
            return "<!doctype html><html lang=\"ru\"><meta charset=\"utf-8\"><title>Wallpip</title>" +
                   "<body style=\"margin:0;min-height:100vh;display:grid;place-items:center;background:#102641;color:#fff;font:16px system-ui,sans-serif\">" +
                   "<div style=\"text-align:center;max-width:420px;padding:24px\"><h1 style=\"font-size:24px\">" + a +
                   "</h1><p style=\"color:#cfdfec\">" + b + "</p></div></body></html>";
        }
        internal async Task AdoptGoogle(Dictionary<string, object> auth)
        {
            await serial.WaitAsync();
            try { await AdoptGoogleCore(auth); } finally { serial.Release(); }
        }
        internal string AccountEmail { get { return email; } }
        /// <summary>
        /// Send's third argument is true for every support call here. The named array field of the
        /// reply is converted with the shared serializer.
        /// </summary>
        internal async Task<SupportThread[]> SupportThreads()
        {
            var raw = await Send("support/my-threads", null, true);
            return json.ConvertToType<SupportThread[]>(raw["threads"]);
        }

        internal async Task<SupportMessage[]> SupportMessages(string thread)
        {
            var raw = await Send("support/my-thread-messages",
                new { thread }, true);
            return json.ConvertToType<SupportMessage[]>(raw["messages"]);
        }

        /// <summary>
        /// Asks the service for an upload slot sized to the image, PUTs the bytes directly to the
        /// returned URL, and returns the image URL from the first reply.
        /// </summary>
        internal async Task<string> SupportUpload(byte[] image, string contentType)
        {
            var raw = await Send("support/upload-url",
                new { contentType, bytes = image.Length }, true);
            var upload = Field(raw, "uploadUrl");
            // Whether the upload is treated as https depends on the support home's scheme, not on
            // the upload URL's scheme.
            var https = new Uri(cfg.supportHome).Scheme == "https";
            if (string.IsNullOrEmpty(upload) ||
                (string.Equals(new Uri(upload).Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
                 https && string.Equals(
                     Environment.GetEnvironmentVariable("WALLPIP_SUPPORT_E2E"),
                     "1", StringComparison.Ordinal))) throw new WebException();
            var put = (HttpWebRequest)WebRequest.Create(new Uri(upload));
            put.Method = "PUT"; put.ContentType = contentType;
            put.ContentLength = image.Length; put.Timeout = 30000;
            // In https mode the proxy is bypassed. The certificate is pinned unless the upload
            // host equals the support host and WALLPIP_SUPPORT_E2E is exactly "1".
            if (https)
            {
                put.Proxy = null;
                var e2e = Environment.GetEnvironmentVariable("WALLPIP_SUPPORT_E2E");
                if (!string.Equals(new Uri(upload).Host, new Uri(cfg.supportHome).Host,
                                   StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(e2e, "1", StringComparison.Ordinal))
                {
                    var pk = Convert.FromBase64String(
                        Environment.GetEnvironmentVariable("WALLPIP_SUPPORT_SPKI_B64") ?? "");
                    // The pin needs a chain with no policy errors and a SHA-256 of the
                    // certificate's public key bytes equal to the bytes decoded from
                    // WALLPIP_SUPPORT_SPKI_B64.
                    put.ServerCertificateValidationCallback = (sender, certificate, chain,
                                                               errors) =>
                    {
                        if (errors != SslPolicyErrors.None) return false;
                        var remote = SHA256.Create().ComputeHash(certificate.GetPublicKey());
                        return remote.SequenceEqual(pk);
                    };
                    put.Accept = "application/json";
                    put.UserAgent = "PeldaRo#LICENSE-KEY-PLACEHOLDER";
                }
            }
            using (var stream = await put.GetRequestStreamAsync())
                await stream.WriteAsync(image, 0, image.Length);
            // Only the status is needed. A WebException from the response is ignored in https mode
            // and rethrown otherwise.
            try { put.GetResponse().Close(); }
            catch (WebException) { if (!https) throw; }
            return Field(raw, "imageUrl");
        }

        internal async Task<string> SupportCreate(string topic, string message,
                                                  string[] attachments, string version)
        {
            var raw = await Send("support/create-thread",
                new { topic, message, attachments, appVersion = version }, true);
            return Field(raw, "thread");
        }

        /// <summary>
        /// The id must be "pip-im-" followed by 32 lowercase hex digits. The service then returns
        /// the image URL, which is checked before download.
        /// </summary>
        internal async Task<byte[]> SupportImage(string id)
        {
            if (!Regex.IsMatch(id ?? "", @"\Apip-im-[0-9a-f]{32}\z"))
                throw new ArgumentException();
            var h = await Send("support/image-url",
                new { id }, true);
            var url = Field(h, "url");
            var home = new Uri(cfg.supportHome);
            Uri image;
            var e2e = Environment.GetEnvironmentVariable("WALLPIP_SUPPORT_E2E");
            // With an https support home, the image URL must be https on the default port, on the
            // same host, with a path under /menodine/.
            if (!Uri.TryCreate(url, UriKind.Absolute, out image) || (
                string.Equals(home.Scheme, "https", StringComparison.OrdinalIgnoreCase) &&
                (image.Scheme != "https" || !image.IsDefaultPort ||
                 !string.Equals(image.Host, home.Host, StringComparison.OrdinalIgnoreCase) ||
                 !image.AbsolutePath.StartsWith("/menodine/", StringComparison.Ordinal)) &&
                (!string.Equals(image.Scheme, "http", StringComparison.OrdinalIgnoreCase) ||
                 !string.Equals(e2e, "1", StringComparison.Ordinal) ||
                 !string.Equals(home.Scheme, "http", StringComparison.OrdinalIgnoreCase) ||
                 home.IsDefaultPort || !home.AbsolutePath.StartsWith(
                     "/menodine/resource/", StringComparison.Ordinal) ||
                 image.Port != home.Port ||
                 !string.Equals(image.Host, home.Host, StringComparison.OrdinalIgnoreCase) ||
                 !image.AbsolutePath.StartsWith(
                     "/menodine/resource/v0.1/wallpip-support-dev/images/",
                     StringComparison.Ordinal))))
                throw new InvalidDataException();
            var request = (HttpWebRequest)WebRequest.Create(image);
            request.Method = "GET"; request.Accept = "image/jpeg"; request.Timeout = 30000;
            // Https image downloads bypass the proxy and use the same public-key pin as uploads.
            if (string.Equals(image.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            {
                request.Proxy = null;
                var pk = Convert.FromBase64String(
                    Environment.GetEnvironmentVariable("WALLPIP_SUPPORT_SPKI_B64") ?? "");
                request.ServerCertificateValidationCallback = (sender, certificate, chain,
                                                               errors) =>
                {
                    if (errors != SslPolicyErrors.None) return false;
                    var remote = SHA256.Create().ComputeHash(certificate.GetPublicKey());
                    return remote.SequenceEqual(pk);
                };
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // Any response whose content type does not start with image/jpeg is rejected
                // before its body is read.
                if (!response.ContentType.StartsWith(
                        "image/jpeg", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException();
                using (var stream = response.GetResponseStream())
                {
                    var memory = new MemoryStream(2);
                    var buffer = new byte[512];
                    for (;;)
                    {
                        // Each read asks for no more than MaxBytes + 1 minus what is held. Reading
                        // stops there, so a result longer than MaxBytes marks a body that was cut
                        // off.
                        var wanted = PipSupportImage.MaxBytes + 1 - (int)memory.Length;
                        var read = stream.Read(buffer, 0,
                            Math.Min(buffer.Length, wanted));
                        if (read == 0) break;
                        memory.Write(buffer, 0, read);
                    }
                    return memory.ToArray();
                }
            }
        }

        internal async Task SupportReply(string thread, string message, string[] attachments)
        {
            await Send("support/reply", new { thread, message, attachments }, true);
        }
        /// <summary>
        /// Returns null unless signed in and unlicensed. A stored "active" status reads as "used"
        /// once the local clock reaches the stored end tick.
        /// </summary>
        internal string TrialState
        {
            get
            {
                if (!SignedIn || !session.Unlicensed) return null;
                if (session.TrialStatus == "active")
                    return (DateTime.UtcNow.Ticks >= session.TrialEndsTicks) ? "used" : "active";
                return session.TrialStatus;
            }
        }
        internal bool TrialRunning
        {
            // True only inside an active trial whose end tick is still ahead of the local clock.
            // TrialLeft returns that remaining gap, or zero otherwise.
            get { return SignedIn && session.Unlicensed && session.TrialStatus == "active" &&
                         DateTime.UtcNow.Ticks < session.TrialEndsTicks; }
        }
        internal TimeSpan TrialLeft
        {
            get { return TrialRunning ? TimeSpan.FromTicks(session.TrialEndsTicks - DateTime.UtcNow.Ticks) : TimeSpan.Zero; }
        }
        /// <summary>
        /// Converts the server's end time into a local tick by adding the server-side remaining
        /// span to the local clock, which avoids depending on local clock skew. For example, endsAt
        /// two hours after serverTime gives an end of now plus two hours.
        /// </summary>
        private void ReadTrial(object value)
        {
            var d = value as IDictionary<string, object>;
            string status = Field(d, "status");
            long ends = 0;
            if (status == "active")
            {
                DateTime e, s;
                if (DateTime.TryParse(Field(d, "endsAt"), CultureInfo.InvariantCulture,
                                      DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out e)
                    && DateTime.TryParse(Field(d, "serverTime"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out s))
                    ends = DateTime.UtcNow.Add(e - s).Ticks;
                else status = "used";
            }
            // Saves only when the status changes or the end moves by more than five seconds, so
            // small per-sync drift in the recomputed end does not rewrite the session.
            if (status != session.TrialStatus || Math.Abs(ends - session.TrialEndsTicks) > TimeSpan.TicksPerSecond * 5)
            {
                session.TrialStatus = status; session.TrialEndsTicks = ends; Save();
            }
        }
        /// <summary>
        /// Reads MachineGuid from the 64-bit HKLM view. Access or IO errors are ignored, and the
        /// machine name joined with the processor count is used instead. The prefixed, trimmed,
        /// lower-cased value is hashed with SHA-256, and the first 16 bytes are returned as 32
        /// lowercase hex characters.
        /// </summary>
        internal static string MachineTrialId()
        {
            string raw = null;
            try
            {
                using (var hive = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    raw = key == null ? null : key.GetValue("MachineGuid") as string;
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            if (string.IsNullOrEmpty(raw))
                raw = Environment.MachineName + "|" + Environment.ProcessorCount;
            using (var sha = SHA256.Create())
            {
                var hashed = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "wallpip-trial|" + raw.Trim().ToLowerInvariant()));
                return BitConverter.ToString(hashed, 0, 16).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Posts an app event and waits up to the given milliseconds. A response that arrives in
        /// time is disposed; wait, HTTP and invalid-operation errors are swallowed so reporting
        /// never throws to the caller.
        /// </summary>
        internal static void ReportFunnelNow(PipServiceConfig cfg, string kind,
                                             int milliseconds)
        {
            if (cfg == null) return;
            try
            {
                using (var request = new HttpRequestMessage(
                    HttpMethod.Post, new Uri(new Uri(cfg.apiBase), "public/app-event")))
                {
                    request.Content = new StringContent(
                        "{\"kind\":\"" + kind + "\",\"platform\":\"windows\"}",
                        Encoding.UTF8, "application/json");
                    var pending = http.SendAsync(request);
                    if (pending.Wait(milliseconds)) pending.Result.Dispose();
                }
            }
            catch (AggregateException) { }
            catch (HttpRequestException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Runs the report off the calling thread with a 3-second wait. Callers do not await it.
        /// </summary>
        internal static async void ReportFunnel(PipServiceConfig cfg, string kind)
        {
            await Task.Run(() => ReportFunnelNow(cfg, kind, 3000));
        }

        /// <summary>
        /// Requires proof of possession and a rights record that PipLicense.IsCurrent accepts,
        /// given the UTC time, the session high-water mark and the estimated server time.
        /// </summary>
        internal bool BaseLicenseCurrent
        {
            get { return proofOfPossession && PipLicense.IsCurrent(rights, Utc, session.HighWater, EstimatedServer); }
        }
        internal string VerifiedPlan { get { return BaseLicenseCurrent ? rights.planCode : null; } }

        /// <summary>
        /// Joins issuer, account and device with '|'.
        /// </summary>
        internal string WallpaperScope
        {
            get { return cfg.issuer + "|" + session.Account + "|" + session.Device; }
        }

        /// <summary>
        /// A 401 also zeroes AccessUntil before revoking. Other statuses revoke without touching
        /// it.
        /// </summary>
        internal void RejectWallpaperAccess(int status)
        {
            if (status == 401) session.AccessUntil = 0;
            Revoke();
        }
        internal async Task<byte[]> WallpaperCatalog()
        {
            return await Download();
        }
        private static string PairKey(KeyValuePair<string,string> pair) { return pair.Key; }
        private static string PairValue(KeyValuePair<string,string> pair) { return pair.Value; }
        private static string Identity(string x) { return x; }
    }
}
