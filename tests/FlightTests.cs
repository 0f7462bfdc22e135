using System;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using MM3Example;
using MM3Guidance;
using UnityEngine;
using Xunit;

/// <summary>
/// The guidance plug-in after ignition (G6), the launch facility (G9) and the effect modules (G10),
/// run through the example; the stand-in simulates no physics, so the tests put the vessel in the
/// state the game's physics would have brought it to (place, emptied motors, the nose on the aim).
/// </summary>
public class FlightTests
{
    static Session Start() => Session.Start(gameDir: Path.Combine(Path.GetTempPath(), "mm3-flight-" + Guid.NewGuid().ToString("N")));

    static GuidanceComputer Gc() => MM3GuidanceModule.Instances.Single(m => m != null).computer;

    static void Do(Session s, params string[] commands)
    {
        foreach (string c in commands)
        {
            string r = s.Command(c);
            Assert.False(r.StartsWith("error"), c + " → " + r);
        }
    }

    static Part P(Session s, string name, int n = 1) => s.Parts.Where(p => p.partInfo.name == name).ElementAt(n - 1);

    /// <summary>A private member of the plug-in, called as the flight calls it.</summary>
    static object Call(object target, string name, params object[] args) =>
        (target as Type ?? target.GetType()).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .Invoke(target is Type ? null : target, args);

    static bool Logged(GuidanceComputer gc, string text) => gc.log.Any(l => l.Contains(text));

    /// <summary>Whether MM3JetFlames shows a flame on any of the part's jets of that name.</summary>
    static bool Lit(Part p, string jet) =>
        p.FindModelTransforms(jet).SelectMany(t => t.GetComponentsInChildren<Transform>(true)).Any(t => t.name == "mm3_jetflame" && t.gameObject.activeSelf);

    // G9: found round the missile, the door and the umbilical on the countdown's schedule, the blast at ignition.
    [Fact]
    public void LaunchFacilityRunsOnTheCountdown()
    {
        int log0 = Host.Log.Count;
        Session s = Start();
        Transform door = SiloFacility.FindDeep(s.Silo, "mm3silo_door"), arm = SiloFacility.FindDeep(s.Silo, "mm3silo_umbilical");
        Assert.Contains("[MM3Guidance] standing in a launch facility", Host.Log.Skip(log0));
        Do(s, "toolbar", "click KSC", "click LAUNCH", "wait 4");
        Assert.Equal(Phase.SiloDoor, Gc().phase);
        Assert.Equal(0f, door.localPosition.x);
        Do(s, "wait 2");
        Assert.InRange(door.localPosition.x, 0.5f, SiloDoorDrive.Travel - 0.5f);
        Assert.Equal(0f, arm.localRotation.z);
        Do(s, "wait 3");
        Assert.Equal(Phase.Ascent1, Gc().phase);
        Assert.Equal(SiloDoorDrive.Travel, door.localPosition.x, 3);
        Assert.Equal(Quaternion.Euler(0, 0, SiloUmbilicalDrive.Angle).z, arm.localRotation.z, 3);
        Assert.True(Logged(Gc(), "Ignition, launch out of the tube."));
        // Six flames and a light in the tube mouth, a smoke column and three smoke trails round it.
        Assert.Equal(11, s.Silo.GetComponentsInChildren<FxTimer>(true).Length);
        Do(s, "wait 80");
        Assert.Equal(0f, door.localPosition.x, 3);
        Assert.Equal(0f, arm.localRotation.z, 3);
        Assert.Empty(s.Silo.GetComponentsInChildren<FxTimer>(true));
    }

