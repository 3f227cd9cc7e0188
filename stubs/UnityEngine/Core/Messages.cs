// Stand-in for Unity's message dispatch: finds Awake, Update, OnDestroy... by name, at any access level. Part of the engine stand-in (see README).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        private const BindingFlags FLAGS = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<(Type, string), MethodInfo> _cache = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// The most derived method of that name down to (not including) the engine's own base
        /// classes; private methods of a user base class count, as in Unity.
        /// </summary>
        internal static MethodInfo Find(Type type, string name)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue((type, name), out MethodInfo found)) return found;
                for (Type t = type; t != null && !IsEngineBase(t) && found == null; t = t.BaseType)
                {
                    // Unity matches the message's own signature: no parameters, or one bool for
                    // OnApplicationFocus/OnApplicationPause; an unrelated overload is not a message.
                    MethodInfo none = null, withBool = null;
                    foreach (MethodInfo m in t.GetMethods(FLAGS))
                    {
                        if (m.Name != name || m.IsGenericMethodDefinition) continue;
                        ParameterInfo[] ps = m.GetParameters();
                        if (ps.Length == 0) none = m;
                        else if (ps.Length == 1 && ps[0].ParameterType == typeof(bool)) withBool = m;
                    }
                    found = TakesBool(name) ? withBool ?? none : none;
                }
                _cache[(type, name)] = found;
                return found;
            }
        }

        private static bool TakesBool(string name) => name == "OnApplicationFocus" || name == "OnApplicationPause";

        private static bool IsEngineBase(Type t) =>
            t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component)
            || t == typeof(ScriptableObject) || t == typeof(Object) || t == typeof(object);

        internal static bool Has(object target, string name) => Find(target.GetType(), name) != null;

        /// <summary>Calls the message if the object has it; an exception is logged and swallowed, as Unity does.</summary>
        internal static object Send(object target, string name, object arg = null, bool hasArg = false)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return null;
            int count = m.GetParameters().Length;
            if (count == 1 && !hasArg) return null;
            try
            {
                return m.Invoke(target, count == 1 ? new[] { arg } : null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            return null;
        }
    }
}
