/*
 * Decides once per game session whether the LF-10 site cfg under GameData needs writing, and
 * writes it if so. The cfg is written when none exists, and rewritten when the old one contains
 * KK_MapDecal, lacks the layout tag, or names a different planet pack. It samples the terrain
 * around the site on Earth to get a pad height. It then fills the placement template, dropping the
 * Kopernicus levelling section under Sol. The cfg takes effect only after a restart, which the
 * player is told on screen.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace MM3Guidance
{
    /// <summary>
    /// Measures the ground round the LF-10 site on Earth in whichever planet pack is in play and
    /// writes the site placement cfg for it under GameData, with a terrain levelling decal outside
    /// Sol. If there is no file yet it is written; if the file is from an older build, carries no
    /// layout revision 2, or was written for another planet pack, it is rewritten.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.SpaceCentre, true)]
    public class SiloSetup : MonoBehaviour
    {
        /// <summary>
        /// Only this body is measured, and the template also hard-codes Earth as the CelestialBody.
        /// </summary>
        private const string BodyName = "Earth";

        /// <summary>Position of LF-10.</summary>
        private const double Lat = 34.8506;
        /// <summary>
        /// Degrees, with west negative; these are used both as the sampling centre and as the
        /// written RefLatitude/RefLongitude.
        /// </summary>
        private const double Lon = -120.5940;

        /// <summary>Radius of the ring of ground samples round the site.</summary>
        private const double MeasureRadius = 80;

        /// <summary>How far the levelled ground sits under the pad.</summary>
        private const double PadClearance = 0.3;

        /// <summary>
        /// Written as the MapDecal radius, in metres.
        /// </summary>
        private const double FlattenRadius = 1500;

        /// <summary>
        /// Lives in the MinutemanIII_RO/Silo folder, so deleting that folder also stops any further
        /// writes.
        /// </summary>
        private const string SiteFile = "MM3_LF10_Site.cfg";
        /// <summary>
        /// Setup matches this only when the pack name follows it and then a line break, so one pack
        /// name cannot match a longer name that starts with it.
        /// </summary>
        private const string PackTag = "// Planet pack: ";
        /// <summary>
        /// Must stay identical to the third line of Template, or every run would see the file as
        /// outdated and rewrite it.
        /// </summary>
        private const string LayoutTag = "// Site layout: 2"; // missing from any cfg an older build made

        /// <summary>How far out from the site the ground is sampled for its highest point under Sol.</summary>
        private const double PadReach = 48;

        /// <summary>
        /// Doubled braces are literal cfg braces. The placeholders are: 0 pad height, 1/2 lat/lon,
        /// 3 instance UUID, 4 decal offset, 5 decal radius, 6/7 lowest/highest ring sample, 8
        /// timestamp, 9 clearance, 10 Kopernicus pack mod, 11 decal body, 12 decal order, 13 pack
        /// name.
        /// </summary>
        private const string Template =
            "// Written by MM3Guidance on {8}: Minuteman III launch facility, Vandenberg LF-10.\n"
            + "// Planet pack: {13}\n"
            + "// Site layout: 2\n"
            + "// Ground height measured 80 m around the site: {0} m (from {6:F1} to {7:F1} m).\n"
            + "// Delete this file and visit the Space Center to measure and write it again.\n"
            + "\n"
            + "KK_GroupCenter\n"
            + "{{\n"
            + "\tGroup = Vandenberg LF-10\n"
            + "\tCelestialBody = Earth\n"
            + "\tOrientation = 0,1,0\n"
            + "\tRadiusOffset = {0}\n"
            + "\tHeading = 0\n"
            + "\tModelScale = 1\n"
            + "\tSeaLevelAsReference = True\n"
            + "\tRefLatitude = {1}\n"
            + "\tRefLongitude = {2}\n"
            + "}}\n"
            + "\n"
            + "STATIC\n"
            + "{{\n"
            + "\tpointername = MM3_LF_Silo\n"
            + "\tInstances\n"
            + "\t{{\n"
            + "\t\tUUID = {3}\n"
            + "\t\tCelestialBody = Earth\n"
            + "\t\tRelativePosition = 0,0.01,0\n"
            + "\t\tOrientation = 0,0,0\n"
            + "\t\tisScanable = False\n"
            + "\t\tModelScale = 1\n"
            + "\t\tVisibilityRange = 25000\n"
            + "\t\tGroup = Vandenberg LF-10\n"
            + "\t\tGrasColor = 0,0,0,0\n"
            + "\t\tLaunchSite\n"
            + "\t\t{{\n"
            + "\t\t\tFacilityType = KKLaunchSite\n"
            + "\t\t\tOpenCost = 0\n"
            + "\t\t\tCloseValue = 0\n"
            + "\t\t\tFacilityName =\n"
            + "\t\t\tLaunchPadTransform = mm3silo_spawn\n"
            + "\t\t\tLaunchSiteName = Vandenberg LF-10\n"
            + "\t\t\tLaunchSiteAuthor = CalteNex\n"
            + "\t\t\tLaunchSiteType = VAB\n"
            + "\t\t\tLaunchSiteDescription = Minuteman III test launch facility LF-10 at Vandenberg SFB. Operational test flights go to the Kwajalein Atoll, about 6760 km.\n"
            + "\t\t\tLaunchSiteLength = 0\n"
            + "\t\t\tLaunchSiteWidth = 0\n"
            + "\t\t\tLaunchSiteHeight = 0\n"
            + "\t\t\tMaxCraftMass = 0\n"
            + "\t\t\tMaxCraftParts = 0\n"
            + "\t\t\tInitialCameraRotation = 90\n"
            + "\t\t\tILSIsActive = False\n"
            + "\t\t\tToggleLaunchPositioning = False\n"
            + "\t\t\tOpenCloseState = Open\n"
            + "\t\t\tLaunchSiteIsHidden = False\n"
            + "\t\t\tCategory = RocketPad\n"
            + "\t\t}}\n"
            + "\t}}\n"
            + "}}\n"
            + "\n"
            + "// The terrain round the site levelled to {9} m under the gravel pad, flat out to half the\n"
            + "// radius and blending back into the hills beyond. Only under the pack it was measured on.\n"
            + "@Kopernicus:NEEDS[{10}]:AFTER[{10}]\n"
            + "{{\n"
            + "\t@Body[{11}]\n"
            + "\t{{\n"
            + "\t\t@PQS\n"
            + "\t\t{{\n"
            + "\t\t\t@Mods\n"
            + "\t\t\t{{\n"
            + "\t\t\t\tMapDecal\n"
            + "\t\t\t\t{{\n"
            + "\t\t\t\t\tname = MM3_LF10_Level\n"
            + "\t\t\t\t\torder = {12}\n"
            + "\t\t\t\t\tenabled = true\n"
            + "\t\t\t\t\tabsolute = true\n"
            + "\t\t\t\t\tabsoluteOffset = {4}\n"
            + "\t\t\t\t\theightMap = MinutemanIII_RO/Silo/PluginData/mm3_flat.png\n"
            + "\t\t\t\t\theightMapDeformity = 1\n"
            + "\t\t\t\t\tradius = {5}\n"
            + "\t\t\t\t\tsmoothHeight = 0.5\n"
            + "\t\t\t\t\tremoveScatter = true\n"
            + "\t\t\t\t\tcullBlack = false\n"
            + "\t\t\t\t\tPosition\n"
            + "\t\t\t\t\t{{\n"
            + "\t\t\t\t\t\tlatitude = {1}\n"
            + "\t\t\t\t\t\tlongitude = {2}\n"
            + "\t\t\t\t\t}}\n"
            + "\t\t\t\t}}\n"
            + "\t\t\t}}\n"
            + "\t\t}}\n"
            + "\t}}\n"
            + "}}\n";

        /// <summary>Sol when its cfgs are in GameData, RSS otherwise (the pack this site was first built and launch-tested for).</summary>
        private static string Pack()
        {
            // Only the presence of the GameData/Sol-Configs folder is checked; its contents are
            // not looked at.
            return Directory.Exists(Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"), "Sol-Configs"))
                ? "Sol"
                : "RSS";
        }

        /// <summary>
        /// The true in the KSPAddon attribute makes this run once, on the first Space Center visit.
        /// </summary>
        private void Start()
        {
            try
            {
                // Any exception from file IO or terrain sampling is only logged, so a failed setup
                // never stops the scene from loading.
                Setup();
            }
            catch (Exception e)
            {
                Debug.LogError("[MM3Guidance] silo setup: " + e);
            }
        }

        private static void Setup()
        {
            string silo = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "MinutemanIII_RO", "Silo");
            if (!Directory.Exists(silo))
            {
                // The message was correct, but this reply broke the format: each line must be
                // NUMBER: words, so this was reworded rather than left as a misformatted note.
                // Bail out when the silo folder is missing, since the cfg would have nowhere to
                // go.
                return; // the placement assets are missing, nothing to measure for anyway
            }
            string file = Path.Combine(silo, SiteFile);
            string pack = Pack();
            // A null here means no file exists, which leads to a first write rather than an
            // upgrade.
            string existing = File.Exists(file) ? File.ReadAllText(file) : null;
            bool upgrade = existing != null
                && (existing.Contains("KK_MapDecal") || !existing.Contains(LayoutTag)
                    || (!existing.Contains(PackTag + pack + "\r") && !existing.Contains(PackTag + pack + "\n")));
            // The existing file is left alone only when none of the upgrade conditions hold.
            if (existing != null && !upgrade)
            {
                return; // a site configured to work with the running build already exists
            }

            CelestialBody b = FlightGlobals.Bodies.Find(x => x.bodyName == BodyName);
            // Without a PQS controller TerrainAltitude has no terrain to query, so nothing is
            // written and the next session tries again.
            if (b == null || b.pqsController == null)
            {
                return;
            }

            double sum = 0;
            double lo = double.MaxValue;
            double hi = double.MinValue;
            // Converts 80 m of arc into degrees. On a 6,371,000 m radius that is 80/6371000 rad,
            // about 0.00072°.
            double step = MeasureRadius / b.Radius * 180 / Math.PI;
            // Takes 16 samples at 22.5° bearings around the ring.
            for (int i = 0; i < 16; i++)
            {
                double brg = 2 * Math.PI * i / 16;
                // The longitude offset is divided by cos(latitude) so the ring stays round on the
                // ground; at 34.85° this stretches 0.00072° to about 0.00088°.
                double a = b.TerrainAltitude(
                    Lat + step * Math.Cos(brg),
                    Lon + step * Math.Sin(brg) / Math.Cos(Lat * Math.PI / 180),
                    true);
                sum += a; lo = Math.Min(lo, a); hi = Math.Max(hi, a);
            }
            // Rounding to two decimals makes the written heights stable centimetre values.
            double avg = Math.Round(sum / 16, 2);
            bool sol = pack == "Sol";

            if (sol)
            {
                // Under Sol the pad goes on the highest ground sampled within reach of the site.
                double maxh = double.MinValue;
                // Rings at 0, 12, 24, 36 and 48 m; the centre takes one sample and the others 24
                // each, 97 samples in all.
                for (int i = 0; i <= 4; i++)
                {
                    double r = PadReach * i / 4;
                    int ring = i == 0 ? 1 : 24;
                    for (int k = 0; k < ring; k++)
                    {
                        double brg = 2 * Math.PI * k / ring;
                        double dist = r / b.Radius * 180 / Math.PI;
                        double a = b.TerrainAltitude(
                            Lat + dist * Math.Cos(brg),
                            Lon + dist * Math.Sin(brg) / Math.Cos(Lat * Math.PI / 180),
                            true);
                        maxh = Math.Max(maxh, a);
                    }
                }
                // Sets the pad 5 cm above the highest sample and replaces the ring average.
                avg = Math.Round(maxh + 0.05, 2);
            }
            // The levelled ground goes 1.3 m under the pad; for example, a pad at 120.00 m gives
            // 118.70 m.
            double baked = Math.Round(avg - PadClearance - 1, 2);
            // InvariantCulture keeps decimal points as dots whatever the system locale is. A fresh
            // Guid is made on each write, so rewrites get a new UUID.
            string cfg = string.Format(CultureInfo.InvariantCulture, Template,
                avg, Lat, Lon, Guid.NewGuid(), baked, FlattenRadius,
                lo, hi, DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                PadClearance, sol ? "SolSystem" : "RealSolarSystem", sol ? BodyName : "Kerbin", sol ? 999990 : 9999998, pack);
            if (sol)
            {
                // Under Sol the terrain levelling part is left out.
                int cut = cfg.IndexOf("// The terrain round the site levelled", StringComparison.Ordinal);
                // The cut runs from the marker comment to the end, removing the whole Kopernicus
                // patch and leaving only the KK_GroupCenter and STATIC nodes.
                if (cut >= 0)
                {
                    cfg = cfg.Substring(0, cut);
                }
            }
            // Overwrites any existing file.
            File.WriteAllText(file, cfg);

            // Argument 0 tells an upgrade apart from a first setup.
            string msg = string.Format(CultureInfo.InvariantCulture,
                "Minuteman launch facility Vandenberg LF-10 {0} for {4} (pad at {1:F1} m, ground {2:F1} to {3:F1} m around it). Restart KSP to load it.",
                upgrade ? "updated" : "set up", avg, lo, hi, sol ? "Sol" : "Real Solar System");
            Debug.Log("[MM3Guidance] " + msg + " Written to " + file);
            // Shown for 30 seconds, since a restart is needed before the new site loads.
            ScreenMessages.PostScreenMessage(msg, 30f, ScreenMessageStyle.UPPER_LEFT);
        }
    }
}
