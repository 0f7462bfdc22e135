// Stand-in for KSP (not KSP's code): engine, RCS, gimbal and decoupler part modules, propellants, FloatCurve and staging, written from the plug-ins' callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>A key/value curve loaded from `key = time value` lines; Evaluate interpolates linearly, clamped at the ends.</summary>
public class FloatCurve
{
    readonly List<KeyValuePair<float, float>> keys = new List<KeyValuePair<float, float>>();

    public void Add(float time, float value)
    {
        keys.Add(new KeyValuePair<float, float>(time, value));
        keys.Sort((a, b) => a.Key.CompareTo(b.Key));
    }

    public void Load(ConfigNode node)
    {
        foreach (string k in node.GetValues("key"))
        {
            string[] f = k.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length >= 2 && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float t)
                && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                Add(t, v);
        }
    }

    public float Evaluate(float time)
    {
        if (keys.Count == 0) return 0f;
        if (time <= keys[0].Key) return keys[0].Value;
        for (int i = 1; i < keys.Count; i++)
        {
            if (time >= keys[i].Key) continue;
            KeyValuePair<float, float> a = keys[i - 1], b = keys[i];
            return a.Value + (b.Value - a.Value) * (time - a.Key) / (b.Key - a.Key);
        }
        return keys[keys.Count - 1].Value;
    }
}

public class Propellant
{
    public string name;
    public float ratio = 1f;

    /// <summary>Reads PROPELLANT { name ratio } nodes.</summary>
    internal static List<Propellant> Load(ConfigNode[] nodes)
    {
        var list = new List<Propellant>();
        foreach (ConfigNode n in nodes)
        {
            var p = new Propellant { name = n.GetValue("name") };
            if (float.TryParse(n.GetValue("ratio"), NumberStyles.Float, CultureInfo.InvariantCulture, out float r)) p.ratio = r;
            if (!string.IsNullOrEmpty(p.name)) list.Add(p);
        }
        return list;
    }
}

/// <summary>What the engine and RCS modules share: loading propellants and curve, finding transforms and tanks.</summary>
internal static class ModuleData
{
    /// <summary>Reads a module's atmosphereCurve and PROPELLANT nodes where the node has them.</summary>
    internal static void LoadInto(ConfigNode node, ref FloatCurve curve, ref List<Propellant> propellants)
    {
        ConfigNode c = node.GetNode("atmosphereCurve");
        if (c != null) { curve = new FloatCurve(); curve.Load(c); }
        ConfigNode[] p = node.GetNodes("PROPELLANT");
        if (p.Length > 0) propellants = Propellant.Load(p);
    }

    /// <summary>The resources a part's module draws name from: its own part's, else every part of the vessel holding it.</summary>
    internal static List<PartResource> Sources(Part part, string name)
    {
        var list = new List<PartResource>();
        if (part.Resources.Contains(name)) list.Add(part.Resources[name]);
        else if (part.vessel != null)
            foreach (Part p in part.vessel.parts)
                if (p != null && p.Resources.Contains(name)) list.Add(p.Resources[name]);
        return list;
    }

    /// <summary>The part's model transforms named name.</summary>
    internal static List<Transform> Transforms(Part part, string name) => new List<Transform>(part.FindModelTransforms(name));
}

/// <summary>
/// A rocket engine: while ignited, thrust = maxThrust × currentThrottle × thrustPercentage/100
/// (scaled by Isp at the current pressure over vacuum Isp), drawing its propellants by the
/// vacuum mass flow; flameout when they run out.
/// </summary>
public class ModuleEngines : PartModule
{
    [KSPField] public float maxThrust;
    [KSPField(isPersistant = true)] public float thrustPercentage = 100f;
    [KSPField] public string thrustVectorTransformName = "thrustTransform";
    [KSPField(isPersistant = true)] public bool EngineIgnited;
    [KSPField(isPersistant = true)] public bool staged;
    public bool flameout;
    public float currentThrottle, finalThrust;
    public FloatCurve atmosphereCurve = new FloatCurve();
    public List<Propellant> propellants = new List<Propellant>();
    public List<Transform> thrustTransforms = new List<Transform>();

    public bool isOperational => EngineIgnited && !flameout;

