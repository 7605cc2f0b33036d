/*
 * Builds the snowman keepsake artwork at run time with WPF drawing. Register draws each sprite
 * prop through a lambda into a frozen bitmap and records it both in the caller's list and in the
 * static Sprites map. Preview and Cover both go through Snap, which sets up a SnowView scene with
 * one ball wearing the chosen keepsake and captures it as a bitmap. Cover places three such snaps
 * over a glow and crops the result with Trim. Three static caches (Sprites, previews, cover) are
 * filled on first use, and every brush, pen, geometry and bitmap built by the helpers is frozen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PeldaRo
{
    // Five winter keepsakes for the snowman: the sprite props they wear, their preview
    // pictures and the cover art that shows them together.
    internal static class SnowmanKit
    {
        internal sealed class Pose
        {
            internal double X, HeadY, Head, TorsoY, Torso, NeckY, Time;
        }

        #region skus
        /// <summary>
        /// The five keepsake keys. Handles compares against them with exact, case-sensitive string
        /// equality.
        /// </summary>
        internal const string Base = "winter.snowman.base";
        internal const string Neighbor = "winter.snowman.warm-neighbor";
        internal const string Lamplighter = "winter.snowman.lamplighter";
        internal const string Maestro = "winter.snowman.christmas-maestro";
        internal const string Keeper = "winter.snowman.winter-keeper";

        internal static readonly string[] Looks =
            { Base, Neighbor, Lamplighter, Maestro, Keeper };
        #endregion

        #region sprite catalogue
        /// <summary>
        /// Filled only by Add, keyed by sprite name. Register returns early once this map holds
        /// anything.
        /// </summary>
        internal static readonly Dictionary<string, MarketRigLayer> Sprites = new Dictionary<string, MarketRigLayer> ();
        /// <summary>
        /// Shared by Twig and the baton arm. It is built and frozen when the type initializes.
        /// </summary>
        private static readonly Brush twig = Lin ("#7A4E32", "#55331F", 90);

        internal static bool Handles (string sku)
        {
            // A null or unknown key finds no entry, so the result is false.
            return Array.IndexOf (Looks, sku) >= 0;
        }

        // ---- brush construction -------------------------------------------------------------
        private static Color C (string hex)
        {
            // Parses text such as "#RRGGBB" and throws on text it cannot parse.
            return (Color) ColorConverter.ConvertFromString (hex);
        }

        private static Brush Lin (string a, string b, double angle)
        {
            // The angle is in degrees, so 90 runs the gradient from top to bottom.
            var brush = new LinearGradientBrush (C (a), C (b), angle);
            brush.Freeze ();
            return brush;
        }

        private static Brush Lin3 (string a, string b, string c, double angle)
        {
            // Three stops at 0, 0.5 and 1. Only an angle of exactly 90 turns the gradient
            // vertical. Every other value, including the 0 used by the top hat, crown and cape,
            // runs left to right.
            var brush = new LinearGradientBrush { StartPoint = new Point (0, 0.5), EndPoint = new Point (1, 0.5) };
            if (angle == 90) { brush.StartPoint = new Point (0.5, 0); brush.EndPoint = new Point (0.5, 1); }
            brush.GradientStops.Add (new GradientStop (C (a), 0));
            brush.GradientStops.Add (new GradientStop (C (b), 0.5));
            brush.GradientStops.Add (new GradientStop (C (c), 1));
            brush.Freeze ();
            return brush;
        }

        private static Brush Rad (string inner, string outer, double ox = 0.35, double oy = 0.30)
        {
            // Only the highlight origin moves, by default up and to the left of centre. The
            // gradient's centre and radius stay at their defaults.
            var brush = new RadialGradientBrush (C (inner), C (outer)) { GradientOrigin = new Point (ox, oy) };
            brush.Freeze ();
            return brush;
        }

        private static Brush Faint (string hex, double opacity)
        {
            // The fade comes from the brush's Opacity rather than from the colour's alpha.
            var brush = new SolidColorBrush (C (hex)) { Opacity = opacity };
            brush.Freeze ();
            return brush;
        }

        private static Pen P (Brush b, double w)
        {
            // Round caps and joins keep the thick twig and ray strokes from showing square ends.
            var pen = new Pen (b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            pen.Freeze ();
            return pen;
        }

        private static Pen P (string hex, double w) { return P (new SolidColorBrush (C (hex)), w); }

        private static Geometry G (string data)
        {
            // Parses WPF path markup and throws on malformed data. The result is frozen because
            // callers build new geometries inside drawing lambdas.
            Geometry geometry = Geometry.Parse (data);
            geometry.Freeze ();
            return geometry;
        }

        private static void Add (List<MarketRigLayer> sprites, string name, double w, double h, Action<DrawingContext> draw)
        {
            const double density = 384.0;
            // Each sprite is drawn in its own design units w×h and scaled so its longer side
            // becomes 384 pixels. For the arm at 130×50, scale is about 2.954, which gives a
            // 384×148 bitmap with Aspect 2.6.
            double scale = density / Math.Max (w, h);
            var visual = new DrawingVisual ();
            RenderOptions.SetBitmapScalingMode (visual, BitmapScalingMode.HighQuality);
            using (DrawingContext dc = visual.RenderOpen ())
            {
                // The lambdas draw in design units. The scale is pushed around them and popped
                // before the context closes.
                dc.PushTransform (new ScaleTransform (scale, scale));
                draw (dc);
                dc.Pop ();
            }
            // At 96 DPI one unit is one pixel. Ceiling keeps the last partial row or column from
            // being cut off.
            var image = new RenderTargetBitmap ((int) Math.Ceiling (w * scale), (int) Math.Ceiling (h * scale), 96, 96, PixelFormats.Pbgra32);
            image.Render (visual);
            image.Freeze ();
            // File stays null and Image holds the in-memory bitmap. Slot counts up from 21 by the
            // list's size before the add, so with an empty list the first sprite gets 21, the next
            // 22, and so on.
            var layer = new MarketRigLayer { File = null, Aspect = w / h, Image = image, Slot = 21 + sprites.Count };
            sprites.Add (layer);
            // A repeated name overwrites the map entry, but the list keeps both layers.
            Sprites[name] = layer;
        }
        #endregion

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point inside path strings in every locale.
        /// "0.##" rounds to two places, so 130×0.86 gives "111.8".
        /// </summary>
        private static string N (double v) { return v.ToString ("0.##", CultureInfo.InvariantCulture); }

        private static void Twig (DrawingContext dc, double len)
        {
            // Only the x coordinates scale with len, while the y values stay fixed. A shorter len
            // narrows the twig horizontally. With len 130 the main branch ends at 111.8,11.
            dc.DrawGeometry (null, P (twig, 5.4), G ("M4,26 C" + N (len * 0.30) + ",23 " + N (len * 0.60) + ",19 " + N (len * 0.86) + ",11"));
            dc.DrawGeometry (null, P (twig, 3.3), G ("M" + N (len * 0.74) + ",14 L" + N (len * 0.92) + ",2"));
            dc.DrawGeometry (null, P (twig, 3.1), G ("M" + N (len * 0.78) + ",13 L" + N (len * 0.97) + ",19"));
            dc.DrawGeometry (null, P (twig, 2.5), G ("M" + N (len * 0.26) + ",23 L" + N (len * 0.31) + ",14"));
        }

        // Ribbed knitted rows clipped to `area`.
        private static void Knit (DrawingContext dc, Geometry area, Brush fill, string rib, double spacing, bool vertical)
        {
            // Fills the shape first, then draws rib lines clipped to it, so ribs never spill past
            // its outline.
            dc.DrawGeometry (fill, null, area);
            // Must be balanced by the Pop below, or later drawing in the same context stays
            // clipped.
            dc.PushClip (area);
            var stroke = P (new SolidColorBrush (C (rib)), 1.4);
            Rect bounds = area.Bounds;
            if (vertical)
            {
                // Each rib is slanted by 2 units across the bounds. spacing must be greater than
                // zero or the loop never ends.
                for (double x = bounds.Left; x < bounds.Right; x += spacing)
                    dc.DrawLine (stroke, new Point (x, bounds.Top), new Point (x + 2, bounds.Bottom));
            }
            else
            {
                for (double y = bounds.Top; y < bounds.Bottom; y += spacing)
                    dc.DrawLine (stroke, new Point (bounds.Left, y), new Point (bounds.Right, y + 2));
            }
            dc.Pop ();
        }

        private static void Scarf (DrawingContext dc, string main, string dark, string stripe)
        {
            // The three pieces are drawn knot first, then left, then right. Each later piece
            // paints over the earlier ones.
            Geometry left = G ("M122,75 C86,94 68,124 78,150 C99,125 131,116 158,112 Z");
            Geometry right = G ("M158,112 C127,116 97,124 78,150 C96,156 116,149 130,139 C142,131 151,121 158,112 Z");
            Geometry knot = G ("M144,110 C122,116 104,138 98,160 C124,154 148,140 164,120 Z");
            Brush fill = Lin (main, dark, 90);
            foreach (Geometry piece in new[] { knot, left, right })
            {
                // Only the left piece gets horizontal ribs. The knot and right piece get vertical
                // ones.
                Knit (dc, piece, fill, dark, 7, piece != left);
                dc.PushClip (piece);
                var bar = new SolidColorBrush (C (stripe));
                // The loop value is the stripe's top edge. For the left piece it starts at 58 and
                // steps 400, so there is one stripe. The other pieces get stripes at 110, 132,
                // 154, 176 and 198, each 260 wide and trimmed by the clip.
                for (double x = piece == left ? 58 : 110; x < 200; x += piece == left ? 400 : 22)
                    dc.DrawRectangle (bar, null, new Rect (0, x, 260, 8));
                dc.Pop ();
            }
            // A separate shaded ellipse sits over the pieces at 180,92.
            dc.DrawEllipse (Rad (main, dark, 0.40, 0.35), null, new Point (180, 92), 17, 14);
            var stitch = P (dark, 2.2);
            // Five pairs of short stitch marks. The second row rises 1.6 units per step, so it
            // follows a slant.
            for (int i = 0; i < 5; i++)
            {
                dc.DrawLine (stitch, new Point (150 + i * 6.5, 173), new Point (148 + i * 6.5, 183));
                dc.DrawLine (stitch, new Point (216 + i * 5, 164 - i * 1.6), new Point (219 + i * 5, 173 - i * 1.6));
            }
        }

        private static void Button (DrawingContext dc, Brush face, string rim, bool holes)
        {
            // Centred in a 40×40 cell with radius 16. The four optional holes sit 5 units
            // diagonally from the centre.
            dc.DrawEllipse (face, P (rim, 1.6), new Point (20, 20), 16, 16);
            if (holes) foreach (Point h in new[] { new Point (15, 15), new Point (25, 15), new Point (15, 25), new Point (25, 25) })
                dc.DrawEllipse (new SolidColorBrush (C (rim)), null, h, 2.1, 2.1);
        }

        internal static void Register (List<MarketRigLayer> sprites)
        {
            // The guard checks the static map, not the list passed in. A second call with a fresh
            // list returns without adding anything to it.
            if (Sprites.Count > 0) return;

            // Registration order fixes each Slot. Starting from an empty list, the nineteen
            // sprites get slots 21 through 39, and inserting an Add here shifts every later slot.
            Add (sprites, "arm", 130, 50, dc => Twig (dc, 130));

            Add (sprites, "arm-mitten", 130, 52, dc =>
            {
                // A twig of length 112 ends near x 96 to 109, under the mitten drawn next.
                Twig (dc, 112);
                Geometry mitten = G ("M100,4 C114,4 124,32 120,54 L78,54 C80,32 86,4 100,4 Z");
                Knit (dc, mitten, Lin ("#35B5A9", "#1F7C75", 90), "#1A6E68", 5, true);
                dc.DrawEllipse (Lin ("#35B5A9", "#1F7C75", 90), null, new Point (100, 4), 5.0, 7.5);
                dc.DrawRectangle (Lin ("#F3E9D8", "#D8C7AE", 90), null, new Rect (91, 10, 9, 17));
            });

            Add (sprites, "arm-baton", 170, 60, dc =>
            {
                // Draws its own longer branch rather than calling Twig, to fit the 170-unit width.
                dc.DrawGeometry (null, P (twig, 5.4), G ("M4,28 C36,26 62,21 92,17 C112,14 130,13 148,12"));
                dc.DrawGeometry (null, P (twig, 3.0), G ("M24,24 L46,6"));
                dc.DrawLine (P ("#FFFDF7", 3.6), new Point (100, 25), new Point (164, 7));
                dc.DrawEllipse (Rad ("#FFF3B0", "#E0A82E", 0.35, 0.30), null, new Point (165, 6.5), 3.6, 3.6);
                dc.DrawEllipse (Rad ("#7B5235", "#3E2716", 0.35, 0.30), null, new Point (101, 25), 4.4, 4.4);
            });

            Add (sprites, "beanie", 200, 175, dc =>
            {
                // Layers run dome, highlight, band, ring of pom balls and top ball. The ball at
                // 100,28 is drawn last so it covers the ring's centre.
                Geometry dome = G ("M100,20 C156,20 180,72 178,120 L22,120 C20,72 44,20 100,20 Z");
                Knit (dc, dome, Lin ("#38B3A8", "#1D706A", 90), "#1A6660", 9, true);
                dc.DrawGeometry (Faint ("#FFFFFF", 0.12), null, G ("M100,33 L100,120"));
                Geometry band = G ("M22,104 a79,20 0 0,1 156,0 L178,130 L22,130 Z");
                Knit (dc, band, Lin ("#47C9BD", "#2A8F87", 90), "#227A73", 6, true);
                for (int i = 0; i < 9; i++)
                {
                    // Nine balls 40 degrees apart on an ellipse of radii 16 and 14 around 100,30.
                    double a = i * Math.PI * 2 / 9;
                    dc.DrawEllipse (Rad ("#FBF6EC", "#D7CBB4", 0.35, 0.30), null,
                        new Point (100 + Math.Cos (a) * 16, 30 + Math.Sin (a) * 14), 11, 11);
                }
                dc.DrawEllipse (Rad ("#FFFDF8", "#E3D8C4", 0.35, 0.30), null, new Point (100, 28), 18, 17);
            });

            // The teal and amber scarves share Scarf's shapes and differ only in the three
            // colours.
            Add (sprites, "scarf-teal", 240, 186, dc => Scarf (dc, "#34ADA2", "#1C6E68", "#F1E6D2"));

            Add (sprites, "cap", 210, 112, dc =>
            {
                Geometry visor = G ("M114,16 C186,18 206,46 200,68 C192,88 148,98 104,93 C104,56 106,32 114,16 Z");
                dc.DrawGeometry (Lin ("#80603F", "#4B3322", 90), null, visor);
                dc.PushClip (visor);
                var stitch = new SolidColorBrush (C ("#A88660"));
                // The fixed seed gives the same 140 dots on every run. Dots outside the visor are
                // removed by the clip.
                var rnd = new Random (7);
                for (int i = 0; i < 140; i++)
                    dc.DrawEllipse (stitch, null, new Point (20 + rnd.NextDouble () * 180, 12 + rnd.NextDouble () * 84), 1.1, 1.1);
                dc.DrawGeometry (null, P ("#3C2818", 2.0), G ("M112,12 C184,14 204,42 198,62 M100,93 C140,94 170,88 192,76"));
                dc.Pop ();
                dc.DrawGeometry (Lin ("#5A3F28", "#2F1F13", 90), null, G ("M68,80 C76,66 90,58 108,54 C106,82 100,94 96,100 C82,100 70,95 68,80 Z"));
                dc.DrawEllipse (Rad ("#8C6A47", "#4A3322", 0.35, 0.30), null, new Point (114, 16), 7, 6);
            });

            Add (sprites, "scarf-amber", 240, 186, dc => Scarf (dc, "#E3A43A", "#9C6517", "#7A3E1D"));

            Add (sprites, "lantern", 90, 150, dc =>
            {
                // Drawn back to front: handle, top cap, glass body, flame, frame bars, base cap
                // and rim.
                dc.DrawGeometry (null, P ("#6E5523", 3.4), G ("M45,18 a24,24 0 0,1 24,24"));
                dc.DrawGeometry (Lin ("#E8C46A", "#9A7425", 90), null,
                    G ("M18,42 L37,40 L38,16 a8,8 0 0,1 8,8 L53,40 L72,42 Z"));
                dc.DrawRoundedRectangle (Rad ("#FFF6C8", "#F2A43A", 0.5, 0.55), null, new Rect (20, 40, 50, 72), 6, 6);
                dc.DrawEllipse (Rad ("#FFFFFF", "#FFC24A", 0.5, 0.6), null, new Point (45, 82), 7, 12);
                var frame = P ("#8C6A2A", 3.0);
                dc.DrawLine (frame, new Point (21, 40), new Point (21, 112));
                dc.DrawLine (frame, new Point (69, 40), new Point (69, 112));
                dc.DrawLine (frame, new Point (45, 40), new Point (45, 62));
                dc.DrawGeometry (Lin ("#E8C46A", "#8C6A2A", 90), null,
                    G ("M18,112 L37,110 L37,134 a8,8 0 0,0 16,0 L53,110 L72,112 Z"));
                dc.DrawEllipse (Lin ("#D9B458", "#8C6A2A", 90), null, new Point (45, 130), 20, 6);
            });

            Add (sprites, "tophat", 200, 232, dc =>
            {
                // The angle 0 makes Lin3 run the cloth gradient left to right.
                Brush cloth = Lin3 ("#3B3D48", "#15161C", "#2C2E37", 0);
                dc.DrawGeometry (cloth, null, G ("M55,29 L60,170 L140,170 L145,29 Z"));
                dc.DrawEllipse (Lin ("#33353F", "#1B1C22", 90), null, new Point (100, 32), 48, 11);
                dc.DrawGeometry (Lin3 ("#D3203B", "#8E0A20", "#C21733", 0), null, G ("M58,118 L143,118 L144,166 L56,166 Z"));
                dc.DrawGeometry (Faint ("#FFFFFF", 0.10), null, G ("M98,26 L105,172"));
                dc.DrawEllipse (Lin ("#262730", "#08080B", 90), null, new Point (100, 202), 98, 21);
                dc.DrawEllipse (Lin ("#1A1B21", "#0D0D11", 90), null, new Point (100, 198), 70, 12);
                dc.DrawGeometry (Lin ("#3FA34D", "#1D5E26", 90), P ("#174D1F", 1.2),
                    G ("M58,166 C44,150 30,152 24,160 C34,162 32,172 40,176 C46,170 54,172 58,166 Z"));
                dc.DrawGeometry (Lin ("#3FA34D", "#1D5E26", 90), P ("#174D1F", 1.2),
                    G ("M62,166 C70,148 86,146 94,152 C84,156 88,166 80,172 C74,166 66,170 62,166 Z"));
                // Each berry gets a white highlight 2 units up and to the left of its centre.
                foreach (Point b in new[] { new Point (56, 170), new Point (64, 176), new Point (66, 165) })
                {
                    dc.DrawEllipse (Rad ("#FF6B6B", "#B3121F", 0.35, 0.30), null, b, 6, 6);
                    dc.DrawEllipse (System.Windows.Media.Brushes.White, null, new Point (b.X - 2, b.Y - 2), 1.4, 1.4);
                }
            });

            Add (sprites, "bowtie", 140, 70, dc =>
            {
                Brush satin = Lin3 ("#E2283F", "#9B0F24", "#D41E36", 90);
                dc.DrawGeometry (satin, P ("#6E0A18", 1.4), G ("M70,40 C88,24 112,24 128,38 C112,46 88,46 70,40 Z"));
                dc.DrawGeometry (satin, P ("#6E0A18", 1.4), G ("M70,40 C52,24 28,24 12,40 C28,52 52,52 70,40 Z"));
                dc.DrawRoundedRectangle (Lin ("#F0344C", "#A3122A", 90), P ("#6E0A18", 1.2), new Rect (58, 22, 24, 26), 6, 6);
            });

            // The gold button uses Button with the four holes drawn in the rim colour.
            Add (sprites, "btn-gold", 40, 40, dc => Button (dc, Rad ("#FFF2B3", "#C9921E", 0.35, 0.30), "#8A6113", true));
            Add (sprites, "note", 56, 76, dc =>
            {
                Brush shell = Rad ("#FFF0A8", "#D4A020", 0.35, 0.30);
                // Rotates about the head's own centre at 17,58, so it tilts in place. The Pop
                // comes before the stem, which stays upright.
                dc.PushTransform (new RotateTransform (-22, 17, 58));
                dc.DrawEllipse (shell, P ("#9C7414", 1.4), new Point (17, 58), 13, 9);
                dc.Pop ();
                dc.DrawLine (P ("#C99520", 4.0), new Point (28, 55), new Point (28, 10));
                dc.DrawGeometry (shell, null, G ("M28,4 L39,8 L34,20 L22,17 Z"));
            });
            Add (sprites, "crown", 220, 140, dc =>
            {
                Brush flute = Lin ("#F4FBFF", "#8ED3FA", 90);
                Pen rim = P ("#5FA8D6", 1.6);
                foreach (string spire in new[] {
                    "M30,96 L40,46 L58,94 Z",
                    "M62,92 L80,24 L100,90 Z",
                    "M92,90 L110,6 L128,90 Z",
                    "M120,90 L140,24 L158,92 Z",
                    "M162,94 L180,46 L190,96 Z" })
                {
                    // All five spires share the frozen fill and rim pen. The band drawn afterwards
                    // covers their bases.
                    dc.DrawGeometry (flute, rim, G (spire));
                }
                foreach (string crease in new[] { "M80,30 L84,82", "M110,12 L113,82", "M140,30 L136,82" })
                    dc.DrawGeometry (null, P ("#FFFFFF", 2.0), G (crease));
                dc.DrawGeometry (Lin3 ("#E9F5FF", "#9CC4E4", "#DCEEFF", 0), rim,
                    G ("M22,96 L198,96 L186,126 L34,126 Z"));
                // The middle jewel sits 2 units lower than the outer two.
                foreach (int jewel in new[] { 56, 110, 164 })
                    dc.DrawEllipse (Rad ("#B9F0FF", "#1E88E5", 0.35, 0.30), P ("#FFFFFF", 1.0),
                        new Point (jewel, jewel == 110 ? 112 : 110), 7, 7);
            });

            Add (sprites, "cape", 260, 250, dc =>
            {
                Brush navy = Lin3 ("#2848A8", "#132A6B", "#22409A", 0);
                // The same outline path is filled here and stroked again below, so the light
                // border sits on top of the inner sheen.
                dc.DrawGeometry (navy, null, G ("M8,86 C90,100 168,100 252,86 C254,214 194,250 130,250 C66,250 6,214 8,86 Z"));
                dc.DrawGeometry (Faint ("#3E63C9", 0.55), null, G ("M28,92 C98,106 166,106 232,92 C232,118 180,140 130,140 C80,140 28,118 28,92 Z"));
                dc.DrawGeometry (null, P ("#E6EEFF", 3.2),
                    G ("M8,86 C90,100 168,100 252,86 C254,214 194,250 130,250 C66,250 6,214 8,86 Z"));
                var snow = P ("#C9D8F2", 1.6);
                foreach (Point f in new[] { new Point (60, 200), new Point (130, 214), new Point (200, 198),
                    new Point (96, 150), new Point (168, 148) })
                {
                    // Three lines through each centre at 0, 60 and 120 degrees give a six-pointed
                    // star 16 units across.
                    for (int arm = 0; arm < 3; arm++)
                    {
                        double a = arm * Math.PI / 3;
                        dc.DrawLine (snow, new Point (f.X - Math.Cos (a) * 8, f.Y - Math.Sin (a) * 8),
                            new Point (f.X + Math.Cos (a) * 8, f.Y + Math.Sin (a) * 8));
                    }
                }
            });

            Add (sprites, "fur", 220, 80, dc =>
            {
                Brush ermine = Rad ("#FFFFFF", "#DCE3EE", 0.40, 0.30);
                for (int i = 0; i < 12; i++)
                    dc.DrawEllipse (ermine, null, new Point (18 + i * 16.5, 40 + Math.Sin (i * 0.9) * 3), 17, 19);
                var spot = new SolidColorBrush (C ("#1E1E26"));
                foreach (int x in new[] { 40, 86, 134, 180 })
                    dc.DrawGeometry (spot, null, G ("M" + x + ",38 l-3,9 l3,-3 l3,3 Z"));
                dc.DrawEllipse (Rad ("#FFF2B3", "#C9921E", 0.35, 0.30), P ("#8A6113", 1.4), new Point (110, 44), 11, 11);
                dc.DrawEllipse (Rad ("#B9F0FF", "#1E88E5", 0.35, 0.30), null, new Point (110, 44), 5.5, 5.5);
            });

            Add (sprites, "staff", 70, 300, dc =>
            {
                dc.DrawLine (P (Lin ("#F2F6FF", "#8B9BB8", 0), 7.0), new Point (35, 72), new Point (35, 296));
                dc.DrawEllipse (Lin ("#DCE6F7", "#7F8FAE", 90), null, new Point (35, 72), 9, 6);
                dc.DrawEllipse (Rad ("#E8FBFF", "#7FD3FF", 0.5, 0.5), null, new Point (35, 38), 30, 30);
                var ray = P ("#FFFFFF", 3.2);
                // Six rays 60 degrees apart, 24 long. Each has two barbs turned 0.7 radians either
                // way from a point 15 along the ray.
                for (int i = 0; i < 6; i++)
                {
                    double a = i * Math.PI / 3;
                    double ex = 35 + Math.Cos (a) * 24, ey = 38 + Math.Sin (a) * 24;
                    dc.DrawLine (ray, new Point (35, 38), new Point (ex, ey));
                    double fx = 35 + Math.Cos (a) * 15, fy = 38 + Math.Sin (a) * 15;
                    dc.DrawLine (P ("#FFFFFF", 2.0), new Point (fx, fy), new Point (fx + Math.Cos (a + 0.7) * 7, fy + Math.Sin (a + 0.7) * 7));
                    dc.DrawLine (P ("#FFFFFF", 2.0), new Point (fx, fy), new Point (fx + Math.Cos (a - 0.7) * 7, fy + Math.Sin (a - 0.7) * 7));
                }
            });

            Add (sprites, "flake", 60, 60, dc =>
            {
                var ray = P ("#F4FBFF", 3.4);
                var arm = P ("#CFEFFF", 2.2);
                // Same scheme as the staff's head at a smaller size, with barbs 8 long at ±0.8
                // radians.
                for (int i = 0; i < 6; i++)
                {
                    double a = i * Math.PI / 3;
                    dc.DrawLine (ray, new Point (30, 30), new Point (30 + Math.Cos (a) * 26, 30 + Math.Sin (a) * 26));
                    double fx = 30 + Math.Cos (a) * 16, fy = 30 + Math.Sin (a) * 16;
                    dc.DrawLine (arm, new Point (fx, fy), new Point (fx + Math.Cos (a + 0.8) * 8, fy + Math.Sin (a + 0.8) * 8));
                    dc.DrawLine (arm, new Point (fx, fy), new Point (fx + Math.Cos (a - 0.8) * 8, fy + Math.Sin (a - 0.8) * 8));
                }
                dc.DrawEllipse (System.Windows.Media.Brushes.White, null, new Point (30, 30), 4, 4);
            });
            Add (sprites, "btn-ice", 40, 40, dc =>
            {
                dc.DrawGeometry (Rad ("#F2FCFF", "#7CC7F0", 0.35, 0.30), P ("#4C9BD0", 1.6),
                    G ("M20,2 L24,16 Q20,20 26,24 L38,24 L38,16 Q28,20 24,16 L20,2  Z"));
                dc.DrawLine (P ("#FFFFFF", 1.6), new Point (14, 12), new Point (20, 8));
            });
            // A plain ellipse, with no rim or holes.
            Add (sprites, "btn-coal", 40, 40, dc =>
                dc.DrawEllipse (Rad ("#5C6168", "#161D25", 0.35, 0.30),
                    null, new Point (20, 20), 15, 16));
        }

        /// <summary>
        /// One rendered picture per keepsake key, built on first request.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> previews =
            new Dictionary<string, BitmapSource> ();

        internal static BitmapSource Preview (string sku)
        {
            // Null or unknown keys return null and are not cached.
            if (sku == null || !Handles (sku)) return null;
            BitmapSource found;
            if (previews.TryGetValue (sku, out found)) return found;
            // Radius 54 yields a 300×340 picture. Later calls return the same frozen bitmap.
            found = Snap (sku, 54);
            previews[sku] = found;
            return found;
        }

        // Render a keepsake on a ball into a transparent, premultiplied alpha bitmap.
        private static BitmapSource Snap (string sku, double radius)
        {
            // Size scales from 300×340 at radius 54. For radius 70 this gives 389×441, and for 88
            // it gives 489×554.
            int width = (int) Math.Round (300 * radius / 54), height = (int) Math.Round (340 * radius / 54);
            var frame = new SnowView (new System.Drawing.Rectangle (0, 0, width, height));
            Winter world = frame.World;
            // The scene's World is reset and configured before the single ball is added.
            world.Accumulate = false;
            world.Clear ();
            world.Flakes.Clear ();
            world.WinterSkin = true;
            world.OutfitSku = sku;
            var ball = Ball.Three (radius);
            ball.X = width * 0.5;
            // The ball's centre sits radius plus 6 pixels above the bottom, so its lowest point is
            // 6 pixels up. Cover relies on that 6 when it places each snap.
            ball.Y = height - 6 - radius;
            world.Balls.Add (ball);
            frame.Present ();
            // The frame is not hosted in a window, so it needs Measure, Arrange and UpdateLayout
            // to get a laid-out size before RenderTargetBitmap can capture it.
            frame.Measure (new Size (width, height));
            frame.Arrange (new Rect (0, 0, width, height));
            frame.UpdateLayout ();
            var image = new RenderTargetBitmap (width, height, 96, 96, PixelFormats.Pbgra32);
            image.Render (frame);
            image.Freeze ();
            // The frozen bitmap already holds the rendered pixels, so the frame's Backend is
            // disposed before returning.
            frame.Backend.Dispose ();
            return image;
        }
        #region login cover art

        /// <summary>
        /// Set once by Cover and returned on every later call.
        /// </summary>
        private static BitmapSource cover;

        // Three looks together, the Warm Neighbor forward. Built once, cropped to its painting.
        internal static BitmapSource Cover ()
        {
            if (cover != null) return cover;

            var visual = new DrawingVisual ();
            using (DrawingContext dc = visual.RenderOpen ())
            {
                // Stops fade to zero alpha at the rim, so the 780×104 ellipse centred at 500,558
                // has no hard edge.
                var groundGlow = new RadialGradientBrush { GradientOrigin = new Point (0.5, 0.35),
                    Center = new Point (0.5, 0.5), RadiusX = 0.5, RadiusY = 0.5 };
                groundGlow.GradientStops.Add (new GradientStop (Color.FromArgb (255, 255, 255, 255), 0));
                groundGlow.GradientStops.Add (new GradientStop (Color.FromArgb (235, 226, 236, 248), 0.55));
                groundGlow.GradientStops.Add (new GradientStop (Color.FromArgb (0, 190, 208, 232), 1));
                groundGlow.Freeze ();
                dc.DrawEllipse (groundGlow, null, new Point (500, 558), 390, 52);

                // The looks are drawn in order Base, Maestro, Neighbor. The larger Neighbor, at
                // radius 88, comes last and overlaps the two side figures.
                foreach (var d in new[] { new { Sku = Base, R = 70.0, X = 310.0, Y = 534.0 },
                    new { Sku = Maestro, R = 70.0, X = 690.0, Y = 534.0 },
                    new { Sku = Neighbor, R = 88.0, X = 500.0, Y = 550.0 } })
                {
                    // A flat shadow 1.02R wide and 0.16R tall, 2 units below the ground line. It
                    // is drawn before the figure so the figure covers it.
                    dc.DrawEllipse (Faint ("#5D7FA8", 0.38), null,
                        new Point (d.X, d.Y + 2), d.R * 1.02, d.R * 0.16);
                    BitmapSource look = Snap (d.Sku, d.R);
                    // Each snap is centred on d.X with its top at d.Y minus (height minus 6). Its
                    // row height−6, where the ball's lowest point is, lands on d.Y. For Neighbor,
                    // 550−548 puts the top at 2.
                    dc.DrawImage (look, new Rect (d.X - look.PixelWidth / 2.0,
                        d.Y - (look.PixelHeight - 6), look.PixelWidth, look.PixelHeight));
                }

                // A few flakes in the wash.
                Brush flake = Faint ("#FFFFFF", 0.92);
                foreach (Point f in new[] { new Point (170, 510), new Point (820, 480),
                    new Point (395, 250), new Point (592, 300) })
                {
                    // Flakes higher than y 350 are drawn smaller, 9 instead of 12.
                    double s = f.Y < 350 ? 9 : 12;
                    // Four quadratic curves whose control points all sit at the centre join the
                    // tips at ±s. That gives a four-pointed star with concave sides.
                    dc.DrawGeometry (flake, null, G ("M" + N (f.X) + "," + N (f.Y - s) + " Q" + N (f.X) + "," + N (f.Y) + " " + N (f.X + s) + "," + N (f.Y) + " Q" + N (f.X) + "," + N (f.Y) + " " + N (f.X) + "," + N (f.Y + s) + " Q" + N (f.X) + "," + N (f.Y) + " " + N (f.X - s) + "," + N (f.Y) + " Q" + N (f.X) + "," + N (f.Y) + " " + N (f.X) + "," + N (f.Y - s) + " Z"));
                }
            }

            // Anything drawn beyond the 1000×620 canvas is clipped, and the empty margins are
            // removed by Trim.
            const int width = 1000, height = 620;
            var image = new RenderTargetBitmap (width, height, 96, 96, PixelFormats.Pbgra32);
            image.Render (visual);
            image.Freeze ();
            // Cropped with 6 pixels of padding and cached before it is returned.
            return cover = Trim (image, 6);
        }

        // The picture's alpha bounds, padded.
        internal static BitmapSource Trim (BitmapSource source, int pad)
        {
            // Four bytes per pixel with alpha at offset 3 matches the Pbgra32 bitmaps built in
            // this class.
            int w = source.PixelWidth, h = source.PixelHeight, stride = w * 4;
            var pixels = new byte[stride * h];
            source.CopyPixels (pixels, stride, 0);
            int minX = w, minY = h, maxX = -1, maxY = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (pixels[y * stride + x * 4 + 3] > 8)
                    {
                        if (x < minX) minX = x; if (x > maxX) maxX = x;
                        if (y < minY) minY = y; if (y > maxY) maxY = y;
                    }
            // A fully transparent picture leaves maxX at −1 and is returned uncropped.
            if (maxX < 0) return source;
            // Padding is clamped to the image. For opaque columns 100 to 899 and pad 6, the crop
            // spans 94 to 905, 812 pixels wide.
            minX = Math.Max (0, minX - pad); minY = Math.Max (0, minY - pad);
            maxX = Math.Min (w - 1, maxX + pad); maxY = Math.Min (h - 1, maxY + pad);
            // The +1 turns the inclusive max edges into a width and height.
            var cropped = new CroppedBitmap (source, new Int32Rect (minX, minY, maxX - minX + 1, maxY - minY + 1));
            cropped.Freeze ();
            return cropped;
        }

        #endregion
    }
}
