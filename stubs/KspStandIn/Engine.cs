// A stand-in for Unity's player loop: the host runner calls Engine.Frame to run one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KspStandIn
{
    /// <summary>
    /// Engine keeps the scene's root objects and drives them. Frame advances the clocks, sends
    /// Start, Update, the coroutine steps and LateUpdate to enabled behaviours of active objects,
    /// runs the OnGUI passes, and then destroys whatever was queued in Doomed. Send looks for a
    /// parameterless message on the behaviour's type and its bases up to MonoBehaviour. It caches
    /// the result per type and name, so later calls skip the reflection lookup.
    /// </summary>
    public static class Engine
    {
        /// <summary>The scene's root objects, in sibling order.</summary>
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly List<Object> Doomed = new List<Object>();
        static readonly HashSet<GameObject> dying = new HashSet<GameObject>();
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

        /// <summary>Runs a private or public Unity message (Awake, Start, Update ...) if the behaviour's type has one.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            string key = b.GetType().FullName + "." + message;
            MethodInfo m;
            if (!messages.TryGetValue(key, out m))
            {
                for (Type t = b.GetType(); t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(b.GetType().Name + "." + message + ": " + e.InnerException); }
        }

        static IEnumerable<GameObject> All(bool includeInactive) => Roots.ToList().SelectMany(g => g.Tree(includeInactive));
        static IEnumerable<MonoBehaviour> Live() => All(false).SelectMany(g => g.GetComponents<MonoBehaviour>()).Where(b => b.enabled).ToList();

        internal static T[] Find<T>(bool includeInactive) where T : Object
        {
            return All(includeInactive).SelectMany(g => g.components.Where(c => !c.destroyed).Cast<Object>().Prepend(g)).OfType<T>().ToArray();
        }

        internal static void Added(Component c)
        {
            if (c is MonoBehaviour b && c.gameObject.activeInHierarchy) Activate(b);
        }

        /// <summary>Awake, the first time its object is active.</summary>
        static void Activate(MonoBehaviour b)
        {
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
        }

        /// <summary>Wakes the behaviours below an object that became active.</summary>
        internal static void ActiveChanged(GameObject go, bool was)
        {
            // Only Awake is sent when an object becomes active here, and nothing at all happens on
            // deactivation. Unity also sends OnEnable on activation and OnDisable on deactivation.
            if (go.activeInHierarchy == was || was) return;
            foreach (GameObject g in go.Tree(false).ToList())
                foreach (MonoBehaviour b in g.GetComponents<MonoBehaviour>()) Activate(b);
        }

        internal static void Wake(GameObject go) { ActiveChanged(go, false); }

        /// <summary>A copy of a hierarchy; fields of copied components are copied, references inside the hierarchy point at the copies.</summary>
        internal static GameObject Clone(GameObject src, Dictionary<Object, Object> map)
        {
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject copy = CloneTree(src, null, map, pairs);
            foreach (var p in pairs)
                for (Type t = p.Key.GetType(); t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Every instance field is copied, private and unmarked ones included.
                        // Unity's Instantiate copies only serialized fields (public or marked
                        // SerializeField) and leaves the others as the new instance's initializers
                        // set them.
                        if (f.IsInitOnly || f.Name == "awoken" || f.Name == "started") continue;
                        object v = f.GetValue(p.Key);
                        if (v is Object o && map.TryGetValue(o, out Object mapped)) v = mapped;
                        if (v is Array a) v = a.Clone();
                        f.SetValue(p.Value, v);
                    }
            return copy;
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name) { layer = src.layer, active = src.active };
            go.transform.SetParent(parent, false);
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.components.Where(c => !(c is Transform) && !c.destroyed))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(cc);
                map[c] = cc;
                pairs.Add(new KeyValuePair<Component, Component>(c, cc));
            }
            foreach (Transform child in src.transform.children) CloneTree(child.gameObject, go.transform, map, pairs);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            return go;
        }

        internal static void DestroyNow(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                if (!dying.Add(go)) return;
                foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.Where(c => !(c is Transform)).ToList()) DestroyNow(c);
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                Roots.Remove(go);
                go.transform.destroyed = true;
                dying.Remove(go);
            }
            else if (o is Component c)
            {
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                if (c is MonoBehaviour b && b.awoken) Send(b, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }

        /// <summary>Destroys every object not marked DontDestroyOnLoad, as a scene change does.</summary>
        public static void DestroyScene()
        {
            foreach (GameObject g in Roots.Where(g => !g.keep).ToList()) DestroyNow(g);
        }

        /// <summary>Runs a coroutine until it waits; true while it goes on.</summary>
        internal static bool Step(Coroutine c)
        {
            if (c.done) return false;
            if (c.waitFor != null && !c.waitFor.done) return true;
            if (Time.time < c.waitUntil) return true;
            c.waitFor = null;
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                if (!top.MoveNext()) { c.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (y is WaitForSeconds w) c.waitUntil = Time.time + w.seconds;
                if (y is Coroutine other) c.waitFor = other;
                return true;
            }
            c.done = true;
            return false;
        }

        /// <summary>
        /// One frame: Start, Update, coroutines, LateUpdate for every live behaviour; then OnGUI, one pass per
        /// pending input event, a Layout pass and a Repaint pass (recorded in GuiRecord); then Destroy()s happen.
        /// </summary>
        public static void Frame(float dt)
        {
            // No FixedUpdate or physics step runs in this frame loop. Unity calls FixedUpdate on a
            // fixed timestep before Update.
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.frameCount++;
            Planetarium.SetUniversalTime(Planetarium.GetUniversalTime() + dt);
            HostInput.BeginFrame();
            foreach (MonoBehaviour b in Live())
                if (!b.started && !b.destroyed) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in Live()) if (!b.destroyed) Send(b, "Update");
            foreach (MonoBehaviour b in Live())
            {
                foreach (Coroutine c in b.coroutines.ToList()) if (!b.destroyed && !Step(c)) b.coroutines.Remove(c);
            }
            foreach (MonoBehaviour b in Live()) if (!b.destroyed) Send(b, "LateUpdate");
            var gui = Live().Where(b => !b.destroyed).ToList();
            foreach (Event e in HostInput.Events()) GuiPass(gui, e);
            GuiPass(gui, new Event { type = EventType.Layout, mousePosition = HostInput.mouse });
            GuiRecord.Begin();
            GuiPass(gui, new Event { type = EventType.Repaint, mousePosition = HostInput.mouse });
            KspUiRecord.Draw();
            GuiRecord.End();
            HostInput.EndFrame();
            foreach (Object o in Doomed.ToList()) DestroyNow(o);
            Doomed.Clear();
        }

        static void GuiPass(List<MonoBehaviour> behaviours, Event e)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                // As in Unity, every event is preceded by a Layout pass.
                if (e.type != EventType.Layout && e.type != EventType.Repaint) OnGui(b, new Event { type = EventType.Layout, mousePosition = e.mousePosition });
                OnGui(b, e);
            }
            HostInput.PassDone(e);
            Event.current = new Event { type = EventType.Ignore };
        }

        static void OnGui(MonoBehaviour b, Event e)
        {
            if (b.destroyed || !b.isActiveAndEnabled) return;
            Event.current = e;
            GUI.BeginPass(e, b.GetInstanceID());
            try { Send(b, "OnGUI"); }
            finally { GUI.EndPass(); }
        }

        /// <summary>The world box around a box of the given size centred at a local point of t.</summary>
        internal static Bounds BoxBounds(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 lo = Vector3.one * float.MaxValue, hi = -lo;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 w = t.TransformPoint(corner);
                lo = Vector3.Min(lo, w);
                hi = Vector3.Max(hi, w);
            }
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }
}
