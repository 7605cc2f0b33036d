/*
 * Drives an animated desktop character and its props: it reads JSON manifests and sprite sheets
 * from the packaged assets, cuts and caches frames, and rebuilds a back-to-front list of
 * transformed paint layers on every Update. When two clips overlap, their poses are mixed into one
 * offscreen bitmap, the actor is lifted onto a sampled surface, and clicks are hit-tested per
 * pixel through the stacked layers. Draw and hit-testing only read the layers left by the last
 * Update. A separate clock raises a Tick on the creating dispatcher about 30 times a second, using
 * a high-resolution waitable timer where the kernel allows it and a threading timer otherwise.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace PeldaRo
{
    /// <summary>
    /// Error carrying an HTTP status and a code string, which also becomes the exception message,
    /// plus a retry-after value that defaults to 0.
    /// </summary>
    internal sealed class PipHttpError : Exception
    {
        internal readonly int Status;
        internal readonly string Code;
        internal readonly int RetryAfter;
        internal PipHttpError(int status, string code, int retryAfter = 0) : base(code)
        {
            Status = status;
            Code = code;
            RetryAfter = retryAfter;
        }
    }

    /// <summary>
    /// Cryptographic failure with a reason text and an optional inner cause.
    /// </summary>
    internal sealed class PipDeviceKeyError : CryptographicException
    {
        internal PipDeviceKeyError(string reason, Exception cause = null) : base(reason, cause) { }
    }

    /// <summary>
    /// Mutable state bag with no behaviour; every field starts as null, zero or false, except
    /// Cards, which starts as an empty array.
    /// </summary>
    internal sealed class PipSession
    {
        public string Account; public string Access, Refresh, Installation, Device;
        public string Token, MeasurementFirst, MeasurementSeen;
        public long AccessUntil;
        public long ServerAnchor;
        public long HighWater, Revision;
        public string[] Cards = new string[0];
        public string VisitDay, PreviousVisit;
        public string ClaimId, ClaimDay, ClaimKey;
        public string ClaimDeadline;
        public int ClaimVisit;
        public byte[] Secret;
        public bool DeviceDetached;
        public bool Unlicensed;
        public string TrialStatus;
        public long TrialEndsTicks;
        public string DeviceProblem;
        public string PlanCode;
        public int Visits;
        public MarketSnapshot Market;
        public string MarketScope;
        public string LastShownWinterDay;
    }

    /// <summary>
    /// Shapes filled by JavaScriptSerializer from the manifests; the property names mirror the
    /// manifest keys.
    /// </summary>
    internal sealed class PipAnchor { public double x { get; set; } public double y { get; set; } }
    internal sealed class PipContact
    {
        public PipAnchor left { get; set; }
        public PipAnchor right { get; set; }
        public PipAnchor belly { get; set; }
        public PipAnchor grip { get; set; }
        public PipAnchor otherGrip { get; set; }
        public string support { get; set; }
    }
    /// <summary>
    /// One animation clip: a sheet image cut into frames on a grid of the given column count,
    /// played at fps, optionally looping, with an optional contact entry per frame index.
    /// </summary>
    internal sealed class PipStrip
    {
        public string image { get; set; }
        public int frames { get; set; }
        public double fps { get; set; }
        public int columns { get; set; }
        public bool loop { get; set; }
        public PipContact[] contacts { get; set; }
    }
    /// <summary>
    /// Atlas settings shared by every clip: the cell size used to cut each sheet, the actor's
    /// reference anchor, and a pixel ratio that divides ActorScale.
    /// </summary>
    internal sealed class PipAtlasIndex
    {
        public double assetPixelRatio { get; set; }
        public int frameWidth { get; set; }
        public int frameHeight { get; set; }
        public PipAnchor anchor { get; set; }
        public Dictionary<string, PipStrip> clips { get; set; }
    }

    internal sealed class PipObjectArt
    {
        public string image { get; set; }
        public PipAnchor anchor { get; set; }
        public PipAnchor ground { get; set; }
        public PipTurns turns { get; set; }
    }
    /// <summary>
    /// Grid of pre-rendered rotation cells used for the snowball prop.
    /// </summary>
    internal sealed class PipTurns
    {
        public string image { get; set; }
        public int frames { get; set; }
        public int columns { get; set; }
        public int cellWidth { get; set; }
        public int cellHeight { get; set; }
    }
    internal sealed class PipObjectIndex { public Dictionary<string, PipObjectArt> props { get; set; } }

    /// <summary>A cut sprite with a world transform, ready to paint or hit-test.</summary>
    internal sealed class PipPaintLayer
    {
        internal BitmapSource Image;
        internal Matrix Transform;
        internal double Alpha;
        internal bool Clickable, Gift, Stationary;
        /// <summary>
        /// Axis-aligned box around the whole image after its transform, used to grow the composer's
        /// Bounds.
        /// </summary>
        internal Rect Bounds { get { return Rect.Transform(new Rect(0, 0, Image.PixelWidth, Image.PixelHeight), Transform); } }
        /// <summary>
        /// Maps a world point back into image pixels through the inverse transform and returns that
        /// pixel's alpha times the layer alpha. For example, an alpha byte of 128 on a layer at 0.5
        /// gives about 0.25. Returns 0 for nearly invisible layers, non-invertible transforms and
        /// points outside the image; byte 3 is alpha because every bitmap here is Pbgra32.
        /// </summary>
        internal double PixelAlpha(double x, double y)
        {
            if (Alpha < 0.002 || !Transform.HasInverse) return 0;
            Matrix inverse = Transform; inverse.Invert();
            Point local = inverse.Transform(new Point(x, y));
            if (local.X < 0 || local.Y < 0 || local.X >= Image.PixelWidth || local.Y >= Image.PixelHeight) return 0;
            byte[] pixel = new byte[4];
            Image.CopyPixels(new Int32Rect((int)local.X, (int)local.Y, 1, 1), pixel, 4, 0);
            return (pixel[3] / 255.0) * Alpha;
        }
    }

    /// <summary>Composes the desktop actor, its props and effects into paint
    /// layers and hit-tests clicks against them.</summary>
    internal sealed class PipDesktopArt
    {
        /// <summary>
        /// Scale applied to actor frames and to props carried by the actor, so both grow together.
        /// </summary>
        internal const double ActorScale = 1.1;
        /// <summary>
        /// Reads the named asset under "pip/" as text and deserializes it; throws
        /// InvalidDataException when the asset is absent.
        /// </summary>
        private static T Manifest<T>(string name)
        {
            using (var asset = Studio.Asset("pip/" + name))
            {
                if (asset == null) throw new InvalidDataException("Missing Pip manifest: " + name);
                using (var sr = new StreamReader(asset))
                {
                    return new JavaScriptSerializer().Deserialize<T>(sr.ReadToEnd());
                }
            }
        }
        /// <summary>
        /// OnLoad decoding reads all pixels before the stream is disposed; conversion to Pbgra32
        /// keeps alpha at byte 3 for the pixel reads, and freezing makes the bitmap immutable and
        /// shareable.
        /// </summary>
        private static BitmapSource Load(string name)
        {
            using (var asset = Studio.Asset("pip/" + name))
            {
                if (asset == null) throw new InvalidDataException("Missing Pip artwork: " + name);
                var decoded = BitmapFrame.Create(asset, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var pixels = new FormatConvertedBitmap(decoded, PixelFormats.Pbgra32, null, 0);
                pixels.Freeze(); return pixels;
            }
        }
        /// <summary>
        /// Pixel ratios below 1 count as 1; for example, a ratio of 2 gives 1.1 / 2 = 0.55 world
        /// units per frame pixel.
        /// </summary>
        private static double FrameScale { get { return ActorScale / Math.Max(1.0, atlas.assetPixelRatio); } }
        /// <summary>
        /// Prop manifest loaded per instance at construction, so a missing file makes the
        /// constructor throw.
        /// </summary>
        private readonly PipObjectIndex objects = Manifest<PipObjectIndex>("props/props.json");
        /// <summary>
        /// Cut frame arrays keyed by clip name, with recent holding the keys from least to most
        /// recently used; props caches prop images, snowball turn cells and their sheets, and is
        /// never trimmed.
        /// </summary>
        private readonly Dictionary<string, BitmapSource[]> crops = new Dictionary<string, BitmapSource[]>();
        private readonly List<string> recent = new List<string>();
        private readonly Dictionary<string, BitmapSource> props = new Dictionary<string, BitmapSource>();
        // Three cut strips stay resident; the least recently used one is dropped.
        private const int MaxHotActions = 3;

        /// <summary>
        /// On a cache miss, the oldest strip is dropped before the new sheet is cut row by row:
        /// frame i sits at column i % columns and row i / columns. With 4 columns, frame 6 is at
        /// column 2, row 1. Moving the key to the end of recent marks it most recently used.
        /// </summary>
        private BitmapSource Frame(string key, PipStrip strip, int n)
        {
            BitmapSource[] frames;
            if (!crops.TryGetValue(key, out frames))
            {
                if (recent.Count >= MaxHotActions) { crops.Remove(recent[0]); recent.RemoveAt(0); }
                var sheet = Load(strip.image);
                frames = new BitmapSource[strip.frames];
                for (int i = 0; i < strip.frames; i++)
                {
                    var rect = new Int32Rect((i % strip.columns) * atlas.frameWidth,
                        (i / strip.columns) * atlas.frameHeight, atlas.frameWidth, atlas.frameHeight);
                    frames[i] = new CroppedBitmap(sheet, rect); frames[i].Freeze();
                }
                crops.Add(key, frames);
            }
            recent.Remove(key); recent.Add(key);
            return frames[n];
        }
        /// <summary>
        /// Sole points are computed once per frame bitmap and held weakly, so an entry goes away
        /// with its bitmap.
        /// </summary>
        private readonly ConditionalWeakTable<BitmapSource, Point[]> soles = new ConditionalWeakTable<BitmapSource, Point[]>();
        /// <summary>
        /// Layers are kept back to front: Draw paints them in list order and Target scans them from
        /// the end.
        /// </summary>
        internal readonly List<PipPaintLayer> Layers = new List<PipPaintLayer>(10);
        internal Rect Bounds { get; private set; }
        /// <summary>
        /// Atlas is loaded once per process when the class is first used.
        /// </summary>
        private static readonly PipAtlasIndex atlas = Manifest<PipAtlasIndex>("animations.json");

        /// <summary>
        /// Rebuilds Layers and Bounds from scratch. The previous clip is added at 1 - Blend, then
        /// the current clip at Blend, and only if both survive are they merged by Crossfade. Props
        /// follow, using the contact and body pose left by the last Actor call, which is the
        /// current clip.
        /// </summary>
        internal void Update(PipFrame frame, IPipSurface surface)
        {
            Layers.Clear(); Bounds = Rect.Empty;
            // Cleared so that props never follow a grip from an earlier frame when the actor is
            // hidden or its clip is unknown.
            contact = null;
            if (frame.Visible)
            {
                if (frame.Blend < 1)
                    Actor(frame, frame.PreviousClip, frame.PreviousTime, 1 - frame.Blend, surface, frame.PreviousDirection);
                Actor(frame, frame.Clip, frame.ClipTime, frame.Blend, surface, frame.Direction);
                // Merging the two poses leaves one layer at the frame alpha, with pixels mixed by
                // Blend, instead of two translucent copies stacked on each other.
                if (Layers.Count == 2) Crossfade(frame.Alpha, frame.Blend, frame.Interactive);
            }
            // Count of props moved under everything else; each one is inserted after the earlier
            // ones, so behind props keep their relative order.
            int behind = 0;
            foreach (PipProp prop in frame.Props)
            {
                // Powder uses the generated 9×9 dot, pivoted on its centre pixel (4, 4), and is
                // never clickable.
                if (prop.Key == "powder")
                {
                    Add(powder.Value, Pose(prop.X, prop.Y, 4, 4, prop.Scale, 1, 0), prop.Alpha, false);
                    continue;
                }
                // Generated effects pivot on their centre and turn by the prop angle; they are
                // never clickable.
                if (prop.Key.StartsWith("fx-"))
                {
                    var fx = Effect(prop.Key);
                    Add(fx, Pose(prop.X, prop.Y, fx.PixelWidth / 2.0, fx.PixelHeight / 2.0, prop.Scale, 1, prop.Angle), prop.Alpha, false);
                    continue;
                }
                // "gift-pop" reuses the gift art, but later checks look for the key "gift", so it
                // never becomes clickable; keys without art are skipped.
                var key = prop.Key == "gift-pop" ? "gift" : prop.Key;
                PipObjectArt art;
                if (!objects.props.TryGetValue(key, out art)) continue;
                BitmapSource image;
                if (!props.TryGetValue(key, out image))
                {
                    image = Load("props/" + art.image); props.Add(key, image);
                }
                double x = prop.X, y = prop.Y;
                bool heldByBrush = prop.Attach == "brushTip";
                // Carried props follow the grip of the current animation frame.
                if (!heldByBrush && prop.Attach != null && frame.Visible && contact != null)
                {
                    PipAnchor grip = prop.Attach == "otherGrip" ? contact.otherGrip : contact.grip;
                    if (grip != null) { Point actor = body.Transform(new Point(grip.x, grip.y)); x = actor.X; y = actor.Y; }
                }
                // Ground-anchored props sit by the feet; their own anchor
                // (the prop's ground contact) defines where y lands.
                PipAnchor origin = prop.Ground && art.ground != null ? art.ground : art.anchor;
                double px = origin.x, py = origin.y;
                // The snowball shows the turn cell picked by spin, pivoted on the cell centre, and
                // y moves up by the offset between the art origin and that centre. For example,
                // origin y 40 and a 32-pixel cell give py 16, so y falls by 24 at scale 1.
                // Direction is forced to 1 because the cells already carry the turn.
                if (key == "snowball")
                {
                    image = Snowball(art, prop.Spin);
                    px = image.PixelWidth / 2.0; py = image.PixelHeight / 2.0;
                    y -= (origin.y - py) * prop.Scale;
                }
                // Props carried at a grip take the actor's scale; brush and free props keep their
                // own.
                double scale = prop.Scale * (prop.Attach != null && !heldByBrush ? ActorScale : 1);
                Matrix pose = Pose(x, y, px, py, scale, key == "snowball" ? 1 : prop.Direction, prop.Angle + prop.Spin);
                if (heldByBrush && frame.Visible && contact != null && contact.grip != null && art.ground != null)
                {
                    // The brush runs from the grip to the requested tip: its
                    // anchor-to-ground span is stretched and turned to fit.
                    Point gripNow = body.Transform(new Point(contact.grip.x, contact.grip.y));
                    Vector cue = new Vector((art.ground.x - art.anchor.x) * prop.Direction, art.ground.y - art.anchor.y);
                    Vector wanted = new Vector(x - gripNow.X, y - gripNow.Y);
                    // Example: a cue span of 50 and a wanted span of 75 give scale 1.5, turned by
                    // the signed angle from cue to wanted, pivoting on the brush anchor at the
                    // grip. If either span is zero, the ordinary pose stays.
                    if (cue.Length > 0 && wanted.Length > 0)
                        pose = Pose(gripNow.X, gripNow.Y, art.anchor.x, art.anchor.y, wanted.Length / cue.Length, prop.Direction,
                            Vector.AngleBetween(cue, wanted));
                }
                else if (prop.Width > 0)
                    { pose = Matrix.Identity; pose.Translate(-px, -py); pose.Scale((prop.Width / image.PixelWidth) * Math.Sign(prop.Direction), scale); pose.Rotate(prop.Angle + prop.Spin); pose.Translate(x, y); }
                // Only a gift standing on the ground and not carried is clickable; Add returns
                // null for layers too faint to keep.
                var wrapped = Add(image, pose, prop.Alpha, prop.Key == "gift" && prop.Attach == null && prop.Ground);
                if (wrapped != null)
                {
                    wrapped.Gift = prop.Key == "gift" && prop.Attach == null && prop.Ground;
                    wrapped.Stationary = wrapped.Gift || prop.Key == "ice";
                    if (prop.Behind)
                    {
                        // Moves the layer just appended to the front block, under the actor and
                        // all later props.
                        Layers.RemoveAt(Layers.Count - 1); Layers.Insert(behind++, wrapped);
                    }
                }
            }
        }

        /// <summary>
        /// Effect bitmaps are cached statically by key and shared by all instances. Other than the
        /// flash, the last character of the key selects the colour, so "fx-confetti3" uses index 3,
        /// and only digits 0 through 4 fall within the five colours. Confetti cells are 12 pixels
        /// square, sparkles 18 and the flash 64.
        /// </summary>
        private static BitmapSource Effect(string key)
        {
            BitmapSource cached;
            if (effects.TryGetValue(key, out cached)) return cached;
            var v = new DrawingVisual(); int size;
            using (var dc = v.RenderOpen())
                if (key == "fx-flash")
                {
                    size = 64;
                    var glow = new RadialGradientBrush(Color.FromArgb(230, 255, 244, 200), Color.FromArgb(0, 255, 214, 120));
                    dc.DrawEllipse(glow, null, new Point(32, 32), 32, 32);
                }
                else
                {
                    var colour = CelebrationColors[key[key.Length - 1] - '0'];
                    size = key.StartsWith("fx-confetti") ? 12 : 18;
                    var brush = new SolidColorBrush(colour);
                    if (key.StartsWith("fx-confetti"))
                    {
                        dc.DrawRoundedRectangle(brush, null, new Rect(3.5, 1, 5, 10), 1.2, 1.2);
                        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)), null, new Rect(3.5, 1, 2, 10));
                    }
                    else
                    {
                        var bloom = new RadialGradientBrush(Color.FromArgb(150, colour.R, colour.G, colour.B), Color.FromArgb(0, colour.R, colour.G, colour.B));
                        dc.DrawEllipse(bloom, null, new Point(9, 9), 9, 9);
                        dc.DrawGeometry(Brushes.White, null, Geometry.Parse("M9,1.5 L10.4,7.6 16.5,9 10.4,10.4 9,16.5 7.6,10.4 1.5,9 7.6,7.6 Z"));
                        dc.DrawEllipse(brush, null, new Point(9, 9), 1.8, 1.8);
                    }
                }
            // Rendered at 96 dpi, so one drawing unit is one bitmap pixel.
            var map = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            map.Render(v); map.Freeze();
            effects[key] = map; return map;
        }
        internal static readonly Color[] CelebrationColors = {
            Color.FromRgb(0xff, 0xc4, 0x40), Color.FromRgb(0xff, 0x5c, 0x78),
            Color.FromRgb(0x52, 0xd6, 0xaa), Color.FromRgb(0x60, 0xaa, 0xff),
            Color.FromRgb(0xba, 0x80, 0xff) };
        private static readonly Dictionary<string, BitmapSource> effects = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Returns the plain snowball image when no usable turn grid exists. Spin is folded into
        /// [0, 360), so with 12 frames a spin of -30 becomes 330 and selects cell 330 × 12 / 360 =
        /// 11. Cells are cached as "snowball-turn-N" and the sheet under its file name.
        /// </summary>
        private BitmapSource Snowball(PipObjectArt art, double spin)
        {
            var turns = art.turns;
            if (turns == null || turns.frames <= 0 || turns.columns <= 0) return props["snowball"];
            // Spin is folded into [0, 360) and picks the matching turn cell.
            double angle = ((spin % 360) + 360) % 360;
            int frame = (int)(angle * turns.frames / 360.0);
            string key = "snowball-turn-" + frame;
            BitmapSource cell;
            if (!props.TryGetValue(key, out cell))
            {
                BitmapSource sheet;
                if (!props.TryGetValue(turns.image, out sheet))
                {
                    sheet = Load("props/" + turns.image);
                    props.Add(turns.image, sheet);
                }
                cell = new CroppedBitmap(sheet, new Int32Rect(
                    (frame % turns.columns) * turns.cellWidth,
                    (frame / turns.columns) * turns.cellHeight,
                    turns.cellWidth, turns.cellHeight));
                cell.Freeze();
                props.Add(key, cell);
            }
            return cell;
        }
        /// <summary>
        /// Radial dot where d is the squared distance from the centre over 16 and alpha = 205 × (1
        /// - d)². The centre gets 205, distance 2 gives about 115, and distance 4 or more gives 0.
        /// All four bytes equal alpha, which is premultiplied white.
        /// </summary>
        private static readonly Lazy<BitmapSource> powder = new Lazy<BitmapSource>(() =>
        {
            var pixels = new byte[9 * 9 * 4];
            for (int y = 0; y < 9; y++) for (int x = 0; x < 9; x++)
                {
                    double d = ((x - 4) * (x - 4) + (y - 4) * (y - 4)) / 16.0;
                    byte alpha = (byte)(205 * Math.Pow(Math.Max(0, 1 - d), 2));
                    int i = (y * 9 + x) * 4; pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = alpha;
                }
            var bitmap = BitmapSource.Create(9, 9, 96, 96, PixelFormats.Pbgra32, null, pixels, 36);
            bitmap.Freeze(); return bitmap;
        });
        /// <summary>
        /// Contact and body pose of the most recent Actor call, read by the prop pass later in the
        /// same Update.
        /// </summary>
        private PipContact contact;
        private Matrix body;
        // Blending is offscreen, but the resident bitmap is retained so
        // steady cross-fades do not allocate and zero a surface every frame.
        private RenderTargetBitmap blendSurface;
        private WriteableBitmap blendImage;
        /// <summary>
        /// Byte buffers for the two rendered poses, sized to the whole blend surface; before also
        /// receives the mixed result.
        /// </summary>
        private byte[] before, after;
        private readonly DrawingVisual blendVisual = new DrawingVisual();

        /// <summary>
        /// The anchor moves to the origin, is scaled (x is negated when direction &lt; 0), rotated
        /// by angle in degrees, and then moved to (x, y), so the anchor lands exactly on (x, y).
        /// </summary>
        private static Matrix Pose(double x, double y, double anchorX, double anchorY, double scale, int direction, double angle)
        {
            Matrix pose = Matrix.Identity;
            pose.Translate(-anchorX, -anchorY);
            pose.Scale(direction < 0 ? -scale : scale, scale);
            pose.Rotate(angle);
            pose.Translate(x, y);
            return pose;
        }

        /// <summary>
        /// Layers at alpha 0.002 or below are dropped and return null; higher alphas are capped at
        /// 1, and Bounds grows to include the layer.
        /// </summary>
        private PipPaintLayer Add(BitmapSource image, Matrix transform, double alpha, bool clickable)
        {
            if (alpha <= 0.002) return null;
            var layer = new PipPaintLayer { Image = image, Transform = transform, Alpha = Math.Min(1, alpha), Clickable = clickable };
            Layers.Add(layer);
            Bounds = Rect.Union(Bounds, layer.Bounds);
            return layer;
        }

        /// <summary>The lowest opaque pixel of every third column: the sole
        /// points that rest on the surface.</summary>
        private static Point[] Bottom(BitmapSource frame)
        {
            int width = frame.PixelWidth, height = frame.PixelHeight;
            byte[] pixels = new byte[width * height * 4];
            frame.CopyPixels(pixels, width * 4, 0);
            var points = new List<Point>();
            // Scans every third column starting at column 1, from the bottom up, and keeps the
            // first pixel with alpha above 72 at its pixel centre; fully clear columns add
            // nothing.
            for (int x = 1; x < width; x += 3)
            {
                for (int y = height - 1; y >= 0; y--)
                {
                    if (pixels[(y * width + x) * 4 + 3] > 72)
                    {
                        points.Add(new Point(x + 0.5, y + 0.5));
                        break;
                    }
                }
            }
            return points.ToArray();
        }

        /// <summary>
        /// Floors time × fps, with negative values treated as 0. For example, fps 12 and time 1.3
        /// give 15; with 10 frames that wraps to 5 when looping and clamps to 9 when not.
        /// </summary>
        private static int Index(PipStrip strip, double time)
        {
            int n = Math.Max(0, (int)Math.Floor(time * strip.fps));
            if (!strip.loop) return Math.Min(n, strip.frames - 1);
            return n % strip.frames;
        }

        /// <summary>
        /// Vertical pivot for the actor: the y of the foot named as support in the contact,
        /// otherwise the atlas anchor y.
        /// </summary>
        private static double Foot(PipContact c)
        {
            if (c == null) return atlas.anchor.y;
            PipAnchor support = c.support == "left" ? c.left : c.support == "right" ? c.right : null;
            if (support != null) return support.y;
            return atlas.anchor.y;
        }

        /// <summary>
        /// Reports the grip's offset from the actor's placement point in world units, before facing
        /// and angle are applied. For example, grip x 120, anchor x 100 and FrameScale 0.55 give x
        /// = 11. Returns false for an unknown clip, a frame without a contact, or a missing grip.
        /// </summary>
        internal static bool Grip(string clip, double time, bool other, out double x, out double y)
        {
            x = y = 0;
            PipStrip strip;
            if (!atlas.clips.TryGetValue(clip, out strip)) return false;
            int n = Index(strip, time);
            PipContact c = strip.contacts != null && n < strip.contacts.Length ? strip.contacts[n] : null;
            if (c == null) return false;
            PipAnchor grip = other ? c.otherGrip : c.grip;
            if (grip == null) return false;
            x = (grip.x - atlas.anchor.x) * FrameScale;
            y = (grip.y - Foot(c)) * FrameScale;
            return true;
        }

        private void Actor(PipFrame f, string key, double time, double opacity, IPipSurface surface, int facing)
        {
            PipStrip motion;
            if (string.IsNullOrEmpty(key) || !atlas.clips.TryGetValue(key, out motion)) return;
            int n = Index(motion, time);
            contact = motion.contacts != null && n < motion.contacts.Length ? motion.contacts[n] : null;
            // Places the supporting foot, or the anchor, at the frame position, scaled, mirrored
            // by facing and turned by the frame angle.
            body = Pose(f.X, f.Y, atlas.anchor.x, Foot(contact), FrameScale, facing, f.Angle);
            BitmapSource image = Frame(key, motion, n);
            if (surface != null)
            {
                // Lift the body so that no sole sinks below the surface under it.
                Point[] soles = this.soles.GetValue(image, Bottom);
                // Shift is the deepest any sole lies below the surface, since screen y grows
                // downward; it starts at 0, so the body is only ever raised. For example, soles at
                // y 503 and 498 over a surface at 500 give a shift of 3. Samples the surface
                // rejects are ignored.
                if (soles.Length > 0)
                {
                    double shift = 0;
                    foreach (Point sole in soles)
                    {
                        Point at = body.Transform(sole);
                        double surfaceY, surfaceOther;
                        if (surface.Sample(at.X, out surfaceY, out surfaceOther)) shift = Math.Max(shift, at.Y - surfaceY);
                    }
                    body.Translate(0, -shift);
                }
            }
            Add(image, body, f.Alpha * opacity, f.Interactive);
        }

        /// <summary>
        /// Renders each of the two actor layers into the shared surface, offset by the union
        /// bounds' top-left corner, copies their pixels, mixes them and replaces both layers with
        /// one layer at (left, top). The two layers' own alphas are not used; the frame alpha is
        /// applied once to the result.
        /// </summary>
        private void Crossfade(double alpha, double blend, bool clickable)
        {
            Rect area = Bounds;
            int left = (int)Math.Floor(area.Left), top = (int)Math.Floor(area.Top);
            int width = (int)Math.Ceiling(area.Right) - left, height = (int)Math.Ceiling(area.Bottom) - top;
            if (blendSurface == null || blendSurface.PixelWidth < width || blendSurface.PixelHeight < height)
            {
                // Sizes are rounded up to multiples of 32 (70 becomes 96), and the surface only
                // grows, so steady blends reuse it.
                int surfaceWidth = (width + 31) & ~31, surfaceHeight = (height + 31) & ~31;
                blendSurface = new RenderTargetBitmap(surfaceWidth, surfaceHeight, 96, 96, PixelFormats.Pbgra32);
                blendImage = new WriteableBitmap(surfaceWidth, surfaceHeight, 96, 96, PixelFormats.Pbgra32, null);
                before = new byte[surfaceWidth * surfaceHeight * 4];
                after = new byte[surfaceWidth * surfaceHeight * 4];
                RenderOptions.SetBitmapScalingMode(blendVisual, BitmapScalingMode.HighQuality);
            }
            var region = new Int32Rect(0, 0, width, height);
            int stride = width * 4;
            for (int k = 0; k < 2; k++)
            {
                PipPaintLayer layer = Layers[k];
                using (var dc = blendVisual.RenderOpen())
                {
                    dc.PushTransform(new TranslateTransform(-left, -top));
                    dc.PushTransform(new MatrixTransform(layer.Transform));
                    dc.DrawImage(layer.Image, new Rect(0, 0, layer.Image.PixelWidth, layer.Image.PixelHeight));
                    dc.Pop();
                    dc.Pop();
                }
                blendSurface.Clear();
                blendSurface.Render(blendVisual);
                blendSurface.CopyPixels(region, k == 0 ? before : after, stride, 0);
            }
            // Weight runs from 0 to 256. For example, blend 0.25 gives 64, so each byte becomes
            // (before × 192 + after × 64 + 128) >> 8, rounded to nearest. All four premultiplied
            // channels mix the same way.
            int weight = (int)Math.Round(blend * 256);
            for (int i = 0; i < stride * height; i++)
                before[i] = (byte)((before[i] * (256 - weight) + after[i] * weight + 128) >> 8);
            blendImage.WritePixels(region, before, stride, 0);
            Layers.Clear(); Bounds = Rect.Empty;
            Add(new CroppedBitmap(blendImage, region), new Matrix(1, 0, 0, 1, left, top), alpha, clickable);
        }

        /// <summary>
        /// Walks from the top layer down, tracking how much light still passes through. It returns
        /// the first clickable layer whose visible share exceeds 0.11, and stops once less than
        /// 0.11 passes. For example, a non-clickable layer at 0.5 leaves 0.5, and a clickable layer
        /// below it at 0.3 then shows 0.15, which counts as a hit.
        /// </summary>
        private PipPaintLayer Target(double x, double y)
        {
            double through = 1;
            for (int i = Layers.Count - 1; i >= 0 && through > 0.11; i--)
            {
                PipPaintLayer layer = Layers[i];
                double cover = layer.PixelAlpha(x, y);
                if (layer.Clickable && cover * through > 0.11) return layer;
                through *= 1 - cover;
            }
            return null;
        }

        internal bool Hit(double x, double y)
        {
            return Target(x, y) != null;
        }

        internal bool GiftHit(double x, double y)
        {
            PipPaintLayer layer = Target(x, y);
            return layer != null && layer.Gift;
        }

        /// <summary>
        /// Paints back to front, pushing opacity and then transform, and pops both after each
        /// layer.
        /// </summary>
        internal void Draw(DrawingContext dc)
        {
            foreach (PipPaintLayer layer in Layers)
            {
                dc.PushOpacity(layer.Alpha);
                dc.PushTransform(new MatrixTransform(layer.Transform));
                dc.DrawImage(layer.Image, new Rect(0, 0, layer.Image.PixelWidth, layer.Image.PixelHeight));
                dc.Pop();
                dc.Pop();
            }
        }
    }
    /// <summary>
    /// One-shot timer that re-arms itself after every Tick handler, so ticks never overlap and stay
    /// aligned to 30 frames per second of elapsed time.
    /// </summary>
    internal sealed class PipFrameClock
    {
        private const int Fps = 30;

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWaitableTimerEx(IntPtr security, string name, uint flags, uint access);
        [DllImport("kernel32")]
        private static extern bool SetWaitableTimer(Microsoft.Win32.SafeHandles.SafeWaitHandle h, ref long due, int period, IntPtr callback, IntPtr param, bool resume);
        /// <summary>
        /// Wraps the raw timer handle and owns it, so disposing this wait closes the handle.
        /// </summary>
        private sealed class FrameWait : WaitHandle
        {
            internal FrameWait(IntPtr handle)
            {
                SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(handle, true);
            }
        }

        private System.Threading.Timer timer;
        private int epoch;
        private long frame;
        private WaitHandle precise;
        private RegisteredWaitHandle registered;
        /// <summary>
        /// Captured at construction, so the clock must be created on the thread whose dispatcher
        /// should receive Tick.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        private readonly Stopwatch elapsed = new Stopwatch();
        public event EventHandler Tick;
        internal bool IsEnabled { get { return timer != null; } }

        internal void Start()
        {
            if (IsEnabled) return;
            // Each Start gets a new epoch; callbacks queued by an earlier run see a different
            // number and do nothing.
            int run = epoch = ++epoch;
            elapsed.Restart(); frame = 1;
            Action signal = delegate
            {
                // Runs on a pool thread and posts the tick to the UI thread at render priority.
                if (ui.HasShutdownStarted) return;
                ui.BeginInvoke(DispatcherPriority.Render, new Action(delegate
                {
                    if (run != epoch || timer == null) return;
                    if (Tick != null) Tick(this, EventArgs.Empty);
                    // Checked again because a Tick handler may have called Stop or restarted the
                    // clock.
                    if (run != epoch || timer == null) return;
                    double now = elapsed.Elapsed.TotalSeconds;
                    // The next frame follows elapsed time, so a long stall
                    // skips ahead instead of replaying the missed ticks.
                    frame = Math.Max(frame + 1, (long)Math.Floor(now * Fps) + 1);
                    Arm(frame / (double)Fps - now);
                }));
            };
            // Created disarmed; Arm sets a single due time each tick and never a period.
            timer = new System.Threading.Timer(delegate { signal(); }, null, Timeout.Infinite, Timeout.Infinite);
            // A waitable-timer event with a thread-pool wait gives finer
            // wakeups; the threading timer remains the fallback where the
            // kernel object is unavailable.
            const uint highResolution = 2, synchronize = 0x00100000;
            var handle = CreateWaitableTimerEx(IntPtr.Zero, null, highResolution, synchronize | 2);
            if (handle != IntPtr.Zero)
            {
                precise = new FrameWait(handle);
                // Registered as repeating, so every time the timer fires, the wait calls signal
                // again.
                registered = ThreadPool.RegisterWaitForSingleObject(precise, delegate { signal(); }, null, Timeout.Infinite, false);
            }
            // First tick after one frame interval.
            Arm(1.0 / Fps);
        }

        /// <summary>
        /// Delays are at least 1 ms. A negative due time in 100-ns units means relative time, so
        /// 0.033 s becomes -330,000. When no kernel timer exists or SetWaitableTimer fails, the
        /// threading timer is used, rounded to whole milliseconds.
        /// </summary>
        private void Arm(double seconds)
        {
            seconds = Math.Max(0.001, seconds);
            if (precise != null)
            {
                long due = -(long)(seconds * 1e7);
                if (SetWaitableTimer(precise.SafeWaitHandle, ref due, 0, IntPtr.Zero, IntPtr.Zero, false)) return;
            }
            timer.Change(Math.Max(1, (int)Math.Round(1000 * seconds)), Timeout.Infinite);
        }

        /// <summary>
        /// Bumping the epoch voids any tick already queued; all handles are released and cleared,
        /// so Start can run again afterwards.
        /// </summary>
        internal void Stop()
        {
            if (timer == null) return;
            epoch++;
            timer.Dispose(); timer = null;
            elapsed.Stop();
            if (registered != null) { registered.Unregister(null); registered = null; }
            if (precise != null) { precise.Dispose(); precise = null; }
        }
    }
}
