/*
 * Exercises the winter overlay through xunit facts that build Winter worlds on fixed screen
 * rectangles, feed them window edges, step them in fixed 1/30 s frames and then check banks,
 * flakes, gifts, toys and pranks. Each fact makes its own world, so no state is shared between
 * them. Inside a fact the order of calls matters: SetEdges must come before Banks lookups, and Run
 * must come before assertions about settled snow, resting parcels or finished animations. The gift
 * trial, shelf catalog and voice checks call their types directly without a world.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using PeldaRo;
using Xunit;

public class WinterTests
{
    /// <summary>
    /// A point far outside every screen rectangle used here, passed to Step as its point argument
    /// in every frame.
    /// </summary>
    static readonly System.Windows.Point Away = new System.Windows.Point(-1000, -1000);

    /// <summary>
    /// The id becomes the IntPtr that later serves as the key into world.Banks.
    /// </summary>
    static Edge Window(int id, int x, int y, int w, int h, bool taskbar = false) { return new Edge(new IntPtr(id), new Rectangle(x, y, w, h), taskbar); }

    /// <summary>
    /// Advances in 1/30 s frames, about 30 per second; t accumulates in floating point, so the last
    /// frame can be one more or one fewer than seconds times 30.
    /// </summary>
    static void Run(Winter world, double seconds)
    {
        for (double t = 0; t < seconds; t += 1.0 / 30) world.Step(1.0 / 30, Away, false, 1);
    }

    [Fact]
    public void SnowSettlesOnOpenWindowTopsOnly()
    {
        var world = new Winter(new Rectangle(0, 0, 800, 600), 7);
        // Front window first, as EnumWindows lists them; its box hides the middle of the ledge behind.
        Edge front = Window(1, 100, 150, 200, 200), back = Window(2, 50, 200, 400, 300), above = Window(3, 500, -40, 200, 100);
        Edge maximized = Window(4, 0, 0, 800, 560);
        world.SetEdges(new List<Edge> { front, back, above });
        // The window whose top is at -40 lies above the screen and gets no bank.
        Assert.False(world.Banks.ContainsKey(above.Id));
        Bank ledge = world.Banks[back.Id];
        // The bank sits on the back window's top edge, y 200.
        Assert.Equal(200, ledge.Y);
        // Clearing every bank first means any snow found later fell during this Run.
        foreach (Bank b in world.Banks.Values) Array.Clear(b.Snow, 0, b.Snow.Length);
        Run(world, 12);
        Assert.True(world.Banks[front.Id].Snow.Sum() > 0);
        for (int c = 0; c < ledge.Snow.Length; c++)
        {
            // Samples each column 3 px into its cell, clamped to the bank's last pixel so the
            // final, possibly narrower, cell is still inside the bank.
            double x = ledge.X + Math.Min(ledge.W - 1, c * Winter.Cell + 3);
            // Columns whose sample lies under the front window's span, x 100 to 300, must be
            // closed and empty.
            bool hidden = x >= 100 && x < 300;
            Assert.Equal(!hidden, ledge.Open[c]);
            if (hidden) Assert.Equal(0, ledge.Snow[c]);
            Assert.Equal(!hidden, ledge.Sample(x, out double top, out double depth));
            // On an open column the surface is the ledge height minus the snow depth.
            if (!hidden) Assert.Equal(ledge.Y - depth, top);
        }
        Assert.True(ledge.Snow.Where((s, c) => ledge.Open[c]).Sum() > 0);
        // A window that closes drops its snow as falling flakes that carry it; the ledge behind opens.
        Bank closed = world.Banks[front.Id];
        double held = closed.Snow.Sum();
        world.SetEdges(new List<Edge> { back });
        Assert.False(world.Banks.ContainsKey(front.Id));
        // The flakes released from the closed bank must carry its whole load, compared to 6
        // decimal places.
        Assert.Equal(held, world.Flakes.Where(f => f.ReleasedFrom == closed).Sum(f => f.Payload), 6);
        Assert.True(ledge.Open.All(o => o));
        // A window filling the screen from its top gets a ceiling that holds no snow.
        world.SetEdges(new List<Edge> { maximized, back });
        Bank ceiling = world.Banks[maximized.Id];
        Assert.True(ceiling.Ceiling);
        Assert.Equal(8, ceiling.Y);
        // Planting snow by hand shows that the ceiling sheds it within one second.
        ceiling.Snow[3] = 5;
        Run(world, 1);
        Assert.True(ceiling.Snow.All(s => s == 0));
        // The maximized window covers the back ledge completely, so no column stays open.
        Assert.True(ledge.Open.All(o => !o));
    }

    [Fact]
    public void TaskbarCarriesTheFloorSnowItCovers()
    {
        var world = new Winter(new Rectangle(0, 0, 800, 600), 11);
        Bank floor = world.GroundLane(0);
        // The floor lane lies on the screen's bottom edge.
        Assert.Equal(600, floor.Y);
        Edge bar = Window(9, 0, 560, 400, 40, true);
        world.SetEdges(new List<Edge> { bar });
        Bank taskbar = world.Banks[bar.Id];
        Assert.True(taskbar.Taskbar);
        // Every taskbar column took some floor snow, but no more than its rim limit.
        Assert.True(taskbar.Snow.Select((s, c) => s > 0 && s <= taskbar.RimLimit(c)).All(ok => ok));
        // Lane lookup by x picks the taskbar over its 400 px span and the floor beyond it.
        Assert.Same(taskbar, world.GroundLane(100));
        Assert.Same(floor, world.GroundLane(500));
        Assert.False(floor.Sample(100, out _, out _));
        Assert.True(floor.Sample(500, out double top, out double depth));
        Assert.True(depth > 0);
        Assert.Equal(600 - depth, top, 6);
        // Floor columns before index 57 are covered and empty and those from 58 on hold snow;
        // column 57 is not checked.
        Assert.True(floor.Snow.Take(57).All(s => s == 0) && floor.Snow.Skip(58).All(s => s > 0));
        // When the bar hides, its snow goes down to the floor, and back up when it shows again.
        taskbar.Snow[5] = 55;
        world.SetEdges(new List<Edge>());
        Assert.False(world.Banks.ContainsKey(bar.Id));
        // Hiding the bar moves column 5's load onto the same floor column; showing it again moves
        // it back.
        Assert.Equal(55, floor.Snow[5]);
        world.SetEdges(new List<Edge> { bar });
        Assert.Equal(55, world.Banks[bar.Id].Snow[5]);
        Assert.Equal(0, floor.Snow[5]);
    }

    [Fact]
    public void DailyGiftAppearsOnlyWhenAllowedAndOpensOnce()
    {
        var world = new Winter(new Rectangle(0, 0, 800, 600), 5) { GiftAllowed = false, NextGiftDay = 3 };
        int asked = 0;
        // Counts every call; returning -1 refuses the day.
        world.OpenGift = () => { asked++; return -1; };
        // Without permission no parcel appears even after 62 seconds.
        Run(world, 62);
        Assert.Null(world.DailyGift);
        world.GiftAllowed = true;
        Run(world, .1);
        Parcel gift = world.DailyGift;
        Assert.Equal(3, gift.Day);
        // The parcel falls into the ground lane under its own x position.
        Assert.Same(world.GroundLane(gift.X), gift.Lane);
        Run(world, 2);
        Assert.True(gift.Resting > 0 && gift.Y <= gift.Lane.Y);
        // A refused day opens no animation; the world then offers no other parcel.
        gift.OpenRequested = true;
        Run(world, .1);
        // A refusal removes the parcel, turns GiftAllowed off, asks exactly once and starts no
        // opening.
        Assert.True(world.DailyGift == null && !world.GiftAllowed && asked == 1 && world.OpeningGifts.Count == 0);
        Run(world, 110);
        Assert.Null(world.DailyGift);
        // HurryGift brings the parcel within seconds; an accepted day plays its opening to the end.
        world = new Winter(new Rectangle(0, 0, 800, 600), 6) { OpenGift = () => 5 };
        world.HurryGift();
        Run(world, 3.1);
        world.DailyGift.OpenRequested = true;
        Run(world, .1);
        // The opening is listed until it finishes, which takes less than 3.2 s here.
        Assert.Equal(5, world.OpeningGifts.Single().Day);
        Run(world, 3.2);
        Assert.Empty(world.OpeningGifts);
    }

    [Fact]
    public void GiftTrialCountsOnlyTheNewestInvitationOnceUpToFiveDays()
    {
        var trial = new GiftTrial();
        int changed = 0;
        // The second Invite supersedes this one, so calling it later changes nothing.
        Action old = trial.Invite(out int day, () => changed++);
        Action current = trial.Invite(out day, () => changed++);
        Assert.Equal(1, day);
        old();
        current();
        // A repeated call to the current invitation is counted once.
        current();
        Assert.True(trial.Started && trial.Opened == 1 && changed == 1);
        // Across these five immediately opened invitations Opened reaches its cap of 5, while the
        // callback count goes from 1 to 6.
        for (int i = 0; i < 5; i++) trial.Invite(out day, () => changed++)();
        Assert.True(trial.Opened == 5 && changed == 6);
        Action pending = trial.Invite(out day, () => changed++);
        // Once five days are opened, Invite reports day 0.
        Assert.Equal(0, day);
        trial.Reset();
        // Reset voids the pending invitation, so its call neither counts nor fires the callback.
        pending();
        Assert.True(!trial.Started && trial.Opened == 0 && changed == 6);
    }

    [Fact]
    public void ShelfFillsFiveSlotsFromTheCatalogOrPreviews()
    {
        MarketItem[] previews = WinterShelf.Products("CURSOR", null);
        Assert.Equal(new[] { "INCLUDED", "REWARD", "REWARD", "PURCHASE", "PURCHASE" }, previews.Select(p => p.acquisitionType));
        Assert.True(previews.All(p => p.availability == "PREVIEW" && p.slot == "POINTER" && WinterShelf.OnShelf(p.sku)));
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, previews.Select(WinterShelf.Position));
        // A category with no shelf yields an empty array even with a catalog given.
        Assert.Empty(WinterShelf.Products("HATS", previews));
        var moved = new MarketItem { sku = "winter.snowman.new", category = "SNOWMAN", marketPosition = 2 };
        var unplaced = new MarketItem { sku = "winter.snowman.lamplighter", category = "SNOWMAN", marketPosition = 9 };
        // previews[0] is a cursor item, so it does not land on the snowman shelf.
        MarketItem[] shelf = WinterShelf.Products("SNOWMAN", new[] { unplaced, moved, previews[0] });
        Assert.Same(moved, shelf[1]);
        // The item asking for position 9 takes the first free slot, index 2.
        Assert.Same(unplaced, shelf[2]);
        Assert.True(shelf[3].sku == "winter.snowman.christmas-maestro" && shelf[3].availability == "PREVIEW" && shelf[3].slot == "BASE");
        // A retired sku gets position 0 whatever marketPosition it asks for.
        Assert.Equal(0, WinterShelf.Position(new MarketItem { sku = "winter.cursor.snowball", category = "CURSOR", marketPosition = 3 }));
        // The base cursor gets position 1 even though it asks for 4.
        Assert.Equal(1, WinterShelf.Position(new MarketItem { sku = WinterShelf.BaseCursor, category = "CURSOR", marketPosition = 4 }));
        Assert.False(WinterShelf.OnShelf(null) || WinterShelf.OnShelf("winter.cursor.snowball"));
        Assert.True(WinterShelf.Retired("winter.cursor.snowball") && !WinterShelf.Retired(WinterShelf.BaseCursor));
    }

    [Fact]
    public void PlowClearsTheFloorSnowItPassesAndDrivesOff()
    {
        var world = new Winter(new Rectangle(0, 0, 800, 600), 4);
        Bank floor = world.GroundLane(0);
        for (int c = 0; c < floor.Snow.Length; c++) floor.Snow[c] = 6;
        var plow = new PlowRoute();
        plow.Request(world);
        var screens = new[] { world };
        // One Advance after Request is enough to set Plowing.
        plow.Advance(1.0 / 30, screens);
        Assert.True(world.Plowing);
        // Gives the plow up to 3000 frames, 100 s of world time.
        for (int i = 0; i < 3000 && world.Plowing; i++) plow.Advance(1.0 / 30, screens);
        Assert.False(world.Plowing);
        // Each column must keep under 8% of its load: 6 × 0.08 = 0.48.
        Assert.True(floor.Snow.All(s => s < 6 * 0.08));
    }

    [Fact]
    public void YetiPrankClimbsToTheButtonAndMinimizesTheWindowOnce()
    {
        var world = new Winter(new Rectangle(0, 0, 1200, 800), 9);
        Edge target = Window(5, 300, 250, 500, 350);
        world.SetEdges(new List<Edge> { target });
        int minimized = 0;
        // The button box, x 685 to 731 and y 266 to 298, lies inside the window's top right; the
        // callback counts minimizes.
        Assert.True(world.StartPrank(target.Id, new System.Windows.Rect(300, 250, 500, 350), 685, 266, 46, 32, () => minimized++));
        for (int i = 0; i < 30 * 120 && minimized == 0; i++) world.Step(1.0 / 30, Away, false, 1);
        // Twenty more seconds show that the prank does not minimize a second time.
        Run(world, 20);
        Assert.Equal(1, minimized);
        byte[] wav = YetiVoice.Wav(YetiVoice.Names.First());
        // A RIFF file has "RIFF" at bytes 0 to 3 and, for WAV, "WAVE" at bytes 8 to 11.
        Assert.Equal("RIFFWAVE", System.Text.Encoding.ASCII.GetString(wav, 0, 4) + System.Text.Encoding.ASCII.GetString(wav, 8, 4));
        // Bytes 4 to 7 hold the RIFF chunk size, the file length minus those first 8 bytes.
        Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
    }

    [Fact]
    public void SnowmanHopsInFromACornerOnlyWhereToysFit()
    {
        // A 180 px wide screen has no room for the toy, and Toys off forbids it.
        Assert.False(new Winter(new Rectangle(0, 0, 180, 600), 2).LaunchSnowman());
        Assert.False(new Winter(new Rectangle(0, 0, 800, 600), 2) { Toys = false }.LaunchSnowman());
        var world = new Winter(new Rectangle(0, 0, 800, 600), 2);
        Assert.True(world.LaunchSnowman(1));
        Ball hopper = world.Balls.Single();
        Assert.Equal(1, world.CornerSnowmen);
        // The snowman starts left of the screen edge and after three seconds has moved onto it.
        Assert.True(hopper.X < 0);
        Run(world, 3);
        Assert.True(hopper.X > 0);
    }
}
