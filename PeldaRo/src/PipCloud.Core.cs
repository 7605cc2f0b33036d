/*
 * Holds one profile's account: a session record kept on disk under DPAPI, the licence claims
 * verified this run, a per-installation CNG signing key, and the HTTP requests to the service. The
 * constructor loads the record and checks any stored licence. Tokens, Validate, Revoke and
 * ForgetLogin change the session, and Save writes it whole after raising its high-water time.
 * Grants are judged against the later of wall time and a server-time estimate counted on a
 * monotonic stopwatch, so setting the clock back does not stretch them. Request sequences run one
 * at a time through Serial, which lets the same async flow enter again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PeldaRo
{
    internal sealed partial class PipCloud
    {
        internal const string StarSku = "winter.cursor.wishing-star";
        // SHA-256 of the private pointer.png and click.png of StarSku, in that order.
        internal static readonly string[] starDigests = new string[2];
        /// <summary>
        /// Shared by every instance; Send uses HttpWebRequest with its own time limit, so this
        /// 30-second timeout does not govern it.
        /// </summary>
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Started once per process; EstimatedServer and Validate read whole elapsed seconds from
        /// it, which changes to the system clock do not affect.
        /// </summary>
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Extra DPAPI entropy: the account file unprotects only with these same bytes and under
        /// the same Windows user.
        /// </summary>
        static readonly byte[] SessionEntropy = Encoding.UTF8.GetBytes("wallpip-session");

        readonly PipServiceConfig cfg;
        readonly Serial serial = new Serial();
        readonly string email, path;
        /// <summary>
        /// The persisted record; each change that must outlive the run is followed by Save.
        /// </summary>
        PipSession session;
        /// <summary>
        /// Validate sets rights and proofOfPossession together, and Revoke clears them together;
        /// Owns needs both.
        /// </summary>
        PipClaims rights;
        bool proofOfPossession;
        /// <summary>
        /// serverAt is the iat of the last fresh licence and serverTick the stopwatch second it
        /// arrived; a serverAt of zero means there is no estimate yet.
        /// </summary>
        long serverAt, serverTick;
        /// <summary>
        /// parcel holds the card id of the gift now offered, set by SetVisited and compared by
        /// RecordGiftReference against the stored claim.
        /// </summary>
        string day, parcel, deadline, replayedDay;
        long policyAnchor, policyTick;
        PremiumGift nextGift, pendingGift;
        bool pendingGiftMatched;

        internal static string Locale { get; set; }
        /// <summary>
        /// Cleared by ForgetLogin along with the tokens.
        /// </summary>
        internal string Challenge { get; private set; }

        /// <summary>
        /// The account of one profile, kept in data\accounts\{profile}.bin under DPAPI.
        /// </summary>
        internal PipCloud(PipServiceConfig cfg, string data, string profile, string email)
        {
            if (cfg == null) throw new ArgumentNullException("cfg");
            // The profile becomes a file name, so an empty name or any character invalid in a file
            // name is rejected before a path is built.
            if (string.IsNullOrEmpty(profile) || profile.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Profile");
            this.cfg = cfg; this.email = email; Profile = profile;
            string folder = Path.Combine(data, "accounts");
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, profile + ".bin");
            // An existing file is unprotected for the current user with SessionEntropy and parsed
            // as JSON; a decryption or parse failure escapes the constructor. A missing file
            // starts an empty session.
            session = File.Exists(path)
                ? json.Deserialize<PipSession>(Encoding.UTF8.GetString(ProtectedData.Unprotect(
                      File.ReadAllBytes(path), SessionEntropy, DataProtectionScope.CurrentUser)))
                : new PipSession();
            // Deserialize yields null for a file holding the JSON literal null. If the stored
            // licence fails to verify, it stays in the file but grants nothing this run, since
            // Owns needs proofOfPossession.
            if (session == null) throw new InvalidDataException("Account file");
            // A stored licence counts only while it still verifies against this device's key.
            if (!string.IsNullOrEmpty(session.Token))
                try { Validate(session.Token, false); }
                catch (Exception) { rights = null; proofOfPossession = false; }
        }

        /// <summary>
        /// Signing in needs both a refresh token and an account id; an access token alone is not
        /// enough.
        /// </summary>
        internal bool SignedIn { get { return !string.IsNullOrEmpty(session.Refresh) && !string.IsNullOrEmpty(session.Account); } }
        internal string DeviceId { get { return session.Device; } }
        internal bool DeviceDetached { get { return session.DeviceDetached; } }
        /// <summary>
        /// Never null, so callers can enumerate it without a check.
        /// </summary>
        internal string[] Cards { get { return session.Cards ?? new string[0]; } }
        /// <summary>
        /// Needs a licence verified against this device's key this run, then passes the claims,
        /// wall time, the high-water mark and the server estimate to PipLicense.Allows.
        /// </summary>
        internal bool Owns { get { return proofOfPossession && PipLicense.Allows(rights, Utc, session.HighWater, EstimatedServer); } }
        internal bool SandboxCheckout { get { return cfg.sandboxCheckout; } }
        internal static bool MeasurementStaging(PipServiceConfig config) { return config != null && config.measurementStaging; }
        /// <summary>
        /// Whole Unix seconds from the system clock, which the user can change; HighWater and
        /// EstimatedServer guard against that.
        /// </summary>
        static long Utc { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        // Server time projected from the last licence issued to this run on the monotonic clock.
        long EstimatedServer { get { return serverAt == 0 ? 0 : serverAt + (long)clock.Elapsed.TotalSeconds - serverTick; } }

        internal bool LeaseOwns(string sku)
        {
            if (string.IsNullOrEmpty(sku) || !BaseLicenseCurrent) return false;
            // Permanent items are checked first; temporary grants are looked at only when the sku
            // is not among them.
            if (rights.items != null && Array.IndexOf(rights.items, sku) >= 0) return true;
            // Taking the later of the two clocks stops a wound-back clock from reviving a grant.
            // Example: a grant ending at 1000, Utc 900 and an estimate of 1005 give now 1005, so
            // it is not owned.
            long now = Math.Max(Utc, EstimatedServer);
            // expiresAt is parsed with invariant culture and taken as UTC when it has no offset; a
            // null grant or an unparseable date grants nothing.
            return rights.temporaryItems != null && rights.temporaryItems.Any(grant => grant != null && grant.sku == sku &&
                DateTimeOffset.TryParse(grant.expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var until) &&
                now < until.ToUnixTimeSeconds());
        }

        internal static string Field(IDictionary<string, object> data, string name)
        {
            object value;
            // A null map, a missing key and a non-string value all give null.
            return data != null && data.TryGetValue(name, out value) ? value as string : null;
        }

        void Save()
        {
            if (path == null) return;
            // Every save raises HighWater to the latest time known, so the mark only grows.
            session.HighWater = Math.Max(session.HighWater, Math.Max(Utc, EstimatedServer));
            byte[] envelope = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(session)),
                                                    SessionEntropy, DataProtectionScope.CurrentUser);
            // The new bytes go to a separate file first, so the account file is only ever replaced
            // whole; the unique name keeps two writers off the same temporary file.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, envelope);
                // Replace needs the destination to exist, so the first save moves instead; the
                // finally removes the temporary file if either step left it behind.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        // Verifies an offline licence for this account, device and device key. A fresh one from
        // the service also moves the stored revision, issue time and server clock forward.
        void Validate(string jws, bool fresh)
        {
            string thumb;
            // The key is opened but never created here, so an installation without one throws
            // PipDeviceKeyError; the key is disposed once its thumbprint is taken.
            using (var key = DeviceKey(false)) thumb = PipJwk.From(key).Thumbprint();
            // Binds the token to the stored account, device, this key's thumbprint and the stored
            // revision and server anchor; when Verify throws, rights is left as it was.
            PipClaims claims = PipLicense.Verify(jws, cfg, session.Account, session.Device, thumb,
                                                 session.Revision, session.ServerAnchor);
            rights = claims; proofOfPossession = true;
            // Reloading a stored licence leaves the anchors alone; only a reply from the service
            // moves them.
            if (!fresh) return;
            session.Token = jws; session.Revision = claims.rightsRevision; session.ServerAnchor = claims.iat;
            // EstimatedServer counts on from iat: an iat of 5000 stored at tick 120 gives 5060 at
            // tick 180.
            serverAt = claims.iat; serverTick = (long)clock.Elapsed.TotalSeconds;
        }

        void Revoke()
        {
            // Drops the licence from memory and disk but keeps the account and tokens.
            rights = null; proofOfPossession = false; session.Token = null;
            ClearGift();
            Save();
        }

        void ForgetLogin()
        {
            // Clearing Refresh and Account makes SignedIn false; Revoke then saves the cleared
            // session.
            session.Access = session.Refresh = session.Account = session.Device = null;
            session.AccessUntil = 0; Challenge = null;
            ClearPending();
            Revoke();
        }

        // Takes the tokens of a sign-in (refreshed false) or of a token refresh (refreshed true).
        void Tokens(Dictionary<string, object> auth, bool refreshed)
        {
            object nested, life, who;
            // The tokens may be nested under a session object; when they are not, or session is
            // not an object, the top level is read.
            IDictionary<string, object> tokens = auth != null && auth.TryGetValue("session", out nested) &&
                nested is IDictionary<string, object> ? (IDictionary<string, object>)nested : auth;
            string access = Field(tokens, "accessToken"), refresh = Field(tokens, "refreshToken");
            // An access token and an expiresIn value are needed in both cases; a null auth fails
            // here on the missing access token.
            if (string.IsNullOrEmpty(access) || !tokens.TryGetValue("expiresIn", out life) || life == null)
                throw new InvalidDataException("Tokens");
            if (!refreshed)
            {
                auth.TryGetValue("account", out who);
                // The account id is tried as a string, then as the id of an object, then as a
                // top-level accountId.
                string account = who as string ?? Field(who as IDictionary<string, object>, "id") ?? Field(auth, "accountId");
                if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(refresh)) throw new InvalidDataException("Tokens");
                // Another account's device and licence are never carried over.
                if (session.Account != null && session.Account != account)
                {
                    // The device goes too, and Revoke saves before the new account is written.
                    session.Device = null; ClearPending(); Revoke();
                }
                session.Account = account;
            }
            session.Access = access;
            // A refresh reply without a new refresh token keeps the old one.
            if (!string.IsNullOrEmpty(refresh)) session.Refresh = refresh;
            // expiresIn counts seconds from now: now 1000 with expiresIn 3600 gives AccessUntil
            // 4600.
            session.AccessUntil = Utc + Convert.ToInt64(life, CultureInfo.InvariantCulture);
        }

        async Task RefreshAccessCore()
        {
            // Saves only when EnsureAccess actually replaced the access token.
            string before = session.Access;
            await EnsureAccess();
            if (session.Access != before) Save();
        }

        // The device's P-256 signing key, named after this installation and never exported.
        CngKey DeviceKey(bool create)
        {
            // A CryptographicException from the key store is wrapped as PipDeviceKeyError, so
            // callers handle one type; a PipDeviceKeyError passes through unwrapped.
            try
            {
                // The installation id is made once and saved at once, so the key name stays the
                // same across runs.
                if (string.IsNullOrEmpty(session.Installation))
                {
                    if (!create) throw new PipDeviceKeyError("No device key");
                    session.Installation = Guid.NewGuid().ToString();
                    Save();
                }
                string name = "Wallpip-" + session.Installation;
                if (CngKey.Exists(name)) return CngKey.Open(name);
                if (!create) throw new PipDeviceKeyError("No device key");
                // Reached only when create is true; the key is limited to signing and cannot be
                // exported from the store.
                return CngKey.Create(CngAlgorithm.ECDsaP256, name, new CngKeyCreationParameters {
                    ExportPolicy = CngExportPolicies.None, KeyUsage = CngKeyUsages.Signing });
            }
            catch (PipDeviceKeyError) { throw; }
            catch (CryptographicException error) { throw new PipDeviceKeyError("Device key", error); }
        }

        async Task SyncCore()
        {
            await Session();
            // Refresh runs only when the session step leaves a licence that Owns accepts.
            if (!Owns) return;
            await Refresh();
        }

        Task<bool> ClaimCore(string utcDay) { return ClaimGiftAsync(utcDay); }
        Task AdoptGoogleCore(Dictionary<string, object> auth) { return Link(auth); }

        static bool Base64Url(string text, out byte[] data)
        {
            // Only these two decode failures become false; any other exception from Decode
            // propagates.
            try { data = PipLicense.Decode(text); return true; }
            catch (InvalidDataException) { }
            catch (FormatException) { }
            data = null;
            return false;
        }

        object OrderBody(string offerId, string method)
        {
            return new { offerId, paymentMethod = method, platform = "windows" };
        }

        Uri SandboxOrderUrl(string url)
        {
            Uri checkout;
            // A checkout address is accepted only in sandbox mode, only as absolute https and only
            // without user info; anything else throws.
            if (!SandboxCheckout || !Uri.TryCreate(url, UriKind.Absolute, out checkout) ||
                checkout.Scheme != Uri.UriSchemeHttps || checkout.UserInfo.Length != 0)
                throw new InvalidDataException("Checkout address");
            return checkout;
        }

        static bool SameCheckoutOffer(MarketItem chosen, MarketItem fresh)
        {
            // The offer still matches only when sku, offer id, price amount and currency are
            // unchanged and the fresh copy is purchasable; a null on either side fails.
            return chosen != null && fresh != null && !string.IsNullOrEmpty(fresh.offerId) &&
                   chosen.sku == fresh.sku && chosen.offerId == fresh.offerId &&
                   fresh.accessStatus == "PURCHASABLE" && chosen.price != null && fresh.price != null &&
                   chosen.price.amountMinor == fresh.price.amountMinor && chosen.price.currency == fresh.price.currency;
        }

        Task ReportObservation(string kind, string version, CancellationToken stop)
        {
            return Send("me/telemetry", new { service = false, kind, device = DeviceId, version, arch = "x64" },
                        true, null, null, null, stop, 204);
        }

        byte[] CachedPrivateFile(string scope, int length, string digest)
        {
            // Cached art sits beside the account file, named by its digest, and is protected with
            // the scope string as entropy, so only the same scope reads it back.
            if (path == null || digest == null) return null;
            try
            {
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path + "." + digest + ".art"),
                                                       Encoding.UTF8.GetBytes(scope), DataProtectionScope.CurrentUser);
                // The plain bytes are returned only when length and SHA-256 both match; a missing
                // file, another user or another scope all give null.
                return MatchesPrivateArt(plain, length, digest) ? plain : null;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (CryptographicException) { }
            return null;
        }

        static bool MatchesPrivateArt(byte[] data, int length, string digest)
        {
            if (data == null || data.Length != length || digest == null) return false;
            // BitConverter writes uppercase hex with hyphens; the hyphens are dropped and the
            // comparison ignores case, so a lowercase digest matches.
            using (var sha = SHA256.Create())
                return string.Equals(BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""), digest,
                                     StringComparison.OrdinalIgnoreCase);
        }

        // A request sent through HttpWebRequest with a whole-request limit in seconds; raw hands
        // back the response unread.
        async Task<object> Send(string route, object body, bool authenticated, string idem,
            Dictionary<string, string> headers, HttpMethod method, CancellationToken cancel, int seconds, bool raw)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(cfg.apiBase), route));
            // With no method given, a body means POST and no body means GET.
            request.Method = (method ?? (body == null ? HttpMethod.Get : HttpMethod.Post)).Method;
            // Both limits are in milliseconds: seconds 15 gives 15000.
            request.Timeout = request.ReadWriteTimeout = seconds * 1000;
            // Redirects are not followed, so the bearer token goes only to the address built from
            // apiBase.
            request.AllowAutoRedirect = false;
            if (authenticated) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + session.Access;
            if (idem != null) request.Headers["Idempotency-Key"] = idem;
            if (headers != null) foreach (var pair in headers) request.Headers[pair.Key] = pair.Value;
            // Cancelling aborts the request, which ends a pending stream or response await with an
            // exception.
            using (cancel.Register(request.Abort))
            {
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
                    request.ContentType = "application/json";
                    using (var stream = await request.GetRequestStreamAsync()) await stream.WriteAsync(bytes, 0, bytes.Length);
                }
                var response = (HttpWebResponse)await request.GetResponseAsync();
                // With raw the caller owns the response and must dispose of it.
                if (raw) return response;
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    // An empty body gives null, which callers indexing the result must allow for.
                    return string.IsNullOrEmpty(text) ? null : json.Deserialize<Dictionary<string, object>>(text);
                }
            }
        }

        sealed class GiftRecord { internal string Day, ExpiresAt, CardId, IdempotencyKey; }

        // The body of cards/gifts: {"gifts":[{day, expiresAt, cardId, idempotencyKey}]}, all of one day.
        static GiftRecord[] ReadActiveGifts(byte[] data)
        {
            // A body that is not JSON throws here; a missing or non-list gifts member gives no
            // records.
            var parsed = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
            object gifts;
            var items = parsed != null && parsed.TryGetValue("gifts", out gifts) ? gifts as IList : null;
            var records = new List<GiftRecord>();
            foreach (object item in items ?? new object[0])
            {
                var entry = item as IDictionary<string, object>;
                var record = new GiftRecord { Day = Field(entry, "day"), ExpiresAt = Field(entry, "expiresAt"),
                                              CardId = Field(entry, "cardId"), IdempotencyKey = Field(entry, "idempotencyKey") };
                // Each record needs a valid card, a key without '|', a day and an expiry, and must
                // share day and expiry with the first; one bad entry rejects the whole list.
                if (!ValidCard(record.CardId) || string.IsNullOrEmpty(record.IdempotencyKey) ||
                    record.IdempotencyKey.IndexOf('|') >= 0 || record.Day == null || record.ExpiresAt == null ||
                    records.Count > 0 && (record.Day != records[0].Day || record.ExpiresAt != records[0].ExpiresAt))
                    throw new InvalidDataException("Gift record");
                records.Add(record);
            }
            return records.ToArray();
        }

        // Reads an HTTP Date header; without one the moment stays at now.
        static bool ParseGiftMoment(string header, long now, out long moment)
        {
            DateTimeOffset parsed;
            // moment holds now before parsing, so it is usable even on false; the r pattern is the
            // RFC 1123 form used by HTTP dates.
            moment = now;
            if (!DateTimeOffset.TryParseExact(header, "r", CultureInfo.InvariantCulture,
                                              DateTimeStyles.AssumeUniversal, out parsed)) return false;
            moment = parsed.ToUnixTimeSeconds();
            return true;
        }

        sealed class PremiumGift
        {
            internal string Source;

            internal static void FromRecords(GiftRecord[] records, long acquired, long expires, long after, out PremiumGift gift)
            {
                // No records, or after at or past expires, gives no gift; otherwise the first
                // record's card becomes the source.
                gift = records.Length == 0 || after >= expires ? null
                    : new PremiumGift { Source = records[0].CardId };
            }
        }

        void SetVisited(bool offered, string source)
        {
            // An offered gift becomes the current parcel; otherwise the gift state is cleared.
            if (offered) parcel = source; else ClearGift();
        }

        // A claim the service already settled stays pending only while its gift is still offered
        // and its deadline is ahead.
        bool RecordGiftReference()
        {
            if (session.ClaimDay == null) return false;
            // replayedDay is set whenever a claim is stored, even when this returns false.
            replayedDay = session.ClaimDay;
            // The claim must name the card now offered and have a deadline later than both wall
            // time and the server estimate.
            return session.ClaimId == parcel && session.ClaimDeadline != null &&
                   Timestamp(session.ClaimDeadline) > Math.Max(Utc, EstimatedServer);
        }

        static class Info
        {
            /// <summary>
            /// Major.minor.build of the assembly version, read once on first use.
            /// </summary>
            internal static readonly string Version = typeof(PipCloud).Assembly.GetName().Version.ToString(3);
        }

        // One request sequence at a time; a flow that already holds it may enter again, as the
        // locked members call RefreshAccess and each other.
        sealed class Serial
        {
            /// <summary>
            /// Depth counts one flow's nested entries; the semaphore is released only when it falls
            /// back to zero.
            /// </summary>
            sealed class Hold { internal int Depth; }
            readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
            readonly AsyncLocal<Hold> owner = new AsyncLocal<Hold>();

            internal Task WaitAsync(CancellationToken cancel = default(CancellationToken))
            {
                Hold held = owner.Value;
                // Entering again only raises the depth and completes at once, without touching the
                // semaphore.
                if (held != null && held.Depth > 0) { held.Depth++; return Task.CompletedTask; }
                held = new Hold();
                // WaitAsync is not an async method, so this assignment lands in the caller's
                // execution context and later calls in that flow see the Hold.
                owner.Value = held;
                return Enter(held, cancel);
            }

            async Task Enter(Hold held, CancellationToken cancel)
            {
                // If the wait is cancelled, Depth stays 0 and a later Release does nothing.
                await gate.WaitAsync(cancel).ConfigureAwait(false);
                held.Depth = 1;
            }

            internal void Release()
            {
                Hold held = owner.Value;
                // A Release without a held gate does nothing. Example: Wait, Wait, Release,
                // Release moves Depth through 1, 2, 1, 0, and only the last Release frees the
                // semaphore.
                if (held != null && held.Depth > 0 && --held.Depth == 0) gate.Release();
            }
        }
    }
}
