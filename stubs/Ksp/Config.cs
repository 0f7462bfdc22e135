// Stand-in for KSP (not KSP's code): ConfigNode with its .cfg parser and writer, GameDatabase, the loading screen and PartLoader, written from the plug-ins' callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>A node of KSP's .cfg text: `name = value` lines and nested `NAME { ... }` nodes.</summary>
public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;

        public Value(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public string name;
    public List<Value> values { get; } = new List<Value>();
    public List<ConfigNode> nodes { get; } = new List<ConfigNode>();

    public ConfigNode(string name)
    {
        this.name = name ?? "";
    }

    public void AddValue(string name, string value) => values.Add(new Value(name, value ?? ""));

    public string GetValue(string name) => values.Find(v => v.name == name)?.value;

    public string[] GetValues(string name) => values.Where(v => v.name == name).Select(v => v.value).ToArray();

    public bool SetValue(string name, string newValue, bool createIfNotFound = false)
    {
        Value v = values.Find(x => x.name == name);
        if (v != null)
        {
            v.value = newValue ?? "";
            return true;
        }
        if (!createIfNotFound)
        {
            return false;
        }
        AddValue(name, newValue);
        return true;
    }

    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.Add(node);
        return node;
    }

    public ConfigNode AddNode(string name) => AddNode(new ConfigNode(name));

    public ConfigNode GetNode(string name) => nodes.Find(n => n.name == name);

    public ConfigNode[] GetNodes(string name) => nodes.Where(n => n.name == name).ToArray();

    /// <summary>Parses .cfg text into a root node whose child nodes are the top-level nodes.</summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pending = null;
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.TrimStart('\uFEFF');
            int c = line.IndexOf("//", StringComparison.Ordinal);
            if (c >= 0)
            {
                line = line.Substring(0, c);
            }
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                char ch = i < line.Length ? line[i] : '\n';
                if (ch != '{' && ch != '}' && ch != '\n')
                {
                    continue;
                }
                string token = line.Substring(start, i - start).Trim();
                start = i + 1;
                if (token.Length > 0)
                {
                    int eq = token.IndexOf('=');
                    if (eq >= 0)
                    {
                        stack.Peek().AddValue(token.Substring(0, eq).Trim(), token.Substring(eq + 1).Trim());
                    }
                    else
                    {
                        pending = token;
                    }
                }
                if (ch == '{')
                {
                    stack.Push(stack.Peek().AddNode(new ConfigNode(pending ?? "")));
                    pending = null;
                }
                else if (ch == '}' && stack.Count > 1)
                {
                    stack.Pop();
                }
            }
        }
        return root;
    }

    /// <summary>Reads a .cfg file into a root node (see Parse); null if the file is missing.</summary>
    public static ConfigNode Load(string path) => File.Exists(path) ? Parse(File.ReadAllText(path)) : null;

    /// <summary>Writes this node's values and child nodes (not its own name) to a .cfg file.</summary>
    public bool Save(string path)
    {
        var sb = new StringBuilder();
        WriteBody(sb, 0);
        File.WriteAllText(path, sb.ToString());
        return true;
    }

    private void WriteBody(StringBuilder sb, int depth)
    {
        string tab = new string('\t', depth);
        foreach (Value v in values)
        {
            sb.Append(tab).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        }
        foreach (ConfigNode n in nodes)
        {
            sb.Append(tab).Append(n.name).Append('\n').Append(tab).Append("{\n");
            n.WriteBody(sb, depth + 1);
            sb.Append(tab).Append("}\n");
        }
    }
}

public class UrlDir
{
    public class UrlConfig
    {
        public ConfigNode config { get; set; }

        public UrlConfig(ConfigNode node)
        {
            config = node;
        }
    }
}

/// <summary>The game's loading steps, run one after another by the loading screen.</summary>
public abstract class LoadingSystem : MonoBehaviour
{
    public virtual bool IsReady() => true;

    public virtual float ProgressFraction() => 1f;

    public virtual string ProgressTitle() => GetType().Name;

    public virtual void StartLoad()
    {
    }
}

/// <summary>Holds every top-level config node the host loaded.</summary>
public class GameDatabase : LoadingSystem
{
    private static GameDatabase instance;
    private readonly List<UrlDir.UrlConfig> configs = new List<UrlDir.UrlConfig>();

