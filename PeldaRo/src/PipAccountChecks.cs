/*
 * Runs self-checks for the Pip features and throws on the first broken rule, starting with the
 * wish deck and visit preferences. It then signs offline licenses with a fresh ES256 key and feeds
 * them to PipLicense under matching and mismatched expectations. Last, it checks the bundled
 * postcard list and art. Verify reports a failed rule, and Reject asserts that a call fails. The
 * license checks share one claims object that the issue closure re-signs, so they depend on the
 * order in which that object is mutated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace PeldaRo
{
    static class PipAccountChecks
    {
        /// <summary>
        /// Every failure uses InvalidDataException, which Reject also counts as a refusal, so a
        /// Verify failing inside a Reject call reads as a correct rejection.
        /// </summary>
        static void Verify(bool ok, string rule) { if (!ok) throw new System.IO.InvalidDataException("Pip account: " + rule); }
        /// <summary>
        /// Passes only when the call throws InvalidDataException or CryptographicException; a
        /// normal return is an error, and any other exception type propagates.
        /// </summary>
        static void Reject(Action call) {
            try { call(); } catch (System.IO.InvalidDataException) { return; } catch (CryptographicException) { return; }
            throw new InvalidOperationException("Accepted a mismatched Pip license");
        }
        public static void Run() {
            CheckWishes();
            CheckVisitPreferences();
            var json = new JavaScriptSerializer(); PipJwk key; PipClaims claims; PipClaims freeClaims;
            // The header kid "unit" must match the issuerKeys entry holding this key's JWK, or no
            // license built here could verify.
            using (var signer = new ECDsaCng(256) { HashAlgorithm = CngAlgorithm.Sha256 }) {
                key = PipJwk.From(signer.Key);
                var cfg = new PipServiceConfig { issuer = "issuer", audience = "desktop", issuerKeys = new Dictionary<string, PipJwk> { { "unit", key } } };
                claims = new PipClaims { iss = "issuer", aud = "desktop", sub = "account-A", deviceId = "device-A",
                    cnf = new Dictionary<string, string> { { "jkt", "thumb-A" } }, iat = 10000, nbf = 10000, exp = 1219600,
                    rightsRevision = 3, planCode = "PLAN_1", items = new [] { "winter.companion.pip" } };
                // Captures claims by reference, so each call signs whatever the claims hold at
                // that moment; the ECDSA signature covers the ASCII "header.payload" string.
                Func<string> issue = () => {
                    var part = PipLicense.Encode(Encoding.UTF8.GetBytes(json.Serialize(new { alg = "ES256", typ = "offline-license+jwt", kid = "unit" }))) + "."
                        + PipLicense.Encode(Encoding.UTF8.GetBytes(json.Serialize(claims)));
                    return part + "." + PipLicense.Encode(signer.SignData(Encoding.ASCII.GetBytes(part)));
                };
                var signed = issue();
                // The original exp is iat plus 1209600 (10000 + 1209600 = 1219600), exactly
                // fourteen days.
                var accepted = PipLicense.Verify(signed, cfg, "account-A", "device-A", "thumb-A", 3, 10000);
                Verify(PipLicense.Allows(accepted, 10001, 10000, 10000), "offline access");
                // Access is expected to end at exp itself, and to be refused when the third
                // argument (11000) is later than the current time 10001.
                Verify(!PipLicense.Allows(accepted, accepted.exp, 0, 0) && !PipLicense.Allows(accepted, 10001, 11000, 10000), "expiry and rollback");
                // Changing any one of account, device, thumbprint or revision 3 to 4 must make
                // Verify fail.
                Reject(() => PipLicense.Verify(signed, cfg, "account-B", "device-A", "thumb-A", 3, 0));
                Reject(() => PipLicense.Verify(signed, cfg, "account-A", "device-B", "thumb-A", 3, 0));
                Reject(() => PipLicense.Verify(signed, cfg, "account-A", "device-A", "thumb-B", 3, 0));
                Reject(() => PipLicense.Verify(signed, cfg, "account-A", "device-A", "thumb-A", 4, 0));
                // Swapping the first signature character between 'A' and 'B' alters the signature
                // bytes while leaving the header and payload intact.
                var boundary = signed.LastIndexOf('.') + 1;
                Reject(() => PipLicense.Verify(signed.Substring(0, boundary) + (signed[boundary] == 'A' ? "B" : "A") + signed.Substring(boundary + 1), cfg, "account-A", "device-A", "thumb-A", 3, 0));
                // From here the claims carry plan PLAN_2 and no items. Such a license must still
                // verify and pass IsCurrent, but must not pass Allows.
                claims.planCode = "PLAN_2"; claims.items = new string[0];
                freeClaims = PipLicense.Verify(issue(), cfg, "account-A", "device-A", "thumb-A", 3, 0);
                Verify(PipLicense.IsCurrent(freeClaims, 10001, 10000, 10000), "base wallpapers with no paid companion");
                Verify(!PipLicense.IsCurrent(freeClaims, freeClaims.exp, 0, 0) && !PipLicense.IsCurrent(freeClaims, 10001, 11000, 10000), "base expiry and rollback");
                Verify(!PipLicense.Allows(PipLicense.Verify(issue(), cfg, "account-A", "device-A", "thumb-A", 3, 0), 10001, 10000, 10000), "no companion grant");
                // A one-day lease gives 10000 + 86400 = 96400, and the verified exp must come back
                // unchanged.
                claims.exp = claims.iat + 86400;
                Verify(PipLicense.Verify(issue(), cfg, "account-A", "device-A", "thumb-A", 3, 0).exp == claims.exp, "accept signed lease clipped by license expiry");
                // Here the lease is 10000 + 1209600 + 1 = 1219601, one second past fourteen days,
                // which must be rejected.
                claims.exp = claims.iat + 1209600 + 1;
                Reject(() => PipLicense.Verify(issue(), cfg, "account-A", "device-A", "thumb-A", 3, 0));
            }
            // The list must hold seven distinct ids that ValidCard accepts, each with exactly
            // three title and three wish entries, and a matching png asset for every card.
            using (var stream = Studio.Asset("pip/cards/cards.json"))
            using (var reader = new System.IO.StreamReader(stream)) {
                var cards = json.Deserialize<PipCardLibrary>(reader.ReadToEnd()).cards;
                Verify(cards.Select(c => c.id).Distinct().Count() == 7
                    && cards.All(c => PipCloud.ValidCard(c.id) && c.title.Count == 3 && c.wish.Count == 3), "seven translated postcards");
                foreach (var card in cards)
                    using (var art = Studio.Asset("pip/cards/" + card.id + ".png")) Verify(art != null, "postcard art");
            }
        }
        static void CheckVisitPreferences() {
            // A GUID in "N" format gives each run its own empty folder, so no earlier
            // preferences.xml can affect the reads.
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wallpip-visits-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            var file = System.IO.Path.Combine(folder, "preferences.xml");
            try {
                Verify(Preferences.Read(folder).PipVisitMinutes == 15, "fresh visit interval");
                Verify(Preferences.Read(folder).PipSound, "Pip sound on for a new profile");
                // A legacy PipSound of false still reads as sound on, and saving writes only the
                // PipSoundOn element.
                System.IO.File.WriteAllText(file, "<Preferences><PipSound>false</PipSound></Preferences>");
                var old = Preferences.Read(folder);
                Verify(old.PipSound, "old saved Pip sound default is replaced");
                old.Save(folder);
                Verify(System.IO.File.ReadAllText(file).Contains("<PipSoundOn>true</PipSoundOn>") && !System.IO.File.ReadAllText(file).Contains("<PipSound>"),
                    "Pip sound saved under its new name");
                // Covers all four legacy combinations: PipRare true maps to 30 minutes and false
                // to 15, and PipEnabled carries over unchanged.
                foreach (var rare in new[] { false, true }) foreach (var enabled in new[] { false, true }) {
                    System.IO.File.WriteAllText(file,
                        "<Preferences><PipRare>" + (rare ? "true" : "false") + "</PipRare><PipEnabled>" + (enabled ? "true" : "false") + "</PipEnabled></Preferences>");
                    var loaded = Preferences.Read(folder);
                    Verify(loaded.PipVisitMinutes == (rare ? 30 : 15) && loaded.PipEnabled == enabled, "legacy visit schedule");
                }
                var preferences = new Preferences();
                foreach (var minutes in new[] { 5, 15, 30 }) {
                    preferences.SelectPipVisits(minutes);
                    preferences.Save(folder);
                    preferences = Preferences.Read(folder);
                    Verify(preferences.PipEnabled && preferences.PipVisitMinutes == minutes, "saved visit schedule");
                    // Selecting 0 turns visits off but keeps the last interval, so selecting that
                    // interval again resumes visits.
                    preferences.SelectPipVisits(0);
                    preferences.Save(folder);
                    preferences = Preferences.Read(folder);
                    Verify(!preferences.PipEnabled && preferences.PipVisitMinutes == minutes, "rest remembers selected interval");
                    preferences.SelectPipVisits(preferences.PipVisitMinutes);
                    Verify(preferences.PipEnabled, "resume visits");
                }
                Verify(!System.IO.File.ReadAllText(file).Contains("<PipRare>"), "obsolete cadence is no longer written");
                // 27 is not one of the offered intervals, so reading falls back to 15 and ignores
                // the legacy PipRare.
                System.IO.File.WriteAllText(file, "<Preferences><PipVisitMinutes>27</PipVisitMinutes><PipRare>true</PipRare></Preferences>");
                Verify(Preferences.Read(folder).PipVisitMinutes == 15, "invalid explicit cadence uses the default");
            }
            finally { if (System.IO.File.Exists(file)) System.IO.File.Delete(file); System.IO.Directory.Delete(folder); }
        }
        static void CheckWishes() {
            foreach (var language in new[] { "ru", "uk", "en" }) Verify(System.Linq.Enumerable.Range(0, 30)
                .Select(i => PipWishDeck.Text(i, language)).Distinct().Count() == 30, "30 distinct wishes in " + language);
            // A fixed seed makes the shuffle order repeat from run to run; previous carries over
            // between cycles so a repeat across a cycle boundary is caught.
            var random = new Random(2307); var deck = new PipWishDeck(); int previous = -1; var preferences = new Preferences();
            for (int cycle = 0; cycle < 4; cycle++) {
                var seen = new HashSet<int>();
                for (int draw = 0; draw < 30; draw++) {
                    int next = deck.Next(random);
                    Verify(seen.Add(next) && next != previous, "shuffled wishes without repeats across and within cycles");
                    previous = next;
                    // At draw 12 the deck makes an XML round trip inside Preferences mid-cycle.
                    // The remaining 17 draws must still complete the same 30 ids.
                    if (draw == 12) { // Persisted form reloads exactly the active anonymous cycle.
                        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(Preferences));
                        using (var stream = new System.IO.MemoryStream()) {
                            serializer.Serialize(stream, new Preferences { GuestPipWishes = deck });
                            stream.Position = 0; deck = ((Preferences)serializer.Deserialize(stream)).GuestPipWishes;
                        }
                    }
                }
            }
            // Opening a local profile must move the guest deck object into that profile and detach
            // it from the guest slot.
            preferences.GuestPipWishes = deck; preferences.OpenLocalProfile("pip@example.test");
            Verify(ReferenceEquals(preferences.CurrentProfile().PipWishes, deck) && !ReferenceEquals(preferences.GuestPipWishes, deck),
                "guest wishes follow local profile creation");
            // The monitor lies left of and above the origin, spanning x -1728..-1 and y
            // -400..2499. Clicks in both corners check that placement stays on it.
            var wallpaper = new System.Drawing.Rectangle(-1728, -400, 1728, 2900);
            foreach (var click in new[] { wallpaper.Location, new System.Drawing.Point(wallpaper.Right - 1, wallpaper.Bottom - 1) })
                Verify(wallpaper.Contains(PipWishWindow.Place(wallpaper, click, 420, 132, 32)), "wish stays on the clicked monitor");
        }
    }
}
