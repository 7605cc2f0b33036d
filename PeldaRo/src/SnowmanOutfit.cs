using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PeldaRo
{
    /// <summary>
    /// The base snowman's outfit, cut from the guide picture (winter-snowman.png) into one 384x384
    /// sheet. Source is a part's box in the guide picture, Tile the same part in the sheet at half
    /// size. The guide's middle ball sits at (450, 685) with radius 266 and its head at (458, 389)
    /// with radius 220.
    /// </summary>
    internal static class SnowmanOutfit
    {
        internal sealed class Part
        {
            internal readonly Rect Source, Tile;
            internal Part(double x, double y, double width, double height, double tileX, double tileY)
            {
                Source = new Rect(x, y, width, height);
                Tile = new Rect(tileX, tileY, width / 2, height / 2);
            }
        }

        internal static readonly Part Scarf = new Part(214, 498, 480, 300, 0, 0);
        internal static readonly Part LeftArm = new Part(20, 440, 200, 260, 244, 0);
        internal static readonly Part RightArm = new Part(680, 440, 200, 260, 244, 134);
        internal static readonly Part Head = new Part(338, 300, 310, 190, 0, 154);
        internal static readonly Part Button = new Part(516, 664, 56, 56, 159, 154);

        internal static BitmapSource MakeSheet(BitmapSource guide)
        {
            var visual = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            using (var c = visual.RenderOpen())
                foreach (var part in new[] { Scarf, LeftArm, RightArm, Head, Button })
                {
                    // The whole guide is drawn scaled so Source lands on Tile, clipped to Tile.
                    double scale = part.Tile.Width / part.Source.Width;
                    c.PushClip(new RectangleGeometry(part.Tile));
                    c.DrawImage(guide, new Rect(part.Tile.X - part.Source.X * scale, part.Tile.Y - part.Source.Y * scale,
                        guide.PixelWidth * scale, guide.PixelHeight * scale));
                    c.Pop();
                }
            var sheet = new RenderTargetBitmap(384, 384, 96, 96, PixelFormats.Pbgra32);
            sheet.Render(visual);
            sheet.Freeze();
            return sheet;
        }
    }
}