    // G6: ascent on fly-by-wire, staging, shroud, bus separation, release with pre-arm, backaway, chaff, the burst logged with its miss.
    [Fact]
    public void ReleasedRvBurstIsLoggedWithItsMiss()
    {
        Session s = Start();
        int log0 = Host.Log.Count;
        Do(s, "toolbar", "click KSC", "type 1 Far", "type 2 21.3", "type 3 -157.9", "type 4 Near", "type 5 34.95", "type 6 -120.594", "click #2");
        Assert.Contains(Host.GuiRows, r => r.EndsWith(") Near (2)"));
        Do(s, "click LAUNCH", "wait 9", "place active 200000 300", "wait 2");
        GuidanceComputer gc = Gc();
        Vessel v = gc.vessel;
        Assert.NotEqual(Vector3.zero, new Vector3(v.ctrlState.pitch, v.ctrlState.yaw, v.ctrlState.roll));
        Do(s, "place active 200000 -10");
        foreach (string stage in new[] { "MM3-Stage1", "MM3-Stage2", "MM3-Stage3" })
        {
            foreach (PartResource r in P(s, stage).Resources) r.amount = 0;
            Do(s, "wait 0.2");
        }
        Do(s, "wait 6");
        Assert.Equal(Phase.BusSepBurn, gc.phase);
        Assert.True(Logged(gc, "Stage 2 burnout, separation, stage 3 ignition.") && Logged(gc, "Shroud ejection motor ignited."));
        Assert.Equal(4, P(s, "MM3-Stage3").GetComponentsInChildren<FxTimer>(true).Length);
        Do(s, "key period", "wait 0.1");
        Assert.Equal(0, TimeWarp.CurrentRateIndex);
        Assert.Contains(ScreenMessages.Posted, m => m.Contains("on-rails warp held off"));
        // Where the physics would have brought the bus: RV1's target under its arc (with the separation push), the nose on the flight path.
        Prediction p = gc.PredictNow(false, v.obt_velocity.normalized * (1 + 0.5 * 10 * 0.02 / 0.27));
        TargetPoint near = gc.targets[1];
        near.lat = p.lat;
        near.lon = p.lon;
        near.SyncText();
        v.SetRotation(Quaternion.FromToRotation(Vector3.up, (Vector3)v.obt_velocity.normalized), true);
        for (int i = 0; i < 20 && gc.released.Count == 0; i++) Do(s, "wait 1");
        Part rv = P(s, "MM3-Mk12A");
        Assert.Same(rv, gc.released.Single().part);
        Assert.True(Logged(gc, "RV1 → Near: trajectory is") && Logged(gc, "RV1: flight safety checks passed, warhead pre-armed."));
        Assert.True(rv.Modules["MM3NukeWarhead"].Fields.GetValue<bool>("preArmed"));
        Do(s, "wait 0.1");
        Assert.Equal(Phase.BusBrake, gc.phase);
        Assert.True(Lit(P(s, "MM3-PBV"), "RCSbackaway"));
        Assert.Contains("Camera  ~[[Bus]]  [RV1]", Host.GuiRows);
        Do(s, "wait 5", "click RV1");
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<ChaffCloud>().Length);
        Assert.True(Logged(gc, "Backaway burn on the forward thrusters") && Logged(gc, "Next warhead: RV2 of 3."));
        // RV2's target is out of the bus's reach: it turns for the burn, firing its attitude jets.
        Assert.Equal(Phase.BusTurn, gc.phase);
        Assert.True(Lit(P(s, "MM3-PBV"), "RCSthruster") && !Lit(P(s, "MM3-PBV"), "RCSbackaway"));
        Assert.Same(rv.vessel, FlightGlobals.ActiveVessel);
        Do(s, "place MM3-Mk12A 1540 -300", "wait 0.1");
        Assert.True(gc.released[0].impactLogged);
        Assert.InRange(gc.released[0].impactMiss, 1000, 3000);
        Assert.True(Logged(gc, "RV1 airburst at about 1,500 m over 34.85"));
        Assert.Contains(gc.events, e => e.title == "RV1 detonation" && e.detail.StartsWith("4,921 ft over Near - miss "));
        Assert.DoesNotContain(Host.Log.Skip(log0), l => l.StartsWith("[EXC]") || l.StartsWith("[ERR]"));
    }

    // G10: the petal skirt opens on its jettison a second after separation; the bus flame grows with thrust, with sound.
    [Fact]
    public void PetalSkirtAndJetFlamesFollowTheirParts()
    {
        int log0 = Host.Log.Count;
        Session s = Start();
        Assert.Contains("[MM3Guidance] jet flames on MM3-PBV: 10 attitude ports, main engine yes, sound yes", Host.Log.Skip(log0));
        Part skirt = P(s, "MM3-Skirt12"), bus = P(s, "MM3-PBV");
        Transform petal = skirt.FindModelTransform("petal2");
        Do(s, "place active 3000 300", "decouple MM3-Skirt12", "wait 0.5");
        Assert.Same(s.Vessel, skirt.vessel);
        Assert.Equal(Quaternion.identity, petal.localRotation);
        Do(s, "wait 1.5");
        Assert.NotSame(s.Vessel, skirt.vessel);
        Assert.True(Vector3.Angle(Vector3.up, petal.localRotation * Vector3.up) > 60);
        ModuleEngines engine = bus.FindModuleImplementing<ModuleEngines>();
        FlightInputHandler.state.mainThrottle = 1;
        bus.force_activate();
        Do(s, "wait 0.2");
        Transform main = bus.FindModelTransform("pbvThrust").GetChild(0);
        AudioSource sound = bus.GetComponentsInChildren<AudioSource>().Single(a => a.pitch < 1);
        float full = main.localScale.y;
        Assert.True(main.gameObject.activeSelf && sound.isPlaying);
        engine.thrustPercentage = 40;
        Do(s, "wait 0.2");
        Assert.InRange(main.localScale.y, 0.2f * full, 0.85f * full);
        FlightInputHandler.state.mainThrottle = 0;
        Do(s, "wait 0.3");
        Assert.False(main.gameObject.activeSelf || sound.isPlaying);
    }

    // The pitch programme: straight up off the pad and while slow, the reference below that, the range trim in stage 3 only.
    [Fact]
    public void PitchProgramByStage()
    {
        Session s = Start();
        Do(s, "toolbar", "click KSC", "click LAUNCH", "wait 11");
        GuidanceComputer gc = Gc();
        gc.pitchFinal = 10;
        gc.vReq = 300;
        gc.pitchTrim = 7;
        double Pitch(int stage, double alt, double vs)
        {
            Do(s, "place active " + alt + " " + vs);
            return (double)Call(gc, "PitchProgram", stage);
        }
        Assert.Equal(0, Pitch(1, 50, 300));
        Assert.Equal(0, Pitch(1, 5000, 10));
        Assert.Equal(10, Pitch(1, 5000, 300), 6);
        Assert.Equal(10, Pitch(2, 5000, 300), 6);
        Assert.Equal(17, Pitch(3, 5000, 300), 6);
        // Low down the altitude limit caps it: 15° up to 700 m over the ground (1,000 m scaled by 0.7).
        gc.pitchFinal = 40;
        Assert.Equal(15, Pitch(1, 690, 300), 6);
    }

    // BurnedOut: unlit is not out; lit and empty is; lit and never pushing is written off after 4 s; a lost stage is out.
    [Fact]
    public void BurnedOutReadsTheMotor()
    {
        Session s = Start();
        GuidanceComputer gc = Gc();
        Part s1 = P(s, "MM3-Stage1"), s2 = P(s, "MM3-Stage2");
        bool Out(Part p) => (bool)Call(gc, "BurnedOut", p);
        FlightInputHandler.state.mainThrottle = 1;
        Assert.False(Out(s1));
        s1.FindModuleImplementing<ModuleEngines>().Activate();
        s2.FindModuleImplementing<ModuleEngines>().thrustPercentage = 0;
        s2.FindModuleImplementing<ModuleEngines>().Activate();
        Do(s, "wait 0.1");
        Assert.False(Out(s1));
        Assert.False(Out(s2));
        s1.Resources["SolidFuel"].amount = 1;
        Do(s, "wait 0.1");
        Assert.True(Out(s1));
        Do(s, "wait 4.1");
        Assert.True(Out(s2));
        Assert.Equal(" (failed to ignite)", typeof(GuidanceComputer).GetField("burnoutNote", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gc));
        Assert.True(Out(null));
    }

    // Fire: parts that are the next stage go through the staging list, others are fired on their own.
    [Theory]
    [InlineData("MM3-Stage1", 7)]
    [InlineData("MM3-Stage2", 8)]
    public void FireStagesTheNextStageOnly(string part, int stageAfter)
    {
        Session s = Start();
        Assert.Equal(8, StageManager.CurrentStage);
        Call(Gc(), "Fire", new object[] { new[] { P(s, part), null } });
        Assert.Equal(stageAfter, StageManager.CurrentStage);
        Assert.True(P(s, part).FindModuleImplementing<ModuleEngines>().EngineIgnited);
    }

    // The RVs go in staging order (highest inverse stage first), each with its own fuze read and locked at launch.
    [Fact]
    public void ReleaseOrderAndBurstHeightsFollowTheWarheads()
    {
        Session s = Start();
        P(s, "MM3-Mk12A", 1).inverseStage = 0;
        P(s, "MM3-Mk12A", 3).inverseStage = 2;
        Do(s, "set MM3-Mk12A#2 Fuze Contact", "set MM3-Mk12A#3 Burst height 2000", "toolbar", "click KSC", "click LAUNCH");
        GuidanceComputer gc = Gc();
        var queue = (System.Collections.Generic.List<Part>)typeof(GuidanceComputer).GetField("rvQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gc);
        Assert.Equal(new[] { 3, 2, 1 }.Select(n => P(s, "MM3-Mk12A", n)), queue);
        Assert.Equal(new[] { 2000.0, 0, 1500 }, queue.Select(rv => (double)Call(gc, "BurstFor", rv)));
        Assert.True(Logged(gc, "RV1: airburst at 2,000 m") && Logged(gc, "RV2: contact fuze, aimed at the ground") && Logged(gc, "RV3: airburst at 1,500 m"));
        Assert.Contains("(locked)", s.Command("show"));
    }

    // A known arc from the surface: ν = v²R/μ = 0.5 at 45° flies 2·atan(1/3) of arc, tops 1,234 km and lasts 1,314 s.
    const double Mu = 3.986004418e14, R = 6371000, Psi = 0.6435011087932844, Apo = 1234145.16, Time = 1313.947;
    /// <summary>Speed at the top of that arc: its angular momentum R·v·cos 45° over the apoapsis radius.</summary>
    static readonly double TopSpeed = Math.Sqrt(0.25 * Mu * R) / (R + Apo);

    [Fact]
    public void KeplerArcAndSolveArcMatchAKnownArc()
    {
        object[] a = { Mu, R, R, Math.Sqrt(0.5 * Mu / R), Math.PI / 4, 0.0, 0.0, 0.0 };
        Assert.True((bool)Call(typeof(GuidanceComputer), "KeplerArc", a));
        Assert.Equal(Psi, (double)a[5], 6);
        Assert.Equal(Apo, (double)a[6], 0);
        Assert.Equal(Time, (double)a[7], 2);
        object[] b = { Mu, R, R, Math.PI / 4, Psi, 0.0, 0.0 };
        Assert.True((bool)Call(typeof(GuidanceComputer), "SolveArc", b));
        Assert.Equal(Apo, (double)b[5], 0);
        Assert.Equal(Time, (double)b[6], 1);
        // From its top, level at the apoapsis speed: half the arc in half the time.
        object[] c = { Mu, R, R + Apo, TopSpeed, 0.0, 0.0, 0.0, 0.0 };
        Assert.True((bool)Call(typeof(GuidanceComputer), "KeplerArc", c));
        Assert.Equal(Psi / 2, (double)c[5], 6);
        Assert.Equal(Apo, (double)c[6], 0);
        Assert.Equal(Time / 2, (double)c[7], 1);
        // At escape speed, or level at circular speed from above the surface, there is no arc down.
        Assert.False((bool)Call(typeof(GuidanceComputer), "KeplerArc", new object[] { Mu, R, R, 1.01 * Math.Sqrt(2 * Mu / R), 0.3, 0.0, 0.0, 0.0 }));
        Assert.False((bool)Call(typeof(GuidanceComputer), "KeplerArc", new object[] { Mu, R, R + 1e5, Math.Sqrt(Mu / (R + 1e5)), 0.0, 0.0, 0.0, 0.0 }));
    }

    // Predict from the top of the same arc over an airless, still body: half the arc, half the time, the apoapsis as the highest point.
    [Fact]
    public void PredictFliesAPlainBallisticArc()
    {
        Host.Reset();
        var body = new GameObject("Airless").AddComponent<CelestialBody>();
        body.atmosphere = body.rotates = false;
        Vector3d top = new Vector3d(R + Apo, 0, 0), north = new Vector3d(0, TopSpeed, 0);
        Prediction p = Ballistics.Predict(body, Vector3d.zero, top, north, 270, 0.0219, true);
        Assert.True(p.valid);
        Assert.Equal(Time / 2, p.time, 0);
        Assert.Equal(Psi / 2 * 180 / Math.PI, p.lat, 3);
        Assert.Equal(0, p.lon, 6);
        Assert.Equal(Apo, p.maxAlt, 0);
        Assert.Equal(Math.Sqrt(0.5 * Mu / R), p.impactSpeed, 0);
        Assert.False(Ballistics.Predict(body, Vector3d.zero, top, new Vector3d(0, Math.Sqrt(Mu / (R + Apo)), 0), 270, 0.0219, false).valid);
    }

    // G6 screen markers: the planned bus path is drawn over the flight view.
    [Fact]
    public void PlannedPathIsDrawnOnTheFlightView()
    {
        Session s = Start();
        Do(s, "wait 0.1");
        int without = Host.TexturesDrawn;
        Gc().busPath = Enumerable.Range(0, 20).Select(i => new Vector3d(Session.PadLat + i * 0.0005, Session.PadLon, 100)).ToList();
        Do(s, "wait 0.1");
        Assert.True(Host.TexturesDrawn > without, without + " → " + Host.TexturesDrawn);
    }
}
