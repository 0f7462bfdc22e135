/*
 * Exercises the example game session and the nuke, geometry, MIRV footprint and telemetry helpers.
 * Session.Start brings a game up to flight, and Command feeds it text commands and returns their
 * output. Some tests read process-wide state right after a start: UnityEngine.Host.Log, and
 * MM3GuidanceModule.Instances, which must then hold exactly one module. The pure helpers are built
 * directly from numbers, with no session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MM3Example;
using MM3Guidance;
using MM3Nuke;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartReachesFlightWithGuidanceComputer()
    {
        // Single throws unless exactly one guidance module exists, so a start that left a second
        // module would fail here.
        Session s = Session.Start();
        Assert.Contains(UnityEngine.Host.Log, l => l.Contains("[MM3Nuke] warhead module added to 1 part(s)"));
        MM3GuidanceModule m = MM3GuidanceModule.Instances.Single();
        Assert.NotNull(m.computer);
        Assert.Same(s.Vessel, m.computer.vessel);
        // The log reports one part, while three parts end up carrying the warhead module; both
        // counts are pinned.
        Assert.Equal(3, s.Parts.Count(p => p.Modules.Contains("MM3NukeWarhead")));
    }

    [Fact]
    public void FirstStartShowsPatcherSiteWriterAndPartModules()
    {
        string game = Path.Combine(Path.GetTempPath(), "mm3-test-first-start");
        // Removing the folder makes this a first start, so the site file checked below must be
        // written by this run.
        if (Directory.Exists(game)) Directory.Delete(game, true);
        string shown = Session.Start(game).Command("show");
        Assert.Contains("LOG [MM3Nuke] warhead module added to 1 part(s)", shown);
        Assert.Contains("MSG Minuteman launch facility Vandenberg LF-10 set up for Real Solar System", shown);
        Assert.True(File.Exists(Path.Combine(game, "GameData", "MinutemanIII_RO", "Silo", "MM3_LF10_Site.cfg")));
        // The trailing comma means more modules follow on the PBV line; only the first is pinned,
        // along with the two-space and four-space indents.
        Assert.Contains("  MM3-PBV: Minuteman III Post-Boost Vehicle (NS-50 guidance)\n    modules: MM3GuidanceModule,", shown);
        Assert.Contains("  MM3-Mk12A#3: Mk12A Reentry Vehicle (W78)\n    modules: ModuleDecouple, MM3NukeWarhead\n", shown);
    }

    [Theory]
    [InlineData(60, true)]   // under 12 % of the 563 m reach of 335 kt at sea level: on the ground
    [InlineData(80, false)]
    public void NukeBlastSurfaceBurstThreshold(double height, bool surface)
    {
        var b = new NukeBlast(335, 101.325, height, 140000);
        // Free-air reach is 55 × 335^0.4 ≈ 563 m. A surface burst multiplies it by 1.26 to about
        // 709 m and reports both burst height and ground-arrival time as 0.
        double reach = 55 * Math.Pow(335, 0.4);
        Assert.Equal(surface, b.SurfaceBurst);
        Assert.Equal(surface ? 0 : height, b.BurstHeight);
        Assert.Equal(surface ? reach * 1.26 : reach, b.Rmax, 1);
        Assert.Equal(surface ? 0 : b.TimeForRadius(height), b.TGround);
    }

    [Fact]
    public void NukeBlastAboveTheAirHasNoShock()
    {
        // At 0.1 kPa and 200 km the burst counts as exo. Every shock and pressure query gives 0,
        // arrival time is infinite, and the thermal fraction is fixed at 0.6.
        var b = new NukeBlast(335, 0.1, 200000, 140000);
        Assert.True(b.Exo);
        Assert.Equal(0, b.ShockRadius(10));
        Assert.Equal(0, b.Overpressure(100, true));
        Assert.Equal(0, b.RadiusForPressure(1, true));
        Assert.True(double.IsPositiveInfinity(b.TimeForRadius(100)));
        Assert.Equal(0.6, b.ThermalFraction);
    }

    [Fact]
    public void NukeBlastShockGrowsAndPressureRadiusMatches()
    {
        var b = new NukeBlast(335, 101.325, 1500, 140000);
        double last = 0;
        // The times span five decades. At each one the radius must grow, and TimeForRadius must
        // invert ShockRadius to two decimals.
        foreach (double t in new[] { 0.01, 0.1, 1, 10, 100, 1000 })
        {
            double r = b.ShockRadius(t);
            Assert.True(r > last, "shock at " + t + " s: " + r);
            Assert.Equal(t, b.TimeForRadius(r), 2);
            last = r;
        }
        // Past its table (1500 s) the front goes on at the speed of sound.
        Assert.Equal(3400, b.ShockRadius(1510) - b.ShockRadius(1500), 0);
        foreach (bool ground in new[] { false, true })
        {
            double r = b.RadiusForPressure(35, ground);
            // For free air and for ground reflection alike, RadiusForPressure is the inverse of
            // Overpressure to within 0.1.
            Assert.Equal(35, b.Overpressure(r, ground), 1);
        }
        // Reflected off the ground the same pressure reaches farther; more than at 1 m reaches nowhere.
        Assert.True(b.RadiusForPressure(35, true) > b.RadiusForPressure(35, false));
        Assert.Equal(0, b.RadiusForPressure(b.Overpressure(1, true) * 2, true));
    }

    [Theory]
    [InlineData(190, -170)]
    [InlineData(-190, 170)]
    [InlineData(180, -180)]
    [InlineData(-540, -180)]
    [InlineData(-120.5, -120.5)]
    public void GeoWrapLon(double lon, double wrapped) => Assert.Equal(wrapped, Geo.WrapLon(lon), 9);

    [Fact]
    public void GeoAcrossTheAntimeridian()
    {
        const double R = 6371000;
        // 2° of the equator, not 358°.
        Assert.Equal(R * 2 * Math.PI / 180, Geo.Distance(R, 0, 179, 0, -179), 3);
        // From the launch-site coordinates used elsewhere to (9.0, 167.7). TargetTests expects the
        // same distance, shown as "7,771 km".
        Assert.Equal(7771465, Geo.Distance(R, 34.8506, -120.594, 9.0, 167.7), 0);
        // Bearings are degrees clockwise from north. Stepping east across the antimeridian gives
        // 90, not 270.
        Assert.Equal(90, Geo.Bearing(0, 179, 0, -179), 6);
        Assert.Equal(270, Geo.Bearing(0, -179, 0, 179), 6);
        Assert.Equal(0, Geo.Bearing(0, 0, 10, 0), 6);
        Assert.Equal(180, Geo.Bearing(10, 0, 0, 0), 6);
        // Points at 179 and -179 must average to longitude ±180, not 0.
        Geo.Centroid(new List<TargetPoint> { new TargetPoint { lat = 10, lon = 179 }, new TargetPoint { lat = -10, lon = -179 } }, out double la, out double lo);
        Assert.Equal(0, la, 6);
        Assert.Equal(180, Math.Abs(lo), 6);
    }

    [Fact]
    public void MirvFootprintFitsOrNot()
    {
        const double R = 6371000;
        TargetPoint T(string n, double la, double lo, bool on = true) => new TargetPoint { name = n, lat = la, lon = lo, enabled = on };
        // Kwajalein and Roi-Namur, 80 km apart along the way from Vandenberg: inside the 200 × 50 mi ellipse.
        MirvFootprint near = MirvFootprint.Of(R, 34.8506, -120.594, new[] { T("Kwaj", 8.72, 167.73), T("Roi", 9.39, 167.47), T("far", 0, 0, false) }, 3);
        Assert.True(near.valid && near.fits, near.Describe());
        Assert.StartsWith("MIRV footprint: all targets inside the bus's 200 × 50 mi ellipse", near.Describe());
        // 1,000 km across the line of flight: out.
        MirvFootprint wide = MirvFootprint.Of(R, 34.8506, -120.594, new[] { T("Kwaj", 8.72, 167.73), T("Guam", 13.4, 144.8), T("x", 0, 0, false) }, 3);
        Assert.True(wide.valid && !wide.fits);
        Assert.Contains("do not fit", wide.Describe());
        // worst above 1 goes with not fitting.
        Assert.True(wide.worst > 1);
        // One enabled target, or only one in the rows counted: no footprint.
        Assert.False(MirvFootprint.Of(R, 34.8506, -120.594, new[] { T("Kwaj", 8.72, 167.73), T("Guam", 13.4, 144.8) }, 1).valid);
        // With only one enabled target the footprint is not valid, and Describe returns null.
        Assert.Null(MirvFootprint.Of(R, 0, 0, new[] { T("a", 1, 1), T("b", 1, 1, false) }, 2).Describe());
    }

    [Fact]
    public void TelemetryRowsAreInvariantCsvAt10Hz()
    {
        Session s = Session.Start(Path.Combine(Path.GetTempPath(), "mm3-test-telemetry"));
        GuidanceComputer gc = MM3GuidanceModule.Instances.Single().computer;
        CultureInfo was = CultureInfo.CurrentCulture;
        // In de-DE the decimal separator is a comma. The checks for "34.8506" and "0.1" therefore
        // prove the CSV is written with the invariant culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var tel = new Telemetry();
            tel.Begin("Test");
            tel.Sample(gc, 0);
            tel.Sample(gc, 0.05);   // within 0.1 s of the last row: none
            tel.Note("stage 1\nignition");
            // Rows come at 0 and 0.1, and the 0.05 sample is dropped. The file holds a title line,
            // the column header, a row, the note and a row: five lines.
            tel.Sample(gc, 0.1);
            tel.Flush();
            Assert.Equal(Path.Combine(s.GameDir, "MM3_telemetry.csv"), tel.Path);
            string[] lines = File.ReadAllLines(tel.Path);
            Assert.Equal(5, lines.Length);
            Assert.StartsWith("# Minuteman III Test ", lines[0]);
            string[] head = lines[1].Split(',');
            Assert.Equal(41, head.Length);
            // The newline inside the note becomes a space, so the note stays a single comment
            // line.
            Assert.Equal("# stage 1 ignition", lines[3]);
            foreach (string row in new[] { lines[2], lines[4] })
            {
                string[] f = row.Split(',');
                Assert.Equal(head.Length, f.Length);
                Assert.Equal("Idle", f[Array.IndexOf(head, "phase")]);
                Assert.Equal("34.8506", f[Array.IndexOf(head, "lat")]);
                Assert.Equal("-120.594", f[Array.IndexOf(head, "lon")]);
                Assert.Equal("", f[Array.IndexOf(head, "rangePred_km")]);   // no prediction yet
            }
            Assert.Equal("0", lines[2].Split(',')[0]);
            Assert.Equal("0.1", lines[4].Split(',')[0]);
        }
        finally { CultureInfo.CurrentCulture = was; }
        // The log must hold no line containing that message.
        Assert.DoesNotContain(UnityEngine.Host.Log, l => l.Contains("Telemetrie aus"));
    }
}
