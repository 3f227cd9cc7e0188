/*
 * Watches the top-level .png files of one folder and turns bursts of file events into a single
 * callback on the caller's thread. The FileSystemWatcher handlers only record the time and set a
 * pending flag. The caller must call Tick repeatedly, and Tick runs onChanged once the folder has
 * been quiet for the debounce period. NotifySelfWrite opens a 500 ms window in which events are
 * discarded, not delayed. A missing folder or a failed setup leaves _watcher null, so nothing is
 * ever flagged and Dispose has nothing to release.
 */
using System;
using System.IO;
using UnityEngine;

namespace MiroRo.Data.Banks
{
    public sealed class FolderWatcher : IDisposable
    {
        private readonly string _folderPath;
        private readonly Action _onChanged;
        private readonly int _debounceMs;
        private readonly FileSystemWatcher _watcher;
        /// <summary>
        /// Written in MarkEvent on the watcher's event thread and read in Tick on the caller's
        /// thread.
        /// </summary>
        private long _lastEventTicks;
        private long _selfWriteUntilTicks;
        private bool _hasPendingEvent;

        public FolderWatcher(string folderPath, Action onChanged, int debounceMs = 300)
        {
            _folderPath = folderPath;
            _onChanged = onChanged;
            _debounceMs = debounceMs;

            try
            {
                if (!Directory.Exists(folderPath))
                {
                    Debug.Log($"[FolderWatcher] Folder does not exist; watcher inert: {folderPath}");
                    return;
                }

                _watcher = new FileSystemWatcher(folderPath)
                {
                    Filter = "*.png",
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName
                        | NotifyFilters.LastWrite
                        | NotifyFilters.Size,
                };
                _watcher.Created += OnEvent;
                _watcher.Changed += OnEvent;
                _watcher.Deleted += OnEvent;
                _watcher.Renamed += OnRenamed;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[FolderWatcher] Failed to watch '{folderPath}': {ex.Message}");
                _watcher = null;
            }
        }

        /// <summary>Called by callers' own writers so they can suppress their own save's echo.</summary>
        public void NotifySelfWrite()
        {
            // Stores an absolute UTC expiry in ticks, which MarkEvent compares against. Calling
            // again moves the window to 500 ms after the latest call.
            _selfWriteUntilTicks = DateTime.UtcNow
                .AddMilliseconds(500)
                .Ticks;
        }

        /// <summary>Caller invokes this each frame. Fires OnChanged on the main thread when debounce settles.</summary>
        public void Tick()
        {
            if (!_hasPendingEvent) return;
            long now = DateTime.UtcNow.Ticks;
            // Ticks are 100 ns units, so dividing by TicksPerMillisecond gives milliseconds. With
            // the default 300 ms and events at 0 and 200 ms, a Tick at 450 ms sees 250 and waits,
            // while a Tick at 500 ms fires once.
            long elapsedMs = (now - _lastEventTicks) / TimeSpan.TicksPerMillisecond;
            if (elapsedMs < _debounceMs) return;

            _hasPendingEvent = false;
            // The flag is cleared before the callback runs, so an exception from onChanged is
            // logged and the callback is not retried.
            try { _onChanged?.Invoke(); }
            catch (Exception ex) { Debug.LogWarning($"[FolderWatcher] onChanged threw: {ex.Message}"); }
        }

        private void OnEvent(object sender, FileSystemEventArgs e) => MarkEvent();

        private void OnRenamed(object sender, RenamedEventArgs e) => MarkEvent();

        private void MarkEvent()
        {
            long now = DateTime.UtcNow.Ticks;
            if (now < _selfWriteUntilTicks) return;
            _lastEventTicks = now;
            _hasPendingEvent = true;
        }

        public void Dispose()
        {
            if (_watcher != null)
            {
                try
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Created -= OnEvent;
                    _watcher.Changed -= OnEvent;
                    _watcher.Deleted -= OnEvent;
                    _watcher.Renamed -= OnRenamed;
                    _watcher.Dispose();
                }
                catch { }
            }
        }
    }
}
