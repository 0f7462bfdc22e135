// Stand-in for KSP (not KSP's code): the world (bodies, vessels, orbits, flight globals, time, camera), written from the plug-ins' callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A body: a sphere turning at its rotation period. The world frame is body-fixed, centred on
/// <see cref="position"/>, north pole along +Y; (lat, lon, alt) is at
/// (R+alt)·(cos lat cos lon, sin lat, cos lat sin lon).
/// </summary>
public class CelestialBody : MonoBehaviour
{
    public string bodyName = "Earth";
    public double Radius = 6371000.0, gravParameter = 3.986004418e14, rotationPeriod = 86164.0905;
    public bool rotates = true, ocean = true, atmosphere = true, atmosphereContainsOxygen = true;
    public double atmosphereDepth = 140000.0, atmospherePressureSeaLevel = 101.325;
    public Vector3d angularVelocity;
    public PQS pqsController;
    /// <summary>Host side: terrain height above sea level at (lat, lon) in degrees; null is 0 everywhere.</summary>
    public Func<double, double, double> terrain;
    const double ScaleHeight = 7000.0, GasR = 287.058;
    // Temperature profile (altitude m, K), linear between points.
    static readonly double[] TempAlt = { 0, 11000, 20000, 32000, 47000, 51000, 71000, 86000 };
    static readonly double[] TempK = { 288.15, 216.65, 216.65, 228.65, 270.65, 270.65, 214.65, 186.87 };

    public Vector3d position => transform.position;

    void Awake()
    {
        Refresh();
        pqsController = gameObject.AddComponent<PQS>();
        FlightGlobals.Register(this);
    }

    void FixedUpdate() => Refresh();

    /// <summary>Sets angularVelocity from rotates and rotationPeriod (ω×r points east).</summary>
    internal void Refresh()
    {
        angularVelocity = rotates && rotationPeriod > 0 ? new Vector3d(0, -2 * Math.PI / rotationPeriod, 0) : new Vector3d(0, 0, 0);
    }

    public double GetLatitude(Vector3d pos, bool isRadial = false)
    {
        Vector3d r = isRadial ? pos : pos - position;
        double m = r.magnitude;
        return m > 0 ? Math.Asin(Math.Max(-1, Math.Min(1, r.y / m))) * 180 / Math.PI : 0;
    }

    public double GetLongitude(Vector3d pos, bool isRadial = false)
    {
        Vector3d r = isRadial ? pos : pos - position;
        return Math.Atan2(r.z, r.x) * 180 / Math.PI;
    }

    public double GetAltitude(Vector3d worldPos) => (worldPos - position).magnitude - Radius;

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180, r = Radius + alt;
        return position + new Vector3d(r * Math.Cos(la) * Math.Cos(lo), r * Math.Sin(la), r * Math.Cos(la) * Math.Sin(lo));
    }

    /// <summary>Terrain height above sea level; over the ocean 0 unless allowNegative.</summary>
    public double TerrainAltitude(double latitude, double longitude, bool allowNegative = false)
    {
        double h = terrain != null ? terrain(latitude, longitude) : 0;
        return ocean && !allowNegative && h < 0 ? 0 : h;
    }

    /// <summary>Static pressure in kPa: p0·exp(−alt/H), 0 above the atmosphere.</summary>
    public double GetPressure(double altitude)
    {
        if (!atmosphere || altitude >= atmosphereDepth) return 0;
        // KSP reads static pressure from each body's pressure curve, but this stub uses a fixed
        // exponential with a 7000 m scale height and clamps altitudes below −2000 m to −2000 m
        // before the exponent.
        return atmospherePressureSeaLevel * Math.Exp(-Math.Max(altitude, -2000) / ScaleHeight);
    }

    public double GetTemperature(double altitude)
    {
        if (!atmosphere) return 0;
        if (altitude <= TempAlt[0]) return TempK[0];
        for (int i = 1; i < TempAlt.Length; i++)
            if (altitude < TempAlt[i])
                return TempK[i - 1] + (TempK[i] - TempK[i - 1]) * (altitude - TempAlt[i - 1]) / (TempAlt[i] - TempAlt[i - 1]);
        return TempK[TempK.Length - 1];
    }

    /// <summary>Density in kg/m³ from pressure in kPa and temperature in K.</summary>
    public double GetDensity(double pressure, double temperature) => temperature > 0 ? pressure * 1000 / (GasR * temperature) : 0;

    public virtual double GetFullTemperature(double altitude, double atmoSunBasedTempOffset) => GetTemperature(altitude) + atmoSunBasedTempOffset;

    public virtual void GetAtmoThermalStats(bool getBodyFlux, CelestialBody sunBody, Vector3d sunVector, double sunDot, Vector3d upAxis, double altitude,
        ref double atmosphereTemperatureOffset, ref double bodyEmissiveFlux, ref double bodyAlbedoFlux)
    {
        // KSP works out the sun- and body-based temperature offset and the emissive and albedo
        // fluxes here, but this stub sets all three to 0 whatever the arguments.
        atmosphereTemperatureOffset = 0;
        bodyEmissiveFlux = 0;
        bodyAlbedoFlux = 0;
    }
}

