using System;
using System.Globalization;

namespace PeldaRo
{
internal sealed class WallpaperProfile
{
    public string aspect { get; set; }
    public string mode { get; set; }
}

/// <summary>
/// One image of a scene in the wallpaper catalog. focus is the preferred centre (x, y) and safe
/// the area (left, top, right, bottom) that must stay visible, all as fractions of the image.
/// </summary>
internal sealed class WallpaperVariant
{
    public string sha256 { get; set; }
    public long bytes { get; set; }
    public int width { get; set; }
    public int height { get; set; }
    public string aspect { get; set; }
    public double[] focus { get; set; }
    public double[] safe { get; set; }

    /// <summary>
    /// Covering a w×h screen keeps min(1, a) of the width and min(1, 1/a) of the height, a being
    /// the screen's aspect over the image's, as in AdaptiveWallpaper.Render.
    /// </summary>
    internal bool FitsSafe(int w, int h)
    {
        double a = (double)w * height / ((double)h * width);
        return safe[2] - safe[0] <= Math.Min(1, a) && safe[3] - safe[1] <= Math.Min(1, 1 / a);
    }
    /// <summary>
    /// Image pixels per screen pixel. Cover keeps the smaller ratio, fit the larger: 3840×2160 on
    /// 2560×1440 gives 1.5 either way, 1920×1080 on 3840×2160 gives 0.5.
    /// </summary>
    internal double Coverage(int w, int h, bool fit)
    {
        double x = (double)width / w, y = (double)height / h;
        return fit ? Math.Max(x, y) : Math.Min(x, y);
    }
    /// <summary>
    /// Size and mode in plain text, then a hash of the image, fit colour, focus and safe area.
    /// </summary>
    internal string RenderKey(int w, int h, bool fit, string fitColor)
    {
        string detail = String.Join("|", sha256, fitColor ?? "", String.Join(",", Array.ConvertAll(focus, Number)), String.Join(",", Array.ConvertAll(safe, Number)));
        return w + "x" + h + (fit ? "-fit-" : "-cover-") + WallpaperDelivery.HashText(detail).Substring(0, 16);
    }
    private static string Number(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
}
}
