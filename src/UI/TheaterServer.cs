using System;
using System.Diagnostics;
using System.IO;
using MiroRo.Export;
using UnityEngine;

namespace MiroRo.UI
{
    /// <summary>
    /// The localhost theater: serves the shell from StreamingAssets and the
    /// project's exported assets from the export root. Implemented by
    /// theater-server.exe in StreamingAssets.
    /// </summary>
    public static class TheaterServer
    {
        static Process _proc;
        static bool _quitHooked;
        static bool _running;

        public static int Port { get; private set; }
        public static bool IsRunning => _running && _proc != null && !_proc.HasExited;
        /// <summary>
        /// Served on the local network too, so a phone on the same Wi-Fi can
        /// open the theater. Only meaningful while IsRunning.
        /// </summary>
        public static bool IsOnNetwork { get; private set; }

        // ---- The play trail ----------------------------------
        // Every play is APPENDED to one log, whose path is handed to the
        // server, so earlier runs survive in it. The file is deleted once it
        // outgrows about 200 KB, so it stays small.
        public static string TrailPath => Path.Combine(
            UnityEngine.Application.temporaryCachePath, "play-trail.log");

        /// <summary>The per-run key passed to the theater .exe, generated
        /// once and reused for later runs.</summary>
        public static string TrailKey { get; private set; }

        /// <summary>Called when a play begins: names the play so a single run
        /// is easy to spot among older ones in the shared log.</summary>
        public static void MarkPlay(string what)
        {
            try
            {
                var fi = new FileInfo(TrailPath);
                // Deleting before the append means the new play header always starts the fresh
                // file; older runs are lost only when the log passes 200,000 bytes.
                if (fi.Exists && fi.Length > 200_000) fi.Delete();
                File.AppendAllText(TrailPath,
                    $"{DateTime.Now:HH:mm:ss.fff} ===== Play {what} =====\n");
            }
            catch (Exception ex)
            {
                // Best effort by design — a session must never fail on the trail.
                UnityEngine.Debug.LogWarning($"[TheaterServer] play trail: {ex.Message}");
            }
        }

        /// <param name="lan">
        /// Serve the local network too.
        /// </param>
        public static void Start(int port, bool lan = false)
        {
            if (IsRunning) return;

            string shellRoot = Path.Combine(UnityEngine.Application.streamingAssetsPath, "theater");
            string exportRoot = ExportArchiver.ResolveExportRoot();
            string assetsRoot = string.IsNullOrEmpty(exportRoot)
                ? Path.Combine(UnityEngine.Application.persistentDataPath, "local-assets")
                : exportRoot;
            string exe = Path.Combine(UnityEngine.Application.streamingAssetsPath, "theater-server.exe");

            // The key is generated only while empty, so every restart in this session hands the
            // server the same key.
            if (string.IsNullOrEmpty(TrailKey)) TrailKey = Guid.NewGuid().ToString("N");

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = $"-port {port} -shell \"{shellRoot}\" -assets \"{assetsRoot}\"" +
                                $" -trail \"{TrailPath}\" -trail-key {TrailKey}" +
                                (lan ? " -lan" : ""),
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    CreateNoWindow = true,          // no console window
                };
                _proc = Process.Start(psi);
                Port = port;
                _running = true;
                IsOnNetwork = lan;
                // Hooking quitting only once keeps repeated starts from stacking several Stop
                // handlers.
                if (!_quitHooked)
                {
                    UnityEngine.Application.quitting += Stop;
                    _quitHooked = true;
                }
                UnityEngine.Debug.Log($"[TheaterServer] Started on http://localhost:{port}/" +
                                      (lan ? " and the local network" : "") +
                                      $" (shell={shellRoot}, local-assets={assetsRoot})");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[TheaterServer] Failed to launch {exe}: {ex.Message}");
                _proc = null;
                _running = false;
            }
        }

        public static void Stop()
        {
            try
            {
                // A server outliving the editor would hold its port, so it is
                // killed with the preview.
                if (_proc != null && !_proc.HasExited)
                    _proc.Kill();
            }
            catch
            {
                // swallow: nothing useful to do if the child is already gone
            }
            // State is reset even when Kill throws, so IsRunning and IsOnNetwork never report a
            // server that is gone.
            _proc = null;
            _running = false;
            IsOnNetwork = false;
        }
    }
}
