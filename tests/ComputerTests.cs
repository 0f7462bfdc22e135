using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MM3Example;
using MM3Guidance;
using Xunit;

/// <summary>Faults found in GuidanceComputer by review, each through the computer as the flight calls it.</summary>
public class ComputerTests
{
    static Session Start() => Session.Start(gameDir: Path.Combine(Path.GetTempPath(), "mm3-computer-" + Guid.NewGuid().ToString("N")));

    static GuidanceComputer Gc() => MM3GuidanceModule.Instances.Single(m => m != null).computer;

    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

    // The separation push measured on an earlier release (along the nose and outward from the bus axis) goes into
    // the push planned for the next RV: the outward part was measured into kickRadial but never used.
    [Fact]
    public void MeasuredOutwardKickEntersTheNextRvsPlannedPush()
    {
        Session s = Start();
        foreach (string c in new[] { "toolbar", "click KSC", "click LAUNCH" }) Assert.False(s.Command(c).StartsWith("error"), c);
        GuidanceComputer gc = Gc();
        // What TrackReleased leaves after measuring RV1's push: 0.3 m/s along its nose, 0.2 m/s outward.
        typeof(GuidanceComputer).GetField("kickNose", Any).SetValue(gc, 0.3);
        typeof(GuidanceComputer).GetField("kickRadial", Any).SetValue(gc, 0.2);
        Vector3d kick = (Vector3d)typeof(GuidanceComputer).GetMethod("DecouplerKickVector", Any).Invoke(gc, null);
        Vector3d aim = gc.vessel.obt_velocity.normalized;
        Assert.Equal(0.3, Vector3d.Dot(kick, aim), 3);
        Assert.Equal(0.2, Vector3d.Exclude(aim, kick).magnitude, 3);
    }
}
