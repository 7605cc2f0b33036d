/*
 * Fills a premultiplied BGRA buffer with a snowman, either by warping a 320x384 source frame onto
 * a three-body world layout or by painting a standalone shaded base sphere. Prepare fits a Mapping
 * between source rows and world rows for the frame's head, middle and base, and sizes the buffer
 * from the resulting bounds. Render then resamples the frame, and FillBodies backs translucent
 * pixels with shaded discs. BaseSphere reuses the same buffer and clears lastAction, which forces
 * the next Prepare to redraw. Each redraw increments Revision, and Image copies the buffer into a
 * reused WriteableBitmap only when Revision has changed.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PeldaRo
{
    internal sealed class SnowmanBitmap
    {
        /// <summary>
        /// Width*Height*4 bytes in the Pbgra32 layout that Image uploads; reallocated only when the
        /// size changes.
        /// </summary>
        internal byte[] Pixels;
        internal int Width, Height, Revision;
        private WriteableBitmap bitmap;
        /// <summary>
        /// Starts at -1 so the first Image call always uploads.
        /// </summary>
        private int bitmapRevision = -1;
        private SnowmanAction lastAction;
        private int lastFrame = -1;
        private double headRadius, middleRadius, baseRadius, headCenter, middleCenter;
        private Rect bounds;
        private readonly Mapping map = new Mapping();
        private bool onSphere;
        private double sphereButton = -1;
        private SnowmanPerformance sphereClip;

        /// <summary>
        /// A piecewise map between world y and source y with seven knots: top, head center,
        /// head/middle joint, middle center, middle/base joint, base center and ground. It also
        /// keeps each body's horizontal scale and center x, and the band around each joint where
        /// these blend.
        /// </summary>
        private sealed class Mapping
        {
            internal readonly double[] Source = new double[7], World = new double[7],
                Scale = new double[3], Center = new double[3], NeckLo = new double[2], NeckHi = new double[2];
            internal void Set(SnowmanPerformance clip, double[][] points, double h, double m, double hr, double mr, double br)
            {
                var radius = new[] { hr, mr, br };
                for (var i = 0; i < 3; i++)
                {
                    Source[1 + 2 * i] = points[i][1];
                    Center[i] = points[i][0];
                    // Horizontal scale is the world radius divided by the anchor's horizontal
                    // radius.
                    Scale[i] = radius[i] / clip.Anchors[i].Rx;
                }
                // World puts the base center at 0 and the ground at br. The top sits above the
                // head center by the source rows above the head, scaled by hr over the head's
                // vertical radius.
                World[1] = h; World[3] = m; World[5] = 0;
                Source[0] = 0; Source[6] = clip.GroundY;
                World[0] = h - Source[1] * hr / clip.Anchors[0].Ry;
                World[6] = br;
                for (var j = 0; j < 2; j++)
                {
                    var i = 2 + 2 * j;
                    var a = clip.Anchors[j]; var b = clip.Anchors[j + 1];
                    // The starting guess splits the gap between the two centers in proportion to
                    // their vertical radii.
                    var splice = Source[i - 1] + (Source[i + 1] - Source[i - 1]) * a.Ry / (a.Ry + b.Ry);
                    // Newton iteration for the row where both source ellipses have the same
                    // squared half-width, p and q. The derivative is d(p-q)/dy, and each step
                    // stays at least one pixel inside both centers. It stops on a flat derivative,
                    // on a step under .001 or after 16 rounds.
                    for (var k = 0; k < 16; k++)
                    {
                        var u = (splice - Source[i - 1]) / a.Ry;
                        var v = (splice - Source[i + 1]) / b.Ry;
                        var p = a.Rx * a.Rx * (1 - u * u);
                        var q = b.Rx * b.Rx * (1 - v * v);
                        var derivative = -2 * a.Rx * a.Rx * u / a.Ry + 2 * b.Rx * b.Rx * v / b.Ry;
                        if (Math.Abs(derivative) < .001) break;
                        var next = Math.Max(Source[i - 1] + 1, Math.Min(Source[i + 1] - 1, splice - (p - q) / derivative));
                        if (Math.Abs(next - splice) < .001) break;
                        splice = next;
                    }
                    Source[i] = splice;
                    // The blend band reaches 24% of each vertical radius past the joint and stays
                    // between the two centers.
                    NeckLo[j] = Math.Max(Source[i - 1], splice - .24 * a.Ry);
                    NeckHi[j] = Math.Min(Source[i + 1], splice + .24 * b.Ry);
                    var distance = World[i + 1] - World[i - 1];
                    // Distance from the upper center to the line where the two circles meet. For
                    // example, centers 100 apart with radii 40 and 70 give (10000+1600-4900)/200 =
                    // 33.5; the result is clamped to 8%..92% of the gap.
                    var intersection = (distance * distance + radius[j] * radius[j] - radius[j + 1] * radius[j + 1]) / (2 * distance);
                    var spliceY = World[i - 1] + Math.Max(.08 * distance, Math.Min(.92 * distance, intersection));
                    var ratioY = World[i - 1] + distance * (splice - Source[i - 1]) / (Source[i + 1] - Source[i - 1]);
                    // The world joint is 72% the proportional position of the source joint and 28%
                    // the circle intersection.
                    World[i] = Mix(ratioY, spliceY, .28);
                }
            }
            internal void Sample(double y, int segment, out double sy, out double scale, out double center)
            {
                // Linear inside one knot segment; the caller must pass the segment that contains
                // y.
                var t = (y - World[segment]) / (World[segment + 1] - World[segment]);
                sy = Mix(Source[segment], Source[segment + 1], t);
                // Above the middle center the head/middle joint applies, and below it the
                // middle/base joint. Smoothstep across the neck band blends scale and center, so
                // body widths change without a seam.
                var joint = sy < Source[3] ? 0 : 1;
                var blend = Smooth((sy - NeckLo[joint]) / Math.Max(.001, NeckHi[joint] - NeckLo[joint]));
                scale = Mix(Scale[joint], Scale[joint + 1], blend);
                center = Mix(Center[joint], Center[joint + 1], blend);
            }
        }
        private static double Mix(double a, double b, double t) { return a + (b - a) * t; }
        private static double Smooth(double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            return t * t * (3 - 2 * t);
        }
        internal Rect Prepare(SnowmanPerformance clip, SnowmanAction action, int frame, double x, double y,
            double h, double m, double hr, double mr, double br, bool stacked = false)
        {
            // A redraw is skipped when the action instance, frame, stacking and geometry are
            // unchanged: centers within .001 and radii exactly equal. In that case only the placed
            // rectangle is recomputed.
            if (lastAction != action || lastFrame != frame || Math.Abs(h - headCenter) > .001 || Math.Abs(m - middleCenter) > .001 ||
                hr != headRadius || mr != middleRadius || br != baseRadius || stacked != onSphere)
            {
                onSphere = stacked;
                map.Set(clip, action.Centers[frame], h, m, hr, mr, br);
                // Combining the largest scale with the extreme center x widens the bounds to cover
                // every body's source columns 0..320.
                var scale = Math.Max(map.Scale[0], Math.Max(map.Scale[1], map.Scale[2]));
                var left = -scale * Math.Max(map.Center[0], Math.Max(map.Center[1], map.Center[2]));
                var right = scale * (320 - Math.Min(map.Center[0], Math.Min(map.Center[1], map.Center[2])));
                // The source rows below GroundY are scaled by br over the source distance from the
                // base center to the ground.
                var bottom = br + (384 - clip.GroundY) * br / (clip.GroundY - map.Source[5]);
                bounds = new Rect(left, map.World[0], right - left, bottom - map.World[0]);
                // At most 1.75 pixels per world unit and 768 pixels on the longer side. For
                // example, bounds of 200 by 300 give min(1.75, 2.56) = 1.75, so the buffer is 350
                // by 525.
                var resolution = Math.Min(1.75, 768 / Math.Max(bounds.Width, bounds.Height));
                var width = Math.Max(1, (int)Math.Ceiling(bounds.Width * resolution));
                var height = Math.Max(1, (int)Math.Ceiling(bounds.Height * resolution));
                if (width != Width || height != Height)
                {
                    Width = width; Height = height; Pixels = new byte[width * height * 4];
                }
                // FillBodies must run after Render because it only fills the alpha that Render
                // left.
                Render(action.Pixels(frame, clip.Anchors));
                FillBodies(h, m, hr, mr, br, stacked);
                lastAction = action; lastFrame = frame;
                headCenter = h; middleCenter = m; headRadius = hr; middleRadius = mr; baseRadius = br;
                Revision++;
            }
            // Bounds are relative to the snowman origin, so the result is offset by x and y.
            return new Rect(x + bounds.X, y + bounds.Y, bounds.Width, bounds.Height);
        }
        internal Rect BaseSphere(SnowmanPerformance clip, double x, double y, double radius, double button)
        {
            // The buffer is three pixels per unit of radius, clamped to 2..512, while the returned
            // rectangle spans two radii; the bitmap therefore carries up to 1.5 pixels per world
            // unit.
            var size = Math.Max(2, Math.Min(512, (int)Math.Ceiling(radius * 3)));
            // Button size relative to the radius, clamped to .045..0.11; a change of .002 or less
            // reuses the cached sphere.
            var normalButton = Math.Max(.045, Math.Min(.11, button / Math.Max(1, radius)));
            // A null lastAction marks the buffer as holding a sphere drawn for this clip at this
            // size.
            if (lastAction == null && sphereClip == clip && Width == size && Height == size && Math.Abs(normalButton - sphereButton) <= .002)
                return new Rect(x - radius, y - radius, radius * 2, radius * 2);
            sphereButton = normalButton;
            var action = clip.Action(0);
            var pixels = action.Pixels(0, clip.Anchors);
            var middle = clip.Anchors[2];
            var center = action.Centers[0][2];
            Width = Height = size; Pixels = new byte[size * size * 4];
            for (var row = 0; row < size; row++) for (var col = 0; col < size; col++)
            {
                // sx and sy are pixel centers mapped to -1..1; coverage antialiases the rim over
                // about one pixel.
                var sx = (2 * col + 1.0) / size - 1;
                var sy = (2 * row + 1.0) / size - 1;
                var coverage = Math.Min(1, (1 - Math.Sqrt(sx * sx + sy * sy)) * size * .5);
                if (coverage <= 0) continue;
                // Samples a mirrored band below the third anchor's center in frame 0 of action 0,
                // clamped to the 320x384 source.
                var mx = Math.Max(0, Math.Min(319, (int)(center[0] + sx * middle.Rx * .62)));
                var my = Math.Max(0, Math.Min(383, (int)(center[1] + (.08 + Math.Abs(sy) * .62) * middle.Rx)));
                var i = 4 * (320 * my + mx);
                var j = 4 * (size * row + col);
                // Only nearly opaque source pixels with channels 0 and 2 above 185 tint the shade,
                // by their brightness offset from 236; other pixels add nothing.
                var cane = pixels[i + 3] > 240 && Math.Min(pixels[i], pixels[i + 2]) > 185
                    ? (pixels[i] + pixels[i + 1] + pixels[i + 2]) / 3.0 - 236 : 0;
                var r2 = sx * sx + sy * sy;
                // Darkens toward the rim with r to the fourth power and toward the lower right
                // through sx+sy; the tint is limited to -14..+8.
                var phong = 246 + Math.Max(-14, Math.Min(8, cane * .45))
                    - 9 * r2 * r2 - 4.5 * (sx + sy);
                // Channel k gets 2-k added, and each channel is multiplied by coverage so it stays
                // premultiplied.
                for (var k = 0; k < 3; k++) Pixels[j + k] = (byte)(coverage * Math.Min(255, phong + 2 - k));
                Pixels[j + 3] = (byte)(255 * coverage);
            }
            // The two buttons sit on either side of .08 below the center. For example,
            // normalButton .08 gives a spacing of .336, so v is -.088 and .248, and the lower
            // button is 6% smaller.
            var coal = Math.Max(.30, Math.Min(.46, normalButton * 4.2));
            Coal(size, .08 - coal * .5, normalButton);
            Coal(size, .08 + coal * .5, normalButton * .94);
            sphereClip = clip; lastAction = null;
            Revision++; return new Rect(x - radius, y - radius, radius * 2, radius * 2);
        }
        private void Coal(int size, double v, double radius)
        {
            // v is an offset from the center in half-sizes; radius is a fraction of the half-size,
            // but at least 1.2 pixels.
            var center = size * .5; var cx = center; var cy = center * (1 + v);
            var average = Math.Max(1.2, radius * center);
            var left = Math.Max(0, (int)(cx - average - 2));
            var right = Math.Min(size - 1, (int)(cx + average + 2));
            var top = Math.Max(0, (int)(cy - average - 2));
            var bottom = Math.Min(size - 1, (int)(cy + average + 2));
            for (var row = top; row <= bottom; row++) for (var col = left; col <= right; col++)
            {
                var dx = col + .5 - cx; var dy = row + .5 - cy;
                var angle = Math.Atan2(dy, dx);
                // Third and fifth angular harmonics make the radius wobble, so the button is not a
                // perfect circle.
                var orbit = average * (1 + .07 * Math.Sin(3 * angle + .6) + .05 * Math.Sin(5 * angle + 2.1));
                var soft = Math.Sqrt(dx * dx + dy * dy);
                var coverage = Math.Max(0, Math.Min(1, orbit - soft + .5));
                if (coverage <= 0) continue;
                // Pixels outside the sphere stay transparent.
                var i = 4 * (size * row + col); if (Pixels[i + 3] == 0) continue;
                var x = soft / orbit;
                // The rim term brightens the upper-left side toward the button's middle, and the
                // sine term adds fine texture.
                var rim = Math.Max(0, -(dx + dy) / (1.4 * orbit));
                var highlight = 28 + 26 * rim * (1 - x * x) + 6 * Math.Sin(col * 1.7 + row * 2.3);
                // The weight is scaled by the sphere's alpha, so antialiased rim pixels take a
                // proportional share.
                var amount = coverage * Pixels[i + 3] / 255;
                for (var k = 0; k < 3; k++)
                    Pixels[i + k] = (byte)(Pixels[i + k] * (1 - amount) + amount * Math.Max(0, Math.Min(255, highlight + (k == 0 ? 3 : 0))));
            }
        }
        private void Render(byte[] source)
        {
            // Uses 2x2 supersampling when the output is smaller than the source in either
            // direction, otherwise one sample per pixel.
            var sub = Width < 320 || Height < 384 ? 2 : 1;
            var dy = bounds.Height / Height; var dx = bounds.Width / Width;
            // accum sums every sample of one output row per channel. segment only moves forward
            // because rows advance downward.
            var accum = new int[Width * 4]; var segment = 0;
            for (var y = 0; y < Height; y++)
            {
                Array.Clear(accum, 0, accum.Length);
                for (var sample = 0; sample < sub; sample++)
                {
                    var py = bounds.Y + (y + (sample + .5) / sub) * dy;
                    while (segment < 5 && py >= map.World[segment + 1]) segment++;
                    double sy, scale, center;
                    map.Sample(py, segment, out sy, out scale, out center);
                    // Shifts to pixel-center sampling and clamps to the 384 source rows; yf is the
                    // 8-bit row fraction.
                    sy = Math.Max(0, Math.Min(383, sy - .5));
                    var y0 = (int)sy; var y1 = Math.Min(383, y0 + 1);
                    var yf = (int)((sy - y0) * 256);
                    for (var part = 0; part < sub; part++)
                    {
                        // World x maps to source x by dividing by the blended scale and adding the
                        // blended center.
                        var sourceX = (bounds.X + (part + .5) / sub * dx) / scale + center - .5;
                        var step = dx / scale;
                        // Limits the columns to those whose source x lies in 0..319; all other
                        // columns receive no contribution.
                        var firstColumn = Math.Max(0, (int)Math.Ceiling(-sourceX / step));
                        var lastColumn = Math.Min(Width, (int)Math.Floor((319 - sourceX) / step) + 1);
                        sourceX += firstColumn * step;
                        for (var column = firstColumn; column < lastColumn; column++)
                        {
                            var x0 = Math.Max(0, Math.Min(319, (int)sourceX));
                            var x1 = Math.Min(319, x0 + 1);
                            var xf = Math.Max(0, Math.Min(256, (int)((sourceX - x0) * 256)));
                            int i00 = 4 * (320 * y0 + x0), i01 = 4 * (320 * y0 + x1),
                                i10 = 4 * (320 * y1 + x0), i11 = 4 * (320 * y1 + x1);
                            // A sample whose four neighbours all have zero alpha counts as empty.
                            if ((source[i00 + 3] | source[i01 + 3] | source[i10 + 3] | source[i11 + 3]) != 0)
                            {
                                for (var k = 0; k < 4; k++)
                                {
                                    var top = source[i00 + k] * (256 - xf) + source[i01 + k] * xf;
                                    var bottom = source[i10 + k] * (256 - xf) + source[i11 + k] * xf;
                                    // Fixed-point bilinear filter: the two 8-bit weights multiply
                                    // to 2^16, and adding 32768 rounds the shift.
                                    accum[column * 4 + k] += (top * (256 - yf) + bottom * yf + 32768) >> 16;
                                }
                            }
                            sourceX += step;
                        }
                    }
                }
                var divisor = sub * sub;
                var row = y * Width * 4;
                var baseCoverage = 1.0;
                if (onSphere)
                {
                    var centerY = bounds.Y + (y + .5) * dy;
                    var earth = map.World[6];
                    // When stacked, rows fade from 95% to 105% of the ground depth br. For
                    // example, with br 100 a row at 100 gets smoothstep(.5) = .5; all four
                    // channels scale together.
                    baseCoverage = 1 - Smooth((centerY - .95 * earth) / (.10 * earth));
                }
                // Averages the sub squared samples with rounding.
                if (baseCoverage >= 1)
                    for (var color = 0; color < accum.Length; color++)
                        Pixels[row + color] = (byte)((accum[color] + divisor / 2) / divisor);
                else
                    for (var color = 0; color < accum.Length; color++)
                        Pixels[row + color] = (byte)(baseCoverage * ((accum[color] + divisor / 2) / divisor) + .5);
            }
        }
        private void FillBodies(double h, double m, double hr, double mr, double br, bool stacked)
        {
            var dx = bounds.Width / Width; var dy = bounds.Height / Height;
            var center = new[] { h, m, 0.0 }; var radius = new[] { hr, mr, br };
            // The head or middle is filled only when its radius exceeds 92% of the body below it,
            // and the base only when stacked.
            var present = new[] { hr > mr * .92, mr > br * .92, stacked };
            if (!present[0] && !present[1] && !present[2]) return;
            var top = present[0] ? h : present[1] ? m : 0;
            // Scanning starts at the center of the topmost filled body, because only lower halves
            // are painted.
            for (var y = Math.Max(0, (int)((top - bounds.Y) / dy)); y < Height; y++)
            {
                var wy = bounds.Y + (y + .5) * dy;
                for (var x = 0; x < Width; x++)
                {
                    var i = 4 * (y * Width + x); var a = Pixels[i + 3];
                    // Opaque pixels are skipped; for every other pixel, the body with the highest
                    // antialiased coverage wins.
                    if (a == 255) continue;
                    var wx = bounds.X + (x + .5) * dx;
                    double best = 0, bx = 0, by = 0;
                    for (var k = 0; k < 3; k++)
                    {
                        if (!present[k] || wy < center[k]) continue;
                        var nx = wx / radius[k]; var ny = (wy - center[k]) / radius[k];
                        var soft = Math.Sqrt(nx * nx + ny * ny);
                        var coverage = Math.Max(0, Math.Min(1, (1 - soft) * radius[k] / dx + .5));
                        if (coverage > best) { best = coverage; bx = nx; by = ny; }
                    }
                    if (best <= 0) continue;
                    var r2 = bx * bx + by * by;
                    var shade = 246 - 9 * r2 * r2 - 4.5 * (bx + by);
                    // Adds color only into the remaining transparency, so the existing sprite
                    // pixels stay in front.
                    var amount = best * (255 - a) / 255;
                    for (var k = 0; k < 3; k++) Pixels[i + k] = (byte)Math.Min(255, Pixels[i + k] + amount * Math.Min(255, shade + 2 - k));
                    Pixels[i + 3] = (byte)Math.Min(255, a + amount * 255);
                }
            }
        }
        internal BitmapSource Image()
        {
            // Reuses the bitmap while its size matches, and calls WritePixels only when Revision
            // has changed since the last upload.
            if (bitmap == null || bitmap.PixelWidth != Width || bitmap.PixelHeight != Height)
                bitmap = new WriteableBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32, null);
            if (bitmapRevision != Revision)
            {
                bitmap.WritePixels(new Int32Rect(0, 0, Width, Height), Pixels, Width * 4, 0);
                bitmapRevision = Revision;
            }
            return bitmap;
        }
    }
}