    public override void OnLoad(ConfigNode node)
    {
        ModuleData.LoadInto(node, ref atmosphereCurve, ref propellants);
        thrustTransforms = ModuleData.Transforms(part, thrustVectorTransformName);
    }

    public override void OnStart(StartState state) => thrustTransforms = ModuleData.Transforms(part, thrustVectorTransformName);

    public override void OnActive() => Activate();

    public virtual void Activate()
    {
        EngineIgnited = true;
        staged = true;
    }

    public virtual void Shutdown()
    {
        EngineIgnited = false;
        currentThrottle = 0f;
        finalThrust = 0f;
    }

    public void DeactivateLoopingFX() { }
    public void DeactivateRunningFX() { }

    /// <summary>One fixed step, driven by the vessel: pressure in atmospheres, dt in seconds.</summary>
    internal void Step(float throttle, double atm, double dt)
    {
        if (!EngineIgnited) { finalThrust = 0f; return; }
        currentThrottle = Math.Max(0f, Math.Min(1f, throttle));
        double want = maxThrust * currentThrottle * thrustPercentage / 100.0;
        if (want <= 0) { finalThrust = 0f; return; }
        double ispVac = atmosphereCurve.Evaluate(0f), isp = atmosphereCurve.Evaluate((float)atm);
        double frac = ispVac > 0 && propellants.Count > 0 ? Draw(want / (ispVac * 9.80665) * dt) : 1;
        flameout = frac <= 0;
        finalThrust = (float)(frac * (ispVac > 0 ? want * isp / ispVac : want));
    }

    /// <summary>Takes tonnes of propellant mixed by ratio (volume units); returns the fraction that was there.</summary>
    double Draw(double tonnes)
    {
        var src = new List<PartResource>[propellants.Count];
        double perUnit = 0, frac = 1;
        for (int i = 0; i < propellants.Count; i++)
        {
            src[i] = ModuleData.Sources(part, propellants[i].name);
            if (src[i].Count == 0) return 0;
            PartResourceDefinition d = src[i][0].info;
            perUnit += propellants[i].ratio * (d != null ? d.density : 0);
        }
        if (perUnit <= 0) return 1;
        double units = tonnes / perUnit;
        for (int i = 0; i < propellants.Count; i++)
        {
            double have = 0, need = units * propellants[i].ratio;
            foreach (PartResource r in src[i]) have += Math.Max(0, r.amount);
            if (need > 0) frac = Math.Min(frac, have / need);
        }
        if (frac <= 0) return 0;
        for (int i = 0; i < propellants.Count; i++)
        {
            double need = units * propellants[i].ratio * frac;
            foreach (PartResource r in src[i])
            {
                double take = Math.Min(need, Math.Max(0, r.amount));
                r.amount -= take;
                need -= take;
            }
        }
        return frac;
    }
}

/// <summary>RCS thrusters: thrustForces follow the translation input while enabled and the RCS group is on.</summary>
public class ModuleRCS : PartModule
{
    [KSPField] public string thrusterTransformName = "RCSthruster";
    [KSPField] public float thrusterPower = 1f;
    [KSPField(isPersistant = true)] public bool rcsEnabled = true;
    public FloatCurve atmosphereCurve = new FloatCurve();
    public List<Propellant> propellants = new List<Propellant>();
    public List<Transform> thrusterTransforms = new List<Transform>();
    public float[] thrustForces = new float[0];

    public override void OnLoad(ConfigNode node)
    {
        ModuleData.LoadInto(node, ref atmosphereCurve, ref propellants);
        Bind();
    }

    public override void OnStart(StartState state) => Bind();

    void Bind()
    {
        thrusterTransforms = ModuleData.Transforms(part, thrusterTransformName);
        thrustForces = new float[thrusterTransforms.Count];
    }

    /// <summary>One fixed step, driven by the vessel: each thruster pushes along −up as far as that serves the translation asked.</summary>
    internal void Step(Vessel v)
    {
        if (thrustForces.Length != thrusterTransforms.Count) thrustForces = new float[thrusterTransforms.Count];
        FlightCtrlState s = v.ctrlState;
        bool on = rcsEnabled && v.ActionGroups[KSPActionGroup.RCS];
        Vector3 want = v.ReferenceTransform.rotation * new Vector3(s.X, s.Z, s.Y);
        for (int i = 0; i < thrustForces.Length; i++)
        {
            Transform t = thrusterTransforms[i];
            thrustForces[i] = on && t != null ? thrusterPower * Math.Max(0f, Math.Min(1f, Vector3.Dot(-t.up, want))) : 0f;
        }
    }
}

