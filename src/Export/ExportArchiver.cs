using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using MiroRo.Data;
using MiroRo.Data.Banks;

namespace MiroRo.Export
{
    /// <summary>
    /// Export archive system.
    ///
    /// The export target is the local-assets folder that pt-theater bundles (public/local-assets/<projectName>/*).
    /// ChapterConfigData.export_root holds that folder's absolute path. When unset, ResolveExportRoot() falls back
    /// to a <c>public/local-assets</c> folder under the user profile.
    ///
    /// Folders under export_root:
    ///   {projectName}_archive/{timestamp}/   — previous export, captured before each new export
    ///   {projectName}_snapshots/{timestamp}/ — copy of the entire live export folder
    /// </summary>
    public static class ExportArchiver
    {
        /// <summary>
        /// Resolve the export root: empty until BankManager is initialized; outside the editor a
        /// local-assets folder under persistentDataPath; else the configured export_root, or the
        /// default folder under the user profile when it exists.
        /// </summary>
        public static string ResolveExportRoot()
        {
            // An empty result tells callers there is nowhere to export; every public method here
            // returns early on an empty root.
            var bm = BankManager.Instance;
            if (bm == null || !bm.IsInitialized)
                return "";     // no local destination until the Bank inits or a folder is manually selected

            // Player builds ignore the configured root and always write under persistentDataPath,
            // creating the folder on each call.
            if (!Application.isEditor)
            {
                var d = Path.Combine(Application.persistentDataPath, "local-assets");
                Directory.CreateDirectory(d);
                return d;
            }

            var cfg = bm.ChapterConfig?.GetActive().FirstOrDefault();
            // A configured root that no longer exists on disk is skipped rather than recreated.
            if (cfg != null && !string.IsNullOrEmpty(cfg.export_root) && Directory.Exists(cfg.export_root))
                return cfg.export_root;

            var initial = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var defaultRoot = Path.Combine(new string[] { initial, "Development", "projects", "MiriRo", "pt-theater", "public", "local-assets" });
            if (Directory.Exists(defaultRoot))
            {
                // Persisting the found default means later calls take the configured branch
                // instead of probing the profile again.
                SetExportRoot(defaultRoot);
                return defaultRoot;
            }
            return "";
        }

        public static void SetExportRoot(string path)
        {
            var bm = BankManager.Instance;
            // Without an initialized bank or an active chapter config the path is silently not
            // stored.
            if (bm == null || !bm.IsInitialized) return;
            var cfg = bm.ChapterConfig?.GetActive().FirstOrDefault();
            if (cfg == null) return;
            // A null path is stored as empty, which the check in ResolveExportRoot treats as
            // unset.
            cfg.export_root = path ?? "";
            bm.ChapterConfig.Update(cfg);
            BankManagerBehaviour.Instance?.ScheduleSave();
        }

