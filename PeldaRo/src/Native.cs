using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = System.Drawing.Point;

namespace PeldaRo
{
    /// <summary>
    /// SystemParametersInfo actions.
    /// </summary>
    static class SPI
    {
        /// <summary>
        /// Reloads the system cursors, undoing SetSystemCursor.
        /// </summary>
        internal const uint SETCURSORS = 0x57;
    }

    static class Native
    {
        /// <summary>
        /// The native RECT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct WinRect { internal int L, T, R, B; }

        internal struct Display
        {
            internal Rectangle Bounds, Work;
            internal string DeviceName;
            /// <summary>
            /// The monitor's device path, which stays the same when displays are renumbered; the
            /// device name stands in when Windows gives none.
            /// </summary>
            internal string EffectId;
            internal bool Primary;
        }

        /// <summary>
        /// A cursor made by MakePointer. Apply puts it in place of the system arrow until
        /// SPI.SETCURSORS reloads the system cursors.
        /// </summary>
        internal sealed class PointerHandle : IDisposable
        {
            IntPtr cursor;
            internal PointerHandle(IntPtr cursor) { this.cursor = cursor; }
            internal bool Apply() {
                // SetSystemCursor takes ownership of the cursor it is given, so it gets a copy.
                IntPtr copy = CopyIcon(cursor);
                if (copy == IntPtr.Zero) return false;
                if (SetSystemCursor(copy, OcrNormal)) return true;
                DestroyCursor(copy);
                return false;
            }
            public void Dispose() { if (cursor != IntPtr.Zero) DestroyCursor(cursor); cursor = IntPtr.Zero; }
        }

        const int GwlExStyle = -20, GwHwndPrev = 3, SmCxCursor = 13, MonitorDefaultToNearest = 2;
        const int WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExNoActivate = 0x08000000;
        const int DwmwaExtendedFrameBounds = 9, DwmwaCloaked = 14;
        const uint SwpNoSize = 1, SwpNoMove = 2, SwpNoActivate = 0x10, OcrNormal = 32512;
        static readonly IntPtr TopMost = new IntPtr(-1);

        /// <summary>
        /// Windows made by PrepareOverlay and FindGpuLayer: they draw the effects, so snow never
        /// settles on them.
        /// </summary>
        internal static readonly HashSet<IntPtr> Overlays = new HashSet<IntPtr>();
        /// <summary>
        /// Device pixels of transparent margin around a window's visible card, keyed by handle;
        /// Windows shrinks that window's box by them.
        /// </summary>
        internal static readonly Dictionary<IntPtr, int> SnowInsets = new Dictionary<IntPtr, int>();
        /// <summary>
        /// Hotspots as fractions of the pointer image, two per pointer index.
        /// </summary>
        static readonly double[] hotspots = { .16, .1, .5, .5, .2, .06, .06, .06, .125, .27, .08, .08, .5, .5 };

        static Rectangle Box(WinRect r) { return Rectangle.FromLTRB(r.L, r.T, r.R, r.B); }

