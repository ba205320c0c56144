// Stand-in for Unity's object model (UnityEngine): objects with instance ids that compare equal to
// null once destroyed, GameObjects with components, parents and children, activation, Instantiate,
// the scene searches, Time, and Engine, the frame loop that the host's player loop would run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private int id = ++lastId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => id;

        internal Object CloneShallow() { var o = (Object)MemberwiseClone(); o.id = ++lastId; return o; }
        internal virtual void DestroyNow() { destroyed = true; }
        /// <summary>
        /// The object is destroyed at once, and neither OnDisable nor OnDestroy is called. Unity
        /// waits until after the current frame's update loop, then calls both.
        /// </summary>
        public static void Destroy(Object obj) { if (!Dead(obj)) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object target) { (target as GameObject ?? (target as Component)?.gameObject).keepOnLoad = true; }

        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject clone = source.CloneTree(null);
            clone.name = source.name + "(Clone)";
            if (clone.activeInHierarchy) Engine.Activate(clone);
            return original is Component c ? (T)(Object)clone.comps[source.comps.IndexOf(c)] : (T)(Object)clone;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Instantiate(original);
            Transform t = (clone as GameObject)?.transform ?? ((Component)(Object)clone).transform;
            t.position = position; t.rotation = rotation;
            return clone;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.All.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.comps).OfType<T>()
                .Where(c => includeInactive || !(c is Behaviour b) || b.enabled).ToArray();
    }

    public static class Resources
    {
        /// <summary>
        /// Only objects in the scene are found here. Unity's version also returns assets, prefabs
        /// and hidden objects that belong to no scene.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal List<Component> comps = new List<Component>();
        internal bool keepOnLoad;
        public int layer;
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            comps.Add(transform);
            All.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            comps.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.comps.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        private IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree()));

        /// <summary>
        /// Turning an object off calls nothing here. Unity calls OnDisable on its enabled
        /// behaviours and on those of its active children.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool was = activeInHierarchy;
            activeSelf = value;
            if (!was && activeInHierarchy) Engine.Activate(this);
        }

        /// <summary>
        /// The name must match exactly. Unity also accepts a path, such as a parent's name, a slash
        /// and a child's name.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            // Every shape other than a sphere gets a BoxCollider here. Unity gives capsules and
            // cylinders a CapsuleCollider, and planes and quads a MeshCollider.
            go.AddComponent(type == PrimitiveType.Sphere ? typeof(SphereCollider) : typeof(BoxCollider));
            return go;
        }

        internal GameObject CloneTree(Transform parent)
        {
            var go = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            go.transform.position = transform.position; go.transform.rotation = transform.rotation; go.transform.localScale = transform.localScale;
            if (parent != null) go.transform.SetParent(parent);
            foreach (var c in comps.Where(c => !(c is Transform)))
            {
                var k = (Component)c.CloneShallow();
                k.gameObject = go;
                if (k is Behaviour b) b.awoken = b.started = false;
                go.comps.Add(k);
            }
            foreach (var child in transform.children.ToList()) child.gameObject.CloneTree(go.transform);
            return go;
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in comps) c.destroyed = true;
            transform.SetParent(null);
            All.Remove(this);
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal override void DestroyNow() { base.DestroyNow(); gameObject.comps.Remove(this); }
    }

    public class Behaviour : Component
    {
        internal bool awoken, started;
        /// <summary>
        /// This is a plain flag: setting it calls neither OnEnable nor OnDisable, as Unity does.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Vector3 pos;
        internal List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        /// <summary>
        /// Rotation and scale belong to each transform alone, so turning or scaling a parent leaves
        /// its children where they are. Unity carries the children along.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        // Positions are kept in world space; moving a parent carries its children along.
        public Vector3 position
        {
            get => pos;
            set { Vector3 d = value - pos; pos = value; foreach (var c in children) c.position += d; }
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = p;
            if (p == null) return;
            p.children.Add(this);
            if (!worldPositionStays) position = p.position + p.rotation * position;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static float timeSinceLevelLoad { get; internal set; }
    }

    /// <summary>The host's player loop: Awake and OnEnable on activation, then each frame Start
    /// once, FixedUpdate, Update and LateUpdate on active behaviours that declare them.</summary>
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Behaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = b.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = m;
            }
            m?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
            if (b.enabled && !b.destroyed) Call(b, "OnEnable");
        }

        internal static void Activate(GameObject go)
        {
            foreach (var c in go.comps.ToList()) Wake(c);
            foreach (var child in go.transform.children.ToList()) if (child.gameObject.activeSelf) Activate(child.gameObject);
        }

        private static List<Behaviour> Live() => Object.FindObjectsOfType<Behaviour>().ToList();

        public static void Step(float dt = 0.02f)
        {
            // FixedUpdate runs exactly once per step, using the step's own length as its interval.
            // Unity runs it at a fixed interval, zero or more times a frame.
            Time.deltaTime = Time.fixedDeltaTime = dt;
            Time.time += dt; Time.timeSinceLevelLoad += dt;
            foreach (var b in Live()) if (!b.started && !b.destroyed && b.isActiveAndEnabled) { b.started = true; Call(b, "Start"); }
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var b in Live()) if (b.started && !b.destroyed && b.isActiveAndEnabled) Call(b, message);
        }

        public static void Run(float seconds, float dt = 0.02f)
        {
            for (int i = 0, n = (int)Math.Round(seconds / dt); i < n; i++) Step(dt);
        }

        /// <summary>A new level: every object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadLevel()
        {
            foreach (var go in GameObject.All.Where(g => !g.keepOnLoad && g.transform.parent == null).ToList()) Object.Destroy(go);
            Time.timeSinceLevelLoad = 0f;
        }
    }
}