public class PQS : MonoBehaviour
{
}

public enum VesselType
{
    Debris, SpaceObject, Probe, Ship
}

/// <summary>Load and pack distances per situation.</summary>
public class VesselRanges
{
    public class Situation
    {
        public float load, unload, pack, unpack;
        public Situation(float load, float unload, float pack, float unpack)
        {
            this.load = load; this.unload = unload; this.pack = pack; this.unpack = unpack;
        }
    }

    public Situation flying = new Situation(2250, 22500, 25000, 2000);
    public Situation subOrbital = new Situation(2250, 15000, 10000, 200);
    public Situation orbit = new Situation(2250, 15000, 10000, 200);
    public Situation escaping = new Situation(2250, 15000, 10000, 200);
}

public class VesselPrecalculate : MonoBehaviour
{
    public bool isEasingGravity { get; set; }
}

public class VesselAutopilot
{
    public enum AutopilotMode { StabilityAssist }

    public class VesselSAS
    {
        public Quaternion lockedRotation;
        public void LockRotation(Quaternion rotation) => lockedRotation = rotation;
    }

    public AutopilotMode Mode { get; private set; }
    public VesselSAS SAS { get; } = new VesselSAS();
    /// <summary>
    /// KSP's SetMode returns false when the vessel cannot use the requested mode, but this stub
    /// takes every mode and always returns true.
    /// </summary>
    public bool SetMode(AutopilotMode mode)
    {
        Mode = mode;
        return true;
    }
}

public class ActionGroupList
{
    readonly Dictionary<KSPActionGroup, bool> groups = new Dictionary<KSPActionGroup, bool>();
    public bool this[KSPActionGroup group]
    {
        get => groups.TryGetValue(group, out bool on) && on;
        set => groups[group] = value;
    }
    public void SetGroup(KSPActionGroup group, bool active) => groups[group] = active;
}

public class FlightCtrlState
{
    public float mainThrottle, pitch, yaw, roll, X, Y, Z;
}

public delegate void FlightInputCallback(FlightCtrlState st);

public class FlightInputHandler : MonoBehaviour
{
    public static FlightCtrlState state = new FlightCtrlState();
}

/// <summary>
/// Two-body conic of a vessel around its body, from its state at an epoch. pos and vel are
/// relative to the body in KSP's swapped frame (world.xzy).
/// </summary>
public class Orbit
{
    public double altitude;
    public Vector3d pos, vel;
    double mu, epoch;
    Vector3d r0, v0;
    internal double energy, periapsisR;

    internal void Update(double gm, double radius, Vector3d r, Vector3d v, double ut)
    {
        mu = gm; epoch = ut; r0 = r; v0 = v;
        double rm = r.magnitude;
        altitude = rm - radius;
        pos = Swap(r);
        vel = Swap(v);
        energy = rm > 0 ? v.sqrMagnitude / 2 - mu / rm : 0;
        if (mu > 0 && rm > 0)
        {
            Vector3d h = Vector3d.Cross(r, v);
            double ecc = (Vector3d.Cross(v, h) / mu - r / rm).magnitude;
            periapsisR = h.sqrMagnitude / mu / (1 + ecc);
        }
    }

    /// <summary>Orbital velocity at UT along the conic, in the swapped frame.</summary>
    public Vector3d getOrbitalVelocityAtUT(double UT)
    {
        Propagate(UT - epoch, out _, out Vector3d v);
        return Swap(v);
    }

    static Vector3d Swap(Vector3d a) => new Vector3d(a.x, a.z, a.y);

