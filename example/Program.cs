// The example host: does the game's part with the stand-in (loading, Space Centre, flight) and
// starts both plug-ins, then runs a player's commands from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using KSP.UI.Screens;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MM3Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first argument, when given, is the game folder; with none, Start picks its
            // default folder under the temp directory.
            Session s = Session.Start(args.Length > 0 ? args[0] : null);
            Console.WriteLine(s.Banner);
            string line;
            while (!s.Quit && (line = Console.ReadLine()) != null)
            {
                // With piped input, each non-blank command is echoed after "> " so the output
                // reads as a transcript of commands and replies; typed input already shows on the
                // console.
                if (Console.IsInputRedirected && line.Trim().Length > 0) Console.WriteLine("> " + line);
                // Write rather than WriteLine, because every reply from Command already ends in
                // its own newline, and an empty or comment line gives an empty reply.
                Console.Write(s.Command(line));
            }
            return 0;
        }
    }

    /// <summary>
    /// One run of the game: Start builds it (load → loading screen → Space Centre → flight) and
    /// holds the flight's handles; Command runs one player command and returns what it printed.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// The pad position feeds BuildSilo, BuildSite and the slope in Terrain, where the ground
        /// height at PadLon is exactly 100 m.
        /// </summary>
        public const double PadLat = 34.8506, PadLon = -120.5940;
        public const string VesselName = "Minuteman III";
        /// <summary>The launcher platform (spawn marker) under the tube mouth, m.</summary>
        const float SpawnDepth = -22f;
        /// <summary>
        /// Every number written or read by the host goes through the invariant culture, so saves
        /// and replies use '.' whatever the machine's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The missile as the host stacks it: part, parent index, height of its centre over the base (m), angle round the bus (RVs).</summary>
        static readonly (string Name, int Parent, float Height, float Angle)[] Stack =
        {
            ("MM3-PBV", -1, 15.4f, -1), ("MM3-SepRing", 0, 14.9f, -1), ("MM3-Stage3", 1, 13.6f, -1),
            ("MM3-Interstage23", 2, 12.3f, -1), ("MM3-Stage2", 3, 10.1f, -1), ("MM3-Skirt12", 4, 8.1f, -1),
            ("MM3-Interstage12", 5, 7.7f, -1), ("MM3-Stage1", 6, 3.8f, -1), ("MM3-Mk12A", 0, 16.3f, 0),
            ("MM3-Mk12A", 0, 16.3f, 120), ("MM3-Mk12A", 0, 16.3f, 240), ("MM3-Shroud", 0, 16.9f, -1),
        };

        public CelestialBody Body;
        public Vessel Vessel;
        /// <summary>Every part the flight was started with, in stack order; destroyed ones stay (they compare == null).</summary>
        public List<Part> Parts = new List<Part>();
        public Transform Silo;
        public string GameDir, RepoDir, Banner;
        public bool Quit;
        /// <summary>
        /// Types whose KSPAddon has once set are added here when first started; StartAddons skips
        /// them on later calls, such as the second Flight start after a load.
        /// </summary>
        readonly HashSet<Type> startedOnce = new HashSet<Type>();
        /// <summary>
        /// Roots of the objects alive at the end of the Space Centre; LoadFlight destroys every
        /// other root, so these survive each load.
        /// </summary>
        readonly HashSet<GameObject> keep = new HashSet<GameObject>();
        /// <summary>
        /// How far Show has printed Host.Log and ScreenMessages.Posted; each show prints from here
        /// and advances them, so a line is shown once.
        /// </summary>
        int shownLog, shownMsgs;

        /// <summary>The whole start. gameData: the folders whose .cfg files are loaded, relative to the repository or absolute
        /// (default 001_MM3Nuke/GameData and example/GameData); gameDir: the game folder (default under the temp folder).</summary>
        public static Session Start(string gameDir = null, string[] gameData = null, string repoDir = null)
        {
            // The counters start at the lists' current lengths, so the first show prints what the
            // start and later commands logged, not what came before.
            var s = new Session { shownLog = Host.Log.Count, shownMsgs = ScreenMessages.Posted.Count };
            TextWriter console = Console.Out;
            // Output is silenced while the scenes run and restored in the finally, even when a
            // step throws, so plug-in writes never mix into the reply stream.
            Console.SetOut(TextWriter.Null);
            try
            {
                // The global game state is set to what a fresh game has before any scene runs: not
                // in flight, a new Game, the toolbar not ready and a new control state.
                Host.Reset();
                HighLogic.LoadedSceneIsFlight = false;
                HighLogic.CurrentGame = new Game();
                ApplicationLauncher.Ready = false;
                FlightInputHandler.state = new FlightCtrlState();
                s.RepoDir = repoDir ?? FindRepo();
                s.GameDir = Path.GetFullPath(gameDir ?? Path.Combine(Path.GetTempPath(), "mm3-example-game"));
                // Path.Combine returns the second path unchanged when it is absolute, so the
                // listed folders may be relative to the repository or absolute; Load skips folders
                // that do not exist.
                s.Load((gameData ?? new[] { "001_MM3Nuke/GameData", "example/GameData" }).Select(d => Path.Combine(s.RepoDir, d)));
                // The scenes run in the game's order; StartFlight(null) builds a new missile
                // rather than restoring a save.
                s.LoadingScreen();
                s.World();
                s.SpaceCentre();
                s.StartFlight(null);
            }
            finally { Console.SetOut(console); }
            // The part count reads 0 if no vessel was made.
            s.Banner = string.Format(Inv, "Minuteman III standing in Vandenberg LF-10 ({0} parts), game folder {1}. Commands: help.", s.Vessel != null ? s.Vessel.parts.Count : 0, s.GameDir);
            return s;
        }

        /// <summary>The repository folder: above the working directory, the program, or where it was built.</summary>
        public static string FindRepo()
        {
            // The repository folder recorded in the assembly at build time, or null when the
            // attribute is absent; nulls are dropped from the start points below.
            string built = typeof(Session).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(x => x.Key == "RepoDir")?.Value;
            // Each start point is walked up parent by parent; the first folder holding both
            // example/GameData and 001_MM3Nuke wins, so the working directory is tried before the
            // program's folder.
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory, built }.Where(x => x != null))
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (Directory.Exists(Path.Combine(d.FullName, "example", "GameData")) && Directory.Exists(Path.Combine(d.FullName, "001_MM3Nuke")))
                        return d.FullName;
            throw new DirectoryNotFoundException("repository with example/GameData not found above " + Directory.GetCurrentDirectory());
        }

        // 1. Every .cfg under the GameData folders into the database.
        void Load(IEnumerable<string> folders)
        {
            // Files are loaded in ordinal path order, so the database fills in the same order on
            // every file system.
            foreach (string dir in folders.Where(Directory.Exists))
                foreach (string f in Directory.GetFiles(dir, "*.cfg", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                    GameDatabase.Instance.LoadFile(f);
            // The game's own sound the jet flames play (the art is missing: a blank clip).
            GameDatabase.Instance.databaseAudio.Add(AudioClip.Create("Squad/Sounds/sound_rocket_mini", 1, 1, 44100, false));
        }

        // 2. The loading screen: Instantly add-ons, frames until they have put their loaders in, then each loader in turn.
        void LoadingScreen()
        {
            // The loading screen starts with two loaders, the database first and then the part
            // loader, which needs the configs it reads.
            var screen = new GameObject("LoadingScreen").AddComponent<LoadingScreen>();
            screen.loaders.Add(GameDatabase.Instance);
            screen.loaders.Add(new GameObject("PartLoader").AddComponent<PartLoader>());
            // Instantly add-ons run now so they can add loaders of their own to the screen.
            StartAddons(KSPAddon.Startup.Instantly);
            int count = screen.loaders.Count;
            // Up to ten frames, stopping as soon as the loader count changes; when no add-on adds
            // a loader all ten frames pass.
            for (int i = 0; i < 10 && screen.loaders.Count == count; i++) Host.Frame();
            // A snapshot list, so a loader added while another loads does not disturb the loop.
            foreach (LoadingSystem loader in screen.loaders.ToList())
            {
                loader.StartLoad();
                // Each loader gets at most 500 frames; after that the next one starts whether or
                // not it reported ready.
                for (int i = 0; i < 500 && !loader.IsReady(); i++) Host.Frame();
                Debug.Log("[Example] loaded: " + loader.ProgressTitle());
            }
        }

        /// <summary>Starts the [KSPAddon] classes of the plug-ins for this startup, as KSP does (a new GameObject each).</summary>
        List<GameObject> StartAddons(KSPAddon.Startup when)
        {
            var made = new List<GameObject>();
            // Only MonoBehaviour types from the two plug-in assemblies are candidates.
            foreach (Assembly asm in new[] { typeof(MM3Nuke.MM3NukeWarhead).Assembly, typeof(MM3Guidance.GuidanceGui).Assembly })
                foreach (Type t in asm.GetTypes().Where(t => typeof(MonoBehaviour).IsAssignableFrom(t)))
                {
                    KSPAddon a = t.GetCustomAttribute<KSPAddon>();
                    // startedOnce.Add runs only for once add-ons, thanks to the short-circuit, and
                    // returns false when the type was already started, which skips it.
                    if (a == null || a.startup != when || (a.once && !startedOnce.Add(t))) continue;
                    var go = new GameObject(t.Name);
                    go.AddComponent(t);
                    made.Add(go);
                }
            return made;
        }

        /// <summary>Earth, time and the toolbar: they live across scenes.</summary>
        void World()
        {
            // A spherical Earth: mean radius 6371 km, gravitational parameter 3.986004418e14
            // m³/s², a sidereal day of 86164.1 s, and an atmosphere 140 km deep.
            Body = new GameObject("Earth").AddComponent<CelestialBody>();
            Body.bodyName = "Earth";
            Body.Radius = 6371000;
            Body.gravParameter = 3.986004418e14;
            Body.rotationPeriod = 86164.1;
            Body.rotates = Body.ocean = Body.atmosphere = true;
            Body.atmosphereDepth = 140000;
            // Ground heights come from the static Terrain method below, which the texture maker
            // and BuildSilo read through TerrainAltitude.
            Body.terrain = Terrain;
            FlightGlobals.currentMainBody = Body;
            new GameObject("Planetarium").AddComponent<Planetarium>();
            new GameObject("TimeWarp").AddComponent<TimeWarp>();
            var ksc = new GameObject("SpaceCenter").AddComponent<SpaceCenter>();
            ksc.Latitude = 28.6084;
            ksc.Longitude = -80.6043;
            // Reading Instance is done only for its effect, making these singletons exist before
            // the Space Centre, whose snapshot keeps them across loads.
            _ = ApplicationLauncher.Instance;
            _ = PartResourceLibrary.Instance;
        }

        /// <summary>Ground height (m): land round Vandenberg rising inland, the Pacific west of -120.62, sea floor elsewhere.</summary>
        public static double Terrain(double lat, double lon)
        {
            // Outside the box from 28° to 49° N and from 120.62° W to 75° W the ground is sea
            // floor at -3000 m.
            if (lon < -120.62 || lon > -75 || lat < 28 || lat > 49) return -3000;
            // Height rises 2000 m per degree east of the pad, between 5 and 400 m: at the pad 100
            // m; at -120.5, 100 + 2000·0.094 = 288 m; from about -120.445 east it is 400 m; at the
            // west edge -120.62 it is 48 m.
            return Math.Max(5, Math.Min(400, 100 + 2000 * (lon - PadLon)));
        }

        // 3. The Space Centre: its add-ons run with the game folder in place, then the scene ends.
        void SpaceCentre()
        {
            // The folder tree exists under the game folder before the Space Centre add-ons run.
            Directory.CreateDirectory(Path.Combine(GameDir, "GameData", "MinutemanIII_RO", "Silo"));
            // The root path carries a trailing separator.
            KSPUtil.ApplicationRootPath = GameDir + Path.DirectorySeparatorChar;
            List<GameObject> addons = StartAddons(KSPAddon.Startup.SpaceCentre);
            // One frame runs the add-ons; after they are destroyed a second frame passes, since
            // Unity carries out Destroy at the end of a frame, so the snapshot below sees only
            // what remains.
            Host.Frame();
            foreach (GameObject go in addons) Object.Destroy(go);
            Host.Frame();
            // Every surviving root is recorded, making it part of the world that LoadFlight leaves
            // in place.
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>()) keep.Add(Root(go));
        }

        static GameObject Root(GameObject go)
        {
            // Climbs to the topmost transform, whose object owns the whole hierarchy.
            Transform t = go.transform;
            while (t.parent != null) t = t.parent;
            return t.gameObject;
        }

        /// <summary>
        /// Unit vector from the body's centre to the surface point at zero altitude.
        /// </summary>
        Vector3d Up(double lat, double lon) => (Body.GetWorldSurfacePosition(lat, lon, 0) - Body.position).normalized;

        Vector3d North(double lat, double lon)
        {
            // The derivative, with respect to latitude, of the unit-sphere point (cos lat cos lon,
            // sin lat, cos lat sin lon) with y as the polar axis; at 0°, 0° it is (0, 1, 0). It
            // does not use the body's position or rotation.
            double la = lat * Math.PI / 180, lo = lon * Math.PI / 180;
            return new Vector3d(-Math.Sin(la) * Math.Cos(lo), Math.Cos(la), -Math.Sin(la) * Math.Sin(lo));
        }

        // 4. The flight: camera, launch facility, the missile (new, or the vessels of a save), the Flight add-ons, the toolbar.
        void StartFlight(ConfigNode save)
        {
            HighLogic.LoadedSceneIsFlight = true;
            // A new camera for each flight start, since LoadFlight destroyed the last one.
            Camera.mainCam = new GameObject("FlightCamera").AddComponent<FlightCamera>().mainCamera;
            // The silo is made after the Space Centre snapshot, so a load destroys it and it is
            // built again here.
            Silo = BuildSilo();
            // Parts starts empty, so #N indices in Label and FindPart count only parts made in
            // this flight, trucks and restored parts included.
            Parts = new List<Part>();
            var vessels = new List<Vessel>();
            // A new flight builds the missile (the active vessel) and then the trucks; a save
            // restores its VESSEL nodes in file order.
            if (save == null) { vessels.Add(Vessel = BuildMissile()); BuildSite(vessels); }
            else foreach (ConfigNode vn in save.GetNodes("VESSEL")) vessels.Add(Restore(vn));
            // The saved active index, or 0 when it is missing, does not parse or is out of range,
            // such as the -1 Save writes with no active vessel.
            int active = save != null && int.TryParse(save.GetValue("active"), out int a) && a >= 0 && a < vessels.Count ? a : 0;
            if (save != null && vessels.Count > 0) Vessel = vessels[active];
            // The saved stage, or one past the highest inverseStage of all parts, so a highest
            // stage of 5 starts the count at 6; 0 with no parts.
            StageManager.CurrentStage = save != null && int.TryParse(save.GetValue("stage"), out int st) ? st
                : Parts.Count > 0 ? Parts.Max(p => p.inverseStage) + 1 : 0;
            if (Vessel != null) FlightGlobals.SetActiveVessel(Vessel);
            // Every module starts with the state its vessel's situation maps to; ToArray gives a
            // fixed list in case OnStart changes the modules.
            foreach (Vessel v in vessels)
                foreach (Part p in v.parts)
                    foreach (PartModule m in p.Modules.ToArray()) m.OnStart(StartStateOf(v.situation));
            // Flight add-ons start after the modules. Then a frame, and only then the toolbar is
            // made ready and its event fired, with one more frame so buttons added on that event
            // exist.
            StartAddons(KSPAddon.Startup.Flight);
            Host.Frame();
            ApplicationLauncher.Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
            Host.Frame();
        }

        static PartModule.StartState StartStateOf(Vessel.Situations s)
        {
            // Maps the vessel situation to the start state a module expects; any situation not
            // listed starts as Orbital.
            switch (s)
            {
                case Vessel.Situations.PRELAUNCH: return PartModule.StartState.PreLaunch;
                case Vessel.Situations.LANDED: return PartModule.StartState.Landed;
                case Vessel.Situations.SPLASHED: return PartModule.StartState.Splashed;
                case Vessel.Situations.FLYING: return PartModule.StartState.Flying;
                case Vessel.Situations.SUB_ORBITAL: return PartModule.StartState.SubOrbital;
                default: return PartModule.StartState.Orbital;
            }
        }

        /// <summary>The launch facility placeholder at LF-10: a root at the ground with the four silo markers under it.</summary>
        Transform BuildSilo()
        {
            var root = new GameObject("MM3_LF10_Silo").transform;
            // The root stands on the terrain at the pad, facing north with its up along the local
            // vertical, so the marker offsets below are in metres north-up.
            root.SetPositionAndRotation(Body.GetWorldSurfacePosition(PadLat, PadLon, Body.TerrainAltitude(PadLat, PadLon)),
                Quaternion.LookRotation(North(PadLat, PadLon), Up(PadLat, PadLon)));
            // The building component makes the silo appear in Show's building list with its intact
            // or demolished state.
            root.gameObject.AddComponent<DestructibleBuilding>();
            // Markers under the root: spawn 22 m down (the platform BuildMissile stands the
            // missile on), door 0.2 m up, mask at the root, umbilical 1.6 m aside and 6 m down.
            foreach (var (name, at) in new[] { ("mm3silo_spawn", new Vector3(0, SpawnDepth, 0)), ("mm3silo_door", new Vector3(0, 0.2f, 0)),
                ("mm3silo_mask", Vector3.zero), ("mm3silo_umbilical", new Vector3(1.6f, -6f, 0)) })
            {
                var t = new GameObject(name).transform;
                // Parented without keeping world position, so the local position set next is
                // relative to the silo.
                t.SetParent(root, false);
                t.localPosition = at;
                if (name == "mm3silo_mask") t.gameObject.AddComponent<MeshRenderer>();
            }
            return root;
        }

        /// <summary>Others at the site for a blast to reach: a truck 800 m east of LF-10, loaded, and one 2.5 km south, unloaded (out of physics range, as the game keeps it).</summary>
        void BuildSite(List<Vessel> vessels)
        {
            // Offsets are metres north and east of LF-10; the second truck is marked unloaded.
            foreach (var (name, north, east, loaded) in new[] { ("LF-10 Site Truck", 0.0, 800.0, true), ("LF-09 Site Truck", -2500.0, 0.0, false) })
            {
                // 111195 m per degree of latitude is the 6371 km radius times π/180; a degree of
                // longitude shrinks by cos lat, so 800 m east at 34.85° N is 800 / (111195 ·
                // 0.8207) ≈ 0.00877°.
                double lat = PadLat + north / 111195.0, lon = PadLon + east / (111195.0 * Math.Cos(PadLat * Math.PI / 180));
                // Each truck is one part, 1.5 m above the ground under it, landed.
                Vessel v = Vessel.Create(name, MakePart("LF10-Truck"), Body, Body.GetWorldSurfacePosition(lat, lon, Body.TerrainAltitude(lat, lon) + 1.5), Vector3d.zero, Vessel.Situations.LANDED);
                v.SetRotation(Quaternion.LookRotation(North(lat, lon), Up(lat, lon)), true);
                v.loaded = loaded;
                v.UpdateState();
                vessels.Add(v);
            }
        }

        Part MakePart(string name)
        {
            // The config is found by its exact name; an unknown name throws, which Command turns
            // into an error reply.
            AvailablePart ap = PartLoader.LoadedPartsList.Find(x => x.name == name);
            if (ap == null) throw new InvalidOperationException("no part config " + name);
            Part p = PartLoader.MakePart(ap);
            // Every part made, in creation order, is recorded; Show, Save, Label and FindPart all
            // walk this list.
            Parts.Add(p);
            if (name == "MM3-PBV") PlacePorts(p);
            return p;
        }

        /// <summary>The bus's attitude ports where its model has them (the art is missing): four jets 0.3 m over the centre
        /// blowing outward (pitch, yaw), four round it blowing sideways (roll); each pushes against its up axis.</summary>
        static void PlacePorts(Part bus)
        {
            // Jet transforms from the bus model; each is placed by its index: 0–3 are the pitch
            // and yaw ports, 4 and up the roll ports.
            Transform[] jets = bus.FindModelTransforms("RCSthruster");
            for (int i = 0; i < jets.Length; i++)
            {
                // Quarter turns round the axis: index 5 is at 90°, radial (0, 0, 1).
                double a = i % 4 * Math.PI / 2;
                var radial = new Vector3((float)Math.Cos(a), 0, (float)Math.Sin(a));
                // 0.6 m out from the axis; the first four sit 0.3 m higher.
                jets[i].localPosition = radial * 0.6f + (i < 4 ? Vector3.up * 0.3f : Vector3.zero);
                // Local up is turned to point outward for the first four and along the tangent for
                // the rest, sign alternating by index: index 4 gets up × (1, 0, 0) = (0, 0, -1),
                // index 5 gets -(up × (0, 0, 1)) = (-1, 0, 0).
                jets[i].localRotation = Quaternion.FromToRotation(Vector3.up, i < 4 ? radial : Vector3.Cross(Vector3.up, radial) * (i % 2 == 0 ? 1 : -1));
            }
        }

        static void Link(Part child, Part parent)
        {
            // Sets both sides of the link, so the parent's children and the child's parent agree.
            child.parent = parent;
            parent.children.Add(child);
        }

        /// <summary>The missile from the part configs, the bus as root, standing on the silo's spawn marker, PRELAUNCH.</summary>
        Vessel BuildMissile()
        {
            var made = new List<Part>();
            int rv = 0;
            // Parent indices point to earlier rows of Stack, so each parent is already in made
            // when its child links.
            foreach (var s in Stack)
            {
                Part p = MakePart(s.Name);
                double a = s.Angle * Math.PI / 180;
                // Heights are taken relative to the bus, the root: Stage1 sits at 3.8 − 15.4 =
                // −11.6 m and the RVs at +0.9 m. A negative angle means on the axis; the three RVs
                // sit 0.45 m out at 0°, 120° and 240°.
                p.transform.localPosition = new Vector3(s.Angle < 0 ? 0 : (float)(0.45 * Math.Cos(a)), s.Height - Stack[0].Height, s.Angle < 0 ? 0 : (float)(0.45 * Math.Sin(a)));
                // The RVs keep their config stage minus 0, 1 and 2 in stack order, so each is
                // released at a stage of its own.
                if (s.Name == "MM3-Mk12A") p.inverseStage -= rv++;
                if (s.Parent >= 0) Link(p, made[s.Parent]);
                made.Add(p);
            }
            // The vessel position is the bus centre, 15.4 m above the marker, so the missile base
            // (height 0) rests on the marker 22 m down: −22 + 15.4 = −6.6 m in the silo frame.
            Vector3d at = (Vector3d)Silo.TransformPoint(new Vector3(0, SpawnDepth + Stack[0].Height, 0));
            Vessel v = Vessel.Create(VesselName, made[0], Body, at, new Vector3d(0, 0, 0), Vessel.Situations.PRELAUNCH);
            // The missile takes the silo's rotation, standing along the local vertical.
            v.SetRotation(Silo.rotation, true);
            v.UpdateState();
            return v;
        }

        // save: every vessel, each part with its parent, stage, offset, resources and modules (OnSave into MODULE nodes).
        string Save(string file)
        {
            var root = new ConfigNode("FLIGHT");
            // Round-trip format, so a load gives back the same doubles.
            root.AddValue("UT", Planetarium.GetUniversalTime().ToString("R", Inv));
            root.AddValue("stage", StageManager.CurrentStage.ToString(Inv));
            List<Vessel> vessels = FlightGlobals.Vessels.ToList();
            // Index of the active vessel in the saved order, −1 when there is none.
            root.AddValue("active", vessels.IndexOf(FlightGlobals.ActiveVessel).ToString(Inv));
            foreach (Vessel v in vessels)
            {
                ConfigNode vn = root.AddNode("VESSEL");
                vn.AddValue("name", v.vesselName);
                vn.AddValue("situation", v.situation.ToString());
                vn.AddValue("loaded", v.loaded.ToString());
                vn.AddValue("position", V(v.GetWorldPos3D()));
                vn.AddValue("velocity", V(v.velocity));
                Quaternion q = v.transform.rotation;
                vn.AddValue("rotation", string.Join(",", new[] { q.x, q.y, q.z, q.w }.Select(f => f.ToString("R", Inv))));
                // Parts keep creation order from Parts, then any other part on the vessel is
                // appended; destroyed parts, which compare equal to null, are left out.
                List<Part> parts = Parts.Where(p => p != null && p.vessel == v).ToList();
                foreach (Part p in v.parts.Where(p => p != null && !parts.Contains(p))) parts.Add(p);
                foreach (Part p in parts)
                {
                    ConfigNode pn = vn.AddNode("PART");
                    pn.AddValue("name", p.partInfo.name);
                    // The parent as an index into this same list, −1 for the root; Restore links a
                    // part only to one listed before it.
                    pn.AddValue("parent", parts.IndexOf(p.parent).ToString(Inv));
                    pn.AddValue("stage", p.inverseStage.ToString(Inv));
                    Vector3 l = p.transform.localPosition;
                    pn.AddValue("offset", V(new Vector3d(l.x, l.y, l.z)));
                    foreach (PartResource r in p.Resources)
                    {
                        ConfigNode rn = pn.AddNode("RESOURCE");
                        rn.AddValue("name", r.resourceName);
                        rn.AddValue("amount", r.amount.ToString("R", Inv));
                        rn.AddValue("maxAmount", r.maxAmount.ToString("R", Inv));
                    }
                    // One MODULE node per module, in module order; Restore matches by that order
                    // first and by name second.
                    foreach (PartModule m in p.Modules) m.Save(pn.AddNode("MODULE"));
                }
            }
            string path = Path.GetFullPath(file);
            root.Save(path);
            return string.Format(Inv, "saved {0} vessel(s) to {1}\n", vessels.Count, path);
        }

        /// <summary>
        /// Comma-joined round-trip components; ParseV reads them back.
        /// </summary>
        static string V(Vector3d v) => string.Join(",", new[] { v.x, v.y, v.z }.Select(d => d.ToString("R", Inv)));

        static Vector3d ParseV(string s)
        {
            // A missing value gives the zero vector; a malformed one throws, which Command
            // reports.
            double[] d = (s ?? "0,0,0").Split(',').Select(x => double.Parse(x, Inv)).ToArray();
            return new Vector3d(d[0], d[1], d[2]);
        }

        /// <summary>A saved vessel: parts from their configs, then each module loaded from its saved node (OnStart follows in StartFlight).</summary>
        Vessel Restore(ConfigNode vn)
        {
            var parts = new List<Part>();
            foreach (ConfigNode pn in vn.GetNodes("PART"))
            {
                // MakePart also adds the restored part to Parts.
                Part p = MakePart(pn.GetValue("name"));
                // The config's stage stays when the saved one does not parse.
                if (int.TryParse(pn.GetValue("stage"), NumberStyles.Integer, Inv, out int stage)) p.inverseStage = stage;
                Vector3d o = ParseV(pn.GetValue("offset"));
                p.transform.localPosition = new Vector3((float)o.x, (float)o.y, (float)o.z);
                foreach (ConfigNode rn in pn.GetNodes("RESOURCE"))
                    if (p.Resources[rn.GetValue("name")] is PartResource r)
                    {
                        r.amount = double.Parse(rn.GetValue("amount"), Inv);
                        r.maxAmount = double.Parse(rn.GetValue("maxAmount"), Inv);
                    }
                ConfigNode[] saved = pn.GetNodes("MODULE");
                for (int i = 0; i < p.Modules.Count; i++)
                {
                    string type = p.Modules[i].GetType().Name;
                    // The node at the module's own index when its name fits, otherwise the first
                    // node of that type, so state survives a changed module order; two modules of
                    // one type out of order both read the first node.
                    ConfigNode mn = i < saved.Length && saved[i].GetValue("name") == type ? saved[i] : saved.FirstOrDefault(n => n.GetValue("name") == type);
                    if (mn != null) p.Modules[i].Load(mn);
                }
                int parent = int.TryParse(pn.GetValue("parent"), out int pi) ? pi : -1;
                // An unparsable, negative or later index leaves the part unlinked.
                if (parent >= 0 && parent < parts.Count) Link(p, parts[parent]);
                parts.Add(p);
            }
            // A situation that does not parse leaves the enum's zero value.
            Enum.TryParse(vn.GetValue("situation"), out Vessel.Situations sit);
            // The first PART node is the root; with Save's order that is the first part made on
            // the vessel, the bus for the missile. With no PART nodes this throws.
            Vessel v = Vessel.Create(vn.GetValue("name"), parts[0], Body, ParseV(vn.GetValue("position")), ParseV(vn.GetValue("velocity")), sit);
            float[] q = vn.GetValue("rotation").Split(',').Select(x => float.Parse(x, Inv)).ToArray();
            v.SetRotation(new Quaternion(q[0], q[1], q[2], q[3]), true);
            // Loaded unless the value is exactly "False", as bool.ToString writes it; a missing
            // value counts as loaded.
            v.loaded = vn.GetValue("loaded") != "False";
            v.UpdateState();
            return v;
        }

        // load: the flight scene ends (everything made since the Space Centre is destroyed) and starts again from the file.
        string LoadFlight(string file)
        {
            string path = Path.GetFullPath(file);
            ConfigNode save = ConfigNode.Load(path);
            // A file that does not load or holds no VESSEL node changes nothing.
            if (save == null || save.GetNodes("VESSEL").Length == 0) return "error: no flight save in " + path + "\n";
            // Every root not kept from the Space Centre goes: vessels, silo, camera and Flight
            // add-ons.
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
                if (!keep.Contains(Root(go))) Object.Destroy(Root(go));
            ApplicationLauncher.Ready = false;
            // The toolbar is marked not ready and a frame passes so the destroyed objects are gone
            // before the new flight builds.
            Host.Frame();
            StartFlight(save);
            return string.Format(Inv, "loaded {0}: {1} vessel(s), active {2}\n", path, FlightGlobals.Vessels.Count, Vessel != null ? Vessel.vesselName : "none");
        }

        /// <summary>Runs one command line; returns what it printed. Never throws.</summary>
        public string Command(string line)
        {
            line = (line ?? "").Trim();
            // Blank lines and lines starting with # give an empty reply, so scripts can carry
            // comments.
            if (line.Length == 0 || line.StartsWith("#")) return "";
            // A null separator splits on any whitespace; rest keeps the text after the command
            // word with its inner spacing, for names with spaces.
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(w[0].Length).Trim();
            TextWriter console = Console.Out;
            Console.SetOut(TextWriter.Null);
            // Any exception becomes an "error:" reply with its type and message, so one bad
            // command never ends the session.
            try { return Run(w[0].ToLowerInvariant(), w.Skip(1).ToArray(), rest); }
            catch (Exception e) { return "error: " + e.GetType().Name + ": " + e.Message + "\n"; }
            finally { Console.SetOut(console); }
        }

        const string Help = "commands: show | toolbar | click TEXT (TEXT#N: the N-th; #N alone: the N-th without caption) | type N TEXT | clickat X Y | key KEYS (alt+n, alt+shift+n; period, comma: time warp, alt+period: physics warp) | set PART FIELD VALUE"
            + " | do PART NAME | wait SECONDS | place VESSEL ALT VSPEED | decouple PART | save FILE | load FILE | quit\n"
            + "PART is a part name with #N for the N-th of several (MM3-Mk12A#2); VESSEL a part, a vessel name or 'active'.\n";

        string Run(string cmd, string[] a, string rest)
        {
            switch (cmd)
            {
                case "help": return Help;
                case "quit": case "exit": Quit = true; return "bye\n";
                case "show": return Show();
                case "toolbar":
                    if (ApplicationLauncher.Buttons.Count == 0) return "error: no toolbar button\n";
                    ApplicationLauncherButton b = ApplicationLauncher.Buttons[0];
                    // Only the first toolbar button is toggled; one frame lets its handlers run
                    // before its state is read.
                    b.Toggle();
                    Host.Frame();
                    return "toolbar button " + (b.IsOn ? "on" : "off") + "\n";
                case "click":
                    // A trailing #N picks the N-th match: "Arm#2" clicks the second "Arm"; "#3"
                    // alone leaves empty text, the third control without caption.
                    Match cm = Regex.Match(rest, @"^(.*)#(\d+)$");
                    int nth = cm.Success ? int.Parse(cm.Groups[2].Value, Inv) : 1;
                    if (rest.Length == 0 || nth < 1) return "error: click TEXT or click TEXT#N\n";
                    Host.Click(cm.Success ? cm.Groups[1].Value.TrimEnd() : rest, nth);
                    Host.Frame();
                    // A click still pending after a frame found no control; it is cancelled so it
                    // cannot fire on a later frame.
                    if (Host.ClickPending) { Host.CancelInput(); return "error: no such control: " + rest + "\n"; }
                    Host.Frame();
                    return "clicked " + rest + "\n";
                case "type":
                    if (a.Length < 1 || !int.TryParse(a[0], out int n)) return "error: type N TEXT\n";
                    // The text is everything after the field number.
                    string text = rest.Substring(a[0].Length).Trim();
                    Host.Type(n, text);
                    Host.Frame();
                    // The field exists when a GUI row of that frame shows "{N: ".
                    bool found = Host.GuiRows.Any(r => r.Contains("{" + n + ": "));
                    Host.CancelInput();
                    Host.Frame();
                    return found ? "typed '" + text + "' into field " + n + "\n" : "error: no text field " + n + "\n";
                case "clickat":
                    // Coordinates are read with the invariant culture, so "12.5" works everywhere;
                    // two frames let the click act and its result draw.
                    if (a.Length < 2 || !float.TryParse(a[0], NumberStyles.Float, Inv, out float x) || !float.TryParse(a[1], NumberStyles.Float, Inv, out float y))
                        return "error: clickat X Y\n";
                    Host.ClickAt(x, y);
                    Host.Frame();
                    Host.Frame();
                    return string.Format(Inv, "clicked at ({0}, {1})\n", x, y);
                case "key": return Key(rest);
                case "set": return Set(a);
                case "do": return Do(a);
                case "wait":
                    // Between 0 and 100000 seconds of game time.
                    if (a.Length < 1 || !double.TryParse(a[0], NumberStyles.Float, Inv, out double sec) || sec < 0 || sec > 1e5) return "error: wait SECONDS\n";
                    Host.Run(sec);
                    return string.Format(Inv, "waited {0} s, UT {1:F2}\n", sec, Planetarium.GetUniversalTime());
                case "place": return Place(a);
                case "decouple":
                    Part dp = FindPart(rest, out string err);
                    if (dp == null) return err;
                    ModuleDecouple d = dp.FindModuleImplementing<ModuleDecouple>();
                    if (d == null) return "error: " + rest + " has no decoupler\n";
                    // Decouple is refused on a decoupler that already fired; the reply names the
                    // vessel the part is on afterwards.
                    if (d.isDecoupled) return "error: " + rest + " is already decoupled\n";
                    d.Decouple();
                    Host.Frame();
                    return "decoupled " + Label(dp) + ", now on vessel '" + (dp.vessel != null ? dp.vessel.vesselName : "none") + "'\n";
                case "save": return rest.Length == 0 ? "error: save FILE\n" : Save(rest);
                case "load": return rest.Length == 0 ? "error: load FILE\n" : LoadFlight(rest);
                default: return "error: unknown command '" + cmd + "' (help lists them)\n";
            }
        }

        string Key(string keys)
        {
            var codes = new List<KeyCode>();
            // Keys are split on '+' and spaces: "alt+shift+n" gives LeftAlt, LeftShift and N.
            foreach (string k in keys.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = k.ToLowerInvariant();
                if (t == "alt") codes.Add(KeyCode.LeftAlt);
                else if (t == "shift") codes.Add(KeyCode.LeftShift);
                else if (t == "ctrl" || t == "control") codes.Add(KeyCode.LeftControl);
                else if (t.Length == 1 && char.IsDigit(t[0])) codes.Add(KeyCode.Alpha0 + (t[0] - '0'));
                else if (Enum.TryParse(k, true, out KeyCode c) && !int.TryParse(k, out _)) codes.Add(c);
                else return "error: unknown key '" + k + "'\n";
            }
            if (codes.Count == 0) return "error: key KEYS\n";
            // Every key in one press, modifiers included, then one frame for the plug-ins to see
            // it.
            Host.Press(codes.ToArray());
            Host.Frame();
            return "pressed " + keys + "\n";
        }

        string Label(Part p)
        {
            string name = p.partInfo != null ? p.partInfo.name : p.name;
            // Counts all parts of the flight with the same config name, in creation order: the
            // second of three RVs is "MM3-Mk12A#2"; a unique part keeps its bare name.
            List<Part> same = Parts.Where(q => (q.partInfo != null ? q.partInfo.name : q.name) == name).ToList();
            return same.Count > 1 ? name + "#" + (same.IndexOf(p) + 1) : name;
        }

        Part FindPart(string spec, out string error)
        {
            error = null;
            string name = spec.Trim();
            int n = 1, h = name.LastIndexOf('#');
            // A '#' splits only when it is not the first character and an integer follows it.
            if (h > 0 && int.TryParse(name.Substring(h + 1), out int k)) { n = k; name = name.Substring(0, h); }
            // The name matches case-insensitively, so "mm3-mk12a#2" finds the second RV.
            List<Part> same = Parts.Where(q => string.Equals(q.partInfo != null ? q.partInfo.name : q.name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            // An unknown name lists the labels of every live part; a number out of range and a
            // destroyed part each get their own error.
            if (same.Count == 0) error = "error: unknown part '" + spec + "' (parts: " + string.Join(", ", Parts.Where(q => q != null).Select(Label).Distinct()) + ")\n";
            else if (n < 1 || n > same.Count) error = "error: there are " + same.Count + " " + name + " parts\n";
            else if (same[n - 1] == null) error = "error: " + spec + " is destroyed\n";
            return error == null ? same[n - 1] : null;
        }

        /// <summary>
        /// Removes rich-text tags such as &lt;color=...&gt; from captions before they are compared
        /// or printed.
        /// </summary>
        static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "");

        static bool Named(string gui, string name, string want) =>
            string.Equals(Plain(gui), want, StringComparison.OrdinalIgnoreCase) || string.Equals(name, want.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);

        /// <summary>A field's value as the part action window shows it (option display, toggle text, guiFormat and guiUnits).</summary>
        static string Format(BaseField f, object host)
        {
            object v = f.GetValue(host);
            // A chooser shows the display entry at the value's index in its options; a value not
            // among the options falls through to plain formatting.
            if (f.uiControlFlight is UI_ChooseOption c && v is string s && c.options != null && c.display != null)
            {
                int i = Array.IndexOf(c.options, s);
                if (i >= 0 && i < c.display.Length) return c.display[i];
            }
            if (f.uiControlFlight is UI_Toggle t && v is bool b) return b ? t.enabledText : t.disabledText;
            // guiFormat applies only to formattable values; anything else is converted with the
            // invariant culture; the units follow.
            string text = v is IFormattable fm && !string.IsNullOrEmpty(f.guiFormat) ? fm.ToString(f.guiFormat, Inv) : Convert.ToString(v, Inv);
            return text + (f.guiUnits ?? "");
        }

        string Set(string[] a)
        {
            if (a.Length < 3) return "error: set PART FIELD VALUE\n";
            Part p = FindPart(a[0], out string err);
            if (p == null) return err;
            // Splits the words between field name and value, trying the longest name first: for
            // "set P Target Mode Ground Burst" it tries "Target Mode Ground" = "Burst", then
            // "Target Mode" = "Ground Burst", then "Target" = "Mode Ground Burst"; the first field
            // that matches wins.
            for (int k = a.Length - 1; k >= 2; k--)
            {
                string want = string.Join(" ", a, 1, k - 1), value = string.Join(" ", a, k, a.Length - k);
                foreach (PartModule m in p.Modules)
                {
                    // Fields shown in flight or in the editor can be set.
                    BaseField f = m.Fields.FirstOrDefault(x => (x.guiActive || x.guiActiveEditor) && Named(x.guiName, x.name, want));
                    if (f == null) continue;
                    if (f.uiControlFlight != null && !f.uiControlFlight.controlEnabled) return "error: " + Plain(f.guiName) + " is locked\n";
                    object raw = value;
                    if (f.uiControlFlight is UI_ChooseOption c && c.options != null)
                    {
                        // An option matches by its value exactly, else by the start of its display
                        // text, so "grou" can pick "Ground Burst".
                        int i = Array.FindIndex(c.options, o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase));
                        if (i < 0 && c.display != null) i = Array.FindIndex(c.display, o => o.StartsWith(value, StringComparison.OrdinalIgnoreCase));
                        if (i < 0) return "error: " + Plain(f.guiName) + " takes one of: " + string.Join(", ", c.options) + "\n";
                        raw = c.options[i];
                    }
                    else if (f.uiControlFlight is UI_Toggle t && f.FieldInfo.FieldType == typeof(bool))
                    {
                        // Toggle text maps to true or false; other text is passed on as the raw
                        // string for SetValue to read.
                        if (string.Equals(value, t.enabledText, StringComparison.OrdinalIgnoreCase)) raw = true;
                        else if (string.Equals(value, t.disabledText, StringComparison.OrdinalIgnoreCase)) raw = false;
                    }
                    else if (f.uiControlFlight is UI_FloatRange r && float.TryParse(value, NumberStyles.Float, Inv, out float num))
                        raw = Math.Max(r.minValue, Math.Min(r.maxValue, num));
                    // A frame after setting lets the modules react; the reply reads the value back
                    // as the window formats it.
                    if (!f.SetValue(raw, m)) return "error: '" + value + "' is not a value for " + Plain(f.guiName) + "\n";
                    Host.Frame();
                    return Label(p) + " " + Plain(f.guiName) + " = " + Format(f, m) + "\n";
                }
            }
            // The field named in the error is every word but the first and the last.
            return "error: " + Label(p) + " has no field '" + string.Join(" ", a, 1, a.Length - 2) + "' in its action window\n";
        }

        string Do(string[] a)
        {
            if (a.Length < 2) return "error: do PART NAME\n";
            Part p = FindPart(a[0], out string err);
            if (p == null) return err;
            string want = string.Join(" ", a, 1, a.Length - 1);
            // Module by module, events are searched before actions, so an event and an action of
            // one name on a module run the event.
            foreach (PartModule m in p.Modules)
            {
                BaseEvent e = m.Events.FirstOrDefault(x => Named(x.guiName, x.name, want));
                if (e != null)
                {
                    string was = Plain(e.guiName);
                    e.Invoke();
                    Host.Frame();
                    // Reports the caption change when the event renames itself, as a toggle does.
                    return "did " + Label(p) + " " + was + (Plain(e.guiName) != was ? " (now reads: " + Plain(e.guiName) + ")" : "") + "\n";
                }
                BaseAction act = m.Actions.FirstOrDefault(x => Named(x.guiName, x.name, want));
                if (act != null)
                {
                    // Actions run with a default action parameter.
                    act.Invoke(new KSPActionParam());
                    Host.Frame();
                    return "did " + Label(p) + " action " + act.guiName + "\n";
                }
            }
            return "error: " + Label(p) + " has no event or action '" + want + "'\n";
        }

        Vessel FindVessel(string spec, out string error)
        {
            error = null;
            // "active" gives the active vessel; an exact vessel name, case-insensitive, comes
            // before part lookup, and of several vessels with that name the first wins.
            if (string.Equals(spec, "active", StringComparison.OrdinalIgnoreCase)) return FlightGlobals.ActiveVessel;
            List<Vessel> named = FlightGlobals.Vessels.Where(v => string.Equals(v.vesselName, spec, StringComparison.OrdinalIgnoreCase)).ToList();
            if (named.Count > 0) return named[0];
            // Otherwise the text is a part spec and its vessel is used.
            Part p = FindPart(spec, out error);
            if (p == null) error = "error: no vessel or part '" + spec + "' (vessels: " + string.Join(", ", FlightGlobals.Vessels.Select(v => v.vesselName).Distinct()) + ")\n";
            else if (p.vessel == null) error = "error: " + spec + " is on no vessel\n";
            return p != null ? p.vessel : null;
        }

        string Place(string[] a)
        {
            // The last two words are altitude and vertical speed, so the vessel spec before them
            // may hold spaces, as in "LF-10 Site Truck".
            if (a.Length < 3 || !double.TryParse(a[a.Length - 2], NumberStyles.Float, Inv, out double alt) || !double.TryParse(a[a.Length - 1], NumberStyles.Float, Inv, out double vs))
                return "error: place VESSEL ALT VSPEED\n";
            string spec = string.Join(" ", a, 0, a.Length - 2);
            Vessel v = FindVessel(spec, out string err);
            if (v == null) return err ?? "error: no vessel " + spec + "\n";
            double lat = v.latitude, lon = v.longitude, ground = Body.TerrainAltitude(lat, lon, false);
            Vector3d up = Up(lat, lon);
            // Only the height changes: the vessel stays over its latitude and longitude at ALT
            // metres above the ground there.
            v.SetPosition(Body.GetWorldSurfacePosition(lat, lon, ground + alt), true);
            // The vertical part of the velocity is replaced and the horizontal part kept: (10, 5,
            // 0) with up (0, 1, 0) and VSPEED −2 becomes (10, −2, 0).
            v.velocity = v.velocity - up * Vector3d.Dot(v.velocity, up) + up * vs;
            // Above the ground or moving vertically is flying; at rest on the ground it is
            // splashed where the terrain is below sea level, otherwise landed.
            v.situation = alt > 0 || vs != 0 ? Vessel.Situations.FLYING : Body.TerrainAltitude(lat, lon, true) < 0 ? Vessel.Situations.SPLASHED : Vessel.Situations.LANDED;
            v.UpdateState();
            return string.Format(Inv, "placed {0} at {1:F0} m above the ground (altitude {2:F0} m), vertical speed {3:F1} m/s\n", v.vesselName, alt, v.altitude, v.verticalSpeed);
        }

        /// <summary>The last frame's windows, each part's action-window entries, and the messages and log since the last show.</summary>
        string Show()
        {
            var o = new StringBuilder();
            Vessel av = FlightGlobals.ActiveVessel;
            o.AppendFormat(Inv, "UT {0:F2}  stage {1}  active {2}\n", Planetarium.GetUniversalTime(), StageManager.CurrentStage, av != null ? av.vesselName : "none");
            o.Append("-- windows --\n");
            // The rows the windows drew in the last frame.
            foreach (string r in Host.GuiRows) o.Append(r).Append('\n');
            o.Append("-- parts --\n");
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                o.AppendFormat(Inv, "{0} ({1}, {2:F0} m, {3:F0} m/s{4})\n", v.vesselName, v.situation, v.altitude, v.srfSpeed, v.loaded ? "" : ", unloaded");
                // Parts come from Parts, in creation order, grouped under their vessels; destroyed
                // parts are listed separately below.
                foreach (Part p in Parts.Where(q => q != null && q.vessel == v))
                {
                    o.Append("  ").Append(Label(p)).Append(": ").Append(Plain(p.partInfo != null ? p.partInfo.title : p.name)).Append('\n');
                    if (p.Modules.Count > 0) o.Append("    modules: ").Append(string.Join(", ", p.Modules.Select(m => m.GetType().Name))).Append('\n');
                    // Names of model transforms turned off, such as parts of a model a plug-in
                    // hid.
                    string hidden = string.Join(", ", p.GetComponentsInChildren<Transform>(true).Where(t => !t.gameObject.activeSelf).Select(t => t.name).Distinct());
                    if (hidden.Length > 0) o.Append("    model hidden: ").Append(hidden).Append('\n');
                    if (p.forces.Count > 0) o.AppendFormat(Inv, "    pushed: {0} steps, peak {1:F1} kN\n", p.forces.Count, p.forces.Max(f => f.magnitude));
                    // The flux times the fixed step, as kJ for one step.
                    if (p.thermalFlux > 0) o.AppendFormat(Inv, "    heated: {0:F1} kJ\n", p.thermalFlux * TimeWarp.fixedDeltaTime);
                    foreach (PartModule m in p.Modules)
                    {
                        // Only fields shown in flight, each marked when its control is disabled;
                        // events visible in flight appear in brackets.
                        foreach (BaseField f in m.Fields.Where(f => f.guiActive))
                            o.Append("    ").Append(Plain(f.guiName)).Append(": ").Append(Plain(Format(f, m)))
                                .Append(f.uiControlFlight != null && !f.uiControlFlight.controlEnabled ? " (locked)" : "").Append('\n');
                        foreach (BaseEvent e in m.Events.Where(e => e.guiActive)) o.Append("    [").Append(Plain(e.guiName)).Append("]\n");
                    }
                }
            }
            // Entries of Parts that compare equal to null have been destroyed; they keep their
            // labels, marked when they exploded.
            string gone = string.Join(", ", Parts.Where(q => q == null).Select(q => Label(q) + (q.exploded ? " (blown up)" : "")));
            if (gone.Length > 0) o.Append("destroyed: ").Append(gone).Append('\n');
            o.Append("-- scene --\n");
            o.Append("buildings: ").Append(string.Join(", ", Object.FindObjectsOfType<DestructibleBuilding>().Select(b => b.name + (b.IsIntact ? " intact" : " demolished")))).Append('\n');
            FlightCamera fc = FlightCamera.fetch;
            if (fc != null)
                o.AppendFormat(Inv, "camera: on {0}, {1:F0} m, pitch {2:F2}, shake {3:F2} deg\n", fc.Target != null ? fc.Target.name : "nothing", fc.Distance, fc.camPitch,
                    Vector3.Angle(fc.mainCamera.renderedRotation * Vector3.forward, fc.mainCamera.transform.forward));
            string lights = string.Join(", ", Object.FindObjectsOfType<Light>().Where(l => l.enabled && l.intensity > 0).Select(l => l.name + " " + l.intensity.ToString("F2", Inv)));
            if (lights.Length > 0) o.Append("lights: ").Append(lights).Append('\n');
            string sound = string.Join(", ", Object.FindObjectsOfType<AudioSource>().Where(x => x.isPlaying).Select(x => (x.clip != null ? x.clip.name : x.name) + " " + x.volume.ToString("F2", Inv)));
            if (sound.Length > 0) o.Append("sound: ").Append(sound).Append('\n');
            ParticleSystem[] ps = Object.FindObjectsOfType<ParticleSystem>().Where(x => x.particleCount > 0).ToArray();
            if (ps.Length > 0) o.AppendFormat(Inv, "particles: {0} in {1} systems\n", ps.Sum(x => x.particleCount), ps.Length);
            o.Append("-- messages --\n");
            // Messages and log lines since the last show; the counters advance so each appears
            // once.
            for (; shownMsgs < ScreenMessages.Posted.Count; shownMsgs++) o.Append("MSG ").Append(Plain(ScreenMessages.Posted[shownMsgs])).Append('\n');
            for (; shownLog < Host.Log.Count; shownLog++) o.Append("LOG ").Append(Host.Log[shownLog]).Append('\n');
            return o.ToString();
        }
    }
}
