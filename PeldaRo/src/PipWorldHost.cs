using System;
using System.Collections.Generic;
using System.Windows;

namespace PeldaRo
{
    /// <summary>
    /// Hosts Pip in one display's snow world: the floor and open taskbars are the ground, the art
    /// answers hit tests and grips, and the account answers through Day, Visit and Claim.
    /// </summary>
    internal sealed class PipWorldHost : IPipHost, IPipMotionPreferences, IPipHitMask, IPipGiftHitMask, IPipPoseMetrics
    {
        internal Winter World;
        internal PipDesktopArt Art;
        internal Func<string> Day;
        internal Func<string, string, int> Visit;
        internal Action<string, string> Claim;

        public double Width { get { return World.Area.Width; } }
        public double Height { get { return World.Area.Height; } }
        public IEnumerable<IPipSurface> GroundSurfaces
        {
            get
            {
                // Window ledges are left out. The floor lies on the bottom edge.
                foreach (Bank bank in World.Banks.Values)
                    if (bank.Taskbar || bank.Y == World.Area.Height) yield return bank;
            }
        }
        public string GiftUtcDay { get { return Day == null ? null : Day(); } }
        public int RecordEligibleVisit(string utcDay, string visitId) { return Visit == null ? 0 : Visit(utcDay, visitId); }
        public void RequestGift(string utcDay, string visitId) { if (Claim != null) Claim(utcDay, visitId); }
        public bool ReduceMotion { get { return !SystemParameters.ClientAreaAnimation; } }
        public bool Opaque(PipFrame frame, double x, double y) { return Art != null && Art.Hit(x, y); }
        public bool GiftOpaque(PipFrame frame, double x, double y) { return Art != null && Art.GiftHit(x, y); }
        public bool Grip(string clip, double clipTime, bool other, out double x, out double y)
        {
            x = y = 0;
            return Art != null && PipDesktopArt.Grip(clip, clipTime, other, out x, out y);
        }
    }
}
