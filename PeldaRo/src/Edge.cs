using System;
using System.Drawing;

namespace PeldaRo
{
    /// <summary>
    /// A window whose top edge snow settles on. Id is the window handle, and Box its visible frame
    /// in desktop pixels.
    /// </summary>
    internal sealed class Edge
    {
        internal readonly IntPtr Id;
        internal readonly Rectangle Box;
        internal readonly bool Taskbar;
        internal bool Maximized, Utility;
        internal Edge(IntPtr id, Rectangle box, bool taskbar) { Id = id; Box = box; Taskbar = taskbar; }
    }
}
