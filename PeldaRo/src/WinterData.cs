/*
 * Defines the data shapes for winter market rigs, poses and clips, and the code that loads them
 * into frozen WPF bitmaps. MarketRig's static constructor loads the bundled rigs once, numbers
 * every layer from slot 21 and passes the list to SnowmanKit. PrivateRigArt unpacks a separately
 * supplied archive for one of two known SKUs into a vehicle clip, a snowman performance or a
 * one-rig set of images. Its layer slots are placed after the bundled ones in a block of 12 per
 * SKU. StageClock turns the per-frame rendering event into a Tick raised once per rendered frame
 * while started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PeldaRo
{
    sealed class WinterProgress
    {
        public int streakDays { get; set; }
        public string lastVisitDay { get; set; }
        public string nextDayAt { get; set; }
        public int? nextMilestone { get; set; }
    }

    sealed class StageClock
    {
        public event EventHandler Tick;
        internal bool IsEnabled { get { return running; } }
        TimeSpan lastFrame;
        bool running;

        internal void Start()
        {
            // Start and Stop are idempotent, so the frame handler is never attached twice or
            // removed when absent.
            if (running) return;
            running = true;
            System.Windows.Media.CompositionTarget.Rendering += OnRendering;
        }

        internal void Stop()
        {
            if (!running) return;
            running = false;
            System.Windows.Media.CompositionTarget.Rendering -= OnRendering;
        }

        void OnRendering(object sender, EventArgs e)
        {
            var frame = e as RenderingEventArgs;
            if (frame != null)
            {
                // Rendering can be raised more than once for the same frame; repeats of the same
                // RenderingTime are dropped.
                if (frame.RenderingTime == lastFrame) return;
                lastFrame = frame.RenderingTime;
            }
            var tick = Tick;
            if (tick != null) tick(this, EventArgs.Empty);
        }
    }

    sealed class PrivateRigArt
    {
        internal const int SlotsPerRig = 12;
        internal readonly MarketRig Rig;
        internal readonly PlowClip Clip;
        internal readonly SnowmanPerformance Figure;
        internal readonly BitmapSource Preview;
        internal readonly Dictionary<string, BitmapSource> Images;
        internal static readonly string[] Skus = new[]
        {
            "winter.snowman.winter-keeper",
            "winter.plow.northern-express"
        };

        /// <summary>
        /// Rejects missing, empty or over-3,000,000-byte entries and buffers the entry in memory
        /// before decoding it fully at load. The pixels are copied as premultiplied BGRA into a new
        /// 96 DPI bitmap and frozen. The result no longer depends on the stream or the file's own
        /// DPI and can be shared across threads.
        /// </summary>
        static BitmapSource ReadImage(System.IO.Compression.ZipArchive archive, string name)
        {
            var entry = archive.GetEntry(name);
            if (entry == null || entry.Length < 1 || entry.Length > 3000000L)
                throw new InvalidDataException("Private market image");
            using (var source = entry.Open())
            using (var cached = new MemoryStream((int)entry.Length))
            {
                source.CopyTo(cached);
                cached.Position = 0;
                var decode = new BitmapImage();
                decode.BeginInit();
                decode.CacheOption = BitmapCacheOption.OnLoad;
                decode.StreamSource = cached;
                decode.EndInit();
                var premultiplied = new FormatConvertedBitmap(decode, PixelFormats.Pbgra32, null, 0);
                var stride = premultiplied.PixelWidth * 4;
                var pixels = new byte[stride * premultiplied.PixelHeight];
                premultiplied.CopyPixels(pixels, stride, 0);
                var image = BitmapSource.Create(premultiplied.PixelWidth,
                    premultiplied.PixelHeight, 96, 96, PixelFormats.Pbgra32,
                    null, pixels, stride);
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// The layout is chosen in order. The plow SKU always reads a clip; otherwise an archive
        /// with idle.png and gesture.png is a snowman performance. Anything else must hold a
        /// rigs.json with exactly one rig for this SKU and at most 12 layers. Only the fields of
        /// the chosen layout are set.
        /// </summary>
        internal PrivateRigArt(string sku, byte[] verified)
        {
            var index = Array.IndexOf(Skus, sku);
            if (index < 0) throw new InvalidDataException("Private market SKU");
            using (var stream = new MemoryStream(verified, false))
            using (var archive = new System.IO.Compression.ZipArchive(stream,
                System.IO.Compression.ZipArchiveMode.Read))
            {
                if (sku == "winter.plow.northern-express")
                {
                    var clipManifest = archive.GetEntry("manifest.json");
                    var sheet = archive.GetEntry("ride.png");
                    // The manifest is capped at 16,000 bytes and the sheet at 16,000,000; the
                    // sheet is copied to memory before PlowClip.Read receives it.
                    if (clipManifest == null || clipManifest.Length > 16000L
                        || sheet == null || sheet.Length < 1 || sheet.Length > 16000000L)
                        throw new InvalidDataException("Private vehicle clip");
                    using (var json = clipManifest.Open())
                    using (var shared = sheet.Open())
                    using (var cached = new MemoryStream((int)sheet.Length))
                    {
                        shared.CopyTo(cached);
                        cached.Position = 0;
                        Clip = PlowClip.Read(sku, json, cached);
                    }
                    Preview = ReadImage(archive, "preview.png");
                    return;
                }
                if (archive.GetEntry("idle.png") != null && archive.GetEntry("gesture.png") != null)
                {
                    Figure = SnowmanPerformance.Read(sku, name =>
                    {
                        // Each sheet the reader asks for by name is checked for presence and a
                        // size of 1 to 12,000,000 bytes before its stream is returned.
                        var sourceEntry = archive.GetEntry(name);
                        if (sourceEntry == null || sourceEntry.Length <= 0L || sourceEntry.Length > 12000000L)
                            throw new InvalidDataException("Private snowman sheet");
                        return sourceEntry.Open();
                    });
                    Preview = ReadImage(archive, "neutral.png");
                    return;
                }
                var manifest = archive.GetEntry("rigs.json");
                if (manifest == null || manifest.Length > 8000000L)
                    throw new InvalidDataException("Private rig manifest");
                using (var descriptor = new StreamReader(manifest.Open()))
                {
                    var rigs = new JavaScriptSerializer{ MaxJsonLength = 8000000 }
                        .Deserialize<MarketRig[]>(descriptor.ReadToEnd());
                    if (rigs.Length != 1 || rigs[0].Sku != sku || rigs[0].Layers.Count > SlotsPerRig)
                        throw new InvalidDataException("Private rig identity");
                    Rig = rigs[0];
                }
                Preview = ReadImage(archive, sku + "-preview.png");
                Images = new Dictionary<string, BitmapSource>();
                // Private layers take slots after all bundled sprites, in a block of 12 chosen by
                // the SKU's position in Skus. With 30 bundled sprites, an SKU at index 1 starts at
                // 21 + 30 + 12 = 63, and its layers take 63, 64, 65 in dictionary order. The
                // 12-layer cap keeps the blocks from overlapping.
                var start = 21 + MarketRig.Sprites.Count
                    + (index * SlotsPerRig);
                foreach (var layer in Rig.Layers.Values)
                {
                    layer.Slot = start + Images.Count;
                    // Add throws if two layers name the same file.
                    Images.Add(layer.File, ReadImage(archive, layer.File));
                }
            }
        }
    }

    sealed class MarketPosePart
    {
        public string Part { get; set; }
        public double[] Point { get; set; }
        public double[] Anchor { get; set; }
        public double Width { get; set; }
        public double Angle { get; set; }
        public double ScaleY { get; set; }
        public string RotationMode { get; set; }
        public double WheelAngleDegrees { get; set; }

        public MarketPosePart()
        {
            // These defaults hold when the data leaves the values unset: unscaled height and a
            // centered anchor.
            ScaleY = 1;
            Anchor = new[] { 0.5, 0.5 };
        }
    }

    sealed class MarketRigPose
    {
        public MarketPosePart[] Layers { get; set; }
        public double[][] Spheres { get; set; }
        public double[][] DecorativeSnow { get; set; }
        public double[][] DrawbarEndpoints { get; set; }
        public double BeaconAlpha { get; set; }
        public double TrackPhase { get; set; }
        public double WheelAngleDegrees { get; set; }
    }

    sealed class MarketRigClip
    {
        public MarketRigPose[] Poses { get; set; }
    }

    sealed class MarketRigLayer
    {
        public string File { get; set; }
        public double Aspect { get; set; }
        /// <summary>
        /// Not read from the data; Slot is assigned in code by MarketRig's static constructor or
        /// PrivateRigArt.
        /// </summary>
        internal int Slot;
        internal BitmapSource Image;
    }

    sealed class MarketRig
    {
        public string Sku { get; set; }
        public double[] Ground { get; set; }
        public string Facing { get; set; }
        public int Fps { get; set; }
        public Dictionary<string, MarketRigLayer> Layers { get; set; }
        public Dictionary<string, MarketRigClip> Clips { get; set; }
        internal static readonly Dictionary<string, MarketRig> All;
        internal static readonly List<MarketRigLayer> Sprites = new List<MarketRigLayer>();

        static MarketRig()
        {
            var stream = Studio.Asset("market-rig/rigs.json");
            // Without the bundled asset no rigs are known and no slots are numbered, but
            // SnowmanKit is still given the empty list.
            if (stream == null) All = new Dictionary<string, MarketRig>();
            else
            {
                using (stream)
                using (var reader = new StreamReader(stream))
                {
                    var serializer = new JavaScriptSerializer{ MaxJsonLength = 8000000 };
                    var rigs = serializer.Deserialize<MarketRig[]>(reader.ReadToEnd());
                    // ToDictionary throws on a repeated SKU, which makes the type's initialization
                    // fail.
                    All = System.Linq.Enumerable.ToDictionary(rigs, r => r.Sku);
                }
            }
            foreach (var rig in All.Values)
                foreach (var pair in rig.Layers)
                {
                    var layer = pair.Value;
                    // Numbered consecutively from 21 in rig and layer enumeration order;
                    // PrivateRigArt places its own slots after Sprites.Count.
                    layer.Slot = 21 + Sprites.Count;
                    Sprites.Add(layer);
                }
            SnowmanKit.Register(Sprites);
        }

        internal static MarketRig Get(string sku)
        {
            MarketRig rig;
            // Returns null for a null or unknown SKU.
            return sku != null && All.TryGetValue(sku, out rig) ? rig : null;
        }
    }
}