    /// <summary>Universal-variable Kepler propagation (elliptic, parabolic and hyperbolic).</summary>
    void Propagate(double dt, out Vector3d r, out Vector3d v)
    {
        r = r0; v = v0;
        double r0m = r0.magnitude;
        if (mu <= 0 || r0m <= 0 || dt == 0) return;
        double sq = Math.Sqrt(mu), rv = Vector3d.Dot(r0, v0), alpha = 2 / r0m - v0.sqrMagnitude / mu;
        if (alpha > 1e-12)
        {
            double period = 2 * Math.PI / Math.Sqrt(mu * alpha * alpha * alpha);
            dt -= period * Math.Floor(dt / period);
        }
        double x;
        if (alpha > 1e-12) x = sq * alpha * dt;
        else if (alpha < -1e-12)
        {
            double a = 1 / alpha, s = Math.Sign(dt);
            double arg = -2 * mu * alpha * dt / (rv + s * Math.Sqrt(-mu * a) * (1 - r0m * alpha));
            x = arg > 0 ? s * Math.Sqrt(-a) * Math.Log(arg) : sq * dt / r0m;
        }
        else x = sq * dt / r0m;
        double C = 0.5, S = 1.0 / 6, z = 0;
        for (int i = 0; i < 100; i++)
        {
            z = alpha * x * x;
            Stumpff(z, out C, out S);
            double F = rv / sq * x * x * C + (1 - alpha * r0m) * x * x * x * S + r0m * x - sq * dt;
            double dF = rv / sq * x * (1 - z * S) + (1 - alpha * r0m) * x * x * C + r0m;
            double step = F / dF;
            if (double.IsNaN(step) || double.IsInfinity(step)) return;
            x -= step;
            if (Math.Abs(step) <= 1e-10 * Math.Max(1, Math.Abs(x))) break;
        }
        z = alpha * x * x;
        Stumpff(z, out C, out S);
        double f = 1 - x * x / r0m * C, g = dt - x * x * x * S / sq;
        Vector3d rn = r0 * f + v0 * g;
        double rm = rn.magnitude;
        double fd = sq / (rm * r0m) * x * (z * S - 1), gd = 1 - x * x / rm * C;
        Vector3d vn = r0 * fd + v0 * gd;
        if (double.IsNaN(vn.x) || double.IsNaN(rn.x)) return;
        r = rn; v = vn;
    }

    static void Stumpff(double z, out double C, out double S)
    {
        if (Math.Abs(z) < 1e-6) { C = 0.5 - z / 24; S = 1.0 / 6 - z / 120; }
        else if (z > 0) { double s = Math.Sqrt(z); C = (1 - Math.Cos(s)) / z; S = (s - Math.Sin(s)) / (s * s * s); }
        else { double s = Math.Sqrt(Math.Min(-z, 490000)); C = (Math.Cosh(s) - 1) / -z; S = (Math.Sinh(s) - s) / (s * s * s); }
    }
}

