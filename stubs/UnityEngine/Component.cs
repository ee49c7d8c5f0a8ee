// Stand-in for the Unity engine (headless): Component, Behaviour and MonoBehaviour with its messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;

        internal override string GetName() => go != null ? go.name : base.GetName();
        internal override void SetName(string value) { if (go != null) go.name = value; else base.SetName(value); }

        public T GetComponent<T>() => go.GetComponent<T>();

        // This object first, then its parents; only objects active in the hierarchy.
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.components) if (!c.destroyed && c is T r) return r;
            }
            return default;
        }

        /// <summary>
        /// This is internal here, while Unity's Component.GetComponentInChildren is public.
        /// </summary>
        internal T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);

        // Called once the component sits on its GameObject (AddComponent, Instantiate).
        internal virtual void OnAttached() { }
        // Called when the component or its GameObject is destroyed.
        internal virtual void Detached() { }

        internal override void DestroyNow()
        {
            if (destroyed || this is Transform) return;
            if (this is MonoBehaviour mb)
            {
                if (go.activeInHierarchy) mb.Deactivated();
                if (mb.awoken) mb.Send("OnDestroy");
            }
            Detached();
            destroyed = true;
            go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        /// <summary>
        /// The getter is internal in this stub, so outside code can set enabled but not read it;
        /// Unity lets any caller read Behaviour.enabled.
        /// </summary>
        public bool enabled
        {
            internal get => _enabled;
            set { if (_enabled == value) return; _enabled = value; EnabledChanged(); }
        }

        /// <summary>
        /// This is internal here, though Unity's Behaviour.isActiveAndEnabled is public.
        /// </summary>
        internal bool isActiveAndEnabled => _enabled && go != null && go.activeInHierarchy;
        internal virtual void EnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal void ResetState() { awoken = started = false; }

        internal override void OnAttached()
        {
            Engine.Register(this);
            if (go.activeInHierarchy) Activated();
        }

        internal override void Detached() => Engine.Unregister(this);

        internal void Activated()
        {
            if (!awoken) { awoken = true; Send("Awake"); }
            if (enabled && !destroyed) Send("OnEnable");
        }

        internal void Deactivated()
        {
            if (awoken && enabled) Send("OnDisable");
            Engine.StopCoroutines(this);
        }

        internal override void EnabledChanged()
        {
            if (awoken && go.activeInHierarchy) Send(enabled ? "OnEnable" : "OnDisable");
        }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsGenericMethodDefinition) { m = mi; break; }
            return methods[(type, name)] = m;
        }

        internal bool Has(string message) => Method(GetType(), message) != null;

        // Invokes the named message if this behaviour has it; a message that returns IEnumerator runs as a coroutine.
        internal void Send(string message, object arg = null)
        {
            var m = Method(GetType(), message);
            if (m == null) return;
            try
            {
                var r = m.Invoke(this, m.GetParameters().Length == 1 ? new[] { arg } : null);
                if (r is IEnumerator e) StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (go == null || !go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Engine.StartRoutine(this, routine);
        }

        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time);
    }
}
