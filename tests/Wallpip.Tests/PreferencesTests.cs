/*
 * Tests Preferences as it is saved to and read from preferences.xml, as it falls back on damaged
 * or out-of-range values, as local profiles take over the guest's data, as daily gifts unlock
 * cursors, and as the wish deck avoids repeats. InFolder hands each test a unique temp folder path
 * without creating it, and deletes the folder afterwards whether the test passes or fails. Many
 * asserts pack several values into object arrays so that one Equal compares them all; the elements
 * are boxed, so each literal, such as -1.0 or 1, must have the type of the property it is compared
 * with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PeldaRo;
using Xunit;

public class PreferencesTests
{
    static void InFolder(Action<string> test)
    {
        string dir = Path.Combine(Path.GetTempPath(), "wallpip-prefs-" + Guid.NewGuid().ToString("N"));
        try { test(dir); }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public void StudioSavesAndReadsBackPreferences()
    {
        InFolder(dir =>
        {
            // With no file in the folder, Read is expected to pick the scene whose index in
            // Wallpapers.Ids belongs to the first wallpaper of Wallpapers.Collection.
            Assert.Equal(Array.IndexOf(Wallpapers.Ids, Wallpapers.Collection[0]), Preferences.Read(dir).Scene);
            var prefs = new Preferences { Density = 1.5, Scene = 5, Wind = -1, CursorIndex = 2, PipSound = false };
            Assert.True(prefs.OpenLocalProfile("Pip@Example.test"));
            // The gift is collected while the new profile is active, so it counts toward that
            // profile and shows up as MarketGiftDays 1 after reading back.
            Assert.True(prefs.CollectDailyGift("2026-12-01"));
            prefs.SelectPipVisits(30);
            prefs.Snowmen.Add(new SavedSnowman { X = 10, Radius = 3, Layers = new[] { .5 } });
            prefs.Save(dir);
            // The second Save writes over the first; the next assert requires that preferences.xml
            // is the folder's only file afterwards.
            prefs.Save(dir);
            Assert.Equal(new[] { "preferences.xml" }, Directory.GetFiles(dir).Select(Path.GetFileName));
            var back = Preferences.Read(dir);
            // SelectPipVisits(30) comes back as PipVisitMinutes 30 with PipEnabled true, and the
            // single collected gift comes back as MarketGiftDays 1.
            Assert.Equal(new object[] { 1.5, 5, -1.0, 2, false, 30, true, "Pip@Example.test", "2026-12-01", 1, .5 },
                new object[] { back.Density, back.Scene, back.Wind, back.CursorIndex, back.PipSound, back.PipVisitMinutes, back.PipEnabled,
                    back.CurrentProfile().Email, back.LastGift, back.MarketGiftDays, back.Snowmen[0].Layers[0] });
            // After reading back, MarketAccount is the active profile's MarketId.
            Assert.Equal(prefs.CurrentProfile().MarketId, back.MarketAccount);
            Assert.Equal(prefs.CurrentProfile().DemoCode, back.CurrentProfile().DemoCode);
            // The raw XML is checked as well, which fixes the element name PipSoundOn on disk even
            // though the property is named PipSound.
            Assert.Contains("<PipSoundOn>false</PipSoundOn>", File.ReadAllText(Path.Combine(dir, "preferences.xml")));
        });
    }

    [Fact]
    public void DamagedOrOutOfRangeFileFallsBackToSafeValues()
    {
        InFolder(dir =>
        {
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "preferences.xml");
            // The file is cut off in the middle of an element; Read must drop everything in it,
            // including the Density of 0.8 it could already have parsed, and return defaults.
            File.WriteAllText(file, "<Preferences><Density>0.8</Density><Scene");
            var broken = Preferences.Read(dir);
            Assert.Equal(1.0, broken.Density);
            Assert.True(broken.PipEnabled && broken.Snow);
            // Each value here is bad in its own way: Density NaN, Scene 0, CursorIndex 7 and Wind
            // 0.3 read back as 1.0, CurrentScene(-1), CandyCaneIndex and 0.0.
            File.WriteAllText(file, "<Preferences><Density>NaN</Density><Scene>0</Scene><CursorIndex>7</CursorIndex><Wind>0.3</Wind>" +
                "<LastGift>2026-12-03</LastGift><DailyGiftsOpened>40</DailyGiftsOpened><GuestGifts><Days>2</Days></GuestGifts></Preferences>");
            var odd = Preferences.Read(dir);
            Assert.Equal(new object[] { 1.0, Preferences.CurrentScene(-1), Preferences.CandyCaneIndex, 0.0 },
                new object[] { odd.Density, odd.Scene, odd.CursorIndex, odd.Wind });
            // The legacy gift count is folded into the guest once, capped at ten, and unlocks the snowball.
            Assert.Equal(new object[] { 10, 5, "2026-12-03", true, null, 0 },
                new object[] { odd.MarketGiftDays, odd.DailyGiftsOpened, odd.LastGift, odd.CursorAvailable(1), odd.LegacyGiftDay, odd.LegacyGiftCount });
            // Scene equals Ids.Length, one past the last index; Density 9 is clamped to 2.1 and
            // Wind -0.34 reads back as -1.0.
            File.WriteAllText(file, "<Preferences><Density>9</Density><Wind>-0.34</Wind><Scene>" + Wallpapers.Ids.Length + "</Scene></Preferences>");
            var high = Preferences.Read(dir);
            Assert.Equal(new object[] { 2.1, -1.0, Preferences.CurrentScene(-1) }, new object[] { high.Density, high.Wind, high.Scene });
        });
    }

    [Fact]
    public void LocalProfileTakesOverTheGuestOnlyOnce()
    {
        var prefs = new Preferences();
        // These are refused in turn: null, blank, a host without a dot, a display-name form, a
        // doubled @, and an address more than 250 characters long. None of them may open a
        // profile.
        foreach (var bad in new[] { null, " ", "pip@localhost", "Pip <pip@example.test>", "pip@@example.test", new string('a', 250) + "@x.test" })
            Assert.False(prefs.OpenLocalProfile(bad));
        Assert.Null(prefs.ActiveEmail);
        // The guest's market id and wish deck are captured before the switch, so the test can
        // check that they move to the new profile.
        string guestMarket = prefs.GuestMarketId;
        var guestDeck = prefs.GuestPipWishes;
        Assert.True(prefs.CollectDailyGift("2026-12-01") && prefs.CollectDailyGift("2026-12-02"));
        // The surrounding spaces are trimmed, because ActiveEmail comes back without them.
        Assert.True(prefs.OpenLocalProfile("  pip@example.test "));
        var pip = prefs.CurrentProfile();
        Assert.Matches("^DEMO-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", pip.DemoCode);
        // The first profile inherits the guest's market id and its two gift days, and the guest's
        // count drops to 0.
        Assert.Equal(new object[] { "pip@example.test", guestMarket, 2, 0 }, new object[] { prefs.ActiveEmail, prefs.MarketAccount, pip.Gifts.Days, prefs.GuestGifts.Days });
        // The same deck object is handed over, and the guest then gets a new market id and a new
        // deck.
        Assert.Same(guestDeck, pip.PipWishes);
        Assert.NotEqual(guestMarket, prefs.GuestMarketId);
        Assert.NotSame(guestDeck, prefs.GuestPipWishes);
        // A second profile opened from a profile starts on its own; reopening keeps the stored casing.
        Assert.True(prefs.OpenLocalProfile("yeti@example.test"));
        Assert.NotEqual(prefs.GuestMarketId, prefs.MarketAccount);
        Assert.Equal(0, prefs.MarketGiftDays);
        Assert.True(prefs.OpenLocalProfile("PIP@EXAMPLE.TEST"));
        // A profile count of 2 shows that the upper-case address reopened the existing profile
        // instead of adding a third one.
        Assert.Equal(new object[] { "pip@example.test", 2, guestMarket }, new object[] { prefs.ActiveEmail, prefs.Profiles.Count, prefs.MarketAccount });
    }

    [Fact]
    public void DailyGiftsUnlockCursors()
    {
        var prefs = new Preferences();
        Assert.True(prefs.CursorAvailable(0));
        for (int day = 1; day <= 12; day++)
        {
            // The check runs before that day's gift, so day - 1 gifts are in: cursor 1 unlocks at
            // day 6 after five gifts, and cursor 2 at day 11 after ten.
            Assert.Equal(day > 5, prefs.CursorAvailable(1));
            Assert.Equal(day >= 11, prefs.CursorAvailable(2));
            Assert.True(prefs.CollectDailyGift("2026-12-" + day.ToString("00")));
            // A second collection on the same date is refused, and so is any earlier date.
            Assert.False(prefs.CollectDailyGift("2026-12-" + day.ToString("00")));
            Assert.False(prefs.CollectDailyGift("2026-11-30"));
        }
        // Twelve gifts leave MarketGiftDays at 10 and DailyGiftsOpened at 5, LastGift holds the
        // newest date, and cursor 3 is still locked.
        Assert.Equal(new object[] { 10, 5, "2026-12-12", false }, new object[] { prefs.MarketGiftDays, prefs.DailyGiftsOpened, prefs.LastGift, prefs.CursorAvailable(3) });
        var restored = new GiftCollection { Days = 2, SnowballUnlocked = true };
        // Restore raises Days from 2 to 5 because SnowballUnlocked is set; five days is where the
        // loop above unlocked cursor 1.
        restored.Restore();
        Assert.Equal(5, restored.Days);
    }

    [Fact]
    public void WishDeckShowsEveryLineOncePerCycleAcrossSaves()
    {
        // The sampled boundary indexes give the layout: 0 to 11 are Wish, 12 to 19 Tip, 20 to 25
        // Fact, and 26 to 29 Task.
        Assert.Equal(new[] { "Wish", "Wish", "Tip", "Tip", "Fact", "Fact", "Task", "Task" },
            new[] { 0, 11, 12, 19, 20, 25, 26, 29 }.Select(PipWishDeck.Kind));
        Assert.Equal(PipWishDeck.Text(3, "en"), PipWishDeck.Text(3, "de"));
        // All 30 Ukrainian lines must be distinct, which also fixes the deck at 30 entries.
        Assert.Equal(30, Enumerable.Range(0, 30).Select(i => PipWishDeck.Text(i, "uk")).Distinct().Count());
        InFolder(dir =>
        {
            var random = new Random(7);
            var prefs = new Preferences();
            // -1 << 30 is -1073741824; the deck has to keep producing full cycles when Used starts
            // from that value.
            prefs.GuestPipWishes.Used = -1 << 30;
            int previous = -1;
            for (int cycle = 0; cycle < 3; cycle++)
            {
                var seen = new HashSet<int>();
                for (int draw = 0; draw < 30; draw++)
                {
                    int next = prefs.GuestPipWishes.Next(random);
                    // Within one cycle all 30 draws are new, and the first draw of a cycle may not
                    // equal the last draw of the cycle before it.
                    Assert.True(seen.Add(next) && next != previous);
                    previous = next;
                    // After the tenth draw the preferences are saved and read back into a new
                    // object, so the remaining twenty draws must continue from the stored deck
                    // state.
                    if (draw == 9) { prefs.Save(dir); prefs = Preferences.Read(dir); }
                }
            }
        });
    }

    [Fact]
    public void CheckModeVisitPreferencesPass()
    {
        // The check routine is private to PeldaRo.PipAccountChecks, so it is called by reflection,
        // and its own exception is rethrown below.
        var check = typeof(Preferences).Assembly.GetType("PeldaRo.PipAccountChecks").GetMethod("CheckVisitPreferences", BindingFlags.NonPublic | BindingFlags.Static);
        try { check.Invoke(null, null); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }
}
