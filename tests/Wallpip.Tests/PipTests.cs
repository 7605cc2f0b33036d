using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using PeldaRo;
using Xunit;

public class PipTests
{
    // PipChecks.Run's own floor scenes and scene loop need PipWorldHost, which loads WPF types.
    [Theory]
    [InlineData("CheckPats")]
    [InlineData("GarlandPerformance")]
    [InlineData("CheckBroomAndBoulder")]
    [InlineData("WideScreens")]
    [InlineData("PersistentGift")]
    [InlineData("OfflineAndReplacement")]
    public void CheckModeRoutinePasses(string routine)
    {
        MethodInfo check = typeof(PipBehavior).Assembly.GetType("PeldaRo.PipChecks").GetMethod(routine, BindingFlags.NonPublic | BindingFlags.Static);
        try { check.Invoke(null, null); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    sealed class Desktop : IPipHost
    {
        internal readonly Winter World = new Winter(new Rectangle(0, 0, 900, 700), 3);
        public double Width { get { return World.Area.Width; } }
        public double Height { get { return World.Area.Height; } }
        public IEnumerable<IPipSurface> GroundSurfaces { get { yield return World.GroundLane(0); } }
        public string GiftUtcDay { get { return null; } }
        public int RecordEligibleVisit(string utcDay, string visitId) { return 0; }
        public void RequestGift(string utcDay, string visitId) { }
    }

    [Fact]
    public void BroomSweepsRealSnowFromTheFloorBankAndNeedsSome()
    {
        var desk = new Desktop();
        Bank floor = desk.World.GroundLane(0);
        double[] snow = (double[])floor.Snow.Clone();
        Array.Clear(floor.Snow, 0, floor.Snow.Length);
        var pip = new PipBehavior(desk, 5);
        Assert.False(pip.Preview(PipScene.Broom));
        Assert.False(pip.Running);
        floor.Snow = snow;
        double before = snow.Sum();
        Assert.True(pip.Preview(PipScene.Broom));
        for (int i = 0; i < 2400 && pip.Running; i++) pip.TickPreview(1.0 / 60);
        Assert.False(pip.Running);
        Assert.True(pip.RemovedSnow > 5);
        Assert.Equal(before - pip.RemovedSnow, floor.Snow.Sum(), 6);
    }
}
