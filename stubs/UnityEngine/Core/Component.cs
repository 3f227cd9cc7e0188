// Stand-in for Unity's Component, Behaviour and MonoBehaviour: parts of a GameObject, the enabled flag, coroutines. Part of the engine stand-in (see README).
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] private static GameObject _constructingFor;
        internal GameObject _gameObject;

        protected Component()
        {
            // Set before the subclass constructor body runs, so field initialisers may use gameObject.
            _gameObject = _constructingFor;
        }

        internal static Component Create(Type type, GameObject owner)
        {
            GameObject previous = _constructingFor;
            _constructingFor = owner;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c._gameObject = owner;
                return c;
            }
            finally
            {
                _constructingFor = previous;
            }
        }

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?._transform;

        internal override string GetName() => _gameObject != null ? _gameObject.name : "";
        internal override void SetName(string value) { if (_gameObject != null) _gameObject.name = value; }

        public string tag
        {
            get => _gameObject.tag;
            set => _gameObject.tag = value;
        }

        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();

        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);

        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        // Lifecycle bookkeeping kept by EngineLoop.
        internal bool _awoken;
        internal bool _enableCalled;
        internal bool _started;
        internal bool _startQueued;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                EngineLoop.RefreshEnabled(this);
            }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine up to its first yield at once; Unity refuses on an inactive GameObject.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_destroyed || _gameObject == null || !_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine._owner == this) routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine) => Coroutines.StopByRoutine(this, routine);

        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }
}
