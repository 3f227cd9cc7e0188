// Stand-in for Unity's AsyncOperation: a finish flag, a completed event, and a coroutine can wait on it. Part of the engine stand-in (see README).
using System;

namespace UnityEngine
{
    /// <summary>
    /// A coroutine that yields this waits until it is done (keepWaiting). The owner finishes it on
    /// the main thread, which raises completed; a handler added after that runs at once, as
    /// Unity documents.
    /// </summary>
    public class AsyncOperation : CustomYieldInstruction
    {
        private Action<AsyncOperation> _completed;

        public bool isDone { get; private set; }

        public override bool keepWaiting => !isDone;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value?.Invoke(this);
                else _completed += value;
            }
            remove => _completed -= value;
        }

        internal void Finish()
        {
            if (isDone) return;
            isDone = true;
            Action<AsyncOperation> handlers = _completed;
            _completed = null;
            handlers?.Invoke(this);
        }
    }
}
