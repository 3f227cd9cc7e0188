// Stand-in for Unity's Rect: an axis-aligned float rectangle (x, y is the minimum corner). Part of the engine stand-in (see README).
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        private float _x;
        private float _y;
        private float _width;
        private float _height;

        public Rect(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            _width = width;
            _height = height;
        }

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public Rect(Rect source) : this(source._x, source._y, source._width, source._height) { }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) =>
            new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { get => _x; set => _x = value; }
        public float y { get => _y; set => _y = value; }
        public float width { get => _width; set => _width = value; }
        public float height { get => _height; set => _height = value; }

        public Vector2 position
        {
            get => new Vector2(_x, _y);
            set { _x = value.x; _y = value.y; }
        }

        public Vector2 size
        {
            get => new Vector2(_width, _height);
            set { _width = value.x; _height = value.y; }
        }

        /// <summary>Setting the centre moves the rect and keeps its size.</summary>
        public Vector2 center
        {
            get => new Vector2(_x + _width / 2f, _y + _height / 2f);
            set { _x = value.x - _width / 2f; _y = value.y - _height / 2f; }
        }

        // Setting a min or max edge moves that edge only; the opposite edge stays put.
        public float xMin
        {
            // For a negative width this gives the smaller of x and x + width, while Unity's xMin
            // always gives x (yMin likewise); so Contains and Overlaps here treat an inverted rect
            // as its normalised area, e.g. Rect(10, 0, -4, 5) contains (8, 1), where Unity's
            // Contains does not.
            get => Math.Min(_x, _x + _width);
            set { float oldMax = xMax; _x = value; _width = oldMax - _x; }
        }

        public float yMin
        {
            get => Math.Min(_y, _y + _height);
            set { float oldMax = yMax; _y = value; _height = oldMax - _y; }
        }

        public float xMax
        {
            // Unity gives x + width here even when width is negative; the stub gives the larger
            // edge instead, which also changes what the xMin setter keeps.
            get => Math.Max(_x, _x + _width);
            set => _width = value - _x;
        }

        public float yMax
        {
            get => Math.Max(_y, _y + _height);
            set => _height = value - _y;
        }

        public Vector2 min
        {
            get => new Vector2(xMin, yMin);
            set { xMin = value.x; yMin = value.y; }
        }

        public Vector2 max
        {
            get => new Vector2(xMax, yMax);
            set { xMax = value.x; yMax = value.y; }
        }

        /// <summary>True when the point lies inside; the max edges are excluded, as in Unity.</summary>
        public bool Contains(Vector2 point) =>
            point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public bool Contains(Vector3 point) => Contains(new Vector2(point.x, point.y));

        /// <summary>True when the two rects share some area (touching edges do not count).</summary>
        public bool Overlaps(Rect other) =>
            other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;

        public static bool operator ==(Rect a, Rect b) =>
            a._x == b._x && a._y == b._y && a._width == b._width && a._height == b._height;

        public static bool operator !=(Rect a, Rect b) => !(a == b);

        public bool Equals(Rect other) =>
            _x.Equals(other._x) && _y.Equals(other._y) && _width.Equals(other._width) && _height.Equals(other._height);

        public override bool Equals(object other) => other is Rect r && Equals(r);

        public override int GetHashCode() =>
            _x.GetHashCode() ^ (_width.GetHashCode() << 2) ^ (_y.GetHashCode() >> 2) ^ (_height.GetHashCode() >> 1);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", _x, _y, _width, _height);
    }
}
