/*
 * Maps a story project onto folders under the app's persistent data path. A project lives in
 * either the Your Stories or the Other People's Stories root, with Chapters, Banks and Orphaned
 * folders inside, and chapters hold sheet folders of image files. The class keeps one static
 * current project name, chapter name and root, and every path property is recomputed from them on
 * each read, so setting the name or root first redirects all later paths. InitializeProject,
 * SetCurrentProject and LoadProject set that state and create missing folders. LoadProject then
 * reinitializes BankManager from the project's Banks folder, refreshes StoryRegistry and adds a
 * credits row when none is active. Sheet helpers create, rename and delete folders under Chapters,
 * moving a deleted sheet's files into Orphaned.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using MiroRo.Data.Banks;

namespace MiroRo.Data
{
    /// <summary>
    /// Manages the YOUR STORIES / OTHER PEOPLE'S STORIES folder structure.
    /// Handles project folders, chapter folders, and sheet folders with image files.
    /// </summary>
    public static class ProjectFolderManager
    {
        /// <summary>
        /// Chooses which stories folder a project lives under; InitializeProject, SetCurrentProject
        /// and LoadProject take it to switch between the author's own projects and imported ones.
        /// </summary>
        public enum ProjectRoot
        {
            Yours,
            Imported,
        }

        // Folder names
        private const string CHAPTERS_FOLDER_NAME = "Chapters";
        /// <summary>
        /// Banks, Chapters and Orphaned are also among the top-level folders ProjectZipExporter
        /// bundles, and ProjectZipImporter recognises a project by its Banks folder.
        /// </summary>
        private const string BANKS_FOLDER_NAME = "Banks";
        private const string ORPHANED_FOLDER_NAME = "Orphaned";

        public static string YourStoriesPath =>
            Path.Combine(Application.persistentDataPath, "Your Stories");

        /// <summary>
        /// ProjectZipImporter installs shared projects into this root and unpacks into ".staging-"
        /// folders inside it.
        /// </summary>
        public static string OtherPeoplesStoriesPath =>
            Path.Combine(Application.persistentDataPath, "Other People's Stories");

        /// <summary>
        /// Any value outside the two named members, such as a cast integer, throws
        /// ArgumentOutOfRangeException instead of producing a path.
        /// </summary>
        private static string RootPath(ProjectRoot root) => root switch
        {
            ProjectRoot.Yours => YourStoriesPath,
            ProjectRoot.Imported => OtherPeoplesStoriesPath,
            _ => throw new ArgumentOutOfRangeException(nameof(root)),
        };

        /// <summary>Current project folder path (assuming a project has been created)</summary>
        public static string CurrentProjectPath
        {
            get
            {
                // The name starts null, so before any project is chosen paths fall back to an
                // "Unnamed" folder under the current root; for example, BanksPath is then Your
                // Stories/Unnamed/Banks.
                if (string.IsNullOrEmpty(currentProjectName))
                {
                    Debug.LogWarning("[ProjectFolderManager] CurrentProjectPath accessed with no project set");
                    return Path.Combine(RootPath(_currentProjectRoot), "Unnamed");
                }
                // Example: root Imported and name "My Tale" give <persistentDataPath>/Other
                // People's Stories/My Tale.
                return Path.Combine(RootPath(_currentProjectRoot), currentProjectName);
            }
        }

        public static ProjectRoot CurrentProjectRoot => _currentProjectRoot;

        /// <summary>Path to the Banks folder within current project</summary>
        public static string BanksPath => Path.Combine(CurrentProjectPath, BANKS_FOLDER_NAME);

        /// <summary>Path to the Chapters folder within current project</summary>
        public static string ChaptersPath => Path.Combine(CurrentProjectPath, CHAPTERS_FOLDER_NAME);

        /// <summary>Path to the current chapter folder</summary>
        public static string CurrentChapterPath => Path.Combine(ChaptersPath, currentChapterName);

        /// <summary>Path to the Orphaned folder for misplaced content</summary>
        public static string OrphanedPath => Path.Combine(CurrentProjectPath, ORPHANED_FOLDER_NAME);

        /// <summary>Current project name (for folder naming)</summary>
        public static string CurrentProjectName
        {
            get => currentProjectName;
            set
            {
                // Null or empty values are ignored and the previous name stays, so once set the
                // name can't be cleared back to null.
                if (!string.IsNullOrEmpty(value))
                {
                    // The getter returns the sanitized form, which can differ from what was
                    // assigned.
                    currentProjectName = SanitizeFolderName(value);
                }
            }
        }

        /// <summary>Current chapter name</summary>
        public static string CurrentChapterName
        {
            get => currentChapterName;
            set
            {
                // Same rule as the project name; since the chapter starts as "Chapter 1",
                // CurrentChapterPath always has a chapter segment.
                if (!string.IsNullOrEmpty(value))
                {
                    currentChapterName = SanitizeFolderName(value);
                }
            }
        }

        /// <summary>
        /// Initialize project structure. Creates project folder, Chapters folder, and Banks folder.
        /// </summary>
        public static void InitializeProject(string chapterName = null, string projectName = null, ProjectRoot root = ProjectRoot.Yours)
        {
            // The root is set first because every path below derives from it. Names left null keep
            // their earlier values, so a call with no arguments rebuilds the folders of whatever
            // project is current.
            _currentProjectRoot = root;

            if (!string.IsNullOrEmpty(projectName))
            {
                CurrentProjectName = projectName;
            }
            if (!string.IsNullOrEmpty(chapterName))
            {
                CurrentChapterName = chapterName;
            }

            try
            {
                // Creates the stories root, the project folder, Chapters with the current chapter
                // inside, Banks and Orphaned; folders that already exist are left as they are.
                EnsureDirectoryExists(RootPath(_currentProjectRoot));
                EnsureDirectoryExists(CurrentProjectPath);
                EnsureDirectoryExists(ChaptersPath);
                EnsureDirectoryExists(CurrentChapterPath);
                EnsureDirectoryExists(BanksPath);
                EnsureDirectoryExists(OrphanedPath);

                Debug.Log($"[ProjectFolderManager] Project folder initialized: {CurrentProjectPath}");
                Debug.Log($"[ProjectFolderManager] Banks folder: {BanksPath}");
                Debug.Log($"[ProjectFolderManager] Chapters folder: {ChaptersPath}");
            }
            catch (Exception e)
            {
                // Failures are only logged, not rethrown, so the caller gets no signal that
                // folders are missing.
                Debug.LogError($"Failed to initialize project folder: {e.Message}");
            }
        }

        /// <summary>
        /// Set the current project context
        /// </summary>
        public static void SetCurrentProject(string projectName, ProjectRoot root = ProjectRoot.Yours)
        {
            // Unlike InitializeProject there is no try block here, so a failure creating folders
            // reaches the caller. Only the project, Banks and Chapters folders are ensured; no
            // chapter or Orphaned folder is created. An empty name keeps the old one, so the
            // previous project's folders, or "Unnamed", are ensured under the new root.
            _currentProjectRoot = root;
            CurrentProjectName = projectName;
            EnsureDirectoryExists(CurrentProjectPath);
            EnsureDirectoryExists(BanksPath);
            EnsureDirectoryExists(ChaptersPath);
        }

        /// <summary>
        /// Set the current chapter context
        /// </summary>
        public static void SetCurrentChapter(string chapterName)
        {
            // An empty name is ignored, and the folder of the existing current chapter is ensured
            // instead.
            CurrentChapterName = chapterName;
            EnsureDirectoryExists(CurrentChapterPath);
        }

        /// <summary>
        /// Get the path to a specific chapter folder
        /// </summary>
        public static string GetChapterPath(string chapterName)
        {
            // Works for any chapter, not just the current one, and only builds the path; nothing
            // is created on disk.
            string sanitized = SanitizeFolderName(chapterName);
            return Path.Combine(ChaptersPath, sanitized);
        }

        /// <summary>
        /// Get the path to a specific sheet folder within a chapter
        /// </summary>
        public static string GetSheetPath(string chapterName, string sheetName)
        {
            // Both parts are sanitized separately, so a sheet named "A/B" maps to a folder "A_B"
            // rather than a nested folder.
            string chapterPath = GetChapterPath(chapterName);
            string sanitizedSheet = SanitizeFolderName(sheetName);
            return Path.Combine(chapterPath, sanitizedSheet);
        }

        /// <summary>
        /// Create a new chapter folder
        /// </summary>
        public static bool CreateChapterFolder(string chapterName)
        {
            try
            {
                // Returns true also when the folder already existed.
                string path = GetChapterPath(chapterName);
                EnsureDirectoryExists(path);
                Debug.Log($"Created chapter folder: {path}");
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to create chapter folder: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Create a new sheet folder within a chapter
        /// </summary>
        public static bool CreateSheetFolder(string chapterName, string sheetName)
        {
            try
            {
                // Its result is ignored; Directory.CreateDirectory below creates a missing chapter
                // folder as a parent anyway.
                CreateChapterFolder(chapterName);
                string path = GetSheetPath(chapterName, sheetName);
                EnsureDirectoryExists(path);
                Debug.Log($"Created sheet folder: {path}");
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to create sheet folder: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Rename a sheet folder
        /// </summary>
        public static bool RenameSheetFolder(string chapterName, string oldSheetName, string newSheetName)
        {
            try
            {
                string oldPath = GetSheetPath(chapterName, oldSheetName);
                string newPath = GetSheetPath(chapterName, newSheetName);

                // A sheet with no folder yet is handled as a create under the new name, so the
                // caller ends up with the new folder either way.
                if (!Directory.Exists(oldPath))
                {
                    return CreateSheetFolder(chapterName, newSheetName);
                }

                // An existing target is never overwritten. Renaming a sheet to its current name
                // also lands here: both paths match, the folder exists, and false is returned.
                if (Directory.Exists(newPath))
                {
                    Debug.LogWarning($"Cannot rename: target folder already exists: {newPath}");
                    return false;
                }

                // Moves the whole folder, images included, in one step within the same chapter.
                Directory.Move(oldPath, newPath);
                Debug.Log($"Renamed sheet folder: {oldPath} -> {newPath}");
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to rename sheet folder: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Delete a sheet folder and move content to Orphaned folder
        /// </summary>
        public static bool DeleteSheetFolder(string chapterName, string sheetName)
        {
            try
            {
                string path = GetSheetPath(chapterName, sheetName);
                // A sheet with no folder counts as already deleted and reports success.
                if (!Directory.Exists(path))
                {
                    return true;
                }

                // Move any files to Orphaned folder before deleting
                string[] files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
                // An empty folder, or one holding only empty subfolders, gets no dated orphaned
                // folder.
                if (files.Length > 0)
                {
                    // The sanitized chapter and sheet names and a seconds-resolution timestamp name the
                    // folder, e.g. "Ch1_Sheet2_20240101_120000".
                    string orphanedPath = Path.Combine(OrphanedPath, $"{SanitizeFolderName(chapterName)}_{SanitizeFolderName(sheetName)}_{DateTime.Now:yyyyMMdd_HHmmss}");
                    EnsureDirectoryExists(orphanedPath);
                    
                    foreach (string file in files)
                    {
                        // Files from nested subfolders are flattened; each lands directly in the
                        // orphaned folder under its own file name.
                        string fileName = Path.GetFileName(file);
                        string destPath = Path.Combine(orphanedPath, fileName);
                        File.Move(file, destPath);
                    }
                    Debug.Log($"Moved {files.Length} files to orphaned folder: {orphanedPath}");
                }

                // The recursive delete removes the sheet folder and any subfolders, now emptied of
                // files.
                Directory.Delete(path, true);
                Debug.Log($"Deleted sheet folder: {path}");
                return true;
            }
            catch (Exception e)
            {
                // Any failure, including one partway through the moves, returns false; files
                // already moved stay in the orphaned folder.
                Debug.LogError($"Failed to delete sheet folder: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Get all image files in a sheet folder
        /// </summary>
        public static string[] GetSheetImages(string chapterName, string sheetName)
        {
            string path = GetSheetPath(chapterName, sheetName);
            // A missing sheet folder gives an empty array rather than an exception.
            if (!Directory.Exists(path))
            {
                return new string[0];
            }

            var imageFiles = new List<string>();
            // Only the sheet folder's top level is searched, one pattern at a time, so results
            // come grouped by extension in this order rather than sorted.
            string[] extensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp" };
            
            foreach (string ext in extensions)
            {
                imageFiles.AddRange(Directory.GetFiles(path, ext, SearchOption.TopDirectoryOnly));
            }

            return imageFiles.ToArray();
        }

        /// <summary>
        /// Get all image files anywhere in the current project
        /// </summary>
        public static string[] GetAllProjectImages()
        {
            Debug.Log($"[ProjectFolderManager] GetAllProjectImages called");
            Debug.Log($"[ProjectFolderManager] CurrentProjectPath: {CurrentProjectPath}");
            Debug.Log($"[ProjectFolderManager] CurrentProjectPath exists: {Directory.Exists(CurrentProjectPath)}");
            if (!Directory.Exists(CurrentProjectPath))
            {
                Debug.Log("[ProjectFolderManager] CurrentProjectPath does not exist, returning empty array");
                return new string[0];
            }

            // This listing only logs what is on disk. A failure here is logged, and the search
            // below still runs; it sits outside any try, so its exceptions reach the caller.
            try
            {
                string[] allDirs = Directory.GetDirectories(CurrentProjectPath, "*", SearchOption.AllDirectories);
                Debug.Log($"[ProjectFolderManager] Found {allDirs.Length} subdirectories:");
                foreach (string dir in allDirs)
                {
                    Debug.Log($"[ProjectFolderManager]   dir: {dir}");
                }

                string[] allFiles = Directory.GetFiles(CurrentProjectPath, "*", SearchOption.AllDirectories);
                Debug.Log($"[ProjectFolderManager] Found {allFiles.Length} total files:");
                foreach (string file in allFiles)
                {
                    Debug.Log($"[ProjectFolderManager]   file: {file}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[ProjectFolderManager] Error listing directories: {e.Message}");
            }

            var imageFiles = new List<string>();
            string[] extensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp" };

            // Every subfolder is searched, so images under Banks and Orphaned are returned
            // alongside chapter and sheet images.
            foreach (string ext in extensions)
            {
                string[] found = Directory.GetFiles(CurrentProjectPath, ext, SearchOption.AllDirectories);
                Debug.Log($"[ProjectFolderManager] Found {found.Length} files with extension {ext}");
                imageFiles.AddRange(found);
            }

            Debug.Log($"[ProjectFolderManager] Total images found: {imageFiles.Count}");
            return imageFiles.ToArray();
        }

        /// <summary>
        /// Lists projects by enumerating the YOUR STORIES / OTHER PEOPLE'S STORIES
        /// directories on disk. Each top-level folder that isn't a managed directory
        /// is treated as a project.
        /// Returns (yoursProjectFolderNames, otherPeoplesProjectFolderNames).
        /// </summary>
        public static (string[] yours, string[] other) GetProjectList()
        {
            // The two roots are listed independently; a missing root yields an empty array for
            // that side only.
            return (ListChildren(YourStoriesPath), ListChildren(OtherPeoplesStoriesPath));
        }

        private static string[] ListChildren(string root)
        {
            if (!Directory.Exists(root))
            {
                return Array.Empty<string>();
            }

            var names = new List<string>();
            foreach (string dir in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(dir);
                // Skips a "backups" folder and the ".staging-" folders ProjectZipImporter unpacks
                // into, so an import still in progress never shows as a project.
                if (name == "backups" || name.StartsWith(".staging-", StringComparison.Ordinal))
                {
                    continue;
                }
                names.Add(name);
            }
            // Ordinal, case-insensitive sort, so "alpha" lists before "Beta" regardless of case.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names.ToArray();
        }

        /// <summary>
        /// Load a project from the given stories folder.
        /// Sets up the project context for BankManager to load from.
        /// </summary>
        public static bool LoadProject(string projectName, ProjectRoot root)
        {
            try
            {
                // Checked before any state changes, so a missing project leaves the current root
                // and name untouched.
                string projectPath = Path.Combine(RootPath(root), projectName);
                if (!Directory.Exists(projectPath))
                {
                    Debug.LogError($"[ProjectFolderManager] Project not found in {root}: {projectName}");
                    return false;
                }

                // Root and name must be set before BanksPath is read below, since it derives from
                // them. If a later step throws, they stay set and false is returned.
                _currentProjectRoot = root;
                CurrentProjectName = projectName;
                
                // Reinitialize BankManager with this project's Banks folder
                if (BankManager.Instance.IsInitialized)
                {
                    // An initialized BankManager is disposed first, so Initialize below starts
                    // from this project's Banks folder.
                    BankManager.Instance.Dispose();
                }

                // Languages come from what StoryRegistry finds in the Banks folder; a project with
                // none detected opens as English only.
                var detectedLanguages = StoryRegistry.DetectLanguages(BanksPath);
                if (detectedLanguages.Count == 0)
                {
                    detectedLanguages = new List<string> { "English" };
                }

                BankManager.Instance.Initialize(BanksPath, detectedLanguages);

                // Runs after Initialize because it reads ProjectCredits from the freshly loaded
                // banks.
                EnsureCreditsRow();

                // The registry is refreshed only when an instance exists; without one the banks
                // still load and true is returned.
                if (StoryRegistry.Instance != null)
                {
                    StoryRegistry.Instance.RebuildFromBanks();
                    StoryRegistry.Instance.AdoptEditorLanguage();
                }

                Debug.Log($"[ProjectFolderManager] Loaded project from {root}: {projectName}");
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"[ProjectFolderManager] Failed to load project: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Open the current project folder in the system file explorer
        /// </summary>
        public static void OpenProjectFolder()
        {
            // Creates the folder first so there is something to open, even for an "Unnamed"
            // project.
            EnsureDirectoryExists(CurrentProjectPath);
            OpenInFileExplorer(CurrentProjectPath);
        }

        public static void OpenStoriesFolder(ProjectRoot root)
        {
            string path = RootPath(root);
            EnsureDirectoryExists(path);
            OpenInFileExplorer(path);
        }

        private static void OpenInFileExplorer(string path)
        {
            try
            {
                // Forward slashes become backslashes, and the quotes keep the path as one argument
                // even with spaces, as in "Other People's Stories".
                System.Diagnostics.Process.Start("explorer.exe", "\"" + path.Replace("/", "\\") + "\"");
            }
            catch (Exception e)
            {
                // Where the process can't be started, the error is logged and nothing is thrown.
                Debug.LogError($"Failed to open folder: {e.Message}");
            }
        }

        private static void EnsureDirectoryExists(string path)
        {
            // Directory.CreateDirectory also creates any missing parents; its exceptions aren't
            // caught here and go to the caller.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        internal static string SanitizeFolderName(string name)
        {
            // Remove invalid characters for folder names
            char[] invalidChars = Path.GetInvalidFileNameChars();
            string result = name;
            foreach (char c in invalidChars)
            {
                // Replaces each character the platform forbids in file names with "_". For
                // example, on Windows, where ':' is forbidden, "Act 1: Start" becomes "Act 1_
                // Start"; a name with no forbidden characters comes back unchanged.
                result = result.Replace(c.ToString(), "_");
            }
            return result;
        }

        // Current project state
        private static string currentProjectName = null;
        
        /// <summary>
        /// The setter ignores empty input, so this is never null or empty and CurrentChapterPath
        /// always has a value to combine.
        /// </summary>
        private static string currentChapterName = "Chapter 1";

        /// <summary>
        /// Defaults to Yours; only InitializeProject, SetCurrentProject and LoadProject change it.
        /// </summary>
        private static ProjectRoot _currentProjectRoot = ProjectRoot.Yours;

        /// <summary>
        /// Ensure a project_credits row exists for the open project, creating it on first
        /// open if missing. Idempotent — a project that already has its credits row is untouched.
        /// </summary>
        private static void EnsureCreditsRow()
        {
            var credits = BankManager.Instance.ProjectCredits;
            // A project whose banks have no credits table is left alone.
            if (credits == null)
            {
                return;
            }

            // The loop returns on its first item: any active row means nothing is created.
            foreach (var existing in credits.GetActive())
            {
                return;
            }

            // The new row is passed to Update and a save is scheduled; the ?. means no save is
            // scheduled when no BankManagerBehaviour instance exists.
            var created = credits.Create();
            credits.Update(created);
            BankManagerBehaviour.Instance?.ScheduleSave();

            Debug.Log("[ProjectFolderManager] Lazy-created project_credits row for pre-credits project");
        }
    }
}
