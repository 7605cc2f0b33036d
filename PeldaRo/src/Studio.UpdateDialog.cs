/*
 * Checks for updates and shows the update dialog, and also turns a chosen wallpaper and display
 * size into a rendered PNG. RefreshUpdateOffer first tries the online feed, treating failure only
 * as a network problem. It then scans for a local release on a worker thread, sets the status
 * label, and may call ShowUpdate. ShowUpdate opens a borderless topmost window and disables Panel
 * until that window closes. Confirming prepares the release off the UI thread, starts its host,
 * and closes Panel. Separately, WallpaperChoice clamps user settings, and AdaptiveWallpaper
 * renders a fill-crop or fit image, reusing a cached file only when its stored SHA-256 matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PeldaRo {
    sealed partial class Studio : IDisposable {
        [StructLayout(LayoutKind.Sequential)] internal struct MoveRect { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)]
        struct MonitorData { public int Size; public MoveRect Monitor; public MoveRect Work; public int Flags; }

        private async Task RefreshUpdateOffer(bool atStartup)
        {
            // This guard stops overlapping checks, and stops a check from starting during an
            // install. Returning after disposal leaves checking set, so no further check starts.
            if (checking || installing || disposed) return;
            checking = true;
            UpdateLabels();
            var started = Stopwatch.StartNew();
            bool offlinePolicy = false;
            // A null feed, for example with no config, skips the online fetch and goes straight to
            // the local scan.
            var feed = OnlineUpdate.FeedUri(pipConfig == null ? null : pipConfig.apiBase);
            if (feed != null) {
                try {
                    // downloadPercent is reset to -1 before and after the fetch, so no stale
                    // percentage survives it.
                    downloadPercent = -1;
                    await OnlineUpdate.Fetch(feed, LocalUpdate.Installed, LocalUpdate.Root,
                        ReportDownloadPercent, CancellationToken.None);
                } catch { offlinePolicy = true; }
                downloadPercent = -1;
                if (disposed) return;
            }
            // A scan exception is not thrown on: it clears the offer and marks the check as
            // failed.
            try { offer = await Task.Run(() => FindLocalUpdate()); checkFailed = false; }
            catch { offer = null; checkFailed = true; }
            // Manual checks last at least 900 ms. A check done in 300 ms waits 600 ms more;
            // startup checks never wait.
            if (!atStartup && started.ElapsedMilliseconds < 900)
                await Task.Delay(900 - (int)started.ElapsedMilliseconds);
            if (disposed) return;
            checking = false;
            // checkFailed wins and shows "UpdateInvalid". A network failure shows "UpdateNetwork"
            // only when no local offer was found. Every other case shows "UpToDate", even when an
            // offer exists.
            statusKey = checkFailed ? "UpdateInvalid" : offlinePolicy && offer == null ? "UpdateNetwork" : "UpToDate";
            UpdateLabels();
            // Startup checks show the dialog even after an earlier failed install; manual checks
            // do not once updateBroken is set.
            if (offer != null && (atStartup || !updateBroken)) ShowUpdate();
        }

        private void ShowUpdate()
        {
            // At most one update window is visible at a time.
            if (disposed || (updateGate != null && updateGate.IsVisible)) return;
            // The offer is captured now, so a later refresh can't change the release this dialog
            // installs.
            var release = offer;
            if (release == null) return;
            var panel = Panel;
            panel.IsEnabled = false;
            Border dialog = null;
            var gate = updateGate = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                ShowInTaskbar = false, Topmost = true, WindowStartupLocation = WindowStartupLocation.Manual,
                SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, UseLayoutRounding = true, SnapsToDevicePixels = true };
            TextOptions.SetTextRenderingMode(gate, TextRenderingMode.ClearType);
            TextOptions.SetTextFormattingMode(gate, TextFormattingMode.Display);
            // Records the dialog margin in device pixels, keyed by window handle; a margin of 20
            // at scale 1.5 stores 30. dialog is assigned below, before Show, so it is set when
            // this fires.
            gate.SourceInitialized += delegate {
                PresentationSource source = PresentationSource.FromVisual(gate);
                double scale = source != null && source.CompositionTarget != null ? source.CompositionTarget.TransformToDevice.M11 : 1.0;
                Native.SnowInsets[new System.Windows.Interop.WindowInteropHelper(gate).Handle] =
                    (int)Math.Round(dialog.Margin.Left * scale);
            };
            gate.Closed += delegate { Native.SnowInsets.Remove(new System.Windows.Interop.WindowInteropHelper(gate).Handle); };
            bool released = false;
            // Any close not started by releaseGate is cancelled, so the window can only be
            // dismissed through its buttons.
            gate.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) { if (!released) e.Cancel = true; };
            // updateGate is cleared only if it still refers to this window, and Panel is
            // re-enabled however the window closed.
            gate.Closed += delegate { if (updateGate == gate) updateGate = null; Panel.IsEnabled = true; };
                  Action releaseGate = delegate { released = true; gate.Close(); };

            var root = new Border(); gate.Content = root;
            // The margin leaves transparent room around the plate for the drop shadow; the same
            // margin is what SnowInsets records.
            dialog = new Border { Margin = new Thickness(S(Shadow)), CornerRadius = new CornerRadius(S(8)), Background = onbPlate, BorderBrush = Brushes.White, BorderThickness = new Thickness(1),
                Padding = new Thickness(S(24), S(22), S(24), S(20)) };
            dialog.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = S(24),
                Direction = 270, ShadowDepth = S(Shadow * .45), Opacity = .26 };
            var layout = new Grid(); layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var body = new TextBlock { Text = T("UpdateReady"), Foreground = payInk, FontSize = S(16), LineStackingStrategy = LineStackingStrategy.BlockLineHeight, TextWrapping = TextWrapping.Wrap };
            var progress = new ProgressBar { Height = S(7), Margin = new Thickness(0, S(16), 0, 0), Minimum = 0, Maximum = 100,
                Visibility = Visibility.Collapsed, Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(127, 184, 255)), BorderThickness = new Thickness(1), Foreground = payBlue };
            var text = new StackPanel(); text.Children.Add(body); text.Children.Add(progress);
            var later = S(new Button { Content = T("QuitApp"), MinWidth = S(110), Height = S(38), Margin = new Thickness(0, 0, S(10), 0),
                Background = Brushes.White, BorderBrush = onbLine, Foreground = payInk });
            var confirm = S(new Button { Content = T("UpdateNow"), MinWidth = S(132), Height = S(38), IsDefault = true,
                Background = payBlue, BorderBrush = payBlue, Foreground = Brushes.White });
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, S(26), 0, 0) };
            buttons.Children.Add(later); buttons.Children.Add(confirm); layout.Children.Add(text); Grid.SetRow(buttons, 1); layout.Children.Add(buttons);
            // With a fixed height, the star row absorbs spare space and the auto row pins the
            // buttons to the bottom.
            dialog.Height = S(228);
            dialog.Child = layout;
            root.Child = dialog;
            // Centering waits for Loaded because ActualWidth and ActualHeight are known only after
            // SizeToContent layout.
            gate.Loaded += delegate {
                Rect work = SystemParameters.WorkArea;
                gate.Left = work.Left + (work.Width - gate.ActualWidth) / 2;
                gate.Top = work.Top + (work.Height - gate.ActualHeight) / 2;
            };
            // The button reads "QuitApp" until an install has failed, then "Later".
            Action labelLater = delegate { later.Content = T(updateBroken ? "Later" : "QuitApp"); };
            labelLater();

            // Before a failure this button also closes Panel; after one, it only dismisses the
            // dialog.
            later.Click += delegate {
                if (installing) return;
                if (updateBroken) releaseGate();
                else { releaseGate(); Panel.Close(); }
            };
            confirm.Click += async delegate {
                // No app work begins until the user explicitly reaches and confirms it.
                if (installing) return;
                installing = true; confirm.IsEnabled = later.IsEnabled = false; body.Text = T("PreparingUpdate"); progress.Visibility = Visibility.Visible;
                string host = null;
                try {
                    // Progress<int> is created on the UI thread, so reports from the worker update
                    // the bar back on that thread.
                    IProgress<int> meter = new Progress<int>(p => progress.Value = p);
                    host = await Task.Run(() => release.Prepare(LocalUpdate.Root, meter.Report));
                    LocalUpdate.StartHost(host);
                } catch {
                    // host is non-null only if Prepare returned, so cleanup runs when StartHost
                    // failed on a prepared host.
                    if (host != null) LocalUpdate.Clean(host);
                    installing = false;
                    updateBroken = true; labelLater();
                    body.Text = T("UpdateFailed"); progress.Visibility = Visibility.Collapsed; confirm.IsEnabled = later.IsEnabled = true; confirm.Focus(); return;
                }
                installing = false; releaseGate(); Panel.Close();
            };
            gate.Show();
        }
    }

    sealed class WallpaperDisplay {
        public string Id;
        public int Width, Height;
        /// <summary>
        /// A square display is not portrait; only a strictly taller one is.
        /// </summary>
        public bool Portrait { get { return Height > Width; } }
        public double Scale = 1;
    }

    sealed class WallpaperChoice {
        public string Scene { get; set; }
        public string Mode { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Zoom { get; set; }

        public WallpaperChoice() {
            Mode = "Auto";
            X = Y = .5;
            Zoom = 1;
        }

        /// <summary>
        /// Returns a new copy and throws for a scene not in Wallpapers.Ids. An unknown mode becomes
        /// "Auto". X and Y are clamped to 0..1 and Zoom to 1..3, so X = 1.4 gives 1 and a NaN Zoom
        /// gives 1.
        /// </summary>
        internal WallpaperChoice Normalized() {
            if (Array.IndexOf(Wallpapers.Ids, Scene) < 0) throw new ArgumentException("Unknown wallpaper");
            return new WallpaperChoice {
                Scene = Scene,
                Mode = Mode == "Fit" || Mode == "Fill" ? Mode : "Auto",
                X = Limit(X, 0, 1, .5),
                Y = Limit(Y, 0, 1, .5),
                Zoom = Limit(Zoom, 1, 3, 1)
            };
        }

        private static double Limit(double n, double min, double max, double fallback) {
            if (double.IsNaN(n) || double.IsInfinity(n)) return fallback;
            return Math.Max(min, Math.Min(max, n));
        }
    }

    static class AdaptiveWallpaper {
        /// <summary>
        /// Both sides must be 1..32768 and the area at most 80,000,000: 10000x8000 passes,
        /// 10000x8001 fails.
        /// </summary>
        internal static bool SafeSize(int w, int h) {
            return w > 0 && h > 0 && w <= 32768 && h <= 32768 && (long)w * h <= 80000000L;
        }

        /// <summary>
        /// Returns where a window of width visible starts, as a fraction of the source. It centers
        /// the window on focus within 0..1, then pulls it to cover the safe range start..end if
        /// that fits. For visible .5, focus .9, start .2, end .6: safe = .5, lower = .1, upper =
        /// .2, so the result is .2.
        /// </summary>
        private static double CropOrigin(double visible, double focus, double start, double end) {
            double safe = Math.Max(0, Math.Min(1 - visible, focus - visible / 2));
            double lower = Math.Max(0, end - visible);
            double upper = Math.Min(1 - visible, start);
            return lower <= upper ? Math.Max(lower, Math.Min(upper, safe)) : safe;
        }

        internal static string Prepare(string directory, WallpaperEntry scene, WallpaperVariant variant,
                                       string source, int width, int height) {
            Directory.CreateDirectory(directory);
            bool fit = scene.UseFit(variant, width, height);
            string output = Path.Combine(directory, scene.id + "-v7-" + variant.RenderKey(width, height, fit, scene.fitColor) + ".png");
            // The cached PNG is reused only if its sidecar hash matches the file's current hash.
            if (File.Exists(output) && File.Exists(output + ".sha256") && File.ReadAllText(output + ".sha256") == WallpaperDelivery.HashFile(output)) return output;
            // A unique temp name keeps concurrent renders of the same output apart.
            string temporary = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                Render(variant, source, width, height, fit, scene.fitColor, temporary);
                string hash = WallpaperDelivery.HashFile(temporary);
                if (File.Exists(output)) File.Replace(temporary, output, null); else File.Move(temporary, output);
                // The hash is written after the move, so an interrupted run leaves a missing or
                // stale sidecar and forces a re-render.
                WallpaperDelivery.WriteAtomic(output + ".sha256", System.Text.Encoding.ASCII.GetBytes(hash));
                return output;
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        private static void Render(WallpaperVariant v, string source, int width, int height, bool fit,
                                   string fitColor, string output) {
            using (var image = new System.Drawing.Bitmap(source)) {
                // Rejects a source that is not JPEG or whose size differs from the variant's
                // recorded width and height.
                if (image.Width != v.width || image.Height != v.height || image.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Jpeg.Guid)
                    throw new System.IO.InvalidDataException("Wallpaper format or dimensions do not match its manifest.");
                // aspect is the target aspect over the source aspect. For 1920x1080 from 4000x3000
                // it is 1.333, so the full width and .75 of the height are used.
                double aspect = (double)width * v.height / ((double)height * v.width), sourceWidth = Math.Min(1, aspect), sourceHeight = Math.Min(1, 1 / aspect);
                var target = new System.Drawing.Rectangle(0, 0, width, height);
                if (fit) {
                    // Fit letterboxes instead of cropping: 4000x3000 into 1920x1080 gives scale
                    // .36, drawn as 1440x1080 at x = 240.
                    double scale = Math.Min((double)width / v.width, (double)height / v.height);
                    int drawWidth = Math.Max(1, (int)Math.Round(v.width * scale)); int drawHeight = Math.Max(1, (int)Math.Round(v.height * scale));
                    target = new System.Drawing.Rectangle((width - drawWidth) / 2, (height - drawHeight) / 2, drawWidth, drawHeight);
                    sourceWidth = sourceHeight = 1;
                }
                double sourceX = CropOrigin(sourceWidth, v.focus[0], v.safe[0], v.safe[2]);
                double sourceY = CropOrigin(sourceHeight, v.focus[1], v.safe[1], v.safe[3]);
                using (var product = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                using (var graphics = System.Drawing.Graphics.FromImage(product))
                using (var attributes = new System.Drawing.Imaging.ImageAttributes()) {
                    // Bars are filled with fitColor, or with the source's top-left pixel when it
                    // is null.
                    if (fit) graphics.Clear(fitColor == null ? image.GetPixel(0, 0) : System.Drawing.ColorTranslator.FromHtml(fitColor));
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    // Mirrored edge sampling keeps bicubic filtering from pulling in blank pixels
                    // at the crop borders.
                    attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, target,
                        (float)(sourceX * v.width), (float)(sourceY * v.height), (float)(sourceWidth * v.width), (float)(sourceHeight * v.height),
                        System.Drawing.GraphicsUnit.Pixel, attributes);
                    product.Save(output, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }
    }
}
