// A stand-in for KSP's ConfigNode, GameDatabase and KSPUtil: real cfg parsing and writing, GameData loading.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// ConfigNode holds a tree of named string values and child nodes, which Parse builds from cfg text
/// and Save writes back through WriteBody. GameDatabase's constructor walks each GameData folder in
/// ordinal path order, records every file under its extensionless url, and turns each top-level
/// node of every .cfg into a UrlConfig that GetConfigs finds by type. GetTexture and GetModelPrefab
/// only check that a file with that url exists, then cache one placeholder per url. KSPUtil writes
/// and parses quaternions and formats Kerbin dates and durations.
/// </summary>
public class ConfigNode
{
    public class Value
    {
        public string name, value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public string name = "";
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();
    public ConfigNode() { }
    public ConfigNode(string name) { this.name = name ?? ""; }

    public bool HasValue(string key) => values.Any(v => v.name == key);
    public bool HasNode(string key) => nodes.Any(n => n.name == key);
    public string GetValue(string key) => values.FirstOrDefault(v => v.name == key)?.value;
    public string[] GetValues(string key) => values.Where(v => v.name == key).Select(v => v.value).ToArray();
    public ConfigNode GetNode(string key) => nodes.FirstOrDefault(n => n.name == key);
    public ConfigNode[] GetNodes(string key) => nodes.Where(n => n.name == key).ToArray();
    public void AddValue(string key, object value) { values.Add(new Value(key, Write(value))); }
    public ConfigNode AddNode(string key) { var n = new ConfigNode(key); nodes.Add(n); return n; }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public bool SetValue(string key, object value, bool createIfNotFound = false)
    {
        Value v = values.FirstOrDefault(x => x.name == key);
        if (v != null) v.value = Write(value);
        else if (createIfNotFound) AddValue(key, value);
        return v != null || createIfNotFound;
    }
    public void RemoveValues(string key) { values.RemoveAll(v => v.name == key); }
    public void RemoveNodes(string key) { nodes.RemoveAll(n => n.name == key); }
    public ConfigNode CreateCopy()
    {
        var c = new ConfigNode(name);
        foreach (Value v in values) c.values.Add(new Value(v.name, v.value));
        foreach (ConfigNode n in nodes) c.nodes.Add(n.CreateCopy());
        return c;
    }

    static string Write(object v)
    {
        switch (v)
        {
            case null: return "";
            case float f: return f.ToString("R", Inv);
            case double d: return d.ToString("R", Inv);
            case bool b: return b ? "True" : "False";
            case Vector3 x: return Numbers(x.x, x.y, x.z);
            case Color c: return WriteColor(c);
            case Quaternion q: return KSPUtil.WriteQuaternion(q);
            case IFormattable i: return i.ToString(null, Inv);
            default: return v.ToString();
        }
    }

    public bool TryGetValue(string key, ref string v) { string s = GetValue(key); if (s == null) return false; v = s; return true; }
    public bool TryGetValue(string key, ref double v) => Try(key, ref v, s => double.Parse(s, NumberStyles.Float, Inv));
    public bool TryGetValue(string key, ref float v) => Try(key, ref v, s => float.Parse(s, NumberStyles.Float, Inv));
    public bool TryGetValue(string key, ref int v) => Try(key, ref v, s => int.Parse(s, NumberStyles.Integer, Inv));
    public bool TryGetValue(string key, ref uint v) => Try(key, ref v, s => uint.Parse(s, NumberStyles.Integer, Inv));
    public bool TryGetValue(string key, ref bool v) => Try(key, ref v, bool.Parse);
    public bool TryGetValue(string key, ref Color v) => Try(key, ref v, ParseColor);
    bool Try<T>(string key, ref T v, Func<string, T> parse)
    {
        string s = GetValue(key);
        if (s == null) return false;
        try { v = parse(s.Trim()); return true; }
        catch (Exception) { return false; }
    }

