using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using MiroRo.Core;
using MiroRo.UI;
using UnityEngine;

namespace MiroRo.Data
{
    /// <summary>
    /// Installs a project zip another author shared: unpacks it to staging, finds the
    /// single project root inside (or accepts the one directly), then collision-safely
    /// renames to OTHER PEOPLE'S STORIES/&lt;name&gt;.
    /// </summary>
    public static class ProjectZipImporter
    {
        /// <summary>
        /// A zip carries no trusted total, so these cap what an archive or folder can make
        /// us write before anyone looks at it.
        /// </summary>
        private const long MaxImportBytes = 5L * 1024 * 1024 * 1024;

        /// <summary>
        /// Caps files and total bytes; exceeding either refuses the whole import.
        /// </summary>
        private const int MaxImportFiles = 100_000;

        /// <summary>
        /// Picks a file and tries to install it. False means the user backed out, or it
        /// failed with a message worth showing.
        /// </summary>
        public static bool RunInteractive(out string importedProjectPath, out string errorMessage)
        {
            importedProjectPath = null;
            errorMessage = null;

            string sourcePath = NativeFilePicker.PickZipFile("Open a MiriRo project");
            if (string.IsNullOrEmpty(sourcePath))
            {
                return false;
            }

            return ImportFromPath(sourcePath, out importedProjectPath, out errorMessage);
        }

        /// <summary>
        /// Installs a project already in hand: a zip or an unpacked folder.
        /// False on any failure, with nothing half-written left in staging.
        /// </summary>
        internal static bool ImportFromPath(string sourcePath, out string importedProjectPath, out string errorMessage)
        {
            importedProjectPath = null;
            errorMessage = null;

            if (string.IsNullOrEmpty(sourcePath))
            {
                errorMessage = "Couldn't open this project.";
                return false;
            }

            // Staging sits under the imported root with a ".staging-" prefix, which ListChildren
            // hides, and a unique GUID per attempt.
            string staging = Path.Combine(ProjectFolderManager.OtherPeoplesStoriesPath,
                $".staging-{Guid.NewGuid():N}");

            try
            {
                Directory.CreateDirectory(staging);

                // A folder and a zip arrive at staging in the same shape, so the root
                // autodetect below treats both alike.
                if (Directory.Exists(sourcePath))
                {
                    CopyFolderInto(sourcePath, staging);
                }
                else
                {
                    ExtractZipInto(sourcePath, staging);
                }

                // Null means neither staging nor its single child holds a Banks folder.
                string contentRoot = ResolveContentRoot(staging);
                if (contentRoot == null)
                {
                    errorMessage = "This doesn't look like a MiriRo story — it has none of a story's files inside.";
                    return false;
                }

                // The name comes from the source file or folder name, not from the folder inside
                // the zip.
                string desiredName = ProjectFolderManager.SanitizeFolderName(DeriveProjectName(sourcePath));
                if (string.IsNullOrEmpty(desiredName))
                {
                    desiredName = "Imported story";
                }

                string finalPath = CollisionFreePath(Path.Combine(ProjectFolderManager.OtherPeoplesStoriesPath, desiredName));
                // Staging and the target share a parent, so the move is a rename and never copies.
                Directory.Move(contentRoot, finalPath);

                importedProjectPath = finalPath;
                Debug.Log($"[ProjectZipImporter] Imported {sourcePath} -> {finalPath}");
                return true;
            }
            catch (Exception)
            {
                // Deliberately not e.ToString(): the exception carries staging and shelf
                // paths, and this string is shown to the user.
                errorMessage = "Couldn't import this project. Nothing on your shelf changed.";
                Debug.LogError($"[ProjectZipImporter] {errorMessage}");
                return false;
            }
            finally
            {
                // Runs on success too: after a move out of a wrapper, the emptied staging folder
                // still needs removing.
                if (Directory.Exists(staging))
                {
                    try
                    {
                        Directory.Delete(staging, true);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[ProjectZipImporter] Staging cleanup failed: {e.Message}");
                    }
                }
            }
        }

        private static void CopyFolderInto(string sourceDir, string destDir)
        {
            string root = Path.GetFullPath(sourceDir);
            long totalBytes = 0;
            int totalFiles = 0;

            // Iterative, and it never follows a directory or file link, so a link loop
            // or a link pointing outside the tree cannot be walked.
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                string dir = pending.Pop();

                foreach (string sub in Directory.GetDirectories(dir))
                {
                    // Linked folders are never pushed, so the walk cannot loop or leave the source
                    // tree.
                    if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        pending.Push(sub);
                    }
                }

