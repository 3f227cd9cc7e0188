using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using MiroRo.UI;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// MonoBehaviour wrapper for BankManager.
    /// Attach to a GameObject in the scene to manage CSV-based story data.
    /// </summary>
    public class BankManagerBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake to run; later duplicates destroy their own GameObject and leave
        /// this unchanged.
        /// </summary>
        public static BankManagerBehaviour Instance { get; private set; }

        [Header("Settings")]
        [SerializeField] private List<string> defaultLanguages = new List<string> { "English" };

        [Header("Auto-Save")]
        [SerializeField] private bool autoSaveOnChange = true;
        [SerializeField] private float autoSaveDelay = 1.0f;

        private float _pendingSaveTimer;
        private bool _hasPendingSave;

        // Drive project runs read the project folder as-is on another machine — auto-save is skipped
        private bool? _driveMode;
        /// <summary>
        /// Read from the environment once, on first use, and cached; changing the variable after
        /// that has no effect in this run.
        /// </summary>
        private bool DriveMode => _driveMode ??= !string.IsNullOrEmpty(
            Environment.GetEnvironmentVariable("PT_DRIVE_PROJECT"));

        // When a save fails (file locked by a running game), keep retrying and say so once
        private const float RETRY_SECONDS = 2f;
        /// <summary>
        /// True while the last save left a bank unsaved; it decides when the one-time "Saved."
        /// message is shown.
        /// </summary>
        private bool _saveWasFailing;

        // Events for other components to subscribe to
        public event Action OnBanksReady;
        public event Action OnBanksChanged;

        // Convenience accessors
        public bool IsReady => BankManager.Instance.IsInitialized;
        public string CurrentStoryPath => BankManager.Instance.BasePath;

        private void Awake()
        {
            // Singleton setup
            if (Instance != null && Instance != this)
            {
                // A second instance removes its whole GameObject, not only this component, so
                // nothing else should sit on that object.
                Destroy(gameObject);
                return;
            }
            // Instance is never reset to null in OnDestroy, so it can still point at a destroyed
            // component afterward.
            Instance = this;
        }

        private void Start()
        {
            // Subscribe to bank events
            BankManager.Instance.OnBanksLoaded += HandleBanksLoaded;
            // Subscribing in Start rather than Awake means a load finished before Start raises
            // OnBanksLoaded with no handler here.
            BankManager.Instance.OnBanksChanged += HandleBanksChanged;
        }

        /// <summary>
        /// Initialize from the current project folder's banks path.
        /// </summary>
        public void InitializeFromProjectFolder()
        {
            // Discard any stale story bridge — banks now live in the project folder
            ChapterFolderManager.InitializeForProject();

            string banksPath = ProjectFolderManager.BanksPath;
            Debug.Log($"[BankManagerBehaviour] Initializing banks at: {banksPath}");

            // BankManager raises OnBanksLoaded from Initialize, which ends up firing OnBanksReady
            // for this component's listeners.
            BankManager.Instance.Initialize(banksPath, defaultLanguages);
        }

        private void Update()
        {
            // Nothing runs until Initialize has been called, so file changes and scheduled saves
            // wait until then.
            if (!BankManager.Instance.IsInitialized)
                return;

            // Process file watcher changes (must run on main thread)
            BankManager.Instance.ProcessFileChanges();

            // Handle pending auto-save — skipped in drive mode
            if (_hasPendingSave && !DriveMode)
            {
                // Time.deltaTime drives the countdown, so it follows the frame clock; a save
                // scheduled with a delay of 1.0 fires on the first frame after about a second has
                // passed.
                _pendingSaveTimer -= Time.deltaTime;
                if (_pendingSaveTimer <= 0f)
                {
                    // The flag is cleared before saving so that AfterSaveAttempt can set it again
                    // when the save fails.
                    _hasPendingSave = false;
                    BankManager.Instance.SaveDirty();
                    // Must run after SaveDirty, because UnsavedBankName reports what is still
                    // unsaved once the save has been tried.
                    AfterSaveAttempt();
                }
            }
        }

        /// <summary>
        /// React to a save attempt: a file that still fails (e.g. locked by a running game) is
        /// re-queued to retry; failure is announced once and success once when it clears.
        /// Manual ctrl+S goes straight through SaveAll and isn't affected by the retry queue.
        /// </summary>
        private void AfterSaveAttempt()
        {
            // Null means every bank saved; otherwise it names one bank still unsaved, used in the
            // message shown to the user.
            string failing = BankManager.Instance.UnsavedBankName();
            if (failing != null)
            {
                _saveWasFailing = true;
                _hasPendingSave = true;
                _pendingSaveTimer = RETRY_SECONDS;
                // This toast appears each time the retry fails, about every RETRY_SECONDS, and not
                // just the first time.
                MessageToast.Show($"Can't save {failing}.csv — is it open elsewhere?");
            }
            else if (_saveWasFailing)
            {
                _saveWasFailing = false;
                // "Saved." is shown only when a save succeeds after one or more failures, never
                // after an ordinary save.
                MessageToast.Show("Saved.");
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Check for new/removed files when window regains focus
            if (!hasFocus) return;
            if (!BankManager.Instance.IsInitialized) return;

            // Only the art set is refreshed here; bank contents come in through ProcessFileChanges
            // in Update.
            BankManager.Instance.RefreshArtSet();
        }

        private void OnDestroy()
        {
            // A duplicate that removed itself in Awake leaves the shared banks to the live instance
            if (Instance != this)
                return;

            // Force save any pending changes
            if (_hasPendingSave)
            {
                // Saves whenever a save is pending, even in drive mode and even when the timer has
                // not yet run out.
                BankManager.Instance.SaveDirty();
            }

            // Unsubscribe from events
            BankManager.Instance.OnBanksLoaded -= HandleBanksLoaded;
            BankManager.Instance.OnBanksChanged -= HandleBanksChanged;

            // Clean up
            BankManager.Instance.Dispose();
        }

        /// <summary>
        /// Initialize banks from a story folder path.
        /// </summary>
        public void InitializeStory(string storyPath, List<string> languages = null)
        {
            // A null list falls back to defaultLanguages; an empty list is passed through as it
            // is.
            BankManager.Instance.Initialize(storyPath, languages ?? defaultLanguages);
        }

        /// <summary>
        /// Initialize with default settings (uses the project folder).
        /// </summary>
        public void InitializeDefault()
        {
            InitializeFromProjectFolder();
        }

        /// <summary>
        /// Load a different story.
        /// </summary>
        public void LoadStory(string storyPath)
        {
            // A missing folder is logged and nothing changes; the banks already loaded stay
            // active.
            if (!Directory.Exists(storyPath))
            {
                Debug.LogError($"[BankManagerBehaviour] Story path does not exist: {storyPath}");
                return;
            }

            // Try to detect languages from existing CSV files
            List<string> detectedLanguages = DetectLanguages(storyPath);
            if (detectedLanguages.Count == 0)
            {
                // This assigns the serialized list itself, not a copy, so anything that changes
                // the passed list changes the defaults too.
                detectedLanguages = defaultLanguages;
            }

            BankManager.Instance.Initialize(storyPath, detectedLanguages);
        }

        /// <summary>
        /// Create a new story with the given path and name.
        /// </summary>
        public void CreateNewStory(string storyPath, string storyName, List<string> languages = null)
        {
            // Ensure directory exists
            Directory.CreateDirectory(storyPath);

            // Only a null argument falls back to the defaults, so an empty list leaves
            // supported_languages unset further down.
            List<string> langs = languages ?? defaultLanguages;

            // Initialize banks at the new path
            BankManager.Instance.Initialize(storyPath, langs);

            // Create default chapter config using proper API
            ChapterConfigData chapter = BankManager.Instance.ChapterConfig.Create();
            // The ids "ch_1" and "b_1" are written directly; start_element_id points at "b_1"
            // whatever id Beginnings.Create actually hands out.
            chapter.Id = "ch_1";
            chapter.name = "Chapter 1";
            chapter.start_element_id = "b_1";
            if (langs != null && langs.Count > 0)
                chapter.supported_languages = string.Join(";", langs);
            BankManager.Instance.ChapterConfig.Update(chapter);
            // This call needs the same id and name that were just given to the chapter row.
            ChapterFolderManager.EnsureChapterFolderExists("ch_1", "Chapter 1");

            // Create default beginning using proper API
            BeginningData beginning = BankManager.Instance.Beginnings.Create();
            BankManager.Instance.Beginnings.Update(beginning);

            // Create default sheet using proper API
            SheetData sheet = BankManager.Instance.Sheets.Create();
            // A new sheet is named after its own id, for example "sh_1" if that is its prefix.
            sheet.name = sheet.Id; // Set default name
            BankManager.Instance.Sheets.Update(sheet);

            // Save all banks immediately (new story - no undo needed yet)
            BankManager.Instance.SaveAll();
        }

        /// <summary>
        /// Manually save all banks immediately.
        /// </summary>
        public void SaveAll()
        {
            // A manual save replaces any pending auto-save or retry; if it fails, AfterSaveAttempt
            // queues the retry again.
            _hasPendingSave = false;
            BankManager.Instance.SaveAll();
            AfterSaveAttempt();
        }

        /// <summary>
        /// Schedule a save after the configured delay.
        /// </summary>
        public void ScheduleSave()
        {
            // With autoSaveOnChange turned off, nothing is queued and changes stay unsaved until
            // SaveAll is called.
            if (autoSaveOnChange)
            {
                // Each call restarts the delay, so a quick run of edits leads to a single save
                // after the last one.
                _hasPendingSave = true;
                _pendingSaveTimer = autoSaveDelay;
            }
        }

        /// <summary>
        /// Mark banks as changed and notify listeners.
        /// </summary>
        public void MarkDirty()
        {
            ScheduleSave();
            // The event fires even when auto-save is turned off.
            OnBanksChanged?.Invoke();
        }

        #region Event Handlers

        private void HandleBanksLoaded()
        {
            Debug.Log("[BankManagerBehaviour] Banks loaded");
            SyncExistingSheetsToBank();
            // Listeners are told only after the load handling above has finished.
            OnBanksReady?.Invoke();
        }

        /// <summary>
        /// No-op: element resources are resolved dynamically.
        /// </summary>
        private void SyncExistingSheetsToBank()
        {
        }

        private void HandleBanksChanged()
        {
            Debug.Log("[BankManagerBehaviour] Banks changed externally");
            // External reloads do not schedule a save, only edits made through MarkDirty do.
            OnBanksChanged?.Invoke();
        }

        #endregion

        #region Helpers

        private List<string> DetectLanguages(string storyPath)
        {
            List<string> languages = new List<string>();

            // Check for language_bank_*.csv files in chapters/
            string chaptersPath = Path.Combine(storyPath, "chapters");
            if (Directory.Exists(chaptersPath))
            {
                string[] files = Directory.GetFiles(chaptersPath, "language_bank_*.csv");
                foreach (string file in files)
                {
                    string fileName = Path.GetFileNameWithoutExtension(file);
                    // Replace removes the prefix anywhere in the name; "language_bank_French"
                    // gives "French", and a file named exactly "language_bank_.csv" is skipped.
                    string lang = fileName.Replace("language_bank_", "");
                    if (!string.IsNullOrEmpty(lang))
                    {
                        languages.Add(lang);
                    }
                }
            }

            return languages;
        }

        #endregion
    }
}
