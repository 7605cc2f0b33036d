/*
 * Defines the ordered stages of a prank sequence and a mutable record of its state: target window
 * handle and frame, button and bank geometry, current stage and clocks, speeds, spin, glow and
 * jitter values, and a minimize callback.
 */
using System;
using System.Windows;

namespace PeldaRo
{
    internal enum PrankStage
    {
        /// <summary>
        /// Declaration order gives Prelude 0 through Shake 11, so moving a member changes any
        /// comparison or cast on stage values.
        /// </summary>
        Prelude, Approach, Mount, Leap, Climb, PullOver, Walk, Wait, Windup, Press, Fall, Shake
    }

    internal sealed class Prank
    {
        internal double PressedAt = -1;
        internal int Dir = -1;
        internal double Squash = 1;
        internal nint Window;
        internal Rect Frame;
        internal double ButtonX, ButtonY, ButtonW, ButtonH;
        internal bool OnBank;
        internal double Line, BankY, BankX, BankW;
        internal Action Minimize;
        internal PrankStage Stage;
        internal double Clock;
        internal double StageTime;
        internal bool Inside;
        internal bool Leaps;
        internal double WallX;
        internal double ClimbFrom;
        internal double ApproachX;
        internal double PullX;
        internal double TargetX;
        internal double GroundY;
        internal double ApproachSpeed;
        internal double ClimbSpeed;
        internal double LeapVy;
        internal double LeapTime;
        internal bool Pressed;
        internal bool Scared;
        internal double Spin;
        internal double SpinRate;
        internal double Glow;
        internal double Jitter;
        internal Bank Skip;
    }
}
