using System;
using System.IO;
using MiroRo.Core;
using UnityEngine;

namespace MiroRo.Data
{
    /// <summary>
    /// The filesystem side of managing whole series (not their contents).
    /// Renaming and deleting happen here; what's in a series stays in
    /// ProjectFolderManager.
    ///
    /// A series is a folder, so renaming or removing it is done with the
    /// plain .NET filesystem calls below.
    ///
    /// Backups live in a separate tree (Backups/[root]/[series]) and follow the
    /// rename and the delete the same way.
    /// </summary>
    public static class SeriesFiles
    {
        // The longest name a series may have.
        public const int MAX_NAME_LENGTH = 80;

        /// <summary>The name as it would be saved: trimmed, with no trailing
        /// dots or spaces left on the end.</summary>
        public static string Clean(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // A trailing dot or space renames the series to something else:
            // Windows strips it from folder names.
            return raw.Trim().TrimEnd('.', ' ');
        }

        /// <summary>Null when `raw` would make a valid series name and doesn't
        /// already belong to someone else. `currentName` is exempt from the
        /// second check, or every rename would refuse because the name was
        /// taken by itself.</summary>
        public static string WhyNotAllowed(string raw, ProjectFolderManager.ProjectRoot root, string currentName)
        {
            string name = Clean(raw);
            if (string.IsNullOrEmpty(name))
                return Loc.T("A series needs a name.");
            if (name.Length > MAX_NAME_LENGTH)
                return Loc.F("That name is too long — keep it under {0} characters.", MAX_NAME_LENGTH);
            if (name == "." || name == "..")
                return Loc.T("That name means something else to your computer. Pick another.");

            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalid.Length; i++)
            {
                if (name.IndexOf(invalid[i]) >= 0)
                    return Loc.T("A series name can't use \\ / : * ? \" < > |");
            }

            // Unchanged apart from trimming counts as allowed, so Rename can treat it as a no-op;
            // an empty currentName never matches here.
            if (!string.IsNullOrEmpty(currentName) && string.Equals(name, currentName, StringComparison.Ordinal))
                return null;

            // Case-insensitively, because NTFS is: "Story" and "story" can't
            // coexist, and saying so here beats a confusing Move failure.
            string target = Path.Combine(RootPath(root), name);
            // A case-only rename of the series itself finds its own folder here and must still
            // pass, so the exemption is case-insensitive while the equality above is ordinal.
            if (Directory.Exists(target) && !string.Equals(name, currentName, StringComparison.OrdinalIgnoreCase))
                return Loc.F("You already have a series called '{0}'.", name);

            return null;
        }

        /// <summary>Renames a series on disk and in the backups tree.</summary>
        public static bool Rename(string oldName, ProjectFolderManager.ProjectRoot root, string rawNewName, out string error)
        {
            error = null;
            string newName = Clean(rawNewName);

            // Validation takes the raw text and cleans it again itself, so newName here and the
            // name it checked are the same.
            string problem = WhyNotAllowed(rawNewName, root, oldName);
            if (problem != null) { error = problem; return false; }
            // Exactly the old name after cleaning, for example "Story. " for "Story", needs no
            // Move at all.
            if (string.Equals(newName, oldName, StringComparison.Ordinal)) return true;

            string rootPath = RootPath(root);
            string from = Path.Combine(rootPath, oldName);
            string to = Path.Combine(rootPath, newName);

            // Checked after validation, so a name problem is reported before a missing folder.
            if (!Directory.Exists(from)) { error = Loc.F("'{0}' isn't there any more.", oldName); return false; }

            try
            {
                // Only a case-only change reaches here, because any other name that already exists
                // was refused by WhyNotAllowed.
                if (string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase))
                {
                    // A case-only change can't be one Move on a case-insensitive
                    // filesystem, so it goes through a name out of the way.
                    string bounce = Path.Combine(rootPath, oldName + "_renaming_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                    // If the second Move fails, the series stays under the bounce name and the
                    // error is still reported.
                    Directory.Move(from, bounce);
                    Directory.Move(bounce, to);
                }
                else Directory.Move(from, to);
            }
            catch (Exception e)
            {
                error = Loc.F("Couldn't rename it: {0}", e.Message);
                return false;
            }

            // Runs only after the series folder has moved; a failure there is logged and doesn't
            // undo the rename.
            MoveBackups(oldName, newName, root);
            Debug.Log($"[SeriesFiles] Renamed series \"{oldName}\" → \"{newName}\" ({root})");
            return true;
        }

