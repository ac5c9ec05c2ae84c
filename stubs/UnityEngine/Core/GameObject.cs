// Stand-in of the engine's GameObject/Component/Behaviour/MonoBehaviour model, written from the plug-in's callers (not the real engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only four shapes exist here; Unity's PrimitiveType also has Plane and Quad.
    /// </summary>
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool selfActive = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
        }

        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// Always the active scene in this stub, whereas Unity gives the scene the object was
        /// created in or moved to, which can differ once several scenes are loaded.
        /// </summary>
        public Scene scene => SceneManager.GetActiveScene();
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !destroyed && selfActive && (transform?.parent is null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (destroyed) return null;
            var prev = Component.building;
            Component.building = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { Component.building = prev; }
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) Messages.Wake(c);
            return c;
        }

        public void SetActive(bool value)
        {
            if (selfActive == value || destroyed) return;
            var snap = Snapshot();
            selfActive = value;
            Apply(snap);
        }

        // Activation state of this subtree, so a change (SetActive, SetParent) can send the messages.
        internal List<(GameObject go, bool was)> Snapshot() => Tree(true).Select(g => (g, g.activeInHierarchy)).ToList();

        internal static void Apply(List<(GameObject go, bool was)> snap)
        {
            foreach (var (go, was) in snap)
            {
                bool now = go.activeInHierarchy;
                if (now == was) continue;
                foreach (var c in go.components.ToArray())
                {
                    if (now && !c.awoken) Messages.Wake(c);
                    else if (now && c is Behaviour e && e.enabled) Messages.Send(c, "OnEnable");
                    else if (!now && c is Behaviour b && b.enabled && b.awoken) Messages.Send(c, "OnDisable");
                }
            }
        }

        // This object and all below it, depth first.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in transform.children.ToArray())
                foreach (var g in ch.gameObject.Tree(includeInactive)) yield return g;
        }

        internal IEnumerable<Component> Live => components.Where(c => !c.destroyed);

        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Live).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Live).OfType<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Live).Where(type.IsInstanceOfType).ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh here is empty and only named after the shape, unlike Unity, which gives
            // each primitive its built-in geometry.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var ch in transform.children.ToArray()) ch.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) if (c is not Transform) c.DestroyNow();
            transform.parent?.children.Remove(transform);
            transform.destroyed = true;
            registry.Remove(transform);
            base.DestroyNow();
        }
    }

    public partial class Component : Object
    {
        [ThreadStatic] internal static GameObject building;
        internal bool awoken;

        public Component() { gameObject = building; }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (destroyed || this is Transform) return;
            if (awoken)
            {
                if (this is Behaviour b && b.enabled && gameObject.activeInHierarchy) Messages.Send(this, "OnDisable");
                Messages.Send(this, "OnDestroy");
            }
            gameObject?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        private bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (!awoken || destroyed || !gameObject.activeInHierarchy) return;
                Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => on && !destroyed && gameObject is not null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // No activity check here: the coroutine starts even on an inactive object or a
            // destroyed behaviour, whereas Unity refuses to start a coroutine on an inactive game
            // object and logs an error.
            var co = new Coroutine(this, routine);
            StandIn.coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine) { if (routine is not null) routine.done = true; }
        public void StopAllCoroutines() { foreach (var co in StandIn.coroutines) if (co.owner == this) co.done = true; }
    }

    // Engine messages (Awake, Update, OnGUI ...), found by name on each type and cached.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), System.Reflection.MethodInfo> cache = new();
        const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;

        // A message takes no parameter, or one of the argument's type (OnCollisionEnter(Collision)).
        internal static System.Reflection.MethodInfo Find(Type type, string name, Type argType = null)
        {
            if (cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t is not null && m is null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(Flags).FirstOrDefault(x => x.Name == name && (argType is null
                    ? x.GetParameters().Length == 0
                    : x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType.IsAssignableFrom(argType)));
            return cache[(type, name)] = m;
        }

        internal static bool Has(Component c, string name) => Find(c.GetType(), name) is not null;

        internal static void Send(Component c, string name, object arg = null)
        {
            if (c is not MonoBehaviour) return;
            var m = Find(c.GetType(), name, arg?.GetType());
            if (m is null) return;
            try { m.Invoke(c, arg is null ? null : new[] { arg }); }
            catch (System.Reflection.TargetInvocationException e) { StandIn.Report(e.InnerException ?? e); }
        }

        internal static void Wake(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            Send(c, "Awake");
            if (c is Behaviour b && b.enabled && !c.destroyed && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
        }
    }
}
