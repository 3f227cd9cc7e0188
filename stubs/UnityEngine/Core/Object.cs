// Stand-in for Unity's Object: base of every engine object, with Unity's "destroyed equals null" rule. Part of the engine stand-in (see README).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int _nextId;
        private string _name = "";
        internal readonly int _instanceId = System.Threading.Interlocked.Increment(ref _nextId);
        /// <summary>Set once the object is really gone; from then on it compares equal to null.</summary>
        internal bool _destroyed;
        /// <summary>Set by Destroy: the object goes at the end of the frame.</summary>
        internal bool _destroyPending;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        public HideFlags hideFlags { get; set; }

        // Components take their name from their GameObject, as in Unity.
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";

        public override string ToString() => IsAlive(this) ? $"{name} ({GetType().FullName})" : "null";

        public override bool Equals(object other)
        {
            // A non-engine object never equals an engine one; a destroyed one equals null.
            if (other != null && !(other is Object)) return false;
            return Same(this, other as Object);
        }

        public override int GetHashCode() => _instanceId;

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;

        private static bool Same(Object a, Object b)
        {
            bool aNull = !IsAlive(a), bNull = !IsAlive(b);
            if (aNull && bNull) return true;
            if (aNull || bNull) return false;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object o) => IsAlive(o);

        /// <summary>Removes the object at the end of the frame (a GameObject takes its children and components with it).</summary>
        public static void Destroy(Object obj)
        {
            if (!IsAlive(obj) || obj._destroyPending) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            obj._destroyPending = true;
            EngineLoop.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            obj._destroyPending = true;
            EngineLoop.DestroyNow(obj);
        }

        /// <summary>Scene loads only log in the stand-in, so this just marks the object.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go._dontDestroyOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (T found in EngineLoop.FindAll<T>(includeInactive)) return found;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return new List<T>(EngineLoop.FindAll<T>(includeInactive)).ToArray();
        }

        /// <summary>Called once the object is gone, after its messages ran; subclasses free what they hold.</summary>
        internal virtual void OnObjectDestroyed() { }
    }
}
