// Stand-in for KSP (not KSP's code): Part, PartModule with its reflected fields, events and actions, the KSP attributes and part resources, written from the plug-ins' callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

public enum PartStates
{
    IDLE,
    ACTIVE,
    DEAD
}

[Flags]
public enum KSPActionGroup
{
    None = 0,
    RCS = 8,
    SAS = 16
}

public class KSPActionParam
{
}

[Flags]
public enum UI_Scene
{
    None = 0,
    Flight = 1,
    All = 3
}

public class FieldAttribute : Attribute
{
    public string guiName { get; set; }
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : FieldAttribute
{
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiFormat;
    public bool isPersistant;
    public string guiUnits { get; set; }
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive;
    public bool guiActiveUnfocused;
    public float unfocusedRange = 2f;
    public string guiName { get; set; }
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;

    public KSPAction(string guiName)
    {
        this.guiName = guiName;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public class UI_Control : Attribute
{
    public UI_Scene scene = UI_Scene.All;
    public bool controlEnabled = true;
}

public class UI_FloatRange : UI_Control
{
    public float minValue;
    public float maxValue = 1f;
    public float stepIncrement = 0.1f;
}

public class UI_Toggle : UI_Control
{
    public string enabledText = "True";
    public string disabledText = "False";
}

public class UI_ChooseOption : UI_Control
{
    public string[] options;
    public string[] display;
}

/// <summary>A [KSPField] of a module, found by reflection.</summary>
public class BaseField
{
    public string name;
    public string guiName;
    public bool guiActive;
    public bool guiActiveEditor;
    public bool isPersistant;
    public string guiFormat;
    public string guiUnits;
    public FieldInfo FieldInfo;

    /// <summary>The UI_Control attribute on the field (the same instance every time).</summary>
    public UI_Control uiControlFlight { get; set; }

    public BaseField(FieldInfo fi, KSPField a)
    {
        FieldInfo = fi;
        name = fi.Name;
        guiName = a.guiName ?? fi.Name;
        guiActive = a.guiActive;
        guiActiveEditor = a.guiActiveEditor;
        isPersistant = a.isPersistant;
        guiFormat = a.guiFormat;
        guiUnits = a.guiUnits;
        uiControlFlight = fi.GetCustomAttributes(typeof(UI_Control), true).Cast<UI_Control>().FirstOrDefault();
    }

    public object GetValue(object host) => FieldInfo.GetValue(host);

    /// <summary>Sets the field, converting strings and other values to the field's type; false if that fails.</summary>
    public bool SetValue(object newValue, object host)
    {
        try
        {
            FieldInfo.SetValue(host, Convert(newValue, FieldInfo.FieldType));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static object Convert(object v, Type t)
    {
        if (v == null || t.IsInstanceOfType(v))
        {
            return v;
        }
        if (t.IsEnum)
        {
            return Enum.Parse(t, v.ToString(), true);
        }
        return System.Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
    }
}

public class BaseFieldList : List<BaseField>
{
    private readonly object host;

    public BaseFieldList(object host)
    {
        this.host = host;
        foreach (FieldInfo fi in Members(host.GetType(), t => t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
        {
            var a = (KSPField)fi.GetCustomAttributes(typeof(KSPField), true).FirstOrDefault();
            if (a != null)
            {
                Add(new BaseField(fi, a));
            }
        }
    }

    public BaseField this[string name] => Find(f => f.name == name);

    public T GetValue<T>(string fieldName)
    {
        BaseField f = this[fieldName] ?? throw new ArgumentException("no field " + fieldName + " on " + host.GetType().Name);
        return (T)BaseField.Convert(f.GetValue(host), typeof(T));
    }

    /// <summary>Members of a type and its bases, base members first.</summary>
    internal static IEnumerable<T> Members<T>(Type type, Func<Type, T[]> get)
    {
        var chain = new List<Type>();
        for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            chain.Insert(0, t);
        }
        return chain.SelectMany(get);
    }
}

/// <summary>A [KSPEvent] method of a module.</summary>
public class BaseEvent
{
    public string name;
    public string guiName { get; set; }
    public bool guiActive;
    private readonly Action invoke;

    public BaseEvent(string name, string guiName, bool guiActive, Action invoke)
    {
        this.name = name;
        this.guiName = guiName;
        this.guiActive = guiActive;
        this.invoke = invoke;
    }

    public void Invoke() => invoke();
}

public class BaseEventList : List<BaseEvent>
{
    public BaseEventList(object host)
    {
        foreach (MethodInfo m in BaseFieldList.Members(host.GetType(), t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
        {
            var a = (KSPEvent)m.GetCustomAttributes(typeof(KSPEvent), true).FirstOrDefault();
            if (a != null && m.GetParameters().Length == 0)
            {
                MethodInfo mi = m;
                Add(new BaseEvent(m.Name, a.guiName ?? m.Name, a.guiActive, () => mi.Invoke(host, null)));
            }
        }
    }

    public BaseEvent this[string name] => Find(e => e.name == name);
}

/// <summary>A [KSPAction] method of a module.</summary>
public class BaseAction
{
    public string name;
    public string guiName;
    private readonly Action<KSPActionParam> invoke;

    public BaseAction(string name, string guiName, Action<KSPActionParam> invoke)
    {
        this.name = name;
        this.guiName = guiName;
        this.invoke = invoke;
    }

    public void Invoke(KSPActionParam p) => invoke(p);
}

public class BaseActionList : List<BaseAction>
{
    public BaseActionList(object host)
    {
        foreach (MethodInfo m in BaseFieldList.Members(host.GetType(), t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
        {
            var a = (KSPAction)m.GetCustomAttributes(typeof(KSPAction), true).FirstOrDefault();
            ParameterInfo[] ps = m.GetParameters();
            if (a != null && ps.Length == 1 && ps[0].ParameterType == typeof(KSPActionParam))
            {
                MethodInfo mi = m;
                Add(new BaseAction(m.Name, a.guiName ?? m.Name, p => mi.Invoke(host, new object[] { p })));
            }
        }
    }
}

public class PartModule : MonoBehaviour
{
    [Flags]
    public enum StartState
    {
        None = 0,
        PreLaunch = 2,
        Landed = 4,
        Flying = 16,
        Splashed = 32,
        SubOrbital = 64,
        Orbital = 128
    }

    private BaseFieldList fields;
    private BaseEventList events;
    private BaseActionList actions;

    public bool isEnabled = true;
    public bool moduleIsEnabled = true;

    public Part part { get; set; }
    public Vessel vessel => part != null ? part.vessel : null;
    public BaseFieldList Fields => fields ?? (fields = new BaseFieldList(this));
    public BaseEventList Events => events ?? (events = new BaseEventList(this));
    public BaseActionList Actions => actions ?? (actions = new BaseActionList(this));

    public virtual string GetInfo() => "";

    public virtual void OnStart(StartState state)
    {
    }

    public virtual void OnLoad(ConfigNode node)
    {
    }

    public virtual void OnSave(ConfigNode node)
    {
    }

    /// <summary>Called when the part is activated (staging, force_activate).</summary>
    public virtual void OnActive()
    {
    }

    /// <summary>Sets every [KSPField] found in the node, then OnLoad.</summary>
    public void Load(ConfigNode node)
    {
        foreach (BaseField f in Fields)
        {
            string v = node.GetValue(f.name);
            if (v != null)
            {
                f.SetValue(v, this);
            }
        }
        OnLoad(node);
    }

    /// <summary>Writes `name = ClassName`, lets OnSave run (it may update persistent fields), then writes every persistent field.</summary>
    public void Save(ConfigNode node)
    {
        node.SetValue("name", GetType().Name, true);
        OnSave(node);
        foreach (BaseField f in Fields)
        {
            if (f.isPersistant)
            {
                node.SetValue(f.name, System.Convert.ToString(f.GetValue(this), CultureInfo.InvariantCulture) ?? "", true);
            }
        }
    }
}

public class PartModuleList : List<PartModule>
{
    public PartModule this[string className] => Find(m => m != null && m.GetType().Name == className);

    public bool Contains(string className) => this[className] != null;
}

public class PartResourceDefinition
{
    public string name { get; }
    public float density { get; }

    public PartResourceDefinition(string name, float density)
    {
        this.name = name;
        this.density = density;
    }
}

/// <summary>Resource densities in t per unit: a small built-in table, 0.001 for any other name.</summary>
public class PartResourceLibrary : MonoBehaviour
{
    private static PartResourceLibrary instance;
    private readonly Dictionary<string, PartResourceDefinition> defs = new Dictionary<string, PartResourceDefinition>();

    public static PartResourceLibrary Instance => Host.Lazy(ref instance);

    public PartResourceDefinition GetDefinition(string name)
    {
        if (name == null)
        {
            return null;
        }
        if (!defs.TryGetValue(name, out PartResourceDefinition d))
        {
            float density;
            // Densities come from this fixed switch, and an unknown name gets 0.001 instead of
            // having no definition; KSP builds its library from the game's resource configs.
            switch (name)
            {
                case "LiquidFuel": case "Oxidizer": density = 0.005f; break;
                case "MonoPropellant": density = 0.004f; break;
                case "SolidFuel": density = 0.0075f; break;
                case "ElectricCharge": density = 0f; break;
                default: density = 0.001f; break;
            }
            defs[name] = d = new PartResourceDefinition(name, density);
        }
        return d;
    }
}

public class PartResource
{
    public string resourceName;
    public double amount;
    public double maxAmount;
    public PartResourceDefinition info;
}

public class PartResourceList : IEnumerable<PartResource>
{
    private readonly List<PartResource> list = new List<PartResource>();

    public PartResource this[string name] => list.Find(r => r.resourceName == name);

    public bool Contains(string name) => this[name] != null;

    public PartResource Add(string name, double amount, double maxAmount)
    {
        var r = new PartResource { resourceName = name, amount = amount, maxAmount = maxAmount, info = PartResourceLibrary.Instance.GetDefinition(name) };
        list.Add(r);
        return r;
    }

    public IEnumerator<PartResource> GetEnumerator() => list.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => list.GetEnumerator();
}

public class Part : MonoBehaviour
{
    private static uint lastId;
    private bool dying;

    public Part parent;
    public List<Part> children = new List<Part>();
    public Vessel vessel;
    public AvailablePart partInfo;
    /// <summary>
    /// Ids here come from a static counter that starts again at 1 on each run, unlike KSP, where a
    /// part's persistentId is kept in the save.
    /// </summary>
    public uint persistentId = ++lastId;
    public int inverseStage;
    public float mass;
    public float crashTolerance = 9f;
    public double maxTemp = 2000;
    public double skinMaxTemp = 2000;
    public double temperature = 288;
    public double skinTemperature = 288;
    public double radiativeArea = 1;
    public Quaternion orgRot = Quaternion.identity;
    public Callback OnJustAboutToBeDestroyed;

    /// <summary>Host-side: the forces AddForce was given, and the sum of AddSkinThermalFlux (kW).</summary>
    public List<Vector3d> forces = new List<Vector3d>();
    public double thermalFlux;

    public PartModuleList Modules { get; } = new PartModuleList();
    public PartResourceList Resources { get; } = new PartResourceList();
    public PartStates State { get; set; } = PartStates.IDLE;

    public Rigidbody Rigidbody
    {
        get
        {
            Rigidbody rb = GetComponent<Rigidbody>();
            return rb != null ? rb : gameObject.AddComponent<Rigidbody>();
        }
    }

    /// <summary>
    /// Nothing moves the part in this stub; KSP applies the force to the part's rigidbody.
    /// </summary>
    public void AddForce(Vector3d force) => forces.Add(force);

    public void AddSkinThermalFlux(double kilowatts) => thermalFlux += kilowatts;

    /// <summary>
    /// Empty here: no effect is played, while KSP runs the named effect on the part.
    /// </summary>
    public void Effect(string effectName, float effectPower = 1, int transformIndex = -1)
    {
    }

    /// <summary>Removes the part: fires OnJustAboutToBeDestroyed, unlinks it from its parent, children and vessel, destroys it.</summary>
    public void Die()
    {
        if (dying)
        {
            return;
        }
        dying = true;
        OnJustAboutToBeDestroyed?.Invoke();
        State = PartStates.DEAD;
        foreach (Part c in children)
        {
            if (c != null && c.parent == this)
            {
                c.parent = null;
            }
        }
        children.Clear();
        if (parent != null)
        {
            parent.children.Remove(this);
        }
        parent = null;
        if (vessel != null)
        {
            vessel.parts.Remove(this);
            if (vessel.parts.Count == 0)
            {
                vessel.Die();
            }
        }
        Destroy(gameObject);
    }

    /// <summary>Host-side: set when the part went by explode() rather than Die().</summary>
    public bool exploded;

    public void explode()
    {
        // Just sets the flag and calls Die; no explosion is shown here as it is in KSP.
        exploded = true;
        Die();
    }

    /// <summary>Activates the part as staging would: OnActive on every module.</summary>
    public void force_activate()
    {
        State = PartStates.ACTIVE;
        foreach (PartModule m in Modules.ToArray())
        {
            if (m != null)
            {
                m.OnActive();
            }
        }
    }

    public T FindModuleImplementing<T>() where T : class => Modules.OfType<T>().FirstOrDefault();

    public List<T> FindModulesImplementing<T>() where T : class => Modules.OfType<T>().ToList();

    public Transform FindModelTransform(string childName) => FindModelTransforms(childName).FirstOrDefault();

    public Transform[] FindModelTransforms(string childName)
    {
        var found = new List<Transform>();
        Collect(transform, childName, found);
        return found.ToArray();
    }

    private static void Collect(Transform t, string childName, List<Transform> found)
    {
        for (int i = 0; i < t.childCount; i++)
        {
            Transform c = t.GetChild(i);
            if (c.name == childName)
            {
                found.Add(c);
            }
            Collect(c, childName, found);
        }
    }

    /// <summary>Draws up to demand units from this part's own resource (negative demand fills it); returns what moved.</summary>
    public double RequestResource(string resourceName, double demand)
    {
        // Only this part's own resource is touched, with no flow from other parts; KSP's request
        // follows the resource's flow rules across the vessel.
        PartResource r = Resources[resourceName];
        if (r == null)
        {
            return 0;
        }
        double moved = demand >= 0 ? Math.Min(demand, r.amount) : Math.Max(demand, r.amount - r.maxAmount);
        r.amount -= moved;
        return moved;
    }

    public float GetResourceMass() => (float)Resources.Sum(r => r.amount * (r.info != null ? r.info.density : 0));
}

public class CollisionEnhancer : MonoBehaviour
{
    public int framesToSkip;
}

/// <summary>
/// Empty in this stub, so it only lets code find or test for the type, while KSP's module drives a
/// kerbal on EVA.
/// </summary>
public class KerbalEVA : PartModule
{
}
