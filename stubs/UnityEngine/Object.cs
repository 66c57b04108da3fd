// Stand-in for the Unity engine: objects, game objects, components and transforms, with Unity's
// null semantics (a destroyed object compares equal to null) and Awake/Start/Update called by Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        private string objName;

        public virtual string name { get => objName; set => objName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static void Destroy(Object obj) => Engine.Destroy(obj);
        /// <summary>There are no scene loads in the stand-in, so every object already outlives them;
        /// the object is only marked.</summary>
        public static void DontDestroyOnLoad(Object target) { if (target) Engine.persistent.Add(target); }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
            => Engine.Clone(original, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Live(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Engine.Live(type).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        private bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.Track(this);
            Type tr = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            Attach((Transform)Activator.CreateInstance(tr, true));
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here, whereas Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            if (activeInHierarchy) Engine.WakeTree(this);
        }

        private void Attach(Component c)
        {
            c.go = this;
            comps.Add(c);
            if (c is Transform t) transform = t;
        }

        /// <summary>Like Unity, a RectTransform added to an object with a plain Transform replaces it.</summary>
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transform)) return transform;
                var old = transform;
                var t = (Transform)Activator.CreateInstance(componentType, true);
                comps.Remove(old);
                Attach(t);
                t.TakeOver(old);
                old.destroyed = true;
                return t;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            Engine.Added(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => comps.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            var own = GetComponent(type);
            if (own != null) return own;
            foreach (Transform child in transform)
            {
                var found = child.gameObject.GetComponentInChildren(type, includeInactive);
                if (found != null) return found;
            }
            return null;
        }
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public Component GetComponent(Type type) => go.GetComponent(type);
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponentInChildren(Type type, bool includeInactive) => go.GetComponentInChildren(type, includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this only stores the flag. Unity also calls OnEnable or OnDisable on the
        /// component.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float waitUntil;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// This value is stored per transform and never combined with the parent's rotation. In
        /// Unity, rotation is the world rotation and follows the parent.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            // Parent rotation is ignored here. The world position is the parent's position plus
            // the local position scaled by the parent's lossy scale. Unity also turns the offset
            // by the parent's rotation.
            get => parentT == null ? localPosition : parentT.position + Vector3.Scale(parentT.lossyScale, localPosition);
            set => localPosition = parentT == null ? value : Vector3.Unscale(value - parentT.position, parentT.lossyScale);
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
            if (go.activeInHierarchy) Engine.WakeTree(go);
        }
        public void SetParent(Transform p) => SetParent(p, true);

        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition; localScale = old.localScale; rotation = old.rotation;
            parentT = old.parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(old)] = this;
            foreach (var c in old.children) { children.Add(c); c.parentT = this; }
        }
    }

    /// <summary>
    /// UI layout: the rect follows the parent's rect through the anchors and offsets. A root rect (a
    /// canvas) has the size in sizeDelta, and its lower-left corner at the world origin (screen pixels).
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Only a root rect takes its size from sizeDelta. A child rect takes its size from anchors
        /// and offsets, and setting sizeDelta does not move offsetMin or offsetMax. In Unity,
        /// sizeDelta and the offsets are linked, since sizeDelta equals offsetMax minus offsetMin.
        /// </summary>
        public Vector2 sizeDelta { get; set; }

        private RectTransform Parent => parent as RectTransform;

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (Parent != null)
                {
                    Rect p = Parent.rect;
                    size = new Vector2(p.width * (anchorMax.x - anchorMin.x) + offsetMax.x - offsetMin.x,
                                       p.height * (anchorMax.y - anchorMin.y) + offsetMax.y - offsetMin.y);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // lower-left corner in world units
        private Vector3 Corner()
        {
            if (Parent == null) return Vector3.zero;
            Rect p = Parent.rect;
            Vector3 s = Parent.lossyScale;
            Vector3 pc = Parent.Corner();
            return new Vector3(pc.x + (p.width * anchorMin.x + offsetMin.x) * s.x,
                               pc.y + (p.height * anchorMin.y + offsetMin.y) * s.y, pc.z);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Vector3 c = Corner(), s = lossyScale;
            Rect r = rect;
            float w = r.width * s.x, h = r.height * s.y;
            fourCornersArray[0] = c;
            fourCornersArray[1] = new Vector3(c.x, c.y + h, c.z);
            fourCornersArray[2] = new Vector3(c.x + w, c.y + h, c.z);
            fourCornersArray[3] = new Vector3(c.x + w, c.y, c.z);
        }
    }
}
