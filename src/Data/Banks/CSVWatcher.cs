using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Watches CSV files for external changes and triggers reload.
    /// </summary>
    public class CSVWatcher : IDisposable
    {
        /// <summary>
        /// Raises events on a thread-pool thread, so everything it touches is shared with the main
        /// thread and guarded by _lockObject.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Keyed by the file's path relative to the watched directory, as the watcher's events
        /// name it, so files in subdirectories (chapters/) are found too.
        /// </summary>
        private HashSet<string> _watchedFiles = new HashSet<string>();
        /// <summary>
        /// Last write time seen per file, used to skip change events that carry no new write.
        /// </summary>
        private Dictionary<string, DateTime> _lastWriteTimes = new Dictionary<string, DateTime>();
        private Dictionary<string, Action> _reloadCallbacks = new Dictionary<string, Action>();
        private string _directory;

        // Debounce timer to avoid rapid-fire reloads
        private const int DebounceMs = 500;
        /// <summary>
        /// At most one pending timer per file; a new change for the file disposes the old timer and
        /// starts a fresh one.
        /// </summary>
        private Dictionary<string, System.Threading.Timer> _debounceTimers = new Dictionary<string, System.Threading.Timer>();
        private readonly object _lockObject = new object();

        // Queue for processing file changes on Unity main thread
        private Queue<string> _pendingReloads = new Queue<string>();

        /// <summary>
        /// Raised on the thread that calls ProcessPendingReloads, after that file's reload callback
        /// has run.
        /// </summary>
        public event Action<string> OnFileChanged;

        public CSVWatcher(string directory)
        {
            _directory = directory;

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // LastWrite and Size both fire on a save, so one save often produces several Changed
            // events; the debounce folds them into one reload.
            _watcher = new FileSystemWatcher(directory)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                Filter = "*.csv",
                EnableRaisingEvents = true,
                IncludeSubdirectories = true
            };

            // Only Changed and Created are handled; deletes and renames trigger no reload.
            _watcher.Changed += OnWatcherChanged;
            _watcher.Created += OnWatcherCreated;

            Debug.Log($"[CSVWatcher] Watching directory: {directory}");
        }

        /// <summary>
        /// Register a file to watch.
        /// </summary>
        public void Watch(string filePath, Action reloadCallback)
        {
            // Registering the same name again replaces its callback; the recorded write time means
            // the file's current state is never taken as a change.
            lock (_lockObject)
            {
                string fileName = Path.GetRelativePath(_directory, filePath);
                _watchedFiles.Add(fileName);
                _reloadCallbacks[fileName] = reloadCallback;

                if (File.Exists(filePath))
                {
                    _lastWriteTimes[fileName] = File.GetLastWriteTime(filePath);
                }
            }
        }

        /// <summary>
        /// Stop watching a file.
        /// </summary>
        public void Unwatch(string filePath)
        {
            lock (_lockObject)
            {
                string fileName = Path.GetRelativePath(_directory, filePath);
                _watchedFiles.Remove(fileName);
                _reloadCallbacks.Remove(fileName);
                _lastWriteTimes.Remove(fileName);

                if (_debounceTimers.TryGetValue(fileName, out var timer))
                {
                    timer.Dispose();
                    _debounceTimers.Remove(fileName);
                }
            }
        }

        /// <summary>
        /// Process pending file changes. Call from MonoBehaviour.Update().
        /// </summary>
        public void ProcessPendingReloads()
        {
            // Callbacks run while the lock is held, so a callback that blocks also blocks watcher
            // events; Watch and Unwatch can re-enter because C# locks are reentrant on the same
            // thread.
            lock (_lockObject)
            {
                while (_pendingReloads.Count > 0)
                {
                    string fileName = _pendingReloads.Dequeue();
                    // A file unwatched after being queued has no callback left and is dropped
                    // here.
                    if (_reloadCallbacks.TryGetValue(fileName, out var callback))
                    {
                        try
                        {
                            Debug.Log($"[CSVWatcher] Reloading: {fileName}");
                            // A throwing callback is logged and skips OnFileChanged for that file
                            // only; the loop goes on to the next queued file.
                            callback?.Invoke();
                            OnFileChanged?.Invoke(fileName);
                        }
                        catch (Exception e)
                        {
                            Debug.LogError($"[CSVWatcher] Error reloading {fileName}: {e.Message}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Notify that our own save happened (to avoid triggering our own reload).
        /// </summary>
        public void NotifySaved(string filePath)
        {
            // Call after the editor's own write so the stamp it left matches and HandleFileChange
            // ignores it.
            lock (_lockObject)
            {
                string fileName = Path.GetRelativePath(_directory, filePath);
                if (File.Exists(filePath))
                {
                    // Update last write time so we don't reload our own save
                    _lastWriteTimes[fileName] = File.GetLastWriteTime(filePath);
                }
            }
        }

        private void OnWatcherChanged(object sender, FileSystemEventArgs e)
        {
            // e.Name is the path relative to the watched directory, the key _watchedFiles uses.
            HandleFileChange(e.Name);
        }

        private void OnWatcherCreated(object sender, FileSystemEventArgs e)
        {
            HandleFileChange(e.Name);
        }

        private void HandleFileChange(string fileName)
        {
            lock (_lockObject)
            {
                if (!_watchedFiles.Contains(fileName))
                {
                    return;
                }

                string filePath = Path.Combine(_directory, fileName);
                if (!File.Exists(filePath))
                {
                    return;
                }

                DateTime currentWriteTime = File.GetLastWriteTime(filePath);

                // Check if this is actually a new write (not our own save)
                if (_lastWriteTimes.TryGetValue(fileName, out var lastTime))
                {
                    // A stamp within 100 ms of the recorded one counts as a write already seen, so
                    // repeat events and the editor's own saves are skipped.
                    if (Math.Abs((currentWriteTime - lastTime).TotalMilliseconds) < 100)
                    {
                        // Same write, probably our own - skip
                        return;
                    }
                }

                // Recorded before the debounce fires, so later events for this same write are
                // dropped by the check above.
                _lastWriteTimes[fileName] = currentWriteTime;

                // Debounce - cancel existing timer and start new one
                if (_debounceTimers.TryGetValue(fileName, out var existingTimer))
                {
                    existingTimer.Dispose();
                }

                // One-shot timer: it fires once, 500 ms after the last change, on a thread-pool
                // thread and only queues the file, so the reload itself runs on the main thread.
                _debounceTimers[fileName] = new System.Threading.Timer(
                    _ => QueueReload(fileName),
                    null,
                    DebounceMs,
                    System.Threading.Timeout.Infinite
                );
            }
        }

        private void QueueReload(string fileName)
        {
            lock (_lockObject)
            {
                // Clean up timer
                if (_debounceTimers.TryGetValue(fileName, out var timer))
                {
                    timer.Dispose();
                    _debounceTimers.Remove(fileName);
                }

                // A file already waiting for a reload is not queued twice.
                if (!_pendingReloads.Contains(fileName))
                {
                    _pendingReloads.Enqueue(fileName);
                }
            }
        }

        public void Dispose()
        {
            // Events are turned off before the timers are disposed, so no new timer is made during
            // teardown; a timer callback already running can still queue a reload.
            _watcher.EnableRaisingEvents = false;
            _watcher.Changed -= OnWatcherChanged;
            _watcher.Created -= OnWatcherCreated;
            _watcher.Dispose();

            lock (_lockObject)
            {
                foreach (var timer in _debounceTimers.Values)
                {
                    timer.Dispose();
                }
                _debounceTimers.Clear();
            }

            Debug.Log("[CSVWatcher] Disposed");
        }
    }
}
