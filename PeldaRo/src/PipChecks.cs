/*
 * Self-checking test routines drive PipBehavior through scripted previews and natural ticks
 * against in-memory snow and host fixtures, throwing on the first failed expectation. Run is the
 * entry point: it calls OppositeEdges, CheckPats and GarlandPerformance, loops every PipScene on a
 * hill fixture, then checks terrain rejection, visit cadence, gating, gift claiming and scene
 * variety, and ends with the broom, wide-screen, persistent-gift and offline checks. Most checks
 * build a fresh Host so snow removed by one scene does not leak into the next; the flat host and
 * the 3840-wide host in WideScreens are reused on purpose. Each loop ticks, reads Frame, folds
 * observations into flags, and asserts those flags once the run ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace PeldaRo
{
    /// <summary>
    /// Every failure surfaces as an InvalidOperationException thrown by Check, so Run stops at the
    /// first broken expectation and the later checks never execute.
    /// </summary>
    internal static class PipChecks
    {
        /// <summary>
        /// One sixtieth of a second per tick; the run helper in CheckPats turns seconds into that
        /// many whole ticks.
        /// </summary>
        const double TestHz = 1.0 / 60;

        /// <summary>
        /// The message carries a "Pip: " prefix so failures from this class are recognisable;
        /// nothing is collected or retried.
        /// </summary>
        static void Check(bool result, string msg)
        {
            if (!result) throw new InvalidOperationException("Pip: " + msg);
        }

        /// <summary>
        /// Opens every gate the gate test near the end of Run probes one argument at a time: the
        /// first three flags true and the fourth (fullscreen) false. With that combination
        /// ActiveSeconds advances and scheduled visits can start.
        /// </summary>
        static void Natural(PipBehavior p, double dt)
        {
            p.Tick(dt, true, true, true, false);
        }

        static void CheckPats()
        {
            // ForbidAccount makes GiftUtcDay throw, so any preview path that reads the account day
            // fails this test.
            Host host = new Host(false) { ForbidAccount = true };
            // Zeroing every column lets the check after recovery prove, via a depth sum of exactly
            // 0, that the fall's powder never deposits snow.
            Array.Clear(host.Snow.Depth, 0, host.Snow.Depth.Length);
            PipBehavior p = new PipBehavior(host, 12);
            int taps = 0;
            // Counts Tapped events; four rapid clicks below must raise exactly three.
            p.Tapped += delegate { taps++; };
            Check(p.Preview(PipScene.Ice), "dry terrain accepts tap test");
            // Converts seconds to whole 60 Hz ticks: 1.35 s is 81 ticks, 0.25 s is 15 and 1.60 s
            // is 96.
            Action<double> run = delegate(double seconds)
            {
                for (int i = 0; i < (int)Math.Round(seconds * 60); i++)
                    p.TickPreview(TestHz);
            };
            // Aims 2 px left of Frame.X and 45 px above it; Host.Opaque accepts |dx| < 7 and y
            // between Y-65 and Y-30, so this point lies inside the mask whenever Pip is visible.
            Func<bool> tap = delegate { return p.Click(p.Frame.X - 2, p.Frame.Y - 45); };
            // Pip starts beyond the screen edge, so the same relative point is not hittable yet.
            Check(!tap(), "outside the monitor before arrival");
            run(1.35);
            // 23 px from Frame.X lies outside the 7 px half-width Opaque reports, so the hit mask
            // must reject the click even within the sprite's box.
            Check(!p.Click(p.Frame.X - 23, p.Frame.Y - 45), "transparent texel misses");
            Check(tap(), "first tap");
            run(0.25);
            // The click sits left of Pip, so a startle facing Direction -1 shows he turns toward
            // it.
            Check(p.Frame.Phase == "pat-startle" && p.Frame.Direction == -1, "first turns toward cursor");
            // Saved as the reference for the frozen-position check and later reused as a probe
            // point after revocation.
            double xAfterFirst = p.Frame.X;
            // The first tap already counts, so two more are accepted and a fourth is refused;
            // three accepted taps match the three Tapped events expected after the loop.
            Check(tap() && tap() && !tap(), "rapid triple accepted once; queued fourth ignored");
            bool grumble = false, fall = false, halo = false, blend = false, recovered = false;
            // 640 ticks is about 10.7 s, the budget for all three gestures, the fall and the
            // recovery.
            for (int i = 0; i < 640; i++)
            {
                p.TickPreview(TestHz);
                PipFrame f = p.Frame;
                grumble |= f.Phase == "pat-grumble";
                fall |= f.Phase == "pat-fall";
                // Powder must be visible (alpha above 0) during the fall for the impact halo to
                // count.
                halo |= f.Phase == "pat-fall" && f.Props.Any(v => v.Key == "powder" && v.Alpha > 0);
                // A blend strictly between 0.01 and 0.99 proves clips cross-fade rather than snap.
                blend |= f.Phase.StartsWith("pat-") && f.Blend > .01 && f.Blend < .99;
                if (f.Phase == "pat-fall") Check(!tap(), "fall ignores input");
                // Through every pat- phase X must stay within 0.01 px of its value after the first
                // tap, so the scene's own motion is paused.
                if (f.Phase.StartsWith("pat-")) Check(Math.Abs(f.X - xAfterFirst) < .01, "scene clock frozen through taps");
                // Recovery means any non-pat phase after a fall was seen; breaking here keeps the
                // following cooldown measurement aligned with that moment.
                if (fall && !f.Phase.StartsWith("pat-")) { recovered = true; break; }
            }
            Check(grumble && fall && halo && blend && recovered && taps == 3, "three gestures, impact and recovery");
            // A tap right after recovery must already be refused, so the cooldown starts when the
            // reaction ends.
            Check(host.Snow.Depth.Sum() == 0 && !tap(), "dry powder is transient; cooldown starts after recovery");
            // 14.7 s is just short of the fifteen-second cooldown, so the tap must still be
            // refused; the extra 0.4 s passes it.
            p.TickPreview(14.7);
            Check(!tap(), "cooldown lasts fifteen active seconds");
            p.TickPreview(.4);
            Check(tap(), "cooldown ends");

            // InputSeconds replaces the clock used for tap deadlines; input is a captured local,
            // so raising it moves that clock without ticking Pip.
            double input = 1000;
            p.InputSeconds = delegate { return input; };
            // Two queued gestures pass their eight-second deadline while Pip is
            // still in a reaction; no animation of the pending third is touched.
            run(1.60);
            // 8.01 s pushes the queued taps past their eight-second window while the 1.60 s of
            // ticks left Pip mid-reaction.
            input += 8.01;
            Check(tap(), "expired sequence starts new chain");
            // Waits up to 900 ticks (15 s) for the new chain's startle.
            for (int i = 0; i < 900 && p.Frame.Phase != "pat-startle"; i++) p.TickPreview(TestHz);
            Check(p.Frame.Phase == "pat-startle", "eight-second deadline measured from first tap");

            // Turning Interactive off must also clear the frame's Interactive flag, so no hit
            // target remains.
            p.Interactive = false;
            Check(!tap() && !p.Frame.Interactive, "disable cancels reactions and hit target");
            p.Interactive = true;
            // Interrupt only while the parcel is actually being carried: gesture,
            // impact, recovery and farewell all finish before the collectible.
            Check(p.Preview(PipScene.Gift), "gift for safe interruption");
            // Ticks at most 720 times (12 s) until X is at least 10 px inside both screen edges,
            // so the tap lands while the parcel is visibly carried.
            for (int i = 0; i < 720 && (p.Frame.X < 10 || p.Frame.X > host.Width - 10); i++) p.TickPreview(TestHz);
            // A tap while Pip is on screen carrying the parcel must be accepted.
            Check(tap(), " tap while carrying");
            // 0.05 s is three ticks, enough for the reaction to begin.
            run(.05);
            Check(p.Frame.Phase == "pat-startle", "immediate reaction during long entrance with parcel");
            // Up to 20 s for the entrance to reach the place phase.
            for (int i = 0; i < 1200 && p.Frame.Phase != "place"; i++) p.TickPreview(TestHz);
            // Another 9 s on the input clock puts the next tap outside the old eight-second
            // window, so it opens a new chain.
            input += 9;
            Check(p.Frame.Phase == "place" && tap(), "parcel hand-off accepts pending tap");
            // Up to 280 ticks for the queued reaction to start after the hand-off.
            for (int i = 0; i < 280 && p.Frame.Phase != "pat-startle"; i++) p.TickPreview(TestHz);
            // HasGift with Claims still 0 shows the preview parcel is placed but no account claim
            // is made.
            Check(p.Frame.Phase == "pat-startle" && p.HasGift && host.Claims == 0, "safe completion of hand-off");

            // A false first argument revokes the license; the earlier reference X is reused as a
            // probe point that must no longer hit.
            p.Tick(.1, false, true, true, false);
            Check(!p.HitTest(xAfterFirst, p.Frame.Y - 45) && !p.Running, "revoked account clears queued gestures");
        }

        /// <summary>
        /// Plays the Lights scene twice, once with ReduceMotion off and once on, ticking at 30 Hz.
        /// </summary>
        static void GarlandPerformance()
        {
            // False runs the full animation first, then true runs the reduced one.
            bool[] motion = { false, true };
            foreach (bool reduced in motion)
            {
                Host host = new Host(false) { ReduceMotion = reduced };
                PipBehavior p = new PipBehavior(host, 23);
                Check(p.Preview(PipScene.Lights), "garland performance starts");
                List<string> phases = new List<string>();
                // light is the mean bulb-glow alpha, maxStep the largest change between spark
                // frames, and the two arcs the cord's horizontal distance from Pip at the start of
                // tangle and the end of snag.
                double light = 0, maxStep = 0, snagArc = 0, slackArc = 0;
                int pulses = 0;
                bool wasHigh = false, sawFree = false, sawHop = false, sawDance = false;
                // 1200 ticks at 30 Hz caps the performance at 40 s.
                for (int i = 0; p.Running && i < 1200; i++)
                {
                    p.TickPreview(1.0 / 30);
                    PipFrame f = p.Frame;
                    if (!f.Visible) continue;
                    // Only consecutive duplicates are dropped, so the joined list below is the
                    // story order; a phase that recurs later would appear twice and fail it.
                    if (phases.Count == 0 || phases[phases.Count - 1] != f.Phase) phases.Add(f.Phase);
                    // If several cord props exist, the last one in the list is measured.
                    PipProp cord = f.Props.Last(v => v.Key == "cord");
                    double arc = Math.Abs(cord.X - f.X);
                    // Slack is read in the first 0.1 of tangle and the snag near its end; slack
                    // must exceed snag by more than 38 px.
                    if (f.Phase == "tangle" && f.ClipTime < .1) slackArc = arc;
                    if (f.Phase == "snag" && f.ClipTime > .9) snagArc = arc;
                    if (f.Phase == "free") sawFree |= f.Clip == "free";
                    if (f.Phase == "jump") sawHop |= f.Clip == "hop";
                    if (f.Phase == "glow") sawDance |= f.Clip == "dance";
                    if (f.Phase != "spark") continue;
                    // Divides the summed glow alphas by 13, the bulb count asserted in the Lights
                    // checks of Run, so a fully lit string gives 1.
                    double level = f.Props.Where(v => v.Key.EndsWith("-glow")).Sum(v => v.Alpha) / 13;
                    maxStep = Math.Max(maxStep, Math.Abs(level - light));
                    // Reduced motion may not dim by more than 1e-4 between frames, so its light
                    // only rises.
                    if (reduced) Check(level >= light - 1e-4, "reduced motion ramps light monotonically");
                    // Hysteresis pulse counter: a rise over 0.003 arms it and a later drop over
                    // 0.003 counts one pulse and disarms; for example 0.40 to 0.45 arms, then 0.45
                    // to 0.44 counts.
                    if (level > light + .003) wasHigh = true;
                    if (wasHigh && level < light - .003) { pulses++; wasHigh = false; }
                    light = level;
                }
                Check(string.Join(" ", phases) == "enter tangle snag free spark surprise jump glow wave exit", "garland story order");
                Check(slackArc - snagArc > 38, "the caught loop takes up slack from the floor");
                // The end light must exceed 0.97, no single step may reach 0.13, and exactly two
                // pulses (none when reduced) must occur.
                Check(light > .97 && maxStep < .13 && pulses == (reduced ? 0 : 2),
                    "two gentle pulses, then full light; reduced mode warms up without pulses");
                // The free, hop and dance clips must appear exactly when motion is not reduced.
                Check(sawFree == !reduced && sawHop == !reduced && sawDance == !reduced,
                    "turn, hop and dance follow the system motion preference");
            }
        }

        /// <summary>
        /// Call order matters only where a Host is shared: the flat host created below serves both
        /// the hill rejection and the cadence and gate checks.
        /// </summary>
        public static void Run()
        {
            OppositeEdges();
            CheckPats();
            GarlandPerformance();
            // Plays every scene once on a hill fixture with seed 27, checking generic invariants
            // plus one scene-specific result after each run.
            foreach (PipScene scene in Enum.GetValues(typeof(PipScene)))
            {
                {
                    // ForbidAccount keeps the account untouched; a hill fixture gives Hill and
                    // Broom their required drift.
                    Host host = new Host(true) { ForbidAccount = true };
                    PipBehavior p = new PipBehavior(host, 27);
                    Check(p.Preview(scene), "scene available " + scene);
                    HashSet<string> phases = new HashSet<string>(), clips = new HashSet<string>();
                    // The starting snow sum is the baseline for the broom's mass balance and the
                    // hill's no-change check.
                    double start = host.Snow.Depth.Sum();
                    bool sawEnter = false, sawExit = false, sawPack = false, sawGift = false, sawSafeGift = false, sawBall = false, sawHill = false, sawGlow = false, sawLoss = false, sawBrokenCord = false;
                    // The starting direction is the heading every enter and exit frame must keep.
                    int direction = p.Frame.Direction;
                    double startX = p.Frame.X, lastX = startX, elapsed = 0, minGround = 1000, maxGround = -1000;
                    // 2400 ticks at 60 Hz caps a visit at 40 s, the same upper bound the duration
                    // check enforces.
                    for (int i = 0; i < 2400 && p.Running; i++)
                    {
                        p.TickPreview(TestHz);
                        PipFrame f = p.Frame;
                        // elapsed counts hidden ticks too, so the duration check measures the
                        // whole visit.
                        elapsed += TestHz;
                        if (!f.Visible) continue;
                        Check(!double.IsNaN(f.X) && !double.IsNaN(f.Y) && f.Alpha >= 0 && f.Alpha <= 1, "finite frame");
                        phases.Add(f.Phase);
                        clips.Add(f.Clip);
                        // Any blend below 1 shows a clip transition happened.
                        sawPack |= f.Blend < 1;
                        if (f.Phase == "enter" || f.Phase == "exit")
                            Check(f.Direction == direction && f.Alpha == 1, "walk stays opaque and faces its destination");
                        // The entrance counts only after moving more than 6 px from the start.
                        if (f.Phase == "enter") sawEnter |= Math.Abs(startX - f.X) > 6;
                        if (f.Phase == "exit") sawExit = true;
                        PipProp gift = f.Props.Find(v => v.Key == "gift" && v.Ground);
                        if (gift != null)
                        {
                            sawGift = true;
                            // A click 9 px above a grounded gift must be accepted; in this preview
                            // run no claim may follow.
                            Check(p.Click(gift.X, gift.Y - 9), "click box");
                        }
                        PipProp ball = f.Props.Find(v => v.Key == "snowball");
                        if (ball != null)
                        {
                            // Spin above 2 in magnitude shows the snowball actually rolls.
                            sawBall |= Math.Abs(ball.Spin) > 2;
                            if (f.Phase == "push")
                                Check((ball.X - f.X) * f.Direction >= 59, "the boulder stays in front of the pushing wings");
                        }
                        sawGlow |= f.Props.Exists(v => v.Key.StartsWith("bulb-") && v.Key.EndsWith("-glow") && v.Alpha > .01);
                        if (scene == PipScene.Lights && f.Phase == "glow" && f.ClipTime > 1)
                        {
                            // A cord drawn behind Pip and over 160 px back along his heading
                            // counts as the broken end trailing on the ground.
                            sawBrokenCord |= f.Props.Exists(v => v.Key == "cord" && v.Behind && (f.X - v.X) * f.Direction > 160);
                            PipProp[] glows = f.Props.Where(v => v.Key.EndsWith("-glow")).ToArray();
                            // Once the glow clip passes 1 s, all 13 glows must stay above alpha
                            // 0.83.
                            Check(glows.Length == 13 && glows.All(v => v.Alpha > .83), "full string stays lit while its lamps twinkle");
                        }
                        // An alpha strictly between 0.05 and 0.95 on a prop during exit shows it
                        // fading.
                        if (f.Phase == "exit") sawLoss |= f.Props.Exists(v => (v.Key == "snowball" || v.Key == "ice" || v.Key == "cord") && v.Alpha > .05 && v.Alpha < .95);
                        if (f.Phase == "downhill")
                        {
                            // Sample's y is Base minus interpolated depth; Pip's Y must match it
                            // within 0.001, proving ground contact on the real bank.
                            host.Snow.Sample(f.X, out double floor, out _);
                            Check(Math.Abs(f.Y - floor) < .001, "real terrain contact");
                            sawHill |= Math.Abs(f.Angle) > 4;
                            minGround = Math.Min(minGround, f.Y);
                            maxGround = Math.Max(maxGround, f.Y);
                        }
                        lastX = f.X;
                    }
                    // Each scene must enter, exit, blend and finish between 15 and 40 s of ticks.
                    Check(sawEnter && sawExit && sawPack && !p.Running && elapsed >= 15 && elapsed <= 40, "complete single visit, " + scene + " duration " + elapsed);
                    // The start must be more than 50 px beyond one edge and the last visible X
                    // more than 50 px beyond the other.
                    Check(direction > 0 ? startX < -50 && lastX > host.Width + 50 : startX > host.Width + 50 && lastX < -50,
                        "full crossing before hide: " + scene);
                    if (scene == PipScene.Broom)
                        Check(p.RemovedSnow > 5 && Math.Abs(start - host.Snow.Depth.Sum() - p.RemovedSnow) < .01, "broom removes real mass");
                    if (scene == PipScene.Boulder)
                        Check(sawBall && phases.Contains("release") && phases.Contains("wave"), "rolling release, then wave");
                    if (scene == PipScene.Gift)
                        Check(sawGift && host.Claims == 0 && host.Visits == 0 && p.Frame.Props.All(v => v.Key != "gift"),
                            "preview gives no collectible");
                    if (scene == PipScene.Lights)
                        Check(sawGlow && clips.Contains("free"), "garland untangles and lights");
                    if (scene == PipScene.Lights)
                        Check(sawBrokenCord, "free end of the garland trails on the ground");
                    if (scene == PipScene.Ice) Check(sawLoss, "stationary ice fades through departure");
                    if (scene == PipScene.Ice)
                        Check(phases.Contains("glide") && clips.Contains("faceplant") && clips.Contains("scarf")
                            && !clips.Contains("tumble"), "ice falls onto its belly and recovers");
                    // The downhill Y must span more than 18 px while the total snow stays
                    // unchanged within 0.001.
                    if (scene == PipScene.Hill)
                        Check(sawHill && maxGround - minGround > 18 && Math.Abs(start - host.Snow.Depth.Sum()) < .001, "actual descent preserves the bank");
                }
            }
            // Every column of this flat fixture is 3 deep; it is reused for the cadence and gate
            // checks below.
            Host flat = new Host(false);
            {
                // No ledge is an orderly skip. This is the Hill player's primary
                // scene; a bare floor must not be invented to stand on.
                PipBehavior p = new PipBehavior(flat, 3);
                // On uniform 3-deep snow Hill finds no drift to descend and Preview returns false.
                Check(!p.Preview(PipScene.Hill), "flat ground rejects hill");
            }
            {
                // A dry ledge can still host Ice and can be lost while a pile-
                // dependent scene is digging; both cases depart as no-reward.
                Host dry = new Host(false) { ForbidAccount = true };
                // Zero depth everywhere turns the ledge into bare ground.
                Array.Clear(dry.Snow.Depth, 0, dry.Snow.Depth.Length);
                PipBehavior p = new PipBehavior(dry, 28);
                // Rejected previews must leave Pip not running.
                Check(!p.Preview(PipScene.Broom) && !p.Preview(PipScene.Hill) && !p.Running, "dry ledge rejects snow-dependent scenes");
                Check(p.Preview(PipScene.Ice), "ice can use a dry ledge");
                // Gone makes Sample report no support anywhere, mid-scene.
                dry.Snow.Gone = true;
                // One 0.1 s tick must already switch the running scene to exit.
                p.TickPreview(.1);
                Check(p.Running && p.Frame.Phase == "exit", "lost support leads to an orderly departure");
                // Up to 30 s for the departure to finish.
                for (int i = 0; i < 300 && p.Running; i++) p.TickPreview(.1);
                Check(!p.Running && dry.Claims == 0 && dry.Visits == 0, "lost terrain grants no reward");
                // Gap makes Sample report no support for x between 239 and 265, cutting through
                // the hill's crest at 250.
                Check(!new PipBehavior(new Host(true) { Snow = { Gap = true } }, 2).Preview(PipScene.Hill), "hidden gap splits the hill");
            }
            // Intervals are minutes; interval * 60 is the first deadline in active seconds.
            foreach (int interval in new[] { 5, 15, 30 })
            {
                Host host = new Host(true);
                PipBehavior p = new PipBehavior(host, 40);
                p.SetVisitInterval(interval);
                // Stops one second short of the deadline.
                Natural(p, interval * 60 - 1);
                // Setting the same interval again must not restart the countdown.
                p.SetVisitInterval(interval);
                // No visit yet, and NextVisit still equals the original deadline.
                Check(host.Visits == 0 && p.NextVisit == interval * 60, "selected interval waits for eligible use");
                // A fullscreen tick must not advance active time even over 30 s.
                p.Tick(30, true, true, true, true);
                // The one remaining second reaches the deadline; with a 5-minute interval the
                // visit fires at 300 s and the next is set to 600.
                Natural(p, 1);
                Check(host.Visits == 1 && p.NextVisit == interval * 120, "fixed cadence starts at the deadline");
                // Switches to the other setting: 5 becomes 15, and 15 or 30 becomes 5.
                p.SetVisitInterval(interval == 5 ? 15 : 5);
                // A change schedules from the current active time: 5 to 15 adds 900 s, any change
                // to 5 adds 300 s.
                Check(p.NextVisit == p.ActiveSeconds + (interval == 5 ? 900 : 300), "change schedules a full new interval");
            }
            {
                Host host = flat;
                PipBehavior p = new PipBehavior(host, 40);
                // Baseline deadline before Rare doubles it.
                double ordinary = p.NextVisit;
                p.Rare = true;
                Check(p.NextVisit == 2 * ordinary, "rare visit cadence");
                p.Rare = false;
                Check(Math.Abs(p.NextVisit - ordinary) < .01, "normal cadence restored");
                // Each of these five ticks closes exactly one gate: license, setting, active use,
                // fullscreen, then the optional sleep argument.
                p.Tick(500, false, true, true, false);
                p.Tick(500, true, false, true, false);
                p.Tick(500, true, true, true, true);
                p.Tick(500, true, true, true, false, true);
                p.Tick(500, true, true, false, false);
                // After 2500 s of closed-gate ticks no active time has accrued and nothing is
                // shown.
                Check(p.ActiveSeconds == 0 && !p.Frame.Visible, "license, setting, active use, fullscreen and sleep gates");
                // Crossing the deadline by 0.01 s starts the first natural visit.
                Natural(p, p.NextVisit + .01);
                Check(p.Running && p.Frame.Visible && host.Visits == 1, "one natural visit after the active-use timer");
                double x = p.Frame.X;
                // A 10 s fullscreen tick hides Pip.
                p.Tick(10, true, true, true, true);
                Check(!p.Frame.Visible, "fullscreen hides");
                Natural(p, .01);
                // After resuming, X must move less than 6 px, so the hidden 10 s did not advance
                // the motion.
                Check(Math.Abs(p.Frame.X - x) < 6, "resume without advancing ten seconds of motion");
                // Revoking the license stops the visit and removes the hit target at the
                // remembered point.
                p.Tick(.1, false, true, true, false);
                Check(!p.Running && !p.HitTest(x, p.Frame.Y), "revocation removes live interactions");
            }
            {
                // A second eligible visit is a deliberate gift visit, but Pip
                // still arrives, trades, and departs before the parcel is shown.
                Host host = new Host(true) { Visits = 1 };
                // Visits starts at 1, so the next eligible visit is the second.
                PipBehavior p = new PipBehavior(host, 15);
                Natural(p, p.NextVisit + .02);
                Check(p.Frame.Scene == PipScene.Gift, "second eligible visit guarantees box");
                // Up to 40 s of natural ticks for the gift visit to end.
                for (int i = 0; i < 2400 && p.Running; i++) Natural(p, TestHz);
                PipProp gift = p.Frame.Props.Find(v => v.Key == "gift");
                // The parcel stays hittable 10 px above its base after Pip has left.
                Check(!p.Running && gift != null && p.HitTest(gift.X, gift.Y - 10), "box waits after the character exits");
                int wishes = 0;
                p.GiftOpened += delegate { wishes++; };
                // The repeated click must not send a second request while the first is unresolved.
                p.Click(gift.X, gift.Y - 10);
                p.Click(gift.X, gift.Y - 10);
                string request = host.LastRequest;
                Check(host.Claims == 1 && request != null, "only one claim in flight");
                // A response with a non-matching id is ignored; the matching failure below leaves
                // the box so a later click can retry.
                p.ResolveGift("wrong", true);
                p.ResolveGift(request, false);
                p.Click(gift.X, gift.Y - 10);
                // The retry reuses the same id, raising Claims to 2 while the wish fires only
                // once.
                Check(request == host.LastRequest && host.Claims == 2 && wishes == 1, "retries reuse the same visit id and do not duplicate a wish");
                // A duplicate success for the same id must be harmless.
                p.ResolveGift(request, true);
                p.ResolveGift(request, true);
                Check(!p.Frame.Props.Any(v => v.Key == "gift"), "only a successful matching response consumes the box");
            }
            {
                // First-visit variety has no back-to-back repeat.
                Host host = new Host(false) { Day = null };
                PipBehavior p = new PipBehavior(host, 21);
                PipScene? prior = null;
                for (int round = 0; round < 9; round++)
                {
                    // Advances exactly to the next deadline plus 0.01 s, whatever time remains.
                    Natural(p, p.NextVisit - p.ActiveSeconds + .01);
                    Check(p.Frame.Scene != prior, "no consecutive random repeat");
                    prior = p.Frame.Scene;
                    // 200 ticks of 0.15 s give each visit 30 s to finish before the next round.
                    for (int i = 0; i < 200; i++) Natural(p, .15);
                }
            }
            CheckBroomAndBoulder();
            WideScreens();
            PersistentGift();
            OfflineAndReplacement();
        }

        /// <summary>
        /// For three screen widths and every scene, tries seeds until both walking directions are
        /// seen and checks each crossing; then verifies scenes stay on the floor of a multi-edge
        /// world.
        /// </summary>
        static void OppositeEdges()
        {
            int crossings = 0;
            // 620 is narrower than a common screen; 3840 is a 4K width.
            foreach (int width in new[] { 620, 1080, 3840 })
            {
                foreach (PipScene scene in Enum.GetValues(typeof(PipScene)))
                {
                    HashSet<int> directions = new HashSet<int>();
                    // Stops as soon as both directions appear, trying at most 32 seeds;
                    // multiplying by 7919 spreads the seeds apart.
                    for (int seed = 1; seed <= 32 && directions.Count < 2; seed++)
                    {
                        Host host = new Host(true) { Snow = new Surface(true, width), ForbidAccount = true };
                        PipBehavior p = new PipBehavior(host, seed * 7919);
                        Check(p.Preview(scene), "edge route exists: " + scene);
                        int direction = p.Frame.Direction;
                        directions.Add(direction);
                        double previous = p.Frame.X, lastX = previous;
                        // Entrance must start at least 60 px beyond the chosen edge.
                        Check(direction > 0 ? previous <= -60 : previous >= width + 60, "enters entirely from beyond selected edge");
                        bool sawMiddle = false, sawExit = false;
                        // Tick budget grows with width: 620 gives (11 + 47) * 30 = 1740 ticks,
                        // 3840 gives (69 + 47) * 30 = 3480.
                        for (int i = 0; i < (width / 55 + 47) * 30 && p.Running; i++)
                        {
                            p.TickPreview(1.0 / 30);
                            PipFrame f = p.Frame;
                            if (!f.Visible) continue;
                            if (f.Phase == "enter" || f.Phase == "exit")
                            {
                                Check(f.Direction == direction && f.Alpha == 1, "no fade, reversal or early hide on route");
                                double step = (f.X - previous) * direction;
                                // At 30 Hz a step of at most 2.6 px is about 78 px/s; a small
                                // backward slip up to 0.15 px is tolerated.
                                Check(step >= -.15 && step <= 2.6, "bounded continuous walking speed");
                                if (f.Phase == "exit") sawExit = true;
                            }
                            else sawMiddle = true;
                            // Updated on every visible frame, including middle phases, so the
                            // first exit step is measured from where the middle action ended.
                            lastX = previous = f.X;
                        }
                        Check(!p.Running && sawMiddle && sawExit && (direction > 0 ? lastX >= width + 60 : lastX <= -60),
                            "opposite edge reached before hiding " + scene);
                        crossings++;
                    }
                    // Both signs of Direction must occur within the seeds tried.
                    Check(directions.Count == 2, "both route directions for " + scene + " on " + width);
                }
            }

            // A snowy window in the upper half must never be used; every scene
            // plays on the desktop floor, and Hill really slides down its bank.
            Winter world = new Winter(new Rectangle(0, 0, 1440, 900), 31);
            // The upper edge ends at y 630; any frame at or above y 700 would mean Pip stood on
            // it.
            Edge upper = new Edge(new IntPtr(778), new Rectangle(220, 180, 960, 450), false);
            // The floor edge spans the full 1440 px width at y 852.
            Edge floor = new Edge(new IntPtr(779), new Rectangle(0, 852, 1440, 48), true);
            world.SetEdges(new List<Edge> { upper, floor });
            // The bank is indexed in 7 px cells, as the profile below assumes.
            Bank ground = world.GroundLane(720);
            Bank window = world.Banks[upper.Id];
            // Every upper-window cell is filled to 90 so any disturbance is caught by the final
            // equality check.
            for (int x = 0; x < window.Snow.Length; x++) window.Snow[x] = 90;
            for (int x = 0; x < ground.Snow.Length; x++)
            {
                // Cell centre in pixels; cell 0 sits at 3.5 px.
                double gx = (x + .5) * 7;
                // A low base of 3 with a 58-high bump centred at 750 px and a 105-high drift
                // decaying from the left edge; at 3.5 px this gives about 97, at 750 px about 61.
                ground.Snow[x] = 3 + 58 * Math.Exp(-Math.Pow((gx - 750) / 90, 2)) + 105 * Math.Exp(-gx / 32);
            }
            foreach (PipScene scene in Enum.GetValues(typeof(PipScene)))
            {
                PipBehavior p = new PipBehavior(new PipWorldHost { World = world }, 45);
                Check(p.Preview(scene), "lower desktop admits " + scene);
                bool slid = false;
                double crest = 900;
                for (int i = 0; i < 1800 && p.Running; i++)
                {
                    p.TickPreview(1.0 / 30);
                    PipFrame f = p.Frame;
                    if (!f.Visible) continue;
                    // Y above 700 keeps every visible frame below the upper window.
                    Check(f.Y > 700, "ignore upper window snow in " + scene);
                    if (f.Phase == "crest") crest = f.Y;
                    // A slide counts once Y drops more than 25 px below the crest height.
                    if (f.Phase == "downhill" && f.Clip == "slide" && f.Y > crest + 25) slid = true;
                }
                Check(!p.Running && (scene != PipScene.Hill || slid), "complete real floor scene " + scene);
            }
            Check(window.Snow.All(d => d == 90), "upper window snow stays intact");
            // Reports the number of edge crossings checked.
            Console.WriteLine("Pip: " + crossings + " edge crossings and six floor-only Windows scenes, including a real downhill slide.");
        }

        /// <summary>
        /// Single-bank test fixture: Depth holds column snow heights and Sample/Sweep read and
        /// remove snow at fractional x.
        /// </summary>
        sealed class Surface : IPipSurface
        {
            public double Left { get { return 0; } }
            /// <summary>
            /// Right is the last column index, so a width of 620 gives Right 620 and Host.Width
            /// 620.
            /// </summary>
            public double Right { get { return Depth.Length - 1; } }
            /// <summary>
            /// Ground line in screen y; a column's snow top sits at Base - depth, so deeper snow
            /// has a smaller y.
            /// </summary>
            public double Base = 330;
            /// <summary>
            /// Recorded by Sweep so WideScreens can compare the brush tip with where snow was
            /// actually taken.
            /// </summary>
            public double LastBrushX;
            public readonly double[] Depth;
            public bool Gap;
            public bool Gone;

            /// <summary>
            /// Depth gets width + 1 columns so Right equals width.
            /// </summary>
            public Surface(bool hill, int width = 620)
            {
                // The snow fixture has 3..68 px and its crest is at x=250.
                Depth = new double[width + 1];
                for (int x = 0; x < Depth.Length; x++)
                {
                    // Hill profile 3 + 65 * exp(-((x - 250) / 75)^2): 68 at x 250, about 26.9 at x
                    // 325, otherwise a uniform 3.
                    Depth[x] = hill ? 3 + 65 * Math.Exp(-Math.Pow((x - 250) / 75.0, 2)) : 3;
                }
            }

            public bool Sample(double x, out double y, out double depth)
            {
                // left is clamped to [0, Length - 2] so Depth[left + 1] always exists.
                int left = (int)Math.Max(0, Math.Min(Depth.Length - 2, x));
                // Match DrawSnow: positions at or beyond the last column height.
                // Plateau and descent tests agree at integral endpoints.
                double t = Math.Max(0, Math.Min(1, x - left));
                depth = Depth[left] * (1 - t) + Depth[left + 1] * t;
                y = Base - depth;
                // Heights are filled even when false is returned; support requires not Gone, x in
                // [0, Length - 1), and outside the gap when Gap is set.
                return !Gone && x >= 0 && x < Depth.Length - 1 && (!Gap || x <= 239 || x >= 265);
            }

            /// <summary>
            /// Triangular brush: column i loses min(depth, amount * (1 - |i - x| / r)); with x 100,
            /// r 10 and amount 2, column 95 loses 1 and column 100 loses 2. Returns the total
            /// removed.
            /// </summary>
            public double Sweep(double x, double r, double amount)
            {
                LastBrushX = x;
                double c = 0;
                // Starts at the truncated x - r clamped to 0 and stops before x + r or the last
                // column.
                for (int i = Math.Max(0, (int)(x - r)); i < Depth.Length && i < x + r; i++)
                {
                    double take = Math.Min(Depth[i], amount * Math.Max(0, 1 - Math.Abs(i - x) / r));
                    c += take;
                    Depth[i] -= take;
                }
                return c;
            }
        }

        /// <summary>
        /// Test host exposing one Surface, counting visits and gift claims, and supplying a
        /// central-body hit mask.
        /// </summary>
        sealed class Host : IPipHost, IPipMotionPreferences, IPipHitMask
        {
            public Surface Snow;
            /// <summary>
            /// Account day returned by GiftUtcDay; tests set it to null for offline runs or change
            /// it to start a new day.
            /// </summary>
            public string Day = "2027-01-03";
            public bool ReduceMotion { get; set; }
            /// <summary>
            /// Only the Snow field is offered, so swapping Snow swaps the ground.
            /// </summary>
            public IEnumerable<IPipSurface> GroundSurfaces { get { yield return Snow; } }
            public int Visits;
            public int Claims;
            public bool ForbidAccount = false;
            public string LastRequest;
            /// <summary>
            /// Visit ids already counted, so RecordEligibleVisit ignores a repeated id.
            /// </summary>
            public readonly HashSet<string> Keys = new HashSet<string>();

            public Host(bool hill) { Snow = new Surface(hill); }
            /// <summary>
            /// Width follows the current Snow, so replacing Snow resizes the host.
            /// </summary>
            public double Width { get { return Snow.Right; } }
            public double Height { get { return 380; } }
            /// <summary>
            /// Throws when ForbidAccount is set so preview tests fail on any account read.
            /// </summary>
            public string GiftUtcDay { get { if (ForbidAccount) throw new InvalidOperationException("Preview read account"); return Day; } }
            /// <summary>
            /// Counts a visit only for a new id and returns the running total either way.
            /// </summary>
            public int RecordEligibleVisit(string day, string id)
            {
                if (Keys.Add(id)) Visits++;
                return Visits;
            }
            /// <summary>
            /// Records each request without answering; tests resolve it by calling ResolveGift
            /// themselves.
            /// </summary>
            public void RequestGift(string day, string id)
            {
                Claims++;
                LastRequest = id;
            }

            /// <summary>
            /// A 14 px wide column from 65 to 30 px above Frame.Y is the only opaque region.
            /// </summary>
            public bool Opaque(PipFrame f, double x, double y)
            {
                // Approximates the well-lit shell but deliberately leaves its
                // border invisible so this test locks down center-only opacity.
                return Math.Abs(x - f.X) < 7 && y > f.Y - 65 && y < f.Y - 30;
            }
        }

        /// <summary>
        /// Checks 4K behaviour: Ice spreads over the floor and lands belly first, Broom sweeps real
        /// snow, plateau choices have no bias, and ice rests on the bank.
        /// </summary>
        static void WideScreens()
        {
            Host host = new Host(false);
            // Replaces the default snow with a 3840-wide hill; the Host stays shared by all seeds
            // below.
            host.Snow = new Surface(true, 3840);
            // Across a wide desktop, ice visits should eventually use all four
            // quarters of the floor.
            bool[] buckets = new bool[4];
            HashSet<int> landings = new HashSet<int>();
            // 48 seeds, each multiplied by 7919.
            for (int seed = 0; seed < 48; seed++)
            {
                PipBehavior p = new PipBehavior(host, seed * 7919);
                Check(p.Preview(PipScene.Ice), "4K ledge choice");
                bool reset = false;
                double lastX = p.Frame.X, arrivalDepth = 0;
                for (int i = 0; i < 2000 && p.Running; i++)
                {
                    // 20 Hz is intentionally above this animation's natural
                    // speed; display hardware's motion-debt cap must not cross
                    // the whole screen merely because one timer frame is late.
                    p.TickPreview(.05);
                    PipFrame f = p.Frame;
                    if (!f.Visible) continue;
                    // At most 7.5 px per 0.05 s tick, 150 px/s.
                    Check(Math.Abs(f.X - lastX) <= 7.5, "no 4K teleport or crossing the whole screen on exit");
                    lastX = f.X;
                    // Only the first slip frame of each run is bucketed and sets the arrival
                    // point.
                    if (!reset && f.Phase == "slip")
                    {
                        // Quarters are 960 px wide: X 2000 falls into bucket 2; values are clamped
                        // into 0..3.
                        buckets[(int)Math.Max(0, Math.Min(3, f.X / 960))] = true;
                        reset = true;
                        // Pip frame X is the nearest edge of the crop, not body
                        // center; the plausible width therefore widens the old margin.
                        PipProp ice = f.Props.Find(v => v.Key == "ice");
                        // Arrival is 10 px inside the leading end of the ice: centre 500, width
                        // 80, Direction +1 gives 530.
                        arrivalDepth = ice.X + f.Direction * (ice.Width * .5 - 10);
                    }
                    if (f.Phase == "fall")
                    {
                        // Pip must land within 13.1 px of that point.
                        Check(Math.Abs(f.X - arrivalDepth) < 13.1, "awkward landing at the real end of the ice");
                        foreach (PipProp p2 in f.Props.Where(v => v.Key == "powder"))
                        {
                            // Powder must lie more than 10 px past the arrival along Direction,
                            // over supported snow.
                            Check(f.Clip == "faceplant" && (p2.X - arrivalDepth) * f.Direction > 10
                                && p.ActiveSurface.Sample(p2.X, out _, out _), "face-first impact lands in snow beyond the ice");
                            landings.Add(f.Direction);
                        }
                    }
                }
            }
            Check(landings.Count == 2, "belly-first snow landing in both directions");
            Check(buckets.All(v => v), "local visits reach all four floor quarters");

            {
                PipBehavior p = new PipBehavior(host, 75);
                // The broom's surface must be the host's only snow.
                Check(p.Preview(PipScene.Broom) && p.ActiveSurface == host.Snow, "sweep the deepest available snow");
                bool advanced = false, spray = false;
                double settled = double.NaN, removed = 0;
                for (int i = 0; i < 1800 && p.Running; i++)
                {
                    p.TickPreview(.04);
                    PipFrame f = p.Frame;
                    PipProp b = f.Props.Find(v => v.Attach == "brushTip");
                    if (b != null)
                    {
                        // y grows downward, so the tip may sit at most 2 px below the snow top.
                        Check(host.Snow.Sample(b.X, out double gy, out _) && b.Y < gy + 2,
                            "the centre of the tilted brush stays above the bank");
                        if (p.RemovedSnow > removed)
                        {
                            // Whenever RemovedSnow grows, the brush tip must be within 18 px of
                            // the last Sweep centre.
                            Check(Math.Abs(b.X - host.Snow.LastBrushX) < 18, "snow is removed under the actual bristle fan");
                            removed = p.RemovedSnow;
                            advanced = true;
                        }
                        // The first frame with a brush tip fixes the planted X.
                        if (double.IsNaN(settled)) settled = f.X;
                        Check(Math.Abs(settled - f.X) < .01 && Math.Abs(f.Angle) < 5, "braced sweeping stance stays upright with planted feet");
                        // Spray needs powder above alpha 0.15 and more than 5 px above the sampled
                        // snow top.
                        spray |= f.Props.Any(v => v.Key == "powder" && v.Alpha > .15
                            && host.Snow.Sample(v.X, out double sy, out _) && sy - v.Y > 5);
                    }
                }
                Check(advanced && spray && p.RemovedSnow > 0, "bristles remove real snow and lift a spray above the surface");

                // Equal worst snow stays along the whole plateau. Integral
                // endpoints also make the hill's summit cusp stable, and rejected
                // first guesses are not animated into the phase under test.
                Host plateau = new Host(false) { Snow = new Surface(false, 1920) };
                bool[] buckets2 = new bool[4];
                for (int seed = 0; seed < 40; seed++)
                {
                    PipBehavior q = new PipBehavior(plateau, seed);
                    Check(q.Preview(PipScene.Broom), "level snow can be swept");
                    // Up to 230 ticks of 0.16 s until sweeping begins.
                    for (int i = 0; i < 230 && q.Frame.Phase != "sweep"; i++) q.TickPreview(.16);
                    PipProp tip = q.Frame.Props.Find(v => v.Attach == "brushTip");
                    // Quarters of 480 px across the 1920 width; ClampBucket keeps the index in
                    // 0..3.
                    buckets2[ClampBucket(tip.X / 480)] = true;
                }
                Check(buckets2.All(v => v), "equal-depth plateau has no first-column bias");

                // Ordinary uphill/valley terrain is not mistaken for an equal
                // plateau merely because its flat floor appears in both samples.
                Host uneven = new Host(false);
                for (int x = 0; x < uneven.Snow.Depth.Length; x++)
                    uneven.Snow.Depth[x] = 3 + Math.Max(0, 52 - Math.Max(0, Math.Abs(285 - x) - 114) * .8);
                PipBehavior hill = new PipBehavior(uneven, 121);
                Check(hill.Preview(PipScene.Hill), "a broad flat summit still has a genuine ascent and descent");
            }

            {
                // A tiny uniform-depth ledge is not hard-rejected. Ice may
                // use it only as a slip-and-slide vignette whose support is just
                // a millimeter above the adjacent snow (local contact is still the
                // real floor plus the fixed two-pixel body offset).
                Host ledge = new Host(true);
                // Uses the default hill fixture with seed 16.
                PipBehavior p = new PipBehavior(ledge, 16);
                Check(p.Preview(PipScene.Ice), "ice finds a gentle ledge beside a large drift");
                for (int i = 0; i < 200 && p.Running; i++)
                {
                    p.TickPreview(.08);
                    PipFrame f = p.Frame;
                    PipProp ice = f.Props.Find(v => v.Key == "ice");
                    if (ice == null) continue;
                    // Samples the floor every 7 px across the ice's full width.
                    for (double dx = -ice.Width * .5; dx <= ice.Width * .5; dx += 7)
                    {
                        Check(ledge.Snow.Sample(ice.X + dx, out double floor, out _), "ice is supported");
                        // Support height along the tilted ice: the centre's Y plus tan(angle)
                        // times the offset.
                        double support = ice.Y + Math.Tan(ice.Angle * Math.PI / 180) * dx;
                        // Support may sit at most 0.12 px into the snow and less than 4.2 px above
                        // it.
                        Check(support <= floor + .12 && floor - support < 4.2, "ice cannot pierce a snowdrift or float far above it");
                    }
                }
            }
        }

        /// <summary>
        /// Truncates then clamps: 4.3 gives 3 and -0.5 gives 0.
        /// </summary>
        static int ClampBucket(double index)
        {
            return Math.Max(0, Math.Min(3, (int)index));
        }

        /// <summary>
        /// Checks broom footwork and snow removal on a uniform bank, then Boulder pushes on wide
        /// and compact shelves.
        /// </summary>
        static void CheckBroomAndBoulder()
        {
            // One independently correct surface is enough to prove the feet stay
            // on it; every multi-surface route proof belongs to Pip's impartial
            // selector. The host must not hand this test a target by chance.
            Host host = new Host(false);
            // Uniform depth 22 makes every untouched column exactly 22 afterwards.
            for (int i = 0; i < host.Snow.Depth.Length; i++) host.Snow.Depth[i] = 22;
            PipBehavior p = new PipBehavior(host, 537);
            Check(p.Preview(PipScene.Broom), "uniform bank for path verification");
            double dt = TestHz, lastBrush = -1, front = 0, minArc = double.MaxValue, maxArc = double.MinValue;
            bool nod = false;
            for (int i = 0; i < 1500 && p.Running; i++)
            {
                p.TickPreview(dt);
                PipFrame f = p.Frame;
                if (f.Phase == "nod") nod |= f.Clip == "nod";
                if (f.Phase != "sweep" || f.Clip != "sweep") continue;
                // ClipTime must advance 1.25 times dt per tick while sweeping.
                if (lastBrush >= 0) Check(Math.Abs((f.ClipTime - lastBrush) / dt - 1.25) < .001, "25% quicker brush cadence");
                lastBrush = f.ClipTime;
                front = f.X;
                PipProp tip = f.Props.Find(v => v.Attach == "brushTip");
                if (tip != null)
                {
                    minArc = Math.Min(minArc, tip.X);
                    maxArc = Math.Max(maxArc, tip.X);
                }
            }
            // The column under Pip's last sweep position must drop below 18 from the original 22.
            Check(nod && host.Snow.Depth[(int)front] < 18, "Pip settles into the cleaned snow and nods");
            double removed = 0;
            for (int x = 0; x < host.Snow.Depth.Length; x++)
            {
                // Removal is summed over the brush arc widened by 20 px each side.
                if (x > minArc - 20 && x < maxArc + 20) removed += 22 - host.Snow.Depth[x];
                // Columns more than 24 px from Pip and more than 38 px outside the arc must still
                // be exactly 22.
                if (Math.Abs(x - front) > 24 && (x < minArc - 38 || x > maxArc + 38))
                    Check(host.Snow.Depth[x] == 22, "real snow outside the two feet and brush path stays intact");
            }
            Check(removed > 320, "brush makes a visible clearing in front of Pip");

            // Run the real Boulder scene on an interior landmark and an edge
            // landmark: it must start far across the monitor and sweep to the
            // chosen edge only, including a pebble trailing outside it.
            HashSet<int> sides = new HashSet<int>();
            // Twelve seeds, each multiplied by 3547.
            for (int seed = 1; seed <= 12; seed++)
            {
                // Seed 1 splits the shelf with a hidden gap.
                Host boulderHost = new Host(false);
                boulderHost.Snow = new Surface(false, 3840);
                boulderHost.Snow.Gap = seed == 1;
                PipBehavior q = new PipBehavior(boulderHost, seed * 3547);
                Check(q.Preview(PipScene.Boulder) && q.ActiveSurface == boulderHost.Snow,
                    "interior shelf cannot hide a boulder at its edge");
                // The boulder's destination is the right edge when Pip faces right, otherwise x 0.
                double target = q.Frame.Direction > 0 ? boulderHost.Width : 0;
                double last = double.NaN, prefix = 0, arrival = 0;
                int arrivalSteps = 0;
                bool rimFinished = false;
                int direction = q.Frame.Direction;
                sides.Add(direction);
                // Pip's start must be more than the full width away from that destination.
                Check((target - q.Frame.X) * direction > boulderHost.Width, "start across monitor from boulder destination");
                for (int i = 0; i < 5400 && q.Running; i++)
                {
                    q.TickPreview(dt);
                    PipFrame f = q.Frame;
                    if (!f.Visible) continue;
                    PipProp ball = f.Props.Find(v => v.Key == "snowball");
                    if (ball != null)
                    {
                        if (f.Phase != "enter") Check(ball.Alpha > .999, "visible boulder remains opaque");
                        if (f.Phase == "push" && !double.IsNaN(last))
                        {
                            // While pushing, Pip must stay within half the screen width of the
                            // target edge.
                            Check(Math.Abs(f.X - target) < boulderHost.Width * .5, "final push toward nearest edge");
                            double delta = (ball.X - last) * direction;
                            Check(delta >= -.001, "boulder never rolls backwards during its push");
                            // The authored forward leg is 2.90 px/s; measure the
                            // ball, not Pip (who correctly slows down as he wears out).
                            if (arrivalSteps < 90) prefix += delta;
                            if (arrivalSteps >= 225 && arrivalSteps < 315) arrival += delta;
                            arrivalSteps++;
                        }
                        last = ball.X;
                    }
                    else if (f.Phase != "enter")
                        Check((last - target) * direction > 50, "trailing rim actually reaches screen edge before removal");
                    if (f.Phase == "wave")
                        rimFinished |= ball == null && (target - f.X) * direction > 20 && f.Clip == "happy";
                    // The exit walk must stay fully opaque.
                    if (f.Phase == "exit") Check(f.Alpha == 1, "departure does not dissolve");
                }
                Check(!q.Running && rimFinished && arrival > prefix * 1.25, "gradual acceleration, complete release and wave");
            }
            Check(sides.Count == 2, "boulder can exit both monitor edges");

            // A short 260 px plateau made the forward leg outrun the ball before
            // the old 8.4 px/s release started. Both flats stop at their first
            // curve crossing: neither contains the shorter main plateau.
            foreach (int width in new[] { 260, 420 })
            {
                Host host2 = new Host(false);
                host2.Snow = new Surface(false, width);
                for (int i = 0; i < host2.Snow.Depth.Length; i++)
                {
                    // d is the distance to the nearer end; the bump added peaks at 55 at d 46 and
                    // falls 1.8 per px, so it covers d about 15 to 77.
                    double d = Math.Min(i, width - i);
                    host2.Snow.Depth[i] += Math.Max(0, 55 - Math.Abs(d - 46) * 1.8);
                }
                for (int seed = 1; seed <= 4; seed++)
                {
                    // Four seeds per width.
                    PipBehavior q = new PipBehavior(host2, seed * 3547);
                    Check(q.Preview(PipScene.Boulder), "compact route available");
                    bool reached = false;
                    for (int i = 0; i < 2400 && q.Running; i++)
                    {
                        q.TickPreview(dt);
                        reached |= q.Frame.Phase == "wave";
                    }
                    Check(!q.Running && reached, "final shove clears a short route with a steep edge");
                }
            }
        }

        /// <summary>
        /// Checks that an unopened parcel survives later visits and a day change and still grants
        /// its wish.
        /// </summary>
        static void PersistentGift()
        {
            // The hard safeguard: an unopened parcel remains reachable across
            // ordinary visits. Nothing may expire it and no stale response can
            // consume it. Only GiftOpened does that, on the already-running cycle.
            Host host = new Host(true);
            // Visits 1 makes the next natural visit the gift visit.
            host.Visits = 1;
            PipBehavior p = new PipBehavior(host, 17);
            Natural(p, p.NextVisit + .01);
            int opened = 0;
            p.GiftOpened += delegate { opened++; };
            // Up to 40 s for the gift visit to end.
            for (int i = 0; i < 400 && p.Running; i++) Natural(p, .1);
            Check(p.HasGift, "standing parcel");
            // Advances to the next deadline plus 0.1 s.
            Natural(p, p.NextVisit - p.ActiveSeconds + .1);
            Check(p.Running && p.Frame.Scene != PipScene.Gift && p.HasGift, "an unopened parcel permits the next visit");
            // A different day with visits reset to 0 must not let the old box claim today's
            // reward.
            host.Day = "2027-01-04";
            host.Visits = 0;
            Natural(p, .05);
            PipProp gift = p.Frame.Props.Find(v => v.Key == "gift" && v.Ground);
            // Opening must fire GiftOpened once, send no claim, and clear HasGift.
            Check(gift != null && p.Click(gift.X, gift.Y - 10) && opened == 1 && host.Claims == 0 && !p.HasGift,
                "yesterday's box offers its wish without today's reward");
        }

        /// <summary>
        /// Checks an offline visit delivering its wish without account requests, then a new day
        /// replacing an unopened box.
        /// </summary>
        static void OfflineAndReplacement()
        {
            // Offline is verified once on the actual GiftOpened day, independent
            // of when the user eventually comes back. A second offline day must
            // simply produce the newest valid box without later contacting store.
            Host offline = new Host(true) { Day = null };
            PipBehavior off = new PipBehavior(offline, 19);
            // At most 40 visits, each given 185 ticks of 0.15 s (27.75 s), until a parcel appears.
            for (int guard = 0; guard < 40 && !off.HasGift; guard++)
            {
                Natural(off, off.NextVisit - off.ActiveSeconds + .01);
                for (int seg = 0; seg < 185; seg++) Natural(off, .15);
            }
            int offered = 0;
            off.GiftOpened += delegate { offered++; };
            PipProp gift = off.Frame.Props.Find(v => v.Key == "gift" && v.Ground);
            // Opening must fire GiftOpened once with no claims or recorded visits.
            Check(gift != null && off.Click(gift.X, gift.Y - 9)
                && offered == 1 && offline.Claims == 0 && offline.Visits == 0,
                "offline visit delivers a wish without account requests");

            // Visits 1 makes this host's next natural visit a gift visit.
            Host day = new Host(true) { Visits = 1 };
            PipBehavior nextDay = new PipBehavior(day, 35);
            Natural(nextDay, nextDay.NextVisit + .01);
            for (int seg = 0; seg < 185; seg++) Natural(nextDay, .15);
            Check(nextDay.HasGift, "first day's unopened box");
            // Moves to a different day with visits reset, so a fresh gift visit becomes due.
            day.Day = "2027-01-04";
            day.Visits = 0;
            // The first visit on the new day is ordinary; the second must be the Gift scene.
            for (int visit = 0; visit < 2; visit++)
            {
                Natural(nextDay, nextDay.NextVisit - nextDay.ActiveSeconds + .01);
                if (visit == 1) Check(nextDay.Frame.Scene == PipScene.Gift,
                    "new valid daily delivery replaces yesterday's box on visit two");
                for (int seg = 0; seg < 185; seg++) Natural(nextDay, .15);
            }
            gift = nextDay.Frame.Props.Find(v => v.Key == "gift" && v.Ground);
            // Clicking the replacement box sends exactly one claim for the new day.
            Check(gift != null && nextDay.Click(gift.X, gift.Y - 9) && day.Claims == 1,
                "replacement box uses the new verified day");
        }
    }
}