/// <summary>
/// A craft: its parts, position and surface velocity in the body-fixed world frame, control
/// state, and the values KSP derives from them (recomputed each fixed step and by UpdateState).
/// </summary>
public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }
    public enum State { ACTIVE, DEAD }
    static uint lastPid;

    public string vesselName;
    public VesselType vesselType = VesselType.Ship;
    public Guid id = Guid.NewGuid();
    public uint persistentId = ++lastPid;
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public bool loaded = true, packed;
    public Situations situation = Situations.FLYING;
    public State state = State.ACTIVE;
    public FlightCtrlState ctrlState = new FlightCtrlState();
    public FlightInputCallback OnFlyByWire;
    public VesselRanges vesselRanges = new VesselRanges();
    public VesselPrecalculate precalc;
    /// <summary>Host side: velocity over the ground (body-fixed frame), m/s; moves the vessel unless landed.</summary>
    public Vector3d velocity;
    public double latitude, longitude, altitude, terrainAltitude, radarAltitude, verticalSpeed, horizontalSrfSpeed, srfSpeed;
    public double mach, atmDensity, atmosphericTemperature, dynamicPressurekPa, totalMass;
    public Vector3d srf_velocity, obt_velocity, CoMD, angularVelocityD;
    public Vector3 CoM, MOI;
    Vector3d pos;
    Vector3 placed;

    public ActionGroupList ActionGroups { get; } = new ActionGroupList();
    public VesselAutopilot Autopilot { get; } = new VesselAutopilot();
    public CelestialBody mainBody { get; private set; }
    public Orbit orbit { get; } = new Orbit();
    public bool LandedOrSplashed => situation == Situations.LANDED || situation == Situations.SPLASHED || situation == Situations.PRELAUNCH;
    public Transform ReferenceTransform => rootPart != null ? rootPart.transform : transform;

    void Awake()
    {
        precalc = gameObject.AddComponent<VesselPrecalculate>();
        FlightGlobals.Register(this);
    }

    /// <summary>
    /// Host side: a vessel of root and all its descendants, the root placed at position with the
    /// others at their offsets from it, registered as loaded.
    /// </summary>
    public static Vessel Create(string name, Part root, CelestialBody body, Vector3d position, Vector3d velocity, Situations situation)
    {
        var list = new List<Part>();
        Collect(root, list);
        Transform rt = root.transform, par = rt.parent;
        Quaternion rootRot = rt.rotation, invLocal = Quaternion.Inverse(rt.localRotation), invWorld = Quaternion.Inverse(rootRot);
        var offs = new Vector3[list.Count];
        var rots = new Quaternion[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
            Transform t = list[i].transform;
            if (t.parent == par) { offs[i] = invLocal * (t.localPosition - rt.localPosition); rots[i] = invLocal * t.localRotation; }
            else { offs[i] = invWorld * (t.position - rt.position); rots[i] = invWorld * t.rotation; }
        }
        var v = new GameObject(name).AddComponent<Vessel>();
        v.vesselName = name;
        v.mainBody = body != null ? body : FlightGlobals.currentMainBody;
        v.velocity = velocity;
        v.situation = situation;
        v.rootPart = root;
        v.transform.rotation = rootRot;
        v.Place(position);
        for (int i = 0; i < list.Count; i++)
        {
            Part p = list[i];
            if (p.vessel != null && p.vessel != v) p.vessel.parts.Remove(p);
            p.vessel = v;
            v.parts.Add(p);
            p.transform.SetParent(v.transform, false);
            p.transform.localPosition = offs[i];
            p.transform.localRotation = rots[i];
        }
        v.UpdateState();
        return v;
    }

    static void Collect(Part p, List<Part> list)
    {
        list.Add(p);
        if (p.children != null) foreach (Part c in p.children) if (c != null) Collect(c, list);
    }

    void Place(Vector3d p)
    {
        pos = p;
        transform.position = p;
        placed = transform.position;
    }

    /// <summary>Takes the transform's position when something else moved it.</summary>
    void Sync()
    {
        Vector3 t = transform.position;
        if (t.x != placed.x || t.y != placed.y || t.z != placed.z) { pos = t; placed = t; }
    }

    /// <summary>The root part's world position in double precision.</summary>
    Vector3d RootPos()
    {
        if (rootPart == null) return pos;
        Transform rt = rootPart.transform;
        return rt.parent == transform ? pos + (Vector3d)(transform.rotation * rt.localPosition) : (Vector3d)rt.position;
    }

    /// <summary>Offset of a part from the root, in the reference (root part) frame.</summary>
    Vector3 Rel(Part p)
    {
        Transform rt = ReferenceTransform, t = p.transform;
        if (rootPart != null && t.parent == rt.parent) return Quaternion.Inverse(rt.localRotation) * (t.localPosition - rt.localPosition);
        return Quaternion.Inverse(rt.rotation) * (t.position - rt.position);
    }

    void FixedUpdate()
    {
        if (state == State.DEAD) return;
        Sync();
        FlightCtrlState s = ctrlState;
        s.pitch = s.yaw = s.roll = s.X = s.Y = s.Z = 0f;
        if (FlightInputHandler.state != null && this == FlightGlobals.ActiveVessel) s.mainThrottle = FlightInputHandler.state.mainThrottle;
        OnFlyByWire?.Invoke(s);
        double dt = TimeWarp.fixedDeltaTime;
        double atm = mainBody != null ? mainBody.GetPressure(altitude) / 101.325 : 0;
        foreach (Part p in parts.ToArray())
        {
            if (p == null) continue;
            foreach (ModuleEngines e in p.FindModulesImplementing<ModuleEngines>()) e.Step(s.mainThrottle, atm, dt);
            foreach (ModuleRCS r in p.FindModulesImplementing<ModuleRCS>()) r.Step(this);
            foreach (ModuleGimbal g in p.FindModulesImplementing<ModuleGimbal>()) g.Step(s);
        }
        if (!LandedOrSplashed) Place(pos + velocity * dt);
        UpdateState();
    }

    /// <summary>Host side: recomputes the derived state from position, velocity and parts.</summary>
    public void UpdateState()
    {
        Sync();
        CoMD = pos;
        CoM = pos;
        totalMass = GetTotalMass();
        Transform rt = ReferenceTransform;
        double ix = 0, iy = 0, iz = 0;
        foreach (Part p in parts)
        {
            if (p == null) continue;
            double m = p.mass + p.GetResourceMass();
            Vector3 l = Rel(p);
            ix += m * (l.y * l.y + l.z * l.z + 0.5);
            iy += m * (l.x * l.x + l.z * l.z + 0.5);
            iz += m * (l.x * l.x + l.y * l.y + 0.5);
        }
        MOI = new Vector3((float)ix, (float)iy, (float)iz);
        Rigidbody rb = rootPart != null ? rootPart.Rigidbody : null;
        angularVelocityD = rb != null ? (Vector3d)(Quaternion.Inverse(rt.rotation) * rb.angularVelocity) : new Vector3d(0, 0, 0);
        CelestialBody b = mainBody;
        if (b == null) return;
        b.Refresh();
        Vector3d r = pos - b.position, up = r.normalized;
        latitude = b.GetLatitude(r, true);
        longitude = b.GetLongitude(r, true);
        altitude = r.magnitude - b.Radius;
        terrainAltitude = b.TerrainAltitude(latitude, longitude, true);
        radarAltitude = altitude - (b.ocean ? Math.Max(0, terrainAltitude) : terrainAltitude);
        srf_velocity = velocity;
        srfSpeed = velocity.magnitude;
        verticalSpeed = Vector3d.Dot(velocity, up);
        horizontalSrfSpeed = Math.Sqrt(Math.Max(0, srfSpeed * srfSpeed - verticalSpeed * verticalSpeed));
        obt_velocity = velocity + Vector3d.Cross(b.angularVelocity, r);
        double pk = b.GetPressure(altitude);
        atmosphericTemperature = pk > 0 ? b.GetTemperature(altitude) : 0;
        atmDensity = pk > 0 ? b.GetDensity(pk, atmosphericTemperature) : 0;
        mach = atmosphericTemperature > 0 ? srfSpeed / Math.Sqrt(1.4 * 287.058 * atmosphericTemperature) : 0;
        dynamicPressurekPa = 0.5 * atmDensity * srfSpeed * srfSpeed / 1000;
        orbit.Update(b.gravParameter, b.Radius, r, obt_velocity, Planetarium.GetUniversalTime());
        if (!LandedOrSplashed && situation != Situations.DOCKED)
        {
            double top = b.Radius + (b.atmosphere ? b.atmosphereDepth : 0);
            situation = b.atmosphere && altitude < b.atmosphereDepth ? Situations.FLYING
                : orbit.energy >= 0 ? Situations.ESCAPING
                : orbit.periapsisR > top ? Situations.ORBITING : Situations.SUB_ORBITAL;
        }
    }

    /// <summary>Parts' dry mass plus their resources, tonnes.</summary>
    public float GetTotalMass()
    {
        double m = 0;
        foreach (Part p in parts) if (p != null) m += p.mass + p.GetResourceMass();
        return (float)m;
    }

    public Vector3d GetWorldPos3D()
    {
        Sync();
        return pos;
    }

    /// <summary>Moves the vessel so its root part is at position.</summary>
    public void SetPosition(Vector3d position, bool usePristineCoords)
    {
        Sync();
        Place(pos + (position - RootPos()));
        UpdateState();
    }

    /// <summary>Turns the vessel so its root part has rotation, the root part staying where it is.</summary>
    public void SetRotation(Quaternion rotation, bool setPos)
    {
        Sync();
        Vector3d before = RootPos();
        transform.rotation = rootPart != null && rootPart.transform.parent == transform
            ? rotation * Quaternion.Inverse(rootPart.transform.localRotation) : rotation;
        Place(pos + (before - RootPos()));
    }

    /// <summary>
    /// KSP keeps the vessel from building up g-forces for the given number of frames, but here the
    /// call does nothing.
    /// </summary>
    public void IgnoreGForces(int frames) { }

    /// <summary>Kills its parts, unregisters and destroys it.</summary>
    public void Die()
    {
        if (state == State.DEAD) return;
        state = State.DEAD;
        foreach (Part p in parts.ToArray()) if (p != null) p.Die();
        parts.Clear();
        FlightGlobals.Unregister(this);
        if (this != null) Destroy(gameObject);
    }
}

