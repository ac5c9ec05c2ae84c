// Stand-in of the engine's base Object (null semantics, object registry, Find*/Destroy), written from the plug-in's callers (not the real engine).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has InstanceID here; this stub has only None, and the find methods below ignore
    /// the mode.
    /// </summary>
    public enum FindObjectsSortMode { None }

    public partial class Object
    {
        // Every live object, in creation order (what Find*/Resources search).
        internal static readonly List<Object> registry = new List<Object>();
        internal bool destroyed;
        private string objName = "";

        public Object() { registry.Add(this); }

        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : objName;
            set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else objName = value ?? ""; }
        }

        static bool Dead(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool da = Dead(a), db = Dead(b);
            if (da || db) return da && db;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Inside a frame the object goes at the frame's end (as in the engine); outside frames at once.
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            if (t <= 0f && !StandIn.inFrame) { obj.DestroyNow(); return; }
            StandIn.pendingDestroys.Add((obj, Time.time + Math.Max(0f, t)));
        }

        // Overridden by GameObject/Component to tear down their parts first.
        internal virtual void DestroyNow() { destroyed = true; registry.Remove(this); }

        static bool Found(Object o) => !o.destroyed && (o is GameObject g ? g.activeInHierarchy : o is not Component c || c.gameObject is null || c.gameObject.activeInHierarchy);

        static IEnumerable<Object> Live(Type t) => registry.ToArray().Where(o => t.IsInstanceOfType(o) && Found(o));

        public static T FindObjectOfType<T>() where T : Object => (T)Live(typeof(T)).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Live(type).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Live(type).ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsOfType(type);

        internal static Object[] All(Type t) => registry.ToArray().Where(o => t.IsInstanceOfType(o) && !o.destroyed).ToArray();
    }

    public partial class ScriptableObject : Object
    {
    }
}
