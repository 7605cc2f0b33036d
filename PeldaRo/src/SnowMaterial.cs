using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PeldaRo
{
    /// <summary>
    /// The 24 faces of a rolling snowball, 192 pixels square. The grain turns with the ball while the
    /// light stays at the top left: face k carries the light turned back by k·15°, so a face drawn
    /// rotated by k·15°, as kind 10 does, shows it in place.
    /// </summary>
    internal static class SnowMaterial
    {
        internal const int Size = 192, Faces = 24;

        /// <summary>
        /// Value noise in 0..1 on a lattice of the given spacing in pixels.
        /// </summary>
        static double Grain(double x, double y, double spacing, int seed)
        {
            x /= spacing; y /= spacing;
            int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
            double fx = x - ix, fy = y - iy;
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            double a = Hash(ix, iy, seed), b = Hash(ix + 1, iy, seed), c = Hash(ix, iy + 1, seed), d = Hash(ix + 1, iy + 1, seed);
            return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
        }
        static double Hash(int x, int y, int seed)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 144665);
                h = (h ^ (h >> 13)) * 1274126177;
                return (h ^ (h >> 16)) / (double)uint.MaxValue;
            }
        }

        internal static BitmapSource[] Bake()
        {
            var faces = new BitmapSource[Faces];
            const int stride = Size * 4;
            for (int k = 0; k < Faces; k++)
            {
                double angle = k * Math.PI * 2 / Faces, cos = Math.Cos(angle), sin = Math.Sin(angle);
                var pixels = new byte[stride * Size];
                for (int row = 0; row < Size; row++) for (int col = 0; col < Size; col++)
                {
                    double sx = (2 * col + 1.0) / Size - 1, sy = (2 * row + 1.0) / Size - 1, r2 = sx * sx + sy * sy;
                    // About one pixel of soft rim.
                    double coverage = Math.Min(1, (1 - Math.Sqrt(r2)) * Size * .5);
                    if (coverage <= 0) continue;
                    // Where this point of the ball shows on screen once the face is turned by k·15°.
                    double lx = sx * cos - sy * sin, ly = sx * sin + sy * cos;
                    double px = (sx + 1) * Size * .5, py = (sy + 1) * Size * .5;
                    double grain = 10 * (Grain(px, py, 22, 1) - .5) + 6 * (Grain(px, py, 7, 2) - .5);
                    // Sparse bright crystals.
                    if (Hash(col, row, 3) > .994) grain += 9;
                    double shade = 246 + grain - 9 * r2 * r2 - 4.5 * (lx + ly);
                    int i = row * stride + col * 4;
                    // Premultiplied by coverage; blue +2 and green +1 over red for a cool cast.
                    for (int c = 0; c < 3; c++) pixels[i + c] = (byte)(coverage * Math.Max(0, Math.Min(255, shade + 2 - c)));
                    pixels[i + 3] = (byte)(255 * coverage);
                }
                var face = BitmapSource.Create(Size, Size, 96, 96, PixelFormats.Pbgra32, null, pixels, stride);
                face.Freeze();
                faces[k] = face;
            }
            return faces;
        }
    }
}
