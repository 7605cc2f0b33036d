/*
 * Fetches a wallpaper market's catalog, the user's collection and progress, equips or unequips
 * items by slot, opens checkout orders, and reports lifecycle and usage events to a remote
 * service. RequestMarket, OpenMarketOrder and ReportUsage hold the serial semaphore while they
 * work, so their requests and session updates don't interleave. RequestMarket stores its snapshot
 * in the session, tagged with WallpaperScope, and saves it; later non-GET calls reuse that cached
 * catalog instead of refetching. ReportUsage records sent observations in session fields, so each
 * goes out once per device, or once per device, version and day.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Net.Http; using System.Security.Cryptography; using System.Threading; using System.Threading.Tasks;
namespace PeldaRo {
    internal sealed partial class PipCloud {
        public async Task<MarketSnapshot> RequestMarket(string method, string slot, string sku) {
            await serial.WaitAsync().ConfigureAwait(false);
            try {
                await RefreshAccess().ConfigureAwait(false);
                if (!BaseLicenseCurrent) throw new UnauthorizedAccessException();
                // The cached snapshot counts only if it was stored under the current
                // WallpaperScope; otherwise every part is fetched fresh.
                var cached = session.MarketScope == WallpaperScope ? session.Market : null;
                bool forced = method != "GET";
                // GET always refetches the catalog, while a PUT or DELETE skips it when the cache
                // already holds one.
                var cat = forced && cached != null && cached.catalog != null ? null : await Send("catalog", null, true, null, null, null, default(CancellationToken), null).ConfigureAwait(false);
                var items = cat == null ? cached.catalog : json.ConvertToType<MarketItem[]>(cat["items"]);
                var prog = cached == null ? null : cached.progress;
                // Visits are tracked only with a freshly fetched catalog whose marketRevision is 2
                // or more; otherwise the cached progress is carried over unchanged.
                bool tracksVisits = cat != null && cat.TryGetValue("marketRevision", out var mr) && Convert.ToInt32(mr) >= 2;
                if (tracksVisits && method == "GET") { var v = await Send("me/market/visit", new { }, true, Guid.NewGuid().ToString("N"), null, null, default(CancellationToken), null).ConfigureAwait(false); prog = json.ConvertToType<WinterProgress>(v); }
                Dictionary<string, object> ch;
                // Only these seven slot names reach the server; any other slot throws before a
                // request is made.
                if (method == "GET") { ch = await Send("me/collection", null, true, null, null, null, default(CancellationToken), null).ConfigureAwait(false);
                } else if (Enumerable.Contains(new[] { "POINTER", "VEHICLE", "BODY", "BASE", "HEAD", "NECK", "FACE" }, slot)) {
                    // PUT sends the sku and platform, and any other non-GET method becomes a
                    // bodyless DELETE.
                    ch = await Send("me/equipment/" + slot, method == "PUT" ? new { sku = sku, platform = "windows" } : null, true, Guid.NewGuid().ToString("N"), null, method == "PUT" ? HttpMethod.Put : HttpMethod.Delete, default(CancellationToken), null).ConfigureAwait(false);
                } else throw new InvalidDataException("Equipment slot");
                // An equipment response missing items or equipped, or missing legacyItems with no
                // cache to borrow them from, is replaced by a full collection fetch.
                if (forced && (ch == null || !ch.ContainsKey("items") || !ch.ContainsKey("equipped") || (!ch.ContainsKey("legacyItems") && cached == null))) {
                    ch = await Send("me/collection", null, true, null, null, null, default(CancellationToken), null).ConfigureAwait(false);
                }
                var coll = json.ConvertToType<MarketCollection>(ch);
                // Cached legacy items are kept only for skus still in the collection. Legacy items
                // from the response are appended to the catalog, and grouping by sku keeps the
                // first entry, so a catalog item wins over a legacy item with the same sku.
                if (forced && coll != null && coll.items != null && coll.legacyItems == null && cached != null && cached.collection != null && cached.collection.legacyItems != null) coll.legacyItems = cached.collection.legacyItems.Where(p => coll.items.Contains(p.sku)).ToArray();   if (ch.TryGetValue("legacyItems", out var leg) && leg != null) { var merged = items.Concat(json.ConvertToType<MarketItem[]>(leg)).GroupBy(p => p.sku).Select(g => g.First()).ToArray(); items = merged; }   if (coll == null || coll.items == null || coll.equipped == null || items == null) throw new InvalidDataException("Incomplete market response");
                // A rights revision newer than the session's triggers a device-key proof to get a
                // fresh license JWS, which is validated before the snapshot is stored.
                if (ch.ContainsKey("rightsRevision") && Convert.ToInt64(ch["rightsRevision"]) > session.Revision) { using (var key = DeviceKey(false)) { var c = Field(await ProveDevice(key, "offline").ConfigureAwait(false), "licenseJws"); Validate(c, true); } }
                // Companions come from the cache when the catalog was skipped, and are an empty
                // array when a fresh catalog has none.
                var snap = new MarketSnapshot { catalog = items, collection = coll, progress = prog, companions = cat == null ? cached.companions : (cat.TryGetValue("companions", out var comp) ? json.ConvertToType<MarketItem[]>(comp) : new MarketItem[0]) };
                session.Market = snap; session.MarketScope = WallpaperScope; Save();
                return snap;
            } finally { serial.Release(); }
        }
        public async Task<Uri> OpenMarketOrder(MarketItem selected, string key, string method) {
            await serial.WaitAsync().ConfigureAwait(false);
            try {
                if (!BaseLicenseCurrent || !SandboxCheckout) throw new UnauthorizedAccessException();
                await RefreshAccess().ConfigureAwait(false);
                var cat = await Send("catalog", null, true, null, null, null, default(CancellationToken), null).ConfigureAwait(false);
                var list = new List<MarketItem>();
                foreach (var name in new[] { "items", "companions" }) { if (cat.TryGetValue(name, out var part) && part != null) list.AddRange(json.ConvertToType<MarketItem[]>(part)); }
                // The selection must match exactly one offer across items and companions; zero or
                // several matches throw, so no order is placed against an offer that differs from
                // the one selected.
                var matches = list.Where(p => SameCheckoutOffer(selected, p)).ToArray();
                if (matches.Length != 1 || !SameCheckoutOffer(selected, matches[0])) throw new InvalidDataException("Offer changed");
                var order = await Send("orders", OrderBody(matches[0].offerId, method), true, key, null, null, default(CancellationToken), null).ConfigureAwait(false);
                var field = Field(order, "checkoutUrl");
                var sandbox = SandboxOrderUrl(field);
                return sandbox;
            } finally { serial.Release(); }
        }
        /// <summary>
        /// This method takes no serial lock, so it can run alongside the locked calls.
        /// </summary>
        public async Task AppLifecycle(string kind, string version, CancellationToken stop) {
            stop.ThrowIfCancellationRequested();
            await Send("me/telemetry", new { service = true, kind = kind, device = DeviceId, version = version, arch = "x64" }, true, null, null, null, stop, 204).ConfigureAwait(false);
        }
        public async Task<bool> ReportUsage(CancellationToken stop) {
            if (!MeasurementStaging(cfg)) return false;
            await serial.WaitAsync(stop).ConfigureAwait(false);
            try {
                stop.ThrowIfCancellationRequested();
                // Without a signed-in, attached, licensed device and an unexpired access token,
                // nothing is sent and false is returned.
                if (!SignedIn || DeviceDetached || !BaseLicenseCurrent || rights.deviceId != DeviceId || string.IsNullOrEmpty(session.Access) || session.AccessUntil <= Utc) return false;
                var ver = typeof(PipCloud).Assembly.GetName().Version.ToString(3);
                // The day comes from the later of the local clock and EstimatedServer, so a
                // lagging local clock can't make the day repeat; the key reads
                // device/major.minor.build/yyyyMMdd.
                var date = DateTimeOffset.FromUnixTimeSeconds(Math.Max(Utc, EstimatedServer)).UtcDateTime.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                var seenKey = DeviceId + "/" + ver + "/" + date;
                bool completed = false;
                // Each observation is saved right after it is sent, so if the second fails the
                // first still won't be resent.
                if (session.MeasurementFirst != DeviceId) { await ReportObservation("first_launch", ver, stop).ConfigureAwait(false); session.MeasurementFirst = DeviceId; Save(); completed = true; }
                if (session.MeasurementSeen != seenKey) { await ReportObservation("app_seen", ver, stop).ConfigureAwait(false); session.MeasurementSeen = seenKey; Save(); completed = true; }
                // True means at least one observation was sent during this call.
                return completed;
            } finally { serial.Release(); }
        }
    }
}
