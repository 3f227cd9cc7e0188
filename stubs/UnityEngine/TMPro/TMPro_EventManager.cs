// Stand-in for TextMeshPro's event manager: TEXT_CHANGED_EVENT, raised whenever a text object regenerates its layout. Part of the engine stand-in (see README).
using System;
using System.Collections.Generic;

namespace TMPro
{
    /// <summary>A list of callbacks that can be added, removed and called; TMP's light event type.</summary>
    public class FastAction<A>
    {
        private readonly List<Action<A>> _delegates = new List<Action<A>>();

        public void Add(Action<A> rhs)
        {
            if (rhs != null && !_delegates.Contains(rhs)) _delegates.Add(rhs);
        }

        public void Remove(Action<A> rhs)
        {
            _delegates.Remove(rhs);
        }

        internal void Call(A param)
        {
            // A copy, because a handler may add or remove handlers while it runs.
            foreach (var d in _delegates.ToArray()) d(param);
        }
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }
}
