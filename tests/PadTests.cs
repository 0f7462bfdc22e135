/*
 * Checks the guidance computer on the launch pad through its window's text rows: opening the
 * window, the bus mounts for one or three RVs, range and footprint estimates, the launch checks,
 * countdown and abort, telemetry, and the site config written at start. Each session gets a new
 * temporary game folder, so saves, telemetry and site files from one test cannot reach another.
 * The site tests reuse a folder on purpose. Targets are typed into numbered fields, three per row.
 * The tests read back the rendered rows and the computer's log and event list.
 */
using System;
using System.IO;
using System.Linq;
using MM3Example;
using MM3Guidance;
using UnityEngine;
using Xunit;

/// <summary>The guidance plug-in on the pad (G1, G4, G5, G7, G8): window, estimates, launch and abort, telemetry, site setup.</summary>
public class PadTests
{
    /// <summary>
    /// Builds a new, unique folder path under the system temp path.
    /// </summary>
    static string NewGameDir() => Path.Combine(Path.GetTempPath(), "mm3-pad-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Passing a folder lets the site-setup tests start twice on the same game data.
    /// </summary>
    static Session Start(string dir = null) => Session.Start(gameDir: dir ?? NewGameDir());

    /// <summary>
    /// Takes the one live guidance module; Single throws if there are none or several.
    /// </summary>
    static GuidanceComputer Gc() => MM3GuidanceModule.Instances.Single(m => m != null).computer;

    /// <summary>
    /// The window rows joined into one string, so a substring check also finds text inside a row.
    /// </summary>
    static string Rows => string.Join("\n", Host.GuiRows);

    /// <summary>Runs the commands; each must succeed.</summary>
    static void Do(Session s, params string[] commands)
    {
        foreach (string c in commands)
        {
            string r = s.Command(c);
            Assert.False(r.StartsWith("error"), c + " → " + r);
        }
    }

    /// <summary>Opens the window and types a target into row n (1-based), ticking its box if it has one.</summary>
    static void Target(Session s, int row, string name, string lat, string lon)
    {
        // Fields are numbered from 1, three per row: row 2 uses fields 4, 5 and 6 for name,
        // latitude and longitude.
        int f = 3 * (row - 1);
        Do(s, "type " + (f + 1) + " " + name, "type " + (f + 2) + " " + lat, "type " + (f + 3) + " " + lon);
    }

    static Part Bus(Session s) => s.Parts.First(p => p.partInfo.name == "MM3-PBV");

    /// <summary>
    /// Reports whether a named model transform is active, which is how the mount sets are shown or
    /// hidden.
    /// </summary>
    static bool Shown(Part p, string transform) => p.FindModelTransform(transform).gameObject.activeSelf;

    // G1
    [Fact]
    public void WindowOpensFromToolbarAndPartEvent()
    {
        Session s = Start();
        // The window starts closed; the toolbar button and the part event each toggle it.
        Assert.DoesNotContain("NS-50 Guidance Computer", Rows);
        Do(s, "toolbar");
        Assert.Contains("== NS-50 Guidance Computer — Minuteman III ==", Host.GuiRows);
        Assert.Contains("Phase  Ready", Host.GuiRows);
        Assert.Contains(Host.GuiRows, r => r.StartsWith("Altitude / speed  94 m   0 m/s"));
        Assert.Contains("Mach  — (above the atmosphere)", Host.GuiRows);
        Assert.Contains("Targets (MIRV, 3 RVs)", Host.GuiRows);
        // With no target enabled, the launch button carries the refusal reason; a leading ~ marks
        // a disabled control in these rows.
        Assert.Contains("[LAUNCH (Enable at least one target.)]  ~[Abort]", Host.GuiRows);
        Assert.Contains("Flight view  [Map]", Host.GuiRows);
        Do(s, "toolbar");
        Assert.DoesNotContain("NS-50 Guidance Computer", Rows);
        Do(s, "do MM3-PBV NS-50 Guidance Computer");
        Assert.Contains("NS-50 Guidance Computer", Rows);
        Do(s, "do MM3-PBV NS-50 Guidance Computer");
        Assert.DoesNotContain("NS-50 Guidance Computer", Rows);
        // Three Mk12A on the bus: the MIRV mounts.
        Assert.True(Shown(Bus(s), "mm3_mounts_mirv"));
        Assert.False(Shown(Bus(s), "mm3_mounts_single"));
        // Within the bus's block of indented lines, the hidden-model list must include
        // mm3_mounts_single.
        Assert.Matches(@"MM3-PBV: [^\n]*\n(    [^\n]*\n)*?    model hidden: ([^\n]*, )?mm3_mounts_single(,|\n)", s.Command("show"));
    }

    // G1, the mount rule: one Mk12A left on the bus gives the single set at the next flight start.
    [Fact]
    public void SingleRvShowsSingleMounts()
    {
        Session s = Start();
        string save = Path.Combine(s.GameDir, "one-rv.sav");
        // Two RVs are decoupled, then the game is saved and reloaded so the flight starts again
        // with one RV on the bus.
        Do(s, "decouple MM3-Mk12A#2", "decouple MM3-Mk12A#3", "save " + save, "load " + save, "toolbar");
        Assert.True(Shown(Bus(s), "mm3_mounts_single"));
        Assert.False(Shown(Bus(s), "mm3_mounts_mirv"));
        Assert.Contains("Target (single RV)", Host.GuiRows);
    }

    // G4
    [Fact]
    public void EstimatesOnThePad()
    {
        Session s = Start();
        // Rows 1 and 2 are enabled before the targets are typed.
        Do(s, "toolbar", "click #1", "click #2");
        Target(s, 1, "Kwaj", "8.72", "167.73");
        Target(s, 2, "Roi", "9.4", "167.47");
        // Kwaj lies about 7,786 km away, at the range limit, and both targets fit inside the
        // footprint ellipse.
        Assert.Contains(Host.GuiRows, r => r.StartsWith("≈ 7,786 km  ·  flight time ≈ ") && r.Contains(" min  ·  apogee ≈ ") && r.Contains(" km  · at the limit (max ≈ "));
        Assert.Contains(Host.GuiRows, r => r.StartsWith("Kwaj is at the limit (7,786 km of about "));
        Assert.Contains(Host.GuiRows, r => r.StartsWith("MIRV footprint: all targets inside the bus's 200 × 50 mi ellipse"));
        // A short one is lofted; the two far apart do not fit the footprint.
        Target(s, 2, "Short", "35.5", "-119");
        // A target 162 km away is short enough that the estimate uses a lofted arc.
        Assert.Contains(Host.GuiRows, r => r.StartsWith("≈ 162 km  ·  flight time ≈ ") && r.EndsWith("km  (lofted)"));
        Assert.Contains(Host.GuiRows, r => r.StartsWith("MIRV footprint: the targets do not fit"));
        // Too close, beyond reach, and a typing mistake.
        Target(s, 2, "Pad", "34.9", "-120.6");
        // A target about 5.5 km away is under the minimum and gets no flight time.
        Assert.Contains("≈ 5.52 km, too close", Host.GuiRows);
        Target(s, 1, "Far", "-5", "150");
        Assert.Contains(Host.GuiRows, r => r.StartsWith("≈ 10,271 km") && r.Contains("· beyond reach (max ≈ "));
        Assert.Contains(Host.GuiRows, r => r.StartsWith("Far is out of reach: 10,271 km away"));
        // Field 2 is row 1's latitude; an unparsable value shows a question mark and removes the
        // estimate.
        Do(s, "type 2 abc");
        Assert.Contains(Host.GuiRows, r => r.StartsWith("[x]   {1: Far}  {2: abc}  {3: 150}  ?  [Map]  [KSC]  —"));
        Assert.DoesNotContain(Host.GuiRows, r => r.StartsWith("≈ 10,271 km"));
    }

    // G5
    [Fact]
    public void LaunchCountsDownInTheSiloAndAbortUnlocks()
    {
        Session s = Start();
        // A launch with no target is refused, and the phase stays Ready.
        Do(s, "toolbar", "click LAUNCH");
        Assert.Contains("Enable at least one target.", Host.GuiRows);
        Assert.Contains("Phase  Ready", Host.GuiRows);
        Do(s, "click #1");
        Target(s, 1, "Kwaj", "8.72", "167.73");
        Do(s, "click LAUNCH");
        GuidanceComputer gc = Gc();
        Assert.Contains("Phase  Launch facility: countdown, closure door", Host.GuiRows);
        Assert.Contains("Countdown  T-8.4 s", Host.GuiRows);
        // During the countdown the target fields and LAUNCH are disabled and only Abort is
        // enabled.
        Assert.Contains(Host.GuiRows, r => r.StartsWith("~[x]   ~{1: Kwaj}  ~{2: 8.72}"));
        Assert.Contains("~[LAUNCH]  [Abort]", Host.GuiRows);
        string show = s.Command("show");
        // The launch locks the fuze of all three RVs at the 1,500 m airburst.
        Assert.Equal(3, show.Split('\n').Count(l => l.Trim() == "Status: Awaiting separation · airburst 1,500 m (locked)"));
        Assert.Contains(gc.log, l => l.EndsWith("Flight profile: Earth (Realism Overhaul)."));
        Assert.Contains(gc.log, l => l.Contains("Launch. Target 7,786 km away at 8.720° N, 167.730° E"));
        Assert.Equal(new[] { "Launch command", "Combat readiness check" }, gc.events.Select(e => e.title));
        // After 5.5 s about 2.9 s remain and the door is opening; 3 s more passes ignition at 8.4
        // s.
        Do(s, "wait 5.5");
        Assert.Contains(Host.GuiRows, r => r.StartsWith("Countdown  T-2.") && r.EndsWith("(door opening)"));
        Do(s, "wait 3");
        Assert.Contains("Phase  Stage 1 burning", Host.GuiRows);
        Assert.Contains(gc.log, l => l.EndsWith("Upper umbilical retracted, missile on internal power."));
        Assert.True(s.Parts.First(p => p.partInfo.name == "MM3-Stage1").FindModuleImplementing<ModuleEngines>().EngineIgnited);
        Do(s, "click Abort");
        Assert.Contains("Phase  Aborted", Host.GuiRows);
        Assert.EndsWith("s  Aborted by operator. Guidance off.", gc.log.Last());
        // Abort releases the fuze locks.
        Assert.DoesNotContain("(locked)", s.Command("show"));
    }

    // G5, without a launch facility: ignition at the launch command.
    [Fact]
    public void WithoutSiloIgnitesAtOnce()
    {
        Session s = Start();
        // With the silo gone, the launch skips the countdown: the third event is Stage 1 ignition,
        // with no detail.
        UnityEngine.Object.Destroy(s.Silo.gameObject);
        Do(s, "wait 1", "toolbar", "click KSC", "click LAUNCH");
        Assert.Contains("Phase  Stage 1 burning", Host.GuiRows);
        Assert.Equal(new[] { "Launch command", "Combat readiness check", "Stage 1 ignition" }, Gc().events.Select(e => e.title));
        Assert.Null(Gc().events[2].detail);
    }

    // G7
    [Fact]
    public void LaunchWritesTelemetry()
    {
        Session s = Start();
        // Waits 14 s after the command, which is the 8.4 s countdown plus about 5.6 s of flight.
        Do(s, "toolbar", "click KSC", "click LAUNCH", "wait 14");
        Assert.True(Gc().Active);
        string[] lines = File.ReadAllLines(Path.Combine(s.GameDir, "MM3_telemetry.csv"));
        // The first line is a header comment and the second holds the column names.
        Assert.StartsWith("# Minuteman III Minuteman III ", lines[0]);
        Assert.StartsWith("met,phase,alt,radarAlt,srfSpeed,", lines[1]);
        // Log lines appear as comment rows stamped with the countdown time.
        Assert.Contains("# T-8.4s Flight profile: Earth (Realism Overhaul).", lines);
        Assert.Contains("# T-0.5s Upper umbilical retracted, missile on internal power.", lines);
        // Takes the data rows only, whose first column is the mission elapsed time.
        double[] met = lines.Where(l => !l.StartsWith("#") && !l.StartsWith("met"))
            .Select(l => double.Parse(l.Split(',')[0], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        // Flushed while the flight goes on: the first 40 rows are in the file.
        Assert.True(met.Length >= 40, met.Length + " rows");
        // Consecutive rows are 0.1 s apart, with a tolerance of up to 0.121 s.
        for (int i = 1; i < met.Length; i++) Assert.InRange(met[i] - met[i - 1], 0.099, 0.121);
        Assert.Contains(lines, l => l.Contains(",Ascent1,"));
    }

    // G8
    [Fact]
    public void SpaceCentreWritesSiteOnce()
    {
        string dir = NewGameDir();
        Session s = Start(dir);
        string file = Path.Combine(dir, "GameData", "MinutemanIII_RO", "Silo", "MM3_LF10_Site.cfg");
        string text = File.ReadAllText(file);
        // The header records the planet pack, the layout version and the measured ground height;
        // the 100 m height reappears as RadiusOffset.
        Assert.Contains("// Planet pack: RSS\n// Site layout: 2\n// Ground height measured 80 m around the site: 100 m (from 98.2 to 101.8 m).", text);
        Assert.Contains("\tRadiusOffset = 100\n", text);
        Assert.Contains("@Kopernicus:NEEDS[RealSolarSystem]", text);
        Assert.Contains(ScreenMessages.Posted, m => m.StartsWith("Minuteman launch facility Vandenberg LF-10 set up for Real Solar System (pad at 100.0 m"));
        // Counts the messages so far, so the second start's messages can be checked on their own.
        int shown = ScreenMessages.Posted.Count;
        // A second start on the same folder must leave the file unchanged and post no site
        // message.
        Start(dir);
        Assert.Equal(text, File.ReadAllText(file));
        Assert.DoesNotContain(ScreenMessages.Posted.Skip(shown), m => m.StartsWith("Minuteman launch facility"));
    }

    // G8, the upgrade test: a cfg without the layout line, or for another planet pack, is rewritten.
    [Fact]
    public void SiteSetupRewritesOutdatedAndOtherPack()
    {
        string dir = NewGameDir();
        string file = Path.Combine(dir, "GameData", "MinutemanIII_RO", "Silo", "MM3_LF10_Site.cfg");
        Start(dir);
        // Removing the layout line makes the file look outdated, so the next start must rewrite
        // it.
        File.WriteAllText(file, File.ReadAllText(file).Replace("// Site layout: 2\n", ""));
        int shown = ScreenMessages.Posted.Count;
        Start(dir);
        Assert.Contains("// Site layout: 2", File.ReadAllText(file));
        Assert.Contains(ScreenMessages.Posted.Skip(shown), m => m.StartsWith("Minuteman launch facility Vandenberg LF-10 updated for Real Solar System"));
        // An empty Sol-Configs folder is enough to switch the detected planet pack; the file is
        // then rewritten without the Kopernicus patch.
        Directory.CreateDirectory(Path.Combine(dir, "GameData", "Sol-Configs"));
        Start(dir);
        string sol = File.ReadAllText(file);
        Assert.Contains("// Planet pack: Sol\n", sol);
        Assert.DoesNotContain("@Kopernicus", sol);
        Assert.Contains(ScreenMessages.Posted, m => m.StartsWith("Minuteman launch facility Vandenberg LF-10 updated for Sol"));
    }

    // CheckLaunch: the first failing reason in its order wins.
    [Fact]
    public void CheckLaunchReasonsInOrder()
    {
        Session s = Start();
        GuidanceComputer gc = Gc();
        Do(s, "toolbar");
        // The reasons come in this order: no target, too close, stages missing, not on the ground.
        // The check returns null when the launch may go ahead.
        Assert.Equal("Enable at least one target.", gc.CheckLaunch());
        Do(s, "click #1");
        Target(s, 1, "Near", "36", "-115");
        Assert.Equal("Target too close (1,000 km minimum).", gc.CheckLaunch());
        Assert.Contains("[LAUNCH (Target too close (1,000 km minimum).)]  ~[Abort]", Host.GuiRows);
        Target(s, 1, "Kwaj", "8.72", "167.73");
        Assert.Null(gc.CheckLaunch());
        Do(s, "decouple MM3-Interstage12");
        // With the interstage decoupled, the missing-stages reason comes ahead of the ground
        // check.
        Assert.Equal("Stages 1-3 not found.", gc.CheckLaunch());
        // Placing the vessel 1000 m up fails only the last check.
        Do(s, "place active 1000 0");
        Assert.Equal("Missile must be on the ground.", gc.CheckLaunch());
    }

    // Estimate: no estimate under 20 km; no arc where the solver finds none (one RV, far target).
    [Fact]
    public void EstimateTooCloseAndUnreachable()
    {
        Session s = Start();
        GuidanceComputer gc = Gc();
        // A target about 5.5 km from the pad is too close for an estimate, yet the range is still
        // filled in.
        FlightEstimate near = gc.Estimate(34.9, -120.6);
        Assert.False(near.valid);
        Assert.InRange(near.range, 5000, 6000);
        // With one RV left, the point at 0, 0, about 12,700 km away, gets no ballistic arc.
        Do(s, "decouple MM3-Mk12A#2", "decouple MM3-Mk12A#3", "toolbar");
        FlightEstimate far = gc.Estimate(0, 0);
        Assert.False(far.valid);
        Assert.InRange(far.range, 12.7e6, 12.8e6);
        Assert.Contains("no ballistic arc reaches this point", Host.GuiRows);
    }

    // AssignTargets: nearest first, surplus RVs to the farthest; the launch aims at the nearest.
    [Theory]
    [InlineData(2, "RV1 → Near, RV2 → Kwaj, RV3 → Kwaj.")]
    [InlineData(1, "RV1 → Kwaj, RV2 → Kwaj, RV3 → Kwaj.")]
    public void AssignTargetsNearestFirst(int targets, string plan)
    {
        Session s = Start();
        Do(s, "toolbar", "click #1");
        Target(s, 1, "Kwaj", "8.72", "167.73");
        // Near, at 21.3 N, 157.9 W, is closer than Kwaj, so RV1 goes to it and the surplus RVs go
        // to Kwaj.
        if (targets == 2)
        {
            Do(s, "click #2");
            Target(s, 2, "Near", "21.3", "-157.9");
        }
        Do(s, "click LAUNCH");
        GuidanceComputer gc = Gc();
        Assert.Contains(gc.log, l => l.EndsWith("Warheads assigned down the flight path: " + plan));
        // The aim latitude follows the nearest target.
        Assert.Equal(targets == 2 ? "21.3" : "8.72", gc.aimLat.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    // The silo countdown: door at T-3.4 s, umbilical at T-0.5 s, ignition at T+8.4 s from the command.
    [Fact]
    public void SiloCountdownTimings()
    {
        Session s = Start();
        Do(s, "toolbar", "click KSC", "click LAUNCH");
        GuidanceComputer gc = Gc();
        Assert.InRange(gc.CountdownLeft, 8.3, 8.4);
        // The launch command and the readiness check are both stamped at MET -8.4.
        Assert.All(gc.events, e => Assert.Equal(-8.4, e.met, 2));
        Func<string, bool> logged = text => gc.log.Any(l => l.Contains(text));
        // The door is logged between 4.9 and 5.1 s after the command, about T-3.4 s.
        Host.Run(4.9);
        Assert.False(logged("Launcher closure door"));
        Host.Run(0.2);
        Assert.True(logged("Launcher closure door"));
        Assert.InRange(gc.CountdownLeft, 3.2, 3.4);
        // The umbilical is logged between 7.7 and 7.9 s after the command, about T-0.5 s.
        Host.Run(2.6);
        Assert.False(logged("Upper umbilical retracted"));
        Host.Run(0.2);
        Assert.True(logged("Upper umbilical retracted"));
        // At 8.3 s the phase is still SiloDoor; by 8.5 s Stage 1 has lit and MET has just begun.
        Host.Run(0.4);
        Assert.Equal(Phase.SiloDoor, gc.phase);
        Host.Run(0.2);
        Assert.Equal(Phase.Ascent1, gc.phase);
        Assert.InRange(gc.Met, 0, 0.15);
    }
}
