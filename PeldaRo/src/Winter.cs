/*
 * Simulates snow and snow toys for one screen area. The app calls SetEdges with window and taskbar
 * rectangles to rebuild the Banks dictionary, and calls Step once per frame. Step runs snowfall,
 * flake flight and landing, bank settling and corner spills, then StepToys for balls, parcels,
 * duels and the visitor. Each bank holds per-column depth arrays that flakes fill, pointer strokes
 * knock off or roll into balls, and the plow clears through SweepPlow. The ground bank sits under
 * a fixed key that every SetEdges call recreates; the constructor makes the first call, so lookups
 * of Banks[floor] work from then on. Other instances, passed in or listed in Neighbors, exchange
 * balls, plow loads and duel throws, with positions shifted by the offset between the two Areas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace PeldaRo
{
    // One continuous living world across the desktop: falling flakes, snow
    // banks along window tops and the taskbar, snowballs and the visitor.
    internal class Winter
    {
        /// <summary>
        /// Width in pixels of one snow column. Every bank keeps one Snow and one Open entry per
        /// column, found as (x - bank.X) / Cell, so x = 30 on a bank starting at 9 falls in column
        /// 3.
        /// </summary>
        internal const int Cell = 7;
        /// <summary>
        /// Key of the ground bank in Banks. SetEdges registers it on every call, with its top line
        /// at the area's bottom edge and its width the full area width.
        /// </summary>
        private static readonly IntPtr floor = new IntPtr(-5);
        internal const double PlowPeriod = 600d;
        /// <summary>
        /// Scales how much one landing weather flake adds: ledges take 0.30 and the taskbar or
        /// floor 0.20, as used by the accumulation loop in Step.
        /// </summary>
        internal const double LedgeRate = 0.30, GroundRate = 0.20;
        /// <summary>
        /// Evaluated once when the type is initialised. A missing, non-numeric or unreadable build
        /// value counts as 0, which gives square corners. When true, ordinary window banks get a
        /// corner radius of 8 scaled pixels in SetEdges.
        /// </summary>
        internal static bool RoundedCorners = WindowsBuild() >= 22000;

        /// <summary>
        /// Seeded in the constructor, so one seed with the same sequence of calls repeats the same
        /// flakes, bank seeds and random choices.
        /// </summary>
        private readonly Random rng;
        internal double YetiY;
        // Asked for the day when a daily parcel opens; a negative day skips the animation.
        internal Func<int> OpenGift;
        /// <summary>
        /// throwClock counts down to the visitor's next throw, throwsLeft counts throws until the
        /// final hit, and runDirection is +1 when the visitor enters from the left.
        /// </summary>
        private double throwClock; private int throwsLeft; private int runDirection;
        /// <summary>
        /// Current duel: duelA belongs to this world and duelB to rivalWorld, which may be this
        /// world or a neighbour. lastThrower with consecutiveThrows keeps one side from throwing
        /// more than twice in a row.
        /// </summary>
        private Ball duelA, duelB, lastThrower; private Winter rivalWorld;
        private int consecutiveThrows;
        internal double ThrowPose;   // raised arm, 0..1
        internal double Celebration; // cheering after a hit
        /// <summary>
        /// The visitor's last shot at its target. Play holds the visitor still until this shot is
        /// gone, and starts the celebration when it breaks the target.
        /// </summary>
        private Toss finalThrow;
        internal bool VisitorActive;
        /// <summary>
        /// yetiHeld is true while the pointer drags the visitor by the torso; a YetiX of -1 means
        /// no visitor is on screen.
        /// </summary>
        bool yetiHeld; internal double WalkPhase, YetiX = -1;
        /// <summary>
        /// TransferFlying is asked about a free ball that has left the area and returns true when
        /// it took the ball, after which StepToys drops the ball from Balls.
        /// </summary>
        Ball yetiTarget; internal Func<Ball, bool> TransferFlying;
        /// <summary>
        /// Reports whether another screen lies below at a given x; a falling ball over such a place
        /// passes through the floor and taskbars instead of landing.
        /// </summary>
        internal Func<double, bool> ScreenBelow;
        /// <summary>
        /// A short-lived grain shown where a rolling ball picked up snow. It is dropped once Age
        /// reaches Duration, once the ball leaves that bank, or once the ball is gone.
        /// </summary>
        internal sealed class PackingGrain { internal Ball Ball; internal Bank Bank; internal double Offset, Depth, Side, Age, Duration, Radius; }
        internal readonly List<PackingGrain> Packing = new List<PackingGrain>(12 * 3);
        /// <summary>
        /// Largest snowball radius, taken from the area's shorter side: 1080 gives 1080 × 73 / 2160
        /// = 36.5, 2160 gives 73, and the result is kept within 30 to 90. PlowScale and many other
        /// sizes derive from it.
        /// </summary>
        internal double MaxRadius { get { return Math.Max(30, Math.Min(90, Math.Min(Area.Width, Area.Height) * 73.0 / 2160.0)); } }
        /// <summary>
        /// The hand ring buffer keeps 16 samples. HandWindow is the span in seconds measured for
        /// the throw speed; HandStill is the span in which a resting hand must not have moved.
        /// </summary>
        private const int HandSamples = 16;
        private const double HandWindow = 0.07, HandStill = 0.06;
        /// <summary>
        /// Multiplies the gravity of every ball; ThrowGravity divides it back out, so thrown balls
        /// fall at full strength.
        /// </summary>
        internal const double FallSoftness = 0.78;
        /// <summary>
        /// Hop timing and shape for LaunchSnowman and StepHop. HopWarning gives the seconds of edge
        /// spray before the leap and HopSquash the seconds of landing squash. Apexes are shares of
        /// the figure's height, strides are multiples of its half width, and HopsMin to HopsMax
        /// hops are made per entrance.
        /// </summary>
        internal const double HopMinSeconds = 10 * 60d, HopMaxSeconds = 15 * 60d;
        internal const double HopWarning = 0.4, HopSquash = 0.15;
        internal const double HopSquashDepth = 0.1;
        internal const double HopGravityShare = 0.4;
        internal const double HopSizeShare = 0.68;
        internal const double HopFirstApex = 0.35, HopSmallApexMin = 0.14, HopSmallApexMax = 0.26;
        internal const double HopStrideMin = 0.8, HopStrideMax = 1.7, HopTurnChance = 0.3;
        internal const double HopRestMin = 0.08, HopRestMax = 0.3;
        internal const int HopLimit = 3, HopsMin = 6, HopsMax = HopsMin + 4;
        /// <summary>
        /// Prank timings are in seconds and speeds in unscaled pixels per second. PrankClimbMin and
        /// PrankClimbMax clamp the climb speed in PlanClimb; PrankLeapGravity drives the leap and
        /// PrankFallGravity the tumble.
        /// </summary>
        internal const double PrankMinSeconds = 15 * 60, PrankMaxSeconds = 30 * 60;
        internal const double PrankApproachTime = 3d, PrankApproachMin = 150d, PrankApproachMax = 320d;
        internal const double PrankClimbTime = 2.5, PrankClimbMin = 150d, PrankClimbMax = 340d;
        internal const double PrankMount = 0.35, PrankCrouch = 0.22, PrankLeapGravity = 2200d;
        internal const double PrankLeapAbove = 0.1, PrankPullOver = 0.4, PrankTopWalk = 113d, PrankWait = 0.3;
        internal const double PrankWindup = 0.5, PrankPress = 0.12;
        internal const double PrankShake = 0.9, PrankRunSpeed = 300d;
        internal const double PrankFallGravity = 900d;

        /// <summary>
        /// The screen rectangle in desktop coordinates. Every position inside the simulation is
        /// relative to its top-left corner, and cross-screen code adds the difference between two
        /// Areas.
        /// </summary>
        internal readonly System.Drawing.Rectangle Area;
        internal const double YetiRunSpeed = 220d;
        double runSpeed = YetiRunSpeed;
        /// <summary>
        /// Per floor column, the bank (floor or open taskbar) that owned the column's snow after
        /// the last SetEdges, so that snow can follow when a taskbar covers or uncovers the floor.
        /// </summary>
        Bank[] previousGround; // which lane owned each ground cell last time
        internal readonly Comfort Comfort;
        /// <summary>
        /// Banks keyed by window handle, plus the floor under its fixed key.
        /// </summary>
        internal readonly Dictionary<IntPtr, Bank> Banks = new Dictionary<IntPtr, Bank>();
        internal readonly List<Flake> Flakes = new List<Flake>();
        internal readonly List<Ball> Balls = new List<Ball>();
        // Balls flying in from another screen wait here until the frame is finished.
        readonly List<Ball> incomingBalls = new List<Ball>();
        // The ball the hand is rolling, with its goal and speed.
        Ball rolling;
        /// <summary>
        /// rollGoal is the x the rolled ball heads for, rollSpeed its current speed and rollIdle
        /// the seconds without progress; AdvanceRoll lets go of the ball after 0.48 idle seconds.
        /// </summary>
        double rollGoal, rollSpeed, rollIdle;
        internal readonly List<Toss> Shots = new List<Toss>();

        public double PlowX = -100, PlowY; // blade position, updated by the app
        /// <summary>
        /// With Accumulate off, depths freeze: flakes still fall and land but add nothing, and
        /// deposits and footprints are skipped. With Toys off, balls, parcels, duels and the
        /// visitor stop, and every stroke only knocks snow off.
        /// </summary>
        public bool Accumulate = true, Toys = true;
        internal bool WinterSkin;
        internal string OutfitSku;
        /// <summary>
        /// Wind shifts falling weather flakes sideways by Wind × (42 + 12 × layer) scaled pixels
        /// per second.
        /// </summary>
        public double DisplayScale = 1, Wind;
        /// <summary>
        /// Worlds of other screens that this one may pick duel rivals from; Connected also counts
        /// this world itself.
        /// </summary>
        internal readonly List<Winter> Neighbors = new List<Winter>();
        /// <summary>
        /// PlowDirection is -1 or +1 for the blade's travel and decides on which side of the blade
        /// the cargo and the mound sit.
        /// </summary>
        internal double PlowWidth; internal int PlowDirection = -1, PlowDesign;
        internal double TreadPhase;
        int yetiFacing = 1;
        internal double GiftSize => 74 * DisplayScale; // closed parcel edge
        internal readonly List<Parcel> OpeningGifts = new List<Parcel>();
        internal bool IsPrimary = true; internal bool GiftAllowed = true;
        /// <summary>
        /// Day given to the daily parcel when ShowGift creates it.
        /// </summary>
        internal int NextGiftDay = 1;
        internal Parcel DailyGift, TestGift;
        /// <summary>
        /// PlowCargo holds balls taken out of Balls and carried in front of the blade;
        /// ClearPlowLoad empties it.
        /// </summary>
        internal bool Plowing; internal readonly List<Ball> PlowCargo = new List<Ball>();
        internal double PlowMass;
        /// <summary>
        /// Snow area the blade has cleared since the last ClearPlowLoad; it sets how full the mound
        /// looks.
        /// </summary>
        double plowPowderArea;
        /// <summary>
        /// time is the simulation clock in seconds; spawn collects the fractional flakes owed by
        /// UpdateSnowfall.
        /// </summary>
        private double time, spawn;
        internal double AnimationTime { get { return time; } }
        internal readonly PointerTrail PointerTrail = new PointerTrail();
        double yetiVy, yetiVx; Bank yetiSupport;
        double gameClock = 6; // The first throw should not wait for a long interval.
        /// <summary>
        /// Seconds until StepGift may place the next daily parcel; after each placement the wait is
        /// 105 seconds.
        /// </summary>
        double giftClock = 60;
        double rolled;   // snow gathered toward a new ball
        double settleAt; // next settling pass
        internal int ClickStyle;
        /// <summary>
        /// ClickPoint and ClickLeft are set when the prank presses its button, to the button's
        /// position and 0.34 seconds of click effect; HasPointerEffect reports them.
        /// </summary>
        internal System.Windows.Point ClickPoint;
        internal double ClickLeft;
        /// <summary>
        /// Pointer position of the previous frame in area coordinates, or null when the pointer was
        /// off this screen, so re-entering the screen produces no stroke.
        /// </summary>
        System.Windows.Point? lastMouse;
        /// <summary>
        /// Set while a prank runs; StepPrank then controls the visitor.
        /// </summary>
        internal Prank Prank;
        internal string PrankRefusal;
        internal Action<int> YetiSays;

        /// <summary>
        /// Builds the ground bank through SetEdges with no windows, then seeds min(320, width / 5)
        /// flakes at random heights. A 1920-wide area starts with 320 falling flakes and an
        /// 800-wide one with 160.
        /// </summary>
        public Winter(System.Drawing.Rectangle area, int seed)
        {
            Area = area;
            Comfort = new Comfort(area);
            rng = new Random(seed);
            PlowWidth = 154 * PlowScale;
            SetEdges(new List<Edge>());
            // Drops the ownership record made by the empty SetEdges call; the next call allocates
            // a fresh one and moves no snow.
            previousGround = null;
            for (int i = 0; i < Math.Min(320, area.Width / 5); i++)
            {
                var flake = NewFlake();
                flake.Y = rng.NextDouble() * area.Height;
                Flakes.Add(flake);
            }
        }

        static int WindowsBuild()
        {
            try
            {
                int parsed;
                // Registry.GetValue yields null when the key is missing and a non-numeric string
                // fails TryParse; both give 0, as does any exception.
                var build = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", null) as string;
                return build != null && int.TryParse(build, out parsed) ? parsed : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Blade height as a share of PlowWidth for each design; unknown designs use 0.3. With
        /// PlowWidth 154 and design 4, the blade stands 43.1 pixels tall.
        /// </summary>
        internal static double BladeShare(int design)
        {
            switch (design)
            {
                case 3: return 0.25;
                case 4: return 0.28;
                case 5: return 0.23;
                case 6: return 0.18;
                default: return 0.3;
            }
        }
        internal double BladeHeight { get { return BladeShare(PlowDesign) * PlowWidth; } }

        /// <summary>
        /// 1 when MaxRadius is 73, that is on a 2160-pixel short side, and 0.5 at 36.5. Plow sizes
        /// and the speeds of crumb and spill flakes scale with it.
        /// </summary>
        internal double PlowScale { get { return MaxRadius / 73.0; } }
        internal double BaseVehicleWidth { get { return 308 * PlowScale; } }
        /// <summary>
        /// Width of each plow design as a share of BaseVehicleWidth; design 6 uses the full 308 ×
        /// PlowScale.
        /// </summary>
        internal static double SizeFactor(int design)
        {
            switch (design)
            {
                case 3: return 0.400;
                case 4: return 0.483;
                case 5: return 0.446;
                case 6: return 1.0;
                default: return 0.438;
            }
        }
        internal double VehicleWidth { get { return BaseVehicleWidth * SizeFactor(PlowDesign); } }

        /// <summary>
        /// Empties every bank's snow and removes balls, shots, parcels, the visitor and any duel,
        /// but keeps the banks and the falling flakes. The duel clock restarts at 6 seconds.
        /// </summary>
        public void Clear()
        {
            foreach (var bank in Banks.Values) Array.Clear(bank.Snow, 0, bank.Snow.Length);
            Balls.Clear();
            Shots.Clear();
            rolling = null;
            rolled = 0;
            DailyGift = TestGift = null;
            YetiX = -1;
            yetiHeld = false;
            VisitorActive = false;
            Prank = null;
            yetiTarget = null; ThrowPose = 0;
            OpeningGifts.Clear();
            Packing.Clear();
            incomingBalls.Clear();
            Celebration = 0;
            finalThrow = null;
            ClearPlowLoad();
            EndDuel();
            gameClock = 6;
        }

        /// <summary>
        /// Pulses between 0 and 1 with a period of 2π / 8, about 0.79 seconds.
        /// </summary>
        internal double Beacon { get { return 0.5 + 0.5 * Math.Cos(time * 8); } }
        /// <summary>
        /// Visitor height in pixels; the 450-unit sprite coordinates in YetiHand map onto it.
        /// </summary>
        internal double YetiHeight { get { return 42.9 * DisplayScale; } }
        // Sprite frame: walk cycle, cheering, or the throw poses.
        internal int YetiFrame
        {
            get
            {
                // Celebration runs from 1 down to 0 over one second and maps to frames 24 to 47: 1
                // gives 24, 0.5 gives 36, and the Min keeps values near 0 at 47.
                if (Celebration > 0) return 24 + Math.Min((int)((1 - Celebration) * 24), 23);
                // Throw poses take frames 48 to 53; a pose of 0.6 rounds to 3 and shows frame 51.
                if (ThrowPose > 0) return 48 + (int)Math.Round(5 * ThrowPose);
                // While tumbling, the walk cycle runs at 28 frames per second whatever the
                // movement.
                if (Prank != null && Prank.Stage == PrankStage.Fall) return (int)(time * 28) % 24;
                // Standing still or being held shows frame 48, the same frame as an arm at rest.
                if (yetiHeld || Math.Abs(yetiVx) < 4 * DisplayScale) return 48;
                return (int)(WalkPhase * 24) % 24;
            }
        }
        // The throwing hand of the current pose.
        internal System.Windows.Point YetiHand
        {
            get
            {
                // Rounds the pose to fifths, so the hand matches the frame that YetiFrame picks.
                // The arm turns by up to -111 degrees around a shoulder in 450-unit sprite space.
                // At pose 0 the hand sits at (377, 430), which is 144 units forward of the centre
                // and 25 above the feet, scaled by YetiHeight / 450 and mirrored by Facing.
                var p = Math.Round(5 * ThrowPose) / 5;
                double a = -111.0 * p * Math.PI / 180.0;
                double gx = 363.0 - 7 * p + 14 * Math.Cos(a) - 155 * Math.Sin(a);
                double gy = 275.0 + 8 * p + 14 * Math.Sin(a) + 155 * Math.Cos(a);
                return new System.Windows.Point(YetiX + Facing * (gx - 233) * YetiHeight / 450, YetiY + (gy - 455) * YetiHeight / 450);
            }
        }
        /// <summary>
        /// A ball can be targeted when it is a finished snowman that is not held, rests on a bank
        /// and is still in this world's list.
        /// </summary>
        internal bool TargetReady(Ball b) { return b != null && b.Finished && !b.Held && b.Support != null && Balls.Contains(b); }
        internal double PlowMoundLength { get; private set; }
        /// <summary>
        /// Returns the top line of the ground lane at x, not the snow surface; x is clamped into
        /// the area.
        /// </summary>
        internal double PlowSurface(double x) { return GroundLane(Math.Max(0, Math.Min(Area.Width - 1, x))).Y; }

        internal bool HasPointerEffect { get { return ClickLeft > 0 || PointerTrail.Count > 0; } }
        internal void ShowGift(bool preview, int previewDay = 1, Action opened = null)
        {
            // x is spread around the middle but kept 0.6 × GiftSize from both edges; at width 1920
            // and scale 1 the range is 44.4 to 1875.6.
            double margin = GiftSize * 0.6, x = Area.Width * 0.5 + (rng.NextDouble() - 0.5) * Math.Max(0, Area.Width - 2 * margin);
            var lane = GroundLane(x);
            // The parcel starts 0.7 × GiftSize above the lane's top line and SettleParcel drops
            // it; Offset pins it to the lane, so it follows a moving taskbar.
            var gift = new Parcel { X = x, Lane = lane, Offset = x - lane.X, Y = lane.Y - GiftSize * 0.7, Day = preview ? previewDay : NextGiftDay, Preview = preview, PreviewOpened = opened };
            // A new preview removes any earlier preview animations still playing.
            if (preview) OpeningGifts.RemoveAll(p => p.Preview);
            if (preview) TestGift = gift; else DailyGift = gift;
        }

        internal double PlowLoad { get; private set; }

        // Height of the loaded blade's mound.
        internal double MoundTop { get; private set; }
        /// <summary>
        /// Cleared powder area at which the mound is about 63% full, because SweepPlow uses fill =
        /// 1 - exp(-area / MoundReference). It is never below 1, so the division stays finite.
        /// </summary>
        double MoundReference { get { return Math.Max(1, PlowThreshold * Area.Width * 0.93 / 1.72 * 0.38); } }
        internal double MoundCeiling { get { return BladeHeight * 1.1; } }
        /// <summary>
        /// Ground depth used as the unit of GroundFill: 12% of the base vehicle width.
        /// </summary>
        internal double PlowThreshold { get { return 0.12 * BaseVehicleWidth; } }

        // Average ground depth relative to the plow threshold.
        internal double GroundFill()
        {
            // Samples the ground every Cell pixels, starting at 3 so that each sample falls inside
            // a column. A result of 1 means the ground averages PlowThreshold deep; an area 3
            // pixels wide or less returns 0.
            double depth = 0;
            int samples = 0;
            for (int x = 3; x < Area.Width; x += Cell)
            {
                var lane = GroundLane(x);
                depth += lane.DepthAt(x);
                samples++;
            }
            return samples != 0 ? depth / samples / PlowThreshold : 0;
        }

        internal void ClearPlowLoad()
        {
            // PlowMoundLength is reset with the rest of the load, so the next sweep starts from an
            // empty blade.
            PlowCargo.Clear();
            plowPowderArea = PlowLoad = PlowMass = PlowMoundLength = 0;
        }

        /// <summary>
        /// Depth a new floor or taskbar starts with: capacity 25 gives 3 + 8 = 11, and any capacity
        /// above 43.75 gives the maximum of 17.
        /// </summary>
        internal static double StartingGroundDepth(double capacity) { return 3 + Math.Min(14, capacity * 0.32); }

        Flake NewFlake()
        {
            // Layer runs from 0 to 2; higher layers get larger flakes (0.8 + 0.65 × layer, plus up
            // to 0.8) and faster falls. Rank is a per-flake random number that later decides which
            // surfaces the flake may land on.
            int layer = rng.Next(3);
            return new Flake { X = rng.NextDouble() * Area.Width, Y = -4, Layer = layer, R = 0.8 + layer * 0.65 + rng.NextDouble() * 0.8, Vy = 24 + 22 * layer + rng.NextDouble() * 27, Phase = rng.NextDouble() * 7, Rank = rng.NextDouble() };
        }

        // Window tops and taskbars become snow banks; banks of windows that
        // are gone drop their snow.
        public void SetEdges(List<Edge> windows)
        {
            // seen collects every bank kept by this call. cover collects the window boxes already
            // handled, which hide the banks of windows later in the list. taskbarCover collects
            // the open stretches of taskbars, which hide the floor.
            var seen = new HashSet<IntPtr>();
            var cover = new List<System.Drawing.Rectangle>();
            var taskbarCover = new List<System.Drawing.Rectangle>();
            var taskbars = new List<Bank>();
            // True when a non-taskbar window spans the top edge, covers at least 90% of the width
            // and reaches 86% of the height; the flag is copied onto each taskbar bank.
            bool maximizedRim = windows.Any(e => !e.Taskbar && e.Box.Top <= Area.Top + 1 && System.Drawing.Rectangle.Intersect(e.Box, Area).Width >= Area.Width * 0.9 && e.Box.Bottom >= Area.Top + Area.Height * 0.86);
            foreach (var edge in windows)
            {
                var box = edge.Box;
                // Windows entirely off this screen neither get a bank nor hide anything.
                if (!box.IntersectsWith(Area)) continue;
                // A window that starts at the top edge, reaches below 80% of the height and is at
                // least 72% as wide as the area gets a ceiling bank 8 scaled pixels below the top;
                // Step clears that bank's snow every frame.
                bool ceiling = !edge.Taskbar && box.Top <= Area.Top + 1 && box.Bottom > Area.Top + Area.Height * 0.8 && box.Width >= Area.Width * 0.72;
                // Any other window needs a top strictly inside the area, below its first row;
                // widths of 32768 or more get no bank. A window without a bank still hides others
                // through cover.
                if ((ceiling || box.Top > Area.Top + 1 && box.Top < Area.Bottom) && box.Width < 32768)
                {
                    // Taskbars probe openness up to 5 pixels below their top, inside the bar, so
                    // windows lying over the bar close it. All other banks probe one pixel above
                    // their top line.
                    UpdateBank(edge.Id, box.Left - Area.Left, ceiling ? (int)Math.Round(8 * DisplayScale) : box.Top - Area.Top, box.Width, cover, edge.Taskbar ? Math.Min(box.Height - 1, 5) : -1);
                    var bank = Banks[edge.Id];
                    // Computed before Taskbar is overwritten, so it is true only on the call where
                    // a bank turns into a taskbar.
                    bool becameTaskbar = edge.Taskbar && !bank.Taskbar;
                    bank.Taskbar = edge.Taskbar;
                    bank.Ceiling = ceiling;
                    seen.Add(edge.Id);
                    bank.Corner = RoundedCorners && !edge.Taskbar && !ceiling && !edge.Maximized ? Math.Round(8 * DisplayScale) : 0;
                    if (bank.Taskbar)
                    {
                        bank.TaskbarScale = DisplayScale;
                        bank.MaximizedRim = maximizedRim;
                        taskbars.Add(bank);
                        // Turns each run of open taskbar columns into one cover rectangle. With
                        // Open = [false, true, true, false] and width 25, the run is columns 1 and
                        // 2, and the rectangle starts 7 pixels in and is 14 wide; the last run is
                        // clipped to the box width.
                        int i = 0;
                        while (i < bank.Open.Length)
                        {
                            if (!bank.Open[i]) { i++; continue; }
                            int start = i;
                            while (i < bank.Open.Length && bank.Open[i]) i++;
                            int end = Math.Min(box.Width, i * Cell);
                            taskbarCover.Add(new System.Drawing.Rectangle(box.Left + start * Cell, box.Top, end - start * Cell, box.Height));
                        }
                        // A bank that has just become a taskbar starts at ground depth, capped by
                        // RimLimit.
                        if (becameTaskbar && Accumulate)
                            for (int c = 0; c < bank.Snow.Length; c++) bank.Snow[c] = Math.Min(StartingGroundDepth(bank.Capacity[c]), bank.RimLimit(c));
                    }
                }
                // Added after this window's own bank, so the window hides only the banks of
                // windows later in the list.
                cover.Add(box);
            }
            // The floor is hidden only by open taskbar stretches, never by windows.
            UpdateBank(floor, 0, Area.Height, Area.Width, taskbarCover);
            seen.Add(floor);
            // Ground snow follows the taskbar as it covers or uncovers the floor.
            var ground = Banks[floor];
            // Area is readonly, so the floor's column count never changes and this array keeps its
            // size.
            if (previousGround == null) previousGround = new Bank[ground.Snow.Length];
            for (int c = 0; c < ground.Snow.Length; c++)
            {
                // Column centre 3 pixels into the column, clamped to the last pixel for a partial
                // final column.
                int x = Math.Min(Area.Width - 1, c * Cell + 3);
                var owner = ground;
                // A covered floor column belongs to the first taskbar whose column over x is open;
                // an open floor column belongs to the floor.
                if (!ground.Open[c])
                    foreach (var bar in taskbars)
                        if (bar.Covers(x) && bar.Open[(x - bar.X) / Cell]) { owner = bar; break; }
                var before = previousGround[c];
                // When the owner changed, the deeper of the two depths stays with the new owner
                // and the old column empties. Floor depth 8 moving under a taskbar column that
                // holds 5 leaves the taskbar at 8 and the floor at 0.
                if (before != null && !ReferenceEquals(before, owner) && before.Covers(x))
                {
                    int from = (x - before.X) / Cell, to = (x - owner.X) / Cell;
                    owner.Snow[to] = Math.Max(owner.Snow[to], before.Snow[from]);
                    before.Snow[from] = 0;
                }
                // A floor column owned by a taskbar holds no snow of its own.
                if (!ReferenceEquals(owner, ground)) ground.Snow[c] = 0;
                previousGround[c] = owner;
            }
            // Banks whose windows were not reported shed all their snow as flakes and are removed;
            // balls resting on them lose support and fall.
            foreach (var id in Banks.Keys.Where(id => !seen.Contains(id)).ToArray())
            {
                var gone = Banks[id];
                Shed(gone, 0, gone.Snow.Length, 0, 1);
                Banks.Remove(id);
                foreach (var ball in Balls) if (ReferenceEquals(ball.Support, gone)) ball.Support = null;
            }
        }

        /// <summary>
        /// Creates, resizes or moves one bank, then recomputes which of its columns are open. count
        /// rounds the width up to whole columns, so width 100 gives 15. A window bank whose top
        /// stayed put while its width changed goes through Reshape; any other change moves the
        /// bank, shedding snow and carrying or dropping its balls.
        /// </summary>
        void UpdateBank(IntPtr id, int x, int y, int w, List<System.Drawing.Rectangle> cover, int probeOffset = -1)
        {
            Bank bank;
            int count = (w + Cell - 1) / Cell;
            double pushLeft = 0, pushRight = 0;
            if (!Banks.TryGetValue(id, out bank))
            {
                // Seed feeds FallsInFront, so each bank lets its own subset of flakes pass in
                // front of it.
                bank = new Bank { X = x, Y = y, W = w, Snow = new double[count], Open = new bool[count], Seed = rng.Next() };
                Banks.Add(id, bank);
                bank.ExtendProfile(0);
                // A new floor starts at ground depth. A new window gets (capacity - 12) × 0.17, so
                // capacity 30 gives 3.06 and capacity 12 or less gives none.
                if (Accumulate)
                    for (int i = 0; i < count; i++)
                        bank.Snow[i] = id == floor ? StartingGroundDepth(bank.Capacity[i]) : Math.Max(0, (bank.Capacity[i] - 12) * 0.17);
            }
            else if (id != floor && !bank.Taskbar && y == bank.Y && x - bank.X != x + w - (bank.X + bank.W))
            {
                // A window resized sideways pushes its snow off the moving edge.
                Reshape(bank, x, w, count, out pushLeft, out pushRight);
            }
            else
            {
                int dx = x - bank.X, dy = y - bank.Y;
                if (dx != 0 || dy != 0)
                {
                    // The share of snow shaken off grows by 0.035 per pixel moved: a 10-pixel move
                    // sheds 35%, and 29 pixels or more shed everything. Flakes inherit 1.7 × dx,
                    // capped at ±155.
                    double fraction = Math.Min(1, (Math.Abs(dx) + Math.Abs(dy)) * 0.035);
                    Shed(bank, 0, bank.Snow.Length, Math.Max(-155, Math.Min(155, dx * 1.7)), fraction, true);
                    foreach (var ball in Balls)
                    {
                        if (ball.Held || !ReferenceEquals(ball.Support, bank)) continue;
                        ball.Wake();
                        // Balls ride along moves under 70 pixels; larger jumps drop them with 0.7
                        // × dx of sideways speed, capped at ±120.
                        if (Math.Abs(dx) + Math.Abs(dy) < 70) { ball.X += dx; ball.Y += dy; }
                        else { ball.Support = null; ball.Vx = Math.Max(-120, Math.Min(120, dx * 0.7)); }
                    }
                }
                // Columns cut off by shrinking shed all their snow before the arrays are trimmed.
                if (count < bank.Snow.Length) Shed(bank, count, bank.Snow.Length, 0, 1);
                if (count != bank.Snow.Length)
                {
                    int old = bank.Snow.Length;
                    Array.Resize(ref bank.Snow, count);
                    Array.Resize(ref bank.Open, count);
                    bank.ExtendProfile(old);
                }
                bank.X = x; bank.Y = y; bank.W = w;
            }
            for (int i = 0; i < count; i++)
            {
                // Probe point in desktop coordinates at the column centre, clamped to the bank's
                // last pixel. A column is open when that point is on this screen and inside no
                // cover rectangle.
                int px = x + Math.Min(w - 1, i * Cell + 3) + Area.X, py = y + probeOffset + Area.Y;
                bool open = px >= Area.Left && px < Area.Right;
                for (int k = 0; open && k < cover.Count; k++) if (cover[k].Contains(px, py)) open = false;
                bank.Open[i] = open;
            }
            // Snow cut from the left end heaps on the new left end, and snow cut from the right
            // end on the new right end.
            if (pushLeft > 0) Bulldoze(bank, -1, pushLeft);
            if (pushRight > 0) Bulldoze(bank, 1, pushRight);
        }

        void Reshape(Bank b, int x, int w, int count, out double pushLeft, out double pushRight)
        {
            pushLeft = pushRight = 0;
            // Left-edge movement plus the remainder carried from earlier calls; only whole columns
            // are cut or grown, and the rest stays in Drift. A 10-pixel shrink from the left with
            // no drift cuts one column and keeps 3. The cast truncates toward zero, so -10 grows
            // one column and keeps -3.
            double shift = x - b.X + b.Drift;
            int cells = (int)(shift / Cell);
            b.Drift = shift - cells * Cell;
            // A left edge moving right cuts columns from the front; the snow they held becomes
            // pushLeft.
            if (cells > 0) pushLeft = b.Cut(0, Math.Min(cells, b.Snow.Length));
            else if (cells < 0) b.Grow(0, -cells);
            // After the front changes, the array length is matched to count at the back, either
            // cutting (into pushRight) or growing.
            if (b.Snow.Length > count) pushRight = b.Cut(count, b.Snow.Length - count);
            else if (b.Snow.Length < count) b.Grow(b.Snow.Length, count - b.Snow.Length);
            b.X = x; b.W = w;
            // For the next 1.5 seconds, Step settles this bank a little every frame.
            b.BusyUntil = time + 1.5;
            foreach (var ball in Balls)
            {
                if (ball.Held || !ReferenceEquals(ball.Support, b)) continue;
                // A bank narrower than 1.2 radii drops the ball; otherwise the ball is kept at
                // least max(4, r / 2) from each end.
                if (w < ball.Radius * 1.2) { ball.Support = null; ball.Wake(); continue; }
                double margin = Math.Max(4, ball.Radius * 0.5);
                if (ball.X < x + margin) { ball.X = x + margin; ball.Wake(); }
                else if (ball.X > x + w - margin) { ball.X = x + w - margin; ball.Wake(); }
            }
        }

        // Pushed snow heaps up at the edge; what does not fit crumbles off it.
        void Bulldoze(Bank b, int side, double mass)
        {
            if (mass < 0.01 || b.Snow.Length == 0) return;
            int edge = side < 0 ? 0 : b.Snow.Length - 1;
            double cap = Math.Max(12, 22 * DisplayScale);
            // 20% of the pushed mass crumbles off at once. The rest is spread over the five
            // outermost columns with shares summing to 1, and each column is topped up only to
            // max(12, 22 × scale). Mass 10 at scale 1 gives 2 crumbs and 2.56 for the edge column;
            // whatever does not fit, or falls past the bank's end, joins the crumbs.
            double crumbs = mass * 0.2;
            mass -= crumbs;
            double[] shares = { 0.32, 0.26, 0.19, 0.14, 0.09 };
            for (int i = 0; i < shares.Length; i++)
            {
                double part = mass * shares[i];
                int cell = edge - side * i;
                if (cell < 0 || cell >= b.Snow.Length) { crumbs += part; continue; }
                double added = Math.Min(part, Math.Max(0, cap - b.Snow[cell]));
                b.Snow[cell] += added;
                crumbs += part - added;
            }
            // Crumbs are released gradually by DrainCrumbs in Step rather than all at once.
            if (side < 0) b.CrumbsLeft += crumbs; else b.CrumbsRight += crumbs;
        }

        double DrainCrumbs(Bank b, int side, double held, double dt)
        {
            // Each frame releases 1 - exp(-5 dt) of the held mass, at least 0.3 and never more
            // than is held. At 60 frames per second, 10 held releases 0.8, and 2 held releases 0.3
            // instead of 0.16.
            double release = Math.Min(held, Math.Max(0.3, held * (1 - Math.Exp(-dt * 5))));
            Crumble(b, side, release);
            return held - release;
        }

        void Crumble(Bank b, int side, double mass)
        {
            if (mass < 0.05) return;
            int edge = side < 0 ? 0 : b.Snow.Length - 1;
            double x = side < 0 ? b.X : b.X + b.W;
            // A covered edge, an edge within 2 pixels of the screen side, or a full flake list
            // puts the mass back on the edge column instead.
            if (!b.Open[edge] || x < 2 || x >= Area.Width - 2 || Flakes.Count >= 3300) { b.Snow[edge] += mass; return; }
            // Three flakes per unit of mass, between 1 and 10. Each carries mass / count, which
            // lands again wherever the flake hits.
            int count = Math.Max(1, Math.Min(10, (int)Math.Ceiling(mass * 3)));
            for (int i = 0; i < count; i++)
            {
                bool clump = rng.NextDouble() < 0.25;
                Flakes.Add(new Flake { X = x + side * (rng.NextDouble() * 4), Y = b.Y - b.Snow[edge] * rng.NextDouble() - rng.NextDouble() * 2, Vx = side * (10 + 40 * rng.NextDouble()) * PlowScale, Vy = (-14 + 34 * rng.NextDouble()) * PlowScale, R = (clump ? 2.1 + 1.6 * rng.NextDouble() : 0.9 + 1.9 * rng.NextDouble()) * Math.Sqrt(PlowScale), Phase = rng.NextDouble() * 6, Loose = true, Cascade = true, Clump = clump, ReleasedFrom = b, Layer = clump ? 2 : rng.Next(3), Payload = mass / count });
            }
        }

        // Releases a fraction of a bank's snow as loose flakes.
        void Shed(Bank b, int first, int end, double vx, double fraction, bool toPanel = false)
        {
            // carry makes flakes deliver their snow elsewhere. It holds for window ledges and
            // whenever toPanel is set, but not for taskbars and the floor, whose loose flakes are
            // for show only.
            bool carry = toPanel || !b.Taskbar && !ReferenceEquals(b, Banks[floor]);
            for (int c = first; c < end; c++)
            {
                double amount = b.Snow[c] * fraction;
                b.Snow[c] -= amount;
                if (!b.Open[c] || amount < 0.05) continue;
                // With 3400 or more flakes alive, no flake is made; snow from a window ledge lands
                // straight on the ground lane below its column.
                if (Flakes.Count >= 3400)
                {
                    // Too many flakes: the snow lands straight on the ground below.
                    if (Accumulate && carry && !b.Taskbar && !ReferenceEquals(b, Banks[floor]))
                    {
                        double x = Math.Max(0, Math.Min(Area.Width - 1, b.X + (c + 0.5) * Cell));
                        var lane = GroundLane(x);
                        lane.LandLooseSnow((int)((x - lane.X) / Cell), amount);
                    }
                }
                else if (carry || amount >= 0.25 && rng.NextDouble() <= Math.Min(0.95, amount * 0.31))
                {
                    // Non-carrying flakes appear only by chance, with probability min(0.95, 0.31 ×
                    // amount) for amounts of 0.25 and up, so amount 2 gives 62%. A shed over more
                    // than three columns is a cascade that falls fast; single-column knocks pop
                    // their flakes upward.
                    bool cascade = end - first > 3;
                    // Clumps need more than 3 units and are likelier in small sheds (64%) than in
                    // cascades (21%).
                    bool clump = amount > 3 && rng.NextDouble() < (cascade ? 0.21 : 0.64);
                    Flakes.Add(new Flake { X = b.X + (c + rng.NextDouble()) * Cell, Y = b.Y - b.Snow[c] - amount * 0.5, R = Math.Min(6.2, 1 + amount * (clump ? 0.43 : 0.19)), Vx = vx * (0.35 + rng.NextDouble() * 0.65) + (rng.NextDouble() - 0.5) * 44, Vy = cascade ? 35 + rng.NextDouble() * 95 : clump ? 8 + rng.NextDouble() * 35 : -12 - rng.NextDouble() * 34, Phase = rng.NextDouble() * 6, Loose = true, Layer = clump ? 2 : 1, ReleasedFrom = b, Clump = clump, Cascade = cascade, Payload = carry ? amount : 0 });
                    // Cascades also add up to three small payload-free flakes per column.
                    if (cascade)
                        for (int i = 0; i < Math.Min(3, (int)(amount * 0.25)); i++)
                            Flakes.Add(new Flake { X = b.X + (c + rng.NextDouble()) * Cell, Y = b.Y - rng.NextDouble() * amount, R = 0.8 + rng.NextDouble() * 1.25, Vx = vx * 0.4 + (rng.NextDouble() - 0.5) * 42, Vy = 30 + rng.NextDouble() * 135, Phase = rng.NextDouble() * 6, Loose = true, Layer = rng.Next(2), ReleasedFrom = b, Cascade = true });
                }
            }
        }

        // A pointer stroke: sideways strokes roll snow into balls, any stroke
        // knocks snow off the banks it passes.
        internal void Brush(System.Windows.Point from, System.Windows.Point to)
        {
            var stroke = to - from;
            if (stroke.Length < 1) return;
            double lengthSq = stroke.LengthSquared;
            Bank touched = null;
            double gathered = 0, seedX = from.X, nearest = double.MaxValue;
            // A stroke rolls snow only when it is at least as wide as it is tall; a steeper stroke
            // cancels any roll in progress.
            bool sideways = Toys && Math.Abs(stroke.X) >= Math.Abs(stroke.Y);
            // While a ball is held, strokes neither gather snow nor start a roll.
            var held = sideways ? Balls.Find(ball => ball.Held) : null;
            if (sideways && held == null && rolling == null)
            {
                foreach (var bank in Banks.Values)
                {
                    // Only banks whose top line lies at most 38 pixels below the stroke's end, and
                    // at most 22 above it, can be gathered from.
                    if (to.Y > bank.Y + 22 || to.Y < bank.Y - 38) continue;
                    int first = Math.Max(0, (int)((Math.Min(from.X, to.X) - 8 - bank.X) / Cell));
                    int last = Math.Min(bank.Snow.Length - 1, (int)((Math.Max(from.X, to.X) + 8 - bank.X) / Cell));
                    for (int c = first; c <= last; c++)
                    {
                        if (!bank.Open[c] || bank.Snow[c] < 0.12) continue;
                        var cell = new System.Windows.Point(bank.X + (c + 0.5) * Cell, bank.Y - bank.Snow[c] * 0.5);
                        double along = Math.Max(0, Math.Min(1, System.Windows.Vector.Multiply(cell - from, stroke) / lengthSq));
                        // 484 is 22 squared, so cells more than 22 pixels from the stroke segment
                        // are skipped.
                        if ((cell - from - along * stroke).LengthSquared > 484) continue;
                        // Only one bank is gathered from. A cell on another bank takes over only
                        // when it is closer to the stroke's start than the best so far, and
                        // switching banks restarts the gathered total.
                        if (!ReferenceEquals(touched, bank) && (cell - from).LengthSquared >= nearest) continue;
                        if (!ReferenceEquals(touched, bank)) { gathered = 0; nearest = double.MaxValue; touched = bank; }
                        gathered += bank.Snow[c] * 0.9;
                        double distance = (cell - from).LengthSquared;
                        // seedX follows the cell nearest the stroke start, so a new ball appears
                        // where the stroke began.
                        if (distance < nearest) { nearest = distance; seedX = Math.Min(bank.X + bank.W - 1, cell.X); }
                    }
                }
            }
            // StartRoll also runs when no bank was touched, so a stroke can keep an existing roll
            // going.
            if (sideways && held == null) StartRoll(from, to, touched, gathered, seedX);
            if (!sideways) { rolling = null; rolled = 0; }
            // The bank under the held or rolling ball is left alone, so the stroke does not knock
            // away its footing.
            var skip = held != null ? held.Support : rolling != null ? rolling.Support : null;
            foreach (var bank in Banks.Values)
            {
                if (ReferenceEquals(bank, skip)) continue;
                // While there are fewer than 12 balls, the gathering bank keeps its snow, which
                // StartRoll counts instead.
                if (sideways && ReferenceEquals(bank, touched) && Balls.Count < 12) continue;
                int first = Math.Max(0, (int)((Math.Min(from.X, to.X) - 24 - bank.X) / Cell));
                int end = Math.Min(bank.Snow.Length, (int)((Math.Max(from.X, to.X) + 24 - bank.X) / Cell) + 1);
                for (int c = first; c < end; c++)
                {
                    if (!bank.Open[c]) continue;
                    var cell = new System.Windows.Point(bank.X + (c + 0.5) * Cell, bank.Y - bank.Snow[c] / 2);
                    double along = Math.Max(0, Math.Min(1, System.Windows.Vector.Multiply(cell - from, stroke) / lengthSq));
                    var offset = cell - (from + along * stroke);
                    if (offset.LengthSquared >= 484) continue;
                    // Knock-off fades with distance. Right on the stroke, 0.9 of the depth sheds;
                    // 11 pixels away, reach is 0.5 and 0.9 × 0.5 × 1.5 = 0.675 sheds. Flakes fly
                    // at 14 times the stroke's sideways length, capped at ±300.
                    double reach = Math.Max(0, 1 - offset.Length / 22);
                    Shed(bank, c, c + 1, Math.Max(-300, Math.Min(300, stroke.X * 14)), 0.9 * reach * (2 - reach));
                }
            }
        }

        void StartRoll(System.Windows.Point from, System.Windows.Point to, Bank touched, double gathered, double seedX)
        {
            var stroke = to - from;
            double lengthSq = stroke.LengthSquared;
            // The current roll ends when its ball was removed, got a stack, lost support, or when
            // the stroke left the band from 16 pixels above the ball's top to 24 below its bank's
            // top line.
            if (rolling != null && (!Balls.Contains(rolling) || rolling.Size != 1 || rolling.Support == null || to.Y < rolling.Y - rolling.Radius - 16 || to.Y > rolling.Support.Y + 24))
                rolling = null;
            if (rolling == null)
            {
                // The first loose ball the stroke meets.
                double first = double.MaxValue;
                foreach (var ball in Balls)
                {
                    // Only plain resting balls that have not just arrived from another screen can
                    // be rolled.
                    if (ball.Size != 1 || ball.Held || ball.Support == null || ball.CrossedScreen) continue;
                    var toBall = new System.Windows.Point(ball.X, ball.Y) - from;
                    double reach = ball.Radius + 12 * DisplayScale;
                    // Line-circle test: along is the stroke parameter of closest approach, missSq
                    // the squared miss distance, and enter the point where the stroke first comes
                    // within reach. A ball is taken when that entry lies on the stroke and comes
                    // before any other.
                    double along = System.Windows.Vector.Multiply(toBall, stroke) / lengthSq;
                    double missSq = Math.Max(0, toBall.LengthSquared - along * along * lengthSq);
                    if (missSq > reach * reach) continue;
                    double half = Math.Sqrt((reach * reach - missSq) / lengthSq), enter = Math.Max(0, along - half);
                    if (along + half >= 0 && enter <= 1 && enter < first) { first = enter; rolling = ball; }
                }
                if (rolling == null)
                {
                    // With no ball to roll, gathered snow adds up across strokes while they stay
                    // within 38 pixels of the bank; 12 units start a new ball unless 12 balls
                    // already exist.
                    if (touched == null || Math.Abs(to.Y - touched.Y) > 38) { rolled = 0; return; }
                    rolled += gathered;
                    if (rolled < 12 || Balls.Count >= 12) return;
                    // New balls start at max(2.8, 0.055 × MaxRadius): 2.8 at MaxRadius 36.5 and
                    // 4.0 at 73.
                    double radius = Math.Max(2.8, MaxRadius * 0.055);
                    rolling = new Ball { X = seedX, Y = touched.Y - touched.DepthAt(seedX) - radius, Radius = radius, Support = touched };
                    Balls.Add(rolling);
                    rolled = 0;
                }
                rollSpeed = 0;
            }
            rollIdle = 0;
            // The goal is set again on every stroke, so the ball keeps chasing the pointer.
            rollGoal = RollTarget(rolling, to.X, Math.Sign(stroke.X));
        }

        double RollTarget(Ball ball, double pointerX, int direction)
        {
            var lane = ball.Support;
            double left = lane.X, right = lane.X + lane.W;
            // reach is the ball radius clamped to 7 through 48 scaled pixels.
            double reach = Math.Max(7, Math.Min(48 * DisplayScale, ball.Radius));
            // Only ordinary window ledges can be rolled off; on the floor, taskbars and ceiling
            // banks the goal is clamped inside.
            if (direction != 0 && !ReferenceEquals(lane, Banks[floor]) && !lane.Taskbar && !lane.Ceiling)
            {
                double edge = direction > 0 ? right : left;
                bool open = lane.Open[direction > 0 ? lane.Open.Length - 1 : 0];
                // Rolling toward an open end of a window ledge sends the ball off it.
                if (open && edge > 0 && edge < Area.Width && direction * (pointerX - edge) >= -reach)
                    return edge + direction * Math.Max(10 * DisplayScale, reach * 0.45);
            }
            // Otherwise the goal is the pointer x kept on the bank; right - 0.01 keeps it short of
            // the first pixel past the end.
            return Math.Max(left, Math.Min(right - 0.01, pointerX));
        }

        // A rolling ball picks up the snow it passes over and grows.
        void PackSnow(Ball ball, Bank bank, double start, double end, double dt)
        {
            double travel = Math.Abs(end - start);
            if (travel < 0.0001) return;
            double side = Math.Sign(end - start);
            // The sweep covers reach plus half the travel, around a centre shifted 0.3 radius
            // forward, and weights cells linearly down to zero at the span's ends.
            double reach = Math.Max(10.5, ball.Radius * 0.78);
            double center = (start + end) * 0.5 + side * ball.Radius * 0.3;
            double span = reach + travel * 0.5;
            int first = Math.Max(0, (int)Math.Floor((center - span - bank.X) / Cell));
            int last = Math.Min(bank.Snow.Length - 1, (int)Math.Floor((center + span - bank.X) / Cell));
            double taken = 0;
            for (int c = first; c <= last; c++)
            {
                if (!bank.Open[c] || bank.Snow[c] <= 0.001) continue;
                double offset = (c + 0.5) * Cell;
                double weight = Math.Max(0, 1 - Math.Abs(bank.X + offset - center) / span);
                double depth = bank.Snow[c];
                // Pick-up follows 1 - exp(-travel × 1.45 × w² / reach): travel 5 at full weight
                // with reach 10.5 takes about half the column.
                double picked = depth * (1 - Math.Exp(-travel * 1.45 * weight * weight / reach));
                bank.Snow[c] -= picked;
                taken += picked;
                ball.PickupDust += picked;
                // Every 1.25 units picked spawn one visual grain, with at most 36 alive.
                if (ball.PickupDust >= 1.25 && Packing.Count < 36)
                {
                    ball.PickupDust = 0;
                    Packing.Add(new PackingGrain { Ball = ball, Bank = bank, Offset = offset, Depth = depth, Side = side, Duration = 0.2 + 0.1 * rng.NextDouble(), Radius = (1.1 + rng.NextDouble() * 1.25) * DisplayScale });
                }
            }
            // 26% of the picked snow becomes loose snow on the ball, capped at 0.3 × MaxRadius.
            // Growth per step is the least of that store, 0.2 × travel, 0.29 × MaxRadius per
            // second, and the room left below MaxRadius.
            ball.LooseSnow = Math.Min(MaxRadius * 0.3, ball.LooseSnow + taken * 0.26);
            double growth = Math.Min(ball.LooseSnow, Math.Min(travel * 0.2, dt * MaxRadius * 0.29));
            growth = Math.Min(growth, Math.Max(0, MaxRadius - ball.Radius));
            ball.Radius += growth;
            ball.LooseSnow -= growth;
        }

        // Rolls a ball along its bank, pushing the balls in its way.
        double RollAlong(Ball ball, double dx, double dt, double driverRadius = 0)
        {
            var lane = ball.Support;
            if (lane == null || dx == 0) return 0;
            // A call without driverRadius moves the driver; recursive calls push blockers and pass
            // the driver's radius down.
            bool driver = driverRadius == 0;
            if (driver) driverRadius = ball.Radius;
            double start = ball.X, end = start + dx;
            int direction = Math.Sign(dx);
            while (true)
            {
                Ball blocker = null;
                double gap = double.MaxValue;
                foreach (var other in Balls)
                {
                    if (ReferenceEquals(other, ball) || other.Held || !ReferenceEquals(other.Support, lane)) continue;
                    double ahead = direction * (other.X - ball.X);
                    if (ahead <= 0) continue;
                    // Contact distance is 2 × sqrt(r1 × r2), so radii 10 and 40 touch at 40 rather
                    // than 50.
                    double free = Math.Max(0, ahead - 2 * Math.Sqrt(ball.Radius * other.Radius));
                    if (free < gap) { gap = free; blocker = other; }
                }
                // When no ball is closer than the move, the full move happens.
                if (blocker == null || gap >= Math.Abs(dx)) break;
                // A big driven ball swallows a small one in its way.
                if (driver && blocker.Size == 1 && ball.Radius >= MaxRadius * 0.55 && blocker.Radius <= Math.Min(MaxRadius * 0.22, ball.Radius * 0.3))
                {
                    // Volumes add as cubes: radii 20 and 5 give the cube root of 8000 + 125, about
                    // 20.1. The loop then looks for the next blocker.
                    ball.Radius = Math.Pow(SnowVolume(ball) + SnowVolume(blocker), 1.0 / 3);
                    driverRadius = ball.Radius;
                    Balls.Remove(blocker);
                    ball.Wake();
                    continue;
                }
                // A plain ball no larger than the driver is pushed the rest of the way and the
                // mover stops behind it; a snowman or a larger ball stops the mover at contact.
                double pushed = blocker.Size == 1 && driverRadius >= blocker.Radius ? RollAlong(blocker, dx - direction * gap, dt, driverRadius) : 0;
                end = start + direction * gap + pushed;
                break;
            }
            if (Math.Abs(end - start) > 0.001) ball.Wake();
            // Spin follows distance over radius: one radian per radius travelled.
            ball.Angle += (end - ball.X) / ball.Radius;
            ball.X = end;
            // Rolling past the bank's end drops the ball with 70% of this step's average speed.
            if (!lane.Covers(end))
            {
                ball.Support = null;
                ball.Vx = (end - start) / dt * 0.7;
                ball.Vy = 0;
                return end - start;
            }
            // Only the driver gathers snow; pushed balls just slide along the snow surface.
            if (driver) PackSnow(ball, lane, start, end, dt);
            ball.Y = lane.Y - lane.DepthAt(end) - ball.Radius;
            ball.Vx = ball.Vy = 0;
            return end - start;
        }

        void AdvanceRoll(double dt)
        {
            if (rolling == null) return;
            if (!Balls.Contains(rolling) || rolling.Held || rolling.Size != 1 || rolling.Support == null) { rolling = null; return; }
            double remaining = rollGoal - rolling.X;
            double top = 440 * DisplayScale, accel = 1750 * DisplayScale * dt;
            var lane = rolling.Support;
            // A goal off the ledge means the ball is heading over an edge.
            if (rollGoal < lane.X || rollGoal >= lane.X + lane.W)
            {
                // Slower near the end of the ledge the ball is about to leave.
                double left = rollGoal < lane.X ? rolling.X - lane.X : lane.X + lane.W - rolling.X;
                // Top speed falls to 25% as the ball nears that end: k runs from 0 at the end to 1
                // at max(30 × scale, 2 radii) away.
                double k = Math.Max(0, Math.Min(1, left / Math.Max(30 * DisplayScale, 2 * rolling.Radius)));
                top *= 0.25 + 0.75 * k;
            }
            // Desired speed eases off over the last stretch, so 20 pixels left gives 180 pixels
            // per second. Speed changes by at most 1750 × scale pixels per second per second.
            double desired = Math.Sign(remaining) * Math.Min(top, Math.Abs(remaining) * 9);
            rollSpeed += Math.Max(-accel, Math.Min(accel, desired - rollSpeed));
            double step = rollSpeed * dt;
            // A step that would overshoot lands exactly on the goal and stops.
            if (Math.Sign(step) == Math.Sign(remaining) && Math.Abs(step) >= Math.Abs(remaining)) { step = remaining; rollSpeed = 0; }
            double moved = RollAlong(rolling, step, dt);
            // Progress above 0.05 pixels, with the goal still more than a pixel away, keeps the
            // roll alive; 0.48 idle seconds release the ball.
            if (Math.Abs(moved) > 0.05 && Math.Abs(rollGoal - rolling.X) > 1) { rollIdle = 0; return; }
            rollIdle += dt;
            if (rollIdle > 0.48) rolling = null;
        }

        /// <summary>
        /// True when an open non-taskbar bank lies below the given one at x and above the screen
        /// bottom, so a flake passing in front still has something to land on.
        /// </summary>
        bool HasLowerLedge(Bank upper, double x)
        {
            foreach (var bank in Banks.Values)
                if (bank.Y > upper.Y && !bank.Taskbar && bank.Y < Area.Height && bank.Covers(x) && bank.Open[(int)((x - bank.X) / Cell)]) return true;
            return false;
        }

        // Some flakes pass in front of a ledge and fall on to a lower one.
        bool FallsInFront(Flake flake, Bank bank, double x)
        {
            // Mixes the flake's Rank with the bank's Seed and scrambles the bits. A given flake
            // and bank therefore always decide the same way, while different banks let different
            // flakes through; the fixed threshold sets the share that passes.
            uint h = (uint)(flake.Rank * 4294967295.0) ^ (uint)bank.Seed;
            h ^= h >> 16;
            h *= 2146121005u;
            h ^= h >> 15;
            return h < 1846835936.85 && HasLowerLedge(bank, x);
        }

        // The highest snow surface crossed between oldY and newY at x.
        Bank Hit(double x, double oldY, double newY, out int index, Bank skip = null, bool throughSeam = false, bool skipCeiling = false, Flake drifting = null)
        {
            index = 0;
            Bank best = null;
            double top = double.MaxValue;
            foreach (var bank in Banks.Values)
            {
                // skip excludes one bank, usually the one a flake came from; skipCeiling lets
                // flakes fall through ceiling banks.
                if (ReferenceEquals(bank, skip) || skipCeiling && bank.Ceiling) continue;
                // throughSeam ignores the floor and taskbars, so a ball can drop onto the screen
                // below.
                if (throughSeam && (bank.Taskbar || ReferenceEquals(bank, Banks[floor]))) continue;
                double dx = x - bank.X;
                if (dx < 0 || dx >= bank.W) continue;
                int c = (int)(dx / Cell);
                if (!bank.Open[c]) continue;
                double surface = bank.Y - bank.Snow[c];
                // A surface counts when this step crossed it, with 1 pixel of slack above. Of
                // several such surfaces, the one highest on screen (smallest y) wins, and weather
                // flakes may pass in front of it.
                if (oldY <= surface + 1 && newY >= surface && surface < top && (drifting == null || !FallsInFront(drifting, bank, x)))
                {
                    top = surface;
                    best = bank;
                    index = c;
                }
            }
            return best;
        }

        // Keeps the number of falling flakes at the density's target.
        void UpdateSnowfall(double dt, double density)
        {
            if (density <= 0) return;
            double area = (double)Area.Width * Area.Height / (DisplayScale * DisplayScale);
            // Target flake count, measured in unscaled pixels. A 1920 × 1080 area at scale 1 gives
            // 2,073,600 / 2450, about 846, capped at 800 before density. Density 3 would then give
            // 2400, capped at 1800.
            int target = Math.Max(1, (int)Math.Round(Math.Min(1800, Math.Min(800, area / 2450) * density)));
            int falling = 0;
            foreach (var f in Flakes) if (!f.Loose && !f.Retiring) falling++;
            int extra = falling - target;
            if (extra > 0)
            {
                foreach (var f in Flakes)
                {
                    if (f.Loose || f.Retiring) continue;
                    // Selection sampling: each remaining flake is picked with probability extra /
                    // remaining, which retires exactly the excess; retiring flakes fade out in
                    // Step.
                    if (rng.Next(falling--) < extra)
                    {
                        f.Retiring = true;
                        if (--extra == 0) break;
                    }
                }
                spawn = 0;
                return;
            }
            int missing = target - falling;
            if (missing == 0) { spawn = 0; return; }
            // Flakes are owed at width / 30 / scale × density per second, plus 0.95 per missing
            // flake. A 1920-wide area at density 1 that is missing 100 flakes owes 64 + 95 per
            // second.
            spawn += dt * (Area.Width / 30 / DisplayScale * density + missing * 0.95);
            int count = Math.Min(missing, (int)spawn);
            spawn -= count;
            for (int i = 0; i < count; i++)
            {
                var flake = NewFlake();
                // While the shortfall exceeds max(5, 5.5% of the target), new flakes appear at
                // random heights and fade in, rather than all starting at the top.
                if (missing - i > Math.Max(5, target * 0.055))
                {
                    // A large shortfall fills in across the screen, fading in.
                    flake.Y = rng.NextDouble() * Area.Height;
                    flake.WeatherOpacity = 0;
                    flake.Opacity = 1 - Comfort.Influence(flake.X, flake.Y) * (0.71 - 0.13 * flake.Layer);
                }
                Flakes.Add(flake);
            }
        }

        public void Step(double dt, System.Windows.Point mouse, bool lift, double density, bool grabOnHover = true)
        {
            time += dt;
            UpdateSnowfall(dt, density);
            // Pointer motion since the last frame; zero on the first frame back on this screen.
            var motion = lastMouse.HasValue ? mouse - lastMouse.Value : new System.Windows.Vector();
            double motionSq = motion.LengthSquared;
            bool onScreen = mouse.X >= 0 && mouse.Y >= 0 && mouse.X < Area.Width && mouse.Y < Area.Height;
            // A move of more than about 0.35 pixels counts as a stroke (0.12 is its squared
            // length).
            bool sweeping = onScreen && motionSq > 0.12;
            var previous = mouse - motion;
            // Strokes brush the banks only while nothing is held; moves of a held ball are handled
            // in StepToys.
            if (sweeping && !Balls.Exists(ball => ball.Held)) Brush(previous, mouse);
            // Gust speed decays with a time constant of about 0.26 seconds; opacity eases more
            // slowly when Comfort is resting.
            double windDecay = Math.Exp(-dt * 3.8);
            double fade = 1 - Math.Exp(-dt * (Comfort.Resting ? 0.9 : 4));
            // Stroke influence radius: 45 plus 0.8 × the pointer's travel this frame, at most 77;
            // a 20-pixel move gives 61.
            double gust = 45 + Math.Min(32, Math.Sqrt(motionSq) * 0.8);
            // Iterates backwards because flakes are removed by index inside the loop.
            for (int i = Flakes.Count - 1; i >= 0; i--)
            {
                var f = Flakes[i];
                double oldY = f.Y;
                // Flakes with a Life fade over the last 45% of it; they also vanish once they fall
                // more than a pixel below the bank that released them.
                if (f.Life > 0)
                {
                    f.Life -= dt;
                    if (f.Life <= 0 || f.ReleasedFrom != null && f.Y > f.ReleasedFrom.Y + 1) { Flakes.RemoveAt(i); continue; }
                    f.WeatherOpacity = Math.Min(1, f.Life / (f.LifeSpan * 0.45));
                }
                if (f.Loose)
                {
                    // Cascade flakes fall hard, scaled by PlowScale, with a small wobble from
                    // Phase; clumps fall faster than loose powder and lose sideways speed more
                    // slowly.
                    double gravity = f.Cascade ? (2510 + 160 * Math.Sin(f.Phase)) * PlowScale : f.Clump ? 470 : 205;
                    double terminal = f.Cascade ? 1920 * PlowScale : f.Clump ? 425 : 155;
                    f.Vy = Math.Min(terminal, f.Vy + dt * gravity);
                    f.Vx *= Math.Exp(-dt * (f.Clump ? 0.95 : 1.8));
                    f.Phase += dt * 4;
                }
                else
                {
                    // Weather flakes fade in at 1.6 per second, or fade out when retiring and are
                    // removed at zero. Their sideways speed is wind plus a slow sway that is
                    // larger for higher layers.
                    f.WeatherOpacity = Math.Max(0, Math.Min(1, f.WeatherOpacity + (f.Retiring ? -1 : 1) * dt * 1.6));
                    if (f.Retiring && f.WeatherOpacity <= 0) { Flakes.RemoveAt(i); continue; }
                    f.Vx = DisplayScale * (Wind * (42 + f.Layer * 12) + Math.Sin(time * 0.8 + f.Phase) * (8 + f.Layer * 4));
                }
                // The pointer's stroke blows nearby flakes along.
                if (sweeping && f.X >= Math.Min(previous.X, mouse.X) - gust && f.X <= Math.Max(previous.X, mouse.X) + gust && f.Y >= Math.Min(previous.Y, mouse.Y) - gust && f.Y <= Math.Max(previous.Y, mouse.Y) + gust)
                {
                    // Pushes flakes inside the stroke's bounding box, grown by gust. along finds
                    // the nearest point on the stroke; the flake gains the stroke's motion
                    // weighted by closeness, plus a push away from the stroke. Gust speeds are
                    // capped at ±380 sideways and ±320 vertically.
                    double along = Math.Max(0, Math.Min(1, ((f.X - previous.X) * motion.X + (f.Y - previous.Y) * motion.Y) / motionSq));
                    double px = f.X - previous.X - along * motion.X, py = f.Y - previous.Y - along * motion.Y;
                    double distance = Math.Sqrt(px * px + py * py);
                    double weight = Math.Max(0, 1 - distance / gust);
                    double push = Math.Min(22, Math.Sqrt(motionSq)) * weight / (1 + distance);
                    f.WindX = Math.Max(-380, Math.Min(380, f.WindX + motion.X * weight * 2.6 + px * push));
                    f.WindY = Math.Max(-320, Math.Min(320, f.WindY + motion.Y * weight * 2.6 + py * push));
                }
                f.WindX *= windDecay;
                f.WindY *= windDecay;
                f.X += (f.Vx + f.WindX) * dt;
                // Weather fall speeds are in unscaled pixels and are multiplied by DisplayScale;
                // loose flakes already carry scaled speeds.
                f.Y += (f.Vy * (f.Loose ? 1 : DisplayScale) + f.WindY) * dt;
                double comfort = Comfort.Influence(f.X, f.Y), faded = 0.29 + 0.13 * f.Layer;
                // Opacity eases toward 1 - influence × (1 - faded), where faded is 0.29 + 0.13 ×
                // layer; full Comfort influence on layer 2 leaves 0.55.
                f.Opacity += (1 - comfort * (1 - faded) - f.Opacity) * fade;
                // Payload flakes, and weather flakes with Rank above 0.76 (about a quarter), skip
                // ordinary landing: payload flakes test every bank except their source, and those
                // weather flakes test only the ground.
                bool carries = f.Payload > 0 || !f.Loose && f.Rank > 0.76;
                Bank lane = null;
                if (carries && f.Y > oldY)
                {
                    if (f.Payload > 0)
                    {
                        // The payload flake is kept on screen, so the snow it carries is not lost
                        // at the edges.
                        f.X = Math.Max(0, Math.Min(Area.Width - 1, f.X));
                        lane = Hit(f.X, oldY, f.Y, out _, f.ReleasedFrom);
                    }
                    if (lane == null && f.X >= 0 && f.X < Area.Width)
                    {
                        var groundLane = GroundLane(f.X);
                        if (f.Y >= groundLane.Y - groundLane.Snow[(int)((f.X - groundLane.X) / Cell)]) lane = groundLane;
                    }
                }
                else if (f.Y > oldY)
                    lane = Hit(f.X, oldY, f.Y, out _, f.ReleasedFrom, false, f.Rank > 0.16, f.Loose ? null : f);
                if (lane != null)
                {
                    int c = (int)((f.X - lane.X) / Cell);
                    // Carried snow lands through LandLooseSnow. Weather flakes instead add to five
                    // columns around the hit, weighted 0.95, 0.67 and 0.39 by distance.
                    if (f.Payload > 0) { if (Accumulate) lane.LandLooseSnow(c, f.Payload); }
                    else if (Accumulate)
                    {
                        bool onGround = lane.Taskbar || ReferenceEquals(lane, Banks[floor]);
                        double rate = onGround ? GroundRate : LedgeRate;
                        for (int k = Math.Max(0, c - 2); k <= Math.Min(lane.Snow.Length - 1, c + 2); k++)
                        {
                            if (!lane.Open[k]) continue;
                            // Caps: the ground uses GroundCap, ceilings hold nothing, and ledges
                            // take capacity × LedgeDepth.
                            double cap = onGround ? GroundCap(lane, k) : lane.Ceiling ? 0 : lane.Capacity[k] * LedgeDepth;
                            // Each column rises by rate × weight × radius × (0.18 + 0.032 ×
                            // capacity), up to its cap. A radius-2 flake hitting a ledge column of
                            // capacity 20 adds 0.3 × 0.95 × 2 × 0.82, about 0.47.
                            if (lane.Snow[k] < cap) lane.Snow[k] = Math.Min(cap, lane.Snow[k] + rate * (0.95 - 0.28 * Math.Abs(k - c)) * f.R * (0.18 + 0.032 * lane.Capacity[k]));
                        }
                    }
                    Flakes.RemoveAt(i);
                }
                else if (f.Y > Area.Height + 12 || f.X < -24 || f.X > Area.Width + 24) Flakes.RemoveAt(i);
            }
            foreach (var bank in Banks.Values)
            {
                if (bank.Ceiling)
                {
                    // Ceiling banks never hold snow or crumbs.
                    Array.Clear(bank.Snow, 0, bank.Snow.Length);
                    bank.CrumbsLeft = bank.CrumbsRight = 0;
                    continue;
                }
                if (bank.CrumbsLeft > 0) bank.CrumbsLeft = DrainCrumbs(bank, -1, bank.CrumbsLeft, dt);
                if (bank.CrumbsRight > 0) bank.CrumbsRight = DrainCrumbs(bank, 1, bank.CrumbsRight, dt);
                // Recently reshaped banks settle gently every frame, on top of the regular pass.
                if (Accumulate && bank.BusyUntil > time) bank.Settle(0.15);
            }
            if (Accumulate && time >= settleAt)
            {
                // Full settling and corner spills run at most every 0.12 seconds, and spills
                // happen only on window ledges, not on taskbars or the floor.
                settleAt = time + 0.12;
                foreach (var bank in Banks.Values)
                {
                    bank.Settle(1);
                    if (!bank.Taskbar && bank.Y < Area.Height)
                    {
                        SpillCorner(bank, -1, ref bank.LeftSpill);
                        SpillCorner(bank, 1, ref bank.RightSpill);
                    }
                }
            }
            // Grabbing on hover needs the pointer on this screen.
            if (Toys) StepToys(dt, mouse, lift, grabOnHover && onScreen);
            // An off-screen pointer clears lastMouse, so its return does not register as a stroke.
            lastMouse = onScreen ? mouse : (System.Windows.Point?)null;
        }

        // The taskbar where it is open at x, the floor otherwise.
        internal Bank GroundLane(double x)
        {
            // Returns the first open taskbar at x in dictionary order, or else the floor.
            foreach (var bank in Banks.Values)
                if (bank.Taskbar && x >= bank.X && x < bank.X + bank.W && bank.Open[(int)((x - bank.X) / Cell)]) return bank;
            return Banks[floor];
        }

        /// <summary>
        /// Surface of the ground snow at x, with x clamped into the area.
        /// </summary>
        double BaseAt(double x)
        {
            x = Math.Max(0, Math.Min(Area.Width - 1, x));
            var lane = GroundLane(x);
            return lane.Y - lane.Snow[(int)((x - lane.X) / Cell)];
        }

        // Loose snow at a ledge's end trickles over the corner now and then.
        void SpillCorner(Bank b, int direction, ref double next)
        {
            // Each corner is checked at random intervals of 0.65 to 2.05 seconds.
            if (time < next || Flakes.Count >= 3300) return;
            next = time + 0.65 + rng.NextDouble() * 1.4;
            int edge = direction < 0 ? 0 : b.Snow.Length - 1;
            double x = direction < 0 ? b.X : b.X + b.W;
            if (!b.Open[edge] || x < 2 || x >= Area.Width - 2) return;
            double loose = 0;
            int cells = 0;
            // Loose snow is collected from up to four open columns, counting inward from the edge.
            for (int i = 0; i < Math.Min(4, b.Snow.Length); i++)
            {
                int c = edge - direction * i;
                if (!b.Open[c]) break;
                loose += LooseAtCorner(b.Snow[c], i);
                cells++;
            }
            // Below 0.35 loose units nothing spills. A spill makes 2 to 12 flakes, 1.5 per unit,
            // each carrying an equal share.
            if (loose < 0.35) return;
            for (int i = 0; i < cells; i++)
            {
                int c = edge - direction * i;
                b.Snow[c] -= LooseAtCorner(b.Snow[c], i);
            }
            int count = Math.Max(2, Math.Min(12, (int)Math.Ceiling(loose * 1.5)));
            for (int i = 0; i < count; i++)
                Flakes.Add(new Flake { X = x + direction * (1 + rng.NextDouble() * 3), Y = b.Y - b.Snow[edge] - rng.NextDouble() * 2, Vx = direction * (8 + 40 * rng.NextDouble()) * PlowScale, Vy = (4 + 20 * rng.NextDouble()) * PlowScale, R = (0.65 + 1.4 * rng.NextDouble()) * Math.Sqrt(PlowScale), Phase = rng.NextDouble() * 6, Loose = true, Cascade = true, ReleasedFrom = b, Layer = rng.Next(3), Payload = loose / count });
        }

        /// <summary>
        /// Takes the depth above a threshold that grows by 1.2 per column inward, times a share
        /// that shrinks by 0.08 per column. Depth 5 at the edge gives (5 - 1.1) × 0.5 = 1.95; the
        /// same depth one column in gives (5 - 2.3) × 0.42, about 1.13.
        /// </summary>
        static double LooseAtCorner(double depth, int offset) { return Math.Max(0, depth - (1.1 + 1.2 * offset)) * (0.5 - 0.08 * offset); }

        /// <summary>
        /// Sum of the squared radii of the ball and the balls stacked on it; used as the amount of
        /// snow a ball returns to a bank.
        /// </summary>
        static double SnowArea(Ball ball)
        {
            double a = ball.Radius * ball.Radius;
            foreach (double r in ball.Above) a += r * r;
            return a;
        }

        // Spreads an amount of snow as a mound around x.
        void Deposit(double x, Bank lane, double area, double fraction, double limit = double.PositiveInfinity)
        {
            // The mound spans half = max(Cell, 1.45 × sqrt(area)) on each side, with peak = area ×
            // 1.62 / half × fraction, so area 400 gives half 29 and a peak of about 22.3. The
            // shape is (1 - k²)² with a slight ripple.
            double half = Math.Max(Cell, Math.Sqrt(area) * 1.45);
            double peak = area * 1.62 / half * fraction;
            if (!Accumulate) return;
            // Starts at the first column within reach and returns once past the far side; covered
            // columns get nothing, and no column is raised above limit.
            for (int c = Math.Max(0, (int)((x - half - lane.X) / Cell)); c < lane.Snow.Length; c++)
            {
                double k = (lane.X + (c + 0.5) * Cell - x) / half;
                if (k > 1) return;
                if (!lane.Open[c] || k < -1) continue;
                double add = peak * Math.Pow(1 - k * k, 2) * (0.93 + 0.07 * Math.Cos(k * 8));
                lane.Snow[c] += Math.Min(add, Math.Max(0, limit - lane.Snow[c]));
            }
        }

        // A ball left alone for five minutes slumps back into the bank.
        bool SettleIdle(Ball ball, Bank lane, double dt)
        {
            double before = ball.IdleTime;
            ball.IdleTime += dt;
            // Five idle minutes start the slump; each later call deposits what the ball lost since
            // the previous call.
            if (ball.IdleTime <= 300) return false;
            if (ball.SlumpMass == 0) ball.SlumpMass = SnowArea(ball);
            double now = Math.Min(1, (ball.IdleTime - 300) / 3.2), then = Math.Max(0, (before - 300) / 3.2);
            // The remaining share follows a smoothstep over 3.2 seconds, so halfway through, at
            // 1.6 seconds, half the snow is back in the bank.
            double left = 1 - now * now * (3 - 2 * now), leftBefore = 1 - then * then * (3 - 2 * then);
            Deposit(ball.X, lane, ball.SlumpMass, leftBefore - left);
            // Once everything is deposited, the caller removes the ball.
            if (now >= 1) return true;
            // Radii shrink by the square root of the ratio of remaining shares, so SnowArea tracks
            // the snow not yet deposited, and Y moves down to keep the bottom in place.
            double shrink = Math.Sqrt(left / leftBefore);
            ball.Y += ball.Radius * (1 - shrink);
            ball.Radius *= shrink;
            for (int i = 0; i < ball.Above.Count; i++) ball.Above[i] *= shrink;
            return false;
        }

        /// <summary>
        /// Returns all of a ball's snow to the bank as a mound, calls Loosen when accumulating, and
        /// throws 22 flakes for a plain ball or 48 for a snowman while the flake limit allows.
        /// </summary>
        void BreakSnowman(Ball ball, Bank lane)
        {
            double area = SnowArea(ball), size = Math.Sqrt(area);
            Deposit(ball.X, lane, area, 1);
            if (Accumulate) lane.Loosen(ball.X, size * 1.45);
            for (int i = 0; i < (ball.Size == 1 ? 22 : 48) && Flakes.Count < 3400; i++)
            {
                double spread = rng.NextDouble() * 2 - 1;
                Flakes.Add(new Flake { X = ball.X + spread * size * 0.8, Y = ball.Y + size * (0.1 + rng.NextDouble() * 0.35), R = (1 + rng.NextDouble() * 3.7) * PlowScale, Vx = spread * (90 + rng.NextDouble() * 240) * PlowScale, Vy = -(65 + rng.NextDouble() * 235) * PlowScale, Phase = rng.NextDouble() * 6, Layer = rng.Next(3), Loose = true, Clump = i % 4 == 0 });
            }
        }

        // A hard landing knocks a little snow off the ball.
        void Chip(Ball b, double fraction)
        {
            double radius = b.Radius;
            // Keeps 97.5% of the radius, minus 11% per share of the break height, so a fall of
            // half the break height keeps 92%; stacked radii shrink alike. The radius never drops
            // below min(3, r), and Y shifts so the bottom stays put.
            double keep = 1 - (0.025 + 0.11 * fraction);
            b.Radius = Math.Max(Math.Min(3, radius), radius * keep);
            for (int i = 0; i < b.Above.Count; i++) b.Above[i] *= keep;
            b.Y += radius - b.Radius;
            b.LooseSnow = 0;
            // Crack shows the hit for 0.48 seconds while StepToys counts it down.
            b.Crack = 0.48;
            for (int i = 0; i < 4 + (int)(8 * fraction); i++)
                Flakes.Add(new Flake { X = b.X + (rng.NextDouble() - 0.5) * radius, Y = b.Y + b.Radius * 0.8, R = (0.7 + rng.NextDouble() * 1.6) * DisplayScale, Vx = (rng.NextDouble() - 0.5) * 120 * DisplayScale, Vy = -(20 + rng.NextDouble() * 58) * DisplayScale, Loose = true, Layer = 1 });
        }

        // Grab: under the pointer, topmost wins.
        internal void GrabAt(System.Windows.Point p)
        {
            // lastMouse is set first, so the next drag frame measures motion from here.
            lastMouse = p;
            if (yetiHeld || Balls.Exists(ball => ball.Held)) return;
            // A rolling ball under the pointer wins; otherwise the last ball in the list hit at p
            // is taken, skipping balls that have just crossed screens.
            var b = rolling != null && Balls.Contains(rolling) && rolling.HitLayer(p) >= 0 ? rolling : Balls.FindLast(
                p2 => !p2.CrossedScreen && p2.HitLayer(p) >= 0);
            if (b == null) return;
            b.Wake();
            rolling = null;
            rolled = 0;
            b.Hop = null; // A direct grab takes over from the hop in progress.
            b.Doomed = false;
            b.Held = true;
            b.GrabX = b.X - p.X;
            b.GrabY = b.Y - p.Y; // Keep the snow ball under the hand, not on its centre.
            b.FallDistance = 0;
            b.Vx = b.Vy = 0;
            b.Orphaned = false;
            b.Thrown = false;
            // The hand history restarts at the grab, so the throw speed reflects only this drag.
            handCount = 0;
            handClock = 0;
            RecordHand(b.X, b.Y);
        }

        // The hand's last positions, for the throw speed.
        readonly double[] handT = new double[HandSamples], handX = new double[HandSamples], handY = new double[HandSamples];
        /// <summary>
        /// handHead is the next slot to write, handCount the number of samples stored, and
        /// handClock the time since the grab; sprayDebt collects fractional plow spray particles.
        /// </summary>
        int handHead, handCount; double handClock, sprayDebt;

        void RecordHand(double x, double y)
        {
            handT[handHead] = handClock; handX[handHead] = x; handY[handHead] = y;
            handHead = (handHead + 1) % HandSamples;
            handCount = Math.Min(HandSamples, handCount + 1);
        }

        // The hand's speed over its last stretch of travel; a hand that has
        // come to rest throws nothing.
        internal void HandVelocity(out double vx, out double vy)
        {
            vx = vy = 0;
            if (handCount < 2) return;
            // Walks back from the newest sample. parked stays true if nothing within the last 0.06
            // seconds moved more than 1.5 scaled pixels, and moved becomes true once the history
            // reaches 0.06 seconds back. steady ends as the oldest sample within 0.07 seconds, or
            // as the first older sample when none is that recent.
            int head = (handHead - 1 + HandSamples) % HandSamples, steady = head;
            bool parked = true, moved = false;
            for (int i = 1; i < handCount; i++)
            {
                int k = (head - i + HandSamples) % HandSamples;
                double age = handT[head] - handT[k];
                if (age <= HandStill && Math.Abs(handX[k] - handX[head]) + Math.Abs(handY[k] - handY[head]) > 1.5 * DisplayScale)
                    parked = false;
                if (age >= HandStill) moved = true;
                if (age <= HandWindow || steady == head) steady = k;
                if (age > HandWindow) break;
            }
            // A hand that held still for the last 0.06 seconds throws nothing; a release right
            // after the grab still uses the short history.
            if (parked && moved) return;
            double span = handT[head] - handT[steady];
            if (span < 0.0001) return;
            // Velocity is the displacement from steady to newest over the time between them; at 60
            // samples per second that spans about four frames.
            vx = (handX[head] - handX[steady]) / span;
            vy = (handY[head] - handY[steady]) / span;
        }

        /// <summary>
        /// Release speed above which a drop counts as a throw: 260 scaled pixels per second.
        /// </summary>
        double FlickSpeed { get { return 260 * DisplayScale; } }
        double ThrowGravity(Ball b) { return Gravity(b) / FallSoftness; }
        /// <summary>
        /// Caps throws at 1.6 × sqrt(g × height).
        /// </summary>
        internal double ThrowSpeedLimit(Ball b) { return 1.6 * Math.Sqrt(ThrowGravity(b) * Area.Height); }

        internal void DropAt(System.Windows.Point p)
        {
            var b = Balls.Find(ball => ball.Held);
            // With nothing held, a release acts as a final stroke from the last pointer position.
            if (b == null) { if (lastMouse != null) Brush(lastMouse.Value, p); lastMouse = p; return; }
            double y = p.Y + b.GrabY;
            // A release close to the ball's own bank rolls it up to three radii toward the pointer
            // instead of dropping it.
            if (CanRollTo(b, y))
            {
                double delta = Math.Max(-b.Radius * 3, Math.Min(b.Radius * 3, p.X + b.GrabX - b.X));
                b.Held = false;
                rolling = b;
                rollGoal = RollTarget(b, b.X + delta, Math.Sign(delta));
                rollSpeed = 0;
                rollIdle = 0;
                lastMouse = p;
                return;
            }
            b.X = p.X + b.GrabX;
            b.Y = y;
            b.Held = false;
            b.Released = true;
            b.Support = null;
            b.FallDistance = 0;
            double vxIn, vyIn;
            HandVelocity(out vxIn, out vyIn);
            double speed = Math.Sqrt(vxIn * vxIn + vyIn * vyIn), cap = ThrowSpeedLimit(b);
            if (speed > cap) { vxIn *= cap / speed; vyIn *= cap / speed; speed = cap; }
            // Upward speed is limited to what would lift the ball 90% of the screen height, from
            // v² = 2gh.
            double max = Math.Sqrt(2 * ThrowGravity(b) * Area.Height * 0.9);
            if (vyIn < -max) vyIn = -max;
            b.Vx = vxIn; b.Vy = vyIn; b.Thrown = speed > FlickSpeed;
            handCount = 0;
            // Dropped on top of another ball, it stacks there.
            double saved = b.Vy; b.Vy = 0;
            // Stack ignores balls moving upward, so the vertical speed is zeroed for the test and
            // restored when the ball does not stack.
            bool merged = Stack(b, b.Y + b.Radius);
            if (merged)
            {
                Balls.Remove(b);
            }
            else
            {
                b.Vy = saved;
                // A ball released within 8 × PlowScale above a surface lands on it at once.
                var lane = Hit(b.X, b.Y + b.Radius - 8 * PlowScale, b.Y + b.Radius + 1, out _);
                if (lane != null) { b.Support = lane; b.Y = b.RestingY(lane); b.Vx = b.Vy = 0; }
            }
            lastMouse = p;
        }
        /// <summary>
        /// Rolling applies to plain balls on a bank, when y lies between max(16, 0.58 r) above the
        /// ball and 16 scaled pixels below the bank's top line.
        /// </summary>
        bool CanRollTo(Ball ball, double y) { return ball.Size == 1 && ball.Support != null && y >= ball.Y - Math.Max(16, ball.Radius * 0.58) && y <= ball.Support.Y + 16 * DisplayScale; }
        internal bool SendPointerBall(Winter destination, System.Windows.Point screen)
        {
            var ball = Balls.Find(b => b.Held);
            if (ball == null && lastMouse != null)
            {
                var point = lastMouse.Value;
                // Without a held ball, a rolling ball goes along when the pointer is within its
                // radius plus 14 pixels of it sideways and within 38 pixels of its bank's top
                // line.
                if (rolling != null && Balls.Contains(rolling) && rolling.Support != null && Math.Abs(point.X - rolling.X) < rolling.Radius + 14 && Math.Abs(point.Y - rolling.Support.Y) < 38)
                    ball = rolling;
            }
            if (ball == null || ball.CrossedScreen) return false;
            // Screen coordinates of the ball: a held ball keeps its grab offset, and a rolling one
            // keeps its vertical offset from the pointer.
            double x = screen.X + (ball.Held ? ball.GrabX : 0);
            double y = screen.Y + (ball.Held ? ball.GrabY : ball.Y - lastMouse.Value.Y);
            Balls.Remove(ball);
            if (rolling == ball) { rolling = null; rolled = 0; }
            destination.ReceiveBall(ball, x, y);
            // The destination gets the pointer in its own coordinates, so its next stroke
            // continues without a jump, and this world forgets the pointer.
            destination.lastMouse = new System.Windows.Point(screen.X - destination.Area.X, screen.Y - destination.Area.Y);
            lastMouse = null;
            return true;
        }
        internal void ReceiveBall(Ball ball, double screenX, double screenY, bool flying = false)
        {
            ball.X = Math.Max(0, Math.Min(Area.Width - 1, screenX - Area.X));
            // Flying balls keep their height; others are placed no lower than resting on the
            // ground snow.
            ball.Y = flying ? screenY - Area.Y : Math.Min(BaseAt(ball.X) - ball.Radius, screenY - Area.Y);
            ball.Support = null;
            ball.Held = false;
            ball.Released = false;
            // CrossedScreen keeps the ball from being grabbed, rolled or stacked until it lands,
            // where StepToys clears it.
            ball.CrossedScreen = true;
            // A dragged ball arrives falling, with sideways speed capped at ±160 and any upward
            // speed removed.
            if (!flying) { ball.FallDistance = 0; ball.Vx = Math.Max(-160, Math.Min(160, ball.Vx)); ball.Vy = Math.Max(0, ball.Vy); }
            if (flying) incomingBalls.Add(ball);
            else Balls.Add(ball);
        }
        internal void FinishTransfers()
        {
            // Moves balls queued by ReceiveBall into Balls.
            if (incomingBalls.Count == 0) return;
            Balls.AddRange(incomingBalls);
            incomingBalls.Clear();
        }

        // A free ball falling onto a resting ball stacks on top of it; from
        // too high it breaks instead.
        bool Stack(Ball upper, double oldBottom)
        {
            // Only a plain free ball that is not moving upward can stack.
            if (upper.Support != null || upper.Size != 1 || upper.Vy < 0) return false;
            foreach (var lower in Balls)
            {
                if (ReferenceEquals(lower, upper) || lower.Held || lower.Support == null) continue;
                double topOfLower = lower.Top, projected = upper.Released ? upper.Radius * 0.85 : 0;
                // Candidates must be within max(8, 0.85 × head radius) sideways. The old bottom
                // may lie no more than 0.7 r below the lower ball's top, and the new bottom must
                // reach that top, with 0.85 r of extra reach in the frame of release.
                if (Math.Abs(upper.X - lower.X) > Math.Max(8, lower.HeadRadius * 0.85) || oldBottom > topOfLower + upper.Radius * 0.7 || upper.Y + upper.Radius + projected < topOfLower) continue;
                double distance = upper.FallDistance + Math.Max(0, topOfLower - oldBottom);
                // A drop from more than a quarter of the screen height breaks the falling ball
                // onto the lower ball's bank.
                if (distance > Area.Height * 0.25)
                {
                    upper.Y = topOfLower - upper.Radius;
                    BreakSnowman(upper, lower.Support);
                    return true;
                }
                // Balls that have just crossed screens may break but never stack, and the search
                // goes on.
                if (upper.CrossedScreen) continue;
                lower.Wake();
                // The falling ball becomes one more layer of the lower one; the caller removes it
                // from the list.
                lower.Above.Add(upper.Radius);
                lower.Decoration = 0; lower.Vx = 0;
                if (ReferenceEquals(rolling, upper) || ReferenceEquals(rolling, lower)) rolling = null;
                return true;
            }
            return false;
        }

        // A fast free ball meeting a resting one: the resting ball it hits,
        // with splat set when only the moving ball breaks.
        Ball FindSmashTarget(Ball b, out bool splat)
        {
            splat = false;
            if (b.Held || b.Support != null || b.Size != 1 || b.Preview) return null;
            // Speed cut of 230 × sqrt(scale); slower free balls never smash.
            double cut = 230 * Math.Sqrt(DisplayScale);
            if (b.Vx * b.Vx + b.Vy * b.Vy < cut * cut) return null;
            foreach (var s in Balls)
            {
                if (ReferenceEquals(s, b) || s.Held || s.Support == null || s.Preview || ReferenceEquals(s, rolling)) continue;
                // Plain resting balls can be hit only by thrown balls.
                if (s.Size < 2 && !b.Thrown) continue;
                // small marks a ball under max(12 × scale, 0.45 × the snowman's radius). Such a
                // ball counts only when thrown, and then it splats alone, leaving the snowman
                // whole.
                bool small = s.Size >= 2 && b.Radius < Math.Max(12 * DisplayScale, s.Radius * 0.45);
                if (small && !b.Thrown) continue;
                double level = s.Y;
                for (int i = 0; i < s.Size; i++)
                {
                    // Layers are tested from the bottom up, with level rising by each layer's
                    // Rise.
                    if (i > 0) level -= s.Rise(i);
                    double dx = b.X - s.X, dy = b.Y - level, reach = b.Radius + s.At(i) * 0.9;
                    if (dx * dx + dy * dy > reach * reach) continue;
                    // Lower layers count on contact. The top layer counts only when the mover is
                    // fast sideways, or when its centre is at or below the layer's centre.
                    if (i < s.Size - 1 || Math.Abs(b.Vx) >= cut || dy >= 0) { splat = small; return s; }
                }
            }
            return null;
        }

        #region Toys

        void StepToys(double dt, System.Windows.Point mouse, bool lift, bool grabOnHover)
        {
            // Packing grains age out, or vanish with their ball or bank.
            for (int i = Packing.Count - 1; i >= 0; i--)
            {
                var grain = Packing[i];
                grain.Age += dt;
                if (grain.Age >= grain.Duration || !ReferenceEquals(grain.Bank, grain.Ball.Support) || !Balls.Contains(grain.Ball)) Packing.RemoveAt(i);
            }
            // Gathered snow drains at 4 units per second, so gathering has to be kept up to make a
            // ball.
            rolled = Math.Max(0, rolled - dt * 4);
            // A lift with hover grabbing picks up whatever is under the pointer.
            if (grabOnHover && lift && !Balls.Exists(ball => ball.Held)) GrabAt(mouse);
            AdvanceRoll(dt);
            for (int i = Balls.Count - 1; i >= 0; i--)
            {
                var b = Balls[i];
                double radius = b.Radius;
                // A hop in progress (warning, flight or hops left) is driven entirely by StepHop;
                // otherwise only the landing squash counts down before the hop is dropped.
                if (b.Hop != null)
                {
                    if (b.Held) b.Hop = null;
                    else if (b.Hop.Warning > 0 || b.Hop.Flying || b.Hop.HopsLeft > 0)
                    {
                        if (!StepHop(b, dt)) Balls.RemoveAt(i);
                        continue;
                    }
                    else if ((b.Hop.Squash -= dt) <= 0) b.Hop = null;
                }
                b.Crack = Math.Max(0, b.Crack - dt);
                if (b.Held && lift)
                {
                    double x = mouse.X + b.GrabX, y = mouse.Y + b.GrabY;
                    handClock += dt;
                    RecordHand(x, y);
                    // Held balls follow the pointer. Their velocity is the offset per frame,
                    // capped at ±650 sideways and vertically at the speed that would rise 75% of
                    // the screen.
                    double limit = Math.Sqrt(2 * Gravity(b) * Area.Height * 0.75);
                    b.Vx = Math.Max(-650, Math.Min(650, (x - b.X) / dt));
                    b.Vy = Math.Max(-limit, Math.Min(limit, (y - b.Y) / dt));
                    if (CanRollTo(b, y))
                    {
                        // Held low against its bank, the ball rolls instead of floating.
                        double step = 440 * DisplayScale * dt;
                        int before = Balls.Count;
                        RollAlong(b, Math.Max(-step, Math.Min(step, x - b.X)), dt);
                        // RollAlong can swallow another ball and shift the indices, so the loop
                        // position is looked up again.
                        if (before != Balls.Count) i = Balls.IndexOf(b);
                    }
                    else { b.Support = null; b.X = x; b.Y = y; }
                    continue;
                }
                // Released is true only for the first frame after letting go.
                b.Released = b.Held;
                b.Held = false;
                // Finished snowmen grow their decoration to full over 0.2 seconds.
                if (b.Finished) b.Decoration = Math.Min(1, b.Decoration + dt * 5);
                double oldBottom = b.Y + radius;
                if (b.Size == 1 && b.Support != null) b.Angle += b.Vx * dt / radius;
                // Thrown free balls feel light drag and full ThrowGravity; all others fall with
                // Gravity.
                if (b.Thrown && b.Support == null)
                {
                    double drag = Math.Exp(-0.35 * dt);
                    b.Vx *= drag;
                    b.Vy = b.Vy * drag + dt * ThrowGravity(b);
                }
                else b.Vy += dt * Gravity(b);
                b.X += b.Vx * dt;
                b.Y += b.Vy * dt;
                // A ball that leaves the area is offered to TransferFlying; when taken, it leaves
                // this list.
                if (TransferFlying != null && (b.X < 0 || b.X >= Area.Width || b.Y < 0 || b.Y >= Area.Height) && TransferFlying(b))
                {
                    // The fall so far keeps counting on the handed-over ball, and is reset when it
                    // is moving up.
                    b.FallDistance = b.Vy < 0 ? 0 : b.FallDistance + Math.Max(0, b.Vy * dt);
                    Balls.RemoveAt(i);
                    continue;
                }
                bool splat;
                var target = FindSmashTarget(b, out splat);
                // A small thrown ball splats alone; otherwise both the target and the mover break
                // onto the target's bank.
                if (target != null && splat)
                {
                    target.Wake();
                    BreakSnowman(b, target.Support);
                    if (ReferenceEquals(rolling, b)) { rolling = null; rolled = 0; }
                    Balls.RemoveAt(i);
                    continue;
                }
                if (target != null)
                {
                    var lane = target.Support;
                    BreakSnowman(target, lane);
                    BreakSnowman(b, lane);
                    if (ReferenceEquals(rolling, b) || ReferenceEquals(rolling, target)) { rolling = null; rolled = 0; }
                    int other = Balls.IndexOf(target);
                    Balls.RemoveAt(i);
                    Balls.Remove(target);
                    // Removing a target from before i shifts this ball's index down by one.
                    if (other < i) i--;
                    continue;
                }
                if (Stack(b, oldBottom)) { Balls.RemoveAt(i); continue; }
                // seam: a ball already falling more than its radius over a place where another
                // screen lies below passes through the floor and taskbars.
                bool seam = b.Support == null && b.Vy > 0 && b.FallDistance > radius && ScreenBelow != null && ScreenBelow(b.X);
                var support = Hit(b.X, oldBottom - 2, b.Y + radius, out _, null, seam);
                // A resting ball keeps its bank while its column is open, or while the bank is a
                // taskbar or the current ground lane; a window column that became covered leaves
                // the ball orphaned.
                if (b.Support != null && b.Support.Covers(b.X) && b.Vy >= 0)
                {
                    int own = Math.Max(0, Math.Min(b.Support.Open.Length - 1, (int)((b.X - b.Support.X) / Cell)));
                    if (b.Support.Open[own] || b.Support.Taskbar || ReferenceEquals(b.Support, GroundLane(b.X))) support = b.Support;
                    else if (ReferenceEquals(support, b.Support)) support = null;
                    // Orphaned balls break on their next landing.
                    if (support == null) b.Orphaned = true;
                }
                // When no bank was crossed but the ball is below the ground snow, it rests on the
                // ground lane.
                if (!seam && b.Vy >= 0 && support == null && b.X >= 0 && b.X < Area.Width && b.Y + radius >= BaseAt(b.X))
                    support = GroundLane(b.X);
                b.Support = support;
                if (support != null)
                {
                    b.Y = b.RestingY(support);
                    // Fall height adds up over the whole flight. More than a quarter of the screen
                    // height breaks the ball, and so does being orphaned or doomed.
                    double fall = b.FallDistance + Math.Max(0, b.Y + radius - oldBottom);
                    double breakAt = Area.Height * 0.25;
                    if (fall > breakAt || b.Orphaned || b.Doomed)
                    {
                        if (b.Doomed) Say(YetiVoice.Break);
                        BreakSnowman(b, support);
                        Balls.RemoveAt(i);
                        continue;
                    }
                    // Softer landings chip the ball in proportion to fall / breakAt.
                    if (fall > 2 * DisplayScale) Chip(b, fall / breakAt);
                    // A thrown ball keeps 30% of its sideways speed on landing.
                    if (b.Thrown) { b.Thrown = false; b.Vx *= 0.3; }
                    b.SoftLanding = false;
                    b.CrossedScreen = false;
                    b.FallDistance = 0;
                    b.Vy = 0;
                    // Sideways speed on a bank decays with a time constant of 0.2 seconds.
                    b.Vx *= Math.Exp(-dt * 5);
                    // A still plain ball counts idle time and may slump away.
                    if (Math.Abs(b.Vx) > 0.1 || fall > 2 * DisplayScale) b.Wake();
                    else if (b.Size == 1 && SettleIdle(b, support, dt)) { Balls.RemoveAt(i); continue; }
                }
                else
                {
                    b.Wake();
                    if (b.Vy < 0) b.FallDistance = 0; else b.FallDistance += Math.Max(0, b.Y + radius - oldBottom);
                }
                // Balls far outside the area are dropped.
                if (b.Y > Area.Height + 60 || b.X < -40 || b.X > Area.Width + 40) Balls.RemoveAt(i);
            }
            StepGift(dt, mouse);
            Play(dt, mouse, lift);
        }

        /// <summary>
        /// Finished snowmen fall with 4030 × height / 2160, which is 2015 at a height of 1080, and
        /// plain balls with 1100 × PlowScale; both are multiplied by FallSoftness.
        /// </summary>
        double Gravity(Ball b) { return FallSoftness * (b.Finished ? 4030 * Area.Height / 2160d : 1100 * PlowScale); }

        // The plow clears the ground cells its blade passes, builds a mound
        // in front of the blade and pushes the balls it meets.
        internal void SweepPlow(double oldBlade, double blade, double dt, double speed)
        {
            // Only the ground lane at the blade is swept.
            double x = Math.Max(0, Math.Min(Area.Width - 1, blade));
            var lane = GroundLane(x);
            if (Math.Max(oldBlade, blade) >= 0 && Math.Min(oldBlade, blade) < Area.Width)
            {
                // from and to are the columns of the old and new blade, or Length when the blade
                // is past the lane's end. Moving right clears from + 1 through to, and moving left
                // clears to through from - 1.
                int from = oldBlade >= lane.X + lane.W ? lane.Snow.Length : (int)Math.Floor((oldBlade - lane.X) / Cell);
                int to = blade >= lane.X + lane.W ? lane.Snow.Length : (int)Math.Floor((blade - lane.X) / Cell);
                int first = PlowDirection > 0 ? from + 1 : to, last = PlowDirection > 0 ? to : from - 1;
                for (int c = Math.Max(0, first); c <= Math.Min(last, lane.Snow.Length - 1); c++)
                {
                    if (!lane.Open[c]) continue;
                    // 93% of each column's depth goes to the blade. Powder is that depth × the
                    // column width / 1.72, and a partial last column counts by its real width.
                    double cleared = lane.Snow[c] * 0.93;
                    double powder = cleared * Math.Min(Cell, lane.W - c * Cell) / 1.72;
                    lane.Snow[c] -= cleared;
                    plowPowderArea += powder;
                    PlowMass += powder;
                }
            }
            // fill approaches 1 as cleared powder grows; powder equal to MoundReference gives
            // 0.63.
            double fill = 1 - Math.Exp(-plowPowderArea / MoundReference);
            double ahead = lane.DepthAt(Math.Max(0, Math.Min(Area.Width - 1, blade + PlowDirection * Cell * 3)));
            // Mound height is at least MoundCeiling and rises to 1.3 times the snow depth three
            // columns ahead.
            MoundTop = Math.Max(MoundCeiling, ahead * 1.3);
            // The target load blends fill with the depth ahead; it is kept at least 0.45 ×
            // sqrt(powder), but never above three mound heights.
            double load = plowPowderArea <= 0 ? 0 : Math.Max(MoundTop * Math.Pow(fill, 0.8), Math.Min(MoundTop, ahead * (1.08 + 0.22 * fill)));
            if (plowPowderArea > 0) load = Math.Min(MoundTop * 3, Math.Max(load, 0.45 * Math.Sqrt(plowPowderArea)));
            // Load and mound length ease toward their targets with a 0.16-second time constant,
            // about 10% per frame at 60 frames per second.
            double ease = 1 - Math.Exp(-dt / 0.16);
            PlowLoad += (load - PlowLoad) * ease;
            double length = Math.Max(PlowLoad * 1.8, PlowWidth * 0.9 * fill);
            PlowMoundLength += (length - PlowMoundLength) * ease;
            if (PlowLoad > 0.8 * DisplayScale && Flakes.Count < 3300)
            {
                // Up to 60 spray particles per second, in proportion to load over MoundCeiling;
                // sprayDebt carries the fractions.
                sprayDebt += dt * 60 * Math.Min(1, PlowLoad / Math.Max(1, MoundCeiling));
                while (sprayDebt >= 1) { sprayDebt--; SprayPowder(blade, lane); }
            }
            double front = blade;
            // Cargo balls line up touching in front of the blade, each placed one radius beyond
            // the previous front.
            foreach (var ball in PlowCargo)
            {
                ball.X = front + PlowDirection * ball.Radius;
                ball.Y = PlowY - ball.Radius;
                if (!ball.Finished) ball.Angle += PlowDirection * speed * dt / ball.Radius;
                front = ball.X + PlowDirection * ball.Radius;
            }
            while (true)
            {
                Ball next = null;
                // Picks up ground balls in the band from one radius behind the old blade to 2
                // pixels past the cargo front, nearest first in the travel direction, until none
                // remains.
                foreach (var ball in Balls)
                {
                    if (ball.Held || ball.Support == null || !(ball.Support.Taskbar || ReferenceEquals(ball.Support, Banks[floor]))) continue;
                    if ((ball.X - oldBlade) * PlowDirection < -ball.Radius || (ball.X - front) * PlowDirection > ball.Radius + 2) continue;
                    if (next == null || (ball.X - next.X) * PlowDirection < 0) next = ball;
                }
                if (next == null) return;
                Balls.Remove(next);
                PlowCargo.Add(next);
                PlowMass += SnowArea(next);
                next.X = front + PlowDirection * next.Radius;
                next.Y = PlowY - next.Radius;
                front = next.X + PlowDirection * next.Radius;
            }
        }

        void SprayPowder(double blade, Bank lane)
        {
            double scale = DisplayScale, length = Math.Max(PlowMoundLength, 6 * scale);
            double life = 0.9 + 0.8 * rng.NextDouble(), size = rng.NextDouble();
            // Particles start along the mound at 55% to 100% of its height and live 0.9 to 1.7
            // seconds; ReleasedFrom lets Step remove them once they fall below the lane.
            Flakes.Add(new Flake { X = blade + PlowDirection * length * (0.15 + 0.75 * rng.NextDouble()), Y = PlowY - PlowLoad * (0.55 + 0.45 * rng.NextDouble()), Vx = PlowDirection * (25 + 70 * rng.NextDouble()) * scale + (rng.NextDouble() - 0.5) * 36 * scale, Vy = -(55 + 95 * rng.NextDouble()) * scale, R = (0.45 + 1.25 * size * size) * scale, Phase = rng.NextDouble() * 6, Loose = true, Layer = rng.Next(3), ReleasedFrom = lane, Rank = 0.5, Life = life, LifeSpan = life });
        }

        // Snow the plow carried in from another screen is dropped here.
        internal void ReceivePlowLoad(double x, double area, double fraction, bool finish)
        {
            if (!Accumulate) return;
            // The mound's half width is capped at 48% of the area width and x is clamped so the
            // mound stays on screen; no column rises above 18 scaled pixels.
            double half = Math.Min(Area.Width * 0.48, Math.Sqrt(area) * 1.45 + Cell);
            x = Math.Max(half, Math.Min(Area.Width - 1 - half, x));
            var lane = GroundLane(x);
            Deposit(x, lane, area, fraction, 18 * DisplayScale);
            if (finish) lane.Loosen(x, Math.Sqrt(area) * 1.45);
        }

        void StepGift(double dt, System.Windows.Point mouse)
        {
            // Opening animations end after GiftAnimation.Duration for their day and keep settling
            // until then.
            for (int i = OpeningGifts.Count - 1; i >= 0; i--)
            {
                var gift = OpeningGifts[i];
                gift.Age += dt;
                if (gift.Age >= GiftAnimation.Duration(gift.Day)) OpeningGifts.RemoveAt(i);
                else SettleParcel(gift, dt);
            }
            giftClock -= dt;
            // Daily parcels appear at most every 105 seconds, only while allowed and while none is
            // waiting.
            if (giftClock <= 0 && GiftAllowed && DailyGift == null) { ShowGift(false); giftClock = 105; }
            bool overTest = TestGift != null && OverGift(TestGift, mouse);
            if (TestGift != null && OpenParcel(TestGift, dt, mouse))
            {
                var opened = TestGift;
                TestGift = null;
                OpeningGifts.Add(opened);
                if (opened.PreviewOpened != null) opened.PreviewOpened();
            }
            // Hovering the test parcel keeps the daily one from opening under it.
            if (DailyGift != null && OpenParcel(DailyGift, dt, overTest ? new System.Windows.Point(-1000, -1000) : mouse))
            {
                var opened = DailyGift;
                DailyGift = null;
                // Opening the daily parcel blocks further ones until GiftAllowed is set again.
                GiftAllowed = false;
                if (OpenGift != null) opened.Day = OpenGift();
                if (opened.Day >= 0) OpeningGifts.Add(opened);
            }
        }

        internal void HurryGift() { giftClock = Math.Min(giftClock, 3); }

        internal double GiftX { get { var g = TestGift ?? DailyGift; return g != null ? g.X : -100; } }
        internal double GiftY { get { var g = TestGift ?? DailyGift; return g != null ? g.Y : 0; } }
        internal bool ClickGift(System.Windows.Point point)
        {
            // The test parcel has priority where both parcels overlap.
            var gift = TestGift != null && OverGift(TestGift, point) ? TestGift : DailyGift;
            if (gift == null || !OverGift(gift, point)) return false;
            gift.OpenRequested = true;
            return true;
        }
        bool OverGift(Parcel p, System.Windows.Point mouse) { return GiftAnimation.Contains(GiftAnimation.ClosedBounds(p, GiftSize), mouse); }

        internal double LedgeDepth { get { return 1.9 * DisplayScale; } }
        /// <summary>
        /// Ground snow is capped at (10 + 0.55 × capacity) scaled pixels, so capacity 20 gives 21.
        /// </summary>
        internal double GroundCap(Bank b, int cell) { return DisplayScale * (10 + 0.55 * b.Capacity[cell]); }

        // A parcel falls to the ground and sinks a little into the snow.
        void SettleParcel(Parcel p, double dt)
        {
            var lane = p.Lane;
            double x = lane.X + p.Offset;
            // A parcel whose lane vanished or moved away, whose column was covered, or that would
            // stand half off screen is re-anchored on the ground lane at its last x.
            if (!Banks.ContainsValue(lane) || !lane.Covers(x) || x < GiftSize * 0.5 || x > Area.Width - GiftSize * 0.5 || !lane.Open[(int)(p.Offset / Cell)])
            {
                x = Math.Max(GiftSize * 0.5, Math.Min(Area.Width - GiftSize * 0.5, p.X));
                lane = GroundLane(x);
                p.Lane = lane;
                p.Offset = x - lane.X;
            }
            // The parcel sinks up to 12% of its size into the snow, which is 8.9 pixels at scale 1
            // when the snow is at least that deep.
            double snow = lane.Snow[(int)(p.Offset / Cell)], surface = lane.Y - snow + Math.Min(snow, GiftSize * 0.12);
            p.X = x;
            // Falls with an acceleration of 420 scaled pixels per second², up to 420 per second;
            // Resting counts the seconds spent on the surface.
            p.Speed = Math.Min(420 * DisplayScale, p.Speed + dt * 420 * DisplayScale);
            p.Y = Math.Min(surface, p.Y + p.Speed * dt);
            p.Resting = p.Y >= surface - 0.5 ? p.Resting + dt : 0;
        }

        // A brief hover or a click opens the parcel.
        bool OpenParcel(Parcel p, double dt, System.Windows.Point mouse)
        {
            SettleParcel(p, dt);
            p.Hover = OverGift(p, mouse) ? p.Hover + dt : 0;
            // Hovering for 0.55 seconds or a click opens the parcel; moving off resets the hover
            // time.
            return p.OpenRequested || p.Hover > 0.55;
        }

        static double SnowVolume(Ball b)
        {
            // Sum of cubed radii; swallowing and duel finishes compare these.
            double v = b.Radius * b.Radius * b.Radius;
            foreach (double a in b.Above) v += a * a * a;
            return v;
        }
        bool Connected(Winter other) { return ReferenceEquals(other, this) || Neighbors.Contains(other); }
        /// <summary>
        /// A duel lasts while both fighters are ready targets in connected worlds and both still
        /// name this world as their host.
        /// </summary>
        bool DuelReady() => TargetReady(duelA) && rivalWorld != null && Connected(rivalWorld) && rivalWorld.TargetReady(duelB) && ReferenceEquals(duelA.DuelHost, this) && ReferenceEquals(duelB.DuelHost, this);
        void EndDuel()
        {
            // Releases only the fighters this world hosts, so another host's duel is untouched.
            if (duelA != null && ReferenceEquals(duelA.DuelHost, this)) duelA.DuelHost = null; if (duelB != null && ReferenceEquals(duelB.DuelHost, this)) duelB.DuelHost = null;
            duelA = duelB = lastThrower = null; rivalWorld = null; consecutiveThrows = 0;
        }
        /// <summary>
        /// A ball can join unless it is in a live duel run by a connected world.
        /// </summary>
        bool FreeToDuel(Ball ball) => TargetReady(ball) && (ball.DuelHost == null || !Connected(ball.DuelHost) || !ball.DuelHost.DuelReady());

        // Picks a random free snowman of a world as the rival.
        void ChooseRival(Winter world, ref int count)
        {
            if (!world.Toys) return;
            foreach (var ball in world.Balls)
                if (!ReferenceEquals(ball, duelA) && world.FreeToDuel(ball) && rng.Next(++count) == 0)
                {
                    // Reservoir choice: the k-th candidate across all worlds replaces the current
                    // pick with probability 1/k, so every candidate is equally likely.
                    duelB = ball;
                    rivalWorld = world;
                }
        }

        // Two snowmen, possibly on different screens, throw snowballs at each other.
        void ThrowDuelSnowball()
        {
            // A broken pairing is replaced by a random free ball here as duelA and a rival from
            // this world or a neighbour; without a rival, no throw happens.
            if (!DuelReady()) {
                EndDuel();
                var free = Balls.FindAll(FreeToDuel);
                if (free.Count == 0) return;
                duelA = free[rng.Next(free.Count)];
                int count = 0;
                ChooseRival(this, ref count);
                foreach (var world in Neighbors) ChooseRival(world, ref count);
                if (duelB == null) { duelA = null; return; }
                duelA.DuelHost = duelB.DuelHost = this;
                // Hit counters restart; the first hit on a fighter picks a fresh count.
                duelA.HitsRemaining = duelB.HitsRemaining = 0;
            }
            var thrower = rng.Next(2) == 0 ? duelA : duelB;
            // A side that has already thrown twice in a row must yield, giving at most A, A, then
            // B.
            if (ReferenceEquals(thrower, lastThrower) && consecutiveThrows >= 2) thrower = ReferenceEquals(thrower, duelA) ? duelB : duelA;
            consecutiveThrows = ReferenceEquals(thrower, lastThrower) ? consecutiveThrows + 1 : 1;
            lastThrower = thrower;
            var target = ReferenceEquals(thrower, duelA) ? duelB : duelA;
            var throwing = ReferenceEquals(thrower, duelA) ? this : rivalWorld;
            var receiving = ReferenceEquals(thrower, duelA) ? rivalWorld : this;
            // targetX and the aim y are in the thrower's coordinates, shifted by the difference
            // between the two Areas.
            double targetX = target.X + (receiving.Area.Left - throwing.Area.Left);
            double startX = thrower.X + Math.Sign(targetX - thrower.X) * thrower.MiddleRadius * 0.86;
            double startY = thrower.MiddleY - thrower.MiddleRadius * 0.3;
            double x = targetX + (rng.NextDouble() - 0.5) * target.MiddleRadius * 0.85;
            double y = target.MiddleY + receiving.Area.Top - throwing.Area.Top + (rng.NextDouble() - 0.5) * target.MiddleRadius * 0.65;
            double distance = Math.Sqrt((x - startX) * (x - startX) + (y - startY) * (y - startY));
            // Flight time grows with distance: 0.65 to 1 second plus distance / 700, with at most
            // 1.6 added, so a 700-pixel throw lasts 1.65 to 2 seconds.
            double secs = 0.65 + rng.NextDouble() * 0.35 + Math.Min(1.6, distance / 700);
            // Vy gains an extra -120 × secs, so the ball arcs upward. The radius is 0.155 ×
            // sqrt(SnowArea) of the thrower, at least 2.8 scaled pixels.
            throwing.Shots.Add(new Toss { X = startX, Y = startY, Vx = (x - startX) / secs, Vy = (y - startY) / secs - 120 * secs, Life = secs + 0.2, Target = target, Thrower = thrower, TargetWorld = receiving, Radius = Math.Max(2.8 * throwing.DisplayScale, Math.Sqrt(SnowArea(thrower)) * 0.155) });
        }

        // Snowballs in flight, the duel clock and the visitor.
        void Play(double dt, System.Windows.Point mouse, bool lift)
        {
            for (int i = Shots.Count - 1; i >= 0; i--)
            {
                var t = Shots[i];
                var before = new System.Windows.Point(t.X, t.Y);
                t.X += t.Vx * dt;
                // Averaging the old and new vertical speed keeps the arc exact under constant
                // gravity.
                t.Y += (t.Vy + t.Gravity * dt * 0.5) * dt;   // constant-gravity arc
                t.Vy += t.Gravity * dt;
                t.Life -= dt;
                var target = t.Target;
                var world = t.TargetWorld ?? this;
                // Hits count only against ready targets in connected worlds; duel shots also need
                // the thrower to still be in the same duel as the target.
                if (target != null && Connected(world) && world.TargetReady(target) && (t.TargetWorld == null || t.Thrower.DuelHost != null && ReferenceEquals(t.Thrower.DuelHost, target.DuelHost)))
                {
                    double dx = world.Area.Left - Area.Left, dy = world.Area.Top - Area.Top;
                    System.Windows.Point centre = new System.Windows.Point(target.X + dx, target.MiddleY + dy);
                    System.Windows.Vector path = new System.Windows.Point(t.X, t.Y) - before;
                    // Closest point of this frame's path to the target's torso; a miss distance
                    // under the torso radius plus the ball radius is a hit.
                    double near = path.LengthSquared < 0.01 ? 0 : Math.Max(0, Math.Min(1, System.Windows.Vector.Multiply(centre - before, path) / path.LengthSquared));
                    if ((centre - (before + near * path)).LengthSquared < Math.Pow(target.MiddleRadius + t.Radius, 2))
                    {
                        bool duel = t.Thrower != null;
                        if (duel)
                        {
                            // A duel target survives 5 to 10 hits. The count stops at 1 until a
                            // final hit is allowed, which needs the thrower still standing and at
                            // least as large in volume as the target.
                            if (target.HitsRemaining == 0) target.HitsRemaining = rng.Next(5, 11);
                            bool finalHit = TargetReady(t.Thrower) && SnowVolume(t.Thrower) >= SnowVolume(target);
                            if (target.HitsRemaining > 1 || finalHit) target.HitsRemaining--;
                        }
                        if (!duel || target.HitsRemaining == 0)
                        {
                            world.BreakSnowman(target, target.Support);
                            world.Balls.Remove(target);
                            if (ReferenceEquals(t, finalThrow) && VisitorActive) { Celebration = 1; finalThrow = null; Say(YetiVoice.Break); }
                        }
                        else
                        {
                            target.Crack = 0.36;
                            // A survived hit cracks the torso and throws five flakes, placed in
                            // the target world's coordinates.
                            for (int drop = 0; drop < 5; drop++) world.Flakes.Add(new Flake { X = t.X - dx, Y = t.Y - dy, Vx = (rng.NextDouble() - 0.5) * 90, Vy = -rng.NextDouble() * 50, R = 1.5, Layer = 1, Loose = true });
                        }
                        t.Life = 0;
                    }
                }
                if (t.Life <= 0) Shots.RemoveAt(i);
            }
            gameClock -= dt;
            // The next duel throw comes 0.75 to 2.85 seconds later.
            if (gameClock <= 0) { ThrowDuelSnowball(); gameClock = 0.75 + rng.NextDouble() * 2.1; }
            // Celebrating and the scripted prank own the visitor exclusively.
            if (!VisitorActive) return;
            // When a prank returns true, it has already handled the visitor this frame.
            if (Prank != null && StepPrank(dt, mouse, lift)) return;
            if (Celebration > 0)
            {
                Celebration = Math.Max(0, Celebration - dt);
                ThrowPose = 0;
                yetiVx = 0;
                var lane = GroundLane(YetiX);
                double target = lane.Y - lane.DepthAt(YetiX);
                YetiY += (target - YetiY) * (1 - Math.Exp(-20 * dt));
                return;
            }
            if (finalThrow != null)
            {
                // The visitor stands still until its final shot lands or expires.
                if (Shots.Contains(finalThrow)) return;
                finalThrow = null;
            }
            double middle = YetiHeight * (16.0 / 39.0); // distance from feet to torso
            // A lift within two thirds of a height of the torso grabs the visitor, unless a ball
            // is held; once held, the visitor follows the pointer by the torso.
            if (lift && (yetiHeld || !Balls.Any(b => b.Held) && (mouse - new System.Windows.Point(YetiX, YetiY - middle)).Length < YetiHeight * (2.0 / 3.0)))
            {
                // Held by the torso; letting go restores gravity.
                if (!yetiHeld) Say(YetiVoice.Ouch);
                yetiHeld = true;
                yetiTarget = null;
                yetiSupport = null;
                yetiVx = yetiVy = 0;
                YetiX = Math.Max(0, Math.Min(Area.Width - 1, mouse.X));
                YetiY = mouse.Y + middle;
                return;
            }
            yetiHeld = false;
            if (yetiTarget != null && !TargetReady(yetiTarget)) yetiTarget = null;
            // A snowman on the ground is kicked over; one on a window is pelted.
            bool bank = yetiTarget != null && (yetiTarget.Support.Taskbar || ReferenceEquals(yetiTarget.Support, Banks[floor]));
            // The leaving point lies 54 scaled pixels beyond the far edge in the run direction.
            double exit = runDirection > 0 ? Area.Width + 54 * DisplayScale : -54 * DisplayScale;
            // A ground snowman is approached until the visitor stands just beside it; a window
            // snowman is pelted from 120 scaled pixels back, with the visitor kept 25 pixels
            // inside the screen.
            double desired = yetiTarget == null ? exit : bank ? yetiTarget.X - runDirection * (yetiTarget.Radius + YetiHeight * 0.27) : Math.Max(25, Math.Min(Area.Width - 25, yetiTarget.X - runDirection * 120 * DisplayScale));
            double remaining = desired - YetiX;
            double runAccel = 780 * DisplayScale, runStop = 880 * DisplayScale;
            // The desired speed is capped by the braking curve sqrt(2 × stop × distance). At 100
            // pixels out and scale 1 that allows about 419, so the 220 run speed rules; close in,
            // the curve slows the approach.
            double runDesired = Math.Sign(remaining) * Math.Min(runSpeed * DisplayScale, Math.Sqrt(2 * runStop * Math.Abs(remaining)));
            // Speed changes by at most 780 × scale pixels per second per second. The distance uses
            // the average of the old and new speed, and an overshoot snaps to the goal.
            double speed = yetiVx + Math.Sign(runDesired - yetiVx) * Math.Min(Math.Abs(runDesired - yetiVx), dt * runAccel), distance = (yetiVx + speed) * 0.5 * dt;
            if (distance * remaining >= 0 && Math.Abs(distance) >= Math.Abs(remaining)) { distance = remaining; speed = 0; }
            yetiVx = speed;
            YetiX += distance;
            if (Math.Abs(yetiVx) > 4 * DisplayScale) yetiFacing = Math.Sign(yetiVx);
            double sampleX = Math.Max(0, Math.Min(Area.Width - 1, YetiX));
            var groundLane = GroundLane(sampleX);
            // On the floor or a taskbar, the support follows whichever ground lane is under the
            // feet.
            if (yetiSupport != null && (ReferenceEquals(yetiSupport, Banks[floor]) || yetiSupport.Taskbar)) yetiSupport = groundLane;
            // A vanished bank, leaving its span, or a covered column drops the support.
            if (yetiSupport != null && (!Banks.ContainsValue(yetiSupport) || sampleX < yetiSupport.X || sampleX >= yetiSupport.X + yetiSupport.W || !yetiSupport.Open[(int)((sampleX - yetiSupport.X) / Cell)])) yetiSupport = null;
            if (yetiSupport == null) {
                // Unsupported, the visitor falls at 490 scaled pixels per second² until it crosses
                // a surface or reaches the ground snow.
                yetiVy += dt * 490 * DisplayScale; double next = YetiY + yetiVy * dt;
                yetiSupport = Hit(sampleX, YetiY - DisplayScale, next + DisplayScale, out _);
                if (yetiSupport == null && next >= groundLane.Y - groundLane.DepthAt(sampleX)) yetiSupport = groundLane;
                YetiY = next;
            }
            if (yetiSupport != null) { YetiY = yetiSupport.Y - yetiSupport.DepthAt(sampleX); yetiVy = 0; }
            // One walk cycle per 345 sprite units of travel.
            WalkPhase = (WalkPhase + Math.Abs(distance) / (YetiHeight * 345 / 450)) % 1;
            ThrowPose = 0;
            if (yetiTarget == null)
            {
                if (Math.Abs(YetiX - exit) < 1) { VisitorActive = false; YetiX = -1; }
                return;
            }
            // Actions wait until the visitor is within 0.15 height of its spot and slower than 105
            // scaled pixels per second.
            if (Math.Abs(YetiX - desired) > YetiHeight * 0.15 || Math.Abs(yetiVx) > 105 * DisplayScale) return;
            if (Math.Abs(yetiTarget.X - YetiX) > 1) yetiFacing = Math.Sign(yetiTarget.X - YetiX);
            if (bank)
            {
                BreakSnowman(yetiTarget, yetiTarget.Support);
                Balls.Remove(yetiTarget);
                yetiTarget = null; Celebration = 1;
                Say(YetiVoice.Break);
                return;
            }
            throwClock -= dt;
            // The arm rises over the last 0.42 seconds before each throw.
            ThrowPose = Math.Max(0, Math.Min(1, (0.42 - throwClock) / 0.42)); // the arm is up by release
            if (throwClock > 0) return;
            // Each visit makes 3 to 5 throws, and only the last one is aimed to hit.
            throwsLeft--;
            ThrowAt(yetiTarget, throwsLeft == 0);
            // Throws come 1.35 to 1.65 seconds apart.
            throwClock = 1.35 + rng.NextDouble() * 0.3;
            if (throwsLeft == 0) yetiTarget = null;
        }

        internal bool OnWindow(Ball b)
        {
            return b.Support != null && !b.Support.Taskbar && !ReferenceEquals(b.Support, Banks[floor]);
        }

        internal IntPtr WindowOf(Bank bank)
        {
            // Linear search that returns IntPtr.Zero when no key maps to the bank.
            foreach (var pair in Banks) if (ReferenceEquals(pair.Value, bank)) return pair.Key;
            return IntPtr.Zero;
        }

        internal bool HasSnowmanOn(IntPtr window)
        {
            Bank bank;
            return Banks.TryGetValue(window, out bank) && Balls.Exists(b => TargetReady(b) && ReferenceEquals(b.Support, bank));
        }

        internal void EndVisit()
        {
            // While a prank runs, the visitor stays and EndVisit does nothing.
            if (!VisitorActive || Prank != null) return;
            VisitorActive = false;
            yetiHeld = false;
            YetiX = -1;
            yetiTarget = null;
            finalThrow = null;
            ThrowPose = 0;
            Celebration = 0;
        }

        // Shows a visit at once, building a snowman for it when there is none.
        internal void PreviewVisit(IntPtr panel)
        {
            // Any visit in progress is cut short so that a fresh one starts.
            if (VisitorActive) { VisitorActive = false; yetiHeld = false; }
            if (!Balls.Exists(TargetReady))
            {
                Bank lane;
                // Uses the given window's bank when it has an open column, or else the ground lane
                // at 42% of the width. The snowman stands on the middle column, or on the first
                // open one.
                if (!Banks.TryGetValue(panel, out lane) || !lane.Open.Any(v => v)) lane = GroundLane(Area.Width * 0.42);
                int c = lane.Open.Length / 2;
                if (!lane.Open[c]) c = Array.FindIndex(lane.Open, v => v);
                if (c >= 0)
                {
                    var b = Ball.Three(MaxRadius * 0.75);
                    b.Preview = true;
                    b.Support = lane;
                    b.X = lane.X + Math.Min(lane.W - 1, (c + 0.5) * Cell);
                    b.Y = b.RestingY(lane);
                    Balls.Add(b);
                }
            }
            StartVisit();
        }

        internal void StartVisit(Ball target = null)
        {
            if (VisitorActive || !Toys) return;
            Celebration = 0;
            finalThrow = null;
            yetiTarget = target;
            // An unusable target is replaced by a random ready ball, or by none, in which case the
            // visitor just runs across.
            if (!TargetReady(yetiTarget))
            {
                var ready = Balls.FindAll(TargetReady);
                yetiTarget = ready.Count == 0 ? null : ready[rng.Next(ready.Count)];
            }
            // Targets in the left half are approached from the left edge, all others from the
            // right.
            runDirection = yetiTarget == null ? (rng.Next(2) == 0 ? 1 : -1) : yetiTarget.X < Area.Width * 0.5 ? 1 : -1;
            VisitorActive = true;
            yetiFacing = runDirection;
            // Starts one height off screen, standing on the ground at the entry edge.
            YetiX = runDirection > 0 ? -YetiHeight : Area.Width + YetiHeight;
            yetiSupport = GroundLane(runDirection > 0 ? 0 : Area.Width - 1);
            YetiY = BaseAt(YetiX);
            yetiVx = yetiVy = WalkPhase = 0;
            runSpeed = YetiRunSpeed;
            Prank = null;
            throwClock = 0.8;
            throwsLeft = rng.Next(3, 6);
            ThrowPose = 0;
        }

        internal int Facing { get { return yetiFacing; } }

        // Warning throws land beside the snowman; the final one hits it.
        void ThrowAt(Ball target, bool final)
        {
            var hand = YetiHand;
            // Warning throws land 1.7 to 2.3 radii to a random side of the target.
            double x = final ? target.X : target.X + (rng.Next(2) == 0 ? -1 : 1) * target.Radius * (1.7 + rng.NextDouble() * 0.6);
            double y = target.MiddleY;
            double secs = 0.65 + Math.Min(0.5, Math.Abs(y - hand.Y) / Area.Height * 0.6);
            double gravity = Area.Height * 1.1;
            // To land on the aim after secs under constant gravity, vy = dy / secs - gravity ×
            // secs / 2. Gravity is 1.1 × the screen height, and flight time is 0.65 seconds plus
            // up to 0.5 more with the height difference.
            var toss = new Toss { X = hand.X, Y = hand.Y, Vx = (x - hand.X) / secs, Vy = (y - hand.Y) / secs - gravity * secs * 0.5, Gravity = gravity, Life = secs + 0.24, Target = final ? target : null };
            Shots.Add(toss);
            if (final) finalThrow = toss;
        }

        internal bool LaunchSnowman(int side = 0)
        {
            // A snowman hops in from a screen corner.
            if (!Toys || Area.Width < 200 || Area.Height < 200) return false;
            if (side == 0) side = rng.Next(2) == 0 ? 1 : -1;
            // Corner snowmen are 68% of MaxRadius.
            var b = Ball.Three(MaxRadius * HopSizeShare);
            b.FromCorner = true;
            double half = HopHalf(b);
            double? apex = FirstHop(side, half);
            // When the preferred side has no clear landing, the other side is tried.
            if (apex == null) { side = -side; apex = FirstHop(side, half); }
            if (apex == null) return false;
            double ground = BaseAt(side > 0 ? 0 : Area.Width - 1);
            // Starts 1.2 half widths off screen, standing on the ground at that edge; the first
            // Takeoff uses the FirstHop x and an apex of 35% of the figure's height.
            b.X = side > 0 ? -half * 1.2 : Area.Width + half * 1.2;
            b.Y = ground - b.Radius;
            b.Hop = new Hop { Warning = HopWarning, Side = side, Direction = side, Gravity = Gravity(b) * HopGravityShare, HopsLeft = rng.Next(HopsMin, HopsMax + 1) };
            Takeoff(b, apex.Value, FigureHeight(b) * HopFirstApex);
            Balls.Add(b);
            return true;
        }
        internal int CornerSnowmen { get { return Balls.Count(b => b.FromCorner); } }
        double? FirstHop(int side, double half)
        {
            // Makes up to HopsMax random tries at a landing 1.1 to 2.4 half widths inside the
            // edge.
            for (int attempt = 0; attempt < HopsMax; attempt++)
            {
                double stride = rng.NextDouble(), x = side > 0 ? half * 1.1 + stride * half * 1.3 : Area.Width - half * 1.1 - stride * half * 1.3;
                if (HopClear(x, half, null)) return x;
            }
            return null;
        }
        bool HopClear(double x, double half, Ball self)
        {
            if (x < half * 1.1 || x > Area.Width - half * 1.1) return false;
            foreach (var o in Balls)
            {
                if (ReferenceEquals(o, self)) continue;
                // Hoppers in flight are judged by where they will land.
                double target = o.Hop != null && o.Hop.Flying ? o.Hop.TargetX : o.X;
                // The required spacing adds both half widths, plus a 15% margin.
                double spacing = (Math.Max(o.Widest, o.Finished ? o.MiddleRadius * 1.65 : 0) + half) * 1.15;
                if (Math.Abs(target - x) < spacing) return false;
            }
            return true;
        }
        /// <summary>
        /// Half width of a hopping figure: at least 2.2 head radii or 1.65 middle radii.
        /// </summary>
        static double HopHalf(Ball b) { return Math.Max(b.Widest, Math.Max(b.HeadRadius * 2.2, b.MiddleRadius * 1.65)); }
        /// <summary>
        /// Distance from the top of the figure to the bottom of its base ball.
        /// </summary>
        static double FigureHeight(Ball b) { return b.Y + b.Radius - b.Top; }
        double? NextHop(Ball b)
        {
            var h = b.Hop;
            double half = HopHalf(b);
            for (int i = 0; i < HopsMax; i++)
            {
                // 30% of hops turn around, and a landing beyond the edge margin flips the
                // direction.
                int dir = rng.NextDouble() < HopTurnChance ? -h.Direction : h.Direction;
                double stride = (HopStrideMin + rng.NextDouble() * (HopStrideMax - HopStrideMin)) * half;
                double x = b.X + dir * stride;
                if (x < half * 1.1 || x > Area.Width - half * 1.1)
                {
                    dir = -dir;
                    x = b.X + dir * stride;
                }
                if (HopClear(x, half, b)) { h.Direction = dir; return x; }
            }
            return null;
        }
        void Takeoff(Ball b, double targetX, double apex)
        {
            var h = b.Hop;
            // For apex h under gravity g, the launch speed is sqrt(2gh) and the total flight 2 ×
            // sqrt(2h / g). With g 600 and h 30, that is 189.7 upward for 0.63 seconds, and Vx
            // covers the distance in that time.
            double gravity = h.Gravity, total = 2 * Math.Sqrt(2 * apex / gravity);
            b.Vy = -Math.Sqrt(2 * gravity * apex);
            b.Vx = (targetX - b.X) / total;
            b.Support = null;
            b.FallDistance = 0;
            b.Thrown = false;
            // Spin starts at ±10 to 18 in the travel direction.
            h.Flight = 0; h.FlightTime = total; h.TargetX = targetX; h.Flying = true; h.SpinStart = Math.Sign(targetX - b.X) * (10 + rng.NextDouble() * 8);
        }
        // True while the ball still exists.
        bool StepHop(Ball b, double dt)
        {
            var h = b.Hop;
            b.Wake();
            // Snow sprays at the screen edge before the snowman leaps in.
            if (h.Warning > 0)
            {
                h.Warning -= dt;
                // Flying is set as the warning ends, so the leap prepared by LaunchSnowman begins.
                h.Flying = h.Warning <= 0;
                double edge = (h.Side <= 0 ? Area.Width - 1 : 0), ground = BaseAt(edge);
                // About 55 spray flakes per second; the fractional part decides one extra flake by
                // chance.
                for (int i = (int)(dt * 55) + (rng.NextDouble() < dt * 55 % 1 ? 1 : 0), j = 0; j < i && Flakes.Count < 3400; j++)
                {
                    double life = 0.45 + rng.NextDouble() * 0.4;
                    Flakes.Add(new Flake { X = edge + h.Side * rng.NextDouble() * 38 * DisplayScale, Y = ground - rng.NextDouble() * 3 * DisplayScale, Vx = h.Side * (10 + 50 * rng.NextDouble()) * PlowScale, Vy = -(90 + 170 * rng.NextDouble()) * PlowScale, R = (0.8 + 1.3 * rng.NextDouble()) * Math.Sqrt(PlowScale), Phase = rng.NextDouble() * 6, Layer = rng.Next(3), Loose = true, Life = life, LifeSpan = life });
                }
                return true;
            }
            if (!h.Flying)
            {
                h.Squash = Math.Max(0, h.Squash - dt);
                h.Rest -= dt;
                // Losing the bank ends the remaining hops.
                if (b.Support == null || !Banks.ContainsValue(b.Support)) { h.HopsLeft = 0; return true; }
                b.Y = b.RestingY(b.Support);
                if (h.Rest > 0) return true;
                double? next = NextHop(b);
                if (next == null) { h.HopsLeft = 0; return true; }
                h.HopsLeft--;
                Takeoff(b, next.Value, FigureHeight(b) * (HopSmallApexMin + rng.NextDouble() * (HopSmallApexMax - HopSmallApexMin)));
                return true;
            }
            // baseY is the bottom before this step, used for the crossing test.
            double baseY = b.Y + b.Radius; h.Flight += dt; b.Vy += h.Gravity * dt; b.X += b.Vx * dt; b.Y += b.Vy * dt;
            double arc = Math.Min(1, h.Flight / (h.FlightTime * 0.85));
            // Spin rises and falls over 85% of the flight, returning to zero near the landing.
            h.Spin = h.SpinStart * Math.Sin(Math.PI * arc);
            if (rng.NextDouble() < dt * 26 && Flakes.Count < 3400)
            {
                double life = 0.5 + rng.NextDouble() * 0.4, spread = rng.NextDouble() * 2 - 1;
                Flakes.Add(new Flake { X = b.X + spread * b.Radius * 0.7, Y = b.Y + b.Radius * (0.2 + rng.NextDouble() * 0.5), Vx = b.Vx * 0.08, Vy = (rng.NextDouble() * 40 - 10) * PlowScale, R = (0.7 + 1.2 * rng.NextDouble()) * Math.Sqrt(PlowScale), Phase = rng.NextDouble() * 6, Layer = rng.Next(3), Loose = true, Life = life, LifeSpan = life });
            }
            if (b.Y - b.Radius > Area.Height + 200 || b.X < -Area.Width || b.X > 2 * Area.Width) return false;
            // Landing is tested only while descending and over the screen.
            if (b.Vy <= 0 || b.X < 0 || b.X >= Area.Width) return true;
            var lane = Hit(b.X, baseY - 2, b.Y + b.Radius, out _) ?? (b.Y + b.Radius >= BaseAt(b.X) ? GroundLane(b.X) : null);
            if (lane == null) return true;
            Track(lane, b.X, b.Radius);
            b.Support = lane;
            b.Y = b.RestingY(lane);
            b.Vx = b.Vy = 0;
            b.FallDistance = 0;
            h.Flying = false;
            h.Spin = 0;
            h.Squash = HopSquash;
            // Rest includes the squash time, so the squash ends before the next takeoff.
            if (h.HopsLeft > 0) h.Rest = HopRestMin + HopSquash + rng.NextDouble() * (HopRestMax - HopRestMin);
            // The final landing throws 22 flakes, earlier ones 12.
            int count = h.HopsLeft > 0 ? 12 : 22;
            for (int i = 0; i < count && Flakes.Count < 3400; i++)
            {
                double spread = rng.NextDouble() * 2 - 1, life = 0.35 + rng.NextDouble() * 0.4;
                Flakes.Add(new Flake { X = b.X + spread * b.Radius * 1.1, Y = b.Y + b.Radius * 0.9, Vx = spread * (60 + 110 * rng.NextDouble()) * PlowScale, Vy = -(30 + 90 * rng.NextDouble()) * PlowScale, R = (0.9 + 1.6 * rng.NextDouble()) * Math.Sqrt(PlowScale), Phase = rng.NextDouble() * 6, Layer = rng.Next(3), Loose = true, Life = life, LifeSpan = life, Clump = i % 4 == 0 });
            }
            return true;
        }
        // A landing presses a footprint into the snow and pushes it aside.
        internal void Track(Bank lane, double x, double r)
        {
            if (!Accumulate) return;
            double half = r * 0.6;
            // The footprint spans 0.6 r on each side.
            int left = (int)Math.Floor((x - half - lane.X) / Cell), right = (int)Math.Floor((x + half - lane.X) / Cell);
            double taken = 0;
            for (int i = Math.Max(0, left); i <= Math.Min(lane.Snow.Length - 1, right); i++)
            {
                if (!lane.Open[i]) continue;
                double k = (lane.X + (i + 0.5) * Cell - x) / half;
                if (Math.Abs(k) > 1) continue;
                // Each column loses min(half its depth, 0.22 r) × (1 - k²); 40% of the total is
                // added to each open column just outside the footprint.
                double cut = Math.Min(lane.Snow[i] * 0.5, r * 0.22) * (1 - k * k);
                lane.Snow[i] -= cut;
                taken += cut;
            }
            foreach (int i in new[] { left - 1, right + 1 })
                if (i >= 0 && i < lane.Snow.Length && lane.Open[i]) lane.Snow[i] += taken * 0.4;
        }
        /// <summary>
        /// Scale dips to 0.9 halfway through the squash and is 1 outside it.
        /// </summary>
        internal static double HopScale(Hop hop) { if (hop == null || hop.Squash <= 0) return 1; double k = 1 - hop.Squash / HopSquash; return 1 - HopSquashDepth * Math.Sin(Math.PI * Math.Max(0, Math.Min(1, k))); }
        void Say(int kind) { var says = YetiSays; if (says != null) says(kind); }

        internal double YetiAngle { get { return Prank != null ? Prank.Spin : 0; } }
        internal double YetiJitter { get { return Prank != null ? Prank.Jitter : 0; } }
        internal double YetiSquash { get { return Prank != null ? Prank.Squash : 1; } }
        /// <summary>
        /// During mount, leap, climb and pull-over, the sprite turns about the feet; ScaredByPlayer
        /// places the body to match.
        /// </summary>
        internal bool YetiTurnsAtFeet { get { return Prank != null && (Prank.Stage == PrankStage.Mount || Prank.Stage == PrankStage.Leap || Prank.Stage == PrankStage.Climb || Prank.Stage == PrankStage.PullOver); } }

        internal bool StartPrank(IntPtr handle, System.Windows.Rect window, double buttonX, double buttonY, double buttonW, double buttonH, Action minimize)
        {
            PrankRefusal = null;
            // PrankRefusal holds a reason whenever the call returns false.
            if (!Toys || VisitorActive) { PrankRefusal = "toys off or visitor active"; return false; }
            var p = new Prank { Window = handle, Frame = window, ButtonX = buttonX, ButtonY = buttonY, ButtonW = buttonW, ButtonH = buttonH, Minimize = minimize };
            if (!PlanClimb(p)) return false;
            Prank = p;
            VisitorActive = true;
            yetiHeld = false;
            yetiTarget = null;
            Celebration = 0;
            finalThrow = null;
            ThrowPose = 0;
            WalkPhase = 0;
            yetiVx = yetiVy = 0;
            runSpeed = YetiRunSpeed;
            yetiSupport = null;
            // A ground snowman is dealt with first, unless the target window already has a snowman
            // on it.
            var pranked = HasSnowmanOn(handle) ? new List<Ball>() : Balls.FindAll(b => TargetReady(b) && !OnWindow(b));
            if (pranked.Count > 0)
            {
                // A snowman on the ground is dealt with first.
                yetiTarget = pranked[rng.Next(pranked.Count)];
                runDirection = yetiTarget.X < Area.Width * 0.5 ? 1 : -1;
                yetiFacing = runDirection;
                YetiX = runDirection > 0 ? -YetiHeight : Area.Width + YetiHeight;
                yetiSupport = GroundLane(runDirection > 0 ? 0 : Area.Width - 1);
                YetiY = BaseAt(YetiX);
                // The throw clock reuses HopStrideMin, 0.8 seconds.
                throwClock = HopStrideMin;
                throwsLeft = rng.Next(3, 6);
                p.Stage = PrankStage.Prelude;
            }
            else
            {
                // Always from off-screen.
                var dir = rng.Next(2) == 0 ? 1 : -1;
                // Without a ground target, the visitor enters from a random side and heads for the
                // wall.
                YetiX = dir > 0 ? Area.Width + YetiHeight : -YetiHeight;
                YetiY = BaseAt(Math.Max(0, Math.Min(Area.Width - 1, YetiX)));
                yetiFacing = -dir;
                BeginApproach(p);
            }
            return true;
        }

        // Plans the climb up the window's wall and the walk along its top
        // to the button; false, with a reason, when it cannot be done.
        bool PlanClimb(Prank p)
        {
            Bank bank;
            // The window needs a ledge bank, and the button must be on this screen.
            if (!Banks.TryGetValue(p.Window, out bank) || bank.Taskbar || p.ButtonX < 0 || p.ButtonX >= Area.Width)
            {
                PrankRefusal = "no top ledge for this window or button off screen";
                return false;
            }
            int column = (int)((p.ButtonX - bank.X) / Cell);
            if (column < 0 || column >= bank.Open.Length || !bank.Open[column])
            {
                PrankRefusal = "button covered: column " + column;
                return false;
            }
            double height = YetiHeight;
            // OnBank: the window top is at least 1.15 heights below the screen top, leaving room
            // to stand on it.
            p.OnBank = bank.Y >= height * 1.15;
            // Inside: the visitor climbs the window's inner right edge when there is no room
            // above, or when the outer edge lies within 0.7 height of the screen's right side.
            p.Inside = !p.OnBank || p.Frame.Right > Area.Width - height * 0.7;
            p.WallX = p.Inside ? Math.Min(p.Frame.Right, Area.Width - 1) : p.Frame.Right;
            double ground = BaseAt(p.Inside ? p.WallX - height * 0.35 : p.WallX + height * 0.35);
            // How far the window bottom sits above the ground; more than half a height means a
            // leap up to it.
            double baseDepth = ground - p.Frame.Bottom;
            p.Leaps = baseDepth > height * 0.5;
            // The approach point is 0.9 height plus 12% of that gap away for a leap, or 0.35
            // height for a step onto the wall.
            double gap = p.Leaps ? height * 0.9 + baseDepth * 0.12 : height * 0.35;
            p.ApproachX = p.Inside ? Math.Max(height * 0.5, p.WallX - gap) : Math.Min(Area.Width - height * 0.5, p.WallX + gap);
            p.PullX = p.WallX - height * 0.45;
            // The visitor walks along the top to 0.42 height right of the button, but no further
            // than PullX.
            p.TargetX = Math.Min(p.PullX, p.ButtonX + height * 0.42);
            // Line is the snow surface on the window top at PullX, or the button's vertical middle
            // when climbing inside.
            p.Line = p.OnBank ? bank.Y - bank.DepthAt(Math.Max(bank.X, Math.Min(bank.X + bank.W - 1, p.PullX))) : p.ButtonY + p.ButtonH * 0.5;
            p.GroundY = BaseAt(p.ApproachX);
            p.ClimbFrom = p.Leaps ? p.Frame.Bottom - height * 0.2 : p.GroundY;
            // The line must be at least half a height above the climb start.
            if (p.Line > p.ClimbFrom - height * 0.5)
            {
                PrankRefusal = "no room: line " + p.Line + " climb from " + p.ClimbFrom;
                return false;
            }
            p.BankY = bank.Y; p.BankX = bank.X; p.BankW = bank.W; p.Skip = bank;
            // Climb speed covers the rise in 2.5 seconds, kept to 150 through 340 scaled pixels
            // per second; a 500-pixel climb at scale 1 runs at 200.
            p.ClimbSpeed = Clamp((p.ClimbFrom - p.Line) / DisplayScale / PrankClimbTime, PrankClimbMin, PrankClimbMax) * DisplayScale;
            return true;
        }
        void BeginApproach(Prank p)
        {
            p.ApproachSpeed = YetiRunSpeed * DisplayScale;
            yetiTarget = null;
            NextPrankStage(PrankStage.Approach);
        }

        static double Clamp(double v, double lo, double hi) { return Math.Max(lo, Math.Min(hi, v)); }
        /// <summary>
        /// Follows the changing snow depth on the window top when standing on it; otherwise returns
        /// the planned line.
        /// </summary>
        double PrankLine(double x)
        {
            var p = Prank;
            Bank bank;
            if (p.OnBank && Banks.TryGetValue(p.Window, out bank))
                p.Line = bank.Y - bank.DepthAt(Math.Max(bank.X, Math.Min(bank.X + bank.W - 1, x)));
            return p.Line;
        }

        void NextPrankStage(PrankStage stage) { Prank.Stage = stage; Prank.StageTime = 0; }
        /// <summary>
        /// Same walk-cycle rate as in Play.
        /// </summary>
        void Stride(double distance) { WalkPhase = (WalkPhase + Math.Abs(distance) / (YetiHeight * 345 / 450)) % 1; }

        // One prank visit: run in, climb, walk along the top, press the
        // button and fall. A moved window or a scare ends it with a fall.
        bool StepPrank(double dt, System.Windows.Point mouse, bool lift)
        {
            var p = Prank;
            p.Clock += dt;
            p.StageTime += dt;
            // The button glow fades at 2.2 per second outside the windup.
            if (p.Stage != PrankStage.Windup) p.Glow = Math.Max(0, p.Glow - dt * 2.2);
            double height = YetiHeight;
            if (p.Stage == PrankStage.Prelude)
            {
                // The ordinary visit runs until the ground snowman is gone.
                if (yetiTarget != null && TargetReady(yetiTarget) || Celebration > 0 || finalThrow != null) return false;
                Bank again;
                // Before leaving the prelude the plan is made again, since the window may have
                // moved.
                if (!Banks.TryGetValue(p.Window, out again) || Math.Abs(again.Y - p.BankY) > 3 * DisplayScale || Math.Abs(again.X - p.BankX) > 3 * DisplayScale || !PlanClimb(p))
                {
                    // The window moved or the plan no longer works: end the prank.
                    Prank = null;
                    yetiTarget = null;
                    return false;
                }
                ThrowPose = 0;
                BeginApproach(p);
            }
            // Until the press, moving the window by more than 3 scaled pixels, or scaring the
            // visitor, starts a fall; stages compare by their enum values.
            if (p.Stage < PrankStage.Press)
            {
                Bank again;
                double moved = 3 * DisplayScale;
                if (!Banks.TryGetValue(p.Window, out again) || Math.Abs(again.Y - p.BankY) > moved || Math.Abs(again.X - p.BankX) > moved || Math.Abs(again.W - p.BankW) > moved)
                    Tumble(false);
                else if (ScaredByPlayer(mouse, lift))
                    Tumble(true);
            }
            int dir = p.Inside ? 1 : -1;       // walk direction
            double faceDeg = p.Inside ? -90 : 90;
            switch (p.Stage)
            {
                case PrankStage.Approach:
                    double gap = p.ApproachX - YetiX, step = Math.Sign(gap) * Math.Min(Math.Abs(gap), p.ApproachSpeed * dt);
                    YetiX += step;
                    yetiVx = dt > 0 ? step / dt : 0;
                    if (Math.Abs(step) > 0) yetiFacing = Math.Sign(step);
                    Stride(step);
                    YetiY = BaseAt(Math.Max(0, Math.Min(Area.Width - 1, YetiX)));
                    // Arriving at the approach point starts either a leap or a step onto the wall.
                    if (Math.Abs(p.ApproachX - YetiX) < 0.5)
                    {
                        yetiVx = 0;
                        yetiFacing = dir;
                        p.GroundY = YetiY;
                        if (p.Leaps)
                        {
                            // Jump up to the wall, a little above the climbing point.
                            double rise = p.GroundY - p.ClimbFrom, tip = Math.Max(height * 0.25, rise * 0.1);
                            double gravity = PrankLeapGravity * DisplayScale;
                            // The launch speed carries the visitor a height tip above the climb
                            // point, at least a quarter height; LeapTime is the rise to the apex
                            // plus the fall back through tip. A rise of 300 and tip of 30 with
                            // gravity 2200 give 1205 per second and 0.71 seconds.
                            p.LeapVy = Math.Sqrt(2 * gravity * (rise + tip));
                            p.LeapTime = p.LeapVy / gravity + Math.Sqrt(2 * tip / gravity);
                            NextPrankStage(PrankStage.Leap);
                        }
                        else { p.ClimbFrom = YetiY; NextPrankStage(PrankStage.Mount); }
                    }
                    break;
                case PrankStage.Mount: // step on to the wall
                    {
                        // Smoothstep over 0.35 seconds to the wall with a small lift of 0.12
                        // height, turning to face up the wall.
                        double progress = Math.Min(1, p.StageTime / PrankMount), ease = progress * progress * (3 - 2 * progress);
                        YetiX = p.ApproachX + (p.WallX - p.ApproachX) * ease;
                        YetiY = p.GroundY - Math.Sin(Math.PI * progress) * height * PrankPress;
                        yetiVx = 0;
                        yetiFacing = dir;
                        p.Spin = faceDeg * ease;
                        if (progress >= 1) { p.Spin = faceDeg; NextPrankStage(PrankStage.Climb); }
                    }
                    break;
                case PrankStage.Leap:     // crouch, then spring to the wall
                    yetiVx = 0;
                    yetiFacing = dir;
                    if (p.StageTime < PrankCrouch)
                    {
                        double k = p.StageTime / PrankCrouch;
                        // The crouch dips to 84% of height and springs back over the last 20% of
                        // its 0.22 seconds.
                        p.Squash = 1 - 0.16 * Math.Sin(Math.PI / 2 * Math.Min(1, k * 1.4)) * (k < 0.8 ? 1 : (1 - k) / 0.2);
                        YetiX = p.ApproachX;
                        YetiY = p.GroundY;
                    }
                    else
                    {
                        p.Squash = 1;
                        double t = Math.Min(p.LeapTime, p.StageTime - PrankCrouch), gravity = PrankLeapGravity * DisplayScale;
                        double near = t / p.LeapTime;
                        // Sideways motion is linear in time while the height follows the ballistic
                        // curve. The arm lifts early and then drops, and the body turns in over
                        // the last 45%.
                        YetiX = p.ApproachX + (p.WallX - p.ApproachX) * near;
                        YetiY = p.GroundY - (p.LeapVy * t - gravity * t * t * 0.5);
                        ThrowPose = near < 0.6 ? Math.Min(1, near * 3) : Math.Max(0, 1 - (near - 0.6) * 4);
                        double swing = Math.Max(0, Math.Min(1, (near - 0.55) / 0.45));
                        p.Spin = faceDeg * swing * swing * (3 - 2 * swing);
                        if (t >= p.LeapTime) { YetiX = p.WallX; YetiY = p.ClimbFrom; p.Spin = faceDeg; ThrowPose = 0; NextPrankStage(PrankStage.Climb); }
                    }
                    break;
                case PrankStage.Climb:
                    {
                        // Climbs at ClimbSpeed without passing the line.
                        double up = Math.Min(p.ClimbSpeed * dt, YetiY - p.Line);
                        YetiX = p.WallX;
                        YetiY -= up;
                        Stride(up);
                        yetiFacing = dir;
                        p.Spin = faceDeg;
                        yetiVx = dir * p.ClimbSpeed;
                        if (YetiY <= p.Line + 0.5) { YetiY = p.Line; yetiVx = 0; NextPrankStage(PrankStage.PullOver); }
                    }
                    break;
                case PrankStage.PullOver:
                    {
                        double progress = Math.Min(1, p.StageTime / PrankPullOver), ease = progress * progress * (3 - 2 * progress);
                        YetiX = p.WallX + (p.PullX - p.WallX) * ease;
                        // Lifts 0.15 height while pulling over onto the top.
                        YetiY = PrankLine(YetiX) - Math.Sin(Math.PI * progress) * height * 0.15;
                        p.Spin = faceDeg * (1 - ease);
                        yetiVx = 0;
                        if (progress >= 1) { p.Spin = 0; yetiFacing = p.Dir; NextPrankStage(PrankStage.Walk); }
                    }
                    break;
                case PrankStage.Walk:     // along the top to the button
                    // Walks at 113 scaled pixels per second.
                    double remaining = p.TargetX - YetiX, walk = Math.Sign(remaining) * Math.Min(Math.Abs(remaining), PrankTopWalk * DisplayScale * dt);
                    YetiX += walk;
                    yetiVx = dt > 0 ? walk / dt : 0;
                    yetiFacing = p.Dir;
                    Stride(walk);
                    YetiY = PrankLine(YetiX);
                    if (Math.Abs(p.TargetX - YetiX) < 0.5) { yetiVx = 0; NextPrankStage(PrankStage.Wait); }
                    break;
                case PrankStage.Wait:
                    yetiVx = 0;
                    yetiFacing = p.Dir;
                    YetiY = PrankLine(YetiX);
                    if (p.StageTime >= PrankWait) NextPrankStage(PrankStage.Windup);
                    break;
                case PrankStage.Windup:   // arm back, button lit
                    double raised = Math.Min(1, p.StageTime / PrankWindup);
                    ThrowPose = raised;
                    p.Glow = Math.Max(p.Glow, 0.45 * raised);
                    YetiY = PrankLine(YetiX);
                    // At full windup, the button lights and a click effect starts at its position.
                    if (raised >= 1) { NextPrankStage(PrankStage.Press); p.Glow = 1; ClickPoint = new System.Windows.Point(p.ButtonX, p.ButtonY); ClickLeft = 0.34; }
                    break;
                case PrankStage.Press:    // the punch that presses the button
                    double punch = Math.Min(1, p.StageTime / PrankPress);
                    ThrowPose = 1 - 0.65 * punch;
                    YetiY = PrankLine(YetiX);
                    // After 0.12 seconds the press takes effect. Balls on that window are doomed
                    // to break on their next landing, the minimize callback runs with any
                    // exception swallowed, and the visitor falls.
                    if (punch >= 1)
                    {
                        p.Pressed = true;
                        p.PressedAt = p.Clock;
                        foreach (var b in Balls)
                            if (ReferenceEquals(b.Support, p.Skip) && !b.Held) b.Doomed = true;
                        try { if (p.Minimize != null) p.Minimize(); } catch { }
                        Say(YetiVoice.Joy);
                        Tumble(false);
                    }
                    break;
                case PrankStage.Fall:     // tumbling down to the snow
                    yetiVy += PrankFallGravity * DisplayScale * dt;
                    YetiX += yetiVx * dt;
                    p.Spin += p.SpinRate * dt;
                    p.Squash = 1;
                    {
                        double next = YetiY + yetiVy * dt, column = Math.Max(0, Math.Min(Area.Width - 1, YetiX));
                        Bank lane = null;
                        if (yetiVy > 0)
                        {
                            // The fall passes the pranked window's own bank and ends on any other
                            // surface or the ground.
                            lane = Hit(column, YetiY - DisplayScale, next + DisplayScale, out _, p.Skip);
                            var ground = GroundLane(column);
                            if (lane == null && next >= ground.Y - ground.DepthAt(column)) lane = ground;
                        }
                        YetiY = next;
                        if (lane != null)
                        {
                            YetiY = lane.Y - lane.DepthAt(column);
                            yetiSupport = lane;
                            yetiVx = yetiVy = 0;
                            p.Spin = 0;
                            // Landing throws up to 16 flakes and starts the shake.
                            for (int i = 0; i < 16 && Flakes.Count < 3400; i++)
                            {
                                double spread = rng.NextDouble() * 2 - 1, life = 0.4 + rng.NextDouble() * 0.35;
                                Flakes.Add(new Flake { X = YetiX + spread * height * 0.5, Y = YetiY - DisplayScale * 2, Vx = spread * (50 + 90 * rng.NextDouble()) * PlowScale, Vy = -(30 + 80 * rng.NextDouble()) * PlowScale, R = (0.9 + 1.4 * rng.NextDouble()) * Math.Sqrt(PlowScale), Phase = rng.NextDouble() * 6, Layer = rng.Next(3), Loose = true, Life = life, LifeSpan = life });
                            }
                            NextPrankStage(PrankStage.Shake);
                        }
                        else if (YetiY > Area.Height + height * 2)
                        {
                            // Fell off the screen: the visit is over.
                            VisitorActive = false;
                            YetiX = -1;
                            Prank = null;
                        }
                    }
                    break;
                case PrankStage.Shake:    // shake off the snow, then run off
                    {
                        double shake = Math.Min(1, p.StageTime / PrankShake);
                        yetiVx = 0;
                        ThrowPose = 0;
                        // Jitter fades out over 0.9 seconds.
                        p.Jitter = Math.Sin(p.StageTime * 55) * 2.2 * DisplayScale * (1 - shake);
                        if (rng.NextDouble() < dt * 45 && Flakes.Count < 3400)
                        {
                            double life = 0.45 + rng.NextDouble() * 0.3, spread = rng.NextDouble() * 2 - 1;
                            Flakes.Add(new Flake { X = YetiX + spread * height * 0.3, Y = YetiY - height * (0.3 + 0.6 * rng.NextDouble()), Vx = spread * (60 + 100 * rng.NextDouble()) * PlowScale, Vy = -(40 + 80 * rng.NextDouble()) * PlowScale, R = (0.8 + 1.2 * rng.NextDouble()) * Math.Sqrt(PlowScale), Phase = rng.NextDouble() * 6, Layer = rng.Next(3), Loose = true, Life = life, LifeSpan = life });
                        }
                        if (shake >= 1)
                        {
                            Prank = null;
                            runSpeed = YetiRunSpeed;
                            // After the shake the prank ends, and the ordinary visit logic runs
                            // the visitor off toward the nearer edge with no target.
                            runDirection = YetiX < Area.Width * 0.5 ? -1 : 1;
                            yetiFacing = runDirection;
                            yetiTarget = null;
                            if (yetiSupport == null) yetiSupport = GroundLane(Math.Max(0, Math.Min(Area.Width - 1, YetiX)));
                            return false;
                        }
                        break;
                    }
            }
            return true;
        }

        // Starts the fall, away from the wall while climbing.
        void Tumble(bool scared)
        {
            var p = Prank;
            p.Scared = p.Scared || scared;
            ThrowPose = 0;
            p.Squash = 1;
            if (scared) Say(YetiVoice.Ouch);
            // The fall heads away from the wall up to and including the climb, and after that
            // opposite the walking direction.
            double side = p.Stage <= PrankStage.Climb ? (p.Inside ? -1 : 1) : -p.Dir;
            // A scare kicks harder: 300 up and 70 sideways instead of 110 and 35, both scaled.
            yetiVy = (scared ? -300 : -110) * DisplayScale;
            yetiVx = (scared ? 70 : 35) * side * DisplayScale;
            p.SpinRate = (scared ? 240 : 200) * side;
            NextPrankStage(PrankStage.Fall);
        }

        // True when the pointer grabs at the visitor or a fast free ball hits it.
        bool ScaredByPlayer(System.Windows.Point mouse, bool lift)
        {
            double radiansAngle = YetiAngle * Math.PI / 180, middle = YetiHeight * 0.5;
            // The body centre lies half a height above the feet, rotated with the sprite when it
            // turns at the feet.
            var body = YetiTurnsAtFeet ? new System.Windows.Point(YetiX + Math.Sin(radiansAngle) * middle, YetiY - Math.Cos(radiansAngle) * middle) : new System.Windows.Point(YetiX, YetiY - middle);
            // A lift within 0.62 height of the body scares the visitor, unless a ball is held.
            if (lift && !Balls.Any(b => b.Held) && (mouse - body).Length < YetiHeight * 0.62) return true;
            double close = 150 * Math.Sqrt(DisplayScale);
            for (int i = Balls.Count - 1; i >= 0; i--)
            {
                var b = Balls[i];
                // Only free plain balls that are not hopping count, and only when thrown or moving
                // faster than 150 × sqrt(scale).
                if (b.Held || b.Support != null || b.Size != 1 || b.Hop != null || !b.Thrown && b.Vx * b.Vx + b.Vy * b.Vy < close * close) continue;
                double hx = b.X - body.X, hy = b.Y - body.Y, reach = b.Radius + YetiHeight * 0.45;
                if (hx * hx + hy * hy <= reach * reach)
                {
                    // The ball bursts into up to 14 flakes and is removed.
                    for (int n = 0; n < 14 && Flakes.Count < 3400; n++)
                    {
                        double a = rng.NextDouble() * Math.PI * 2, life = 0.4 + rng.NextDouble() * 0.3;
                        Flakes.Add(new Flake { X = b.X, Y = b.Y, Vx = Math.Cos(a) * (60 + 120 * rng.NextDouble()) * PlowScale, Vy = Math.Sin(a) * (60 + 120 * rng.NextDouble()) * PlowScale - 40 * PlowScale, R = (0.8 + 1.3 * rng.NextDouble()) * Math.Sqrt(PlowScale), Phase = rng.NextDouble() * 6, Layer = rng.Next(3), Loose = true, Life = life, LifeSpan = life });
                    }
                    if (ReferenceEquals(rolling, b)) { rolling = null; rolled = 0; }
                    Balls.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
