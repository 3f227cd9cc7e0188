/*
 * Zips a project's Banks folder into the app's persistent data path whenever its contents differ
 * from the last zipped state. CreateOnLoad lists the files in a fixed order, and ComputeHash
 * hashes their relative paths and bytes. The result is compared with a hash file stored beside the
 * zips. Only when it differs does CreateOnLoad write a timestamped zip, record the new hash, and
 * call Prune. Any exception is logged as a warning and swallowed, so a failed backup never stops
 * project loading.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace MiroRo.Data
{
    /// <summary>
    /// Content-hashing rolling snapshots of a project's Banks/ directory.
    /// A new zip is written only when the Banks/ content hash changed since
    /// the last snapshot; the newest MAX_BACKUPS zips are kept.
    /// </summary>
    public static class ProjectBackup
    {
        /// <summary>
        /// Number of zips kept for each project after a new one is written.
        /// </summary>
        private const int MAX_BACKUPS = 30;

        public static void CreateOnLoad(string projectName, ProjectFolderManager.ProjectRoot root)
        {
            try
            {
                // A separate folder label for each root keeps same-named projects in the two roots
                // from sharing one backup folder.
                string rootFolder = root == ProjectFolderManager.ProjectRoot.Yours ? "Your Stories" : "Other People's Stories";
                string baseProjectPath = root == ProjectFolderManager.ProjectRoot.Yours
                    ? ProjectFolderManager.YourStoriesPath
                    : ProjectFolderManager.OtherPeoplesStoriesPath;
                string banksPath = Path.Combine(baseProjectPath, projectName, "Banks");
                if (!Directory.Exists(banksPath)) return;

                string backupDir = Path.Combine(Application.persistentDataPath, "Backups", rootFolder, projectName);
                Directory.CreateDirectory(backupDir);

                // Ordinal sorting fixes the file order, so the hash does not depend on the order
                // in which the file system lists files.
                var banksFiles = Directory.GetFiles(banksPath, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal).ToList();
                string currentHash = ComputeHash(banksPath, banksFiles);

                string hashFile = Path.Combine(backupDir, "latest-hash.txt");
                // The skip also requires at least one zip to exist, so if every zip is deleted,
                // the next load writes a new one even when nothing changed.
                if (File.Exists(hashFile)
                    && File.ReadAllText(hashFile).Trim() == currentHash
                    && Directory.GetFiles(backupDir, "*.zip").Length != 0)
                {
                    return;
                }

                // Names are precise to the second, and this format sorts chronologically as plain
                // text, which Prune relies on.
                string backupFilePath = Path.Combine(backupDir, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".zip");

                // A second load within the same second returns here without updating the hash, so
                // a later load tries again.
                if (File.Exists(backupFilePath)) return;

                using (var zip = ZipFile.Open(backupFilePath, ZipArchiveMode.Create))
                {
                    foreach (var file in banksFiles)
                    {
                        // The relative path has forward slashes and a "Banks/" prefix, so
                        // extracting the zip recreates the Banks folder.
                        string rel = "Banks/" + file.Substring(banksPath.Length + 1).Replace('\\', '/');
                        zip.CreateEntryFromFile(file, rel, CompressionLevel.Optimal);
                    }
                }

                // The hash is written only after the zip is closed, so an exception while zipping
                // leaves the old hash in place and the next load retries.
                File.WriteAllText(hashFile, currentHash);
                Prune(backupDir);
                Debug.Log($"[ProjectBackup] Backed up '{projectName}' → {Path.GetFileName(backupFilePath)}");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ProjectBackup] Backup failed for '{projectName}': {e.Message}");
            }
        }

        // Hashes each file's relative path plus its bytes, in the given order.
        private static string ComputeHash(string banksPath, System.Collections.Generic.List<string> banksFiles)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                foreach (var file in banksFiles)
                {
                    // Hashing the relative path as well as the bytes means renaming or moving a
                    // file changes the hash even when its contents do not.
                    byte[] relPath = Encoding.UTF8.GetBytes(file.Substring(banksPath.Length + 1).Replace('\\', '/'));
                    sha1.TransformBlock(relPath, 0, relPath.Length, null, 0);
                    byte[] bytes = File.ReadAllBytes(file);
                    sha1.TransformBlock(bytes, 0, bytes.Length, null, 0);
                }
                // SHA1.Hash can only be read after the final block has been processed.
                sha1.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return Convert.ToBase64String(sha1.Hash);
            }
        }

        // Deletes the oldest zips until at most MAX_BACKUPS remain.
        private static void Prune(string backupDir)
        {
            // Timestamp names sort oldest first, so index 0 is always the oldest zip.
            var zips = Directory.GetFiles(backupDir, "*.zip").OrderBy(p => p, StringComparer.Ordinal).ToList();
            while (zips.Count > MAX_BACKUPS)
            {
                File.Delete(zips[0]);
                zips.RemoveAt(0);
            }
        }
    }
}