    internal static float[] Floats(string s, int min)
    {
        float[] f = s.Split(',').Select(p => float.Parse(p.Trim(), NumberStyles.Float, Inv)).ToArray();
        if (f.Length < min) throw new FormatException("Expected " + min + " numbers in '" + s + "'");
        return f;
    }
    public static Vector3 ParseVector3(string s) { float[] f = Floats(s, 3); return new Vector3(f[0], f[1], f[2]); }
    public static Color ParseColor(string s) { float[] f = Floats(s, 3); return new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f); }
    internal static string Numbers(params float[] f) => string.Join(",", f.Select(x => x.ToString("R", Inv)));
    public static string WriteColor(Color c) => Numbers(c.r, c.g, c.b, c.a);

    /// <summary>Reads cfg text: "key = value" lines, named nodes in braces, // comments. The result holds the top level.</summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pendingName = null;
        var buf = new StringBuilder();
        Action<ConfigNode> flush = n =>
        {
            string t = buf.ToString().Trim();
            buf.Clear();
            int eq = t.IndexOf('=');
            if (eq > 0) { n.values.Add(new Value(t.Substring(0, eq).Trim(), t.Substring(eq + 1).Trim())); pendingName = null; }
            else if (t.Length > 0) pendingName = t;
        };
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            int c = raw.IndexOf("//", StringComparison.Ordinal);
            string line = c >= 0 ? raw.Substring(0, c) : raw;
            foreach (char ch in line)
            {
                if (ch == '{')
                {
                    string t = buf.ToString().Trim();
                    buf.Clear();
                    var n = new ConfigNode(t.Length > 0 ? t : pendingName ?? "");
                    pendingName = null;
                    stack.Peek().nodes.Add(n);
                    stack.Push(n);
                }
                else if (ch == '}')
                {
                    flush(stack.Peek());
                    pendingName = null;
                    if (stack.Count > 1) stack.Pop();
                }
                else buf.Append(ch);
            }
            flush(stack.Peek());
        }
        return root;
    }

    /// <summary>The file's top level, or null when there is no such file.</summary>
    public static ConfigNode Load(string path) => File.Exists(path) ? Parse(File.ReadAllText(path)) : null;

    /// <summary>Writes this node's values and nodes (not the node itself) as a cfg file.</summary>
    public bool Save(string path)
    {
        var sb = new StringBuilder();
        WriteBody(sb, 0);
        File.WriteAllText(path, sb.ToString());
        return true;
    }

    void WriteBody(StringBuilder sb, int depth)
    {
        string tabs = new string('\t', depth);
        foreach (Value v in values) sb.Append(tabs).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            sb.Append(tabs).Append(n.name).Append('\n').Append(tabs).Append("{\n");
            n.WriteBody(sb, depth + 1);
            sb.Append(tabs).Append("}\n");
        }
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(name).Append("\n{\n");
        WriteBody(sb, 1);
        return sb.Append("}\n").ToString();
    }
}

public class UrlDir
{
    public class UrlFile
    {
        public string url = "", fileExtension = "";
    }
    public class UrlConfig
    {
        public string type = "", url = "";
        public ConfigNode config;
        public UrlFile parent;
    }
}

public class GameDatabase
{
    public static GameDatabase Instance;
    readonly List<UrlDir.UrlConfig> configs = new List<UrlDir.UrlConfig>();
    readonly List<UrlDir.UrlFile> files = new List<UrlDir.UrlFile>();
    readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();

