/*
 * Drives a scripted game session through text commands and checks the warhead module end to end:
 * the load-time patch of the Mk12A part, the action-window fields and status texts, the arming
 * sequence, the three fuzes, the two-press Detonate now, the action groups, the blast's reach and
 * clean-up, and the Alt+N preview. Helper methods pick the RV parts by their order and run command
 * lists that must not answer with an error. Arm readies RV 1 by decoupling it, then placing it
 * above and below the arming height. Every test starts its own session. The constructor pins the
 * culture so that number formats in the expected strings, such as 1,500, match.
 */
using System;
using System.Globalization;
using System.Linq;
using MM3Example;
using MM3Nuke;
using UnityEngine;
using Xunit;

/// <summary>The warhead plug-in (N1 to N6): load-time patch, action window and status, arming and fuzes,
/// Detonate now and action groups, the detonation, the Alt+N preview; then the rules they rest on.</summary>
public class NukeTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the invariant culture is set before each one;
    /// the expected texts rely on a comma as thousands separator and a dot as decimal point.
    /// </summary>
    public NukeTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Picks the n-th Mk12A part (1-based) in the session's part order; ElementAt throws if fewer
    /// than n such parts exist.
    /// </summary>
    static Part Rv(Session s, int n = 1) => s.Parts.Where(p => p.partInfo.name == "MM3-Mk12A").ElementAt(n - 1);

    /// <summary>
    /// Null when the part has no warhead module, which is what the missing-node test expects.
    /// </summary>
    static MM3NukeWarhead Warhead(Session s, int n = 1) => Rv(s, n).FindModuleImplementing<MM3NukeWarhead>();

    /// <summary>
    /// Searched afresh on each read, so a count taken after a wait reflects detonations spawned and
    /// destroyed in between.
    /// </summary>
    static NukeDetonation[] Detonations => UnityEngine.Object.FindObjectsOfType<NukeDetonation>();

    /// <summary>Runs the commands; each must succeed; returns what the last printed.</summary>
    static string Do(Session s, params string[] commands)
    {
        // Stays empty when no commands are given.
        string r = "";
        foreach (string c in commands)
        {
            r = s.Command(c);
            // The assertion message carries the failing command and its answer.
            Assert.False(r.StartsWith("error"), c + " → " + r);
        }
        return r;
    }

    /// <summary>RV 1 separated, taken above 10 km, then falling through it: armed.</summary>
    static void Arm(Session s)
    {
        // Decouples RV 1 and places it at 12 km falling at 100 m/s for a tenth of a second, so
        // that it has been above 10 km. It is then placed at 9 km, still falling, which brings it
        // down through the arming height.
        Do(s, "decouple MM3-Mk12A", "place MM3-Mk12A 12000 -100", "wait 0.1", "place MM3-Mk12A 9000 -100", "wait 0.1");
        Assert.Equal("ARMED", Warhead(s).status);
    }

    /// <summary>
    /// Converts a north/east offset in metres to a world position, taking 111195 m per degree of
    /// latitude and scaling by cos(lat) for longitude. The height is taken above the terrain at the
    /// base point, not at the offset point. At lat 34.85, an east offset of 567 m adds about
    /// 0.0062° of longitude.
    /// </summary>
    static Vector3d Surface(Session s, double lat, double lon, double north, double east, double height) =>
        s.Body.GetWorldSurfacePosition(lat + north / 111195.0, lon + east / (111195.0 * Math.Cos(lat * Math.PI / 180)), s.Body.TerrainAltitude(lat, lon) + height);

    // ---- the jobs

    [Fact]
    public void N1_LoadingPatchesTheMk12A()
    {
        Session s = Session.Start();
        // Start has already loaded the game data, so the patcher's count of patched parts is in
        // the log.
        Assert.Contains("[MM3Nuke] warhead module added to 1 part(s)", Host.Log);
        AvailablePart ap = PartLoader.LoadedPartsList.Single(a => a.name == "MM3-Mk12A");
        Assert.Equal("Mk12A Reentry Vehicle (W78)", ap.title);
        Assert.Equal("Mk12A reentry vehicle. W78 warhead (335 kt, adjustable): radar airburst or contact fuze, armed only after separation, "
            + "above the arming altitude and while descending.", ap.description);
        Assert.Contains("  MM3-Mk12A#2: Mk12A Reentry Vehicle (W78)\n", s.Command("show"));
        // All three RVs on the bus carry the default 10,000 m arming height.
        Assert.All(Enumerable.Range(1, 3), n => Assert.Equal(10000f, Warhead(s, n).armBelow));
    }

    [Fact]
    public void N1_MissingNodeLogsTheErrorAndLoadingFinishes()
    {
        // This game data has no warhead config: the patcher logs an error, the part keeps its
        // inert title and gets no module, and the session still builds its vessel.
        Session s = Session.Start(gameData: new[] { "example/GameData" });
        Assert.Contains("[ERR] [MM3Nuke] MM3NUKE_WARHEAD node missing (GameData/MM3Nuke/MM3Nuke.cfg)", Host.Log);
        Assert.Contains("[Example] loaded: PartLoader", Host.Log);
        Assert.Equal("Mk12A Reentry Vehicle (inert)", Rv(s).partInfo.title);
        Assert.Null(Warhead(s));
        Assert.NotNull(s.Vessel);
    }

    [Fact]
    public void N2_ActionWindowSettingsAndStatus()
    {
        Session s = Session.Start();
        string shown = s.Command("show");
        // The window lists the fields in this order, with Detonate now as a button; Status reads
        // Awaiting separation while the RV is still on the bus.
        Assert.Contains("  MM3-Mk12A#1: Mk12A Reentry Vehicle (W78)\n    modules: ModuleDecouple, MM3NukeWarhead\n    Yield: 335 kt (W78)\n    Fuze: Airburst\n"
            + "    Burst height: 1500 m\n    Safety: Armed\n    Cinematic camera: On\n    Status: Awaiting separation\n    [Detonate now]\n", shown);
        Assert.Equal("MM3-Mk12A#1 Yield = 50 kt\n", Do(s, "set MM3-Mk12A Yield 50"));
        Assert.Equal("MM3-Mk12A#1 Burst height = 800 m\n", Do(s, "set MM3-Mk12A Burst height 800"));
        Assert.Equal("MM3-Mk12A#1 Cinematic camera = Off\n", Do(s, "set MM3-Mk12A Cinematic camera Off"));
        // An unknown choice is refused with the list of accepted ones.
        Assert.StartsWith("error: Fuze takes one of: Air, Contact, Manual", s.Command("set MM3-Mk12A Fuze Proximity"));

        Do(s, "decouple MM3-Mk12A");
        // Separated but not yet above the arming height, the status names the height still to
        // reach.
        Assert.Equal("Awaiting 10,000 m altitude", Warhead(s).status);
        Do(s, "place MM3-Mk12A 12000 -100", "wait 0.1");
        // Above 10 km the RV stays safe, because arming waits for the fall back through that
        // height.
        Assert.Equal("Safe until 10,000 m above ground", Warhead(s).status);
        Do(s, "place MM3-Mk12A 9000 -100", "wait 0.1");
        Assert.Contains("    Status: ARMED\n", s.Command("show"));
        // The manual fuze keeps the RV armed but marks the status; setting Safety to Safe then
        // overrides the armed status.
        Do(s, "set MM3-Mk12A Fuze Manual");
        Assert.Equal("ARMED (manual)", Warhead(s).status);
        Do(s, "set MM3-Mk12A Safety Safe");
        Assert.Equal("Safe", Warhead(s).status);
        Assert.Contains("<b>Arming:</b> after separation from the bus, on the way down below 10 km above the ground", Warhead(s).GetInfo());
    }

    [Fact]
    public void N3_AirburstDetonatesAtTheBurstHeight()
    {
        Session s = Session.Start();
        Arm(s);
        // Placed 3 m above the 1500 m burst height and falling at 300 m/s, the RV covers 6 m in
        // 0.02 s and crosses the burst height.
        Do(s, "place MM3-Mk12A 1503 -300", "wait 0.02");
        Assert.Single(Detonations);
        // Unity's overloaded == reports the destroyed part as null.
        Assert.True(Rv(s) == null);
        string shown = s.Command("show");
        Assert.Contains("MSG DETONATION   335 kt   –   1,500 m above ground\n", shown);
        // The summary line in the show output gives the 1500 m burst height.
        Assert.Contains(", HOB 1500 m,", shown);
    }

    [Fact]
    public void N4_DetonateNowAsksToConfirmAndIsRefusedWhileSafe()
    {
        Session s = Session.Start();
        // The RV is still on the bus and unarmed; this test checks that Detonate now depends on
        // the Safety setting.
        Do(s, "set MM3-Mk12A Safety Safe", "show");
        Assert.Equal("did MM3-Mk12A#1 Detonate now\n", Do(s, "do MM3-Mk12A Detonate now"));
        Assert.Contains("MSG Warhead is safed\n", s.Command("show"));
        Do(s, "set MM3-Mk12A Safety Armed");
        // The first press only relabels the button to ask for confirmation, and nothing detonates
        // yet.
        Assert.Equal("did MM3-Mk12A#1 Detonate now (now reads: CONFIRM: detonate)\n", Do(s, "do MM3-Mk12A Detonate now"));
        Assert.Empty(Detonations);
        Assert.Equal("did MM3-Mk12A#1 CONFIRM: detonate\n", Do(s, "do MM3-Mk12A Detonate now"));
        Assert.Single(Detonations);
        // Fired on the ground, the burst is reported as a surface burst instead of with a height.
        Assert.Contains("MSG DETONATION   335 kt   –   surface burst\n", s.Command("show"));
    }

    [Fact]
    public void N5_DetonationReachesEverythingAroundAndRunsItsCourse()
    {
        Session s = Session.Start();
        Warhead(s).cloudLifetime = 8f; // a config value: the cloud lasts 8 s
        FlightCamera fc = FlightCamera.fetch;
        // Saved so the test can check that the light is restored once the cloud is gone.
        Color ambient = RenderSettings.ambientLight;
        Part truck = FlightGlobals.Vessels.Single(v => v.vesselName == "LF-10 Site Truck").rootPart;
        // The first press asks for confirmation and the second detonates.
        Do(s, "do MM3-Mk12A Detonate now", "do MM3-Mk12A Detonate now", "wait 0.1");
        Assert.Equal("MM3Nuke_CameraAnchor", fc.Target.name); // the warhead was on the active vessel
        // The camera's range is widened for the fireball and is expected back at 150,000 after the
        // cloud ends.
        Assert.True(fc.maxDistance >= 250000f);

        // About 4.6 s after the burst, the shock has passed both the truck 800 m away and the one
        // 2.5 km away.
        Do(s, "wait 4.5");
        // Each reference points to a destroyed part, which Unity's == treats as null, yet its
        // exploded flag can still be read to tell vaporized parts from crushed ones.
        Part[] missile = s.Parts.Where(p => p.partInfo.name.StartsWith("MM3-")).ToArray();
        Assert.All(missile, p => Assert.True(p == null && !p.exploded)); // vaporized in the fireball
        Assert.True(truck == null && truck.exploded); // 800 m off: crushed by the shock
        Assert.DoesNotContain(FlightGlobals.Vessels, v => v.vesselName == "LF-09 Site Truck"); // unloaded, 2.5 km off: reached after 3.8 s
        Assert.False(s.Silo.GetComponent<DestructibleBuilding>().IsIntact);
        string shown = s.Command("show");
        Assert.Contains("MSG DETONATION   335 kt   –   surface burst\n", shown);
        Assert.Contains("buildings: MM3_LF10_Silo demolished\n", shown);
        Assert.Contains("lights: MM3Nuke_FlashLight ", shown);
        Assert.Contains("sound: MM3Nuke_BoomNear ", shown);
        Assert.Contains("particles: ", shown);
        // Camera shake shows as the rendered rotation differing from the transform's forward
        // direction by more than 0.05°.
        Assert.True(Vector3.Angle(fc.mainCamera.renderedRotation * Vector3.forward, fc.mainCamera.transform.forward) > 0.05f, "camera shake");

        // At about 8.1 s the 8 s cloud has ended: the detonation object, light, sound and
        // particles are gone, and the camera and ambient light are back to their earlier values.
        Do(s, "wait 3.5");
        Assert.Empty(Detonations);
        shown = s.Command("show");
        Assert.DoesNotContain("lights:", shown);
        Assert.DoesNotContain("sound:", shown);
        Assert.DoesNotContain("particles:", shown);
        Assert.Contains("camera: on nothing", shown);
        Assert.Equal(150000f, fc.maxDistance);
        Assert.Equal(ambient, RenderSettings.ambientLight);
    }

    [Fact]
    public void N6_AltNPreviewsABurstAheadWithoutDamage()
    {
        Session s = Session.Start();
        // Plain N without Alt starts nothing.
        Do(s, "key n");
        Assert.Empty(Detonations);
        Assert.Equal("pressed alt+n\n", Do(s, "key alt+n"));
        NukeDetonation d = Detonations.Single();
        Vector3d cam = (Vector3d)FlightCamera.fetch.mainCamera.transform.position, at = (Vector3d)d.transform.position;
        // Removing the component along local up from the camera-to-burst vector leaves the
        // horizontal distance, which must be about 10 km.
        Vector3d up = (cam - s.Body.position).normalized;
        Assert.InRange((at - cam - up * Vector3d.Dot(at - cam, up)).magnitude, 9900, 10100);
        Do(s, "wait 3");
        string shown = s.Command("show");
        // The preview uses the default 335 kt and the 1500 m burst height, says it does no damage,
        // and leaves the silo intact.
        Assert.Contains("MSG DETONATION   335 kt   –   1,500 m above ground\nMSG Preview – no damage\n", shown);
        Assert.DoesNotContain("destroyed:", shown);
        Assert.DoesNotContain("pushed:", shown);
        Assert.Contains("buildings: MM3_LF10_Silo intact", shown);

        // With Shift the preview is a surface burst; the first preview is still alive, so two
        // detonations exist side by side.
        Do(s, "key alt+shift+n");
        Assert.Contains("MSG DETONATION   335 kt   –   surface burst\nMSG Preview – no damage\n", s.Command("show"));
        Assert.Equal(2, Detonations.Length);
    }

    // ---- the rules

    [Fact]
    public void Patcher_RunAgainDoesNotAddTheModuleTwice()
    {
        Session.Start();
        // A second patcher run on the already patched database must not add another module. It
        // logs a count of 1 again and leaves one MM3NukeWarhead node and the W78 title.
        var patcher = new GameObject("again").AddComponent<NukePartPatcher>();
        patcher.StartLoad();
        Assert.True(patcher.IsReady());
        Assert.Equal("[MM3Nuke] warhead module added to 1 part(s)", Host.Log.Last());
        ConfigNode mk12 = GameDatabase.Instance.GetConfigs("PART").Single(c => c.config.GetValue("name") == "MM3-Mk12A").config;
        Assert.Single(mk12.GetNodes("MODULE"), m => m.GetValue("name") == "MM3NukeWarhead");
        Assert.Equal("Mk12A Reentry Vehicle (W78)", mk12.GetValue("title"));
    }

    [Fact]
    public void Arming_NeedsSeparationThenTheApexThenAFall()
    {
        Session s = Session.Start();
        // After separation the RV is placed straight at 9 km and has never been above 10 km, so it
        // stays waiting.
        Do(s, "decouple MM3-Mk12A", "place MM3-Mk12A 9000 -100", "wait 0.1");
        Assert.Equal("Awaiting 10,000 m altitude", Warhead(s).status); // below 10 km, but never above the apex
        // Moving the whole missile through the same heights does not arm RV 2, which is still on
        // the bus.
        Do(s, "place Minuteman III 12000 -100", "wait 0.1", "place Minuteman III 9000 -100", "wait 0.1");
        Assert.Equal("Awaiting separation", Warhead(s, 2).status);
        Assert.False(Warhead(s, 2).lowArmed);

        // Climbing at 100 m/s through 12 and 9 km, then sinking at only 0.4 m/s, both fail the
        // descending condition.
        Do(s, "place MM3-Mk12A 12000 100", "wait 0.1", "place MM3-Mk12A 9000 100", "wait 0.1", "place MM3-Mk12A 9000 -0.4", "wait 0.1");
        Assert.Equal("Safe until 10,000 m above ground", Warhead(s).status); // climbing or drifting does not arm
        Do(s, "place MM3-Mk12A 9000 -100", "wait 0.1");
        Assert.Equal("ARMED", Warhead(s).status);
    }

    [Fact]
    public void LockedFuze_CannotBeChangedAndNeedsThePreArm()
    {
        Session s = Session.Start();
        MM3NukeWarhead w = Warhead(s);
        w.Fields["fuzeLocked"].SetValue(true, w); // as the guidance does at launch
        Do(s, "wait 0.02");
        Assert.Equal("error: Fuze is locked\n", s.Command("set MM3-Mk12A Fuze Contact"));
        Assert.Equal("error: Burst height is locked\n", s.Command("set MM3-Mk12A Burst height 500"));
        Assert.Contains("    Fuze: Airburst (locked)\n    Burst height: 1500 m (locked)\n", s.Command("show"));

        // This is the usual arming sequence, but with the fuze locked the RV also needs the
        // pre-arm flag.
        Do(s, "decouple MM3-Mk12A", "place MM3-Mk12A 12000 -100", "wait 0.1", "place MM3-Mk12A 9000 -100", "wait 0.1");
        Assert.Equal("Safe (no pre-arm) · airburst 1,500 m (locked)", w.status);
        Assert.False(w.lowArmed);
        w.Fields["preArmed"].SetValue(true, w); // the guidance's pre-arm at RV release
        // Once preArmed is set after the fall, the RV arms within 0.1 s without another descent.
        Do(s, "wait 0.1");
        Assert.Equal("ARMED · airburst 1,500 m (locked)", w.status);
    }

    [Fact]
    public void Airburst_DetonatesInTheStepThatCrossesTheBurstHeight()
    {
        Session s = Session.Start();
        Arm(s);
        Do(s, "place MM3-Mk12A 1510 -300"); // 6 m a step: 1,504 m after the first, the crossing in the second
        // Each Host.Frame is one step of 6 m at 300 m/s: 1510 to 1504 m stays above the burst
        // height, and 1504 to 1498 m crosses it.
        Host.Frame();
        Assert.Empty(Detonations);
        Host.Frame();
        Assert.Single(Detonations);
        Assert.Contains(Host.Log, l => l.Contains(", HOB 1500 m,"));
    }

    [Theory]
    [InlineData("Contact", true)]
    [InlineData("Manual", false)]
    public void ContactFuzeDetonatesAtTheGround_ManualNever(string fuze, bool detonates)
    {
        Session s = Session.Start();
        Arm(s);
        // Placed 20 m up at 300 m/s, the RV covers 60 m in 0.2 s, so it reaches the ground.
        Do(s, "set MM3-Mk12A Fuze " + fuze, "place MM3-Mk12A 20 -300", "wait 0.2");
        Assert.Equal(detonates, Detonations.Length == 1);
        if (detonates) Assert.Contains("MSG DETONATION   335 kt   –   surface burst\n", s.Command("show"));
    }

    /// <summary>
    /// A fast, cold RV below 10 km triggers the backup detonation, and at 97% of its skin limit it
    /// counts as burnt up. A slow 10 m/s impact, or one above the arming height, gives no message.
    /// </summary>
    [Theory]
    [InlineData(5000, -300, 0.0, "DETONATION   335 kt")] // destroyed fast below 10 km: backup
    [InlineData(5000, -300, 0.97, "Mk12A burnt up on reentry – no detonation")]
    [InlineData(5000, -10, 0.0, null)] // a gentle touch
    [InlineData(11000, -300, 0.0, null)] // too high
    public void DestroyedWhileArmed_BackupDetonation(int height, int vspeed, double heat, string message)
    {
        Session s = Session.Start();
        Arm(s);
        Do(s, $"place MM3-Mk12A {height} {vspeed}", "show");
        Part rv = Rv(s);
        // Raises the skin temperature to heat times the part's limit without ever lowering it, so
        // heat 0 keeps the current temperature.
        rv.skinTemperature = Math.Max(rv.skinTemperature, rv.skinMaxTemp * heat);
        rv.Die(); // as the game destroys a part on impact
        Host.Frame();
        // Only messages that start with DETONATION come with a detonation object.
        Assert.Equal(message != null && message.StartsWith("DETONATION") ? 1 : 0, Detonations.Length);
        // Keeps only the MSG lines, so the null cases can require that there are none.
        string msgs = string.Join("\n", s.Command("show").Split('\n').Where(l => l.StartsWith("MSG ")));
        if (message == null) Assert.Equal("", msgs);
        else Assert.StartsWith("MSG " + message, msgs);
    }

    [Theory]
    [InlineData(4.8, true)]
    [InlineData(5.2, false)]
    public void DetonateNow_ConfirmationLastsFiveSeconds(double wait, bool detonates)
    {
        Session s = Session.Start();
        // Waits just under or just over the 5 s confirmation window after the first press.
        Do(s, "do MM3-Mk12A Detonate now", "wait " + wait.ToString(CultureInfo.InvariantCulture));
        Assert.Equal(detonates, Warhead(s).Events["DetonateNow"].guiName.Contains("CONFIRM"));
        // After the window has passed, a press starts over and only relabels the button.
        Assert.Equal(detonates ? "did MM3-Mk12A#1 CONFIRM: detonate\n" : "did MM3-Mk12A#1 Detonate now (now reads: CONFIRM: detonate)\n",
            Do(s, "do MM3-Mk12A Detonate now"));
        Assert.Equal(detonates, Detonations.Length == 1);
    }

    [Fact]
    public void ActionGroups_ToggleSafetyAndDetonateWithoutConfirming()
    {
        Session s = Session.Start();
        // The action group acts on RV 2 directly, flipping its Safety from Armed to Safe.
        Assert.Equal("did MM3-Mk12A#2 action Toggle safety\n", Do(s, "do MM3-Mk12A#2 Toggle safety"));
        Assert.Contains("  MM3-Mk12A#2: Mk12A Reentry Vehicle (W78)\n    modules: ModuleDecouple, MM3NukeWarhead\n    Yield: 335 kt (W78)\n    Fuze: Airburst\n"
            + "    Burst height: 1500 m\n    Safety: Safe\n", s.Command("show"));
        // While safe, Detonate from an action group is refused; once armed it fires with no
        // confirmation step.
        Do(s, "do MM3-Mk12A#2 Detonate");
        Assert.Empty(Detonations);
        Do(s, "do MM3-Mk12A#2 Toggle safety", "do MM3-Mk12A#2 Detonate");
        Assert.Single(Detonations);
    }

    [Fact]
    public void Blast_VaporizesCrushesOrPushesByDistance_CrushThresholdScattered()
    {
        Session s = Session.Start();
        const double lat = 34.85, lon = -120.40; // flat ground inland, 17 km east of LF-10
        AvailablePart truck = PartLoader.LoadedPartsList.Single(a => a.name == "LF10-Truck");
        Part Park(double north, double east) =>
            Vessel.Create("truck", PartLoader.MakePart(truck), s.Body, Surface(s, lat, lon, north, east, 1.5), Vector3d.zero, Vessel.Situations.LANDED).rootPart;
        // One truck sits under the burst, one 300 m north and one 1 km south.
        Part under = Park(0, 0), near = Park(300, 0), far = Park(-1000, 0);
        // Sixteen trucks stand on a 567 m circle, one every 22.5°, all at the same peak
        // overpressure, so the scattered crush threshold must split them.
        Part[] ring = Enumerable.Range(0, 16).Select(i => Park(567 * Math.Cos(i * Math.PI / 8), 567 * Math.Sin(i * Math.PI / 8))).ToArray();

        // 1 kt, 20 m up: at 567 m the peak overpressure, 25.6 kPa, lies inside the crush threshold's scatter (20 to 31 kPa)
        NukeDetonation.Spawn(s.Body, Surface(s, lat, lon, 0, 0, 20), 1.0, new NukeSettings(), false);
        // The checks follow 2.6 s of simulated time, by which point the shock must have reached
        // every truck.
        Host.Run(2.6);
        Assert.True(under == null && !under.exploded); // in the fireball
        Assert.True(near == null && near.exploded); // 80 kPa
        Assert.True(far != null && far.forces.Count > 0); // 12 kPa: pushed
        // Among the ring, at least one truck is crushed and at least one is only pushed at the
        // same pressure.
        Assert.Contains(ring, p => p == null && p.exploded);
        Assert.Contains(ring, p => p != null && p.forces.Count > 0);
    }

    [Fact]
    public void Glow_TwoCloudsAtOnceDoNotInflateTheAmbientLight()
    {
        Session s = Session.Start();
        Color ambient = RenderSettings.ambientLight;
        Vector3d at = Surface(s, 34.85, -120.40, 0, 0, 1500);
        for (int i = 0; i < 2; i++)
            NukeDetonation.Spawn(s.Body, at, 335.0, new NukeSettings { cloudLifetime = 4f, physicsEffects = false }, false);
        // Two 335 kt clouds glow at once at the same point; physics effects are off, so only the
        // light is tested.
        Host.Run(0.5);
        Assert.InRange(RenderSettings.ambientLight.maxColorComponent - ambient.maxColorComponent, 0f, 1.5f); // one cloud alone adds 0.56
        // After 4.5 s both 4 s clouds have ended, and the ambient light must be back to within
        // 1e-4 summed over the three channels.
        Host.Run(4);
        Assert.Empty(Detonations);
        Color now = RenderSettings.ambientLight;
        Assert.True(Math.Abs(now.r - ambient.r) + Math.Abs(now.g - ambient.g) + Math.Abs(now.b - ambient.b) < 1e-4f, $"{now.r} {now.g} {now.b}");
    }

    /// <summary>
    /// Below 1 kt the text is in tons of TNT, from 1 kt in whole kilotons, and from 1000 kt in
    /// megatons with one decimal.
    /// </summary>
    [Theory]
    [InlineData(0.02, "20 t TNT")]
    [InlineData(0.5, "500 t TNT")]
    [InlineData(1.0, "1 kt")]
    [InlineData(335, "335 kt")]
    [InlineData(1000, "1.0 Mt")]
    [InlineData(1200, "1.2 Mt")]
    public void YieldText_TonsKilotonsMegatons(double kt, string text) => Assert.Equal(text, NukeDetonation.YieldText(kt));
}
