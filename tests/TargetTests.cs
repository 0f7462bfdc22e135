/*
 * Drives the target window through session commands, then checks the guidance computer's targets,
 * a save and load round trip, and map picking. It also tests the TargetPoint.ParseText and
 * TargetCodec rules beneath them. Text fields are numbered: 1 to 3 are name, latitude and
 * longitude of the first row, and 5 and 6 are the second row's latitude and longitude.
 */
using System.IO;
using System.Linq;
using MM3Example;
using MM3Guidance;
using Xunit;

/// <summary>Issue 3: the targets in the window, across save and load, on the map, and the rules under them.</summary>
public class TargetTests
{
    /// <summary>
    /// Finds the single GUI row holding the text field of that number, and throws if none or
    /// several match.
    /// </summary>
    static string Row(int field) => UnityEngine.Host.GuiRows.Single(r => r.Contains("{" + field + ": "));

    /// <summary>
    /// Skips null entries in Instances before requiring exactly one module.
    /// </summary>
    static GuidanceComputer Computer() => MM3GuidanceModule.Instances.Single(m => m != null).computer;

    [Fact]
    public void TypedTargetsReachTheComputer()
    {
        Session s = Session.Start();
        s.Command("toolbar");
        s.Command("type 1 Kwajalein");
        s.Command("type 2 9.0");
        s.Command("type 3 167.7");
        // Clicking #1 enables the first row, which is then drawn with "[x] ".
        Assert.Equal("clicked #1\n", s.Command("click #1"));
        TargetPoint t = Computer().targets[0];
        Assert.Equal(("Kwajalein", 9.0, 167.7, true), (t.name, t.lat, t.lon, t.enabled));
        // The module and its computer share one array, so edits in the window reach guidance
        // without a copy.
        Assert.Same(Computer().targets, MM3GuidanceModule.Instances.Single().targets);
        Assert.EndsWith("[Map]  [KSC]  7,771 km", Row(1));
        Assert.StartsWith("[x] ", Row(1));
        // A mistyped latitude: "?", no distance, the row keeps its last good point.
        s.Command("type 5 91");
        Assert.EndsWith("{5: 91}  {6: 0}  ?  [Map]  [KSC]  —", Row(5));
        Assert.Equal(0, Computer().targets[1].lat);
    }

    [Fact]
    public void SavedTargetsComeBackAfterLoad()
    {
        Session s = Session.Start();
        string file = Path.Combine(Path.GetTempPath(), "mm3-test-targets.sfs");
        s.Command("toolbar");
        // The name carries ';', ',' and '=' to prove the save format escapes separators.
        s.Command("type 1 Kwaj; Roi,=1");
        s.Command("type 2 8.72");
        s.Command("type 3 167.73");
        s.Command("click #1");
        // KSC#2 fills row 2 with the KSC coordinates and enables it.
        s.Command("click KSC#2");
        Assert.StartsWith("saved", s.Command("save " + file));
        Assert.StartsWith("loaded", s.Command("load " + file));
        TargetPoint[] t = Computer().targets;
        Assert.Equal(("Kwaj; Roi,=1", 8.72, 167.73, true), (t[0].name, t[0].lat, t[0].lon, t[0].enabled));
        Assert.Equal((28.6084, -80.6043, true), (t[1].lat, t[1].lon, t[1].enabled));
        Assert.False(t[2].enabled);
        Assert.Contains("{1: Kwaj; Roi,=1}  {2: 8.72}  {3: 167.73}", Row(1));
    }

    [Fact]
    public void MapClickSetsThatRow()
    {
        Session s = Session.Start();
        s.Command("toolbar");
        s.Command("click Map#2");
        s.Command("show");
        Assert.Contains("Click the map to set target 2.  [Close]", UnityEngine.Host.GuiRows);
        // Map on screen x 610..1330, y 114..474: lon = (x - 970) / 2, lat = (294 - y) / 2.
        s.Command("clickat 1030 234");
        TargetPoint[] t = Computer().targets;
        Assert.Equal((30.0, 30.0, true), (t[1].lat, t[1].lon, t[1].enabled));
        // Only the row the picker was opened for changes.
        Assert.Equal((0.0, 0.0, false), (t[0].lat, t[0].lon, t[0].enabled));
        Assert.StartsWith("[x] ", Row(5));
        Assert.Contains("{5: 30}  {6: 30}", Row(5));
        // Beside the map (on the guidance window) nothing is set.
        s.Command("clickat 500 294");
        Assert.Equal((30.0, 30.0), (t[1].lat, t[1].lon));
        Assert.Equal(0.0, t[0].lat);
    }

    [Theory]
    [InlineData("9.5", "-120.25", true, 9.5, -120.25)]
    [InlineData("9,5", "1", false, 1, 2)]
    [InlineData(null, "1", false, 1, 2)]
    [InlineData("91", "0", false, 1, 2)]
    public void ParseText(string lat, string lon, bool ok, double wantLat, double wantLon)
    {
        var t = new TargetPoint { lat = 1, lon = 2, latText = lat, lonText = lon };
        Assert.Equal(ok, t.ParseText());
        Assert.Equal((wantLat, wantLon), (t.lat, t.lon));
    }

    [Fact]
    public void NameWithSeparatorsRoundTrips()
    {
        var rows = new[]
        {
            new TargetPoint { enabled = true, name = "a,b;c=d%e/f\\g{h} i", lat = 0.1 + 0.2, lon = -179.9999999 },
            new TargetPoint { name = "Zürich ✓", lat = -45, lon = 12 },
            new TargetPoint { enabled = true, lat = 1, lon = 2 },
        };
        string data = TargetCodec.Encode(rows);
        // Three rows give exactly two ';' separators and no '=', even though the first name
        // contains both.
        Assert.Equal(2, data.Count(c => c == ';'));
        Assert.DoesNotContain("=", data);
        TargetPoint[] back = TargetCodec.Decode(data);
        for (int i = 0; i < 3; i++)
            Assert.Equal((rows[i].name, rows[i].lat, rows[i].lon, rows[i].enabled), (back[i].name, back[i].lat, back[i].lon, back[i].enabled));
    }

    [Theory]
    [InlineData(null, 0)]
    [InlineData("junk", 0)]
    [InlineData("1,10,20,Ok;2,1,1;1,x,1", 1)]
    [InlineData("1,95,0;1,NaN,0;1,0,Infinity", 0)]
    [InlineData("1,1,1,%G0;1,1,1,%4;1,1,1,a,b", 0)]
    [InlineData("1,1,1,ü;1,1,1", 1)]
    public void GarbledTargetDataGivesThreeUsableRows(string data, int enabled)
    {
        TargetPoint[] t = TargetCodec.Decode(data);
        Assert.Equal(3, t.Length);
        Assert.All(t, r => Assert.True(r.ParseText(), r.latText + " " + r.lonText));
        Assert.Equal(enabled, t.Count(r => r.enabled));
    }
}