/// <summary>The flight scene's lists: bodies, vessels, the active vessel. Destroyed entries drop out when read.</summary>
public class FlightGlobals : MonoBehaviour
{
    static readonly List<Vessel> vessels = new List<Vessel>(), vesselsLoaded = new List<Vessel>();
    static readonly List<CelestialBody> bodies = new List<CelestialBody>();
    static Vessel active;
    public static CelestialBody currentMainBody;

    public static List<Vessel> Vessels { get { vessels.RemoveAll(v => v == null); return vessels; } }
    public static List<Vessel> VesselsLoaded
    {
        get
        {
            vesselsLoaded.Clear();
            vesselsLoaded.AddRange(Vessels.FindAll(v => v.loaded));
            return vesselsLoaded;
        }
    }
    public static List<CelestialBody> Bodies { get { bodies.RemoveAll(b => b == null); return bodies; } }
    public static Vessel ActiveVessel => active != null ? active : null;
    /// <summary>
    /// This stub always gives true, whereas KSP's value depends on whether the active vessel is
    /// below the body's rotating-frame threshold altitude.
    /// </summary>
    public static bool RefFrameIsRotating => true;

    internal static void Register(CelestialBody b)
    {
        if (!bodies.Contains(b)) bodies.Add(b);
        if (currentMainBody == null) currentMainBody = b;
    }

