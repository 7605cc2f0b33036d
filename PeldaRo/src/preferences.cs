/*
 * Holds the user's settings and local profiles, which XmlSerializer stores as preferences.xml in a
 * directory the caller supplies. Read deserializes the file, brings out-of-range values back into
 * range, checks the scene, restores the gift collections and moves the old gift fields into the
 * active collection; a read, access or format failure returns a fresh default instance. Gift,
 * market and wish state belongs to the profile whose email matches ActiveEmail, or to the guest
 * fields when none matches. OpenLocalProfile moves guest state into a profile it creates. Save
 * writes a scratch file first and then swaps it in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Xml.Serialization;

namespace PeldaRo
{
    public class Preferences
    {
        /// <summary>
        /// Default cursor index; Read also uses it when a stored index lies outside 0 to 6.
        /// </summary>
        internal const int CandyCaneIndex = 4;
        public string PrimaryEffectDisplay;
        public List<string> DisabledEffectDisplays = new List<string>();
        public List<string> FunnelReported = new List<string>();
        public List<string> PaywallShown = new List<string>();
        public bool WallpaperWelcomeSeen;
        public bool Wallpaper;
        public bool OnboardingSeen;
        public bool PipEnabled = true;
        public bool PipInteractive = true;
        public bool PipPauseFullscreen = true;
        /// <summary>
        /// Serialized under the element name PipSoundOn, not the field name.
        /// </summary>
        [XmlElement("PipSoundOn")]
        public bool PipSound = true;
        /// <summary>
        /// Read from the file but never written, per ShouldSerializePipRare; it only selects the
        /// fallback visit length while no explicit minutes are stored, and the public
        /// PipVisitMinutes property is saved in its place.
        /// </summary>
        public bool PipRare;
        private int? pipVisitMinutes;
        public List<LocalProfile> Profiles = new List<LocalProfile>();
        public string ActiveEmail;
        public string GuestMarketId = Guid.NewGuid().ToString();
        public PipWishDeck GuestPipWishes = new PipWishDeck();
        public bool ShouldSerializePipRare() { return false; }
        public int PipVisitMinutes
        {
            // With nothing stored, this yields MaxVisitMinutes when PipRare is set and
            // DefaultVisitMinutes otherwise.
            get { return pipVisitMinutes ?? (PipRare ? PipBehavior.MaxVisitMinutes : PipBehavior.DefaultVisitMinutes); }
            // Invalid values, including bad values read from XML, become the default instead of
            // throwing.
            set { pipVisitMinutes = PipBehavior.ValidVisitMinutes(value) ? value : PipBehavior.DefaultVisitMinutes; }
        }
        internal void SelectPipVisits(int minutes)
        {
            // Zero turns visits off and keeps the stored minutes, so turning visits back on
            // restores them.
            PipEnabled = minutes != 0;
            if (PipEnabled) PipVisitMinutes = minutes;
        }
        public double Density = 1;
        public bool SnowmanDrop = true;
        public bool YetiPrank = true;
        public bool HideSnowFullscreen;
        public bool ProfileCheckSnowActivated;
        public int Scene = CurrentScene(-1);
        public bool Snow = true;
        public bool Variable;
        public bool BatterySaver = true;
        public bool Behind;
        public bool SoftWindows = true;
        public double Wind;
        public int CursorIndex = CandyCaneIndex;
        public bool SystemCursor;
        public bool TourSeen;
        public string Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        public GiftCollection GuestGifts = new GiftCollection();
        internal string MarketAccount
        {
            get
            {
                var profile = CurrentProfile();
                return profile == null ? GuestMarketId : profile.MarketId;
            }
        }
        public LocalProfile CurrentProfile()
        {
            // The match ignores case and skips null entries; Find returns the first match, or
            // null.
            return Profiles == null
                ? null
                : Profiles.Find(p => p != null && string.Equals(p.Email, ActiveEmail, StringComparison.OrdinalIgnoreCase));
        }
        public bool OpenLocalProfile(string input)
        {
            var email = (input ?? "").Trim();
            if (email.Length == 0 || email.Length > 254) return false;
            MailAddress parsed;
            try
            {
                parsed = new MailAddress(email);
                // The parsed address must equal the input apart from case, which rejects inputs
                // MailAddress accepts only after rewriting them, such as display-name forms; the
                // host must also contain a dot.
                if (!string.Equals(parsed.Address, email, StringComparison.OrdinalIgnoreCase) || !parsed.Host.Contains(".")) return false;
            }
            catch (FormatException) { return false; }
            if (Profiles == null) Profiles = new List<LocalProfile>();
            // Captured before ActiveEmail changes; it is true when no profile matched the previous
            // ActiveEmail, so the caller was a guest.
            var addRareGuest = CurrentProfile() == null;
            ActiveEmail = email;
            var profile = CurrentProfile();
            if (profile == null)
            {
                // 32 uppercase hex digits; the first 16 become DEMO-XXXX-XXXX-XXXX-XXXX.
                var code = Guid.NewGuid().ToString("N").ToUpperInvariant();
                profile = new LocalProfile
                {
                    Email = email,
                    DemoCode = "DEMO-" + code.Substring(0, 4) + "-" + code.Substring(4, 4) + "-" + code.Substring(8, 4) + "-" + code.Substring(12, 4)
                };
                // Only a profile created from guest state takes over the guest market id and
                // wishes. The guest then gets fresh ones, so the two never share them.
                if (addRareGuest)
                {
                    profile.MarketId = GuestMarketId;
                    GuestMarketId = Guid.NewGuid().ToString();
                    profile.PipWishes = GuestPipWishes;
                    GuestPipWishes = new PipWishDeck();
                }
                Profiles.Add(profile);
            }
            // Keeps the stored profile's own casing of the address.
            ActiveEmail = profile.Email;
            // Guest gifts also move when a guest switches to an already existing profile, but only
            // when at least one gift day was collected.
            if (addRareGuest && GuestGifts.Days > 0) { profile.Gifts.Inherit(GuestGifts); GuestGifts = new GiftCollection(); }
            return true;
        }
        internal static int CurrentScene(int saved)
        {
            // The fallback is the index in Ids of the first Collection entry. A saved index
            // survives only when it lies within Ids and Ids[saved] is in Collection, so -1 always
            // falls back.
            var first = Array.IndexOf(Wallpapers.Ids, Wallpapers.Collection[0]);
            return saved >= 0 && saved < Wallpapers.Ids.Length &&
                Array.IndexOf(Wallpapers.Collection, Wallpapers.Ids[saved]) >= 0 ? saved : first;
        }
        /// <summary>
        /// Old gift fields, read under the names LastGift and DailyGiftsOpened; they are never
        /// written back.
        /// </summary>
        [XmlElement("LastGift")]
        public string LegacyGiftDay;
        [XmlElement("DailyGiftsOpened")]
        public int LegacyGiftCount;
        public bool ShouldSerializeLegacyGiftDay() { return false; }
        public bool ShouldSerializeLegacyGiftCount() { return false; }

        private GiftCollection ActiveGifts
        {
            get
            {
                var profile = CurrentProfile();
                return profile == null ? GuestGifts : profile.Gifts;
            }
        }

        internal string LastGift { get { return ActiveGifts.LastDay; } }
        internal int MarketGiftDays { get { return ActiveGifts.Days; } }
        internal int DailyGiftsOpened { get { return Math.Min(5, ActiveGifts.Days); } }
        /// <summary>
        /// Index 0 is always available, index 1 needs the snowball unlock and index 2 needs ten
        /// gift days; every other index returns false.
        /// </summary>
        public bool CursorAvailable(int index)
        {
            if (index == 0) return true;
            if (index == 1) return ActiveGifts.SnowballUnlocked;
            return index == 2 && MarketGiftDays >= 10;
        }
        public bool CollectDailyGift(string day) { return ActiveGifts.Collect(day); }
        /// <summary>
        /// Replaces missing collections and restores each one. It then merges the legacy gift
        /// fields into the active collection and clears them, so the merge happens only once.
        /// </summary>
        internal void RestoreGiftOwnership()
        {
            if (GuestGifts == null) GuestGifts = new GiftCollection();
            GuestGifts.Restore();
            if (Profiles != null) foreach (var profile in Profiles)
            {
                if (profile == null) continue;
                if (profile.Gifts == null) profile.Gifts = new GiftCollection();
                profile.Gifts.Restore();
            }
            if (LegacyGiftCount > 0 || !string.IsNullOrEmpty(LegacyGiftDay))
            {
                ActiveGifts.Inherit(new GiftCollection { Days = LegacyGiftCount, LastDay = LegacyGiftDay });
                LegacyGiftDay = null;
                LegacyGiftCount = 0;
            }
        }
        public int PlowDesign = 1;
        /// <summary>
        /// The watched support thread and its answer mail: key, arrival time, seen stamp and the
        /// key last presented. Empty means none.
        /// </summary>
        public string SupportThread = "", SupportMail = "", SupportAt = "", SupportSeen = "", SupportPresented = "";
        public List<SavedSnowman> Snowmen = new List<SavedSnowman>();

        public static Preferences Read(string dir)
        {
            try
            {
                using (var f = File.OpenRead(Path.Combine(dir, "preferences.xml")))
                {
                    var prefs = (Preferences)new XmlSerializer(typeof(Preferences)).Deserialize(f);
                    if (double.IsNaN(prefs.Density) || double.IsInfinity(prefs.Density)) prefs.Density = 1;
                    // NaN and infinity are reset first because Math.Min and Math.Max would pass
                    // NaN through; the value is then clamped to 0.35 to 2.1.
                    prefs.Density = Math.Max(0.35, Math.Min(2.1, prefs.Density));
                    prefs.Scene = CurrentScene(prefs.Scene);
                    prefs.RestoreGiftOwnership();
                    if (prefs.CursorIndex < 0 || prefs.CursorIndex > 6) prefs.CursorIndex = CandyCaneIndex;
                    // Snaps wind to -1, 0 or 1: for example, 0.2 becomes 0 and -0.5 becomes -1.
                    prefs.Wind = prefs.Wind < -0.33 ? -1 : prefs.Wind > 0.33 ? 1 : 0;
                    return prefs;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (InvalidOperationException) { }
            return new Preferences();
        }

        public void Save(string dir)
        {
            string scratch = null;
            try
            {
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "preferences.xml");
                // The scratch file sits in the same directory, so Replace or Move stays on one
                // volume, and the old file is swapped only after the new one is fully written.
                scratch = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp");
                using (var f = File.Create(scratch)) new XmlSerializer(typeof(Preferences)).Serialize(f, this);
                if (File.Exists(path)) File.Replace(scratch, path, null);
                else File.Move(scratch, path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally
            {
                // Removes the scratch file when a failure happened before the swap consumed it.
                if (scratch != null && File.Exists(scratch))
                    try { File.Delete(scratch); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
