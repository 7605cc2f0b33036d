using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PeldaRo
{
    /// <summary>
    /// A whole animated snowman read from manifest.json, idle.png and gesture.png. Each sheet holds
    /// 320x384 cells, frames row by row. Anchors are the head, middle and base ellipses, Centers
    /// their centers in every frame, and GroundY the sprite row the base stands on.
    /// </summary>
    internal sealed class SnowmanPerformance
    {
        const int CellWidth = 320, CellHeight = 384;
        internal static readonly string[] Names = { "winter.snowman.winter-keeper" };
        /// <summary>
        /// The one performance slot, filled from a downloaded private pack.
        /// </summary>
        internal static SnowmanPerformance Private;

        internal sealed class Anchor
        {
            public double Rx { get; set; }
            public double Ry { get; set; }
        }

        public string Sku { get; set; }
        public double GroundY { get; set; }
        public Anchor[] Anchors { get; set; }
        public SnowmanAction[] Actions { get; set; }

        internal static SnowmanPerformance Get(int index)
        {
            var performance = Private;
            return performance != null && performance.Sku == Names[index] ? performance : null;
        }

        /// <summary>
        /// 0 is the idle loop, 1 the gesture.
        /// </summary>
        internal SnowmanAction Action(int index) { return Actions[index]; }

        internal static SnowmanPerformance Read(string sku, Func<string, Stream> open)
        {
            SnowmanPerformance performance;
            using (var reader = new StreamReader(open("manifest.json")))
                performance = new JavaScriptSerializer().Deserialize<SnowmanPerformance>(reader.ReadToEnd());
            if (performance == null || performance.Sku != sku || performance.GroundY <= 0 || performance.GroundY > CellHeight
                || performance.Anchors == null || performance.Anchors.Length != 3 || performance.Actions == null || performance.Actions.Length != 2
                || Array.Exists(performance.Anchors, a => a == null || a.Rx <= 0 || a.Ry <= 0))
                throw new InvalidDataException("Invalid snowman performance: " + sku);
            string[] sheets = { "idle.png", "gesture.png" };
            for (int i = 0; i < sheets.Length; i++)
            {
                var action = performance.Actions[i];
                // The three centers run from head to base, above the ground, inside the cell.
                if (action == null || action.Frames < 1 || action.Fps < 1 || action.Fps > 120 || action.Centers == null || action.Centers.Length != action.Frames
                    || Array.Exists(action.Centers, c => c == null || c.Length != 3 || Array.Exists(c, p => p == null || p.Length != 2 || p[0] < 0 || p[0] > CellWidth)
                        || c[0][1] <= 0 || c[1][1] <= c[0][1] || c[2][1] <= c[1][1] || performance.GroundY <= c[2][1]))
                    throw new InvalidDataException("Invalid snowman action: " + sku);
                using (var png = open(sheets[i]))
                using (var cached = new MemoryStream())
                {
                    png.CopyTo(cached);
                    cached.Position = 0;
                    var source = new BitmapImage();
                    source.BeginInit();
                    source.CacheOption = BitmapCacheOption.OnLoad;
                    source.StreamSource = cached;
                    source.EndInit();
                    var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
                    converted.Freeze();
                    action.Sheet = converted;
                }
                int columns = action.Sheet.PixelWidth / CellWidth;
                if (columns < 1 || action.Sheet.PixelWidth % CellWidth != 0 || action.Sheet.PixelHeight % CellHeight != 0
                    || columns * (action.Sheet.PixelHeight / CellHeight) < action.Frames)
                    throw new InvalidDataException("Invalid snowman sheet size: " + sku);
            }
            return performance;
        }
    }

    internal sealed class SnowmanAction
    {
        public int Frames { get; set; }
        public int Fps { get; set; }
        /// <summary>
        /// Per frame: the head, middle and base centers as (x, row) in the cell.
        /// </summary>
        public double[][][] Centers { get; set; }
        internal BitmapSource Sheet;
        byte[] pixels;
        int pixelFrame = -1;

        /// <summary>
        /// The frame's cell as premultiplied BGRA, 320 pixels a row. The buffer is reused for the
        /// next frame asked for, so callers read it before asking again.
        /// </summary>
        internal byte[] Pixels(int frame, SnowmanPerformance.Anchor[] anchors)
        {
            if (pixels == null) pixels = new byte[320 * 384 * 4];
            if (pixelFrame != frame)
            {
                int columns = Sheet.PixelWidth / 320;
                Sheet.CopyPixels(new Int32Rect(frame % columns * 320, frame / columns * 384, 320, 384), pixels, 320 * 4, 0);
                pixelFrame = frame;
            }
            return pixels;
        }
    }
}