    internal static void Register(Vessel v)
    {
        if (!vessels.Contains(v)) vessels.Add(v);
    }

    internal static void Unregister(Vessel v)
    {
        vessels.Remove(v);
        if (ReferenceEquals(active, v)) active = null;
    }

    /// <summary>Host side: makes v the active vessel (the camera follows it).</summary>
    public static void SetActiveVessel(Vessel v)
    {
        active = v;
        if (v == null) return;
        if (v.mainBody != null) currentMainBody = v.mainBody;
        if (FlightCamera.fetch != null) FlightCamera.fetch.SetTargetVessel(v);
    }

    public static bool ForceSetActiveVessel(Vessel v)
    {
        SetActiveVessel(v);
        return true;
    }

    /// <summary>Gravity of the current main body at a world position, m/s².</summary>
    public static Vector3d getGeeForceAtPosition(Vector3d pos)
    {
        CelestialBody b = currentMainBody;
        if (b == null) return new Vector3d(0, 0, 0);
        Vector3d r = pos - b.position;
        double m = r.magnitude;
        return m > 0 ? r * (-b.gravParameter / (m * m * m)) : new Vector3d(0, 0, 0);
    }

    public static double getStaticPressure(double altitude, CelestialBody body) => body != null ? body.GetPressure(altitude) : 0;
}

/// <summary>Universal time: each fixed step of the instance adds TimeWarp.fixedDeltaTime.</summary>
public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch;
    public CelestialBody Sun;
    static double ut;

    void Awake() => fetch = this;
    void FixedUpdate() { if (fetch == this) ut += TimeWarp.fixedDeltaTime; }
    public static double GetUniversalTime() => ut;
}

public class PlanetariumCamera : MonoBehaviour
{
    static UnityEngine.Camera cam;
    public static UnityEngine.Camera Camera
    {
        get
        {
            if (cam == null) cam = new GameObject("PlanetariumCamera").AddComponent<UnityEngine.Camera>();
            return cam;
        }
    }
}

/// <summary>Warp rate and mode; the rate is stored only (time runs at 0.02 s per fixed step).</summary>
public class TimeWarp : MonoBehaviour
{
    public enum Modes { HIGH, LOW }
    public static TimeWarp fetch;
    public Modes Mode = Modes.HIGH;
    public float[] warpRates = { 1, 5, 10, 50, 100, 1000, 10000, 100000 };
    public float[] physicsWarpRates = { 1, 2, 3, 4 };
    static int index;

    void Awake()
    {
        fetch = this;
        index = 0;
    }