        /// <summary>
        /// Move existing &lt;root&gt;/&lt;projectName&gt;/ to &lt;root&gt;/&lt;projectName&gt;_archive/&lt;timestamp&gt;/
        /// before the next export overwrites it.
        /// </summary>
        public static void ArchiveExisting(string exportRoot, string projectName)
        {
            if (string.IsNullOrEmpty(exportRoot) || string.IsNullOrEmpty(projectName)) return;
            var current = Path.Combine(exportRoot, projectName);
            if (!Directory.Exists(current)) return;

            // Second-resolution UTC stamp; two archives within one second share a folder, and the
            // move helpers then replace the earlier contents.
            string ts = NowIso();
            string archiveRoot = Path.Combine(exportRoot, projectName + "_archive");
            string dest = Path.Combine(archiveRoot, ts);
            try
            {
                // Only globals.json, chapters, audio and vo are moved; anything else, including
                // images, stays in the live folder for the next export to overwrite.
                Directory.CreateDirectory(dest);
                MoveIfExists(Path.Combine(current, "globals.json"), Path.Combine(dest, "globals.json"));
                MoveDirIfExists(Path.Combine(current, "chapters"), Path.Combine(dest, "chapters"));
                MoveDirIfExists(Path.Combine(current, "audio"),    Path.Combine(dest, "audio"));
                MoveDirIfExists(Path.Combine(current, "vo"),       Path.Combine(dest, "vo"));
            }
            catch (System.IO.IOException ex)
            {
                // A failure part way leaves some items moved and some not; it is logged so the
                // export can still proceed.
                Debug.LogWarning("[ExportArchiver] ArchiveExisting failed (non-fatal): " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Debug.LogWarning("[ExportArchiver] ArchiveExisting permission denied (non-fatal): " + ex.Message);
            }
        }

        /// <summary>
        /// Delete files from the live bundle that this export no longer references: images
        /// not among the last emitted image paths, and audio files not named by an active
        /// AudioManager row (uri / intro_uri). JSON files in the audio folder are kept.
        /// </summary>
        public static void PruneOrphanedAssets(string exportRoot, string projectName)
        {
            if (string.IsNullOrEmpty(exportRoot) || string.IsNullOrEmpty(projectName)) return;
            var bm = BankManager.Instance;
            if (bm == null || !bm.IsInitialized) return;
            var liveRoot = Path.Combine(exportRoot, projectName);
            if (!Directory.Exists(liveRoot)) return;

            var keepImages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If the exporter has not run, the keep set is empty and every image in the folder is
            // deleted.
            var emitted = MiroRo.Export.TheaterExporter.Instance?.LastEmittedImageRelPaths;
            if (emitted != null)
                foreach (var rel in emitted)
                    if (!string.IsNullOrEmpty(rel)) keepImages.Add(Path.GetFileName(rel));
            PruneFolder(Path.Combine(liveRoot, "images"), keepImages);

            // Audio: keep every file an active AudioManager row names.
            var keepAudio = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (bm.AudioManager != null)
                foreach (var am in bm.AudioManager.GetActive())
                {
                    if (!string.IsNullOrEmpty(am.uri)) keepAudio.Add(Path.GetFileName(am.uri));
                    if (!string.IsNullOrEmpty(am.intro_uri)) keepAudio.Add(Path.GetFileName(am.intro_uri));
                }
            // JSON files in the audio folder are kept whatever their name.
            PruneFolder(Path.Combine(liveRoot, "audio"), keepAudio, ".json");
        }

        static void PruneFolder(string dir, HashSet<string> expected, string keepExtension = null)
        {
            if (!Directory.Exists(dir)) return;
            try
            {
                // Recurses into subfolders, so nested files are pruned by bare name too; emptied
                // folders are left in place.
                foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    var name = Path.GetFileName(file);
                    if (keepExtension != null && file.EndsWith(keepExtension, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (expected.Contains(name)) continue;
                    // One locked file is logged and skipped so the rest of the folder is still
                    // pruned.
                    try { File.Delete(file); }
                    catch (Exception delEx) { Debug.LogWarning("[ExportArchiver] Could not prune " + file + ": " + delEx.Message); }
                }
            }
            catch (Exception ex) { Debug.LogWarning("[ExportArchiver] PruneFolder failed on " + dir + ": " + ex.Message); }
        }

        /// <summary>
        /// Copy the current export folder to &lt;root&gt;/&lt;projectName&gt;_snapshots/&lt;timestamp&gt;/.
        /// </summary>
        public static void CreateSnapshot(string exportRoot, string projectName)
        {
            if (string.IsNullOrEmpty(exportRoot) || string.IsNullOrEmpty(projectName)) return;
            var live = Path.Combine(exportRoot, projectName);
            if (!Directory.Exists(live))
            {
                Debug.LogWarning("[ExportArchiver] CreateSnapshot: no live bundle at " + live);
                return;
            }
            string ts = NowIso();
            // Snapshots are copies, so the live bundle remains in place for the next archive and
            // export.
            string dest = Path.Combine(Path.Combine(exportRoot, projectName + "_snapshots"), ts);
            try
            {
                CopyDirectoryRecursive(live, dest);
                Debug.Log("[ExportArchiver] Snapshot written -> " + dest);
            }
            catch (Exception ex)
            {
                // A failed copy can leave a partial snapshot folder behind.
                Debug.LogError("[ExportArchiver] CreateSnapshot failed: " + ex.Message);
            }
        }

        // ── Helpers ──────────────────────────────────────────────

        // Compact UTC timestamp used to name archive and snapshot folders.
        public static string NowIso()
        {
            // Example: 14:05:09 UTC on a given day gives "yyyyMMdd" followed by "T140509Z", which
            // sorts in time order as text.
            return DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ");
        }

        static void MoveIfExists(string src, string dst)
        {
            if (!File.Exists(src)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            // File.Move does not overwrite, so an existing target is removed first.
            if (File.Exists(dst)) File.Delete(dst);
            File.Move(src, dst);
        }

        static void MoveDirIfExists(string src, string dst)
        {
            if (!Directory.Exists(src)) return;
            // Directory.Move fails when the target exists, so any earlier folder at the same stamp
            // is deleted with its contents.
            if (Directory.Exists(dst)) Directory.Delete(dst, true);
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            Directory.Move(src, dst);
        }

        static void CopyDirectoryRecursive(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (var file in Directory.EnumerateFiles(src))
            {
                string name = Path.GetFileName(file);
                // Overwrite is on so copying into an existing snapshot folder replaces matching
                // files.
                File.Copy(file, Path.Combine(dst, name), true);
            }
            foreach (var sub in Directory.EnumerateDirectories(src))
            {
                string name = Path.GetFileName(sub);
                CopyDirectoryRecursive(sub, Path.Combine(dst, name));
            }
        }
    }
}
