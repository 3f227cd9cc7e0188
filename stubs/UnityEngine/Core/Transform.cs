// Stand-in for Unity's Transform: the hierarchy (parent, ordered children) and local/world position, rotation and scale. Part of the engine stand-in (see README).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = new Vector3(1f, 1f, 1f);

        internal Transform() { }

        // RectTransform derives localPosition from its anchors, so these go through virtuals.
        public virtual Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Vector3 localEulerAngles
        {
            get => _localRotation.eulerAngles;
            set => _localRotation = Quaternion.Euler(value);
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>The product of the scales up the chain; like Unity's, only exact without rotation.</summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = _localScale;
                for (Transform p = _parent; p != null; p = p._parent)
                {
                    s = new Vector3(s.x * p._localScale.x, s.y * p._localScale.y, s.z * p._localScale.z);
                }
                return s;
            }
        }

        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);

        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);

        public Vector3 TransformPoint(Vector3 p)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                Vector3 s = t._localScale;
                p = t._localRotation * new Vector3(p.x * s.x, p.y * s.y, p.z * s.z) + t.localPosition;
            }
            return p;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            p = Quaternion.Inverse(_localRotation) * (p - localPosition);
            return new Vector3(Div(p.x, _localScale.x), Div(p.y, _localScale.y), Div(p.z, _localScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>
        /// Moves this under <paramref name="parent"/> as its last child. With worldPositionStays the
        /// world position, rotation and scale are kept by changing the local ones.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError($"Cannot make '{name}' a child of its own descendant '{parent.name}'.");
                return;
            }
            GameObject go = _gameObject;
            bool wasActive = go.activeInHierarchy;
            Vector3 worldPos = default, worldScale = default;
            Quaternion worldRot = default;
            if (worldPositionStays)
            {
                worldPos = position;
                worldRot = rotation;
                worldScale = lossyScale;
            }
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays)
            {
                rotation = worldRot;
                Vector3 ps = parent != null ? parent.lossyScale : new Vector3(1f, 1f, 1f);
                _localScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
                position = worldPos;
            }
            if (wasActive != go.activeInHierarchy) EngineLoop.HierarchyActivationChanged(go);
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        /// <summary>Finds a child by name, or a descendant by a "a/b" path; inactive children count.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t._children)
                {
                    if (c.name == part) { next = c; break; }
                }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == parent) return true;
            }
            return false;
        }

        public int GetSiblingIndex() => _parent == null ? EngineLoop.RootIndex(this) : _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // On a root transform this stub returns without changing anything, unlike Unity, which
            // also reorders root objects among the scene's roots; so SetAsFirstSibling and
            // SetAsLastSibling on a root do nothing here, even though GetSiblingIndex still
            // reports the root's order.
            if (_parent == null) return;
            List<Transform> list = _parent._children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Enumerates a snapshot, so destroying or moving children inside the loop is safe.</summary>
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    }
}