    /// <summary>The player's warp keys, as the game reads them: '.' faster, ',' slower; with Alt held, physics warp.</summary>
    void Update()
    {
        bool up = Input.GetKeyDown(KeyCode.Period);
        if (!up && !Input.GetKeyDown(KeyCode.Comma)) return;
        Modes m = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ? Modes.LOW : Modes.HIGH;
        if (m != Mode) { Mode = m; index = 0; }
        SetRate(index + (up ? 1 : -1), false);
    }

    static float[] Rates => fetch == null ? new float[] { 1 } : fetch.Mode == Modes.LOW ? fetch.physicsWarpRates : fetch.warpRates;
    public static Modes WarpMode => fetch != null ? fetch.Mode : Modes.HIGH;
    public static int CurrentRateIndex => index;
    public static float CurrentRate { get { float[] r = Rates; return r[Math.Min(index, r.Length - 1)]; } }
    public static float fixedDeltaTime => Time.fixedDeltaTime;

    public static void SetRate(int rateIdx, bool instant, bool postScreenMessage = true)
    {
        // Only the index is kept, clamped to the current mode's table. KSP checks the altitude
        // limits that forbid a rate, and it eases into the new rate unless instant is set. Here
        // instant and postScreenMessage are ignored, and no rate is ever refused.
        index = Math.Max(0, Math.Min(rateIdx, Rates.Length - 1));
    }
}

public class FlightDriver : MonoBehaviour
{
    public static bool Pause { get; set; }
}

/// <summary>
/// The flight camera: follows its target at Distance, pitched camPitch (radians) over the local
/// horizontal, looking north; placed when set and in each LateUpdate.
/// </summary>
public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
    public float camPitch = 0.3f, minPitch = -1.5f, maxPitch = 1.5f, maxDistance = 150000f, maxDistOnDestroy = 100f;
    float distance = 50f;
    Transform target;

    public float Distance => distance;
    public Transform Target => target;

    void Awake()
    {
        fetch = this;
        // As in the game, the main flight camera is the child "Camera 00".
        mainCamera = new GameObject("Camera 00").AddComponent<Camera>();
        mainCamera.transform.SetParent(transform, false);
    }

    public void SetDistanceImmediate(float dist)
    {
        distance = Math.Max(1f, Math.Min(dist, maxDistance));
        Place();
    }

    public void SetTargetNone() => target = null;
    public void SetTargetTransform(Transform t) { target = t; Place(); }
    public void SetTargetVessel(Vessel v) { target = v != null ? v.transform : null; Place(); }

    void LateUpdate() => Place();

    void Place()
    {
        if (target == null) return;
        Vector3 at = target.position;
        CelestialBody b = FlightGlobals.currentMainBody;
        Vector3 up = b != null ? (Vector3)((Vector3d)at - b.position).normalized : Vector3.up;
        if (up.sqrMagnitude < 0.5f) up = Vector3.up;
        Vector3 north = Vector3.ProjectOnPlane(Vector3.up, up);
        if (north.sqrMagnitude < 1e-6f) north = Vector3.ProjectOnPlane(Vector3.forward, up);
        north = north.normalized;
        float p = Math.Max(minPitch, Math.Min(maxPitch, camPitch));
        Vector3 eye = at - north * (distance * (float)Math.Cos(p)) + up * (distance * (float)Math.Sin(p));
        transform.SetPositionAndRotation(eye, Quaternion.LookRotation(at - eye, up));
    }
}

public class MapView : MonoBehaviour
{
    public static bool MapIsEnabled { get; private set; }
    public static void EnterMapView() => MapIsEnabled = true;
    public static void ExitMapView() => MapIsEnabled = false;
}

/// <summary>Scaled space: the local world shrunk 6000 times.</summary>
public class ScaledSpace : MonoBehaviour
{
    const double ScaleFactor = 6000.0;
    public static Vector3d LocalToScaledSpace(Vector3d localSpace) => localSpace / ScaleFactor;
    public static Vector3d ScaledToLocalSpace(Vector3d scaledSpace) => scaledSpace * ScaleFactor;
}

public class SpaceCenter : MonoBehaviour
{
    public static SpaceCenter Instance;
    /// <summary>Settable by the host.</summary>
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    void Awake() => Instance = this;
}

public class DestructibleBuilding : MonoBehaviour
{
    public bool IsIntact { get; private set; } = true;
    public void Demolish() => IsIntact = false;
}
