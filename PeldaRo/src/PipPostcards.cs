/*
 * Plain data holders. PipCardLibrary and PipPostcard are filled from the postcard JSON, with
 * lowercase property names matching its keys. PipProp and PipFrame are mutable fields whose
 * defaults are Scale and Alpha 1, Direction 1 and clip "walk".
 */
using System.Collections.Generic;

namespace PeldaRo
{
    // One postcard's ID and localized title and wish.
    sealed class PipPostcard
    {
        public string id { get; set; }
        /// <summary>
        /// The account checks require exactly three entries here and in wish.
        /// </summary>
        public Dictionary<string, string> title { get; set; }
        public Dictionary<string, string> wish { get; set; }
    }
    sealed class PipCardLibrary { public PipPostcard[] cards { get; set; } }
    public sealed class PipProp
    {
        public string Key;
        public string Attach;
        public double X;
        public double Y;
        public double Scale = 1;
        public double Angle;
        public double Alpha = 1;
        public double Spin;
        public int Direction = 1;
        public double Width;
        public bool Ground;
        public bool Behind;
    }
    public sealed class PipFrame
    {
        public bool Visible;
        public PipScene Scene;
        public double X, Y, Angle, Alpha;
        public bool Interactive = true;
        public string Phase = "";
        public string Clip = "walk", PreviousClip = "walk";
        public double ClipTime, PreviousTime, Blend = 1;
        public int Direction = 1, PreviousDirection = 1;
        /// <summary>
        /// Readonly, so the list is reused and cleared rather than replaced; 16 is only its
        /// starting capacity.
        /// </summary>
        public readonly List<PipProp> Props = new List<PipProp>(16);
    }
}
