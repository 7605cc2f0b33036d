using System.Collections.Generic;
using PeldaRo;
using Xunit;

public class PipBehaviorTests
{
    sealed class Ledge : IPipSurface
    {
        readonly double depth;
        public Ledge(double depth) { this.depth = depth; }
        public double Left { get { return 0; } }
        public double Right { get { return 900; } }
        public bool Sample(double x, out double topY, out double depth) { topY = 600; depth = this.depth; return x >= 0 && x <= 900; }
        public double Sweep(double x, double radius, double amount) { return 0; }
    }

    sealed class Desk : IPipHost
    {
        readonly IPipSurface ground;
        public Desk(double depth) { ground = new Ledge(depth); }
        public double Width { get { return 900; } }
        public double Height { get { return 700; } }
        public IEnumerable<IPipSurface> GroundSurfaces { get { yield return ground; } }
        public string GiftUtcDay { get { return null; } }
        public int RecordEligibleVisit(string utcDay, string visitId) { return 0; }
        public void RequestGift(string utcDay, string visitId) { }
    }

    [Fact]
    public void BroomNeedsSnowToSweep()
    {
        Assert.False(new PipBehavior(new Desk(0), 1).Preview(PipScene.Broom));
        var pip = new PipBehavior(new Desk(4), 1);
        Assert.True(pip.Preview(PipScene.Broom));
        pip.TickPreview(.5);
        Assert.True(pip.Running);
        Assert.Equal(PipScene.Broom, pip.Frame.Scene);
    }
}
