// Stand-in for the Unity engine: the frame loop (Awake on AddComponent, Start before the first
// Update, Update/LateUpdate/FixedUpdate each frame, coroutines), Time, Input and Screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Stand-in only: drives the engine. Engine.Frame runs one frame.</summary>
    public static class Engine
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> toStart = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> hooks = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly HashSet<Object> persistent = new HashSet<Object>();
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double frameStart;

        /// <summary>An inactive root: objects under it are prefabs, not in the world.</summary>
        public static readonly GameObject PrefabRoot = MakePrefabRoot();
        private static GameObject MakePrefabRoot() { var g = new GameObject("Prefabs"); g.SetActive(false); return g; }

        internal static void Track(GameObject g) => objects.Add(g);

        private static MethodInfo Hook(Type t, string name)
        {
            if (hooks.TryGetValue((t, name), out var m)) return m;
            for (Type k = t; m == null && k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return hooks[(t, name)] = m;
        }

        private static void Call(Component c, string name)
        {
            var m = Hook(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{c.GetType().Name}.{name}: {e.InnerException}"); }
        }

        internal static void Added(Component c)
        {
            if (c.go.activeInHierarchy) Wake(c);
        }

        private static void Wake(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            // OnEnable is never called here, whereas Unity calls it right after Awake for a
            // behaviour that is enabled on an active object.
            Call(c, "Awake");
            if (c is MonoBehaviour b && !c.destroyed) toStart.Add(b);
        }

        internal static void WakeTree(GameObject g)
        {
            foreach (var c in g.comps.ToList()) Wake(c);
            foreach (Transform t in g.transform) if (t.gameObject.activeSelf) WakeTree(t.gameObject);
        }

        internal static IEnumerable<Object> Live(Type type)
        {
            foreach (var g in objects.ToList())
            {
                if (g.destroyed || !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) yield return g;
                foreach (var c in g.comps.ToList())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        /// <summary>
        /// Destruction takes effect at once, so the object is gone for the rest of the current
        /// frame, whereas Unity defers Object.Destroy until after the current Update loop.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject g)
            {
                foreach (Transform t in g.transform) Destroy(t.gameObject);
                foreach (var c in g.comps.ToList()) Destroy(c);
                g.transform.parent?.children.Remove(g.transform);
                g.destroyed = true;
                objects.Remove(g);
                return;
            }
            if (obj is Component comp)
            {
                if (comp.awoken) Call(comp, "OnDestroy");
                comp.destroyed = true;
                if (!(comp is Transform)) comp.go.comps.Remove(comp);
                return;
            }
            obj.destroyed = true;
        }

        // ---- Instantiate: a deep copy of the object's components and children

        internal static GameObject Clone(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<object, object>();
            var copy = CloneTree(original, null, map);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var pair in map.ToList())
                if (pair.Value is Component c)
                    foreach (var f in Fields(c.GetType())) f.SetValue(c, CloneValue(f.GetValue(c), map));
            if (copy.activeInHierarchy) WakeTree(copy);
            return copy;
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name, src.transform.GetType());
            map[src] = g;
            g.layer = src.layer;
            if (!src.activeSelf) g.SetActive(false);
            if (parent != null) g.transform.SetParent(parent, false);
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localScale = src.transform.localScale;
            map[src.transform] = g.transform;
            foreach (var c in src.comps)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = g;
                g.comps.Add(n);
                foreach (var f in Fields(c.GetType())) f.SetValue(n, f.GetValue(c));
                map[c] = n;
            }
            foreach (Transform t in src.transform) CloneTree(t.gameObject, g.transform, map);
            return g;
        }

        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            // Only public fields are copied, whereas Unity's Instantiate also copies private
            // fields marked SerializeField.
            for (; t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) yield return f;
        }

        // Unity copies a prefab's public fields: references inside the copied tree point at the copies,
        // other engine objects are shared, and plain data (lists, serializable classes) is copied.
        private static object CloneValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Object) return v;
            var t = v.GetType();
            if (t.IsArray)
            {
                var a = (Array)((Array)v).Clone();
                map[v] = a;
                for (int i = 0; i < a.Length; i++) a.SetValue(CloneValue(a.GetValue(i), map), i);
                return a;
            }
            if (v is IList list && t.IsGenericType)
            {
                var l = (IList)Activator.CreateInstance(t);
                map[v] = l;
                foreach (var e in list) l.Add(CloneValue(e, map));
                return l;
            }
            // Dictionaries are copied and non-serializable classes shared here, whereas Unity
            // serializes neither, so its copy keeps what the field initializer gives.
            if (v is IDictionary dict && t.IsGenericType)
            {
                var d = (IDictionary)Activator.CreateInstance(t);
                map[v] = d;
                foreach (DictionaryEntry e in dict) d[e.Key] = CloneValue(e.Value, map);
                return d;
            }
            if (!t.IsValueType && !t.IsSerializable) return v;
            var copy = t.IsValueType ? v : typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
            map[v] = copy;
            if (t.IsValueType) return copy;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(copy, CloneValue(f.GetValue(v), map));
            return copy;
        }

        // ---- frames

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(co);
            Step(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            if (!co.owner || Time.time < co.waitUntil) return;
            if (!co.routine.MoveNext()) { coroutines.Remove(co); return; }
            // Only WaitForSeconds delays a coroutine, and any other yielded value, a nested
            // IEnumerator included, resumes it next frame, whereas Unity runs a nested routine to
            // its end first.
            if (co.routine.Current is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
        }

        /// <summary>Runs every pending Start now, as the first frame would.</summary>
        public static void RunStarts()
        {
            while (toStart.Count > 0)
            {
                var b = toStart[0];
                toStart.RemoveAt(0);
                // Start runs even for a disabled behaviour, whereas Unity waits until the
                // behaviour is enabled.
                if (b) Call(b, "Start");
            }
        }

        /// <summary>
        /// One frame. Game time advances by dt when given, else by the real time since the last
        /// frame (at most a third of a second, as Unity caps it).
        /// </summary>
        public static void Frame(float dt = -1f)
        {
            double now = clock.Elapsed.TotalSeconds;
            Time.unscaledDeltaTime = (float)(now - frameStart);
            frameStart = now;
            Time.deltaTime = dt >= 0 ? dt : Math.Min(Time.unscaledDeltaTime, 0.3333f);
            Time.time += Time.deltaTime;
            Time.frameCount++;
            RunStarts();
            var live = Live(typeof(MonoBehaviour)).Cast<MonoBehaviour>().ToList();
            // FixedUpdate runs exactly once per frame and coroutines step after LateUpdate,
            // whereas Unity runs FixedUpdate on its own fixed timestep, possibly zero or several
            // times a frame, and resumes coroutines after Update, before LateUpdate.
            foreach (var hook in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var b in live)
                    if (b && b.isActiveAndEnabled && b.awoken) Call(b, hook);
            foreach (var co in coroutines.ToList()) Step(co);
            Input.EndFrame();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)Engine.clock.Elapsed.TotalSeconds;
    }

    /// <summary>Input state, set by the host or a test (Set*) and read by the game.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        private static readonly bool[] buttons = new bool[3], buttonsDown = new bool[3];

        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => buttons[button];
        public static bool GetMouseButtonDown(int button) => buttonsDown[button];

        public static void SetKey(KeyCode key, bool pressed)
        {
            if (!pressed) held.Remove(key);
            else if (held.Add(key)) down.Add(key);
        }
        public static void SetMouseButton(int button, bool pressed)
        {
            if (pressed && !buttons[button]) buttonsDown[button] = true;
            buttons[button] = pressed;
        }
        internal static void EndFrame() { down.Clear(); Array.Clear(buttonsDown, 0, buttonsDown.Length); }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed values unless set, whereas Unity reports the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
