// Stand-in for Unity's ScriptableObject: a data object outside any GameObject, made with CreateInstance. Part of the engine stand-in (see README).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>Unity warns against `new`; CreateInstance also sends Awake and OnEnable.</summary>
        protected ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }

        internal override void OnObjectDestroyed()
        {
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
        }
    }
}
