/*
 * Declares one query that yields a point for a clip at a given time.
 */
using System.Windows;

namespace PeldaRo
{
    public interface IPipPoseMetrics
    {
        bool Grip(string clip, double clipTime, bool other, out double x, out double y);
    }
}
