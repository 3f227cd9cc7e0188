using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using MiroRo.Data.Banks;
using MiroRo.UI;
using UnityEngine;

namespace MiroRo.Data
{
    /// <summary>
    /// Bundles the current series into a zip for sharing.
    ///
    /// Only files inside the project's known top-level folders and with an allowed
    /// extension are bundled, so a stray file dropped into a project folder cannot
    /// ride along.
    /// </summary>
    public static class ProjectZipExporter
    {
        /// <summary>Everything a shareable project may legitimately contain.</summary>
        private static readonly HashSet<string> AllowedExtensions = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            // Data
            ".csv", ".json",
            // Images
            ".png", ".webp",
            // Audio
            ".mp3", ".ogg", ".wav",
            // Fonts
            ".ttf", ".otf",
        };

        /// <summary>Top-level folders that belong to a project. Nothing else is bundled.</summary>
        private static readonly string[] BundledFolders =
        {
            "Banks",
            "Assets",
            "Chapters",
            "Orphaned",
        };

        /// <summary>
        /// Saves, then writes the zip to the desktop under a free name. Returns false with
        /// a user-facing message on any problem; never leaves a half-written file.
        /// </summary>
        public static bool RunInteractive(out string resultPath, out string errorMessage)
        {
            // Outputs are cleared first so every false return leaves resultPath null.
            resultPath = null;
            errorMessage = null;

            // Saving first makes the zip hold the current in-memory edits, not the last saved
            // state.
            BankManager.Instance.SaveAll();

            string source = ProjectFolderManager.CurrentProjectPath;
            string root = ProjectFolderManager.CurrentProjectName;
            if (string.IsNullOrEmpty(source) || !Directory.Exists(source))
            {
                errorMessage = "There's no open series to share.";
                return false;
            }

            var files = new List<string>();
            // Only the listed top-level folders are walked, so files at the project root are never
            // bundled.
            foreach (string folder in BundledFolders)
            {
                string path = Path.Combine(source, folder);
                if (!Directory.Exists(path))
                {
                    continue;
                }

                foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    // The extension check ignores case, so ".PNG" passes as ".png".
                    if (AllowedExtensions.Contains(Path.GetExtension(file)))
                    {
                        files.Add(file);
                    }
                }
            }

            if (files.Count == 0)
            {
                errorMessage = "This series has nothing to share yet.";
                return false;
            }

            // The project name becomes the zip name and its top-level folder, e.g. "Tale.zip"
            // holding "Tale/Banks/...".
            string desiredPath = CollisionFreePath(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), root + ".zip"));

            try
            {
                using (var stream = new FileStream(desiredPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (string file in files)
                    {
                        // Entries use forward slashes under a single root folder, the wrapper
                        // shape the importer accepts.
                        string entryName = root + "/" + Path.GetRelativePath(source, file).Replace('\\', '/');
                        archive.CreateEntryFromFile(file, entryName, System.IO.Compression.CompressionLevel.Optimal);
                    }
                }

                // A failed version bump only warns, since the zip is already complete.
                try
                {
                    BankManager.Instance.BumpVersion();
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[BankManager] BumpVersion failed: {e.Message}");
                }

                resultPath = desiredPath;
                Debug.Log($"[ProjectZipExporter] Wrote {desiredPath}");
                return true;
            }
            catch (System.Exception)
            {
                // Deliberately not e.ToString(): the exception names a storage path,
                // and this string is shown to the user.
                errorMessage = "Couldn't write the file to share. Your story itself is untouched.";
                Debug.LogError($"[ProjectZipExporter] {errorMessage}");
                // The partly written zip is removed so no half-written file remains; a failed
                // delete is ignored.
                try
                {
                    if (File.Exists(desiredPath))
                    {
                        File.Delete(desiredPath);
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Tries "name (2).zip" up to "name (9999).zip"; if all exist it returns the original path,
        /// which FileMode.Create then overwrites.
        /// </summary>
        private static string CollisionFreePath(string desiredPath)
        {
            if (!File.Exists(desiredPath))
            {
                return desiredPath;
            }

            string dir = Path.GetDirectoryName(desiredPath);
            string stem = Path.GetFileNameWithoutExtension(desiredPath);
            string ext = Path.GetExtension(desiredPath);

            for (int n = 2; n < 10000; n++)
            {
                string candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return desiredPath;
        }
    }
}
