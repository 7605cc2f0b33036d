/*
 * Declares a COM import of the Windows shell desktop wallpaper interface for setting and reading
 * per-monitor wallpaper, monitor device paths and bounds, background color and position.
 */
using System;
using System.Runtime.InteropServices;

namespace PeldaRo
{
    /// <summary>
    /// As an IUnknown-based interface it is called by vtable slot, so the method order here must
    /// match the native declaration.
    /// </summary>
    [ComImport, Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDesktopWallpaper
    {
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string id,
                          [MarshalAs(UnmanagedType.LPWStr)] string path);
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string id);
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetMonitorDevicePathAt(uint index);
        uint GetMonitorDevicePathCount();
        Native.WinRect GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string id);
        void SetBackgroundColor(uint color);
        uint GetBackgroundColor();
        void SetPosition(int pos);
        int GetPosition();
    }
}
