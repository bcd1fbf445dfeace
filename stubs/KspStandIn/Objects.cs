// A stand-in for Unity's object model: objects, game objects, components, transforms, behaviours, renderers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KspStandIn;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objName = "";
        public virtual string name { get { return objName; } set { objName = value; } }
        public HideFlags hideFlags;
        public int GetInstanceID() => id;
        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object o) { if (Alive(o)) Engine.Doomed.Add(o); }
        public static void DestroyImmediate(Object o) { Engine.DestroyNow(o); }
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            // Here a child's whole hierarchy is kept by marking its root, unlike Unity, which
            // accepts only root game objects (or components on them) and leaves a child unmarked
            // with a warning.
            if (go != null) go.transform.root.gameObject.keep = true;
        }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) return (T)original.MemberwiseClone();
            var map = new Dictionary<Object, Object>();
            GameObject copy = Engine.Clone(src, map);
            copy.name = src.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            Engine.Wake(copy);
            return (T)map[original];
        }
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find<T>(false);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, keep;
        public int layer;
        public Transform transform { get; private set; }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Engine.Roots.Add(this);
        }
        internal void Attach(Component c) { c.gameObject = this; components.Add(c); }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            Engine.ActiveChanged(this, was);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Engine.Added(c);
            return c;
        }
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !active) yield break;
            yield return this;
            foreach (Transform t in transform.children.ToList())
                foreach (GameObject g in t.gameObject.Tree(includeInactive)) yield return g;
        }
        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        /// <summary>A primitive: a renderer and, for the stand-in's physics, a box collider of the primitive's size.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
            // Every primitive gets a BoxCollider here, unlike Unity, which gives a sphere a
            // SphereCollider, a capsule or cylinder a CapsuleCollider and a plane or quad a
            // MeshCollider; a cylinder or capsule box is 1 by 2 by 1, a plane 10 by 0 by 10 and
            // any other, quad included, a unit cube.
            var box = go.AddComponent<BoxCollider>();
            if (type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule) box.size = new Vector3(1, 2, 1);
            if (type == PrimitiveType.Plane) box.size = new Vector3(10, 0, 10);
            go.GetComponent<MeshRenderer>().meshSize = box.size;
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            if (parentT != null) parentT.children.Remove(this); else Engine.Roots.Remove(gameObject);
            parentT = p;
            if (p != null) p.children.Add(this); else Engine.Roots.Add(gameObject);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (was != gameObject.activeInHierarchy) Engine.ActiveChanged(gameObject, was);
        }
        List<Transform> Siblings => parentT != null ? parentT.children : Engine.Roots.Select(g => g.transform).ToList();
        public int GetSiblingIndex() => Siblings.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (parentT == null) { Engine.Roots.Remove(gameObject); Engine.Roots.Insert(Math.Min(i, Engine.Roots.Count), gameObject); return; }
            parentT.children.Remove(this);
            parentT.children.Insert(Math.Min(i, parentT.children.Count), this);
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set { localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT == null ? local : parentT.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            Vector3 p = Quaternion.Inverse(localRotation) * ((parentT == null ? w : parentT.InverseTransformPoint(w)) - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get { return on; }
            // Setting this only stores the flag, unlike Unity, which also calls OnEnable or
            // OnDisable on the script when its game object is active.
            set { on = value; }
        }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float waitUntil;
        internal Coroutine waitFor;
        internal bool done;
    }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Nothing checks that the game object is active, unlike Unity, which refuses to start
            // a coroutine on an inactive game object.
            var c = new Coroutine();
            c.stack.Push(routine);
            coroutines.Add(c);
            Engine.Step(c);
            return c;
        }
    }

    public class MeshFilter : Component { }
    public class Renderer : Component
    {
        Material[] mats = new Material[1];
        MaterialPropertyBlock block;
        public bool enabled = true, receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial { get { return mats.Length > 0 ? mats[0] : null; } set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public Material material
        {
            // The per-renderer copy keeps the shared material's name unchanged, unlike Unity,
            // which appends " (Instance)" to it.
            get { if (sharedMaterial != null && !sharedMaterial.instance) sharedMaterial = new Material(sharedMaterial) { instance = true }; return sharedMaterial; }
            set { sharedMaterial = value; }
        }
        public Material[] sharedMaterials { get { return (Material[])mats.Clone(); } set { mats = (Material[])value.Clone(); } }
        public void SetPropertyBlock(MaterialPropertyBlock b) { block = b == null ? null : new MaterialPropertyBlock(b); }
        public void GetPropertyBlock(MaterialPropertyBlock b) { b.Clear(); if (block != null) b.CopyFrom(block); }
        /// <summary>
        /// A renderer without an override gives a zero-size box at its transform's position,
        /// skinned renderers included, unlike Unity, which bounds the rendered geometry in world
        /// space.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
    /// <summary>Its mesh is a box of meshSize (a unit cube unless a primitive or the stand-in says otherwise).</summary>
    public class MeshRenderer : Renderer
    {
        public Vector3 meshSize = Vector3.one;
        public override Bounds bounds => Engine.BoxBounds(transform, Vector3.zero, meshSize);
    }
    public class SkinnedMeshRenderer : Renderer { }
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true, loop;
        public float widthMultiplier = 1f;
        public int numCornerVertices;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount { get { return points.Length; } set { Array.Resize(ref points, value); } }
        public void SetPosition(int i, Vector3 p) { points[i] = p; }
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
    }
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }
    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
    }
    public class Joint : Component { }

    public class AnimationState
    {
        public bool enabled;
        public float weight, normalizedTime;
    }
    public class Animation : Behaviour
    {
        internal readonly Dictionary<string, AnimationState> clips = new Dictionary<string, AnimationState>();
        public bool playAutomatically = true;
        public AnimationState this[string name] { get { AnimationState s; return clips.TryGetValue(name, out s) ? s : null; } }
        /// <summary>Poses the model at the enabled states' times: nothing to pose in the stand-in.</summary>
        public void Sample() { }
    }

    public class Shader : Object
    {
        /// <summary>Every shader name is known to the stand-in.</summary>
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader { name = name };
    }
    public class Material : Object
    {
        internal bool instance;
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material m) { shader = m.shader; name = m.name; props = new Dictionary<string, object>(m.props); }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public void SetColor(string n, Color c) { props[n] = c; }
        public Color GetColor(string n) => props.TryGetValue(n, out object c) ? (Color)c : Color.white;
    }
    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public MaterialPropertyBlock() { }
        internal MaterialPropertyBlock(MaterialPropertyBlock b) { CopyFrom(b); }
        internal void CopyFrom(MaterialPropertyBlock b) { foreach (var kv in b.props) props[kv.Key] = kv.Value; }
        public void Clear() { props.Clear(); }
        public void SetColor(string n, Color c) { props[n] = c; }
        public void SetFloat(string n, float f) { props[n] = f; }
    }

    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4, RGB24 = 3 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }
    public class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = Enumerable.Repeat(new Color(0.8f, 0.8f, 0.8f, 0.8f), width * height).ToArray();
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "white" }; white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return white;
            }
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// The array is taken as it is, with no check that its length matches width times height,
        /// unlike Unity, which rejects an array of the wrong size.
        /// </summary>
        public void SetPixels(Color[] c) { pixels = (Color[])c.Clone(); }
        /// <summary>Uploads to the graphics card: nothing to do here.</summary>
        public void Apply() { }
    }

    public class Font : Object
    {
        public int fontSize;
        public string[] fontNames;
        /// <summary>The first of names that the machine has, else the first name.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] names, int size)
        {
            string[] have = GetOSInstalledFontNames();
            string pick = names.FirstOrDefault(n => have.Contains(n)) ?? names.FirstOrDefault() ?? "";
            return new Font { name = pick, fontNames = names, fontSize = size };
        }
        /// <summary>The font files' names found in the usual font folders of this machine.</summary>
        public static string[] GetOSInstalledFontNames()
        {
            var names = new List<string>();
            foreach (string dir in new[] { "/usr/share/fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) })
                if (dir.Length > 0 && Directory.Exists(dir))
                    names.AddRange(Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories)
                        .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                        .Select(Path.GetFileNameWithoutExtension));
            return names.Distinct().ToArray();
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Find<T>(true);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 and writable here, unlike Unity, where these are read-only and
        /// report the current window's size.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public static class Time
    {
        /// <summary>
        /// Plain writable fields here, unlike Unity, where these are read-only properties the
        /// engine advances every frame.
        /// </summary>
        public static float time, unscaledTime, deltaTime, realtimeSinceStartup;
        public static int frameCount;
    }

    public static class Debug
    {
        /// <summary>
        /// These write a prefixed line to standard output, unlike Unity, which sends messages to
        /// its own log and console with a stack trace.
        /// </summary>
        public static void Log(object message) { Console.WriteLine("[log] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[warn] " + message); }
        public static void LogError(object message) { Console.WriteLine("[error] " + message); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
