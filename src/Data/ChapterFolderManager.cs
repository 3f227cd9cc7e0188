using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MiroRo.Data
{
    /// <summary>
    /// Manages the folder structure for chapters.
    /// Each chapter gets its own folder with a hidden ID file and subfolders for stencils.
    /// </summary>
    public static class ChapterFolderManager
    {
        private const string MARKER_FILENAME = ".chapter_id";
        private const string FINISHED_STENCILS_FOLDER = "Finished Stencils";
        private const string UNFINISHED_STENCILS_FOLDER = "Unfinished Stencils";

        /// <summary>
        /// Cache of chapter ID → folder path for quick lookups.
        /// Rebuilt when project loads or chapters are modified.
        /// </summary>
        private static Dictionary<string, string> _chapterFolderCache = new Dictionary<string, string>();
        /// <summary>
        /// False until the first scan. A scan marks the cache as initialised even when it fails or
        /// finds no project, so the next lookup does not rescan.
        /// </summary>
        private static bool _cacheInitialized = false;

        #region Path Helpers

        /// <summary>
        /// Get the folder path for a chapter by its UUID.
        /// Returns null if chapter folder doesn't exist.
        /// </summary>
        public static string GetChapterFolderPath(string chapterId)
        {
            if (string.IsNullOrEmpty(chapterId))
                return null;

            // The cache is filled lazily on first use; it is not checked against the disk on each
            // lookup.
            if (!_cacheInitialized)
                RefreshCache();

            if (_chapterFolderCache.TryGetValue(chapterId, out string path))
                return path;

            return null;
        }

        /// <summary>
        /// Get the Finished Stencils folder path for a chapter.
        /// Creates the folder if it doesn't exist.
        /// </summary>
        public static string GetFinishedStencilsPath(string chapterId)
        {
            var chapterPath = GetChapterFolderPath(chapterId);
            if (string.IsNullOrEmpty(chapterPath))
                return null;

            var stencilPath = Path.Combine(chapterPath, FINISHED_STENCILS_FOLDER);
            EnsureDirectoryExists(stencilPath);
            return stencilPath;
        }

        /// <summary>
        /// Get the Unfinished Stencils folder path for a chapter.
        /// Creates the folder if it doesn't exist.
        /// </summary>
        public static string GetUnfinishedStencilsPath(string chapterId)
        {
            var chapterPath = GetChapterFolderPath(chapterId);
            if (string.IsNullOrEmpty(chapterPath))
                return null;

            var stencilPath = Path.Combine(chapterPath, UNFINISHED_STENCILS_FOLDER);
            EnsureDirectoryExists(stencilPath);
            return stencilPath;
        }

        /// <summary>
        /// Get the full path to a stencil image by name.
        /// Searches Finished Stencils folder.
        /// </summary>
        public static string GetStencilImagePath(string chapterId, string stencilName)
        {
            if (string.IsNullOrEmpty(stencilName))
                return null;

            var finishedPath = GetFinishedStencilsPath(chapterId);
            if (string.IsNullOrEmpty(finishedPath))
                return null;

            // Only PNGs in Finished Stencils are looked up. The path is returned whether or not
            // the file exists.
            return Path.Combine(finishedPath, stencilName + ".png");
        }

        #endregion

        #region Folder Management

        /// <summary>
        /// Create a new chapter folder with the hidden ID file and subfolders.
        /// Returns the created folder path, or null if failed.
        /// </summary>
        public static string CreateChapterFolder(string chapterId, string folderName)
        {
            if (string.IsNullOrEmpty(chapterId) || string.IsNullOrEmpty(folderName))
            {
                Debug.LogError("[ChapterFolderManager] Cannot create chapter folder: missing ID or name");
                return null;
            }

            var projectPath = ProjectFolderManager.CurrentProjectPath;
            if (string.IsNullOrEmpty(projectPath))
            {
                Debug.LogError("[ChapterFolderManager] Cannot create chapter folder: no project path");
                return null;
            }

            // Sanitize folder name (remove invalid characters)
            var safeFolderName = SanitizeFolderName(folderName);
            // Names that are equal after sanitizing map to the same folder; when that folder
            // already belongs to another chapter, the chapter ID is appended to the name.
            var chapterPath = Path.Combine(projectPath, safeFolderName);

            try
            {
                var existingMarkerPath = Path.Combine(chapterPath, MARKER_FILENAME);
                if (File.Exists(existingMarkerPath) && File.ReadAllText(existingMarkerPath).Trim() != chapterId)
                    chapterPath = Path.Combine(projectPath, SanitizeFolderName(folderName + "_" + chapterId));

                // Create chapter folder
                EnsureDirectoryExists(chapterPath);

                // Write hidden ID file
                var idFilePath = Path.Combine(chapterPath, MARKER_FILENAME);
                // This marker is the only way RefreshCache links a folder to its chapter; renaming
                // the folder keeps the link.
                File.WriteAllText(idFilePath, chapterId);

                // Create subfolders
                EnsureDirectoryExists(Path.Combine(chapterPath, FINISHED_STENCILS_FOLDER));
                EnsureDirectoryExists(Path.Combine(chapterPath, UNFINISHED_STENCILS_FOLDER));

                // Update cache
                _chapterFolderCache[chapterId] = chapterPath;

                Debug.Log($"[ChapterFolderManager] Created chapter folder: {chapterPath} for {chapterId}");
                return chapterPath;
            }
            catch (Exception e)
            {
                Debug.LogError($"[ChapterFolderManager] Failed to create chapter folder: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Scan the project folder and rebuild the chapter folder cache.
        /// </summary>
        public static void RefreshCache()
        {
            _chapterFolderCache.Clear();

            var projectPath = ProjectFolderManager.CurrentProjectPath;
            if (string.IsNullOrEmpty(projectPath) || !Directory.Exists(projectPath))
            {
                Debug.LogWarning("[ChapterFolderManager] Cannot refresh cache: project path not set or doesn't exist");
                _cacheInitialized = true;
                return;
            }

            try
            {
                // Only the top-level subfolders of the project are scanned.
                var directories = Directory.GetDirectories(projectPath);

                foreach (var dir in directories)
                {
                    var idFilePath = Path.Combine(dir, MARKER_FILENAME);
                    if (File.Exists(idFilePath))
                    {
                        var chapterId = File.ReadAllText(idFilePath).Trim();
                        if (!string.IsNullOrEmpty(chapterId))
                        {
                            // When two folders share an ID, the first one listed wins.
                            // GetDirectories has no guaranteed order, so which one wins can vary.
                            if (_chapterFolderCache.ContainsKey(chapterId))
                            {
                                Debug.LogWarning($"[ChapterFolderManager] Duplicate chapter ID found: {chapterId}");
                            }
                            else
                            {
                                _chapterFolderCache[chapterId] = dir;
                                Debug.Log($"[ChapterFolderManager] Found chapter: {chapterId} at {dir}");
                            }
                        }
                    }
                }

                Debug.Log($"[ChapterFolderManager] Cache refreshed: found {_chapterFolderCache.Count} chapter(s)");
            }
            catch (Exception e)
            {
                Debug.LogError($"[ChapterFolderManager] Error scanning for chapters: {e.Message}");
            }

            _cacheInitialized = true;
        }

        /// <summary>
        /// Invalidate the cache. Call when project is changed or chapters are modified.
        /// </summary>
        public static void InvalidateCache()
        {
            _chapterFolderCache.Clear();
            _cacheInitialized = false;
        }

        /// <summary>
        /// Get all known chapter IDs.
        /// </summary>
        public static IEnumerable<string> GetAllChapterIds()
        {
            if (!_cacheInitialized)
                RefreshCache();

            // Returns a live view of the cache keys; a refresh while the caller is iterating will
            // invalidate the enumeration.
            return _chapterFolderCache.Keys;
        }

        /// <summary>
        /// Find chapter folder name by chapter ID (without full path).
        /// </summary>
        public static string GetChapterFolderName(string chapterId)
        {
            var path = GetChapterFolderPath(chapterId);
            if (string.IsNullOrEmpty(path))
                return null;

            return Path.GetFileName(path);
        }

        /// <summary>
        /// Check if a chapter folder exists.
        /// </summary>
        public static bool ChapterFolderExists(string chapterId)
        {
            return GetChapterFolderPath(chapterId) != null;
        }

        /// <summary>
        /// Ensure a chapter folder exists, creating it if necessary.
        /// Used when creating new chapters.
        /// </summary>
        public static string EnsureChapterFolderExists(string chapterId, string chapterName = null)
        {
            if (string.IsNullOrEmpty(chapterId))
            {
                Debug.LogError("[ChapterFolderManager] Cannot ensure chapter folder: missing chapter ID");
                return null;
            }

            var existing = GetChapterFolderPath(chapterId);
            // The disk is checked too, because a cached path can point to a folder that has since
            // been deleted.
            if (!string.IsNullOrEmpty(existing) && Directory.Exists(existing))
                return existing;

            // Create new folder with chapter name or ID
            var folderName = !string.IsNullOrEmpty(chapterName) ? chapterName : chapterId;
            return CreateChapterFolder(chapterId, folderName);
        }

        #endregion

        #region Migration from Legacy Structure

        /// <summary>
        /// Initialize chapter folders for a project.
        /// Ensures the project folder structure supports chapter folders.
        /// </summary>
        public static void InitializeForProject()
        {
            var projectPath = ProjectFolderManager.CurrentProjectPath;
            if (string.IsNullOrEmpty(projectPath))
            {
                Debug.LogWarning("[ChapterFolderManager] Cannot initialize: project path not set");
                return;
            }

            // Ensure the project folder exists
            if (!Directory.Exists(projectPath))
            {
                Directory.CreateDirectory(projectPath);
                Debug.Log($"[ChapterFolderManager] Created project directory: {projectPath}");
            }

            // Refresh the cache to get any existing chapter folders
            RefreshCache();

            Debug.Log($"[ChapterFolderManager] Initialized for project: {projectPath}");
        }

        #endregion

        #region Utility

        /// <summary>
        /// Ensure a directory exists, creating it if necessary.
        /// </summary>
        private static void EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Sanitize a folder name by removing invalid characters.
        /// </summary>
        private static string SanitizeFolderName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var result = name;
            foreach (var c in invalid)
            {
                result = result.Replace(c.ToString(), "_");
            }
            return result;
        }

        #endregion
    }
}