                foreach (string file in Directory.GetFiles(dir))
                {
                    if (string.Equals(Path.GetFileName(file), ".DS_Store", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var info = new FileInfo(file);
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }

                    totalBytes += info.Length;
                    // Bytes are added before the file check, so one oversized file alone refuses
                    // the import.
                    if (totalBytes > MaxImportBytes || ++totalFiles > MaxImportFiles)
                    {
                        throw new IOException("Project is larger than any real one; import refused.");
                    }

                    // A null result means the relative path escapes staging; that file is skipped.
                    string dest = SafePath.Under(destDir, Path.GetRelativePath(root, file));
                    if (dest != null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // No overwrite: an existing target throws and fails the whole import.
                        File.Copy(file, dest, false);
                    }
                }
            }
        }

        private static void ExtractZipInto(string zipPath, string destDir)
        {
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Read))
            {
                // Totals are checked against the headers before anything is written.
                long totalBytes = 0;
                int totalFiles = 0;
                foreach (var entry in archive.Entries)
                {
                    totalBytes += entry.Length;
                    if (totalBytes > MaxImportBytes || ++totalFiles > MaxImportFiles)
                    {
                        throw new IOException("Zip is larger than any real project; import refused.");
                    }
                }

                foreach (var entry in archive.Entries)
                {
                    // Directory entries are skipped; folders are created from file paths.
                    if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith("/"))
                    {
                        continue; // directory entry; folders are created on demand below.
                    }

                    // macOS resource folders and Finder metadata are not story content.
                    if (entry.FullName.StartsWith("__MACOSX/") || string.Equals(entry.Name, ".DS_Store", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (!IsRegularFile(entry))
                    {
                        continue; // links and anything else that isn't really a file
                    }

                    // Zip slip: an entry name like ../../x must not resolve outside staging.
                    string destFile = SafePath.Under(destDir, entry.FullName);
                    if (destFile == null)
                    {
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                    using (var input = entry.Open())
                    using (var output = new FileStream(destFile, FileMode.CreateNew, FileAccess.Write))
                    {
                        // Refuse an entry that decompresses past its declared length, so
                        // it cannot slip past the caps checked above.
                        var buffer = new byte[81920];
                        long declared = entry.Length;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            declared -= read;
                            if (declared < 0)
                            {
                                throw new IOException($"{entry.FullName} holds more than it declares; import refused.");
                            }
                            output.Write(buffer, 0, read);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the Unix file type from the entry's external attributes. Entries with no
        /// type, regular files and directories pass; links and special files do not.
        /// </summary>
        private static bool IsRegularFile(ZipArchiveEntry entry)
        {
            // The high 16 bits hold the Unix mode; masking 0xF000 keeps only the file-type field.
            int fileType = (entry.ExternalAttributes >> 16) & 0xFFFF & 0xF000;
            // Zero means no Unix type was stored; such entries are accepted as plain files.
            if (fileType == 0)
            {
                return true;
            }
            if (fileType == 0x8000)
            {
                return true;
            }
            if (fileType == 0x4000)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A zip or folder might be a whole project (Banks/ inside), or a wrapper holding
        /// exactly one project folder. Autodetect rather than asking.
        /// </summary>
        private static string ResolveContentRoot(string stagingPath)
        {
            if (Directory.Exists(Path.Combine(stagingPath, "Banks")))
            {
                return stagingPath;
            }

            string[] children = Directory.GetDirectories(stagingPath);
            // A wrapper must hold exactly one folder; two or more folders are refused even if one
            // has Banks.
            if (children.Length == 1 && Directory.Exists(Path.Combine(children[0], "Banks")))
            {
                return children[0];
            }

            return null;
        }

        private static string DeriveProjectName(string sourcePath)
        {
            // Trailing separators are removed so a folder path still yields its name instead of
            // "".
            string name = Path.GetFileName(sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - ".zip".Length);
            }
            name = name.Replace(".ptproject", "");

            // Strip a trailing _v<n> suffix from the name.
            var match = Regex.Match(name, @"_v\d+$");
            if (match.Success)
            {
                name = name.Substring(0, name.Length - match.Length);
            }

            return name.Replace("\"", "");
        }

        private static string CollisionFreePath(string desiredPath)
        {
            if (!Directory.Exists(desiredPath))
            {
                return desiredPath;
            }

            string dir = Path.GetDirectoryName(desiredPath);
            string stem = Path.GetFileName(desiredPath);

            // Tries "name (2)" to "name (9999)"; unlike the exporter it throws when all exist, so
            // nothing is overwritten.
            for (int n = 2; n < 10000; n++)
            {
                string candidate = Path.Combine(dir, $"{stem} ({n})");
                if (!Directory.Exists(candidate))
                {
                    return candidate;
                }
            }

            throw new IOException("Too many collisions resolving import target.");
        }
    }
}
