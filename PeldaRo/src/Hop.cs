/*
 * Plain mutable record of one hop's timing, spin, squash and target values; it carries no logic,
 * so code holding an instance reads and writes the fields directly.
 */
using System.Windows;
using Native = PeldaRo.Native;

namespace PeldaRo
{
    internal sealed class Hop
    {
        internal double Warning;
        internal bool Flying;
        internal int Side;
        internal int Direction;
        internal int HopsLeft;
        internal double Rest;
        internal double Gravity;
        internal double Flight;
        internal double FlightTime;
        internal double SpinStart;
        internal double Spin;
        internal double Squash;
        internal double TargetX;
    }
}