/// <summary>Engine gimbal: active while the part's engine burns; actuation follows pitch and yaw input.</summary>
public class ModuleGimbal : PartModule
{
    [KSPField] public float gimbalRange = 1f;
    [KSPField(isPersistant = true)] public float gimbalLimiter = 100f;
    public bool gimbalActive;
    public Vector3 actuation;

    internal void Step(FlightCtrlState s)
    {
        ModuleEngines e = part.FindModuleImplementing<ModuleEngines>();
        gimbalActive = e != null && e.EngineIgnited;
        float k = gimbalLimiter / 100f;
        actuation = gimbalActive ? new Vector3(Clamp(s.pitch) * k, Clamp(s.yaw) * k, Clamp(s.roll) * k) : Vector3.zero;
    }

    static float Clamp(float x) => Math.Max(-1f, Math.Min(1f, x));

    /// <summary>Torque at full deflection (kN·m): thrust × sin(range × limiter) × arm to the vessel's CoM, on pitch (x) and yaw (z).</summary>
    public void GetPotentialTorque(out Vector3 pos, out Vector3 neg)
    {
        ModuleEngines e = part != null ? part.FindModuleImplementing<ModuleEngines>() : null;
        float t = 0f;
        if (e != null && e.EngineIgnited && part.vessel != null)
        {
            double arm = ((Vector3d)part.transform.position - part.vessel.CoMD).magnitude;
            t = (float)(e.finalThrust * Math.Sin(gimbalRange * gimbalLimiter / 100.0 * Math.PI / 180.0) * arm);
        }
        pos = new Vector3(t, 0f, t);
        neg = pos;
    }
}

/// <summary>
/// A decoupler: Decouple splits the part from its neighbour on explosiveNodeID's side ("bottom":
/// its children, else its parent; the other if it has none) and makes the split-off subtree a new
/// vessel with the old one's velocity. Staging (OnActive) decouples.
/// </summary>
public class ModuleDecouplerBase : PartModule
{
    [KSPField] public float ejectionForce = 10f;
    [KSPField] public string explosiveNodeID = "top";
    [KSPField(isPersistant = true)] public bool isDecoupled;

    public override void OnActive()
    {
        if (!isDecoupled) Decouple();
    }

    public void Decouple()
    {
        if (isDecoupled) return;
        isDecoupled = true;
        Part p = part;
        if (p == null) return;
        bool kids = p.children != null && p.children.Count > 0;
        if (p.parent != null && (explosiveNodeID != "bottom" || !kids)) Split(p);
        else if (kids) foreach (Part c in p.children.ToArray()) Split(c);
    }

    static void Split(Part sub)
    {
        Vessel old = sub.vessel;
        if (sub.parent != null)
        {
            sub.parent.children.Remove(sub);
            sub.parent = null;
        }
        if (old == null) return;
        Vector3d at = sub.transform.parent == old.transform
            ? old.GetWorldPos3D() + (Vector3d)(old.transform.rotation * sub.transform.localPosition)
            : (Vector3d)sub.transform.position;
        Vessel v = Vessel.Create(old.vesselName + " Debris", sub, old.mainBody, at, old.velocity, old.situation);
        v.vesselType = VesselType.Debris;
    }
}

public class ModuleDecouple : ModuleDecouplerBase
{
}

namespace KSP.UI.Screens
{
    /// <summary>The staging list: ActivateNextStage fires every part of the active vessel in the next stage down.</summary>
    public class StageManager : MonoBehaviour
    {
        public static int CurrentStage { get; set; }

        public static void ActivateNextStage()
        {
            if (CurrentStage <= 0) return;
            CurrentStage--;
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) return;
            foreach (Part p in v.parts.ToArray())
                if (p != null && p.inverseStage == CurrentStage) p.force_activate();
        }
    }
}
