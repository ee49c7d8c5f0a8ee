// Stand-in for the Unity engine (headless): Transform, the hierarchy and local/world space.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Vector3 _lp = Vector3.zero, _ls = Vector3.one;
        Quaternion _lr = Quaternion.identity;
        Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { internal get => _ls; set => _ls = value; }
        public Transform parent => _parent;
        internal Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }

        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.localToWorldMatrix.MultiplyPoint3x4(_lp);
            set => _lp = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; internal set => rotation = Quaternion.Euler(value); }
        internal Vector3 localEulerAngles { get => _lr.eulerAngles; set => _lr = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies the local scales up the chain component by component; Unity derives
        /// lossyScale from the combined rotation and scale matrix, so the two differ under a
        /// rotated parent with non-uniform scale.
        /// </summary>
        internal Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        internal Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(_lp, _lr, _ls);
                return _parent == null ? m : _parent.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.InverseAffine();

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        internal Vector3 TransformDirection(Vector3 d) => rotation * d;
        internal Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        internal Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        internal Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        internal void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            for (var a = p; a != null; a = a._parent) if (a == this) return;   // no cycles
            if (!worldPositionStays) { SetParentRaw(p); return; }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            SetParentRaw(p);
            _lr = p == null ? wr : Quaternion.Inverse(p.rotation) * wr;
            _lp = p == null ? wp : p.worldToLocalMatrix.MultiplyPoint3x4(wp);
            if (p != null)
            {
                var ps = p.lossyScale;
                ws = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            _ls = ws;
        }

        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        internal void SetParentRaw(Transform p)
        {
            if (_parent == p) return;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
        }

        internal void AttachTo(Transform p) { _parent = p; p.children.Add(this); }

        internal void CopyLocal(Transform src) { _lp = src._lp; _lr = src._lr; _ls = src._ls; }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Walks a snapshot of the children, so moving children to another parent inside a foreach
        /// still reaches every one; Unity's enumerator reads the live list by index and skips some
        /// children in that case.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        // Path of child names separated by '/', inactive children included.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        // Depth first, this object's components first; inactive objects only when asked.
        internal void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            CollectFrom(list, includeInactive);
        }

        void CollectFrom<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeSelf) return;
            foreach (var c in gameObject.components) if (!c.destroyed && c is T t) list.Add(t);
            foreach (var ch in children) ch.CollectFrom(list, includeInactive);
        }

        internal override void DestroyNow() { }   // a Transform goes with its GameObject only
    }
}
