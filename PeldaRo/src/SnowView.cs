/*
 * Draws the winter scene. Present builds a frame of primitives from World, submits it to the GPU
 * backend and refreshes the gift hit targets. When the backend is not active, OnRender replays the
 * same primitive list with WPF drawing calls, so either path shows the same frame. VisibleGift
 * pairs a gift parcel with its closed bounds for hit testing, and HitGift checks the test gift
 * before the daily gift. Brushes, fade ramps and the blade outline are built and frozen once, then
 * shared by every view.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace PeldaRo {
    // A gift is hit-tested against its closed bounds, so it does not capture input
    // while it is still appearing.
    internal sealed class VisibleGift {
        private readonly SnowView view;
        private readonly Parcel parcel;
        private readonly Rect bounds;
        private VisibleGift(SnowView view, Parcel parcel, Rect bounds) {
            this.view = view; this.parcel = parcel; this.bounds = bounds;
        }
        /// <summary>
        /// Returns null when there is no parcel and keeps the old object when the parcel and bounds
        /// are unchanged. A changed parcel or bounds prepares the hit mask and wraps the new
        /// bounds.
        /// </summary>
        internal static VisibleGift Update(VisibleGift old, SnowView view, Parcel parcel) {
            if (parcel == null) return null;
            Rect next = GiftAnimation.ClosedBounds(parcel, view.World.GiftSize);
            if (old != null && old.parcel == parcel && old.bounds == next) return old;
            GiftAnimation.PrepareHitMask();
            return new VisibleGift(view, parcel, next);
        }
        internal bool Contains(Point point) { return GiftAnimation.Contains(bounds, point); }
        internal void Open() {
            // A stale wrapper whose parcel is no longer the current test or daily gift does
            // nothing, and nothing opens while sleeping.
            if (!view.Sleeping && (view.World.TestGift == parcel || view.World.DailyGift == parcel))
                parcel.OpenRequested = true;
        }
    }

    internal sealed class SnowView : FrameworkElement {
        internal readonly Winter World;
        internal readonly Gpu Backend = new Gpu();
        /// <summary>
        /// Static counters that add up Stopwatch ticks from every view, split into frame building
        /// and GPU submission.
        /// </summary>
        internal static long BuildTicks, SubmitTicks;
        private readonly FrameData frame = new FrameData();
        public bool Sleeping;
        /// <summary>
        /// Present replaces these references whole and HitGift reads them; HitGift copies each into
        /// a local so the check and the returned object are the same.
        /// </summary>
        private volatile VisibleGift testHit, dailyHit;
        internal System.Action FallbackNeeded;
        /// <summary>
        /// Style indexes this array for ellipse and line primitives, and the fade table uses the
        /// same order.
        /// </summary>
        private static readonly Brush[] inks = new Brush[] { Brush("#80dbefff"), Brush("#c7edf8ff"), Brush("#f4ffffff"), Brush("#e3efff"), Brush("#FFD470"), Brush("#D18F9EAD") };
        // Pre-frozen 32-step fade ramps per ink so the faded ellipses never allocate a brush
        // (6 inks × 32 = 192 immutable handles, built once).
        private static readonly Brush[,] faded = FadeBrushes();
        private static readonly Brush snowFill = SnowFill();
        private static readonly Geometry bladeSnow = BladeSnow();
        // The blade-tip snow outline in its unit square, bottom-anchored. Frozen and shared.
        private static Brush SnowFill() {
            LinearGradientBrush b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            b.GradientStops.Add(new GradientStop(Color.FromRgb(251, 253, 255), 0));
            b.GradientStops.Add(new GradientStop(Color.FromRgb(237, 246, 253), 0.52));
            b.GradientStops.Add(new GradientStop(Color.FromRgb(210, 228, 244), 1)); b.Freeze(); return b;
        }
        private static Geometry BladeSnow() { StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open()) {
                // Starts just left of the unit square at the bottom, rises to a peak near (0.2,
                // 0.065) and falls to (1, 1), closed and filled; kind 11 scales it into place.
                c.BeginFigure(new Point(-0.055, 1), true, true);
                c.BezierTo(new Point(-0.025, 0.65), new Point(0.005, 0.12), new Point(0.2, 0.065), true, true);
                c.BezierTo(new Point(0.38, 0.015), new Point(0.48, 0.35), new Point(0.62, 0.55), true, true);
                c.BezierTo(new Point(0.76, 0.75), new Point(0.85, 0.98), new Point(1, 1), true, true);
            }
            g.Freeze(); return g;
        }
        private static Brush[,] FadeBrushes() {
            Brush[,] r = new Brush[inks.Length, 32];
            for (int i = 0; i < inks.Length; i++) for (int k = 0; k < 32; k++) {
                // Ramp step k applies opacity k/31 on top of the ink's own alpha, so step 0 is
                // invisible and step 31 is the plain ink.
                Brush brush = inks[i].Clone(); brush.Opacity = k / 31.0; brush.Freeze(); r[i, k] = brush;
            }
            return r;
        }
        private static Brush Brush(string s) { SolidColorBrush b = (SolidColorBrush)new BrushConverter().ConvertFromString(s); b.Freeze(); return b; }
        /// <summary>
        /// Mixing in the left edge gives different seeds to views created at the same tick with
        /// different left edges.
        /// </summary>
        internal SnowView(System.Drawing.Rectangle bounds) { World = new Winter(bounds, System.Environment.TickCount ^ bounds.Left); }
        internal VisibleGift HitGift(Point point) {
            VisibleGift hit = testHit;
            // The test gift is checked first, so it wins where both gifts overlap.
            if (hit != null && hit.Contains(point)) return hit;
            hit = dailyHit;
            return hit == null || !hit.Contains(point) ? null : hit;
        }
        internal void ClearGiftHits() { testHit = null; dailyHit = null; }
        internal int PrimitiveCount { get { return frame.Count; } }

        // Build one scene and give it to the GPU backend. A failure invalidates the view so
        // the CPU-painted fallback below draws the same frame.
        internal void Present() {
            long buildStarted = Stopwatch.GetTimestamp();
            frame.Build(World, Sleeping);
            // Drop figures left over from a larger previous frame.
            if (frame.Figures.Count > frame.FigureCount)
                frame.Figures.RemoveRange(frame.FigureCount, frame.Figures.Count - frame.FigureCount);
            long submitStarted = Stopwatch.GetTimestamp();
            BuildTicks += submitStarted - buildStarted;
            // When Submit fails, the fallback callback runs and invalidation makes OnRender paint
            // this frame on the CPU.
            if (!Backend.Submit(frame)) {
                if (FallbackNeeded != null) FallbackNeeded.Invoke();
                InvalidateVisual();
            }
            SubmitTicks += Stopwatch.GetTimestamp() - submitStarted;
            // Hit targets are cleared while sleeping or when toys are off, so HitGift finds
            // nothing.
            if (Sleeping || !World.Toys) ClearGiftHits();
            else {
                testHit = VisibleGift.Update(testHit, this, World.TestGift);
                dailyHit = VisibleGift.Update(dailyHit, this, World.DailyGift);
            }
        }

        protected override void OnRender(DrawingContext dc) {
            // && binds tighter than ||, so sleeping only skips drawing when there is no pointer
            // effect.
            if (Backend.Active || Sleeping && !World.HasPointerEffect || ActualWidth <= 0) return;
            // Scales world units to the element size; the matching Pop is the last call.
            dc.PushTransform(new ScaleTransform(ActualWidth / World.Area.Width, ActualHeight / World.Area.Height));
            double openOpacity = 1;
            for (int i = 0; i < frame.Count; i++) {
                Primitive p = frame.Items[i];
                // Kinds 8/9 and 18/19 are push/pop pairs, so the frame must keep them balanced.
                if (p.Kind == 8) dc.PushClip(new RectangleGeometry(new Rect(p.X, p.Y, p.W, p.H)));
                else if (p.Kind == 9) dc.Pop();
                else if (p.Kind == 18) {
                    Matrix m = Matrix.Identity;
                    // Example: scale 0.8 gives a horizontal factor of 1.12 and a vertical factor
                    // of 0.8 about (X, Extra); the rotation by W degrees about (X, Y) is then
                    // applied after it.
                    double scale = p.H, sy = 1 + (1 - scale) * 0.6;
                    m.ScaleAt(sy, scale, p.X, p.Extra); m.RotateAt(p.W, p.X, p.Y);
                    dc.PushTransform(new MatrixTransform(m));
                } else if (p.Kind == 19) dc.Pop();
                else if (p.Kind == 15) openOpacity = p.Extra;
                else if (p.Kind == 17) dc.DrawImage(frame.Figures[p.Style].Image(),
                    new Rect(p.X, p.Y, p.W, p.H));
                else if (p.Kind == PrimitiveKind.Garage) {
                    PlowClip clip = PlowClip.Get(p.Style);
                    if (clip != null) {
                        // A negative Extra means mirrored, and -1 - direction maps it back to a
                        // cell index: -1 gives cell 0 and -3 gives cell 2.
                        int direction = (int)p.Extra;
                        bool mirror = direction < 0;
                        if (mirror) dc.PushTransform(new ScaleTransform(-1, 1, p.X + p.W * 0.5, p.Y));
                        dc.DrawImage(clip.DisplayCell(mirror ? -1 - direction : direction, p.W),
                            new Rect(p.X, p.Y, p.W, p.H));
                        if (mirror) dc.Pop();
                    }
                }
                else if (p.Kind == 13 || p.Kind == 14) {
                    Rect r = new Rect(p.X, p.Y, p.W, p.H);
                    double cx = p.X + p.W * 0.5, cy = p.Y + p.H * 0.5;
                    dc.PushOpacity(openOpacity);
                    // The mirror is pushed before the rotation, and the pops after drawing undo
                    // the rotation, the mirror, then the opacity.
                    if (p.Kind == 14) dc.PushTransform(new ScaleTransform(-1, 1, cx, cy));
                    dc.PushTransform(new RotateTransform(p.Extra, cx, cy));
                    dc.DrawImage(Gpu.Art[p.Style], r); dc.Pop();
                    if (p.Kind == 14) dc.Pop();
                    dc.Pop();
                }
                else if (p.Kind == 12) {
                    if (p.Extra < 0) dc.PushTransform(new ScaleTransform(-1, 1, p.X + p.W * 0.5, p.Y));
                    dc.DrawImage(Gpu.YetiFrames[p.Style], new Rect(p.X, p.Y, p.W, p.H));
                    if (p.Extra < 0) dc.Pop();
                }
                else if (p.Kind == 10) {
                    Rect r = new Rect(p.X, p.Y, p.W, p.H);
                    dc.PushTransform(new RotateTransform(p.Extra, p.X + p.W * 0.5, p.Y + p.H * 0.5));
                    dc.DrawImage(Gpu.SnowFaces[p.Style], r);
                    // The next face is blended in with opacity clamp(Extra/15 − Style, 0, 1);
                    // Extra 37.5 with Style 2 gives 0.5, and the face index wraps with the modulo.
                    dc.PushOpacity(System.Math.Max(0, System.Math.Min(1, p.Extra / 15.0 - p.Style)));
                    dc.DrawImage(Gpu.SnowFaces[(p.Style + 1) % SnowMaterial.Faces], r); dc.Pop(); dc.Pop();
                }
                else if (p.Kind == 0 || p.Kind == 4) dc.DrawEllipse(p.Kind == 0 ? inks[p.Style] : faded[p.Style,
                    (int)(31f * p.Extra + 0.5)], null, new Point(p.X, p.Y), p.W, p.H);
                else if (p.Kind == 5) dc.DrawLine(new Pen(inks[p.Style], p.Extra), new Point(p.X, p.Y), new Point(p.W, p.H));
                else if (p.Kind == 7) {
                    dc.PushTransform(new ScaleTransform(-1, 1, p.X + p.W * 0.5, p.Y));
                    dc.DrawImage(Gpu.Art[p.Style], new Rect(p.X, p.Y, p.W, p.H)); dc.Pop();
                }
                else if (p.Kind == 2) dc.DrawImage(Gpu.Art[p.Style], new Rect(p.X, p.Y, p.W, p.H));
                else if (p.Kind == 11) {
                    // Stretches the unit outline by Style × W across and H down, shifted up by H
                    // so its bottom edge (y = 1) lands on Y.
                    dc.PushTransform(new MatrixTransform(p.Style * p.W, 0, 0, p.H, p.X, p.Y - p.H));
                    dc.DrawGeometry(snowFill, null, bladeSnow); dc.Pop();
                }
                else if (p.Kind == 1) {
                    // One closed mound per run of adjacent drifts of the same style, the
                    // drifts after the first joined by quadratic curves.
                    StreamGeometry g = new StreamGeometry();
                    Primitive run = p;
                    using (StreamGeometryContext c = g.Open()) {
                        // Starting half a unit below the base lets the mound overlap whatever lies
                        // beneath it.
                        c.BeginFigure(new Point(p.X, p.Y + .5), true, true);
                        c.LineTo(new Point(p.X, p.Y - p.H), true, false);
                        bool first = true;
                        while (true) {
                            // The apex sits midway along the drift, at the average of H and Extra
                            // above the base.
                            Point apex = new Point(run.X + .5 * run.W, run.Y - .5 * (run.H + run.Extra));
                            if (first) c.LineTo(apex, true, false);
                            else c.QuadraticBezierTo(new Point(run.X, run.Y - run.H), apex, true, true);
                            // The next item joins the run when it is a drift of the same style
                            // starting within 0.01 of the run's right edge; advancing i keeps the
                            // outer loop from drawing it again.
                            if (i + 1 < frame.Count && frame.Items[i + 1].Kind == 1 &&
                                frame.Items[i + 1].Style == p.Style &&
                                System.Math.Abs(frame.Items[i + 1].X - (run.X + run.W)) <= .01) {
                                run = frame.Items[++i];
                                first = false;
                            }
                            else { c.LineTo(new Point(run.X + run.W, run.Y - run.Extra), true, false); break; }
                        }
                        // The figure closes half a unit below the base at the run's right edge,
                        // matching the start.
                        c.LineTo(new Point(run.X + run.W, run.Y + .5), true, false);
                    }
                    dc.DrawGeometry(snowFill, null, g);
                }
            }
            // Pops the world-to-element scale pushed at the start.
            dc.Pop();
        }
    }
}
