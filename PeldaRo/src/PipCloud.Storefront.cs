/*
 * Reads storefront offers and plan lists, opens checkout orders and fetches art packs tied to a
 * leased SKU. Methods that need signed-in state wait on the shared `serial` semaphore and release
 * it in `finally`, so they run one at a time. They call RefreshAccess before an authenticated
 * Send. ReadPlans and CryptoAvailable query the public storefront without the semaphore. Art reads
 * check LeaseOwns before and after downloading and return null if ownership has lapsed meanwhile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PeldaRo
{
    internal sealed partial class PipCloud {
        public async Task<MarketPrice> ReadUpgradePrice() {
            await serial.WaitAsync();
            try {
                await RefreshAccess();
                var storefront = await Send("plans", null, true, null, null, null, CancellationToken.None);
                // A missing response, missing "offers" key or null offers value all give null
                // rather than an exception.
                if (storefront == null || !storefront.TryGetValue("offers", out var offersValue) || offersValue == null) return null;
                // The first offer whose "upgrade" entry is the boolean true wins. A missing
                // "amountMinor" key throws, and Convert.ToInt32 accepts any numeric type the JSON
                // produced.
                foreach (var item in offersValue as IEnumerable)
                    if (item is IDictionary<string, object> offer && offer.TryGetValue("upgrade", out var upgradeValue) && upgradeValue is bool upgrade && upgrade)
                        return new MarketPrice { amountMinor = Convert.ToInt32(offer["amountMinor"]), currency = Field(offer, "currency") };
                return null;
            } finally { serial.Release(); }
        }
        public async Task<StorePlan[]> ReadPlans() {
            var storefront = await Send("public/storefront", null, false, null, null, null, CancellationToken.None);
            // Unlike ReadUpgradePrice, a missing plan list throws InvalidDataException instead of
            // returning null.
            if (storefront == null || !storefront.TryGetValue("plans", out var plansValue) || plansValue == null) throw new InvalidDataException("Storefront");
            var raw = json.ConvertToType<StorePlan[]>(plansValue);
            // Only "plan.one" and "plan.three" are kept, sorted ascending by deviceLimit; plans
            // with limits 3 and 1 come back as [1, 3].
            return raw.Where(p => p != null && (p.offerId == "plan.one" || p.offerId == "plan.three")).OrderBy(p => p.deviceLimit).ToArray();
        }

        public async Task<Uri> OpenPlanOrder(string offerId, string key, string method) {
            // The offer id is validated before waiting on the semaphore, so a bad id fails without
            // queuing behind other calls.
            if (offerId != "plan.one" && offerId != "plan.three" && offerId != "plan.upgrade") throw new ArgumentException("Plan offer");
            await serial.WaitAsync();
            try {
                // Sign-in and sandbox state are checked inside the lock, so they cannot change
                // between the check and the order request.
                if (!SignedIn || !SandboxCheckout) throw new UnauthorizedAccessException();
                await RefreshAccess();
                var order = await Send("orders", OrderBody(offerId, method), true, key, null, null, CancellationToken.None);
                return SandboxOrderUrl(Field(order, "checkoutUrl"));
            } finally { serial.Release(); }
        }

        // The keeper pack falls back to its rig archive when the clip cannot be read.
        internal async Task<byte[]> ReadPrivateRig(string sku, bool offline) {
            await serial.WaitAsync();
            try {
                if (!LeaseOwns(sku)) return null;
                // "rig.zip" is only a default: both known SKUs switch to "clip.zip", and any other
                // SKU returns null.
                string f = "rig.zip";
                int bytes;
                string digest;
                switch (sku) {
                    case "winter.plow.northern-express":
                        bytes = 746307;
                        digest = "f505f4f8029cacde2c8c3b9446961e339ff255ba60e32bcda472d0e2f7cc566c";
                        f = "clip.zip";
                        break;
                    case "winter.snowman.winter-keeper":
                        bytes = 4868089;
                        digest = "8a152dbe81b781d1805f99ea18fb1fa7357ea16a96db7eca8203dfcf36b4e7ec";
                        f = "clip.zip";
                        break;
                    default:
                        return null;
                }
                var data = await GetArtAsync(sku, f, "application/zip", bytes, digest, offline);
                // The second download runs only for the winter-keeper SKU, only when the clip came
                // back null, and only if the lease is still held.
                if (data == null && sku == "winter.snowman.winter-keeper" && LeaseOwns(sku))
                    data = await GetArtAsync(sku, "rig.zip", "application/zip", 1177627, "f0525936af6dd622d1ddd4d902ee6c9ccaba3e78820c69db947e88c6ad920649", offline);
                // Ownership is checked a final time so data fetched during a lapsed lease is not
                // returned.
                return LeaseOwns(sku) ? data : null;
            } finally { serial.Release(); }
        }

        internal async Task<byte[][]> ReadStarArt(bool offline) {
            await serial.WaitAsync();
            try {
                if (!LeaseOwns(StarSku)) return null;
                byte[][] files = new byte[2][];
                for (int i = 0; i < 2; i++) {
                    // Each file's network, cancellation, IO and access errors are swallowed,
                    // leaving that slot null.
                    try { files[i] = await GetArtAsync(StarSku, i == 0 ? "pointer.png" : "click.png", "image/png", i == 0 ? 35216 : 13985, PipCloud.starDigests[i], offline); }
                    catch (HttpRequestException) { } catch (TaskCanceledException) { } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    // The pointer image is required, so a failed first read returns null; a failed
                    // click image leaves files[1] null and is still returned.
                    if (i == 0 && files[0] == null) return null;
                }
                // Ownership is checked again after the reads, as in ReadPrivateRig.
                return LeaseOwns(StarSku) ? files : null;
            } finally { serial.Release(); }
        }

        public async Task<bool> CryptoAvailable() {
            var storefront=await Send("public/storefront",null,false,null,null,null,CancellationToken.None);
            object paymentMethods;
            // The result is true only when "paymentMethods" is exactly a Dictionary<string,
            // object> holding a boolean true under "crypto"; any other shape gives false.
            return storefront!=null && storefront.TryGetValue("paymentMethods",out paymentMethods) && paymentMethods is Dictionary<string,object> methods && methods.TryGetValue("crypto",out object crypto) && crypto is bool cryptoAvailable && cryptoAvailable;
        }
    }
}
