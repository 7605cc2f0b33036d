/*
 * Runs an animated character that visits the host's ground surfaces from time to time, plays one
 * scripted scene there and writes its pose and props into a shared PipFrame. Tick counts active
 * time; when NextVisit passes, NaturalVisit calls Survey to rebuild the Site list, then
 * ChooseSite, and Start sets up the visit. Advance splits time into fixed substeps for Step, which
 * walks the scene's cue list, and Refresh rebuilds every prop from that state. Click either opens
 * a gift box, claimed through the host and settled by ResolveGift, or queues pat reactions that
 * StepTap plays while the scene pauses. Survey must run before ChooseSite, because it refills the
 * list that ChooseSite reads.
 */
using System;
using System.Collections.Generic;
using System.Collections;
namespace PeldaRo {
public sealed class PipBehavior {
    /// <summary>
    /// Visit window length in active seconds (1200). Period doubles it when Rare is on, and Arrival
    /// places each visit inside a window.
    /// </summary>
    internal const int VisitWindow = 20 * 60;
    internal const int ArrivalStart = 25, ArrivalEndMargin = 45;
    internal const int DefaultVisitMinutes = 15, MinVisitMinutes = 5, MaxVisitMinutes = 30;
    /// <summary>
    /// Only the three exact values 5, 15 and 30 pass. Any other minute count makes SetVisitInterval
    /// throw.
    /// </summary>
    internal static bool ValidVisitMinutes(int minutes) {
        return minutes == MinVisitMinutes || minutes == DefaultVisitMinutes || minutes == MaxVisitMinutes;
    }
    /// <summary>
    /// Fade is the crossfade time: blend rises by dt/Fade, so a crossfade takes .18 s. GaitSeconds
    /// is the length of one walk-cycle clip, which Step advances by distance travelled.
    /// </summary>
    private const double Fade = .18, GaitSeconds = 4.0 / 3.0;
    private const double GlideStartSeconds = .5, GlideCycleSeconds = 10.0 / 12.0;
    private const double GarlandLength = 178.0;
    private const double IceLandingRoom = 64;
    private const double BroomTempo = 1.25;
    private const double BoulderRadius = 54.0;
    private const double WalkSpeed = 76, WalkRamp = .38;
    private const double BurstSeconds = 1.6;
    /// <summary>
    /// Clips listed here are stretched over their cue. Step sets clipTime to u·seconds, so a 4 s
    /// "look" cue plays the 4/3 s clip at a third of its speed.
    /// </summary>
    private static readonly Dictionary<string, double> oneShotSeconds = new Dictionary<string,double> {
        {"happy",2},{"rest",7/3.0},{"tumble",5.0/3},{"look",4.0/3},{"shake",7/6.0},{"place",1.5},{"hop",1.25},
        {"tangle",1.5},{"free",1.5},{"dance",7/3.0},{"balance",1.5},{"faceplant",2},{"scarf",4/3.0},{"notice",1.25},
        {"cheer",1.5},{"nod",19/12.0}
    };
    private static Cue C(string name, string clip, double length) { return new Cue(name, clip, length); }
    /// <summary>
    /// One row per scene, indexed by (int)PipScene and played from first cue to last. The Seconds
    /// of "enter" and "exit" are placeholders, because Current replaces them with the computed walk
    /// time.
    /// </summary>
    private static readonly Cue[][] program = {
        new[]{C("enter","walk",3),C("sweep","sweep",6),C("inspect","look",1.5),C("nod","nod",1.6),C("wave","happy",1.8),C("exit","walk",3)},
        new[]{C("enter","push",3),C("brace","push",1.4),C("push","push",6.4),C("release","notice",1.8),C("wave","happy",2.2),C("exit","walk",3.2)},
        new[]{C("enter","carry",3.6),C("carry","carry",2.4),C("place","place",2),C("jump","hop",2),C("wave","happy",2.5),C("exit","walk",3)},
        new[]{C("enter","walk",2.65),C("tangle","tangle",1.75),C("snag","notice",.94),C("free","free",1.55),C("spark","look",1.68),C("surprise","notice",1.02),C("jump","hop",1.13),C("glow","dance",1.98),C("wave","happy",1.45),C("exit","walk",2.65)},
        new[]{C("enter","walk",3),C("slip","balance",2),C("glide","balance",3),C("fall","faceplant",2.15),C("scarf","scarf",2.5),C("look","look",1.8),C("exit","walk",3)},
        new[]{C("enter","walk",2.2),C("notice","notice",1.6),C("climb","climb",4.5),C("crest","cheer",1.5),C("launch","slide",.5),C("downhill","slide",7),C("coast","slide",1.3),C("roll","tumble",1.25),C("stand","shake",1.5),C("wave","happy",1.25),C("exit","walk",2.5)}};
    /// <summary>
    /// Each pair of values from this table and the next gives one bristle point along and across
    /// the brush axis, in units of brush length. BrushClearance tests every point against the
    /// ground.
    /// </summary>
    private static readonly double[] bristleAlong = {1.04701,1.05289,1.01593,0.97309,0.93151};
    private static readonly double[] bristleAcross = {0.21406,0.16661,-0.00179,-0.12273,-0.17606};
    private static readonly string[] bulbs = {"bulb-amber","bulb-jade","bulb-rose","bulb-blue"};
    /// <summary>
    /// A contiguous sampled stretch of one surface. Work and Peak start at the deepest sample, and
    /// Depth is that depth. InspectHill sets Hill, Climb and Foot, and FindIce sets IceSize and
    /// IceCentres.
    /// </summary>
    private class Site {
        internal IPipSurface Surface;
        internal double Left, Right, Work, Peak, Depth, Climb, Foot;
        internal bool Hill;
        internal int PeakSamples;
        internal double IceSize;
        internal readonly List<double> IceCentres = new List<double>();
    }
    private readonly IPipHost host;
    private readonly Random random;
    private readonly List<Site> sites = new List<Site>();
    private readonly PipFrame frame = new PipFrame();
    /// <summary>
    /// Random per-instance prefix. Each visit id is this prefix plus a running count.
    /// </summary>
    private readonly string session = Guid.NewGuid().ToString("N");
    /// <summary>
    /// lastScene keeps a scene from being picked twice in a row, except on a lucky gift visit.
    /// </summary>
    private int visits, lastScene = -1;
    private Action<double, double> giftOpened;
    private Action tapped;
    private Site site;
    /// <summary>
    /// allowed is recomputed on every Tick and is forced true in Preview and TickPreview.
    /// </summary>
    private bool running, preview, allowed;
    private string clip = "walk", oldClip = "walk";
    private double elapsed, phaseStart, x, x0, target, entryX, exitX, travelSeconds, courseSpeed, tilt;
    private int cue, direction, travelDir, actionDir, oldFacing;
    private bool retreat;
    private double retreatY;
    private bool interactive = true;
    /// <summary>
    /// patClock is the fallback input clock, advanced by Advance. patReady is the time before which
    /// the frame is not interactive after a full fall.
    /// </summary>
    private double patClock, patFirst, patReady, patElapsed;
    private readonly Queue<Tap> taps = new Queue<Tap>(3);
    /// <summary>
    /// pat is the level (1 to 3) of the tap reaction playing now, or 0 when none is playing.
    /// </summary>
    private int patCount, pat, patFacing;
    private bool fallQueued;
    private Box box;
    private double ballX, ballV, ballSpin;
    private double brushClock, particles, sparkX, sparkY, time;
    private double brushX, brushPivotX, brushPivotY;
    private readonly List<BrushFlake> brushFlakes = new List<BrushFlake>(32);
    /// <summary>
    /// tailX and tailV are the spring-driven trailing end of the garland in the Lights scene. blend
    /// crossfades from oldClip, at previousTime, into clip.
    /// </summary>
    private double iceWidth, iceMid, iceEnd, iceTilt, iceY, actingTilt, tailX, tailV, clipTime, previousTime, blend;
    private readonly List<Bit> bits = new List<Bit>();
    private bool quietLights, brushTouch;
    private string visitId;
    private string visitDay;
    private int fixedVisitMinutes;
    private bool rare, placed;
    /// <summary>
    /// The seed makes the visit times and scene choices repeatable. The first visit falls inside
    /// the first window.
    /// </summary>
    public PipBehavior(IPipHost host, int seed) {
        if (host == null) throw new ArgumentNullException("host");
        this.host = host; random = new Random(seed); NextVisit = Arrival();
    }
    /// <summary>
    /// Rebases the schedule from now. fixedVisitMinutes is only written here and only with 5, 15 or
    /// 30, so once set it never returns to 0 (windowed) scheduling.
    /// </summary>
    internal void SetVisitInterval(int minutes) {
        if (!ValidVisitMinutes(minutes))
            throw new ArgumentOutOfRangeException("minutes");
        if (fixedVisitMinutes == minutes) return;
        fixedVisitMinutes = minutes;
        NextVisit = ActiveSeconds + minutes * 60.0;
    }
    public PipFrame Frame { get { return frame; } }
    public bool Interactive {
        get { return interactive; }
        set {
            if (interactive == value) return;
            // Toggling drops queued and playing taps so that no stale pat survives the change.
            interactive = value; ResetTaps(); Refresh();
        }
    }
    public bool Rare {
        get { return rare; }
        set {
            if (rare == value) return;
            // Only the remaining wait is scaled. Example: 300 s left becomes 600 s when Rare turns
            // on, and halves again when it turns off.
            double f = value ? 2 : .5;
            rare = value; NextVisit = ActiveSeconds + (NextVisit - ActiveSeconds) * f;
        }
    }
    public bool Running { get { return running; } }
    /// <summary>
    /// Returns null while retreating, because the character is then leaving along FloorAt rather
    /// than its site.
    /// </summary>
    public IPipSurface ActiveSurface { get { return running && !retreat && site != null ? site.Surface : null; } }
    public double ActiveSeconds { get; private set; }
    public double NextVisit { get; private set; }
    public double RemovedSnow { get; private set; }
    public bool HasGift { get { return box != null; } }
    public event Action<double, double> GiftOpened {
        // Lock-free subscribe: if another thread swapped the delegate between the read and
        // CompareExchange, the returned value differs from b and the loop retries.
        add { Action<double, double> a = giftOpened, b; do { b = a; a = System.Threading.Interlocked.CompareExchange(ref giftOpened, (Action<double, double>)Delegate.Combine(b, value), b); } while (a != b); }
        remove { Action<double, double> a = giftOpened, b; do { b = a; a = System.Threading.Interlocked.CompareExchange(ref giftOpened, (Action<double, double>)Delegate.Remove(b, value), b); } while (a != b); }
    }
    public event Action Tapped {
        add { Action a = tapped, b; do { b = a; a = System.Threading.Interlocked.CompareExchange(ref tapped, (Action)Delegate.Combine(b, value), b); } while (a != b); }
        remove { Action a = tapped, b; do { b = a; a = System.Threading.Interlocked.CompareExchange(ref tapped, (Action)Delegate.Remove(b, value), b); } while (a != b); }
    }
    public Func<double> InputSeconds { get; set; }
    /// <summary>
    /// A host-supplied clock takes priority, so tap timing can follow real input time instead of
    /// simulated time.
    /// </summary>
    private double PatNow { get { return InputSeconds != null ? InputSeconds() : patClock; } }
    private void ResetTaps() { taps.Clear(); patCount = pat = 0; fallQueued = false; }
    private double Period() { return rare ? VisitWindow * 2 : VisitWindow; }
    /// <summary>
    /// Random offset kept 25 s after the window start and 45 s before its end. Example: with the
    /// normal period and a draw of .5, 25 + .5·1130 = 590 s.
    /// </summary>
    private double Arrival() { return ArrivalStart + random.NextDouble() * (Period() - ArrivalStart - ArrivalEndMargin); }
    private static double Clamp(double value, double a, double b) { return Math.Max(a, Math.Min(b, value)); }
    /// <summary>
    /// Smoothstep on t clamped to [0,1]: 0 at 0, .5 at .5, 1 at 1, with zero slope at both ends.
    /// </summary>
    private static double Ease(double t) { t = Clamp(t, 0, 1); return t * t * (3 - 2 * t); }
    private static double Lerp(double a, double b, double t) { return a + (b - a) * t; }
    private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    /// <summary>
    /// True only when the surface reports the point inside and both values are finite. Every
    /// sampling helper relies on this.
    /// </summary>
    private static bool Read(IPipSurface surface, double px, out double y, out double depth) {
        return surface.Sample(px, out y, out depth) && Finite(y) && Finite(depth);
    }
    /// <summary>
    /// Each surface is clipped to [0, host.Width) and sampled every 7 units. Each unbroken run of
    /// successful samples at least 90 wide becomes a Site. Within a run the deepest sample is
    /// tracked, and ties within .001 are chosen by reservoir sampling.
    /// </summary>
    private void Survey() {
        sites.Clear();
        IEnumerable<IPipSurface> raw = host.GroundSurfaces;
        if (raw == null) return;
        const double step = 7, minimum = 90;
        foreach (IPipSurface surface in raw) {
            if (surface == null) continue;
            double left = Math.Max(0, surface.Left), right = Math.Min(host.Width, surface.Right) - .01;
            if (!Finite(left) || !Finite(right) || right - left < minimum) continue;
            double start = double.NaN, s = 0, d = -1, lowSum = 0, highSum = 0; int n = 0;
            // The step is clamped to right, so the last sample is exactly right and the break at
            // the loop end runs once after it.
            for (double sample = left; ; sample = Math.Min(right, sample + step)) {
                double y, depth; bool inside = Read(surface, sample, out y, out depth);
                if (inside) {
                    // A new run resets d to negative infinity so that its first sample always
                    // becomes the deepest.
                    if (double.IsNaN(start)) { start = sample; d = double.NegativeInfinity; }
                    // A strictly deeper sample restarts the tie set. highSum keeps the first x at
                    // this depth and lowSum the latest.
                    if (depth > d + .001) { d = depth; s = highSum = lowSum = sample; n = 1; }
                    else if (Math.Abs(depth - d) <= .001) {
                        lowSum = sample;
                        // random.Next(n) is 0 with chance 1/n, so each of n tied samples ends up
                        // in s with equal chance.
                        if (random.Next(++n) == 0) s = sample;
                    }
                }
                if (!inside || sample >= right) {
                    if (!double.IsNaN(start)) {
                        // A run broken by a failed sample ends at the previous sample, 7 units
                        // back.
                        double end = inside ? sample : sample - 7;
                        if (end - start >= minimum) {
                            var candidate = new Site { Surface = surface, Left = start, Right = end, Work = s, Peak = s, Depth = d, PeakSamples = n };
                            InspectHill(candidate);
                            // When the deepest point is no hill and the tied deepest samples span
                            // 7 or more, the midpoint, the first and the last tied positions are
                            // tried in turn as the peak.
                            if (!candidate.Hill && lowSum - highSum >= 7) {
                                candidate.Peak = (highSum + lowSum) * .5; InspectHill(candidate);
                                if (!candidate.Hill) { candidate.Peak = highSum; InspectHill(candidate); }
                                if (!candidate.Hill) { candidate.Peak = lowSum; InspectHill(candidate); }
                            }
                            // Last attempt for deep runs: interior points 28 in from each end
                            // whose y is no larger than their neighbours 7 away are tried as
                            // peaks, and the first one that forms a hill wins.
                            if (!candidate.Hill && d >= 18) {
                                for (double down = start + 28; down <= end - 28; down += 7) {
                                    double downY, downDepth;
                                    if (!Read(surface, down, out downY, out downDepth) || downDepth < 18 ||
                                        downY > Height(candidate, down - 7) || downY > Height(candidate, down + 7)) continue;
                                    candidate.Peak = down; InspectHill(candidate);
                                    if (candidate.Hill) break;
                                }
                            }
                            FindIce(candidate);
                            sites.Add(candidate);
                        }
                        start = double.NaN;
                    }
                }
                if (sample >= right) break;
            }
        }
    }
    /// <summary>
    /// Clamps px into the site and returns NaN when the sample fails. Callers test with Finite.
    /// </summary>
    private static double Height(Site s, double px) {
        double y, d; return Read(s.Surface, Clamp(px, s.Left, s.Right), out y, out d) ? y : double.NaN;
    }
    /// <summary>
    /// Fits a line through the heights at both ends. It fails when either end is unreadable, when
    /// |slope| exceeds .15, or when interior samples every 7 units leave that line by a spread of
    /// more than 4. The reported y is the mid height moved by the smallest residual.
    /// </summary>
    private static bool IcePlane(Site s, double mid, double width, out double y, out double slope) {
        double left = mid - width * .5, a = Height(s, left), b = Height(s, left + width);
        slope = (b - a) / width; y = (a + b) * .5;
        if (!Finite(a) || !Finite(b) || Math.Abs(slope) > .15) return false;
        double low = 0, high = 0;
        for (double d = 7; d < width; d += 7) {
            double sample = Height(s, left + d);
            if (!Finite(sample)) return false;
            double residual = sample - (a + slope * d);
            low = Math.Min(low, residual); high = Math.Max(high, residual);
            if (high - low > 4) return false;
        }
        y += low; return true;
    }
    /// <summary>
    /// Tries widths from min(310, length) down in steps of 38 while at least 158. Centres are
    /// spaced 35 apart and the last one is clamped to hi. It stops at the first width with any
    /// centre that fits the plane and leaves at least IceLandingRoom on its wider side. Example: a
    /// 300-wide site gives length 268, and lo = hi, so a single centre is tried.
    /// </summary>
    private static void FindIce(Site s) {
        double length = s.Right - s.Left - 32;
        if (length < 158) return;
        for (double width = Math.Min(310, length); width >= 158; width -= 38) {
            double lo = s.Left + 16 + width * .5, hi = s.Right - 16 - width * .5;
            for (double c = lo; ; c = Math.Min(hi, c + 35)) {
                double y, sl;
                double room = Math.Max(c - s.Left, s.Right - c) - width * .5;
                if (IcePlane(s, c, width, out y, out sl) && room >= IceLandingRoom) s.IceCentres.Add(c);
                if (c >= hi) break;
            }
            if (s.IceCentres.Count > 0) { s.IceSize = width; return; }
        }
    }
    /// <summary>
    /// Needs Depth ≥ 18 and width ≥ 104. From Peak it walks up to 490 each way in 7-unit steps,
    /// tracking the largest y reached (increases above .15 count). It stops at the site edge, on a
    /// failed sample, or when y drops more than 12 below that maximum.
    /// </summary>
    private static void InspectHill(Site s) {
        if (s.Depth < 18 || s.Right - s.Left < 104) return;
        double peak = Height(s, s.Peak), low = s.Peak, high = s.Peak, dl = peak, dh = peak;
        for (int dir = -1; dir <= 1; dir += 2) { double d = peak, peakX = s.Peak;
            for (double g = 7; g <= 490; g += 7) { double x = s.Peak + g*dir, y; if (x<s.Left||x>s.Right) break; if (!Finite(y=Height(s,x))||d-y>12) break; if (y>d+.15){d=y;peakX=x;}}
            if(dir<0){low=peakX;dl=d;}else{high=peakX;dh=d;}}
        // Hill needs both sides to reach 13 and one side 19 above the peak's y, with extremes 75
        // or more apart. Example: peak 100, left 120, right 130 gives up = true, so Climb is the
        // left extreme and Foot the right.
        bool up = dh >= dl;
        if (Math.Min(dl,dh)-peak<13||Math.Max(dl,dh)-peak<19||high-low<75) return;
        s.Hill=true; s.Climb=up?low:high; s.Foot=up?high:low;
    }
    /// <summary>
    /// Filters sites by what each scene needs. For scenes other than Broom, reservoir sampling
    /// weighted by width gives each site a chance proportional to its width.
    /// </summary>
    private Site ChooseSite(PipScene scene) {
        Site best = null; double weight = 0, bestDepth = 0;
        foreach (var candidate in sites) {
            double width = candidate.Right - candidate.Left;
            // Boulder needs a site at least 220 wide that touches a screen edge, Left ≤ 1 or Right
            // ≥ Width − 1.
            if (scene == PipScene.Hill && !candidate.Hill || scene == PipScene.Broom && candidate.Depth < 1 ||
                scene == PipScene.Boulder && (width < 220 || candidate.Left > 1 && candidate.Right < host.Width - 1) ||
                scene == PipScene.Ice && candidate.IceCentres.Count == 0) continue;
            if (scene == PipScene.Broom) {
                // Broom prefers the deepest site. Ties within .001 are picked in proportion to
                // how many samples share that depth.
                if (best == null || candidate.Depth > bestDepth + .001) { best = candidate; bestDepth = candidate.Depth; weight = candidate.PeakSamples; }
                else if (Math.Abs(candidate.Depth - bestDepth) <= .001) {
                    weight += candidate.PeakSamples;
                    if (random.NextDouble() * weight < candidate.PeakSamples) best = candidate;
                }
                continue;
            }
            weight += width; if (random.NextDouble() * weight < width) best = candidate;
        }
        return best;
    }
    /// <summary>
    /// Returns false, and leaves any current visit untouched, when the scene index is out of range
    /// or no site suits it. Otherwise it cancels the current visit and starts a preview.
    /// </summary>
    public bool Preview(PipScene scene) {
        if ((int)scene < 0 || (int)scene >= program.Length) return false;
        Survey(); var candidate = ChooseSite(scene); if (candidate == null) return false;
        Cancel(); allowed = true; Start(scene, candidate, true, null, null); Refresh(); return true;
    }
    /// <summary>
    /// Advances only a preview. ActiveSeconds and the schedule are not touched.
    /// </summary>
    public void TickPreview(double dt) { if (!preview) return; allowed = true; Advance(dt); }
    /// <summary>
    /// dt that is not finite or not positive is ignored.
    /// </summary>
    public void Tick(double dt, bool owned, bool enabled, bool active, bool fullscreen, bool sleeping = false) {
        if (!Finite(dt) || dt <= 0) return;
        allowed = owned && enabled && active && !fullscreen && !sleeping;
        if (!allowed) {
            ResetTaps();
            // If still owned and enabled, a real visit only pauses, for example while fullscreen
            // or asleep: it stays running, is hidden and is not advanced. Losing ownership or
            // enablement, or being in preview, cancels it.
            if (!owned || !enabled || preview) Cancel();
            frame.Visible = false; frame.Alpha = 0; frame.Props.Clear(); return;
        }
        if (preview) Cancel();
        allowed = true;
        ActiveSeconds += dt;
        if (ActiveSeconds >= NextVisit) {
            // Windowed mode jumps to the next window and adds a new Arrival. Example: at 1300 s
            // with period 1200 this gives 2400 + Arrival(). If a visit is still running, this slot
            // is skipped but the schedule still moves on.
            NextVisit = fixedVisitMinutes == 0
                ? (Math.Floor(ActiveSeconds / Period()) + 1) * Period() + Arrival()
                : ActiveSeconds + fixedVisitMinutes * 60.0;
            if (!running) NaturalVisit();
        }
        Advance(dt);
    }
    /// <summary>
    /// Starts a visit at once without touching NextVisit. Gift and the last scene are excluded, and
    /// the call returns false when nothing fits.
    /// </summary>
    internal bool CallNow() {
        if (running) return false;
        Survey(); if (sites.Count == 0) return false;
        var choices = new List<PipScene>();
        foreach (PipScene value in Enum.GetValues(typeof(PipScene)))
            if (value != PipScene.Gift && (int)value != lastScene && ChooseSite(value) != null) choices.Add(value);
        if (choices.Count == 0) return false;
        PipScene selected = choices[random.Next(choices.Count)];
        Start(selected, ChooseSite(selected), false, null, session + "-call-" + (++visits).ToString(System.Globalization.CultureInfo.InvariantCulture));
        lastScene = (int)selected;
        return true;
    }
    /// <summary>
    /// A visit is lucky when the host reports at least two eligible visits for the current day and
    /// any existing box is from another day and not pending. A lucky visit only offers Gift.
    /// Otherwise Gift is offered only when no box exists, and the last scene is excluded.
    /// </summary>
    private void NaturalVisit() {
        Survey(); if (sites.Count == 0) return;
        string id = session + "-" + (++visits).ToString(System.Globalization.CultureInfo.InvariantCulture);
        string day = host.GiftUtcDay;
        bool lucky = day != null && host.RecordEligibleVisit(day, id) >= 2 && (box == null || (box.Day != day && !box.Pending));
        var choices = new List<PipScene>();
        foreach (PipScene value in Enum.GetValues(typeof(PipScene)))
            if ((!lucky || value == PipScene.Gift) && (lucky || (int)value != lastScene) &&
                (value != PipScene.Gift || lucky || box == null) && ChooseSite(value) != null)
                choices.Add(value);
        if (choices.Count == 0) return;
        PipScene selected = choices[random.Next(choices.Count)];
        Start(selected, ChooseSite(selected), false, day, id); lastScene = (int)selected;
    }
    /// <summary>
    /// Resets per-visit state and chooses where the character stops (target) and which way it acts
    /// (actionDir). The character enters from off screen, travelling in travelDir.
    /// </summary>
    private void Start(PipScene scene, Site candidate, bool isPreview, string day, string id) {
        site = candidate; preview = isPreview; visitDay = day; visitId = id ?? "preview"; running = true;
        var motion = host as IPipMotionPreferences;
        quietLights = scene == PipScene.Lights && motion != null && motion.ReduceMotion;
        RemovedSnow = 0; placed = false; brushClock = particles = elapsed = actingTilt = 0; brushFlakes.Clear();
        frame.Scene = scene;
        travelDir = direction = random.Next(2) == 0 ? 1 : -1;
        retreat = false;
        // The boulder must be pushed off the edge the character walks toward. If the site does not
        // touch that edge, another site that does is used, or the travel direction is flipped.
        if (scene == PipScene.Boulder && (travelDir > 0 ? site.Right < host.Width - 1 : site.Left > 1)) {
            var room = sites.Find(s => s.Right - s.Left >= 220 && (travelDir > 0 ? s.Right >= host.Width - 1 : s.Left <= 1));
            if (room != null) site = room; else travelDir = direction = -travelDir;
        }
        double width = site.Right - site.Left, low = site.Left + 26, high = site.Right - 26;
        if (scene == PipScene.Hill) {
            // Foot must lie ahead of Peak in the travel direction, so Climb and Foot are swapped
            // when it does not. The walk then stops at Climb.
            if (Math.Sign(site.Foot - site.Peak) != travelDir) { double t = site.Foot; site.Foot = site.Climb; site.Climb = t; }
            target = Clamp(site.Climb, low, high);
        } else if (scene == PipScene.Broom) {
            // The sweep happens 45 units from Work. Near a site end the direction is forced away
            // from it; otherwise the character stands on the side with the smaller height change
            // across ±9. Differences of 3 or less keep the random direction.
            if (site.Work - low < 45) direction = -1;
            else if (high - site.Work < 45) direction = 1;
            else {
                double left = site.Work - 45, right = site.Work + 45;
                double downhill = Math.Abs(Height(site, left + 9) - Height(site, left - 9));
                double uphill = Math.Abs(Height(site, right + 9) - Height(site, right - 9));
                if (Math.Abs(downhill - uphill) > 3) direction = downhill < uphill ? 1 : -1;
            }
            target = Clamp(site.Work - direction * 45, low, high);
        } else if (scene == PipScene.Boulder) {
            // Faces the edge the site touches. Example: on a 1000-wide host with a 600-wide site,
            // usable = min(302, 555, 470) = 302, so the stop is 184 to 302 units from that edge.
            if (site.Left > 1) direction = 1; else if (site.Right < host.Width - 1) direction = -1;
            double usable = Math.Min(302, Math.Min(width - 45, host.Width * .47));
            double distance = Lerp(Math.Min(184, usable), usable, random.NextDouble());
            target = (direction > 0 ? host.Width : 0) - direction * distance;
        } else {
            // For Ice, up to 293 units (32 for the other scenes) are kept clear on the side the
            // character will act toward. Math.Max keeps the range from inverting on narrow sites.
            double space = scene == PipScene.Ice ? Math.Min(293, width - 65) : 32;
            double a2 = low + (direction < 0 ? space : 0), b2 = high - (direction > 0 ? space : 0);
            target = Lerp(a2, Math.Max(a2, b2), random.NextDouble());
        }
        if (scene == PipScene.Ice) {
            iceWidth = site.IceSize;
            iceMid = site.IceCentres[random.Next(site.IceCentres.Count)];
            IcePlane(site, iceMid, iceWidth, out iceY, out iceTilt);
            // Direction flips so that the far end of the ice keeps IceLandingRoom before the site
            // edge. The walk stops 10 inside the near end, and iceEnd is 10 inside the far end.
            if (site.Right - iceMid - iceWidth * .5 < IceLandingRoom) direction = -1;
            if (iceMid - site.Left - iceWidth * .5 < IceLandingRoom) direction = 1;
            target = iceMid - direction * (iceWidth * .5 - 10); iceEnd = iceMid + direction * (iceWidth * .5 - 10);
        }
        if (scene == PipScene.Lights && width > 234) {
            // On sites wider than 234 this keeps GarlandLength + 8 of site behind the stop, where
            // the trailing garland lies.
            target = direction > 0 ? Math.Max(target, site.Left + GarlandLength + 8) : Math.Min(target, site.Right - GarlandLength - 8);
        }
        actionDir = direction;
        direction = oldFacing = travelDir;
        double start = scene == PipScene.Boulder ? 150 : 66;
        double end = scene == PipScene.Lights ? 235 : 66;
        entryX = travelDir > 0 ? -start : host.Width + start;
        exitX = travelDir > 0 ? host.Width + end : -end;
        // Entry and exit are measured from the screen edges, so Boulder starts 150 off screen and
        // Lights exits 235 past the edge.
        cue = 0; x = x0 = entryX; clipTime = courseSpeed = ballV = ballSpin = actingTilt = tilt = 0;
        // ballX is first set 82 ahead so that BallContactX, which reads the ground under the ball,
        // samples near its final spot.
        if (scene == PipScene.Boulder) { tilt = Slope(x); ballX = x + direction*82; ballX = BallContactX(); }
        tailX = x - direction * GarlandLength; tailV = 0;
        // blend = 1 means no crossfade into the first clip.
        clip = oldClip = program[(int)scene][0].Clip; clipTime = previousTime = 0; blend = 1;
        EnterCue();
    }
    private static bool Travel(string beat) { return beat == "enter" || beat=="exit"; }
    /// <summary>
    /// Ramp time plus the distance at WalkSpeed, never below two ramps. Example: 380 units gives 5
    /// + .38 = 5.38 s.
    /// </summary>
    private static double WalkTime(double length) { return Math.Max(WalkRamp*2, length / WalkSpeed + WalkRamp); }
    /// <summary>
    /// Fraction of the walk covered under constant acceleration for WalkRamp, a steady middle, then
    /// symmetric deceleration. The pieces meet at the ramp boundaries and reach 1 at duration.
    /// </summary>
    private static double WalkFraction(double t,double duration){ t=Clamp(t,0,duration); if(t<WalkRamp)return t*t/(2*WalkRamp*(duration-WalkRamp)); if(t>duration-WalkRamp){double d=duration-t;return 1-d*d/(2*WalkRamp*(duration-WalkRamp));}return (t-WalkRamp/2)/(duration-WalkRamp);}
    private Cue Current { get {
        // Cue is a struct, so the edits below change only this copy and never the program table.
        Cue cue = program[(int)frame.Scene][this.cue];
        if (Travel(cue.Name)) cue.Seconds = travelSeconds;
        if (quietLights) {
            if (cue.Name == "free" || cue.Name == "jump") cue.Clip = "look";
            if (cue.Name == "glow") cue.Clip = "happy";
        }
        return cue;
    } }
    /// <summary>
    /// Starts the current cue: records phaseStart and x0, switches facing between travel and
    /// action, and sizes travel cues from the remaining distance.
    /// </summary>
    private void EnterCue() {
        var beat = Current; phaseStart = elapsed; x0 = x;
        int priorDirection = direction;
        direction = Travel(beat.Name) ? travelDir : actionDir;
        if (Travel(beat.Name)) travelSeconds = WalkTime(Math.Abs((beat.Name == "exit" ? exitX : ArrivalX) - x));
        if (beat.Name == "downhill") courseSpeed = 8;
        if (beat.Name == "release") {
            double m = (direction > 0 ? host.Width : 0) + direction * 55;
            double d = Math.Max(0, (m - ballX) * direction);
            // The ball decays as e^(−.16t), so it covers v(1−e^(−.16T))/.16 in T seconds. Solving
            // for v gets it 55 past the edge by the end of the cue, and a faster existing ballV is
            // kept.
            double v = d * .16 / (1 - Math.Exp(-.16 * beat.Seconds));
            ballV = direction * Math.Max(ballV * direction, v);
        }
        if (beat.Name == "sweep") PlaceBrush(0);
        // The clip stays the same but the facing flips. SetClip would return early, so the old
        // pose is captured here to crossfade the turn.
        if (priorDirection != direction && beat.Clip == clip) { oldClip = clip; previousTime = clipTime; blend = 0; }
        SetClip(beat.Clip); oldFacing = priorDirection;
        // Starts downhill and coast mid-way into the slide clip instead of at its start.
        if (beat.Name == "downhill") clipTime = GlideStartSeconds; if (beat.Name == "coast") clipTime = .65;
    }
    private double ArrivalX {
        get {
            // The gift walk stops 35 short of target against actionDir, at least 15 inside the
            // site.
            return frame.Scene != PipScene.Gift ? target : Clamp(target - actionDir * 35, site.Left + 15, site.Right - 15);
        }
    }
    /// <summary>
    /// Keeps the outgoing clip and time so that blend can crossfade from them.
    /// </summary>
    private void SetClip(string name) {
        if (name == clip) return; oldClip=clip;previousTime=clipTime;oldFacing=direction;clip=name;clipTime=0;blend=0;
    }
    /// <summary>
    /// Largest y among all sites covering px, with 1 unit of slack at their ends. Falls back to
    /// host.Height − 1.
    /// </summary>
    private double FloorAt(double px) {
        double x = Clamp(px, 0, Math.Max(0, host.Width - .1)), floor = double.NegativeInfinity;
        foreach (Site s in sites) {
            double y, d;
            if (x >= s.Left - 1 && x <= s.Right + 1 && Read(s.Surface, Clamp(x, s.Left, s.Right), out y, out d))
                floor = Math.Max(floor, y);
        }
        return Finite(floor) ? floor : host.Height - 1;
    }
    /// <summary>
    /// During a retreat, y eases from retreatY to FloorAt over 1.1 s. Off a site that does not
    /// touch the screen edge, y blends toward the floor over a distance of .72·rise (clamped 56 to
    /// 330), with an arc of up to 10. Example: rise 100 gives a 72 span, and at distance 36 the arc
    /// is 10.
    /// </summary>
    private double TravelY(double px) {
        if (retreat) return Lerp(retreatY, FloorAt(px), Ease((elapsed - phaseStart) / 1.1));
        double y = Height(site, px); if (!Finite(y)) return FloorAt(px);
        if (px >= site.Left && px <= site.Right || px < site.Left && site.Left <= 1 || px > site.Right && site.Right >= host.Width - 1) return y;
        double floor = FloorAt(px), rise = Math.Max(0, floor - y), distance = Math.Max(site.Left - px, px - site.Right);
        double blend = Clamp(distance / Clamp(rise * .72, 56, 330), 0, 1);
        return Lerp(y, floor, Ease(blend)) - Math.Min(10, rise * .12) * Math.Sin(blend * Math.PI);
    }
    private double PropGround(double px) { return Travel(Current.Name) ? TravelY(px) : Height(site, px); }
    /// <summary>
    /// Skips to the last cue, the exit walk, and follows FloorAt from the current y instead of the
    /// lost site.
    /// </summary>
    private void LeaveUnsupportedSite() {
        retreatY = Finite(frame.Y) ? frame.Y : host.Height - 1;
        retreat = true; ResetTaps(); cue = program[(int)frame.Scene].Length - 1; EnterCue();
    }
    /// <summary>
    /// Cancel also drops the gift box and the pat cool-down. Stop, used when a scene ends, leaves
    /// both in place.
    /// </summary>
    public void Cancel() { Stop();patReady=0;box=null;preview=false;allowed=false;frame.Props.Clear(); }
    private void Stop() {
        ResetTaps();
        running = false; site = null; frame.Visible = false; frame.Alpha = 0;
    }
    /// <summary>
    /// dt is capped at .2 s and run in steps of 1/90 s so that springs and physics stay stable.
    /// Example: .05 s becomes four full steps plus .0056 s.
    /// </summary>
    private void Advance(double dt) {
        if (!Finite(dt) || dt <= 0) return;
        patClock+=dt;
        dt = Math.Min(.2, dt);
        double left = dt;
        while (left > .000001) { double s = Math.Min(.0111111111111111, left); left -= s; Step(s); }
        Refresh();
    }
    private void Step(double dt) {
        time += dt;
        if (box != null) box.Age += dt;
        if (!running) return;
        if (!retreat) {
            // Retreats as soon as the site under x, the ball or the ice centre can no longer be
            // sampled.
            double y, d; if (!Read(site.Surface, Clamp(x, site.Left, site.Right), out y, out d) ||
                frame.Scene == PipScene.Boulder && !Finite(Height(site, ballX)) ||
                frame.Scene == PipScene.Ice && !Finite(Height(site, iceMid))) {
                LeaveUnsupportedSite();
            }
        }
        // While a tap reaction plays, the scene's elapsed time and position stay frozen.
        if (StepTap(dt)) return;
        elapsed += dt;
        var beat = Current; double t = elapsed - phaseStart, u = Clamp(t / beat.Seconds, 0, 1);
        double walkX = x; bool advance = t >= beat.Seconds;
        switch (beat.Name) {
        case "enter": x = Lerp(entryX, ArrivalX, WalkFraction(t, beat.Seconds)); break;
        case "carry": x = Lerp(x0, this.target, Ease(u)); break;
        case "sweep": {
            PlaceBrush(clipTime);
            const double interval = 1 / 20.0; brushClock += dt;
            if (brushClock >= interval) {
                // Brush pressure follows the gait phase. Snow is swept only when the brush touches
                // the ground and pressure exceeds .05, and the amount grows with pressure and the
                // time since the last sweep.
                double pressure = Math.Cos(clipTime / GaitSeconds * 2 * Math.PI - .45);
                if (brushTouch && pressure > .05) {
                    double dth = brushClock * (27 + 31 * pressure);
                    RemovedSnow += site.Surface.Sweep(x - direction * 6, 11, dth * .17);
                    RemovedSnow += site.Surface.Sweep(x + direction * 9, 13, dth * .23);
                    double mass = site.Surface.Sweep(brushX, 20, dth); RemovedSnow += mass;
                    if (mass > .01) BrushSpray(mass, pressure);
                }
                brushClock = 0;
            }
            break; }
        // Fade·u + .82·u² reaches exactly 1 at u = 1, because .18 + .82 = 1. The push ends 48 from
        // the edge.
        case "push": x = Lerp(x0, (direction > 0 ? host.Width : 0) - direction * 48, Fade*u+.82*u*u); break;
        case "release": x = x0 + direction * 8 * (1 - Math.Pow(1 - u, 3)); break;
        case "place":
            // The box is dropped once, 54% into the cue. The day is kept only when this is not a
            // preview and the host's day still matches the visit day, so any other box cannot be
            // claimed.
            if (!placed && (box == null || box.Day != visitDay && !box.Pending) && u >= .54) {
                placed = true;
                double packageX = Clamp(x + direction * 23, site.Left + 12, site.Right - 12);
                string day = preview || visitDay == null || host.GiftUtcDay != visitDay ? null : visitDay;
                box = new Box { Surface = site.Surface, X = packageX, Y = Height(site, packageX), LocalX = packageX - site.Surface.Left, Preview = preview, Day = day, Id = visitId };
            } break;
        case "slip": { double w = iceMid - direction*iceWidth*.28; x = Lerp(x0, w, u*u); } break;
        // u·(1.18 − .18u) also ends at 1 but starts faster, giving a gliding ease-out.
        case "glide": x = Lerp(x0, iceEnd, u * (1.18 - Fade * u)); break;
        case "fall": x = Lerp(x0, Clamp(iceEnd + direction * 13, site.Left + 12, site.Right - 12), 1 - Math.Pow(1 - u, 3)); break;
        case "climb": { double bob = Math.Sin(t*7.5)*Math.Sin(u*Math.PI)*1.7; x = Lerp(x0, site.Peak, Ease(u)) - direction*bob; break; }
        case "downhill": case "coast": {
            // Slope angle d drives acceleration 300·sin(d) along the travel direction, against
            // friction. Downhill friction grows with speed squared, while coast friction is
            // stronger so the slide stops. Speed stays in 0 to 220, with an extra push during the
            // first .9 s.
            double d = Slope(x), a = 300 * Math.Sin(d) * direction;
            double f = beat.Name == "coast" ? courseSpeed * 2.5 + 16 : 11 + courseSpeed * Math.Abs(courseSpeed) * .0011;
            courseSpeed = Clamp(courseSpeed + (a + (beat.Name == "downhill" && t < .9 ? 60 * (1 - t / .9) : 0) - f) * dt, 0, 220);
            double move = direction * courseSpeed * dt * Math.Cos(d);
            x = Clamp(x + move, site.Left + 12, site.Right - 12);
            if (beat.Name == "downhill") {
                courseSpeed = Math.Max(courseSpeed, Math.Min(64, 8 + t*32));
                // Downhill ignores its Seconds and ends only when x is within 2 units of Foot. If
                // Foot is never reached, the cue does not advance.
                double mark=Clamp(site.Foot,site.Left+12,site.Right-12); advance=(mark-x)*direction<=2;
            }
            break; }
        case "exit": x = Lerp(x0, exitX, WalkFraction(t, beat.Seconds)); break;
        }
        if (frame.Scene == PipScene.Boulder && !retreat) {
            double oldX = ballX;
            // While the ball is pushed, it moves only forward to the palm contact point. ballV is
            // a smoothed measure of that motion and becomes the free-roll speed.
            if (beat.Name == "enter" || beat.Name == "push" || beat.Name == "brace") {
                ballX = oldX + direction * Math.Max(0, (BallContactX() - oldX) * direction);
                ballV += ((ballX - oldX) / dt - ballV) * (1 - Math.Exp(-dt * 6));
            } else if (!BoulderCleared()) {
                ballX += ballV * dt;
                ballV *= Math.Exp(-dt * .16);
                // The release cue waits until the ball has fully left the screen.
                if (beat.Name == "release" && advance) advance = BoulderCleared();
            }
            // Rolling distance over radius gives the rotation in radians, converted here to
            // degrees.
            ballSpin += (ballX - oldX) / BoulderRadius * 180 / Math.PI;
        }
        double ground = Slope(x);
        if (frame.Scene == PipScene.Broom) ground = Clamp(ground, -.075, .075);
        // Tilt follows the ground slope at rate 14/s. Broom limits the slope to ±.075 rad.
        tilt += (ground - tilt) * (1 - Math.Exp(-dt * 14));
        double target = 0;
        if (frame.Scene == PipScene.Ice) {
            if (beat.Name == "slip") target = direction*(-13*Math.Sin(u*Math.PI)+5*Math.Sin(u*Math.PI*3));
            else if (beat.Name == "glide") target = direction*(5+8*Math.Sin(u*Math.PI*3));
        } else if (frame.Scene == PipScene.Boulder && beat.Name == "push") target = direction * 4 * Math.Sin(Math.PI * u);
        else if (frame.Scene==PipScene.Lights && beat.Name=="tangle") target=(quietLights?2:5)*direction*Math.Sin(Math.PI*4*u);
        actingTilt += (target - actingTilt) * (1 - Math.Exp(-dt * 10));
        // The garland tail is a damped spring (stiffness 35, damping 10) toward a point
        // GarlandLength behind, pulled in by up to 65 as the loop tightens.
        if (frame.Scene==PipScene.Lights) { double goal=x-direction*(GarlandLength-65*GarlandLoop(beat.Name,u)); tailV+=((goal-tailX)*35-tailV*10)*dt; tailX+=tailV*dt; }
        SetClip(beat.Clip); previousTime += dt; blend = Math.Min(1, blend + dt / Fade);
        if (clip == "walk" || clip == "carry" || clip == "climb" || clip == "push")
            clipTime += Math.Abs(x - walkX) / Math.Max(.35, Math.Cos(tilt)) / 23.6148 * GaitSeconds;
        else { double seconds; clipTime = oneShotSeconds.TryGetValue(clip, out seconds) ? u * seconds : clipTime + dt * (clip == "sweep" ? BroomTempo : 1); }
        // Wraps the slide clip into its cycle after GlideStartSeconds so that a long glide loops.
        if (beat.Name == "downhill" || beat.Name=="coast") clipTime = GlideStartSeconds + (clipTime - GlideStartSeconds + GlideCycleSeconds) % GlideCycleSeconds;
        if (advance && ++cue >= program[(int)frame.Scene].Length) { Stop(); return; }
        if (advance) EnterCue();
    }
    /// <summary>
    /// Uses host pose metrics when available, otherwise fixed hand offsets. The offset is mirrored
    /// by facing and rotated by tilt plus actingTilt.
    /// </summary>
    private void Hand(string action, double at, bool other, out double dx, out double dy) {
        double x; double y; var metrics = host as IPipPoseMetrics;
        if (metrics == null || !metrics.Grip(action, at, other, out x, out y)) {
            if (action == "sweep") { double sweep = Math.Sin(at/GaitSeconds*2*Math.PI-.45); x=other?18+6*sweep:5+2.6*sweep; x*=1.07; y=other?-33:-50; }
            else { x=other?10:20; if(action=="push")x+=6; y=other?-56:-48; }
        }
        double rad=(tilt+actingTilt*Math.PI/180), c=Math.Cos(rad), s=Math.Sin(rad); dx=x*direction*c-y*s; dy=x*direction*s+y*c;
    }
    /// <summary>
    /// Largest amount by which any bristle point lies beyond the ground height (y minus Height),
    /// and that bristle's x. Points off the site are skipped. If all are skipped, the result is
    /// negative infinity.
    /// </summary>
    private double BrushClearance(double gripX, double gripY, double vx, double vy, double length, out double contactX) {
        double x = double.NegativeInfinity; contactX = this.x;
        for(int i=0;i<bristleAlong.Length;i++){ double along=vx*bristleAlong[i]-vy*bristleAcross[i]*direction, across=vy*bristleAlong[i]+vx*bristleAcross[i]*direction, px=gripX+along*length, py=gripY+across*length; if(px<site.Left||px>site.Right)continue; double depth=py-Height(site,px); if(depth>x){x=depth;contactX=px;} }
        return x;
    }
    /// <summary>
    /// The brush runs from the main hand toward the other hand. At full length 67.34016 it counts
    /// as touching if clearance is at least −.2. Eight bisections then find the length where
    /// clearance crosses 0, to within 67.34/256 ≈ .26, and the brush is drawn at that length.
    /// </summary>
    private void PlaceBrush(double at) {
        double handX, handY; Hand("sweep", at, false, out handX, out handY); double otherX, otherY; Hand("sweep", at, true, out otherX, out otherY);
        double floorY = Height(site, x), nearestFloor = Math.Min(floorY, Math.Min(Height(site,x-10), Height(site,x+10)));
        double axisX = otherX - handX, axisY = otherY - handY, axisLength = Math.Sqrt(axisX*axisX+axisY*axisY);
        if (axisLength < .1) { axisX = 0; axisY = 1; }
        else { axisX /= axisLength; axisY /= axisLength; }
        double gripX = x + handX, gripY = nearestFloor + handY, gripLower = 0, gripUpper = 67.34016;
        brushTouch = BrushClearance(gripX, gripY, axisX, axisY, gripUpper, out brushX) >= -.2;
        if (brushTouch) {
            for (int i = 0; i < 8; i++) { double middle = (gripLower + gripUpper) * .5; if (BrushClearance(gripX, gripY, axisX, axisY, middle, out brushX) < 0) gripLower = middle; else gripUpper = middle; }
            BrushClearance(gripX, gripY, axisX, axisY, gripUpper, out brushX);
        }
        brushPivotX = gripX + axisX * gripUpper; brushPivotY = gripY + axisY * gripUpper;
    }
    /// <summary>
    /// Emits 1 flake, or 3 when more than 1.5 of mass was swept. Speed and life vary by a sine of
    /// the clock instead of Random.
    /// </summary>
    private void BrushSpray(double mass, double pressure) {
        double floor = Height(site, brushX); if (!Finite(floor)) return;
        int count = mass > 1.5 ? 3 : 1; for (int i = 0; i < count; i++) {
            double v = .5+.5*Math.Sin(85*time+i*2.39);
            brushFlakes.Add(new BrushFlake { X=brushX+direction*(i-1)*2.4, Y=floor-1, Vx=direction*(8+20*v), Vy=-(27+24*pressure+16*v), Born=time, Life=.39+.12*v, Size=.4+.25*v });
        }
    }
    /// <summary>
    /// 2916 is BoulderRadius squared. The height gap drop is clamped to ±53 so the root stays real.
    /// Example: with drop 0, the reach is the hand offset (8 to 51) plus 54.
    /// </summary>
    private double PalmReach(bool other) {
        double x, y; Hand("push", clipTime, other, out x, out y);
        double drop = Clamp(PropGround(ballX)-PropGround(this.x)-y-BoulderRadius,-53,53);
        return Clamp(x*direction,8,51)+Math.Sqrt(2916-drop*drop);
    }
    private double BallContactX() { return x + direction * Math.Max(PalmReach(false), PalmReach(true)); }
    /// <summary>
    /// True only once the whole ball is at least 1 unit past the edge it is moving toward.
    /// </summary>
    private bool BoulderCleared() { return direction>0?ballX-BoulderRadius>=host.Width+1:ballX+BoulderRadius<=-1; }
    /// <summary>
    /// Ground angle across a 7-unit chord clamped to the site. It is 0 when the chord is shorter
    /// than .1 or a sample fails.
    /// </summary>
    private double Slope(double px) {
        double a = Clamp(px - 3.5, site.Left, site.Right), b = Clamp(px + 3.5, site.Left, site.Right);
        if (b - a < .1) return 0;
        double ya = Height(site, a), yb = Height(site, b); return Finite(ya) && Finite(yb) ? Math.Atan2(yb - ya, b - a) : 0;
    }
    private PipProp Prop(string key, double px, double py, bool ground) {
        var p = new PipProp { Key = key, X = px, Y = py, Direction = direction, Ground = ground };
        frame.Props.Add(p); return p;
    }
    /// <summary>
    /// Attached to the "grip" point 34 above the feet and turned with the body.
    /// </summary>
    private void Held(string key) { var p = Prop(key, x, frame.Y - 34, false); p.Attach = "grip"; p.Angle = frame.Angle; }
    /// <summary>
    /// 0 leaves the garland trailing and 1 loops it fully around. Tangle ramps to about .7, snag
    /// pulls it to 1, and free releases it back to 0.
    /// </summary>
    private static double GarlandLoop(string beat, double t) {
        switch(beat){case "tangle":return .23*Math.Pow(Math.Sin(2*Math.PI*t),2)+.7*Ease((t-.56)/.44);case "snag":return .7+.3*Ease(t);case "free":return 1-Ease((t-.22)/.65);default:return 0;}
    }
    private static double SoftPulse(double t, double start, double end) { if(t<=start||t>=end)return 0; double v=Math.Sin(Math.PI*(t-start)/(end-start)); return v*v; }
    private double Filament(string beat, double u, double along) {
        // During spark, bulbs light in a delayed wave along the cord, flicker twice, then ramp up.
        // Later beats give a gentle shimmer. Reduced motion removes the flicker and shimmer.
        if(beat=="spark"){double t=Clamp((u-.1*along)/.9,0,1);return quietLights?Ease(t):.31*SoftPulse(t,0,.31)+.48*SoftPulse(t,.3,.64)+Ease((t-.61)/.35);}
        if(beat=="surprise"||beat=="jump"||beat=="glow"||beat=="wave"||beat=="exit"){double fill=beat=="surprise"?Ease(u*2):1;return quietLights?1:1-fill*.045*(1+Math.Sin(time*2.8+along*5));}
        return 0;
    }
    /// <summary>
    /// Blends hand positions during a clip crossfade so the cord does not jump.
    /// </summary>
    private void GarlandHand(bool other, out double px, out double py) {
        Hand(clip,clipTime,other,out px,out py);
        if(blend>=1)return; double ox,oy;Hand(oldClip,previousTime,other,out ox,out oy);px=Lerp(ox,px,blend);py=Lerp(oy,py,blend);
    }
    /// <summary>
    /// Builds 27 points. Each point mixes, by loop, a trailing curve from the other hand to the
    /// tail on the ground with a looped curve that spirals between the hands for the first 54% and
    /// then runs to the tail. Points stay at least 4 above the ground.
    /// </summary>
    private void Garland(string phase, double u) {
        double hx, hy; GarlandHand(false, out hx, out hy);
        double gx, gy; GarlandHand(true, out gx, out gy);
        double loop=GarlandLoop(phase,u), knot=phase=="tangle"?Math.Sin(4*Math.PI*u)*Math.Sin(Math.PI*u):0, breathe = quietLights ? 0 : Math.Sin(time*4)*1.8, prevX=0, prevY=0;
        double tailDX=tailX-x,boardY=PropGround(tailX)-frame.Y-2; if(!Finite(boardY))boardY=-2;
        const int segments = 26;
        for (int i = 0; i <= segments; i++) {
            double v=i/(double)segments,arc=Math.Sin(v*Math.PI),phi=v/.54*2*Math.PI;
            double lowDX=Lerp(gx,tailDX,v),lowDY=Lerp(gy,boardY,1-Math.Pow(1-v,2))+arc*(4+breathe);
            double fromX,fromY;if(v<=.54){double t=v/.54;fromX=Lerp(gx,hx,t)+direction*Math.Sin(phi)*25;fromY=Lerp(gy,hy,t)-13*Math.Sin(phi*.5)+7*Math.Sin(phi);}
            else{double t=(v-.54)/.46;fromX=Lerp(hx,tailDX,t);fromY=Lerp(hy,boardY,1-Math.Pow(1-t,2));}
            double dx=Lerp(lowDX,fromX,loop),dy=Lerp(lowDY,fromY,loop);
            double px=x+dx,py=frame.Y+dy+arc*(breathe*Math.Cos(v*5)+knot*Math.Sin(v*7)*5),ground=PropGround(px);if(Finite(ground))py=Math.Min(py,ground-4);
            if (i > 0) {
                // The cord segment from the previous point is scaled to the gap, 12 units per unit
                // of scale. Far segments, and those behind the body while looped, are drawn
                // behind.
                double sx=px-prevX,sy=py-prevY;var p=Prop("cord",prevX,prevY,false);p.Direction=1;p.Scale=Math.Sqrt(sx*sx+sy*sy)/12;p.Angle=Math.Atan2(sy,sx)*180/Math.PI;p.Behind=v>.67||loop>.4&&Math.Sin(phi)<-.15;
                // A bulb on every odd point gives 13 bulbs, cycling through the four colours. A
                // glow halo is added only when Filament exceeds .002.
                if (i % 2 == 1) {
                    string segment=bulbs[(i/2)%bulbs.Length];var bulb=Prop(segment,px,py,false);
                    bulb.Direction=1;bulb.Angle=Math.Sin(time*4+v*6)*12;bulb.Behind=p.Behind;
                    double glow=Filament(phase,u,v);if(glow>.002){var halo=Prop(segment+"-glow",px,py,false);halo.Direction=1;halo.Angle=bulb.Angle;halo.Alpha=glow;halo.Behind=p.Behind;}
                }
            } prevX=px;prevY=py;
        }
    }
    /// <summary>
    /// The box follows its surface through LocalX. When that point can no longer be sampled, it
    /// moves to the surface whose y is the smallest step at or below its old y. Surfaces above are
    /// offset by host.Height, so they win only when none are below.
    /// </summary>
    private void DrawBox() {
        double y, sampleDepth;
        double packageX=box.Surface.Left+box.LocalX;
        if (Read(box.Surface, packageX, out y, out sampleDepth)) { box.X=packageX; box.Y = y; }
        else {
            IPipSurface replacement=null;double depth=double.MaxValue;IEnumerable<IPipSurface> surfaces=host.GroundSurfaces;
            if(surfaces!=null)foreach(IPipSurface candidate in surfaces){double candidateY,candidateDepth;if(candidate!=null&&Read(candidate,box.X,out candidateY,out candidateDepth)){double above=candidateY>=box.Y?candidateY-box.Y:host.Height+box.Y-candidateY;if(above<depth){depth=above;replacement=candidate;}}}
            if(replacement!=null){box.Surface=replacement;box.LocalX=box.X-replacement.Left;if(Read(replacement,box.X,out y,out sampleDepth))box.Y=y;}
        }
        var p = Prop("gift", box.X, box.Y, true); if(!box.Opened)Shake(p,box.Age);
    }
    /// <summary>
    /// After .8 s, the box wiggles for .7 s at the start of each interval of 3 to 5 s. The interval
    /// lengths come from a fixed formula, so the rhythm is the same for every box.
    /// </summary>
    private static void Shake(PipProp gift,double age) {
        if(age<.8)return;double start=.8;int seq=0;double length;
        while(true){length=3+2*((seq*7919)%97)/96.0;if(age<start+length)break;start+=length;seq++;}
        double time=age-start;if(time>=.7)return;
        double fade=1-time/.7;gift.Angle=.13*Math.Sin(time*2*Math.PI*4.5)*fade*180/Math.PI;
        gift.Y-=2.04*Math.Abs(Math.Sin(time*2*Math.PI*2.25))*fade;
    }
    /// <summary>
    /// Rebuilds every prop from scratch. The gift and celebration are drawn before the character
    /// and do not get the alpha scaling at the end.
    /// </summary>
    private void Refresh() {
        frame.Props.Clear(); frame.Visible = running && allowed; frame.Alpha = 0;
        if (!allowed) return;
        if (box != null) DrawBox();
        if (particles > time) DrawCelebration(BurstSeconds - (particles - time));
        if (!running) return;
        var beat = Current;
        double t = elapsed - phaseStart; frame.X = x; frame.Y = PropGround(x);
        // A non-finite ground under the character starts the retreat, then redraws with the
        // floor-based path.
        if (!Finite(frame.Y)) { LeaveUnsupportedSite(); Refresh(); return; }
        // Rechecks the ice plane each frame, retreating if it no longer fits. Inside the ice,
        // within 7 of its ends, the feet ease onto its surface.
        if(frame.Scene==PipScene.Ice&&!retreat){double y,sl;if(!IcePlane(site,iceMid,iceWidth,out y,out sl)){LeaveUnsupportedSite();Refresh();return;}iceY=y;iceTilt=sl;double f=iceWidth*.5-Math.Abs(x-iceMid);if(f>0)frame.Y=Lerp(frame.Y,iceY+iceTilt*(x-iceMid)-2,Ease(f/7));}
        frame.Angle = tilt * 180 / Math.PI + actingTilt; frame.Direction = direction;
        // Pats are refused while a fall is queued or playing, and during the cool-down set by
        // StepTap.
        frame.PreviousDirection = oldFacing; frame.Phase = beat.Name; frame.Interactive = interactive && !fallQueued && pat != 3 && PatNow >= patReady;
        frame.Alpha = 1; frame.Clip=clip;frame.PreviousClip=oldClip;frame.ClipTime=clipTime;frame.PreviousTime=previousTime;frame.Blend=blend;
        int start = frame.Props.Count;
        if (frame.Scene == PipScene.Broom && beat.Name == "enter") Held("broom");
        PipProp broom;
        if (beat.Name=="sweep"&&Finite(brushPivotY)){broom=Prop("broom",brushPivotX,brushPivotY,false);broom.Attach="brushTip";}
        // Walks backward so that expired flakes can be removed during the loop. Each flake falls
        // by 54·a².
        for(int i=brushFlakes.Count-1;i>=0;i--){var f=brushFlakes[i];double a=time-f.Born;if(a>=f.Life)brushFlakes.RemoveAt(i);else{var p=Prop("powder",f.X+f.Vx*a,f.Y+f.Vy*a+BoulderRadius*a*a,false);p.Scale=f.Size;p.Alpha=.85*(1-Ease(a/f.Life));}}
        double departure = beat.Name == "exit" ? 1 - Ease(t / 1.15) : 1;
        if (frame.Scene == PipScene.Boulder && !retreat && !BoulderCleared()) {
            double py=PropGround(ballX);
            if(Finite(py)) {
                var p = Prop("snowball", ballX, py, true); p.Spin = ballSpin; p.Behind = true; p.Direction = 1;
            }
        }
        // The gift stays in hand until the 54% point, where Step drops the box.
        if (frame.Scene == PipScene.Gift && (beat.Name == "enter" || beat.Name == "carry" || beat.Name == "place" && t < beat.Seconds * .54)) Held("gift");
        if(frame.Scene==PipScene.Lights)Garland(beat.Name,t/beat.Seconds);
        if (frame.Scene == PipScene.Ice && departure > 0) {
            var p = Prop("ice", iceMid, iceY, true); p.Angle = Math.Atan(iceTilt) * 180 / Math.PI; p.Width = iceWidth; p.Behind = true; p.Alpha = departure;
            if (beat.Name == "fall") {
                // A powder burst plays between 34% and 61% of the fall cue, 51 past the ice end.
                double age = t / beat.Seconds - .34;
                if (age > 0 && age < .27) {
                    double u = age / .27, mark = iceEnd + direction * 51, ground = Height(site, mark);
                    if (Finite(ground))
                        for (int i = 0; i < 7; i++) {
                            double spread = (i - 2) * 3.8 * u, rise = (8 + 3 * (i % 3)) * 4 * u * (1 - u);
                            var snow = Prop("powder", mark + direction * spread, ground - rise, false);
                            snow.Scale = .42 + i * .025; snow.Alpha = .72 * (1 - u);
                        }
                }
            }
        }
        if (beat.Name == "downhill" || beat.Name=="coast") {
            for (int i = 0; i < 5; i++) {
                // Five puffs cycle behind the slider, fading in with speed up to 55.
                double age = (time * 2.1 + i * .22) % 1, drift = 12 + age * 27;
                var snow = Prop("powder", x - direction*drift, frame.Y - 4 - 10 * Math.Sin(age * Math.PI), false);
                snow.Scale = .45 + age * .25; snow.Alpha = (1 - age) * Math.Min(1, courseSpeed / 55.0);
            }
        }
        if (pat != 0) DrawTap();
        for (int i = start; i < frame.Props.Count; i++) frame.Props[i].Alpha *= frame.Alpha;
    }
    /// <summary>
    /// Pats wait for a finished crossfade and are never started during placing, sliding, ice or
    /// falling cues.
    /// </summary>
    private bool SafeToPat() {
        if (blend < .999) return false;
        switch (Current.Name) {
        case "place": case "launch": case "downhill": case "coast": case "slip": case "glide": case "fall": case "roll": return false;
        default: return true;
        }
    }
    /// <summary>
    /// Reaction per tap level: 1 is startle, 2 is grumble, 3 is a balance, fall and recovery
    /// sequence.
    /// </summary>
    private static readonly Cue[][] tapClips = {
        new[]{C("pat-startle","startle",7/6.0)},
        new[]{C("pat-grumble","grumble",1.5)},
        new[]{C("pat-balance","balance",.62),C("pat-fall","faceplant",2),C("pat-shake","shake",7/6.0),C("pat-look","look",.73),C("pat-scarf","scarf",4/3.0)}
    };
    /// <summary>
    /// Dequeues the next tap only when SafeToPat allows. It lasts its clips plus one Fade to blend
    /// back. Ending level 3 sets a 15 s cool-down. Returns true while a reaction plays.
    /// </summary>
    private bool StepTap(double dt) {
        Tap gesture; if (pat == 0) { if (taps.Count == 0 || !SafeToPat()) return false;
            gesture = taps.Dequeue(); pat = gesture.Level; patFacing = gesture.Facing; patElapsed = 0; }
        patElapsed += dt; double total = Fade; foreach (var step in tapClips[pat - 1]) total += step.Seconds;
        if (patElapsed >= total) {
            if (pat == 3) { fallQueued = false; patReady = PatNow + 15; }
            pat = 0;
        }
        return true;
    }
    private void DrawTap() {
        double age = patElapsed; string from = clip;
        double fromAge=clipTime;
        int priorFacing=direction,step;
        Cue[] plan=tapClips[pat-1];
        // Finds the clip covering the reaction's age and overrides the frame's clip and facing,
        // blending in from the previous clip over Fade.
        for(step=0;step<plan.Length;step++){ var c=plan[step]; if(age<c.Seconds){ frame.Phase=c.Name; frame.Clip=c.Clip; frame.ClipTime=age; frame.Direction=patFacing; frame.PreviousClip=from; frame.PreviousTime=fromAge; frame.PreviousDirection=priorFacing; frame.Blend=Ease(age/Fade); if(c.Clip=="faceplant")PatPowder(age-.68); return; } age-=c.Seconds; from=c.Clip; fromAge=c.Seconds; priorFacing=patFacing; }
        // After the last clip, blends from it back to the scene's own clip.
        frame.Phase="pat-resume"; frame.PreviousClip=from; frame.PreviousTime=fromAge; frame.PreviousDirection=priorFacing; frame.Blend=Ease(age/Fade);
    }
    private void PatPowder(double age) {
        // A powder burst lasting .55 s, 35 ahead of the facing direction, starting .68 s into the
        // faceplant clip.
        if (age < 0 || age > 11.0/20.0) return;
        double u=age/(11.0/20.0), mark=x+patFacing*35, ground=Height(site,mark);
        if (!Finite(ground)) ground=frame.Y;
        for(int i=0;i<9;i++){ double spread=(i-3)*6*u, rise=(11+5*(i%3))*4*u*(1-u); var snow=Prop("powder",mark+patFacing*spread,ground-2-rise,false); snow.Scale=.38+.09*(i%4); snow.Alpha=.82*(1-Ease(u)); }
    }
    /// <summary>
    /// Without a host mask, the hit area is a box 36 wide and 34 tall above the gift's base.
    /// </summary>
    private bool GiftHit(double px,double py) { if(box==null)return false; var mask=host as IPipGiftHitMask;return mask==null?px>=box.X-18&&px<=box.X+18&&py>box.Y-34&&py<=box.Y:mask.GiftOpaque(frame,px,py); }
    public bool HitTest(double px, double py) {
        // Points outside the host bounds never hit. The gift is tested before the character, so it
        // stays clickable while the character is hidden.
        if (!allowed || px < 0 || px >= host.Width || py < 0 || py >= host.Height) return false;
        if (GiftHit(px,py)) return true;
        if (!frame.Visible || frame.Alpha < .15 || !frame.Interactive) return false;
        var mask = host as IPipHitMask; return mask != null && mask.Opaque(frame, px, py);
    }
    public bool Click(double px, double py) {
        if (!HitTest(px, py)) return false;
        if (GiftHit(px,py)) {
            // The first click fires GiftOpened. A handler may replace or remove the box, and the
            // held check then stops here.
            Box held=box; if(!box.Opened){box.Opened=true;Action<double,double> opened=giftOpened;if(opened!=null)opened(box.X,box.Y);}
            if(box!=held)return true;
            // A box from a preview, with no day, or from another day bursts at once. Otherwise one
            // request is sent and Pending blocks repeats until ResolveGift, or until the request
            // throws.
            if (box.Preview || box.Day == null || box.Day != host.GiftUtcDay) { Burst(); return true; }
            else if (!box.Pending) {
                var claim = box; claim.Pending = true;
                try { host.RequestGift(claim.Day, claim.Id); } catch { claim.Pending = false; }
            }
        }
        else {
            double now = PatNow;
            // Taps within 8 s of the first in a series count up. Example: taps at 0, 3 and 5 s
            // give levels 1, 2 and 3, and the third queues a fall and restarts the count.
            if (patCount == 0 || now - patFirst > 8) { patCount = 0; patFirst = now; }
            // When a new series starts with two or more taps still queued, the old ones are
            // dropped so the queue stays short.
            int repeat = ++patCount; if (taps.Count >= 2 && repeat == 1) taps.Clear();
            taps.Enqueue(new Tap { Level = repeat, Facing = px < frame.X ? -1 : 1 });
            if (repeat == 3) { patCount = 0; fallQueued = true; }
            Action patted = tapped; if (patted != null) patted();
        }
        Refresh(); return true;
    }
    private struct Tap { internal int Level; internal int Facing; }
    struct BrushFlake { internal double X, Y, Vx, Vy, Born, Life, Size; }
    /// <summary>
    /// A value type, so reading it from a table copies it.
    /// </summary>
    private struct Cue {
        internal string Name;
        internal string Clip;
        internal double Seconds;
        internal Cue(string name, string clip, double seconds) { Name = name; Clip = clip; Seconds = seconds; }
    }
    private void Burst() {
        // Removes the box and starts a BurstSeconds celebration. The generator is seeded from
        // position and time.
        sparkX = box.X; sparkY = box.Y; box = null; particles = time + BurstSeconds;
        var generator = new Random((int)(sparkX * 131 + sparkY * 17 + time * 1000));
        bits.Clear();
        for (int i = 0; i < 22; i++) bits.Add(new Bit { Color=i%5, Vx=(generator.NextDouble()*2-1)*120, Vy=-170-generator.NextDouble()*130, Spin=(generator.NextDouble()*2-1)*720, Sway=generator.NextDouble()*6.3, Delay=generator.NextDouble()*.08, Life=1.15+generator.NextDouble()*.4, Scale=.75+generator.NextDouble()*.4 });
        // For stars, Vx holds the flight angle and Vy the radius, which DrawCelebration reads that
        // way.
        for (int i = 0; i < 10; i++) bits.Add(new Bit { Star=true, Color=(i%3==0?3:0), Vx=i*Math.PI*2/10+generator.NextDouble()*.4, Vy=34+generator.NextDouble()*22, Delay=.04+generator.NextDouble()*.14, Life=.8+generator.NextDouble()*.25, Scale=.7+generator.NextDouble()*.45, Sway=generator.NextDouble()*6.3 });
        Refresh();
    }
    private sealed class Bit { public bool Star; public int Color; public double Vx, Vy, Spin, Sway, Delay, Life, Scale; }
    /// <summary>
    /// t is the time since Burst. A flash lasts .38 s and a pop .24 s. Stars ease out to their
    /// radius, and confetti falls with drag and gravity until it rests at the gift's base.
    /// </summary>
    private void DrawCelebration(double t) {
        double y = sparkY - 14;
        if (t < .38) {
            double u = t / .38;
            var glow=Prop("fx-flash",sparkX,y,false); glow.Scale=.5+1.3*u; glow.Alpha=.85*(1-u)*(1-u);
        }
        if (t < .24) {
            double u = t / .24, size = 1 + .28 * Math.Sin(Math.PI / 2 * u);
            var pop = Prop("gift-pop", sparkX - 8.5 * size * direction, sparkY - 11.1 * size - 10 * Math.Sin(Math.PI * u), false);
            pop.Scale = size; pop.Alpha = 1 - u * u;
        }
        foreach (var bit in bits) {
            double age = t - bit.Delay; if (age < 0 || age > bit.Life) continue;
            double alpha = Math.Min(1, (bit.Life - age) / (bit.Life * .35));
            if (bit.Star) {
                double fly = 1 - Math.Pow(1 - Math.Min(1, age / .55), 3);
                var star = Prop("fx-spark" + bit.Color, sparkX + Math.Cos(bit.Vx) * bit.Vy * fly, y + Math.Sin(bit.Vx) * bit.Vy * .75 * fly, false);
                star.Scale = bit.Scale * (.7 + .3*Math.Sin(age * 14 + bit.Sway)); star.Angle = age * 90; star.Alpha = alpha;
            } else {
                double fall = (1 - Math.Exp(-2.2 * age)) / 2.2, py = y + bit.Vy * fall + 150 * age * age, floor = sparkY - 1;
                bool landed = py >= floor; double drift = landed ? 0 : Math.Sin(age * 7 + bit.Sway) * 5 * age;
                var ribbon = Prop("fx-confetti" + bit.Color, sparkX + bit.Vx * fall + drift, landed ? floor : py, false);
                ribbon.Angle = landed ? 90 + bit.Sway * 4 : bit.Spin * age;
                ribbon.Scale = bit.Scale * (landed ? .8 : .55 + .45 * Math.Abs(Math.Cos(age * 9 + bit.Sway)));
                ribbon.Alpha = alpha;
            }
        }
    }
    /// <summary>
    /// Ignored unless id matches a pending, non-preview box. Success bursts it, and failure clears
    /// Pending so that the box can be clicked again.
    /// </summary>
    public void ResolveGift(string id,bool success){if(box==null||box.Id!=id||box.Preview||!box.Pending)return;if(success)Burst();else box.Pending=false;}
    /// <summary>
    /// A placed gift. LocalX is its offset from its surface's Left. Pending marks a claim waiting
    /// for ResolveGift, and Opened marks that GiftOpened has fired.
    /// </summary>
    class Box { internal IPipSurface Surface; internal double X, Y, Age, LocalX; internal string Day, Id; internal bool Pending, Preview, Opened; }
}
}
