using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace PeldaRo
{
    /// <summary>Paints a PipDesktopArt whose world units are scaled to the element's size.</summary>
    internal sealed class PipArtView : FrameworkElement
    {
        internal PipDesktopArt Art;
        internal double WorldWidth, WorldHeight;
        protected override void OnRender(DrawingContext dc)
        {
            if (Art == null || ActualWidth <= 0 || WorldWidth <= 0 || WorldHeight <= 0) return;
            dc.PushTransform(new ScaleTransform(ActualWidth / WorldWidth, ActualHeight / WorldHeight));
            Art.Draw(dc);
            dc.Pop();
        }
    }

    /// <summary>
    /// The topmost transparent window Pip is drawn in over one display. Clicks pass through
    /// everywhere except on Pip and its gift, and never activate the window.
    /// </summary>
    internal sealed class PipLayer : Window
    {
        const int GwlExStyle = -20, WsExTransparent = 0x20, SwpNoActivate = 0x10;
        const int WmNcHitTest = 0x84, WmMouseActivate = 0x21, WmLButtonDown = 0x201;
        /// <summary>
        /// HWND_TOPMOST and HTTRANSPARENT are both -1; HTCLIENT is 1 and MA_NOACTIVATE is 3.
        /// </summary>
        static readonly IntPtr TopMost = new IntPtr(-1), HitTransparent = new IntPtr(-1), HitClient = new IntPtr(1), NoActivate = new IntPtr(3);
        internal Action<double, double> Clicked;
        readonly PipArtView view = new PipArtView();
        Rectangle area;
        IntPtr hwnd;

        internal PipLayer()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            Topmost = true;
            ShowActivated = false;
            ShowInTaskbar = false;
            Focusable = false;
            Content = view;
            SourceInitialized += (sender, e) => {
                hwnd = Native.PrepareOverlay(this, area);
                // The layer must receive hits where Pip is drawn, so it is not click-through as a
                // whole like the snow overlays.
                Native.SetWindowLong(hwnd, GwlExStyle, Native.GetWindowLong(hwnd, GwlExStyle) & ~WsExTransparent);
                HwndSource.FromHwnd(hwnd).AddHook(WindowHook);
            };
            Loaded += (sender, e) => Native.SetWindowPos(hwnd, TopMost, area.X, area.Y, area.Width, area.Height, SwpNoActivate);
            Closed += (sender, e) => Native.Overlays.Remove(hwnd);
        }

        internal void Present(PipDesktopArt art, Rectangle area)
        {
            if (area != this.area)
            {
                this.area = area;
                Left = area.X; Top = area.Y; Width = area.Width; Height = area.Height;
                if (hwnd != IntPtr.Zero) Native.SetWindowPos(hwnd, TopMost, area.X, area.Y, area.Width, area.Height, SwpNoActivate);
            }
            view.Art = art; view.WorldWidth = area.Width; view.WorldHeight = area.Height;
            view.InvalidateVisual();
            if (!IsVisible) Show();
        }

        internal void Clear()
        {
            view.Art = null;
            Hide();
        }

        /// <summary>Screen coordinates.</summary>
        internal bool Hit(double x, double y)
        {
            return IsVisible && view.Art != null && area.Contains((int)x, (int)y) && view.Art.Hit(x - area.X, y - area.Y);
        }

        internal void IncludeVisibleLayer(Dictionary<IntPtr, Rectangle> layers)
        {
            if (hwnd != IntPtr.Zero && IsVisible) layers[hwnd] = area;
        }

        IntPtr WindowHook(IntPtr window, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Hit tests carry screen coordinates, the button message client ones, which are the
            // world's because the window covers the world's area.
            int x = (short)(lParam.ToInt64() & 0xFFFF), y = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
            if (msg == WmNcHitTest) { handled = true; return Hit(x, y) ? HitClient : HitTransparent; }
            if (msg == WmMouseActivate) { handled = true; return NoActivate; }
            if (msg == WmLButtonDown)
            {
                handled = true;
                if (Clicked != null) Clicked(x, y);
            }
            return IntPtr.Zero;
        }
    }
}
