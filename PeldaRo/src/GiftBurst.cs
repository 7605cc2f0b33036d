/*
 * Plays a one-shot gift-opening animation inside a square grid that never takes clicks. All
 * bitmaps are cropped from one sprite sheet, which is loaded once and kept in a static field,
 * while the rays are drawn in code. When the control loads, it seeds 46 confetti pieces, restarts
 * a stopwatch and hooks the per-frame rendering event, whose handler passes the elapsed seconds to
 * Pose. Pose sets transforms and opacities from that time and the seeded confetti alone. After 2.6
 * seconds it unhooks itself, leaving the opened box and caption on screen; unloading the control
 * unhooks it early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace PeldaRo
{
    // The hero moment: a winter gift that wiggles, shakes, and *pops*.
    //
    // The gift is cut from tiles of one sprite sheet:
    //
    //   closed  -> the unopened box, ribbon around it
    //   body    -> bottom half of the opened box
    //   lid     -> top half, flung up and to the side, fading out
    //
    // On top of that: a burst of confetti, sparkles, a light halo,
    // spinning colored rays, and a greeting laid across it.
    internal sealed class GiftBurst : Grid
    {
        /// <summary>
        /// Sprite sheet, decoded on the first Tile call and reused by every instance after that.
        /// </summary>
        static BitmapSource atlas;

        /// <summary>
        /// Crops a frozen sub-bitmap from the sheet, taking position and size as fractions; every
        /// call makes a new crop.
        /// </summary>
        static BitmapSource Tile(double x, double y, double w, double h)
        {
            if (atlas == null)
            {
                // With OnLoad the whole stream is decoded during EndInit, so the bitmap stays
                // valid after the using block disposes the stream.
                using (var s = Studio.Asset("winter-gift.png"))
                {
                    var b = new BitmapImage();
                    b.BeginInit();
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    b.StreamSource = s;
                    b.EndInit();
                    // Freezing makes the bitmap immutable, so it can be shared by every instance
                    // and crop without change tracking.
                    b.Freeze();
                    atlas = b;
                }
            }
            // All four fractions, the vertical ones included, are multiplied by the pixel width:
            // on a sheet 1024 pixels wide, Tile(0, 0.5, 0.5, 0.5) crops the 512×512 region at (0,
            // 512).
            int n = atlas.PixelWidth;
            var bmp = new CroppedBitmap(atlas, new Int32Rect(
                (int)(x * n), (int)(y * n), (int)(w * n), (int)(h * n)));
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// Each read crops a fresh bitmap, taken from the left edge starting half a sheet-width
        /// down.
        /// </summary>
        internal static BitmapSource Closed { get { return Tile(0, 0.5, 0.5, 0.5); } }

        /// <summary>
        /// Shared by the rays, which cycle through it in order, and the confetti, which picks from
        /// it at random.
        /// </summary>
        static readonly Color[] palette = {
            Color.FromRgb(255, 211, 107), // warm gold
            Color.FromRgb(255, 107, 129), // rose
            Color.FromRgb(94, 230, 181),  // mint
            Color.FromRgb(124, 200, 255), // ice blue
            Color.FromRgb(179, 140, 255), // violet
            Color.FromRgb(255, 255, 255),
            Color.FromRgb(255, 160, 72),  // amber
        };

        readonly double size;
        readonly Image closed, body, lid, rays;
        readonly Ellipse halo;
        readonly Canvas confetti;
        /// <summary>
        /// One entry per child of the confetti canvas, in the same order; an empty list means
        /// nothing has been seeded yet.
        /// </summary>
        readonly List<Bit> bits = new List<Bit>();
        readonly Image[] stars = new Image[3];
        readonly TextBlock caption;
        readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// Guards Start and Stop so the render handler is hooked at most once.
        /// </summary>
        bool running;

        internal GiftBurst(double size, string captionText = null)
        {
            this.size = size;
            Width = Height = size;
            ClipToBounds = false;
            IsHitTestVisible = false; // never steal the click from the button under it

            // Starts invisible and is 15% wider than the gift; Pose drives its opacity through
            // both phases.
            halo = new Ellipse
            {
                Width = size * 1.15, Height = size * 1.15, Opacity = 0,
                Fill = new RadialGradientBrush(
                    Color.FromArgb(220, 0xFF, 0xD6, 0x78),
                    Color.FromArgb(0, 0xFF, 0xBE, 0x5A)),
            };
            rays = new Image
            {
                Source = Rays(), Width = size * 1.6, Height = size * 1.6, Opacity = 0,
                RenderTransformOrigin = new Point(.5, .5), RenderTransform = new RotateTransform(),
            };
            // The bottom-center origin keeps the base on the floor while Pose squashes the body.
            body = new Image
            {
                Source = Tile(0, 0, 0.5, 0.5), Width = size * 0.82, Height = size * 0.82,
                Opacity = 0, VerticalAlignment = VerticalAlignment.Bottom,
                RenderTransformOrigin = new Point(.5, 1), RenderTransform = new ScaleTransform(),
            };
            // Rotation comes before translation, so the lid tilts about its own center before the
            // arc moves it; Pose reaches these two children by index.
            lid = new Image
            {
                Source = Tile(0.5, 0, 0.5, 0.5), Width = size * 0.82, Height = size * 0.82,
                Opacity = 0, VerticalAlignment = VerticalAlignment.Top,
                RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = new TransformGroup { Children = {
                    new RotateTransform(), new TranslateTransform() } },
            };
            // The origin near the base makes the wiggle rock the box on its bottom; Pose casts
            // child 0 to the scale and child 1 to the rotation, so their order matters.
            closed = new Image
            {
                Source = Closed, Width = size * 0.82, Height = size * 0.82,
                RenderTransformOrigin = new Point(.5, .9),
                RenderTransform = new TransformGroup { Children = {
                    new ScaleTransform(), new RotateTransform() } },
            };
            foreach (var i in new[] { closed, body, lid, rays })
                RenderOptions.SetBitmapScalingMode(i, BitmapScalingMode.HighQuality);

            confetti = new Canvas { Width = size, Height = size, ClipToBounds = false };
            var starTiles = new[] {
                Tile(0.52, 0.52, 0.21, 0.21), Tile(0.77, 0.52, 0.21, 0.21), Tile(0.77, 0.77, 0.21, 0.21) };
            // Star positions as fractions of size; the first sits slightly left of the grid.
            var spots = new[] { new Point(-.06, .08), new Point(.86, .02), new Point(.9, .62) };
            var sparkLayer = new Canvas { Width = size, Height = size };
            for (int i = 0; i < 3; i++)
            {
                stars[i] = new Image
                {
                    Source = starTiles[i], Width = size * 0.26, Height = size * 0.26, Opacity = 0,
                    RenderTransformOrigin = new Point(.5, .5), RenderTransform = new ScaleTransform(0, 0),
                };
                Canvas.SetLeft(stars[i], spots[i].X * size);
                Canvas.SetTop(stars[i], spots[i].Y * size);
                sparkLayer.Children.Add(stars[i]);
            }

            // Stays collapsed when no text is given, so it takes no layout space; the font never
            // drops below 14.
            caption = new TextBlock
            {
                Text = captionText ?? "",
                Visibility = string.IsNullOrEmpty(captionText) ? Visibility.Collapsed : Visibility.Visible,
                FontSize = Math.Max(14, size * 0.13),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xE0, 0x8C)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(-size, -size * 0.18, -size, 0),
                TextAlignment = TextAlignment.Center,
                Opacity = 0,
                RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = new ScaleTransform(.4, .4),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(0x28, 0x14, 0x00), BlurRadius = 8, ShadowDepth = 1, Opacity = 0.6,
                },
            };

            foreach (FrameworkElement e in new FrameworkElement[] { rays, halo })
                e.HorizontalAlignment = HorizontalAlignment.Center;
            // A margin of -size on every side lets the 1.6× rays and 1.15× halo overflow the grid
            // and stay centered, which works because ClipToBounds is off.
            rays.Margin = halo.Margin = new Thickness(-size);

            // Order of addition is drawing order: rays at the back, caption on top.
            foreach (UIElement child in new UIElement[] {
                rays, halo, body, lid, closed, confetti, sparkLayer, caption })
                Children.Add(child);

            // Each load replays the animation from the start with fresh confetti.
            Loaded += (s, e) => Start();
            Unloaded += (s, e) => Stop();
        }

        static ImageSource Rays()
        {
            // Radial blades, colored in turn from the palette.
            var group = new DrawingGroup();
            using (var dc = group.Open())
            {
                // With 14 blades and 7 colors, blades i and i+7 share a color and point in
                // opposite directions.
                int n = 14;
                for (int i = 0; i < n; i++)
                {
                    double a = i * Math.PI * 2 / n;
                    // Half-angle in radians on each side of the blade's axis, which makes each
                    // blade about 12.6° wide.
                    double width = 0.11;
                    var geo = new StreamGeometry();
                    using (var gc = geo.Open())
                    {
                        // A closed, filled wedge running from the hub at (50,50) out to radius 50.
                        gc.BeginFigure(new Point(50, 50), true, true);
                        gc.LineTo(new Point(50 + 50 * Math.Cos(a - width), 50 + 50 * Math.Sin(a - width)), false, false);
                        gc.LineTo(new Point(50 + 50 * Math.Cos(a + width), 50 + 50 * Math.Sin(a + width)), false, false);
                    }
                    geo.Freeze();
                    var c = palette[i % palette.Length];
                    // The gradient fades from alpha 150 to transparent, centered on each blade's
                    // own bounding box.
                    dc.DrawGeometry(
                        new RadialGradientBrush(Color.FromArgb(150, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B))
                        { Center = new Point(.5, .5), GradientOrigin = new Point(.5, .5),
                          RadiusX = .5, RadiusY = .5, MappingMode = BrushMappingMode.RelativeToBoundingBox },
                        null, geo);
                }
                // This invisible square forces the drawing bounds to the full 100×100, so the hub
                // stays at the image center that the rotation pivots on.
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 100, 100));
            }
            group.Freeze();
            var img = new DrawingImage(group);
            img.Freeze();
            return img;
        }

        void Start()
        {
            if (running) return;
            running = true;
            // Reseeding gives every replay new confetti.
            Seed();
            clock.Restart();
            CompositionTarget.Rendering += Tick;
        }

        /// <summary>
        /// Builds 46 random pieces, each a rounded rectangle, a dot or a four-point star, and adds
        /// each one to the canvas and to bits.
        /// </summary>
        void Seed()
        {
            bits.Clear();
            confetti.Children.Clear();
            var r = new Random();
            for (int i = 0; i < 46; i++)
            {
                var c = palette[r.Next(palette.Length)];
                FrameworkElement shape;
                int kind = r.Next(3);
                if (kind == 0)
                    shape = new System.Windows.Shapes.Rectangle { Width = size * 0.045, Height = size * 0.09,
                        RadiusX = 1.5, RadiusY = 1.5, Fill = new SolidColorBrush(c) };
                else if (kind == 1)
                    shape = new System.Windows.Shapes.Ellipse { Width = size * 0.055, Height = size * 0.055,
                        Fill = new SolidColorBrush(c) };
                else
                    shape = new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse("M0,-5 L1.2,-1.2 5,0 1.2,1.2 0,5 -1.2,1.2 -5,0 -1.2,-1.2 Z"),
                        Fill = new SolidColorBrush(c), Width = size * 0.08, Height = size * 0.08, Stretch = Stretch.Uniform,
                    };
                var move = new TranslateTransform();
                var turn = new RotateTransform();
                shape.RenderTransformOrigin = new Point(.5, .5);
                // Rotating before translating spins each piece about its own center wherever it
                // moves.
                shape.RenderTransform = new TransformGroup { Children = { turn, move } };
                // Hidden until Pose reaches the piece's launch delay.
                shape.Opacity = 0;

                // Burst out of the box mostly upward, with spread, then gravity takes over.
                double angle = -Math.PI / 2 + (r.NextDouble() - .5) * Math.PI * 1.5;
                // The launch angle above lies within 135° either side of straight up (screen y
                // points down), so a few pieces leave slightly below horizontal. Speed ranges from
                // 1.4 to 3.3 sizes per second.
                double speed = size * (1.4 + r.NextDouble() * 1.9);
                // Each piece launches from just above the center, spins up to ±450°/s, lives
                // 1.2–1.9 s and waits up to 0.12 s before launching.
                bits.Add(new Bit
                {
                    Shape = shape, X = size * .5, Y = size * .42,
                    Vx = Math.Cos(angle) * speed, Vy = Math.Sin(angle) * speed,
                    Spin = (r.NextDouble() - .5) * 900, Life = 1.2 + r.NextDouble() * .7,
                    Delay = r.NextDouble() * .12, Move = move, Turn = turn,
                });
                confetti.Children.Add(shape);
            }
        }

        /// <summary>
        /// Unhooks the render handler; Pose leaves the visuals as they are.
        /// </summary>
        void Stop()
        {
            if (!running) return;
            CompositionTarget.Rendering -= Tick;
            running = false;
            clock.Stop();
        }

        /// <summary>
        /// Clamped cubic ease-out; for example, 0.5 gives 0.875.
        /// </summary>
        static double Ease(double t) { t = Math.Max(0, Math.Min(1, t)); return 1 - Math.Pow(1 - t, 3); }
        /// <summary>
        /// Clamped curve running from 0 at t=0 to 1 at t=1 with an overshoot in between; for
        /// example, t=0.6 gives 1 − 0.186 + 0.304 ≈ 1.118.
        /// </summary>
        static double Back(double t) { t = Math.Max(0, Math.Min(1, t)); return 1 + 2.9 * Math.Pow(t - 1, 3) + 1.9 * Math.Pow(t - 1, 2); }

        void Tick(object sender, EventArgs e) { Pose(clock.Elapsed.TotalSeconds); }

        // t in seconds from the start of the opening.
        internal void Pose(double t)
        {
            // Lets Pose be called before Start, for example to show a fixed frame.
            if (bits.Count == 0) Seed();
            var cs = (ScaleTransform)((TransformGroup)closed.RenderTransform).Children[0];
            var cr = (RotateTransform)((TransformGroup)closed.RenderTransform).Children[1];

            // 0.0 - 0.62s: the box wiggles while still closed — the "pull" before the pop.
            if (t < 0.62)
            {
                // k ramps 0→1 over the closed phase. The wiggle runs at about 6 cycles per second,
                // and its amplitude grows to 7°; at t=0.31 it is 3.5°.
                double k = t / 0.62;
                cr.Angle = Math.Sin(t * 38) * 7 * k;
                cs.ScaleX = 1 + 0.08 * k;
                cs.ScaleY = 1 - 0.07 * k;
                closed.Opacity = 1;
                // The halo reaches 0.7 here, then jumps to 1 when the box opens.
                halo.Opacity = 0.7 * k;
            }
            else
            {
                closed.Opacity = 0;
                body.Opacity = 1;
                // The lid is fully faded by t=1.32.
                lid.Opacity = Math.Max(0, 1 - (t - 0.62) / 0.7);

                // Box settles open with a quick squash.
                var bs = (ScaleTransform)body.RenderTransform;
                double settle = Math.Min(1, (t - 0.62) / 0.35);
                // Sine bump over 0.35 s: at t≈0.795 the body is at ScaleY 0.88 and ScaleX 1.08,
                // and it is back to 1 by t=0.97.
                bs.ScaleY = 1 - 0.12 * Math.Sin(settle * Math.PI);
                bs.ScaleX = 1 + 0.08 * Math.Sin(settle * Math.PI);

                // Lid: arc up and to the side, tilting, while it fades out.
                var lr = (RotateTransform)((TransformGroup)lid.RenderTransform).Children[0];
                var lm = (TranslateTransform)((TransformGroup)lid.RenderTransform).Children[1];
                double ph = t - 0.62;
                // Ballistic arc: the top would come at ph≈0.86, after the lid has faded at 0.7, so
                // it vanishes while still rising. At ph=0.5 it sits 0.675 size up.
                lm.Y = -size * 1.9 * ph + size * 1.1 * ph * ph;
                lm.X = size * 0.35 * ph;
                // The tilt reaches its full −42° at ph=0.625.
                lr.Angle = -42 * Math.Min(1, ph * 1.6);

                double rise = Ease((t - 0.62) / 0.4);
                // The rays fade in over 0.4 s, hold, then fade out from t=1.7 to 2.4, turning at
                // 40°/s.
                rays.Opacity = 0.95 * rise * Math.Max(0, 1 - Math.Max(0, t - 1.7) / 0.7);
                ((RotateTransform)rays.RenderTransform).Angle = t * 40;
                // The halo fades from full to zero between t=1.4 and 2.3.
                halo.Opacity = Math.Max(0, 1 - Math.Max(0, t - 1.4) / 0.9);

                for (int i = 0; i < 3; i++)
                {
                    // Star i shows from t=0.72+0.16i for 0.55 s, following a sine bump: star 1
                    // peaks at opacity 1 and scale 1.4 at t≈1.155.
                    double p = Math.Max(0, t - 0.62 - 0.10 - i * 0.16) / 0.55;
                    double a = p <= 0 ? 0 : Math.Sin(Math.Min(1, p) * Math.PI);
                    stars[i].Opacity = a;
                    var ss = (ScaleTransform)stars[i].RenderTransform;
                    ss.ScaleX = ss.ScaleY = 0.4 + a;
                }

                // The caption starts at t=0.87; before then Back clamps to 0, leaving the scale at
                // 0.4. The overshoot briefly pushes it past full size.
                double cp = Back((t - 0.62 - 0.25) / 0.45);
                caption.Opacity = Math.Min(1, Math.Max(0, (t - 0.62 - 0.25) / 0.2));
                var cst = (ScaleTransform)caption.RenderTransform;
                cst.ScaleX = cst.ScaleY = 0.4 + 0.6 * cp;

                foreach (var b in bits)
                {
                    // Seconds since this piece launched.
                    double u = t - 0.62 - b.Delay;
                    if (u < 0) continue;
                    double x = b.X + b.Vx * u;
                    // The quadratic term is gravity, about 5.2 sizes/s². Subtracting half the size
                    // centers the piece on its point.
                    double y = b.Y + b.Vy * u + size * 2.6 * u * u;
                    b.Move.X = x - b.Shape.Width / 2;
                    b.Move.Y = y - b.Shape.Height / 2;
                    b.Turn.Angle = b.Spin * u;
                    // Fades in over 0.125 s and holds until 60% of its life, then fades linearly
                    // to zero. With Life 1.5, at u=1.2 the opacity is 1 − 0.3/0.6 = 0.5.
                    b.Shape.Opacity = u > b.Life ? 0 : Math.Min(1, u * 8) * (1 - Math.Max(0, u - b.Life * .6) / (b.Life * .4));
                }
            }

            // Done: hide the rays and the last bits of confetti, then stop.
            if (t > 2.6 && running)
            {
                // A late piece can last until 0.62+0.12+1.9=2.64 s, so the rest are hidden here.
                // Checking running makes this happen once and skips it for Pose calls made without
                // Start. The body, lid and caption keep their last values.
                Stop();
                rays.Opacity = 0;
                foreach (var b in bits) b.Shape.Opacity = 0;
            }
        }

        /// <summary>
        /// Launch state of one confetti piece: position in canvas pixels, velocity in pixels per
        /// second, spin in degrees per second, and life and delay in seconds.
        /// </summary>
        sealed class Bit
        {
            public FrameworkElement Shape;
            public double X, Y, Vx, Vy, Spin, Life, Delay;
            public TranslateTransform Move;
            public RotateTransform Turn;
        }
    }
}
