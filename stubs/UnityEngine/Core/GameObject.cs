// Stand-in for Unity's GameObject: a named, tagged holder of components with its own active state. Part of the engine stand-in (see README).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the transform and component list, registers itself with EngineLoop on construction,
    /// and hands activation changes and Behaviour lifecycle calls to it.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        internal bool _dontDestroyOnLoad;
        private string _tag = "Untagged";

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            _transform = rect ? new RectTransform() : new Transform();
            _transform._gameObject = this;
            _components.Add(_transform);
            EngineLoop.Register(this);
            foreach (Type t in components)
            {
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
            }
        }

        public Transform transform => _transform;

        /// <summary>
        /// Any int is stored here, unlike Unity, which accepts only layers 0 to 31 and logs an
        /// error otherwise.
        /// </summary>
        public int layer { get; set; }

        public string tag
        {
            get => _tag;
            // Any non-empty string is accepted as a tag here, unlike Unity, which throws for a tag
            // that is not defined in the tag list.
            set => _tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool CompareTag(string tag) => _tag == tag;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = _transform; t != null; t = t._parent)
                {
                    if (!t._gameObject._activeSelf) return false;
                }
                return !_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) EngineLoop.HierarchyActivationChanged(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            if (_destroyed) return null;
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                // A GameObject has exactly one transform; asking for a RectTransform swaps it in.
                if (type == typeof(RectTransform) && !(_transform is RectTransform)) ReplaceTransformWithRect();
                return _transform;
            }
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
                }
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null)
            {
                Debug.LogWarning($"Can't add component '{type.Name}' to {name} because such a component is already added to the game object!");
                return null;
            }
            Component c = Component.Create(type, this);
            _components.Add(c);
            if (c is Behaviour b) EngineLoop.AddBehaviour(b);
            return c;
        }

        /// <summary>Unity gives a GameObject a RectTransform in place of its Transform when UI asks for one.</summary>
        private void ReplaceTransformWithRect()
        {
            Transform old = _transform;
            var rt = new RectTransform { _gameObject = this };
            Vector3 localPos = old.localPosition;
            rt._localRotation = old._localRotation;
            rt._localScale = old._localScale;
            rt._parent = old._parent;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            rt._children.AddRange(old._children);
            foreach (Transform child in rt._children) child._parent = rt;
            old._children.Clear();
            old._parent = null;
            _components[_components.IndexOf(old)] = rt;
            _transform = rt;
            rt.localPosition = localPos;
            old._destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (c is T t && !c._destroyed) return t;
            }
            return default;
        }

        internal Component GetComponent(Type type)
        {
            foreach (Component c in _components)
            {
                if (type.IsInstanceOfType(c) && !c._destroyed) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in _components)
            {
                if (c is T t && !c._destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                GameObject go = t._gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectInChildren(_transform, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectInChildren(_transform, includeInactive, found, false);
            return found.ToArray();
        }

        private static bool CollectInChildren<T>(Transform t, bool includeInactive, List<T> found, bool firstOnly)
        {
            GameObject go = t._gameObject;
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (Component c in go._components)
            {
                if (c is T x && !c._destroyed)
                {
                    found.Add(x);
                    if (firstOnly) return true;
                }
            }
            foreach (Transform child in t._children)
            {
                if (CollectInChildren(child, includeInactive, found, firstOnly) && firstOnly) return true;
            }
            return false;
        }

        /// <summary>Finds an active GameObject by name (Unity's rule: inactive ones are not found).</summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in EngineLoop.AllGameObjects())
            {
                // Only an exact name matches here, while Unity's Find also takes a slash-separated
                // path such as Parent/Child.
                if (go.name == name && go.activeInHierarchy) return go;
            }
            return null;
        }

        public static GameObject FindWithTag(string tag)
        {
            foreach (GameObject go in EngineLoop.AllGameObjects())
            {
                // A tag that is not defined just finds nothing here, unlike Unity, which throws.
                if (go._tag == tag && go.activeInHierarchy) return go;
            }
            return null;
        }
    }
}
