/*
 * Declares the contracts that scene code depends on: surfaces that can be sampled and swept within
 * horizontal bounds, a fixed set of scene kinds, a host exposing size, ground surfaces and
 * gift-day visit calls, a reduce-motion setting, and separate opacity tests for frame points and
 * gift points.
 */
using System.Collections.Generic;
using System.Windows;

namespace PeldaRo
{
    public interface IPipSurface
    {
        double Left { get; }
        double Right { get; }
        bool Sample(double x, out double topY, out double depth);
        double Sweep(double x, double radius, double amount);
    }

    public enum PipScene { Broom, Boulder, Gift, Lights, Ice, Hill }

    public interface IPipHost
    {
        double Width { get; }
        double Height { get; }
        IEnumerable<IPipSurface> GroundSurfaces { get; }
        string GiftUtcDay { get; }
        int RecordEligibleVisit(string utcDay, string visitId);
        void RequestGift(string utcDay, string visitId);
    }

    public interface IPipMotionPreferences { bool ReduceMotion { get; } }
    public interface IPipHitMask
    {
        bool Opaque(PipFrame frame, double x, double y);
    }

    public interface IPipGiftHitMask
    {
        bool GiftOpaque(PipFrame frame, double x, double y);
    }
}