    /// <summary>Reads every .cfg below the folders (each a GameData folder); urls are paths from the folder, without extension.</summary>
    internal GameDatabase(IEnumerable<string> gameDataFolders)
    {
        foreach (string folder in gameDataFolders)
        {
            string top = Path.GetFullPath(folder);
            foreach (string path in Directory.GetFiles(top, "*.*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                string rel = path.Substring(top.Length + 1).Replace('\\', '/');
                string ext = Path.GetExtension(rel);
                var file = new UrlDir.UrlFile { url = rel.Substring(0, rel.Length - ext.Length), fileExtension = ext.TrimStart('.') };
                files.Add(file);
                if (!ext.Equals(".cfg", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (ConfigNode n in ConfigNode.Load(path).nodes)
                {
                    string id = n.GetValue("name") ?? n.name;
                    configs.Add(new UrlDir.UrlConfig { type = n.name, url = file.url + "/" + id, config = n, parent = file });
                }
            }
        }
    }

    public UrlDir.UrlConfig[] GetConfigs(string type) => configs.Where(c => c.type == type).ToArray();
    public ConfigNode[] GetConfigNodes(string type) => GetConfigs(type).Select(c => c.config).ToArray();

    static readonly string[] TextureExtensions = { "png", "dds", "jpg", "jpeg", "tga", "mbm", "truecolor" };
    UrlDir.UrlFile FileFor(string url, params string[] extensions) =>
        files.FirstOrDefault(f => f.url == url && extensions.Contains(f.fileExtension.ToLowerInvariant()));

    /// <summary>A placeholder texture named by its url, when GameData has an image file of that url.</summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        Texture2D t;
        if (textures.TryGetValue(url, out t)) return t;
        // This checks only that an image file exists and then hands back a blank placeholder, so
        // asNormalMap changes nothing here. KSP's GameDatabase instead returns the texture it
        // loaded from the file, in its normal-map form when that is asked for.
        if (FileFor(url, TextureExtensions) == null) return null;
        t = new Texture2D(64, 64) { name = url };
        textures[url] = t;
        return t;
    }

    /// <summary>A placeholder model (an inactive prefab holding a 1 m box) named by its url, when GameData has a .mu file of that url.</summary>
    public GameObject GetModelPrefab(string url)
    {
        GameObject go;
        if (models.TryGetValue(url, out go) && go != null) return go;
        // The .mu file's contents are never read here. KSP builds the prefab from the model file's
        // own meshes and transforms.
        if (FileFor(url, "mu") == null) return null;
        go = new GameObject(url);
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse"));
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        models[url] = go;
        return go;
    }
}

public static class KSPUtil
{
    /// <summary>The game's folder (the parent of GameData), with a trailing slash.</summary>
    public static string ApplicationRootPath = AppDomain.CurrentDomain.BaseDirectory;
    public static string WriteQuaternion(Quaternion q) => ConfigNode.Numbers(q.x, q.y, q.z, q.w);
    public static Quaternion ParseQuaternion(string s) { float[] f = ConfigNode.Floats(s, 4); return new Quaternion(f[0], f[1], f[2], f[3]); }

    /// <summary>Kerbin time: 6-hour days, 426-day years, "Year 1, Day 1 - 0h, 00m" at 0.</summary>
    public static string PrintDate(double ut, bool includeTime, bool includeSeconds = false)
    {
        long s = (long)Math.Floor(ut);
        long year = s / (426L * 21600) + 1, day = s % (426L * 21600) / 21600 + 1;
        string date = "Year " + year + ", Day " + day;
        if (includeTime) date += " - " + (s % 21600 / 3600) + "h, " + (s % 3600 / 60).ToString("00") + "m" + (includeSeconds ? ", " + (s % 60).ToString("00") + "s" : "");
        return date;
    }

    /// <summary>Largest units first, e.g. "2d 3h", "1h 5m", "42s"; days are 6 hours.</summary>
    public static string PrintTimeCompact(double seconds, bool explicitPositive)
    {
        string sign = seconds < 0 ? "-" : explicitPositive ? "+" : "";
        long s = (long)Math.Abs(Math.Round(seconds));
        long d = s / 21600, h = s % 21600 / 3600, m = s % 3600 / 60, sec = s % 60;
        string text = d > 0 ? d + "d " + h + "h" : h > 0 ? h + "h " + m + "m" : m > 0 ? m + "m " + sec + "s" : sec + "s";
        return sign + text;
    }
}
