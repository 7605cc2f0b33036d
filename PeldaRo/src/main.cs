/*
 * Runs a winter desktop companion's offline feature gate, its rotating "Pip" messages, the pop-up
 * card that shows one message, and the sprite sheets for plow vehicles. A license token is checked
 * once by signature and claims with Verify, and the claims it returns are then re-checked against
 * the clock by IsCurrent and Allows before the Pip feature is used. PipWishDeck picks a message
 * index and reads its translated text, which PipWishWindow wraps in a card built by CreateCard and
 * places next to a screen point. PlowClip loads a 4×4 sheet of 16 animation frames per vehicle,
 * caches the last two vehicles loaded, and hands out full-size or downscaled frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Rectangle = System.Drawing.Rectangle;
namespace PeldaRo {
/// <summary>
/// One timed grant inside the license claims, as the JSON payload deserializes it.
/// </summary>
internal sealed class TemporaryMarketGrant {
    public string sku { get; set; }
    public string expiresAt { get; set; }
}

/// <summary>
/// Payload of the offline license token; property names match the JSON claim names because
/// JavaScriptSerializer maps them by name.
/// </summary>
internal sealed class PipClaims {
    public TemporaryMarketGrant[] temporaryItems { get; set; }
    public Dictionary<string, string> equipped { get; set; }
    public string iss { get; set; }
    public string aud { get; set; }
    public string sub { get; set; }
    public string deviceId { get; set; }
    public Dictionary<string, string> cnf { get; set; }
    public long iat { get; set; }
    public long nbf { get; set; }
    public long exp { get; set; }
    public string planCode { get; set; }
    public string[] items { get; set; }
    public long rightsRevision { get; set; }
}

internal static class PipLicense {
    internal const string Sku = "winter.companion.pip";

    /// <summary>
    /// Base64url without padding: for example, bytes that encode to "ab+/==" become "ab-_".
    /// </summary>
    internal static string Encode(byte[] b) {
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Rejects null, empty or any character outside the base64url alphabet before decoding, so
    /// standard base64 input with '+', '/' or '=' is refused.
    /// </summary>
    internal static byte[] Decode(string s) {
        if (string.IsNullOrEmpty(s) || s.Any(c =>
            !((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
              (c >= '0' && c <= '9') || c == '-' || c == '_'))) {
            throw new InvalidDataException("Base64url");
        }
        // Restores padding to a multiple of four, for example "ab" (length 2) pads to (2+3)/4*4 =
        // 4 characters, "ab==".
        return Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/')
            .PadRight((s.Length + 3) / 4 * 4, '='));
    }

    /// <summary>
    /// Checks a three-part token of header, payload and signature and returns its claims, or throws
    /// InvalidDataException whose message names the failed stage.
    /// </summary>
    internal static PipClaims Verify(string token, PipServiceConfig cfg,
        string account, string device, string thumb, long revision,
        long server) {
        string[] p = (token ?? "").Split('.');
        if (p.Length != 3) { throw new InvalidDataException("License"); }
        var serial = new JavaScriptSerializer();
        var head = serial.Deserialize<Dictionary<string, string>>(
            Encoding.UTF8.GetString(Decode(p[0])));
        PipJwk k; string alg, typ, kid;
        // The header must declare ES256, the offline-license type and a key id that cfg.issuerKeys
        // knows; that key is the only one the signature is tried against.
        if (head == null || !head.TryGetValue("alg", out alg) || alg != "ES256"
            || !head.TryGetValue("typ", out typ) || typ != "offline-license+jwt"
            || !head.TryGetValue("kid", out kid)
            || !cfg.issuerKeys.TryGetValue(kid, out k)) {
            throw new InvalidDataException("Issuer");
        }
        // The raw ES256 signature is two 32-byte halves, which is why anything but 64 bytes fails
        // before verification.
        byte[] sig = Decode(p[2]);
        using (CngKey key = CngKey.Import(k.PublicBlob(),
                   CngKeyBlobFormat.EccPublicBlob))
        using (var ecdsa = new ECDsaCng(key) {
                   HashAlgorithm = CngAlgorithm.Sha256
               }) {
            if (sig.Length != 64 || !ecdsa.VerifyData(
                    Encoding.ASCII.GetBytes(p[0] + "." + p[1]), sig)) {
                throw new InvalidDataException("Signature");
            }
        }
        // Claims are only deserialized after the signature has passed, so nothing below acts on
        // unsigned data.
        PipClaims c = serial.Deserialize<PipClaims>(
            Encoding.UTF8.GetString(Decode(p[1])));
        // Binds the license to issuer, audience, account, device and key thumbprint, and requires
        // iat equal to nbf, a lifetime of at most 1,209,600 seconds (14 days), issue no earlier
        // than the given server time, a rights revision no older than the given one, and one of
        // the two plan codes.
        if (c == null || c.iss != cfg.issuer || c.aud != cfg.audience
            || c.sub != account || c.deviceId != device || c.cnf == null
            || !c.cnf.ContainsKey("jkt") || c.cnf["jkt"] != thumb
            || c.iat <= 0 || c.iat != c.nbf || c.exp <= c.iat
            || c.exp - c.iat > 14 * 24 * 60 * 60
            || c.iat < server || c.rightsRevision < revision
            || (c.planCode != "PLAN_1" && c.planCode != "PLAN_2")) {
            throw new InvalidDataException("License binding or validity");
        }
        return c;
    }

    /// <summary>
    /// All times are in the same seconds unit as the claims; highWater and estimatedServer are
    /// lower bounds on the true time.
    /// </summary>
    internal static bool IsCurrent(PipClaims c, long wall,
        long highWater, long estimatedServer) {
        long observed = Math.Max(highWater, estimatedServer);
        // Fails when the wall clock is more than 120 seconds behind the latest observed time: with
        // highWater 1200 and wall 1000, 1120 < 1200 returns false.
        if (c == null || wall + 120L < observed) { return false; }
        // Uses the later of wall and observed time, so moving the clock back within the 120-second
        // slack cannot reopen an expired license.
        long now = Math.Max(wall, observed);
        return now >= c.nbf && now < c.exp;
    }

    /// <summary>
    /// The license must be current and must also list the Pip SKU among its items.
    /// </summary>
    internal static bool Allows(PipClaims c, long wall, long highWater,
        long estimatedServer) {
        return IsCurrent(c, wall, highWater, estimatedServer)
            && c.items != null && Array.IndexOf(c.items, Sku) >= 0;
    }
}

/// <summary>
/// Thirty messages in three languages, handed out in random order without repeats until all have
/// been shown once.
/// </summary>
public sealed class PipWishDeck {
    public const int Count = 30;
    /// <summary>
    /// Bitmask with one bit per message, 30 ones.
    /// </summary>
    const int Full = (1 << Count) - 1;
    /// <summary>
    /// Loaded once when the type is first used; any format error in the resource surfaces then.
    /// </summary>
    static readonly string[][] lines = Read();

    static string[][] Read() {
        var rows = new List<string[]>();
        using (Stream s = typeof(PipWishDeck).Assembly.GetManifestResourceStream(
                   "pip-wishes.tsv"))
        using (var tr = new StreamReader(s, Encoding.UTF8)) {
            // The first row must name the columns ru, uk and en in that order, because Text picks
            // a column by position.
            if (tr.ReadLine() != "ru\tuk\ten") {
                throw new InvalidDataException("Pip wish languages");
            }
            string line;
            while ((line = tr.ReadLine()) != null) {
                string[] f = line.Split('\t');
                // Every row needs exactly three non-blank tab-separated fields, and there must be
                // exactly Count rows.
                if (f.Length != 3 || f.Any(string.IsNullOrWhiteSpace)) {
                    throw new InvalidDataException("Pip wish translation");
                }
                rows.Add(f);
            }
        }
        if (rows.Count != Count) {
            throw new InvalidDataException("Pip wish count");
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Bit i is set when message i has been shown in the current round.
    /// </summary>
    public int Used { get; set; }
    /// <summary>
    /// The last message shown, 1-based, so 0 means none yet.
    /// </summary>
    public int Last { get; set; }

    public int Next(Random rng) {
        // Bits above the 30 used ones are dropped, and a full mask starts a new round.
        Used &= Full;
        if (Used == Full) {
            Used = 0;
        }
        int pool = Full ^ Used;
        // At the start of a round the previous message is excluded, so the last message of one
        // round is never the first of the next.
        if (Used == 0 && Last >= 1 && Last <= Count) {
            pool &= ~(1 << (Last - 1));
        }
        int pick = 0;
        // Reservoir sampling: the k-th candidate replaces the pick with chance 1/k, giving each
        // pool bit equal odds; with pool {2, 5}, 2 is taken first and 5 then replaces it half the
        // time.
        for (int i = 0, seen = 0; i < Count; i++) {
            if ((pool & (1 << i)) != 0 && rng.Next(++seen) == 0) {
                pick = i;
            }
        }
        Used |= 1 << pick;
        Last = pick + 1;
        return pick;
    }

    public static string Kind(int index) {
        // Index ranges by kind: 0–11 wish, 12–19 tip, 20–25 fact, 26–29 task.
        return index < 12 ? "Wish" : index < 20 ? "Tip"
            : index < 26 ? "Fact" : "Task";
    }

    public static string Text(int index, string language) {
        // Any language other than "ru" or "uk" gets the English column.
        return lines[index][language == "ru" ? 0 : language == "uk" ? 1 : 2];
    }
}

/// <summary>
/// Wraps one message in a text block whose lines are balanced to similar widths instead of leaving
/// a short last line.
/// </summary>
internal sealed class PipWishParagraph : Decorator {
    /// <summary>
    /// Short prepositions, conjunctions, articles and the dash, matched ignoring case, are glued to
    /// the following word.
    /// </summary>
    static readonly HashSet<string> joinNext = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase) {
        "в", "во", "к", "ко", "у", "с", "со", "о", "и", "а",
        "на", "за", "из", "от", "по", "под", "до", "не", "вже",
        "і", "й", "з", "із", "зі", "та", "під",
        "a", "an", "the", "to", "—"
    };
    readonly TextBlock body;
    double lineWidth;

    internal PipWishParagraph(string wish) {
        string[] words = wish.Split(' ');
        var glued = new StringBuilder();
        for (int i = 0; i < words.Length; i++) {
            if (i > 0) {
                // A non-breaking space after a listed word keeps it from ending a line, so "в
                // доме" always wraps as one unit.
                glued.Append(joinNext.Contains(words[i - 1]) ? '\u00A0' : ' ');
            }
            glued.Append(words[i]);
        }
        body = new TextBlock {
            Name = "WishBody",
            Text = glued.ToString(),
            FontFamily = new FontFamily(new Uri(
                "pack://application:,,,/Wallpip;component/"), "./fonts/#Manrope"),
            FontSize = 15,
            FontWeight = FontWeights.Normal,
            Foreground = new SolidColorBrush(Color.FromRgb(28, 47, 60)),
            TextWrapping = TextWrapping.Wrap,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            LineHeight = 21
        };
        // Screen readers get the original text rather than the one with non-breaking spaces.
        AutomationProperties.SetName(body, wish);
        Child = body;
    }

    protected override Size MeasureOverride(Size available) {
        body.Measure(available);
        Size natural = body.DesiredSize;
        // The width the text needs on one line, or at the available width, is kept unless
        // balancing narrows it.
        lineWidth = natural.Width;
        // Only wrapped text is balanced: a height above one 21-unit line plus one unit means at
        // least two lines.
        if (!double.IsInfinity(available.Width)
            && natural.Height > body.LineHeight + 1) {
            double lo = 0, hi = available.Width;
            // Binary search for the narrowest width that keeps the same number of lines, stopping
            // when the bounds are within one unit.
            while (hi - lo > 1) {
                double mid = (lo + hi) * 0.5;
                body.Measure(new Size(mid, double.PositiveInfinity));
                if (body.DesiredSize.Height <= natural.Height + 0.25) {
                    hi = mid;
                } else {
                    lo = mid;
                }
            }
            // One unit of slack over the found width, capped at the available width; for example
            // hi 181.3 gives 183.
            lineWidth = Math.Min(available.Width, Math.Ceiling(hi) + 1);
            // Remeasures at the chosen width so the reported desired size matches the balanced
            // wrap.
            body.Measure(new Size(lineWidth, double.PositiveInfinity));
        }
        return body.DesiredSize;
    }

    protected override Size ArrangeOverride(Size final) {
        // Arranges no wider than the measured line width, so the text wraps the same way it was
        // measured even when given more room.
        body.Arrange(new Rect(0, 0, Math.Min(final.Width, lineWidth),
            final.Height));
        return final;
    }
}

internal sealed class PipWishWindow : Window {
    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromPoint(System.Drawing.Point point,
        uint fallback);

    [DllImport("shcore.dll")]
    static extern int GetDpiForMonitor(IntPtr monitor, int kind,
        out uint x, out uint y);

    /// <summary>
    /// Returns a rectangle of the given size centred horizontally on point and kept inside work,
    /// all in one pixel space.
    /// </summary>
    internal static Rectangle Place(Rectangle work, System.Drawing.Point point,
        int width, int height, int gap) {
        // Prefer above the portrait.  If the text would leave the monitor,
        // open below; only then clamp.
        int left = Math.Max(work.Left,
            Math.Min(point.X - width / 2, work.Right - width));
        int top = point.Y - gap - height;
        if (top < work.Top) {
            // For example work top 0, point.Y 100, height 150, gap 28: above gives -78, so the
            // card opens at 128 below the point.
            top = point.Y + gap;
        }
        // Final clamp keeps the card inside the work area vertically even if neither side fits.
        top = Math.Max(work.Top, Math.Min(top, work.Bottom - height));
        return new Rectangle(left, top, width, height);
    }

    internal static System.Windows.Controls.Border CreateCard(string title,
        string wish, string language, System.Windows.Media.FontFamily font,
        System.Windows.Media.ImageSource portrait) {
        // Auto-width first column for the optional portrait; the second column takes the remaining
        // width for the text.
        var row = new Grid();
        row.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        if (portrait != null) {
            row.Children.Add(new Border {
                Width = 46, Height = 46, CornerRadius = new CornerRadius(23),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 13, 0),
                Background = new SolidColorBrush(
                    Color.FromRgb(222, 237, 235)),
                Child = new System.Windows.Controls.Image {
                    Source = portrait,
                    Stretch = System.Windows.Media.Stretch.Uniform
                }
            });
        }
        var text = new StackPanel {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        text.Children.Add(new System.Windows.Controls.TextBlock {
            Name = "WishHeading", Text = title, TextWrapping = TextWrapping.Wrap,
            FontFamily = font, FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(53, 97, 97)),
            Margin = new Thickness(0, 0, 0, 4)
        });
        // The wish text is laid out by PipWishParagraph, so its lines are balanced inside this
        // column.
        text.Children.Add(new PipWishParagraph(wish));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        return new Border {
            Child = row, CornerRadius = new CornerRadius(14),
            Padding = new Thickness(15, 13, 16, 14),
            Language = XmlLanguage.GetLanguage(language),
            UseLayoutRounding = true, SnapsToDevicePixels = true,
            Background = new SolidColorBrush(Color.FromRgb(248, 251, 250)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(167, 192, 193)),
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// A click-through, non-activating, topmost card that appears near point, fades in, stays about
    /// seven seconds and closes itself.
    /// </summary>
    internal PipWishWindow(System.Drawing.Point point, string title,
        string wish, string language, FontFamily font, ImageSource portrait) {
        Title = title;
        FontFamily = font;
        UseLayoutRounding = true;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Border card = CreateCard(title, wish, language, font, portrait);
        Rectangle work = System.Windows.Forms.Screen.FromPoint(point).WorkingArea;
        uint dpiX, dpiY;
        // Effective DPI of the monitor nearest the point; on a failed call or zero DPI, 96 (100%)
        // is assumed.
        if (GetDpiForMonitor(MonitorFromPoint(point, 2), 0,
                out dpiX, out dpiY) != 0 || dpiX == 0 || dpiY == 0) {
            dpiX = dpiY = 96;
        }
        // Width in device-independent units, at most 364 and no wider than the work area; at 144
        // DPI a 1920-pixel area allows 1280, so 364 is used.
        Width = Math.Min(364, work.Width * 96.0 / dpiX);
        Content = card;
        // The card is measured before the window is shown so its real height is known for
        // placement.
        card.Measure(new System.Windows.Size(Width, double.PositiveInfinity));
        Height = Math.Ceiling(card.DesiredSize.Height);
        // Window size and the 28-unit gap are converted to pixels at the monitor DPI; at 144 DPI a
        // width of 364 becomes 546.
        Rectangle target = Place(work, point, (int)Math.Ceiling(Width * dpiX / 96),
            (int)Math.Ceiling(Height * dpiY / 96), (int)(28 * dpiY / 96));
        IntPtr hwnd = IntPtr.Zero;
        // SourceInitialized runs before Loaded, so the handle is set by the time the Loaded
        // handler positions the window.
        SourceInitialized += delegate { hwnd = Native.PrepareOverlay(this, target); };
        Loaded += delegate {
            // Places and sizes the window at target while keeping it topmost (-1) and, with flag
            // 0x0010, without activating it.
            Native.SetWindowPos(hwnd, new IntPtr(-1), target.X, target.Y,
                target.Width, target.Height, 0x0010);
            // Opacity key frames: fade in over 0.18 s, hold until 7.0 s, fade out by 7.4 s.
            var lifetime = new DoubleAnimationUsingKeyFrames();
            lifetime.KeyFrames.Add(new LinearDoubleKeyFrame(0,
                KeyTime.FromTimeSpan(TimeSpan.Zero)));
            lifetime.KeyFrames.Add(new LinearDoubleKeyFrame(1,
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.18))));
            lifetime.KeyFrames.Add(new LinearDoubleKeyFrame(1,
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(7.0))));
            lifetime.KeyFrames.Add(new LinearDoubleKeyFrame(0,
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(7.4))));
            // The window closes itself only if still visible when the fade ends.
            lifetime.Completed += delegate { if (IsVisible) Close(); };
            card.BeginAnimation(OpacityProperty, lifetime);
        };
        Closed += delegate {
            // On close the handle leaves Native.Overlays and the opacity animation is removed.
            Native.Overlays.Remove(hwnd);
            card.BeginAnimation(OpacityProperty, null);
        };
    }
}

/// <summary>
/// Sprite data for one plow vehicle: a sheet of 16 frames in a 4×4 grid, its geometry from a
/// manifest, and cached frame crops.
/// </summary>
internal sealed class PlowClip {
    readonly BitmapSource[] cells = new BitmapSource[16];
    /// <summary>
    /// Downscaled sheets by detail level; slot 0 is unused because level 0 uses Sheet itself.
    /// </summary>
    readonly BitmapSource[] filtered = new BitmapSource[3];
    readonly BitmapSource[,] filteredCells = new BitmapSource[3, 16];

    /// <summary>
    /// Per design, the horizontal pixel range to search for tire contact, in units of a
    /// 480-pixel-wide cell; designs with null entries have no clip.
    /// </summary>
    static readonly int[][] TireContactBands = {
        new[] { 40, 130 }, null, null, new[] { 335, 455 },
        new[] { 25, 135 }, new[] { 400, 428 }, new[] { 320, 450 }
    };
    /// <summary>
    /// Design index to name; the SKU is "winter.plow." followed by the name.
    /// </summary>
    internal static readonly string[] Designs =
        { "classic", null, null, "farm-helper", "christmas-pickup",
          "polar-post", "northern-express" };
    /// <summary>
    /// Rectangle of the roof beacon in the classic plow's first frame, with its base point and dome
    /// centre used for scaling.
    /// </summary>
    const int BeaconLeft = 176, BeaconTop = 18, BeaconRight = 252, BeaconBottom = 73;
    internal const double BeaconBaseX = 213, BeaconBaseY = 70;
    internal const double BeaconDomeX = 212, BeaconDomeY = 42;
    internal static class RoofBeacons {
        internal static readonly string[] Keys = {
            "winter.plow.christmas-pickup", "winter.plow.polar-post"
        };
        /// <summary>
        /// Per beacon SKU: where the beacon base goes in the cell and its scale factor.
        /// </summary>
        internal static readonly double[][] Spots = {
            new[] { 240.0, 58.0, 0.85 }, new[] { 178.0, 84.0, 0.72 }
        };
        /// <summary>
        /// Where the scaled dome centre lands, or null for SKUs without a beacon; for
        /// christmas-pickup, 240 + (212-213)·0.85 = 239.15 and 58 + (42-70)·0.85 = 34.2.
        /// </summary>
        internal static double[] Flash(string sku) {
            int i = Array.IndexOf(Keys, sku);
            if (i < 0) {
                return null;
            }
            double[] s = Spots[i];
            return new[] { s[0] + (BeaconDomeX - BeaconBaseX) * s[2],
                           s[1] + (BeaconDomeY - BeaconBaseY) * s[2] };
        }
    }

    /// <summary>
    /// Two-entry cache of loaded clips by SKU, with current the most recently used.
    /// </summary>
    static PlowClip current, previous;
    /// <summary>
    /// The clip returned for design 6; Get never loads or caches it.
    /// </summary>
    internal static PlowClip Private;
    /// <summary>
    /// Cached, masked beacon pixels from the classic sheet, loaded once on first successful use.
    /// </summary>
    static byte[] beacon;

    public string Sku { get; set; }
    public string Side { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Frames { get; set; }
    public int Fps { get; set; }
    public double GroundY { get; set; }
    public double BladeX { get; set; }
    public double VisibleLeft { get; set; }
    public double VisibleRight { get; set; }
    public double DistancePerCycle { get; set; }
    internal int TireX, TireY;  // Lowest opaque tire pixel in the ride cell.

    /// <summary>
    /// Finds where the tire meets the ground in the first frame: the lowest row with at least three
    /// pixels of alpha 144 or more inside the design's band.
    /// </summary>
    void MeasureContact() {
        int[] bounds = TireContactBands[Array.IndexOf(Designs,
            Sku.Substring("winter.plow.".Length))];
        // Band scaled to the real cell width; with Width 480 and the classic band, columns 40 to
        // 130 are read.
        int left = bounds[0] * Width / 480;
        int right = bounds[1] * Width / 480;
        int stride = (right - left) * 4;
        byte[] tire = new byte[stride * Height];
        Sheet.CopyPixels(new System.Windows.Int32Rect(left, 0,
            right - left, Height), tire, stride, 0);
        for (int y = Height - 1; y >= 0; y--) {
            int sum = 0, opaque = 0;
            for (int x = 0; x < right - left; x++) {
                if (tire[y * stride + x * 4 + 3] >= 144) {
                    sum += x;
                    opaque++;
                }
            }
            if (opaque >= 3) {
                // TireX is the mean x of the opaque pixels in that row; TireY is one below the
                // row, the bottom edge of the tire.
                TireX = left + sum / opaque;
                TireY = y + 1;
                return;
            }
        }
        throw new InvalidDataException("No wheel contact: " + Sku);
    }

    /// <summary>
    /// 0 draws full size, 1 uses the half-size sheet, 2 the quarter-size one; at Width 480, 400
    /// gives 0, 200 gives 1 and 100 gives 2.
    /// </summary>
    internal int DetailLevel(double width) {
        // Cell sizes not divisible by 8 always use full size, so downscaled sheets still split
        // into whole 4×4 cells.
        if (width >= Width * 0.72 || Width % 8 != 0 || Height % 8 != 0) {
            return 0;
        }
        return width >= Width * 0.32 ? 1 : 2;
    }

    internal BitmapSource SheetAt(int level) {
        if (level == 0) {
            return Sheet;
        }
        if (filtered[level] == null) {
            // Level 1 scales by 1/2 and level 2 by 1/4; the result is frozen and kept for later
            // calls.
            double factor = 1.0 / (1 << level);
            var transform = new TransformedBitmap(Sheet,
                new ScaleTransform(factor, factor));
            transform.Freeze();
            filtered[level] = transform;
        }
        return filtered[level];
    }

    /// <summary>
    /// Returns frame index cropped from the sheet that suits the drawn width, caching each crop per
    /// level.
    /// </summary>
    internal BitmapSource DisplayCell(int index, double drawWidth) {
        int level = DetailLevel(drawWidth);
        if (level == 0) {
            return Cell(index);
        }
        if (filteredCells[level, index] == null) {
            var sheet = SheetAt(level);
            // A downscaled cell is a quarter of the downscaled sheet in each direction, matching
            // the 4×4 layout.
            int w = sheet.PixelWidth / 4;
            int h = sheet.PixelHeight / 4;
            var crop = new CroppedBitmap(sheet, new System.Windows.Int32Rect(
                index % 4 * w, index / 4 * h, w, h));
            crop.Freeze();
            filteredCells[level, index] = crop;
        }
        return filteredCells[level, index];
    }

    /// <summary>
    /// Builds a clip from its manifest and sheet stream, throwing InvalidDataException on missing
    /// streams, a wrong SKU or out-of-range geometry.
    /// </summary>
    internal static PlowClip Read(string sku, Stream json, Stream png) {
        if (json == null || png == null) {
            throw new InvalidDataException("Missing vehicle clip: " + sku);
        }
        PlowClip clip;
        using (var reader = new StreamReader(json)) {
            clip = new JavaScriptSerializer().Deserialize<PlowClip>(reader.ReadToEnd());
        }
        if (clip == null || clip.Sku != sku || (clip.Side != "left"
            && clip.Side != "right") || clip.Width < 1 || clip.Width > 1024
            || clip.Height < 1 || clip.Height > 1024 || clip.Frames != 16
            || clip.Fps < 1 || clip.Fps > 120 || clip.VisibleLeft < 0
            || clip.VisibleRight <= clip.VisibleLeft
            || clip.VisibleRight > clip.Width || clip.GroundY <= 0
            || clip.GroundY > clip.Height || clip.BladeX < 0
            || clip.BladeX > clip.Width || clip.DistancePerCycle <= 0) {
            throw new InvalidDataException("Invalid vehicle clip geometry: " + sku);
        }

        var source = new BitmapImage();
        source.BeginInit();
        // OnLoad decodes the whole image now, so the stream can be disposed by the caller once
        // this returns.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.StreamSource = png;
        source.EndInit();
        // The sheet must be exactly four cells wide and four cells high.
        if (source.PixelWidth != clip.Width * 4 || source.PixelHeight != clip.Height * 4) {
            throw new InvalidDataException("Invalid vehicle sheet size: " + sku);
        }
        // Pbgra32 puts alpha at byte 3 and premultiplies colour, which the contact scan and beacon
        // blend rely on.
        var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
        converted.Freeze();
        clip.Sheet = converted;
        // Contact is measured before any beacon is blended in, so only the original pixels are
        // scanned.
        clip.MeasureContact();
        int beaconSite = Array.IndexOf(RoofBeacons.Keys, sku);
        if (beaconSite >= 0) {
            double[] spot = RoofBeacons.Spots[beaconSite];
            clip.Sheet = WithBeacon(clip.Sheet, clip.Width, clip.Height,
                spot[0], spot[1], spot[2]);
        }
        return clip;
    }

    /// <summary>
    /// Cuts the beacon panel from the classic plow's first frame and clears every pixel outside the
    /// dome and its base, leaving them fully transparent.
    /// </summary>
    static byte[] Beacon() {
        if (beacon != null) {
            return beacon;
        }
        using (Stream s = Studio.Asset("vehicles/winter.plow.classic/ride.png")) {
            if (s == null) {
                // With no classic sheet nothing is cached, so the load is tried again on the next
                // call.
                return null;
            }
            var src = new BitmapImage();
            src.BeginInit();
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.StreamSource = s;
            src.EndInit();
            var pb = new FormatConvertedBitmap(src, PixelFormats.Pbgra32, null, 0);
            int w = BeaconRight - BeaconLeft, h = BeaconBottom - BeaconTop;
            byte[] px = new byte[w * h * 4];
            pb.CopyPixels(new System.Windows.Int32Rect(BeaconLeft, BeaconTop, w, h), px,
                w * 4, 0);
            for (int y = 0; y < h; y++) {
                for (int x = 0; x < w; x++) {
                    // Anatomical bounds: the dome silhouette plus the lamp's
                    // flat base, so the bumper, light bar and hood stay solid.
                    double ix = x + BeaconLeft + 0.5, iy = y + BeaconTop + 0.5;
                    // Dome test is an ellipse centred at (212, 46) with radii 30 and 26, kept only
                    // above y 60.
                    double rx = (ix - BeaconDomeX) / 30, ry = (iy - 46) / 26;
                    bool dome = iy < 60 && rx * rx + ry * ry <= 1;
                    bool lampBase = iy >= 55 && ix >= 177 && ix <= 251;
                    if (!dome && !lampBase) {
                        for (int i = 0; i < 4; i++) {
                            px[(y * w + x) * 4 + i] = 0;
                        }
                    }
                }
            }
            beacon = px;
            return beacon;
        }
    }

    // Blends the classic plow's roof beacon, scaled about its base, over
    // every frame of the sheet.
    static BitmapSource WithBeacon(BitmapSource sheet, int cellWidth, int cellHeight,
        double cx, double baseY, double scale) {
        // Without the classic beacon asset the sheet is returned unchanged.
        byte[] b = Beacon();
        if (b == null) {
            return sheet;
        }
        int srcW = BeaconRight - BeaconLeft, srcH = BeaconBottom - BeaconTop;
        int stride = sheet.PixelWidth * 4;
        byte[] px = new byte[stride * sheet.PixelHeight];
        sheet.CopyPixels(px, stride, 0);
        // Destination bounds are the source rectangle scaled about the base point; for scale 0.85
        // at (240, 58) that is x 208–274 and y 13–61, clipped to the cell.
        int left = (int)Math.Floor(cx + (BeaconLeft - BeaconBaseX) * scale);
        int right = (int)Math.Ceiling(cx + (BeaconRight - BeaconBaseX) * scale);
        int top = (int)Math.Floor(baseY + (BeaconTop - BeaconBaseY) * scale);
        int bottom = (int)Math.Ceiling(baseY + (BeaconBottom - BeaconBaseY) * scale);
        // The same overlay is drawn at the same spot in each of the 16 frames.
        for (int frame = 0; frame < 16; frame++) {
            int ox = frame % 4 * cellWidth, oy = frame / 4 * cellHeight;
            for (int y = Math.Max(0, top); y < Math.Min(cellHeight, bottom); y++) {
                for (int x = Math.Max(0, left); x < Math.Min(cellWidth, right); x++) {
                    // Inverse-map the screen point into the source panel and
                    // blend pixel centres bilinearly.
                    double fx = (x + .5 - cx) / scale + BeaconBaseX - BeaconLeft - .5;
                    double fy = (y + .5 - baseY) / scale + BeaconBaseY - BeaconTop - .5;
                    int ix = (int)Math.Floor(fx), iy = (int)Math.Floor(fy);
                    double dx = fx - ix, dy = fy - iy;
                    var sum = new double[4];
                    for (int corner = 0; corner < 4; corner++) {
                        // Corner bit 0 steps right and bit 1 steps down; corners outside the panel
                        // count as transparent.
                        int cxx = ix + (corner & 1), cyy = iy + (corner >> 1);
                        if (cxx < 0 || cyy < 0 || cxx >= srcW || cyy >= srcH) {
                            continue;
                        }
                        double weight = ((corner & 1) == 1 ? dx : 1 - dx)
                            * ((corner >> 1) == 1 ? dy : 1 - dy);
                        int s = (cyy * srcW + cxx) * 4;
                        for (int c = 0; c < 4; c++) {
                            sum[c] += b[s + c] * weight;
                        }
                    }
                    // Pixels with almost no beacon alpha keep the vehicle pixel untouched.
                    if (sum[3] < 1) {
                        continue;
                    }
                    int d = (oy + y) * stride + (ox + x) * 4;
                    // Premultiplied "over": result = beacon + vehicle × (1 − beacon alpha), capped
                    // at 255.
                    double coverage = 1 - sum[3] / 255.0;
                    for (int i = 0; i < 4; i++) {
                        px[d + i] = (byte)Math.Min(255,
                            Math.Round(sum[i] + px[d + i] * coverage));
                    }
                }
            }
        }
        var flashed = BitmapSource.Create(sheet.PixelWidth, sheet.PixelHeight,
            96, 96, PixelFormats.Pbgra32, null, px, stride);
        flashed.Freeze();
        return flashed;
    }

    /// <summary>
    /// Returns the clip for a design index, or null when the index has no design or its assets are
    /// missing; Read errors still throw.
    /// </summary>
    internal static PlowClip Get(int design) {
        if (design == 6) {
            return Private;
        }
        if (design < 0 || design >= Designs.Length || Designs[design] == null) {
            return null;
        }
        string sku = "winter.plow." + Designs[design];
        // A hit on current returns it directly.
        if (current != null && current.Sku == sku) {
            return current;
        }
        if (previous != null && previous.Sku == sku) {
            // A hit on previous swaps the two, so switching back and forth between two vehicles
            // never reloads.
            var swap = current; current = previous; previous = swap;
            return current;
        }
        using (Stream json = Studio.Asset("vehicles/" + sku + "/manifest.json"))
        using (Stream png = Studio.Asset("vehicles/" + sku + "/ride.png")) {
            if (json == null || png == null) {
                return null;
            }
            var fresh = Read(sku, json, png);
            // A fresh load pushes current to previous and drops the older previous clip.
            previous = current;
            current = fresh;
            return current;
        }
    }

    internal BitmapSource Sheet;
    /// <summary>
    /// Full-size frame index cropped from the sheet row by row, four per row, and kept for reuse.
    /// </summary>
    internal BitmapSource Cell(int index) {
        if (cells[index] == null) {
            var crop = new CroppedBitmap(Sheet, new System.Windows.Int32Rect(
                index % 4 * Width, index / 4 * Height, Width, Height));
            crop.Freeze();
            cells[index] = crop;
        }
        return cells[index];
    }

    /// <summary>
    /// Maps distance travelled to a frame so the animation advances one cycle per DistancePerCycle,
    /// scaled; for 200 and scale 0.5, distance 250 gives 2.5 cycles and frame 8.
    /// </summary>
    internal int FrameAt(double worldDistance, double scale) {
        double cycles = worldDistance / (DistancePerCycle * scale);
        // Only the fractional part of the cycle count picks the frame, so negative distances also
        // land in range; Min keeps the result at most Frames - 1.
        return Math.Min(Frames - 1, (int)Math.Floor((
            cycles - Math.Floor(cycles)) * Frames));
    }
}
}