        /// <summary>Puts the series in the OS bin, together with its backups
        /// and exported copies.</summary>
        public static bool SendToBin(string projectName, ProjectFolderManager.ProjectRoot root, out string error)
        {
            error = null;
            string path = Path.Combine(RootPath(root), projectName);
            if (!Directory.Exists(path))
            {
                // Already gone is the outcome asked for, so it's not a failure.
                Debug.Log($"[SeriesFiles] \"{projectName}\" was already gone.");
                return true;
            }

            // Nothing else is touched until the series itself is in the bin, so a failure leaves
            // everything where it was.
            if (!TrashInterop.Send(path, out string reason))
            {
                error = Loc.F("Couldn't move it to the bin: {0}", reason);
                return false;
            }

            // Left behind, the backups would be inherited by a later series
            // with the same name.
            BinOurCopies(projectName, root);

            Debug.Log($"[SeriesFiles] Sent series \"{projectName}\" ({root}) to the bin.");
            return true;
        }

        /// <summary>
        /// The backups, and the place this series is exported to. Both are
        /// copies of the folder we just removed, and both are namespaced by
        /// name alone. Left behind they'd be adopted by any new series that
        /// happens to share it.
        /// </summary>
        private static void BinOurCopies(string projectName, ProjectFolderManager.ProjectRoot root)
        {
            // Backups go first and don't depend on an export location existing.
            BinOne(Path.Combine(Application.persistentDataPath, "Backups", RootLabel(root), projectName), projectName + " (MiriRo backups)", projectName);
            string exportedRoot = ExportedRoot();
            // In the editor without the clone there's nowhere exported to, so only the backups are
            // binned.
            if (string.IsNullOrEmpty(exportedRoot)) return;
            BinOne(Path.Combine(exportedRoot, projectName), projectName + " (MiriRo export)", projectName);
            // Older exports sit beside the export, under the series name plus "_archive".
            BinOne(Path.Combine(exportedRoot, projectName + "_archive"), projectName + " (MiriRo older exports)", projectName);
        }

        private static void BinOne(string dir, string labelledName, string projectName)
        {
            try
            {
                if (!Directory.Exists(dir)) return;

                // Bin it under its own name, so the bin tells the user what each
                // item is.
                string parent = Path.GetDirectoryName(dir);
                // A path with no parent keeps its own name rather than being renamed.
                string tagged = string.IsNullOrEmpty(parent) ? dir : Path.Combine(parent, labelledName);
                // If something already has the labelled name, the folder is binned under its
                // original name instead of colliding.
                if (dir != tagged && !Directory.Exists(tagged)) { Directory.Move(dir, tagged); dir = tagged; }

                if (!TrashInterop.Send(dir, out string reason))
                    // The series is gone from the library, which is the point;
                    // this copy just stays where it was.
                    Debug.LogWarning($"[SeriesFiles] \"{projectName}\" is in the bin but {labelledName} is not: {reason}");
                else
                    Debug.Log($"[SeriesFiles] {labelledName} went to the bin too.");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[SeriesFiles] Couldn't bin {labelledName}: {e.Message}");
            }
        }

        /// <summary>Where the exported local-assets folder is. Outside the
        /// editor it sits in the persistent data folder; in the editor it is the
        /// cloned theater repo under the user profile, or nothing when that
        /// clone isn't there.</summary>
        private static string ExportedRoot()
        {
            if (!Application.isEditor)
                return Path.Combine(Application.persistentDataPath, "local-assets");

            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string cloned = Path.Combine(home, "Development", "projects", "MiriRo", "pt-theater", "public", "local-assets");
            // An empty string rather than null means "no export location"; the caller checks for
            // both.
            return Directory.Exists(cloned) ? cloned : "";
        }

        private static void MoveBackups(string oldName, string newName, ProjectFolderManager.ProjectRoot root)
        {
            try
            {
                string label = RootLabel(root);
                string from = Path.Combine(Application.persistentDataPath, "Backups", label, oldName);
                string to = Path.Combine(Application.persistentDataPath, "Backups", label, newName);

                // An existing destination is left alone rather than merged into
                // or overwritten.
                if (!Directory.Exists(from) || Directory.Exists(to)) return;

                Directory.Move(from, to);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[SeriesFiles] Renamed the series but not its backups: {e.Message}");
            }
        }

        /// <summary>Where the root lives on disk, as ProjectFolderManager
        /// reports it.</summary>
        public static string RootPath(ProjectFolderManager.ProjectRoot root)
        {
            return root == ProjectFolderManager.ProjectRoot.Yours
                ? ProjectFolderManager.YourStoriesPath
                : ProjectFolderManager.OtherPeoplesStoriesPath;
        }

        private static string RootLabel(ProjectFolderManager.ProjectRoot root)
        {
            // These labels are folder names in the backups tree, so changing them strands existing
            // backups.
            return root == ProjectFolderManager.ProjectRoot.Yours ? "Your Stories" : "Other People's Stories";
        }
    }
}
