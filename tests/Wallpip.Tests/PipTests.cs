/*
 * Runs private static check routines of PeldaRo.PipChecks by reflection, one theory case each, and
 * rethrows the inner exception so the routine's own failure is reported instead of a
 * TargetInvocationException.
 */
using System;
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
}
