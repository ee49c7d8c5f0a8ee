// Stand-in for the Unity engine (headless): Object, the base of engine objects, with "destroyed == null".
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string _name = "";
        internal bool destroyed;
        internal bool destroyQueued;

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

        // Deferred to the end of the frame; the object stays usable until then.
        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj.destroyQueued) return;
            obj.destroyQueued = true;
            Engine.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj)) obj.DestroyNow();
        }

        /// <summary>
        /// Nothing happens in this stub, unlike Unity, which moves the object to a scene that
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // Marks the object destroyed; GameObject and Component also take themselves out of the hierarchy.
        internal virtual void DestroyNow() { destroyed = true; }

        // Copy used by Instantiate for non-GameObject objects (assets). Owners override for deep copies.
        internal virtual Object Clone() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            Object copy;
            if (original is GameObject go) copy = CloneTree(go, parent);
            else if (original is Component c) { var g = CloneTree(c.gameObject, parent); copy = g.components[c.gameObject.components.IndexOf(c)]; }
            else { copy = original.Clone(); copy.destroyed = copy.destroyQueued = false; copy._name = original.name + "(Clone)"; }
            return (T)copy;
        }

        static GameObject CloneTree(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var root = CopyObject(original, map);
            root.name = original.name + "(Clone)";
            foreach (var o in map.Values) FixRefs(o, map);
            var t = root.transform;
            t.SetParent(parent, false);
            if (parent == null) t.SetPositionAndRotation(original.transform.position, original.transform.rotation);
            foreach (var o in map.Values) if (o is Component comp) comp.OnAttached();
            return root;
        }

        static GameObject CopyObject(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, false);
            map[src] = go;
            go.layer = src.layer; go.tag = src.tag; go.isStatic = src.isStatic;
            go.activeSelfRaw = src.activeSelf;
            foreach (var c in src.components)
            {
                var copy = c is Transform ? new Transform() : (Component)c.Clone();
                copy.destroyed = copy.destroyQueued = false;
                copy.go = go;
                if (copy is Transform ct) { var st = (Transform)c; ct.CopyLocal(st); }
                if (copy is MonoBehaviour mb) mb.ResetState();
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.children)
            {
                var cg = CopyObject(child.gameObject, map);
                cg.transform.AttachTo(go.transform);
            }
            return go;
        }

        // Fields that point into the copied hierarchy are pointed at the copies (as Unity does).
        static void FixRefs(Object o, Dictionary<Object, Object> map)
        {
            if (o is GameObject || o is Transform) return;
            for (var t = o.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only fields typed as an Object are remapped, not arrays or lists of them,
                    // which Unity also points at the copies.
                    if (!typeof(Object).IsAssignableFrom(f.FieldType) || f.Name == nameof(Component.go)) continue;
                    if (f.GetValue(o) is Object v && map.TryGetValue(v, out var n)) f.SetValue(o, n);
                }
            }
        }

        // Every live component of type T in the scene, in creation order (for the stand-in's own use).
        internal static List<T> FindAll<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            foreach (var g in GameObject.all.ToArray())
            {
                if (g.destroyed || !includeInactive && !g.activeInHierarchy) continue;
                foreach (var c in g.components) if (c is T t && !c.destroyed) list.Add(t);
            }
            return list;
        }
    }
}
