// Stand-in for the Unity engine (headless): Rect, Bounds, BoneWeight, Resolution.
using System;

namespace UnityEngine
{
    public struct Rect
    {
        float _x, _y, _w, _h;
        public Rect(float x, float y, float width, float height) { _x = x; _y = y; _w = width; _h = height; }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x => _x;
        public float y => _y;
        public float width { get => _w; set => _w = value; }
        /// <summary>
        /// Only width can be set here. Unity's Rect also lets x, y and height be set.
        /// </summary>
        public float height => _h;
        public float xMax => _x + _w;
        public float yMax => _y + _h;
        public Vector2 center => new Vector2(_x + _w / 2f, _y + _h / 2f);

        /// <summary>
        /// A negative width or height still contains points here. Unity's Contains(Vector2) returns
        /// false for such a rect unless the allowInverse overload is used.
        /// </summary>
        public bool Contains(Vector2 p) => p.x >= Math.Min(_x, xMax) && p.x < Math.Max(_x, xMax) && p.y >= Math.Min(_y, yMax) && p.y < Math.Max(_y, yMax);

        public override string ToString() => $"(x:{_x:F2}, y:{_y:F2}, width:{_w:F2}, height:{_h:F2})";
    }

    public struct Bounds
    {
        Vector3 _center, _extents;
        public Bounds(Vector3 center, Vector3 size) { _center = center; _extents = size * 0.5f; }

        public Vector3 center => _center;
        public Vector3 extents => _extents;
        public Vector3 size => _extents * 2f;
        public Vector3 min => _center - _extents;
        public Vector3 max => _center + _extents;

        void SetMinMax(Vector3 lo, Vector3 hi) { _extents = (hi - lo) * 0.5f; _center = lo + _extents; }

        public void Encapsulate(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            SetMinMax(new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z)),
                      new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z)));
        }

        public void Encapsulate(Bounds b)
        {
            Encapsulate(b.min);
            Encapsulate(b.max);
        }

        public void Expand(float amount) => _extents += Vector3.one * (amount * 0.5f);

        public override string ToString() => $"Center: {_center}, Extents: {_extents}";
    }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
    }

    public struct Resolution
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public override string ToString() => $"{width} x {height}";
    }
}