    public static GameDatabase Instance => Host.Lazy(ref instance);

    /// <summary>Parses a .cfg file and adds each top-level node as a config of its node name's type.</summary>
    public void LoadFile(string path)
    {
        foreach (ConfigNode node in ConfigNode.Parse(File.ReadAllText(path)).nodes)
        {
            configs.Add(new UrlDir.UrlConfig(node));
        }
    }

    public UrlDir.UrlConfig[] GetConfigs(string typeName) => configs.Where(c => c.config.name == typeName).ToArray();

    public ConfigNode[] GetConfigNodes(string typeName) => GetConfigs(typeName).Select(c => c.config).ToArray();

    /// <summary>The sounds the host loaded, each named by its url under GameData.</summary>
    public List<AudioClip> databaseAudio = new List<AudioClip>();

    public AudioClip GetAudioClip(string url) => databaseAudio.Find(c => c != null && c.name == url);
}

public class LoadingScreen : MonoBehaviour
{
    private static LoadingScreen instance;
    public List<LoadingSystem> loaders = new List<LoadingSystem>();

    public static LoadingScreen Instance => instance;

    private void Awake()
    {
        instance = this;
    }
}

public class AvailablePart
{
    public string name;
    public string title;
    public string description;
    public ConfigNode partConfig;
}

/// <summary>Turns the PART configs into AvailableParts and makes parts from them.</summary>
public class PartLoader : LoadingSystem
{
    private bool done;

    public static List<AvailablePart> LoadedPartsList { get; } = new List<AvailablePart>();

    public override bool IsReady() => done;

    public override float ProgressFraction() => done ? 1f : 0f;

    /// <summary>
    /// Every AvailablePart is built in this one call, so IsReady is true as soon as it returns;
    /// KSP's PartLoader instead compiles parts and their models over many frames.
    /// </summary>
    public override void StartLoad()
    {
        LoadedPartsList.Clear();
        foreach (UrlDir.UrlConfig cfg in GameDatabase.Instance.GetConfigs("PART"))
        {
            ConfigNode c = cfg.config;
            LoadedPartsList.Add(new AvailablePart
            {
                name = c.GetValue("name"),
                title = c.GetValue("title"),
                description = c.GetValue("description"),
                partConfig = c
            });
        }
        done = true;
    }

    /// <summary>A new part from its config: model transforms, modules (loaded, not started) and resources.</summary>
    public static Part MakePart(AvailablePart ap)
    {
        ConfigNode c = ap.partConfig;
        var go = new GameObject(ap.name);
        Part part = go.AddComponent<Part>();
        part.partInfo = ap;
        part.mass = Num(c, "mass", 0f);
        part.maxTemp = Num(c, "maxTemp", 2000f);
        part.skinMaxTemp = Num(c, "skinMaxTemp", (float)part.maxTemp);
        part.crashTolerance = Num(c, "crashTolerance", 9f);
        part.inverseStage = (int)Num(c, "stage", 0f);
        foreach (ConfigNode model in c.GetNodes("MODEL"))
        {
            foreach (string t in model.GetValues("transform"))
            {
                // Each MODEL transform value gives only an empty child object, with no mesh or
                // collider, whereas KSP loads the model file itself.
                new GameObject(t).transform.SetParent(go.transform, false);
            }
        }
        foreach (ConfigNode node in c.GetNodes("MODULE"))
        {
            string typeName = node.GetValue("name");
            Type type = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a =>
                {
                    try { return a.GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(x => x != null).ToArray(); }
                })
                .FirstOrDefault(x => x.Name == typeName && typeof(PartModule).IsAssignableFrom(x));
            if (type == null)
            {
                Debug.LogWarning("[PartLoader] no module type " + typeName + " for part " + ap.name);
                continue;
            }
            var module = (PartModule)go.AddComponent(type);
            module.part = part;
            part.Modules.Add(module);
            module.Load(node);
        }
        foreach (ConfigNode node in c.GetNodes("RESOURCE"))
        {
            part.Resources.Add(node.GetValue("name"), Num(node, "amount", 0f), Num(node, "maxAmount", Num(node, "amount", 0f)));
        }
        return part;
    }

    private static float Num(ConfigNode c, string key, float fallback)
    {
        return float.TryParse(c.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
    }
}
