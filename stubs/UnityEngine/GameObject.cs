// Stand-in for the Unity engine (headless): GameObject, its components and its active state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal string tag = "Untagged";
        internal bool activeSelfRaw = true;

        /// <summary>
        /// Any value is stored here. Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { internal get; set; }
        public Transform transform => (Transform)components[0];

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false)
        {
            var t = new Transform { go = this };
            components.Add(t);
        }

        internal GameObject(string name, bool _)
        {
            this.name = name;
            all.Add(this);
        }

        public bool activeSelf => activeSelfRaw;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = components.Count > 0 ? transform : null; t != null; t = t.parent)
                    if (!t.gameObject.activeSelfRaw) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (value == activeSelfRaw) return;
            bool was = activeInHierarchy;
            var before = was ? Behaviours() : null;
            activeSelfRaw = value;
            if (value && !was && activeInHierarchy)
            {
                foreach (var mb in Behaviours()) mb.Activated();
            }
            else if (!value && was)
            {
                foreach (var mb in before) mb.Deactivated();
            }
        }

        // MonoBehaviours on this object and its children that are active in the hierarchy.
        List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            transform.Collect(list, false);
            return list;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var need in rc.types)
                    if (GetComponent(need) == null) AddComponent(need);
            }
            if (type == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            c.OnAttached();
            return c;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // Only the sphere and the cube get a primitive collider here, and every other shape
            // gets a MeshCollider. Unity gives the capsule and the cylinder a CapsuleCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        internal Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (!c.destroyed && c is T t) return t;
            return default;
        }

        internal T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = GetComponentsInChildren<T>(includeInactive);
            return list.Length > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            transform.Collect(list, includeInactive);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            transform.Collect(result, includeInactive);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            var t = transform;
            foreach (var child in t.children.ToArray()) child.gameObject.DestroyNow();
            bool active = activeInHierarchy;
            for (int i = components.Count - 1; i >= 0; i--)
            {
                var c = components[i];
                if (c is MonoBehaviour mb && active) mb.Deactivated();
                if (c is MonoBehaviour m2 && m2.awoken) m2.Send("OnDestroy");
                c.Detached();
                c.destroyed = true;
            }
            t.SetParentRaw(null);
            destroyed = true;
            all.Remove(this);
        }
    }
}
