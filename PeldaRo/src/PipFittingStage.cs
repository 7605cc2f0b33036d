using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PeldaRo
{
    /// <summary>
    /// The panel's 660 by 252 stage where Pip plays a chosen scene as a preview, on its own snow
    /// floor and away from the account.
    /// </summary>
    internal sealed class PipFittingStage : Grid, IDisposable
    {
        const int StageWidth = 660, StageHeight = 252;
        readonly SnowView snow = new SnowView(new System.Drawing.Rectangle(0, 0, StageWidth, StageHeight));
        readonly PipArtView actor = new PipArtView { WorldWidth = StageWidth, WorldHeight = StageHeight };
        readonly PipWorldHost host = new PipWorldHost();
        readonly PipBehavior pip;
        readonly StageClock clock = new StageClock();
        readonly Stopwatch watch = Stopwatch.StartNew();
        double last;

        internal PipFittingStage(int seed)
        {
            Winter world = snow.World;
            world.GiftAllowed = false; world.Toys = false;
            host.World = world; host.Art = new PipDesktopArt();
            pip = new PipBehavior(host, seed);
            Background = Brushes.Transparent;
            Children.Add(snow); Children.Add(actor);
            MouseLeftButtonDown += (sender, e) =>
            {
                Point p = e.GetPosition(this);
                if (pip.Click(p.X, p.Y)) { Draw(); e.Handled = true; }
            };
            clock.Tick += (sender, e) =>
            {
                // dt is capped like the market stage's, so a stalled frame cannot jump the scene.
                double now = watch.Elapsed.TotalSeconds, dt = Math.Min(0.06, now - last); last = now;
                world.Step(Math.Max(0.001, dt), new Point(-1000, -1000), false, 0.55, false);
                pip.TickPreview(dt);
                Draw();
            };
        }

        internal event Action<double, double> GiftOpened { add { pip.GiftOpened += value; } remove { pip.GiftOpened -= value; } }

        internal void SetInteraction(bool interactive, Action tapped)
        {
            pip.Interactive = interactive;
            pip.Tapped += tapped;
        }

        /// <summary>False when the stage's snow offers no site for the scene.</summary>
        internal bool Start(PipScene scene, bool freshSnow)
        {
            if (freshSnow) LaySnow();
            if (!pip.Preview(scene)) return false;
            Active(true); Draw();
            return true;
        }

        internal void Active(bool on)
        {
            if (!on) { clock.Stop(); return; }
            last = watch.Elapsed.TotalSeconds; clock.Start();
        }

        public void Dispose()
        {
            clock.Stop();
            pip.Cancel();
            snow.Backend.Dispose();
        }

        void Draw()
        {
            host.Art.Update(pip.Frame, pip.ActiveSurface);
            actor.InvalidateVisual();
            snow.Present();
        }

        /// <summary>
        /// A thin flat floor on the left with a 48 px drift near x 430, so ice, a hill and every
        /// other scene find a site.
        /// </summary>
        void LaySnow()
        {
            Bank floor = snow.World.GroundLane(StageWidth / 2);
            for (int c = 0; c < floor.Snow.Length; c++)
                floor.Snow[c] = 4 + 44 * Math.Exp(-Math.Pow(((c + 0.5) * Winter.Cell - 430) / 70, 2));
        }
    }
}