        internal static List<Display> Displays() {
            var list = new List<Display>();
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, dc, rect, data) => {
                var info = new MonitorInfoEx { Size = Marshal.SizeOf(typeof(MonitorInfoEx)) };
                if (!GetMonitorInfo(monitor, ref info)) return true;
                var device = new DisplayDevice { Size = Marshal.SizeOf(typeof(DisplayDevice)) };
                // Flag 1 asks for the monitor's device interface path.
                bool named = EnumDisplayDevices(info.Device, 0, ref device, 1) && !string.IsNullOrEmpty(device.Id);
                list.Add(new Display { Bounds = Box(info.Monitor), Work = Box(info.Work), DeviceName = info.Device,
                    Primary = (info.Flags & 1) != 0, EffectId = named ? device.Id : info.Device });
                return true;
            }, IntPtr.Zero);
            return list;
        }

        /// <summary>
        /// Visible top-level windows from the top of the z-order down, with their visible frames.
        /// Minimized, cloaked and click-through windows, the desktop and the effect layers are left out.
        /// </summary>
        internal static List<Edge> Windows() {
            var list = new List<Edge>();
            var name = new StringBuilder(64);
            EnumWindows((h, data) => {
                int exStyle = GetWindowLong(h, GwlExStyle), cloaked, inset;
                WinRect r;
                if (!IsWindowVisible(h) || IsIconic(h) || Overlays.Contains(h) || (exStyle & WsExTransparent) != 0 ||
                    DwmGetWindowAttribute(h, DwmwaCloaked, out cloaked, 4) == 0 && cloaked != 0) return true;
                // The extended frame leaves out the invisible resize borders.
                if (DwmGetWindowAttribute(h, DwmwaExtendedFrameBounds, out r, 16) != 0 && !GetWindowRect(h, out r)) return true;
                GetClassName(h, name, name.Capacity);
                string kind = name.ToString();
                if (kind == "Progman" || kind == "WorkerW") return true;
                Rectangle box = Box(r);
                if (SnowInsets.TryGetValue(h, out inset)) box.Inflate(-inset, -inset);
                if (box.Width <= 0 || box.Height <= 0) return true;
                list.Add(new Edge(h, box, kind == "Shell_TrayWnd" || kind == "Shell_SecondaryTrayWnd") {
                    Maximized = IsZoomed(h), Utility = (exStyle & (WsExToolWindow | WsExNoActivate)) != 0 });
                return true;
            }, IntPtr.Zero);
            return list;
        }

        /// <summary>
        /// Makes the window click-through, never active and out of the taskbar and Alt+Tab, puts
        /// it topmost over area in device pixels and records it in Overlays.
        /// </summary>
        internal static IntPtr PrepareOverlay(System.Windows.Window window, Rectangle area) {
            IntPtr h = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            SetWindowLong(h, GwlExStyle, GetWindowLong(h, GwlExStyle) | WsExTransparent | WsExToolWindow | WsExNoActivate);
            SetWindowPos(h, TopMost, area.X, area.Y, area.Width, area.Height, SwpNoActivate);
            Overlays.Add(h);
            return h;
        }

        /// <summary>
        /// Effective DPI of the monitor nearest area, or 0 when it can't be read.
        /// </summary>
        internal static uint OverlayDpi(Rectangle area) {
            var r = new WinRect { L = area.Left, T = area.Top, R = area.Right, B = area.Bottom };
            uint x, y;
            return GetDpiForMonitor(MonitorFromRect(ref r, MonitorDefaultToNearest), 0, out x, out y) == 0 ? x : 0;
        }

        /// <summary>
        /// The window the native renderer opened over area: a window of this process, not yet an
        /// overlay, that covers exactly area. It joins Overlays; zero when there is none.
        /// </summary>
        internal static IntPtr FindGpuLayer(Rectangle area) {
            IntPtr found = IntPtr.Zero;
            uint own = GetCurrentProcessId();
            EnumWindows((h, data) => {
                uint pid;
                WinRect r;
                GetWindowThreadProcessId(h, out pid);
                if (pid != own || Overlays.Contains(h) || !GetWindowRect(h, out r) || Box(r) != area) return true;
                found = h;
                return false;
            }, IntPtr.Zero);
            if (found != IntPtr.Zero) Overlays.Add(found);
            return found;
        }

        /// <summary>
        /// Raises a snow layer back to the top when a window above it overlaps its area, as a
        /// clicked taskbar or another topmost window does.
        /// </summary>
        internal static void KeepSnowVisible(Dictionary<IntPtr, Rectangle> layers) {
            foreach (KeyValuePair<IntPtr, Rectangle> layer in layers)
                for (IntPtr h = GetWindow(layer.Key, GwHwndPrev); h != IntPtr.Zero; h = GetWindow(h, GwHwndPrev)) {
                    WinRect r;
                    if (layers.ContainsKey(h) || !IsWindowVisible(h) || !GetWindowRect(h, out r) || !Box(r).IntersectsWith(layer.Value)) continue;
                    SetWindowPos(layer.Key, TopMost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
                    break;
                }
        }

        /// <summary>
        /// The system pointer size in pixels.
        /// </summary>
        internal static int PointerSize { get { return GetSystemMetrics(SmCxCursor); } }

        internal static Point PointerHotspot(int index, int size) {
            return new Point((int)Math.Round(hotspots[2 * index] * (size - 1)), (int)Math.Round(hotspots[2 * index + 1] * (size - 1)));
        }

        /// <summary>
        /// A size×size cursor from icon, with the pointer's hotspot; null when icon is missing or
        /// Windows can't make the cursor.
        /// </summary>
        internal static PointerHandle MakePointer(int index, BitmapSource icon, int size) {
            if (icon == null || size <= 0) return null;
            var visual = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            using (DrawingContext dc = visual.RenderOpen()) dc.DrawImage(icon, new System.Windows.Rect(0, 0, size, size));
            var rendered = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(visual);
            // Cursor colour bitmaps carry straight, not premultiplied, alpha.
            var pixels = new byte[size * size * 4];
            new FormatConvertedBitmap(rendered, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, size * 4, 0);
            // A negative height makes the DIB top-down, as the pixels are.
            var header = new BitmapInfoHeader { Size = 40, Width = size, Height = -size, Planes = 1, BitCount = 32 };
            IntPtr bits, color = CreateDIBSection(IntPtr.Zero, ref header, 0, out bits, IntPtr.Zero, 0);
            if (color == IntPtr.Zero) return null;
            Marshal.Copy(pixels, 0, bits, pixels.Length);
            // The monochrome mask is all zero; rows are padded to 16 bits.
            IntPtr mask = CreateBitmap(size, size, 1, 1, new byte[(size + 15) / 16 * 2 * size]);
            Point hot = PointerHotspot(index, size);
            var info = new IconInfo { Icon = false, X = hot.X, Y = hot.Y, Mask = mask, Color = color };
            IntPtr cursor = CreateIconIndirect(ref info);
            DeleteObject(mask); DeleteObject(color);
            return cursor == IntPtr.Zero ? null : new PointerHandle(cursor);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct MonitorInfoEx {
            public int Size; public WinRect Monitor, Work; public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DisplayDevice {
            public int Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Text;
            public uint State;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Id;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Key;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct BitmapInfoHeader {
            public int Size, Width, Height; public short Planes, BitCount;
            public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct IconInfo { public bool Icon; public int X, Y; public IntPtr Mask, Color; }
        delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
        delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);

        [DllImport("user32")] internal static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32")] internal static extern bool GetCursorPos(out Point lpPoint);
        [DllImport("user32")] internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("user32")] internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32", CharSet = CharSet.Unicode)] internal static extern bool SystemParametersInfo(uint uiAction, uint uiParam, string pvParam, uint fWinIni);
        [DllImport("kernel32", EntryPoint = "GetCurrentThreadId")] internal static extern uint CurrentThreadId();
        [DllImport("kernel32")] static extern uint GetCurrentProcessId();
        [DllImport("user32")] static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32")] static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);
        [DllImport("user32", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfoEx lpmi);
        [DllImport("user32", CharSet = CharSet.Unicode)] static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DisplayDevice lpDisplayDevice, uint dwFlags);
        [DllImport("user32")] static extern IntPtr MonitorFromRect(ref WinRect lprc, uint dwFlags);
        [DllImport("shcore")] static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);
        [DllImport("user32")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32")] static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32")] static extern bool IsZoomed(IntPtr hWnd);
        [DllImport("user32")] internal static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32")] internal static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32")] internal static extern bool GetWindowRect(IntPtr hWnd, out WinRect lpRect);
        [DllImport("user32")] static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
        [DllImport("user32")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("user32", CharSet = CharSet.Unicode)] internal static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
        [DllImport("user32")] static extern int GetSystemMetrics(int nIndex);
        [DllImport("dwmapi")] static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out WinRect pvAttribute, int cbAttribute);
        [DllImport("dwmapi")] static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);
        [DllImport("user32")] static extern IntPtr CreateIconIndirect(ref IconInfo piconinfo);
        [DllImport("user32")] static extern IntPtr CopyIcon(IntPtr hIcon);
        [DllImport("user32")] static extern bool DestroyCursor(IntPtr hCursor);
        [DllImport("user32")] static extern bool SetSystemCursor(IntPtr hcur, uint id);
        [DllImport("gdi32")] static extern IntPtr CreateDIBSection(IntPtr hdc, ref BitmapInfoHeader pbmi, uint usage, out IntPtr ppvBits, IntPtr hSection, uint offset);
        [DllImport("gdi32")] static extern IntPtr CreateBitmap(int nWidth, int nHeight, uint nPlanes, uint nBitCount, byte[] lpBits);
        [DllImport("gdi32")] static extern bool DeleteObject(IntPtr ho);
    }
}
