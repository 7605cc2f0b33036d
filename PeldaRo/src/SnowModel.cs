/*
 * Holds the state of a snow scene: flakes, banks of snow lying along horizontal spans, stacked
 * snowballs, thrown balls, parcels and a gift counter. A Bank splits its width into 7-pixel cells.
 * Sample, DepthAt and DrawnDepth read each cell's Snow depth. Sweep, LandLooseSnow, Loosen and
 * Settle change it, and Cut and Grow resize Snow, Open and Capacity together so the three arrays
 * keep the same length. Ball keeps layer radii above its base and measures each layer's centre
 * upward from Y.
 */
using System; using System.Collections.Generic; using System.Windows;
namespace PeldaRo
{
class Flake {
public double X; public double Y; public double R; public double Vx; public double Vy; public double Phase; public double WindX; public double WindY;
public bool Loose; public int Layer; public Bank ReleasedFrom; public bool Clump; public bool Cascade;
public double Payload; public double Life; public double LifeSpan; public double Rank;
internal bool Retiring;
public double Opacity = 1; internal double WeatherOpacity = 1;
}
class Bank : IPipSurface {
const double Cell = 7;
public int X; public int Y; public int W;
public double Left { get { return X; } }
public double Right { get { return X + W; } }
// Pip stands on the drawn snow top; a closed cell gives no footing.
public bool Sample(double x, out double topY, out double depth) {
depth = topY = 0;
// Covers keeps x inside the span before a cell index is taken. A closed cell returns false with
// topY and depth left at 0.
if (!Covers(x) || !Open[(int)((x - X) / Cell)]) return false;
depth = DrawnDepth(x); topY = Y - depth;
return true;
}
// Open cells within radius lose up to amount, less with distance from x; returns the snow taken.
public double Sweep(double x, double radius, double amount) {
double taken = 0;
// Starts at the first cell touching x - radius, clamped to 0, and stops once a cell's left edge
// reaches x + radius.
for (int c = Math.Max(0, (int)((x - radius - X) / Cell)); c < Snow.Length && X + c * Cell < x + radius; c++) {
if (!Open[c]) continue;
// The take falls off linearly with distance and is capped by what the cell holds. With radius 14
// and amount 2, a cell centre 7 px away loses at most 1.
double take = Math.Min(Snow[c], amount * Math.Max(0, 1 - Math.Abs(X + (c + 0.5) * Cell - x) / radius));
Snow[c] -= take; taken += take;
}
return taken;
}
public double[] Snow; public bool[] Open; public double[] Capacity;
public int Seed; public bool Taskbar; public bool MaximizedRim; public bool Ceiling;
public double LeftSpill; public double RightSpill; public double Corner; public double Drift; public double CrumbsLeft; public double CrumbsRight; public double BusyUntil;
public double TaskbarScale = 1;
bool forward;
readonly List<Slip> slips = new List<Slip>();
struct Slip { internal int Center; internal int Reach; internal int Steps; }
/// <summary>
/// Reach is in cells and never below 2. Settle spends one of the 22 steps on each call.
/// </summary>
public void Loosen(double x, double width) { slips.Add(new Slip { Center = (int)((x - X) / Cell), Reach = Math.Max(2, (int)(width / Cell)), Steps = 22 }); }
public double RimLimit(int cell) {
// Capacity of 40 or more counts as full. Capacity 20 without a maximized rim gives (3.5 + 4 * 0.5)
// * TaskbarScale = 5.5 * TaskbarScale.
double fill = Math.Min(1, Capacity[cell] / 40);
return TaskbarScale * (MaximizedRim ? 5 + 5 * fill : 3.5 + 4 * fill);
}
public void LandLooseSnow(int cell, double depth) {
bool left = cell > 0 && Open[cell - 1];
bool right = cell + 1 < Snow.Length && Open[cell + 1];
// The cell gets three shares and each open neighbour one, so the total added always equals depth.
// With both neighbours open, depth 5 gives 3 to the cell and 1 to each side.
double share = depth / (3 + (left ? 1 : 0) + (right ? 1 : 0));
if (left) Snow[cell - 1] += share;
if (right) Snow[cell + 1] += share;
Snow[cell] += 3 * share;
}
public bool Covers(double x) { return x >= X && x < X + W; }
public double DepthAt(double x) {
// pos is clamped to the array. Depth is interpolated linearly toward the next cell, and a closed
// next cell counts as level with this one.
double pos = Math.Max(0, Math.Min(Snow.Length - 1, (x - X) / Cell));
int cell = (int)pos;
double next = cell + 1 < Snow.Length && Open[cell + 1] ? Snow[cell + 1] : Snow[cell];
return Snow[cell] + (next - Snow[cell]) * (pos - cell);
}
internal double DrawnDepth(double x) {
double local = Math.Max(0, Math.Min(W - 0.001, x - X));
int cell = (int)(local / Cell);
int start = 0, end = Snow.Length;
if (!Open[cell]) return 0;
// start and end bound the run of open cells around this cell, but end looks at most two cells
// ahead.
if (cell > 0 && !Open[cell - 1]) start = cell;
if (cell + 1 < end && !Open[cell + 1]) end = cell + 1;
else if (cell + 2 < end && !Open[cell + 2]) end = cell + 2;
// Only the last cell can be narrower than Cell when W is not a multiple of it.
double width = Math.Min(Cell, W - cell * Cell);
double t = (local - cell * Cell) / width;
double here = Snow[cell];
double next = cell + 1 < end ? Snow[cell + 1] : 0;
// On the outer half of a run's first or last cell the surface is a straight blend toward the next
// cell, which counts as 0 past the run.
if (t < 0.5 && cell == start || t >= 0.5 && cell == end - 1) return here + (next - here) * t;
int mid = t < 0.5 ? cell : cell + 1;
double peak = Snow[mid];
// Elsewhere the surface is a quadratic Bézier. It runs from the average of cells mid-1 and mid, to
// the average of mid and mid+1, with Snow[mid] as the control point.
double from = (Snow[mid - 1] + peak) * 0.5;
double to = (peak + (mid + 1 < end ? Snow[mid + 1] : 0)) * 0.5;
double along = local - mid * Cell + Cell / 2;
double bend = (Math.Min(Cell, W - mid * Cell) - Cell) * 0.5;
// For a full-width cell bend is 0 and s = along / Cell, so a point 3.5 px past the centre of cell
// mid-1 gives s = 0.5.
double s = 2 * along / (Cell + Math.Sqrt(Cell * Cell + 4 * bend * along));
double r = 1 - s;
return r * r * from + 2 * r * s * peak + s * s * to;
}
double Noise(int i, int span, int salt) {
int bin = i / span;
double t = (double)(i % span) / span;
// Smoothstep eases between the hashed values at neighbouring bins, which sit span cells apart.
t = t * t * (3 - 2 * t);
return Sample(bin, salt) * (1 - t) + Sample(bin + 1, salt) * t;
}
double Sample(int bin, int salt) {
unchecked {
// unchecked lets the integer hash wrap on overflow. The final division maps it into [0, 1].
uint h = (uint)(bin * 374761393 + Seed + salt);
h = (h ^ h >> 13) * 1274126177u;
return (h ^ h >> 16) / 4294967295.0;
}
}
public void ExtendProfile(int first) {
// Snow must already have its new length, because Capacity is resized to match it.
Array.Resize(ref Capacity, Snow.Length);
for (int i = first; i < Snow.Length; i++) Capacity[i] = Profile(i);
}
double Profile(int i) {
double broad = Noise(i, 12, 2759);
double fine = Noise(i, 4, 89173);
// broad and fine lie in [0, 1], so capacity stays between 3 and 40.
return 3 + 29 * broad * broad + 8 * fine;
}
/// <summary>
/// Drops remove elements at first and opens insert default-valued slots there. For example, length
/// 10 with first 3 and remove 2 gives length 8.
/// </summary>
static T[] Splice<T>(T[] source, int first, int remove, int insert) {
T[] result = new T[source.Length - remove + insert];
Array.Copy(source, 0, result, 0, first);
Array.Copy(source, first + remove, result, first + insert, source.Length - first - remove);
return result;
}
public double Cut(int first, int n) {
double removed = 0;
for (int i = first; i < first + n; i++) removed += Snow[i];
Snow = Splice(Snow, first, n, 0); Open = Splice(Open, first, n, 0); Capacity = Splice(Capacity, first, n, 0);
// Slips hold cell indices that would point at shifted cells after the splice.
slips.Clear();
return removed;
}
public void Grow(int first, int n) {
Snow = Splice(Snow, first, 0, n); Open = Splice(Open, first, 0, n); Capacity = Splice(Capacity, first, 0, n);
slips.Clear();
// New cells start with no snow and closed (the array defaults), with capacity drawn from the
// profile for their new index.
for (int i = first; i < first + n; i++) Capacity[i] = Profile(i);
}
public void Settle(double creepScale = 1) {
for (int s = slips.Count - 1; s >= 0; s--) {
Slip slip = slips[s];
int step = Math.Max(1, slip.Reach / 12);
for (int dir = -1; dir <= 1; dir += 2)
for (int k = slip.Reach; k >= 0; k--) {
int from = slip.Center + dir * k;
int to = from + dir * step;
if (from >= 0 && from < Snow.Length && to >= 0 && to < Snow.Length && Open[from] && Open[to]) {
// Each slip pushes snow outward and downhill at 16% of the height difference, fading as its steps
// run out.
double moved = Math.Max(0, Snow[from] - Snow[to]) * 0.16 * slip.Steps / 22;
Snow[from] -= moved; Snow[to] += moved;
}
}
// Slip is a struct, so the decremented copy has to be written back.
if (--slip.Steps == 0) slips.RemoveAt(s); else slips[s] = slip;
}
// Flipping the scan order on each call, and running two opposite passes, keeps the flow from
// favouring one side.
forward = !forward;
for (int pass = 0; pass < 2; pass++)
for (int k = 0; k < Snow.Length - 1; k++) {
int i = (pass == 0) == forward ? k : Snow.Length - 2 - k;
if (!Open[i] || !Open[i + 1]) continue;
double diff = Snow[i] - Snow[i + 1];
double excess = Math.Abs(diff) - 3.8500000000000005;
double creep = Math.Min(1, Math.Max(0, (Math.Max(Snow[i], Snow[i + 1]) - 15) / 18)) * 0.085 * creepScale;
// Flow is whichever is larger: half the slope above 3.85, or the creep fraction. For depths 20 and
// 10, excess is 6.15 and creep is 0.278 * 0.085 ≈ 0.024. Flow is max(0.24, 3.075) = 3.075, leaving
// about 16.9 and 13.1.
double flow = Math.Sign(diff) * Math.Max(Math.Abs(diff) * creep, excess * 0.5);
Snow[i] -= flow; Snow[i + 1] += flow;
}
}
}
class Ball {
public double X; public double Y; public double Vx; public double Vy;
public bool SoftLanding; public bool Held; public bool Released; public bool Thrown; public bool CrossedScreen; public bool Orphaned; public bool Preview;
public Bank Support;
public double GrabX; public double GrabY; public double Decoration; public double Angle; public double FallDistance; public double LooseSnow; public double Crack; public double IdleTime; public double SlumpMass;
internal double PickupDust;
public int HitsRemaining;
internal Winter DuelHost; internal Hop Hop; internal bool FromCorner; internal bool Doomed;
public readonly List<double> Above = new List<double>();
public double Radius = 10;
/// <summary>
/// The base counts as one level, so two stacked layers make Finished true.
/// </summary>
public int Size { get { return 1 + Above.Count; } }
public bool Finished { get { return Size >= 3; } }
internal double RestingY(Bank bank) {
// An unfinished ball rests on the interpolated depth. A finished one sits on the drawn surface and
// sinks into it by at most a fifth of its radius.
if (!Finished) return bank.Y - bank.DepthAt(X) - Radius;
double depth = bank.DrawnDepth(X);
double sink = Math.Min(depth, Radius * 0.2);
return bank.Y - depth + sink - Radius;
}
public void Wake() { IdleTime = 0; SlumpMass = 0; }
public double At(int level) { return level == 0 ? Radius : Above[level - 1]; }
/// <summary>
/// Centres are closer than the sum of the radii, so layers overlap. A base of 10 with a layer of
/// 7.7 gives a rise of 0.84 * 17.7 ≈ 14.87.
/// </summary>
public double Rise(int level) { return (level == 1 ? 0.84 : 0.83) * (At(level) + At(level - 1)); }
public double CenterAt(int level) {
double y = Y;
for (int i = 1; i <= level; i++) y -= Rise(i);
return y;
}
public double MiddleRadius { get { return At(Math.Max(0, Size - 2)); } }
public double HeadRadius { get { return At(Size - 1); } }
public double MiddleY { get { return CenterAt(Math.Max(0, Size - 2)); } }
public double Top { get { return CenterAt(Size - 1) - HeadRadius; } }
public double Widest { get {
double widest = Radius;
foreach (double r in Above) widest = Math.Max(widest, r);
return widest;
} }
/// <summary>
/// Each layer's reach is its radius plus 5 px. The layer with the smallest normalized distance
/// wins, and -1 means no layer was hit.
/// </summary>
internal int HitLayer(Point p) {
double y = Y;
double best = double.MaxValue;
int hit = -1;
for (int level = 0; level < Size; level++) {
if (level > 0) y -= Rise(level);
double dx = p.X - X, dy = p.Y - y;
double reach = At(level) + 5;
double d = (dx * dx + dy * dy) / (reach * reach);
if (d <= 1 && d < best) { best = d; hit = level; }
}
return hit;
}
/// <summary>
/// level must be at least 1. The new ball takes this layer and all above it, and this ball keeps
/// the levels below.
/// </summary>
internal Ball SplitAt(int level) {
Ball top = new Ball { X = X, Y = CenterAt(level), Radius = At(level), SoftLanding = Size - level >= 2, Decoration = 1, Preview = Preview };
top.Above.AddRange(Above.GetRange(level, Above.Count - level));
Above.RemoveRange(level - 1, Above.Count - level + 1);
Decoration = 1;
return top;
}
internal static Ball Three(double r) {
Ball ball = new Ball { Radius = r, Decoration = 1 };
ball.Above.Add(r * 0.77);
ball.Above.Add(r * 0.6);
return ball;
}
}
class Toss {
public double X; public double Y; public double Vx; public double Vy; public double Life; public double Radius;
public Ball Target; public Ball Thrower; public Winter TargetWorld;
public double Gravity = 240;
}
sealed class Parcel {
internal Bank Lane;
internal double X; internal double Y; internal double Offset; internal double Speed; internal double Hover; internal double Age; internal double Resting;
internal int Day; internal bool Preview; internal bool OpenRequested;
internal Action PreviewOpened;
}
sealed class GiftTrial {
int invitation;
internal int Opened {get; private set;}
internal bool Started {get; private set;}
internal void Reset() { invitation++; Opened = 0; Started = false; }
/// <summary>
/// The returned action works only once, and only if no later Invite or Reset has changed the
/// invitation count. Day is 0 once five have been opened.
/// </summary>
internal Action Invite(out int day, Action changed) {
Started = true;
day = Opened < 5 ? Opened + 1 : 0;
int current = ++invitation;
return () => {
if (current != invitation) return;
invitation++;
// Opened never exceeds 5.
Opened = Math.Min(5, Opened + 1);
changed();
};
}
}
}
