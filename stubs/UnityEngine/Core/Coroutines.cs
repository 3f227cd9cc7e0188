// Stand-in for Unity's coroutines and yield instructions: routines stepped by the frame loop. Part of the engine stand-in (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }

    /// <summary>A running routine; yielding it makes the yielder wait until it has finished.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Seconds, EndOfFrame, Routine, Operation }

        internal readonly MonoBehaviour _owner;
        internal readonly IEnumerator _routine;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal readonly List<Coroutine> _waiters = new List<Coroutine>();
        internal bool _done;
        internal Wait _wait;
        internal int _resumeFrame;
        internal float _resumeTime;
        internal object _operation;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
            _stack.Push(routine);
        }

        internal void Stop()
        {
            if (_done) return;
            _stack.Clear();
            Coroutines.Finish(this);
        }
    }

    /// <summary>Waits the given seconds of scaled time (Time.time).</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    /// <summary>Resumes after this frame's OnGUI, before destroyed objects are removed.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>A yield that keeps the coroutine waiting, frame by frame, while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset() { }
    }

    /// <summary>Waits real seconds; the clock starts when the coroutine first checks it, so an instance can be reused.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _seconds;
        private double _until = -1;

        public WaitForSecondsRealtime(float time) { _seconds = time; }

        public override bool keepWaiting
        {
            get
            {
                double now = Time.realtimeSinceStartupAsDouble;
                if (_until < 0) _until = now + _seconds;
                if (now < _until) return true;
                _until = -1;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }

        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }

        public override bool keepWaiting => _predicate();
    }

    /// <summary>The scheduler behind MonoBehaviour.StartCoroutine, driven by EngineLoop.</summary>
    internal static class Coroutines
    {
        private static readonly List<Coroutine> _running = new List<Coroutine>();
        private static List<Coroutine> _endOfFrame = new List<Coroutine>();
        private static readonly Dictionary<Type, PropertyInfo> _isDoneProps = new Dictionary<Type, PropertyInfo>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            _running.Add(co);
            Step(co);
            return co;
        }

        internal static void StopByRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in _running.ToArray())
            {
                if (co._owner == owner && co._routine == routine) co.Stop();
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            if (_running.Count == 0) return;
            foreach (Coroutine co in _running.ToArray())
            {
                if (ReferenceEquals(co._owner, owner)) co.Stop();
            }
        }

        internal static void Finish(Coroutine co)
        {
            if (co._done) return;
            co._done = true;
            co._wait = Coroutine.Wait.None;
            _running.Remove(co);
            // Whoever yielded this coroutine carries on at once, in the same frame.
            foreach (Coroutine waiter in co._waiters.ToArray())
            {
                if (!waiter._done && waiter._wait == Coroutine.Wait.Routine)
                {
                    waiter._wait = Coroutine.Wait.None;
                    Step(waiter);
                }
            }
            co._waiters.Clear();
        }

        /// <summary>Runs the routine until it yields something that makes it wait, or ends.</summary>
        private static void Step(Coroutine co)
        {
            while (!co._done)
            {
                if (co._stack.Count == 0)
                {
                    Finish(co);
                    return;
                }
                IEnumerator top = co._stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    co._stack.Clear();
                    Finish(co);
                    return;
                }
                if (co._done) return;
                if (!more)
                {
                    co._stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case null:
                        WaitFrame(co);
                        return;
                    case WaitForSeconds w:
                        co._wait = Coroutine.Wait.Seconds;
                        co._resumeTime = Time.time + w._seconds;
                        co._resumeFrame = Time.frameCount + 1;
                        return;
                    case WaitForEndOfFrame _:
                        co._wait = Coroutine.Wait.EndOfFrame;
                        _endOfFrame.Add(co);
                        return;
                    case Coroutine other:
                        if (other._done) continue;
                        co._wait = Coroutine.Wait.Routine;
                        other._waiters.Add(co);
                        return;
                    case IEnumerator nested:
                        // Nested routines, CustomYieldInstruction included, run inside this one.
                        co._stack.Push(nested);
                        continue;
                    default:
                        // In this stub, any yielded object with a public bool isDone property is
                        // awaited, found by reflection and cached per type. In Unity, only
                        // AsyncOperation and its subclasses are awaited this way, and any other
                        // object waits one frame.
                        if (IsDoneProperty(top.Current.GetType()) != null)
                        {
                            co._wait = Coroutine.Wait.Operation;
                            co._operation = top.Current;
                            if (IsDone(co._operation)) continue;
                            return;
                        }
                        // Anything else (a number, say) waits one frame, as in Unity.
                        WaitFrame(co);
                        return;
                }
            }
        }

        private static void WaitFrame(Coroutine co)
        {
            co._wait = Coroutine.Wait.NextFrame;
            co._resumeFrame = Time.frameCount + 1;
        }

        /// <summary>An AsyncOperation-like yield: waits for its isDone.</summary>
        private static PropertyInfo IsDoneProperty(Type t)
        {
            if (!_isDoneProps.TryGetValue(t, out PropertyInfo p))
            {
                p = t.GetProperty("isDone", BindingFlags.Public | BindingFlags.Instance);
                if (p != null && p.PropertyType != typeof(bool)) p = null;
                _isDoneProps[t] = p;
            }
            return p;
        }

        private static bool IsDone(object op) => (bool)IsDoneProperty(op.GetType()).GetValue(op);

        /// <summary>The frame's coroutine phase: resumes each routine whose wait is over.</summary>
        internal static void ResumeFrame()
        {
            if (_running.Count == 0) return;
            int frame = Time.frameCount;
            float time = Time.time;
            foreach (Coroutine co in _running.ToArray())
            {
                if (co._done) continue;
                bool ready;
                switch (co._wait)
                {
                    case Coroutine.Wait.NextFrame: ready = frame >= co._resumeFrame; break;
                    case Coroutine.Wait.Seconds: ready = frame >= co._resumeFrame && time >= co._resumeTime; break;
                    case Coroutine.Wait.Operation: ready = IsDone(co._operation); break;
                    default: ready = false; break;
                }
                if (!ready) continue;
                co._wait = Coroutine.Wait.None;
                co._operation = null;
                Step(co);
            }
        }

        /// <summary>Resumes the routines that yielded WaitForEndOfFrame; ones that yield it again wait for the next frame.</summary>
        internal static void ResumeEndOfFrame()
        {
            if (_endOfFrame.Count == 0) return;
            List<Coroutine> due = _endOfFrame;
            _endOfFrame = new List<Coroutine>();
            foreach (Coroutine co in due)
            {
                if (co._done || co._wait != Coroutine.Wait.EndOfFrame) continue;
                co._wait = Coroutine.Wait.None;
                Step(co);
            }
        }

        internal static void Reset()
        {
            _running.Clear();
            _endOfFrame.Clear();
        }
    }
}
