/*
 * Hosts a SnowView in a borderless WPF window sized to one display. Once a handle exists, it hooks
 * window messages. On Loaded it pins the window topmost, applies the display DPI and opens the
 * view's backend. If the backend becomes active, the separate GPU layer takes over and this window
 * shrinks to 1x1 until the view's FallbackNeeded restores full size. SetCovered hides or shows
 * both layers together.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;

namespace PeldaRo
{
    // A transparent, click-through topmost window covering one display.
    sealed class Overlay : Window
    {
        /// <summary>
        /// Standard Win32 values: SW_HIDE, SW_SHOWNOACTIVATE, SWP_NOACTIVATE, WM_NCHITTEST and
        /// WM_DPICHANGED.
        /// </summary>
        const int SwHide = 0, SwShowNoActivate = 8, SwpNoActivate = 0x10, WmNcHitTest = 0x84, WmDpiChanged = 0x02E0;
        /// <summary>
        /// Both are -1: HWND_TOPMOST for SetWindowPos and HTTRANSPARENT as a hit-test answer.
        /// </summary>
        static readonly IntPtr TopMost = new IntPtr(-1), HitTransparent = new IntPtr(-1);
        internal readonly SnowView View;
        internal readonly Rectangle Area;
        internal Rectangle WorkArea;
        internal IntPtr Hwnd;
        internal string DisplayName;
        internal bool Primary;
        IntPtr gpuLayer;
        bool hiddenForWindow;
        bool fallbackShrunk;
        internal void SetCovered(bool covered) {
            // Repeated calls with the same state do nothing; covering also clears pending gift
            // hits.
            if (hiddenForWindow == covered) return;
            hiddenForWindow = covered;
            if (covered) View.ClearGiftHits();
            if (gpuLayer != IntPtr.Zero && View.Backend.Active) Native.ShowWindow(gpuLayer, covered ? SwHide : SwShowNoActivate);
            if (Hwnd != IntPtr.Zero) Native.ShowWindow(Hwnd, covered ? SwHide : SwShowNoActivate);
        }
        internal IntPtr VisibleLayer {
            get {
                if (hiddenForWindow) return IntPtr.Zero;
                // Returns zero while covered, the GPU layer while the backend is active, and
                // otherwise the WPF window handle.
                return View.Backend.Active && gpuLayer != IntPtr.Zero ? gpuLayer : Hwnd;
            }
        }
        void SetDisplayDpi(uint dpi) {
            // Scale is dpi divided by 96, clamped to 0.9..2.5: 144 gives 1.5, 288 clamps to 2.5,
            // and 0 is ignored.
            if (dpi != 0) View.World.DisplayScale = Math.Max(0.9, Math.Min(2.5, dpi / 96d));
        }
        public Overlay(Rectangle area) {
            Area = area;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            Topmost = true;
            ShowActivated = false;
            ShowInTaskbar = false;
            Focusable = false;
            IsHitTestVisible = false;
            Width = area.Width;
            Height = area.Height;
            Left = area.X;
            Top = area.Y;
            View = new SnowView(area);
            Content = View;
            SourceInitialized += (sender, e) => {
                Hwnd = Native.PrepareOverlay(this, Area);
                HwndSource.FromHwnd(Hwnd).AddHook(WindowHook);
            };
            Loaded += (sender, e) => {
                Native.SetWindowPos(Hwnd, TopMost, area.X, area.Y, area.Width, area.Height, SwpNoActivate);
                SetDisplayDpi(Native.OverlayDpi(Area));
                View.Backend.Open(Hwnd, area);
                if (View.Backend.Active) {
                    gpuLayer = Native.FindGpuLayer(Area);
                    ShrinkFallbackWindow();
                }
            };
            View.FallbackNeeded = RestoreFallbackWindow;
            Closed += (sender, e) => {
                View.ClearGiftHits();
                View.Backend.Dispose();
                Native.Overlays.Remove(Hwnd);
            };
        }
        void ShrinkFallbackWindow() {
            // The flag makes shrinking and restoring idempotent, so each resizes only on a real
            // change.
            if (fallbackShrunk) return;
            fallbackShrunk = true;
            Width = 1;
            Height = 1;
            Native.SetWindowPos(Hwnd, TopMost, Area.X, Area.Y, 1, 1, SwpNoActivate);
        }
        void RestoreFallbackWindow() {
            if (!fallbackShrunk) return;
            fallbackShrunk = false;
            Width = Area.Width;
            Height = Area.Height;
            Native.SetWindowPos(Hwnd, TopMost, Area.X, Area.Y, Area.Width, Area.Height, SwpNoActivate);
        }
        IntPtr WindowHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            // The low word of wParam carries the new X-axis DPI.
            if (msg == WmDpiChanged) SetDisplayDpi((uint)(wParam.ToInt64() & 0xFFFF));
            // Answering HTTRANSPARENT passes mouse input to the windows underneath, so the overlay
            // never takes clicks.
            if (msg == WmNcHitTest) {
                handled = true;
                return HitTransparent;
            }
            return IntPtr.Zero;
        }
    }
}
