/*
 * Runs a flight-scene Unity component that both advances every guidance module and draws the
 * guidance window with its on-screen markers. FixedUpdate ticks each registered module, drops null
 * entries, and then keeps every recorded flight tracking its released RVs, driving separation
 * effects itself for any flight that no module holds. OnGUI finds the followed computer through
 * Current, draws target crosshairs and the bus path on the repaint pass and, while the window is
 * open, lays out status, targets, controls and the event log in that order. The toolbar button and
 * the module's windowOpen flag share the open state, which is mirrored in followOpen for frames
 * when no module is in view. Besides styles and scroll positions, the window keeps a target map, a
 * status line and a per-slot cache of flight estimates across frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace MM3Guidance
{
    /// <summary>
    /// The guidance window, drawn over KSP's own interface with Unity's immediate-mode GUI.
    /// Shows the flight: phase, altitude, speed, distance flown, pitch and steering commands,
    /// the range to the target, and the predicted impact point as a live ballistic solution;
    /// and accepts new target coordinates.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class GuidanceGui : MonoBehaviour
    {
        /// <summary>
        /// Fixed id passed to GUILayout.Window on every frame; Unity uses it to tell this window
        /// apart from other windows, so it has to stay constant and distinct from theirs.
        /// </summary>
        private const int WinId = 0x4D4D3301;
        // Other tools that draw their own screen over the vessel hide this window and its
        // markers through this hook.
        public static Func<bool> HideAll;

        // Controls another module adds for a computer, drawn below the launch buttons.
        public static Action<MM3GuidanceModule, GuidanceComputer> ExtraControls;

        /// <summary>
        /// A height of 0 lets GUILayout size the window to its content on the first layout; DrawLog
        /// sets it back to 0 so the window can shrink or grow when the log is toggled.
        /// </summary>
        private Rect window = new Rect(80f, 90f, 500f, 0f);
        /// <summary>
        /// Scroll position of the extended log; kept across frames so the user's position holds.
        /// </summary>
        private Vector2 logScroll;
        private Vector2 eventScroll;
        private bool scienceOpen;
        /// <summary>
        /// Event count seen on the last draw; a change tells DrawLog to scroll the timeline to its
        /// end.
        /// </summary>
        private int shownEvents;
        private GUIStyle eventStyle;
        private ApplicationLauncherButton button;
        private Texture2D dot;
        private Texture2D buttonTex;
        private GUIStyle labelSmall;
        private GUIStyle header;
        private GUIStyle marker;
        /// <summary>
        /// Compared against Time.realtimeSinceStartup, so the refresh keeps running in real seconds
        /// whatever the game's time warp.
        /// </summary>
        private const double EstimateRefresh = 2.0; // seconds between recomputations
        private GUIStyle estimateStyle;
        private GUIStyle warnStyle;
        private GUIStyle limitStyle;
        /// <summary>
        /// Rebuilt on every DrawTargets pass: cleared at its start, filled row by row, and printed
        /// under the target list.
        /// </summary>
        private readonly List<string> reachWarnings = new List<string>();
        /// <summary>
        /// GUI.skin can only be read inside OnGUI, so EnsureStyles builds the styles there on the
        /// first call and this flag stops it from rebuilding them.
        /// </summary>
        private bool stylesReady;
        // World-space styling for the trajectory markers.
        private static readonly Color ColTarget = new Color(1f, 0.85f, 0.10f);
        /// <summary>
        /// Colour for impact markers.
        /// </summary>
        private static readonly Color ColImpact = new Color(1f, 0.25f, 0.20f);
        private static readonly Color ColPath = new Color(0.4f, 0.8f, 1f, 0.75f);
        private static readonly Color ColRv = new Color(0.6f, 1f, 0.5f);
        private static readonly Color ColEstimate = new Color(0.75f, 0.85f, 0.95f);
        /// <summary>
        /// Target picker shared by all rows; a row's Map button opens it for that row, and OnGUI
        /// closes it whenever the window or its preconditions go away.
        /// </summary>
        private readonly TargetMap map = new TargetMap();
        /// <summary>
        /// Message line under the status block; written by the map's pick callback and cleared on
        /// launch.
        /// </summary>
        private string status = "";
        /// <summary>
        /// One cache entry per target row, indexed like gc.targets; an entry stays null until its
        /// row first needs an estimate.
        /// </summary>
        private readonly EstimateCache[] estimates = new EstimateCache[3];

        /// <summary>
        /// Holds the inputs an estimate was computed from (target position, vessel position, real
        /// time) beside the result, so CachedEstimate can tell when the result is stale.
        /// </summary>
        private class EstimateCache
        {
            /// <summary>
            /// Target lat/lon, vessel lat/lon at the time of computing, and the real time it was
            /// computed.
            /// </summary>
            public double lat, lon, fromLat, fromLon, time;
            public FlightEstimate est;
        }

        /// <summary>
        /// The computer this window follows: the flight of the active vessel, with the board
        /// computer that flight came from. Preparation of a flight, when no flight exists yet,
        /// comes from the computer of the active vessel.
        /// </summary>
        private GuidanceComputer Current(out MM3GuidanceModule module)
        {
            // First pass: the first module on the active vessel that owns a computer wins, and its
            // computer is returned at once together with that module.
            module = null;
            Vessel v = FlightGlobals.ActiveVessel;
            List<MM3GuidanceModule> modules = MM3GuidanceModule.Instances;
            if (v != null)
            {
                for (int i = 0; i < modules.Count; i++)
                {
                    MM3GuidanceModule m = modules[i];
                    if (m == null || m.vessel != v || m.computer == null) continue;
                    module = m;
                    return m.computer;
                }
            }
            // Outside a board computer, the viewed vessel's own flight record answers. Failing
            // that, the window stays on the last flight, so its log can still be read.
            GuidanceComputer gc = GuidanceComputer.FlightOf(v);
            // If FlightOf finds nothing, the most recent entry of Flights is used; with no record
            // and an empty list the result is null and OnGUI draws nothing.
            List<GuidanceComputer> flights = GuidanceComputer.Flights;
            if (gc == null && flights.Count > 0) gc = flights[flights.Count - 1];
            if (gc == null) return null;
            // Reverse lookup, so a flight found without its vessel still gets the module that
            // holds its computer, if any; otherwise module stays null, which DrawTargets treats as
            // locked and DrawControls as having no launch controls.
            for (int i = 0; i < modules.Count; i++)
            {
                if (modules[i] != null && modules[i].computer == gc) { module = modules[i]; break; }
            }
            return gc;
        }

        /// <summary>
        /// Whether the window shows: the board computer's own window switch, or, when no board
        /// computer is in view, the state last seen.
        /// </summary>
        private bool IsOpen(MM3GuidanceModule m)
        {
            // Each call with a module copies its switch into followOpen; a call with null returns
            // the copy from the last call that had one.
            if (m != null) followOpen = m.windowOpen;
            return followOpen;
        }

        // Whether the window is on, as shown when no board computer is in view to ask.
        private bool followOpen;

        /// <summary>
        /// The addon is created each time the flight scene starts (once is false), so this setup
        /// and the clearing of Flights happen on every flight-scene load.
        /// </summary>
        private void Start()
        {
            // Flights from an earlier scene have ended.
            GuidanceComputer.Flights.Clear();
            // A 1x1 white texture; Box and Crosshair tint it through GUI.color to draw rectangles
            // of any colour.
            dot = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            dot.SetPixel(0, 0, Color.white);
            dot.Apply();
            buttonTex = MakeIcon();
            // Subscribes for later launcher-ready events and also adds the button at once if the
            // launcher is already up; the null check in AddButton keeps the two paths from adding
            // it twice.
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            if (ApplicationLauncher.Ready) AddButton();
        }

        private void OnDestroy()
        {
            // Unsubscribing first keeps a later launcher-ready event from calling AddButton on
            // this destroyed component; the button and the two textures made in Start go with it.
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            if (button != null) ApplicationLauncher.Instance.RemoveModApplication(button);
            if (dot != null) Destroy(dot);
            if (buttonTex != null) Destroy(buttonTex);
        }

        /// <summary>A small golden crosshair for the toolbar button.</summary>
        private static Texture2D MakeIcon()
        {
            // Paints a 38-pixel square centred at 18.5: rings at radius 15 and 8, a two-pixel-wide
            // cross out to radius 17, and a red dot under radius 2.4 painted over the rest.
            // Example: pixel (18, 10) has dx -0.5, dy -8.5, r about 8.51, so it lies on the inner
            // ring and on the vertical arm and comes out gold.
            const int n = 38;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = x - (n - 1) / 2f, dy = y - (n - 1) / 2f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    bool ring = Mathf.Abs(r - 15f) < 1.4f || Mathf.Abs(r - 8f) < 1.2f;
                    bool cross = (Mathf.Abs(dx) < 1f || Mathf.Abs(dy) < 1f) && r < 17f;
                    bool dot0 = r < 2.4f;
                    Color c = (ring || cross) ? new Color(1f, 0.82f, 0.1f) : Color.clear;
                    if (dot0) c = new Color(1f, 0.3f, 0.2f);
                    t.SetPixel(x, y, c);
                }
            t.Apply();
            return t;
        }

        private void AddButton()
        {
            // Returns when the button exists already or the launcher is not up yet; Start and the
            // ready event can both call this.
            if (button != null || ApplicationLauncher.Instance == null) return;
            // On and off both route through SetOpen, and the button shows in both flight and map
            // view.
            button = ApplicationLauncher.Instance.AddModApplication(
                delegate { SetOpen(true); },
                delegate { SetOpen(false); },
                null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW,
                buttonTex);
        }

        // The button goes through the board computer's window switch.
        private void SetOpen(bool open)
        {
            // Current is called only for its module; the flag goes to the module and to
            // followOpen, so IsOpen agrees next frame whether or not a module is in view.
            MM3GuidanceModule m;
            Current(out m);
            if (m != null) m.windowOpen = open;
            followOpen = open;
            // Closing the window also closes the map, so it does not reappear when the window is
            // opened again.
            if (!open) map.Close();
        }

        /// <summary>
        /// Runs at physics rate, so module ticks and RV tracking advance with the simulation rather
        /// than with rendering.
        /// </summary>
        private void FixedUpdate()
        {
            List<MM3GuidanceModule> modules = MM3GuidanceModule.Instances;
            // Walks backward so RemoveAt does not skip the entry that follows a removed one.
            for (int i = modules.Count - 1; i >= 0; i--)
            {
                MM3GuidanceModule m = modules[i];
                if (m == null) { modules.RemoveAt(i); continue; } // part destroyed in flight
                // Each tick is wrapped, so one failing module logs an error and the rest still run
                // this step.
                try { m.Tick(); }
                catch (Exception ex) { Debug.LogError("[MM3Guidance] Tick: " + ex); }
            }
            // Flights run on, board computer or not: a flight whose module is gone has its
            // separation effects driven from here, and its released RVs are tracked.
            foreach (GuidanceComputer gc in GuidanceComputer.Flights)
            {
                try
                {
                    // Only flights that no live module holds get DriveSeparationFx from here;
                    // TrackReleased runs for every flight, owned or not.
                    bool hasModule = modules.Any(m => m != null && m.computer == gc);
                    if (!hasModule) gc.DriveSeparationFx();
                    gc.TrackReleased();
                }
                catch (Exception ex) { Debug.LogError("[MM3Guidance] Track: " + ex); }
            }
        }

        /// <summary>
        /// Unity calls OnGUI several times per frame (layout, input, repaint), so this whole path
        /// repeats per event; the markers draw only on the repaint pass.
        /// </summary>
        private void OnGUI()
        {
            MM3GuidanceModule m;
            GuidanceComputer gc = Current(out m);
            if (gc == null) return;
            // The hide hook takes precedence over the window switch: markers, window and map all
            // vanish while it returns true.
            if (HideAll != null && HideAll())
            {
                map.Close();
                return;
            }
            EnsureStyles();
            // Markers are drawn before the open check, so targets and the bus path stay on screen
            // while the window is closed.
            DrawMarkers(gc);
            if (!IsOpen(m))
            {
                map.Close(); // closing the window also closes the map
                return;
            }
            // Assigning the result back keeps the position after a drag and the height GUILayout
            // measured.
            window = GUILayout.Window(WinId, window, DrawWindow, "NS-50 Guidance Computer — Minuteman III",
                                      GUILayout.Width(500f));
            // The map belongs to a board computer and only shows while no flight is running.
            if (map.open && m != null && !gc.Active)
            {
                // Drawn only with a module and before launch; in every other case the map is
                // closed, not merely skipped, so it cannot come back on its own later.
                map.Draw();
            }
            else map.Close();
        }

        private void EnsureStyles()
        {
            if (stylesReady) return;
            // The later styles copy labelSmall, so it must be built first.
            labelSmall = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = false };
            header = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold };
            // Crosshair swaps this style's text colour per label and restores it afterwards, so it
            // stays white between uses.
            marker = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };
            estimateStyle = new GUIStyle(labelSmall);
            estimateStyle.normal.textColor = ColEstimate;
            warnStyle = new GUIStyle(labelSmall) { wordWrap = true };
            warnStyle.normal.textColor = new Color(1f, 0.45f, 0.30f);
            limitStyle = new GUIStyle(labelSmall) { wordWrap = true };
            limitStyle.normal.textColor = new Color(1f, 0.8f, 0.35f);
            eventStyle = new GUIStyle(labelSmall) { fontStyle = FontStyle.Bold };
            eventStyle.normal.textColor = new Color(0.85f, 0.95f, 0.85f);
            stylesReady = true;
        }

        /// <summary>World position to screen pixels (y down); false when behind the camera.</summary>
        private bool ToScreen(CelestialBody body, double lat, double lon, double alt, out Vector2 screen)
        {
            screen = Vector2.zero;
            // World position of the lat/lon at the given altitude above sea level on this body.
            Vector3d world = body.GetWorldSurfacePosition(lat, lon, alt);
            // The flight map uses its own camera and a scaled scene; project through the active one.
            bool map = MapView.MapIsEnabled;
            // Map view renders through the planetarium camera; flight view through the flight
            // camera, which may be absent, in which case nothing is projected.
            Camera cam = map ? PlanetariumCamera.Camera
                             : (FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null);
            if (cam == null) return false;
            // In map view the point is moved into scaled space before projection, since the
            // planetarium camera renders there.
            Vector3 sp = cam.WorldToScreenPoint(map ? ScaledSpace.LocalToScaledSpace(world)
                                                    : (Vector3)world);
            // A z of zero or below from WorldToScreenPoint means the point is behind the camera.
            if (sp.z <= 0f) return false;
            // Back-face test against the body: points on the far side are not drawn.
            Vector3d toCam = map ? ScaledSpace.ScaledToLocalSpace((Vector3d)cam.transform.position)
                                 : (Vector3d)cam.transform.position;
            // Dot of the surface normal at the point with the direction to the camera: near 1 with
            // the camera overhead, about 0 at the limb, negative past it. The small negative
            // margin lets points just beyond the limb still draw.
            if (Vector3d.Dot((world - body.position).normalized,
                             (toCam - world).normalized) < -0.02) return false;
            // Unity screen y grows upward and GUI y grows downward, hence the flip.
            screen = new Vector2(sp.x, Screen.height - sp.y);
            // Points up to 200 pixels past any edge still count as visible, so markers partly off
            // screen still draw; anything further returns false.
            return screen.x > -200f && screen.x < Screen.width + 200
                && screen.y > -200f && screen.y < Screen.height + 200;
        }

        /// <summary>
        /// Draws a square of side size centred on p, tinted by GUI.color; the previous colour is
        /// restored so later GUI calls are not tinted.
        /// </summary>
        private void Box(Vector2 p, float size, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(p.x - size / 2f, p.y - size / 2f, size, size), dot);
            GUI.color = prev;
        }

        /// <summary>
        /// Two bars two pixels thick and 2r long centred on p, plus an optional label that starts
        /// just right of the horizontal bar.
        /// </summary>
        private void Crosshair(Vector2 p, Color c, string text, float r = 9f)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(p.x - r, p.y - 1f, r * 2f, 2f), dot);
            GUI.DrawTexture(new Rect(p.x - 1f, p.y - r, 2f, r * 2f), dot);
            GUI.color = prev;
            if (!string.IsNullOrEmpty(text))
            {
                Color prevLabel = marker.normal.textColor;
                marker.normal.textColor = c;
                GUI.Label(new Rect(p.x + r + 2f, p.y - 9f, 260f, 18f), text, marker);
                marker.normal.textColor = prevLabel;
            }
        }

        private void DrawMarkers(GuidanceComputer gc)
        {
            // Markers are drawn on repaint only.
            if (Event.current.type != EventType.Repaint) return;
            CelestialBody body = gc.Body;

            // Only enabled targets get a crosshair, labelled with the name and the one-based slot
            // number.
            for (int i = 0; i < gc.targets.Length; i++)
            {
                TargetPoint t = gc.targets[i];
                if (!t.enabled) continue;
                // Terrain height is clamped at 0, so a target over water sits on the sea surface
                // rather than on the seabed.
                double terrain = Math.Max(0, body.TerrainAltitude(t.lat, t.lon));
                Vector2 p;
                if (ToScreen(body, t.lat, t.lon, terrain, out p))
                    Crosshair(p, ColTarget, string.Format("{0} ({1})", t.name, i + 1));
            }
            // Bus path points hold latitude, longitude and altitude in x, y and z, as DrawPath
            // reads them.
            DrawPath(body, gc.busPath, ColPath);
        }

        private void DrawPath(CelestialBody body, List<Vector3d> path, Color c)
        {
            if (path == null) return;
            // Flight view draws every second point, map view draws all of them.
            int step = MapView.MapIsEnabled ? 1 : 2;
            for (int i = 0; i < path.Count; i += step)
            {
                Vector2 p;
                if (ToScreen(body, path[i].x, path[i].y, path[i].z, out p)) Box(p, 3f, c);
            }
        }

        /// <summary>
        /// The window function receives only its id, so the computer and module are looked up again
        /// here.
        /// </summary>
        private void DrawWindow(int id)
        {
            MM3GuidanceModule m;
            GuidanceComputer gc = Current(out m);
            if (gc == null)
            {
                GUILayout.Label("No guidance computer.");
                return;
            }

            GUILayout.BeginVertical();
            DrawStatus(gc);
            GUILayout.Space(4);
            DrawTargets(m, gc);
            GUILayout.Space(4);
            DrawControls(m, gc);
            DrawLog(gc);
            GUILayout.EndVertical();
            // Only the top 20 pixels, the title bar, start a drag, so clicks on fields and buttons
            // are not taken as drags; the large width covers any window width.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
        }

        /// <summary>
        /// Any phase without a case falls back to its enum name.
        /// </summary>
        private static string PhaseName(Phase p)
        {
            switch (p)
            {
                case Phase.Idle: return "Ready";
                case Phase.SiloDoor: return "Launch facility: countdown, closure door";
                case Phase.Ascent1: return "Stage 1 burning";
                case Phase.Ascent2: return "Stage 2 burning";
                case Phase.Ascent3: return "Stage 3 burning";
                case Phase.Coast: return "Coast";
                case Phase.ShroudJettison: return "Shroud jettisoned";
                case Phase.BusSeparation: return "PBV separated";
                case Phase.BusSepBurn: return "Stage 3 retro separation";
                case Phase.BusPlan: return "PBV computing correction";
                case Phase.BusTurn: return "PBV turning";
                case Phase.BusBurn: return "PBV burning";
                case Phase.BusAlign: return "PBV aligning";
                case Phase.BusTrim: return "PBV fine trim";
                case Phase.BusHold: return "PBV coasting, RV on board until descent";
                case Phase.BusBrake: return "PBV backing away";
                case Phase.BusRelease: return "Releasing RV";
                case Phase.Done: return "All RVs released";
                case Phase.Aborted: return "Aborted";
            }
            return p.ToString();
        }

        /// <summary>
        /// Two-column row whose 150-pixel left column the custom rows in this file also use, so all
        /// labels line up.
        /// </summary>
        private void Row(string left, string right)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(left, labelSmall, GUILayout.Width(150f));
            GUILayout.Label(right, labelSmall);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Rounds to whole seconds, then splits into minutes and two-digit seconds. Example: 125.6
        /// rounds to 126 and shows as 2:06 min; NaN or a negative value gives a dash.
        /// </summary>
        private static string FormatTime(double s)
        {
            if (double.IsNaN(s) || s < 0) return "—";
            int total = (int)Math.Round(s);
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00} min", total / 60, total % 60);
        }

        private void DrawStatus(GuidanceComputer gc)
        {
            CelestialBody body = gc.Body;
            GUILayout.Label("Status", header);
            Row("Phase", PhaseName(gc.phase));
            // BusStatus is shown only when it is not null, in bold green under a Guidance label.
            string guide = gc.BusStatus;
            if (guide != null)
            {
                GUIStyle good = new GUIStyle(labelSmall) { fontStyle = FontStyle.Bold };
                good.normal.textColor = new Color(0.55f, 1f, 0.55f);
                GUILayout.BeginHorizontal();
                GUILayout.Label("Guidance", labelSmall, GUILayout.Width(150f));
                GUILayout.Label(guide, good);
                GUILayout.EndHorizontal();
            }
            if (gc.phase == Phase.SiloDoor)
            {
                // Below 3 seconds left the countdown row adds a note that the door is opening.
                Row("Countdown", string.Format(CultureInfo.InvariantCulture, "T-{0:F1} s{1}",
                    gc.CountdownLeft, gc.CountdownLeft > 3.0 ? "" : "   (door opening)"));
            }

            // The vessel being followed: the board computer's own vessel while it is loaded and
            // in view, otherwise the active one.
            Vessel active = FlightGlobals.ActiveVessel;
            // Example: while a released RV is the active vessel, watch is that RV and a Following
            // row names it; with the computer's own vessel active and loaded, no such row shows.
            Vessel watch = gc.vessel != null && gc.vessel.loaded && (active == null || active == gc.vessel)
                ? gc.vessel : active;
            if (watch != null && watch != gc.vessel) Row("Following", watch.vesselName);
            if (watch != null)
            {
                Row("Altitude / speed", string.Format(CultureInfo.InvariantCulture,
                    "{0:N0} m   {1:N0} m/s", watch.altitude, watch.srfSpeed));
                // Mach shows only inside the atmosphere with a positive value; otherwise the row
                // reads a dash with a note.
                bool air = watch.mainBody.atmosphere && watch.altitude < watch.mainBody.atmosphereDepth
                    && watch.mach > 0;
                Row("Mach", air ? string.Format(CultureInfo.InvariantCulture, "{0:F1}", watch.mach)
                                : "— (above the atmosphere)");
                // Surface distance from the launch point to the watched vessel, skipped before
                // liftoff and while the vessel is over another body, where the launch coordinates
                // would not apply.
                if (gc.phase != Phase.Idle && gc.phase != Phase.SiloDoor && watch.mainBody == body)
                {
                    Row("Distance flown", Geo.FormatDistance(Geo.Distance(
                        body.Radius, gc.launchLat, gc.launchLon, watch.latitude, watch.longitude)));
                }
            }
            // An aimRange above 0 marks a computed aim; until then the range, heading and steering
            // rows stay hidden.
            if (gc.aimRange > 0)
            {
                Row("Range to target", Geo.FormatDistance(gc.aimRange) + string.Format(CultureInfo.InvariantCulture,
                    "   heading {0:F1}°", gc.headingCmd));
                // Attitude rows concern the vessel the computer steers, so they hide while another
                // vessel is followed.
                if (gc.Active && watch == gc.vessel)
                {
                    // Pitch is measured from local vertical: the angle between the radial up
                    // vector and the vessel's reference up axis, 0 when pointing straight up.
                    Vector3d up = (watch.CoMD - body.position).normalized;
                    double actual = Vector3d.Angle(up, (Vector3d)watch.ReferenceTransform.up);
                    Row("Pitch cmd / actual", string.Format(CultureInfo.InvariantCulture,
                        "{0:F1}° / {1:F1}°   (trim {2:+0.0;-0.0;0.0}°, error {3:F1}°)",
                        gc.pitchCmd, actual, gc.pitchTrim, gc.lastAttitudeError));
                    Vector3d srf = watch.srf_velocity;
                    // Below 1 m/s the velocity direction means little, so the flight path angle
                    // reads 0.
                    double path = srf.magnitude > 1 ? Vector3d.Angle(up, srf.normalized) : 0;
                    Row("Flight path ref / actual", string.Format(CultureInfo.InvariantCulture,
                        "{0:F1}° / {1:F1}°   (at {2:N0} m/s, target {3:N0})",
                        gc.pitchRef, path, watch.srfSpeed, gc.vReq));
                }
            }

            Prediction sol = gc.prediction;
            // The live ballistic solution shows only while the flight runs and RVs are still on
            // board.
            if (gc.Active && gc.RVsAttached)
            {
                if (sol != null && sol.valid)
                {
                    Row("Impact point", Geo.FormatLatLon(sol.lat, sol.lon));
                    Row("Time to impact", FormatTime(sol.time));
                    Row("Apogee (predicted)", string.Format(CultureInfo.InvariantCulture,
                        "{0:N0} m", sol.maxAlt));
                    Row("Impact speed", string.Format(CultureInfo.InvariantCulture, "{0:N0} m/s", sol.impactSpeed));
                }
                else Row("Impact point", "no ballistic solution");
            }
            // NaN misses and misses of 1e8 or more are not shown.
            if (gc.Active && !double.IsNaN(gc.lastSolveMiss) && gc.lastSolveMiss < 1e8)
            {
                Row("Last solution, miss", Geo.FormatDistance(gc.lastSolveMiss));
            }

            // A negative ReleaseIn hides the row; under half a second it reads now, and otherwise
            // the time carries a final-aim note while that runs.
            double release = gc.ReleaseIn;
            if (gc.Active && release >= 0)
                Row("RV release in",
                    release < 0.5 ? "now" : FormatTime(release) + (gc.FinalAimRunning ? (gc.FinalAimReady ? " (aimed, waiting)" : " (final aim)") : ""));
            // One row per released RV; the outcome text comes from the logged impact, else from a
            // valid prediction, else stays a dash.
            foreach (ReleasedRV r in gc.released)
            {
                bool bursts = r.burstHeight > 0;
                string res = "—";
                if (r.impactLogged)
                {
                    // After impact: a NaN miss reads lost; a positive burstHeight gives airburst
                    // text, with the distance from the last position to the aim point added when
                    // both are known; otherwise a ground impact with its miss.
                    res = double.IsNaN(r.impactMiss) ? "lost"
                        : bursts
                            ? string.Format(CultureInfo.InvariantCulture, "airburst at {0:N0} m, {1} from the target{2}",
                                          r.burstHeight, Geo.FormatDistance(r.impactMiss),
                                          r.hasAim && r.hasLast
                                              ? ", " + Geo.FormatDistance(Geo.Distance(body.Radius,
                                                    r.lastLat, r.lastLon, r.aimLat, r.aimLon)) + " from the computed point"
                                              : "")
                            : "impacted, miss " + Geo.FormatDistance(r.impactMiss);
                }
                else if (r.prediction != null && r.prediction.valid)
                {
                    // While the RV flies, the miss is the surface distance from its predicted
                    // point to its target.
                    double miss = Geo.Distance(body.Radius,
                        r.prediction.lat, r.prediction.lon, r.target.lat, r.target.lon);
                    res = string.Format(CultureInfo.InvariantCulture,
                        bursts ? "burst point {0} off, {1} to go" : "miss {0}, {1} to go",
                        Geo.FormatDistance(miss),
                            FormatTime(r.prediction.time));
                    // For airbursts the ground-track prediction is added, so the burst point and
                    // where the RV would come down can be compared.
                    if (bursts && r.groundPrediction != null && r.groundPrediction.valid)
                        res += " · ground track " + Geo.FormatDistance(Geo.Distance(body.Radius,
                            r.groundPrediction.lat, r.groundPrediction.lon, r.target.lat, r.target.lon));
                }
                Row("RV" + (r.index + 1) + " → " + r.target.name, res);
            }

            DrawCameraButtons(gc);

            if (!string.IsNullOrEmpty(gc.warning))
            {
                GUIStyle wStyle = new GUIStyle(labelSmall);
                wStyle.normal.textColor = new Color(1f, 0.6f, 0.3f);
                wStyle.wordWrap = true;
                GUILayout.Label(gc.warning, wStyle);
            }
            if (!string.IsNullOrEmpty(status))
            {
                GUIStyle sStyle = new GUIStyle(labelSmall);
                sStyle.normal.textColor = new Color(0.7f, 1f, 0.7f);
                sStyle.wordWrap = true;
                GUILayout.Label(status, sStyle);
            }
        }

        /// <summary>Buttons to switch the camera to the bus or to each released RV.</summary>
        private void DrawCameraButtons(GuidanceComputer gc)
        {
            // Nothing to switch to until at least one RV has been released.
            if (gc.released.Count == 0) return;
            Vessel active = FlightGlobals.ActiveVessel;
            GUILayout.BeginHorizontal();
            GUILayout.Label("Camera", labelSmall, GUILayout.Width(150f));
            CameraButton("Bus", gc.vessel, active);
            foreach (ReleasedRV r in gc.released)
                CameraButton("RV" + (r.index + 1), r.impactLogged ? null : r.Vessel, active);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private void CameraButton(string label, Vessel v, Vessel active)
        {
            // Enabled only for a loaded vessel that is not already active; the active vessel's
            // label is bracketed instead.
            bool on = v != null && v.loaded && v != active;
            GUI.enabled = on;
            if (GUILayout.Button((v != null && v == active ? "[" + label + "]" : label),
                GUILayout.Width(48f)) && on)
            {
                // Switching can throw; the failure is logged as a warning and the window carries
                // on.
                try { FlightGlobals.ForceSetActiveVessel(v); }
                catch (Exception ex) { Debug.LogWarning("[MM3Guidance] Camera switch: " + ex.Message); }
            }
            // Reset so the buttons that follow are not left disabled.
            GUI.enabled = true;
        }


        /// <summary>
        /// Flight estimate for a target, recomputed when the target or the vessel moves, and
        /// otherwise every EstimateRefresh seconds.
        /// </summary>
        private FlightEstimate CachedEstimate(GuidanceComputer gc, int i, TargetPoint t)
        {
            // Coordinates are compared exactly, so the smallest drift of the vessel or an edited
            // target forces a fresh estimate on that frame.
            EstimateCache c = estimates[i];
            Vessel v = gc.vessel;
            double now = Time.realtimeSinceStartup;
            if (c == null || c.lat != t.lat || c.lon != t.lon
                || c.fromLat != v.latitude || c.fromLon != v.longitude || now - c.time > EstimateRefresh)
            {
                if (c == null) estimates[i] = c = new EstimateCache();
                c.lat = t.lat; c.lon = t.lon; c.fromLat = v.latitude; c.fromLon = v.longitude; c.time = now;
                // A throwing Estimate caches default(FlightEstimate) and logs a warning; the
                // timestamp is already set, so the next try waits for the refresh interval or a
                // changed input.
                try { c.est = gc.Estimate(t.lat, t.lon); }
                catch (Exception ex) { c.est = default(FlightEstimate); Debug.LogWarning("[MM3Guidance] Estimate: " + ex.Message); }
            }
            return c.est;
        }

        /// <summary>
        /// Draws the target rows, their distances and pre-launch estimates, and collects reach
        /// warnings to print under the list.
        /// </summary>
        private void DrawTargets(MM3GuidanceModule m, GuidanceComputer gc)
        {
            reachWarnings.Clear();
            // Without a module there is nothing to launch, so editing is locked just as during a
            // flight.
            bool locked = gc.Active || m == null;
            // Estimates are drawn only before launch with the computer's vessel loaded and landed
            // or splashed.
            bool onPad = m != null && !gc.Active && gc.vessel != null && gc.vessel.loaded
                && gc.vessel.LandedOrSplashed;

            TargetPoint[] targets = gc.targets;
            // Distances need an origin: the launch point once an aim exists, else the loaded
            // vessel's position; here is false when neither applies, and distances then read a
            // dash.
            bool here = gc.aimRange > 0 || (gc.vessel != null && gc.vessel.loaded);
            double oLat = gc.aimRange > 0 ? gc.launchLat : gc.vessel != null ? gc.vessel.latitude : 0;
            double oLon = gc.aimRange > 0 ? gc.launchLon : gc.vessel != null ? Geo.WrapLon(gc.vessel.longitude) : 0;
            // Rows shown: RvCount capped at the slot count and never below 1. Example: RvCount 3
            // with 3 slots gives 3; RvCount 0 still gives one row.
            int slots = Math.Max(1, Math.Min(targets.Length, gc.RvCount));

            // The remaining target points are parked while unused.
            if (!locked)
            {
                // Slots past the row count are switched off; a single row is forced on, as it has
                // no check box.
                for (int i = slots; i < targets.Length; i++) targets[i].enabled = false;
                if (slots == 1) targets[0].enabled = true;
            }

            string heading = slots > 1 ? string.Format(CultureInfo.InvariantCulture, "Targets (MIRV, {0} RVs)", slots)
                                       : "Target (single RV)";
            GUILayout.Label(gc.Active ? heading + " · locked, flight in progress" : heading, header);

            if (slots > 1 && m != null)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Deployment:", labelSmall, GUILayout.Width(80f));
                GUI.enabled = !locked;
                // Three toggle buttons act as a radio group: a negative deployLeadKm means early,
                // and 4000 or 2000 select that lead within 1 km. Clicking the button already on
                // leaves the value as it is.
                if (GUILayout.Toggle(m.deployLeadKm < 0f, "early (after the first burn)", "Button"))
                    m.deployLeadKm = -1f;
                if (GUILayout.Toggle(Math.Abs(m.deployLeadKm - 4000f) < 1f, "4,000 km", "Button", GUILayout.Width(70f)))
                    m.deployLeadKm = 4000f;
                if (GUILayout.Toggle(Math.Abs(m.deployLeadKm - 2000f) < 1f, "2,000 km", "Button", GUILayout.Width(70f)))
                    m.deployLeadKm = 2000f;
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }

            for (int i = 0; i < slots; i++)
            {
                TargetPoint t = targets[i];
                GUILayout.BeginHorizontal();
                GUI.enabled = !locked;
                // Only MIRV rows carry a check box to switch a target on or off.
                if (slots > 1) t.enabled = GUILayout.Toggle(t.enabled, "", GUILayout.Width(18f));
                else GUILayout.Space(22f); // aligns the single row with the check-box rows
                // Text fields are capped at 18 and 12 characters; a null value is shown as empty.
                t.name = GUILayout.TextField(t.name ?? "", 18, GUILayout.Width(92f));
                t.latText = GUILayout.TextField(t.latText ?? "", 12, GUILayout.Width(66f));
                t.lonText = GUILayout.TextField(t.lonText ?? "", 12, GUILayout.Width(66f));
                // ParseText runs every frame; its result picks the red ? in the fixed 10-pixel
                // column and gates the row's distance and estimate.
                bool ok = t.ParseText();
                if (!ok)
                {
                    GUIStyle bad = new GUIStyle(labelSmall);
                    bad.normal.textColor = new Color(1f, 0.5f, 0.4f);
                    GUILayout.Label("?", bad, GUILayout.Width(10f));
                }
                else GUILayout.Label("", GUILayout.Width(10f));
                // The map opens on this row; its callback writes the picked point into slot k,
                // enables it, syncs its text and reports it in the status line.
                if (GUILayout.Button(map.open ? "Map ✓" : "Map", GUILayout.Width(56f)))
                {
                    map.Open(gc.Body, targets, slots, i, oLat, oLon, here, (k, la, lo) =>
                    {
                        TargetPoint tt = targets[k];
                        tt.lat = la; tt.lon = Geo.WrapLon(lo);
                        tt.enabled = true;
                        tt.SyncText();
                        status = string.Format("Target {0} set: {1}", k + 1, Geo.FormatLatLon(la, lo));
                    });
                }
                // Puts this row on the space center's position.
                if (GUILayout.Button("KSC", GUILayout.Width(38f)))
                {
                    // Defaults when the center is not loaded.
                    t.lat = SpaceCenter.Instance != null ? SpaceCenter.Instance.Latitude : -0.0972;
                    // Longitude is wrapped here as on every other path that sets a target.
                    t.lon = Geo.WrapLon(SpaceCenter.Instance != null ? SpaceCenter.Instance.Longitude : -74.5577);
                    t.enabled = true;
                    t.SyncText();
                }
                // Re-enabled so the distance label is not greyed out while editing is locked.
                GUI.enabled = true;
                GUILayout.Label(ok && here
                        ? Geo.FormatDistance(Geo.Distance(gc.Body.Radius, oLat, oLon, t.lat, t.lon))
                        : "—", labelSmall, GUILayout.Width(66f));
                GUILayout.EndHorizontal();

                // Flight estimate for this target (only while the vessel stands on the ground).
                if (onPad && t.enabled && ok)
                {
                    FlightEstimate e = CachedEstimate(gc, i, t);
                    string line;
                    string cap = "";
                    // A beyond-reach note needs a known maxRange above 0 and a range past it;
                    // otherwise an at-limit flag gives the limit note, and neither gives none.
                    if (e.maxRange > 0 && e.range > e.maxRange)
                        cap = "  · beyond reach (max ≈ " + Geo.FormatDistance(e.maxRange) + ")";
                    else if (e.atLimit)
                        cap = "  · at the limit (max ≈ " + Geo.FormatDistance(e.maxRange) + ")";
                    if (e.valid)
                    {
                        line = string.Format(CultureInfo.InvariantCulture,
                            "≈ {0}  ·  flight time ≈ {1}  ·  apogee ≈ {2:N0} km{3}{4}",
                            Geo.FormatDistance(e.range), FormatTime(e.flightTime), e.apogee / 1000.0,
                            e.lofted ? "  (lofted)" : "", cap);
                    }
                    else
                    {
                        // An invalid estimate with a range between 0 and 20000 is reported as too
                        // close; any other invalid one as out of reach of any ballistic arc.
                        line = (e.range > 0 && e.range < 20000)
                            ? "≈ " + Geo.FormatDistance(e.range) + ", too close"
                            : "no ballistic arc reaches this point";
                    }
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(22f);
                    // Red style past reach, amber at the limit, grey-blue otherwise.
                    bool beyond = e.maxRange > 0 && e.range > e.maxRange;
                    GUILayout.Label(line, beyond ? warnStyle : (e.atLimit ? limitStyle : estimateStyle));
                    GUILayout.EndHorizontal();
                    // Warnings are named by the target, or by Target and its one-based number when
                    // the name is empty, and printed after the full list.
                    if (beyond)
                        reachWarnings.Add(string.Format(CultureInfo.InvariantCulture,
                            "{0} is out of reach: {1} away, this missile reaches about {2} with its present load. It would come down some {3} short.",
                            string.IsNullOrEmpty(t.name) ? "Target " + (i + 1) : t.name,
                            Geo.FormatDistance(e.range), Geo.FormatDistance(e.maxRange),
                            Geo.FormatDistance(e.range - e.maxRange)));
                    else if (e.atLimit)
                        reachWarnings.Add(string.Format(CultureInfo.InvariantCulture,
                            "{0} is at the limit ({1} of about {2}): reachable on the maximum-range profile, with little to spare.",
                            string.IsNullOrEmpty(t.name) ? "Target " + (i + 1) : t.name,
                                              Geo.FormatDistance(e.range), Geo.FormatDistance(e.maxRange)));
                }
            }

            // Reach warnings follow the whole target list.
            foreach (string w in reachWarnings)
                GUILayout.Label(w, w.Contains("out of reach") ? warnStyle : limitStyle);
            // The footprint applies only to MIRV loads with a known origin, coloured green when it
            // fits and orange when not.
            if (slots > 1 && here)
            {
                MirvFootprint fp = MirvFootprint.Of(gc.Body.Radius, oLat, oLon, targets, slots);
                if (fp.valid)
                {
                    GUIStyle fpStyle = new GUIStyle(labelSmall) { wordWrap = true };
                    fpStyle.normal.textColor = fp.fits ? new Color(0.6f, 0.9f, 0.6f)
                                                       : new Color(1f, 0.6f, 0.3f);
                    GUILayout.Label(fp.Describe(), fpStyle);
                }
            }

            GUILayout.BeginHorizontal();
            if (slots > 1)
            {
                GUILayout.Label("Lat / lon in degrees. Active targets:", labelSmall);
                // Counts enabled targets across all slots, including parked ones, which are
                // switched off whenever editing is not locked.
                GUILayout.Label(targets.Count(x => x.enabled).ToString(), labelSmall, GUILayout.Width(16f));
            }
            else GUILayout.Label("Lat / lon in degrees.", labelSmall);
            GUILayout.FlexibleSpace();
            GUI.enabled = !locked;
            // Puts slot 0 on the module's vessel position; the button needs a module and is
            // disabled while locked.
            if (GUILayout.Button("Here", GUILayout.Width(50f)) && m != null)
            {
                TargetPoint t0 = targets[0];
                t0.lat = m.vessel.latitude; t0.lon = Geo.WrapLon(m.vessel.longitude);
                t0.enabled = true;
                t0.SyncText();
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Launch and abort exist only with a module; the flight/map view switch is always drawn.
        /// </summary>
        private void DrawControls(MM3GuidanceModule m, GuidanceComputer gc)
        {
            if (m != null)
            {
                GUILayout.BeginHorizontal();
                bool locked = gc.Active;
                GUI.enabled = !locked;
                // A non-null CheckLaunch text is appended to the button label; the button itself
                // stays clickable while unlocked.
                string prep = gc.CheckLaunch();
                if (GUILayout.Button(prep == null ? "LAUNCH" : "LAUNCH (" + prep + ")",
                    GUILayout.Height(30f)))
                {
                    // Hand-typed text may not have been applied yet: parse both boxes now.
                    foreach (TargetPoint t in m.targets) t.ParseText();
                    gc.Launch();
                    status = "";
                }
                // Abort is enabled exactly when Launch is not, that is only while a flight is
                // active.
                GUI.enabled = locked;
                if (GUILayout.Button("Abort", GUILayout.Height(30f), GUILayout.Width(90f))) gc.Abort();
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                // Controls another module adds for this computer, drawn right behind the launch buttons.
                if (ExtraControls != null) ExtraControls(m, gc);
                // Reset after the hook, in case its controls left GUI.enabled off.
                GUI.enabled = true;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(MapView.MapIsEnabled ? "Map view" : "Flight view", labelSmall);
            GUILayout.FlexibleSpace();
            // Toggles between map and flight view; the label names the view the button goes to.
            if (GUILayout.Button(MapView.MapIsEnabled ? "Flight" : "Map", GUILayout.Width(60f)))
            {
                if (MapView.MapIsEnabled) MapView.ExitMapView();
                else MapView.EnterMapView();
            }
            GUILayout.EndHorizontal();
        }

        private void DrawLog(GuidanceComputer gc)
        {
            if (gc == null) return;
            // Nothing is drawn until the flight has at least one event or log entry.
            if (gc.events.Count == 0 && gc.log.Count == 0) return;

            GUILayout.Label("Flight events", header);

            // Operational timeline.
            if (gc.events.Count > 0)
            {
                // Counts, not contents, are compared, so each added event scrolls the view down
                // once; the scroll view clamps float.MaxValue to its end.
                if (gc.events.Count != shownEvents)
                {
                    shownEvents = gc.events.Count;
                    eventScroll.y = float.MaxValue; // follow new entries
                }

                eventScroll = GUILayout.BeginScrollView(eventScroll, GUILayout.Height(150f));
                foreach (FlightEvent ev in gc.events)
                {
                    GUILayout.BeginHorizontal();
                    // Mission time is rounded to whole seconds; a negative value shows as T-n
                    // because the minus sign comes with the number. Example: -3.4 gives T-3, 12.6
                    // gives T+13.
                    int sec = (int)Math.Round(ev.met);
                    GUILayout.Label(sec < 0 ? "T" + sec : "T+" + sec, eventStyle, GUILayout.Width(52f));
                    GUILayout.BeginVertical();
                    GUILayout.Label(ev.title, eventStyle);
                    if (!string.IsNullOrEmpty(ev.detail)) GUILayout.Label(ev.detail, labelSmall);
                    GUILayout.EndVertical();
                    GUILayout.EndHorizontal();
                    GUILayout.Space(2f);
                }
                GUILayout.EndScrollView();
            }

            // Technical record, newest first.
            if (GUILayout.Button((scienceOpen ? "▾ " : "▸ ")
                                 + "Extended scientific log"
                                 + " (" + gc.log.Count + " entries)", labelSmall))
            {
                scienceOpen = !scienceOpen;
                window.height = 0f; // recompute window height for the expanded log
            }
            if (!scienceOpen) return;

            logScroll = GUILayout.BeginScrollView(logScroll, GUILayout.Height(230f));
            // Drawn from the last entry back, so the newest line is at the top.
            for (int i = gc.log.Count - 1; i >= 0; i--) GUILayout.Label(gc.log[i], labelSmall);
            GUILayout.EndScrollView();
        }
    }
}
