using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MiroRo.Core;
using MiroRo.Data.Undo;
using UnityEngine;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Owner of the open story's data: one CSVBank per CSV file under BasePath
    /// (<c>&lt;project&gt;/Banks</c>), loaded by Initialize and written back by SaveDirty/SaveAll.
    /// Every edit in the editor goes through these banks. A plain singleton, never null, so it
    /// outlives scene objects; BankManagerBehaviour hosts it in the scene.
    ///
    /// Files (flat in Banks/ unless said): the element banks (frames.csv … eocs.csv), the
    /// manager banks (element_positions.csv, sheets.csv, chapter_config.csv, globals.csv …), the
    /// child banks (action_operations.csv …), voice_manager_&lt;lang&gt;.csv, and
    /// chapters/language_bank_&lt;lang&gt;.csv, where &lt;lang&gt; is the lower-case English name.
    /// </summary>
    public class BankManager
    {
        private static BankManager _instance;

        /// <summary>Created on first use, so callers that dereference it unchecked never meet null.</summary>
        public static BankManager Instance => _instance ??= new BankManager();

        // File stems of the banks. Where the code names a file (the Deets panel's hints, the
        // legacy migrator, the language migrator) that name is used.
        private const string ELEMENT_POSITIONS_FILE = "element_positions";
        private const string CHAPTER_CONFIG_FILE = "chapter_config";
        private const string LANGUAGE_BANK_PREFIX = "language_bank_";
        private const string VOICE_MANAGER_PREFIX = "voice_manager_";
        private const string LANGUAGE_FOLDER = "chapters";

        public bool IsInitialized { get; private set; }
        public string BasePath { get; private set; }
        /// <summary>The project's Assets folder, beside Banks: art, stencils, audio, voiceover.</summary>
        public string AssetsPath { get; private set; }
        /// <summary>The story's languages, canonical English names; [0] is the source language.</summary>
        public List<string> SupportedLanguages { get; private set; } = new List<string>();

        public event Action OnBanksLoaded;
        /// <summary>Raised when bank contents changed under the editor: an outside edit or an undo restore.</summary>
        public event Action OnBanksChanged;
        /// <summary>Raised with the bank's UndoName when a CSV was changed outside the editor.</summary>
        public event Action<string> OnExternalCsvEdit;

        #region Banks

        public CSVBank<FrameData> Frames { get; private set; }
        public CSVBank<DialogueData> Dialogues { get; private set; }
        public CSVBank<SoundData> Sounds { get; private set; }
        public CSVBank<ActionData> Actions { get; private set; }
        public CSVBank<DescriptionData> Descriptions { get; private set; }
        public CSVBank<ChoiceData> Choices { get; private set; }
        public CSVBank<EvaluateData> Evaluates { get; private set; }
        public CSVBank<RiskData> Risks { get; private set; }
        public CSVBank<ChoiceCaseData> ChoiceCases { get; private set; }
        public CSVBank<EvaluateCaseData> EvaluateCases { get; private set; }
        public CSVBank<RiskCaseData> RiskCases { get; private set; }
        public CSVBank<HomecomingData> Homecomings { get; private set; }
        public CSVBank<BeginningData> Beginnings { get; private set; }
        public CSVBank<TurnData> Turns { get; private set; }
        public CSVBank<EocData> Eocs { get; private set; }

        public CSVBank<ElementPositionData> ElementPositions { get; private set; }
        public CSVBank<SheetData> Sheets { get; private set; }
        public CSVBank<ChapterConfigData> ChapterConfig { get; private set; }
        public CSVBank<GlobalVariableData> Globals { get; private set; }
        public CSVBank<AudioManagerData> AudioManager { get; private set; }
        public CSVBank<VariationTagData> VariationTags { get; private set; }
        public CSVBank<HomecomingLinkData> HomecomingLinks { get; private set; }
        public CSVBank<ChapterLinkData> ChapterLinks { get; private set; }
        public CSVBank<LegendCharacterData> LegendCharacters { get; private set; }
        public CSVBank<ProjectCreditsData> ProjectCredits { get; private set; }

        public ChildCSVBank<ActionOperationData> ActionOperations { get; private set; }
        public ChildCSVBank<ChoiceOptionData> ChoiceOptions { get; private set; }
        public ChildCSVBank<ChoiceGateConditionData> ChoiceGateConditions { get; private set; }
        public ChildCSVBank<EvaluateConditionData> EvaluateConditions { get; private set; }
        public ChildCSVBank<LanguageBankVoData> LanguageBankVo { get; private set; }
        public ChildCSVBank<LegendCharacterTranslationData> LegendCharacterTranslations { get; private set; }

        // Keyed case-insensitively: the exporter asks for "english", the editor for "English".
        private Dictionary<string, CSVBank<LanguageBankData>> _languageBanks =
            new Dictionary<string, CSVBank<LanguageBankData>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, CSVBank<VoiceManagerData>> _voiceManagers =
            new Dictionary<string, CSVBank<VoiceManagerData>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Every bank, in load order, for saving, snapshots and reloads.</summary>
        private readonly List<IUndoableBank> _all = new List<IUndoableBank>();

        #endregion

        private CSVWatcher _watcher;
        /// <summary>
        /// Hash of each file as the editor last read or wrote it. The watcher can report the
        /// editor's own save (its event may beat NotifySaved), so a reload only happens when the
        /// file on disk differs from this.
        /// </summary>
        private readonly Dictionary<string, string> _knownHashes = new Dictionary<string, string>();
        private bool _changedOutside;
        /// <summary>True while banks are read in (an open, an outside reload): their change events are not edits.</summary>
        private bool _reading;
        /// <summary>Normalized base names of the art PNGs; built on first use.</summary>
        private HashSet<string> _artSet;

        public bool IsRestoring { get; private set; }
        /// <summary>True while recomputed data (connections, bubbles) is being written back.</summary>
        public bool IsApplyingDerivedWrite { get; private set; }

        public void MarkRestoring(bool restoring) => IsRestoring = restoring;
        public void MarkApplyingDerivedWrite(bool applying) => IsApplyingDerivedWrite = applying;

        #region Lifecycle

        /// <summary>
        /// Opens the banks under <paramref name="basePath"/>: a missing CSV is created holding its
        /// header, language files are brought to canonical names, the load-time repairs run, and
        /// OnBanksLoaded is raised.
        /// </summary>
        public void Initialize(string basePath, List<string> languages)
        {
            if (IsInitialized) Dispose();
            _reading = true;

            BasePath = basePath;
            string projectPath = Path.GetDirectoryName(basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            AssetsPath = string.IsNullOrEmpty(projectPath) ? "Assets" : Path.Combine(projectPath, "Assets");
            Directory.CreateDirectory(basePath);
            _all.Clear();
            _knownHashes.Clear();
            _languageBanks.Clear();
            _voiceManagers.Clear();
            _artSet = null;

            // Chapter config first: the language migrator rewrites its language fields and renames
            // the per-language files before those banks are opened.
            ChapterConfig = Open<ChapterConfigData>(CHAPTER_CONFIG_FILE, ChapterConfigData.IdPrefix, ChapterConfigData.CsvColumns);
            LanguageMigrator.Run(basePath, ChapterConfig);

            Frames = Open<FrameData>("frames", FrameData.IdPrefix, FrameData.CsvColumns);
            Dialogues = Open<DialogueData>("dialogues", DialogueData.IdPrefix, DialogueData.CsvColumns);
            Sounds = Open<SoundData>("sounds", SoundData.IdPrefix, SoundData.CsvColumns);
            Actions = Open<ActionData>("actions", ActionData.IdPrefix, ActionData.CsvColumns);
            Descriptions = Open<DescriptionData>("descriptions", DescriptionData.IdPrefix, DescriptionData.CsvColumns);
            Choices = Open<ChoiceData>("choices", ChoiceData.IdPrefix, ChoiceData.CsvColumns);
            Evaluates = Open<EvaluateData>("evaluates", EvaluateData.IdPrefix, EvaluateData.CsvColumns);
            Risks = Open<RiskData>("risks", RiskData.IdPrefix, RiskData.CsvColumns);
            ChoiceCases = Open<ChoiceCaseData>("choice_cases", ChoiceCaseData.IdPrefix, ChoiceCaseData.CsvColumns);
            EvaluateCases = Open<EvaluateCaseData>("evaluate_cases", EvaluateCaseData.IdPrefix, EvaluateCaseData.CsvColumns);
            RiskCases = Open<RiskCaseData>("risk_cases", RiskCaseData.IdPrefix, RiskCaseData.CsvColumns);
            Homecomings = Open<HomecomingData>("homecomings", HomecomingData.IdPrefix, HomecomingData.CsvColumns);
            Beginnings = Open<BeginningData>("beginnings", BeginningData.IdPrefix, BeginningData.CsvColumns);
            Turns = Open<TurnData>("turns", TurnData.IdPrefix, TurnData.CsvColumns);
            Eocs = Open<EocData>("eocs", EocData.IdPrefix, EocData.CsvColumns);

            // Position rows are keyed by their element's id, so this bank hands out no ids.
            ElementPositions = Open<ElementPositionData>(ELEMENT_POSITIONS_FILE, null, ElementPositionData.CsvColumns);
            Sheets = Open<SheetData>("sheets", SheetData.IdPrefix, SheetData.CsvColumns);
            Globals = Open<GlobalVariableData>("globals", GlobalVariableData.IdPrefix, GlobalVariableData.CsvColumns);
            AudioManager = Open<AudioManagerData>("audio_manager", AudioManagerData.IdPrefix, AudioManagerData.CsvColumns);
            VariationTags = Open<VariationTagData>("variation_tags", VariationTagData.IdPrefix, VariationTagData.CsvColumns);
            HomecomingLinks = Open<HomecomingLinkData>("homecoming_links", HomecomingLinkData.IdPrefix, HomecomingLinkData.CsvColumns);
            ChapterLinks = Open<ChapterLinkData>("chapter_links", ChapterLinkData.IdPrefix, ChapterLinkData.CsvColumns);
            LegendCharacters = Open<LegendCharacterData>("legend_characters", LegendCharacterData.IdPrefix, LegendCharacterData.CsvColumns);
            ProjectCredits = Open<ProjectCreditsData>("project_credits", ProjectCreditsData.IdPrefix, ProjectCreditsData.CsvColumns);

            ActionOperations = OpenChild<ActionOperationData>("action_operations", ActionOperationData.IdPrefix, ActionOperationData.CsvColumns);
            ChoiceOptions = OpenChild<ChoiceOptionData>("choice_options", ChoiceOptionData.IdPrefix, ChoiceOptionData.CsvColumns);
            ChoiceGateConditions = OpenChild<ChoiceGateConditionData>("choice_gate_conditions", ChoiceGateConditionData.IdPrefix, ChoiceGateConditionData.CsvColumns);
            EvaluateConditions = OpenChild<EvaluateConditionData>("evaluate_conditions", EvaluateConditionData.IdPrefix, EvaluateConditionData.CsvColumns);
            LanguageBankVo = OpenChild<LanguageBankVoData>("language_bank_vo", LanguageBankVoData.IdPrefix, LanguageBankVoData.CsvColumns);
            LegendCharacterTranslations = OpenChild<LegendCharacterTranslationData>("legend_character_translation", LegendCharacterTranslationData.IdPrefix, LegendCharacterTranslationData.CsvColumns);

            SupportedLanguages = OrderLanguages(languages);
            foreach (string lang in SupportedLanguages)
            {
                string form = LanguageCodes.FilenameForm(lang);
                _languageBanks[lang] = Open<LanguageBankData>(Path.Combine(LANGUAGE_FOLDER, LANGUAGE_BANK_PREFIX + form),
                    LanguageBankData.IdPrefix, LanguageBankData.CsvColumns);
                _voiceManagers[lang] = Open<VoiceManagerData>(VOICE_MANAGER_PREFIX + form,
                    VoiceManagerData.IdPrefix, VoiceManagerData.CsvColumns);
            }

            IsInitialized = true;

            _watcher = new CSVWatcher(basePath);
            foreach (IUndoableBank bank in _all)
            {
                IUndoableBank b = bank;
                _watcher.Watch(b.FilePath, () => ReloadFromOutside(b));
            }

            RunLoadPasses();

            Debug.Log($"[BankManager] Loaded {_all.Count} banks from {basePath} ({string.Join(", ", SupportedLanguages)})");
            OnBanksLoaded?.Invoke();
            _reading = false;
        }

        /// <summary>Stops watching and closes the banks; nothing is saved here.</summary>
        public void Dispose()
        {
            _watcher?.Dispose();
            _watcher = null;
            IsInitialized = false;
            IsRestoring = false;
            IsApplyingDerivedWrite = false;
            _reading = false;
            _all.Clear();
            _knownHashes.Clear();
            _languageBanks.Clear();
            _voiceManagers.Clear();
            _artSet = null;
            Frames = null; Dialogues = null; Sounds = null; Actions = null; Descriptions = null;
            Choices = null; Evaluates = null; Risks = null; ChoiceCases = null; EvaluateCases = null;
            RiskCases = null; Homecomings = null; Beginnings = null; Turns = null; Eocs = null;
            ElementPositions = null; Sheets = null; ChapterConfig = null; Globals = null; AudioManager = null;
            VariationTags = null; HomecomingLinks = null; ChapterLinks = null; LegendCharacters = null;
            ProjectCredits = null; ActionOperations = null; ChoiceOptions = null; ChoiceGateConditions = null;
            EvaluateConditions = null; LanguageBankVo = null; LegendCharacterTranslations = null;
        }

        private CSVBank<T> Open<T>(string stem, string idPrefix, string[] columns) where T : IBankData, new()
        {
            var bank = new CSVBank<T>(ExistingPath(Path.Combine(BasePath, stem + ".csv")), idPrefix, columns);
            Track(bank);
            return bank;
        }

        private ChildCSVBank<T> OpenChild<T>(string stem, string idPrefix, string[] columns) where T : IChildBankData, new()
        {
            var bank = new ChildCSVBank<T>(Path.Combine(BasePath, stem + ".csv"), idPrefix, columns);
            Track(bank);
            return bank;
        }

        /// <summary>
        /// The file as it is already spelled on disk when only its letter case differs
        /// ("language_bank_English.csv" from an older story), so a case-sensitive file system
        /// opens the story's file instead of starting an empty one beside it.
        /// </summary>
        private static string ExistingPath(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (File.Exists(path) || !Directory.Exists(dir)) return path;
            string name = Path.GetFileName(path);
            return Directory.GetFiles(dir, "*.csv").FirstOrDefault(f =>
                string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)) ?? path;
        }

        private void Track<T>(CSVBank<T> bank) where T : IBankData, new()
        {
            bank.Load();
            _all.Add(bank);
            RememberDisk(bank.FilePath);
            bank.OnBankChanged += ScheduleEditSave;
            bank.OnEntryChanged += _ => ScheduleEditSave();
        }

        /// <summary>
        /// Every edit of a bank row reaches disk through the auto-save; reading banks in, undo
        /// restores and derived writes ask for none.
        /// </summary>
        private void ScheduleEditSave()
        {
            if (_reading || IsRestoring || IsApplyingDerivedWrite) return;
            BankManagerBehaviour.Instance?.ScheduleSave();
        }

        /// <summary>
        /// Canonical names, each once, with the first chapter's source (else default) language
        /// first, because callers read [0] as the language the story is written in.
        /// </summary>
        private List<string> OrderLanguages(List<string> languages)
        {
            var result = new List<string>();
            foreach (string raw in languages ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string lang = LanguageCodes.TryCanonical(raw, out string canonical) ? canonical : raw.Trim();
                if (!result.Any(l => string.Equals(l, lang, StringComparison.OrdinalIgnoreCase))) result.Add(lang);
            }
            if (result.Count == 0) result.Add("English");

            ChapterConfigData first = ChapterConfig.GetActive().OrderBy(c => c.id, StringComparer.Ordinal).FirstOrDefault();
            string source = !string.IsNullOrEmpty(first?.source_language) ? first.source_language : first?.default_language;
            int at = result.FindIndex(l => string.Equals(l, source, StringComparison.OrdinalIgnoreCase));
            if (at > 0)
            {
                string lang = result[at];
                result.RemoveAt(at);
                result.Insert(0, lang);
            }
            return result;
        }

        /// <summary>
        /// The repairs a story gets on every open. Each one is allowed to fail alone: a broken
        /// pass must not keep the story from opening.
        /// </summary>
        private void RunLoadPasses()
        {
            RunPass("TurnPairReconciler", TurnPairReconciler.Run);
            RunPass("ChapterStampReconciler", ChapterStampReconciler.Run);
            RunPass("LegendCharacterMigrator", LegendCharacterMigrator.Run);
            RunPass("VoiceoverChristener", VoiceoverChristener.RunAll);
            RunPass("DialogueCollisionScanner", DialogueCollisionScanner.AutoResolvePreExistingCollisions);
        }

        private static void RunPass(string name, Action pass)
        {
            try
            {
                pass();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[BankManager] Load pass {name} failed: {e.Message}");
            }
        }

        #endregion

        #region Language banks

        public CSVBank<LanguageBankData> GetLanguageBank(string lang)
        {
            if (string.IsNullOrEmpty(lang)) return null;
            if (_languageBanks.TryGetValue(lang, out var bank)) return bank;
            // "en" or "Deutsch" reach the same bank as their canonical name.
            return LanguageCodes.TryCanonical(lang, out string canonical) && _languageBanks.TryGetValue(canonical, out bank) ? bank : null;
        }

        public CSVBank<VoiceManagerData> GetVoiceManager(string lang)
        {
            if (string.IsNullOrEmpty(lang)) return null;
            if (_voiceManagers.TryGetValue(lang, out var bank)) return bank;
            return LanguageCodes.TryCanonical(lang, out string canonical) && _voiceManagers.TryGetValue(canonical, out bank) ? bank : null;
        }

        #endregion

        #region Saving and outside edits

        public void SaveDirty() => Save(true);

        public void SaveAll() => Save(false);

        private void Save(bool dirtyOnly)
        {
            // Element setters change position rows in place, telling the bank nothing, so the
            // positions are written whenever they differ from what was last read or written.
            if (ElementPositions != null && _knownHashes.TryGetValue(ElementPositions.FilePath, out string known)
                && Hash(ElementPositions.SaveToBytes()) != known) ElementPositions.MarkDirty();
            foreach (IUndoableBank bank in _all)
            {
                if (dirtyOnly && !bank.IsDirty) continue;
                SaveBank(bank);
            }
        }

        private void SaveBank(IUndoableBank bank)
        {
            byte[] bytes = bank.SaveToBytes();
            bank.Save();
            // A failed save leaves the bank dirty; its file is not ours then.
            if (bank.IsDirty) return;
            _knownHashes[bank.FilePath] = Hash(bytes);
            _watcher?.NotifySaved(bank.FilePath);
        }

        /// <summary>The file stem of the first bank still unsaved, or null when all are saved.</summary>
        public string UnsavedBankName()
        {
            foreach (IUndoableBank bank in _all)
            {
                if (bank.IsDirty) return bank.UndoName;
            }
            return null;
        }

        /// <summary>
        /// Re-reads banks whose files were changed outside the editor. Call once a frame on the
        /// main thread; the watcher only queues the files.
        /// </summary>
        public void ProcessFileChanges()
        {
            if (!IsInitialized || _watcher == null) return;
            _reading = true;
            _watcher.ProcessPendingReloads();
            if (_changedOutside)
            {
                _changedOutside = false;
                OnBanksChanged?.Invoke();
            }
            _reading = false;
        }

        private void ReloadFromOutside(IUndoableBank bank)
        {
            string hash = DiskHash(bank.FilePath);
            // Gone, or the bytes the editor itself last read or wrote: nothing new to take in.
            if (hash == null) return;
            if (_knownHashes.TryGetValue(bank.FilePath, out string known) && known == hash) return;

            bank.Reload();
            _knownHashes[bank.FilePath] = hash;
            _changedOutside = true;
            Debug.Log($"[BankManager] {bank.UndoName}.csv changed outside the editor; reloaded");
            if (!IsRestoring) OnExternalCsvEdit?.Invoke(bank.UndoName);
        }

        private void RememberDisk(string path)
        {
            string hash = DiskHash(path);
            if (hash != null) _knownHashes[path] = hash;
        }

        private static string DiskHash(string path)
        {
            try
            {
                return File.Exists(path) ? Hash(File.ReadAllBytes(path)) : null;
            }
            catch (IOException)
            {
                // Still being written by whoever changed it; the next change event retries.
                return null;
            }
        }

        private static string Hash(byte[] bytes)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                return Convert.ToBase64String(sha1.ComputeHash(bytes));
            }
        }

        #endregion

        #region Project credits

        /// <summary>
        /// Counts one more release of the story: version_number + 1 and today's release date,
        /// saved at once.
        /// </summary>
        public void BumpVersion()
        {
            ProjectCreditsData credits = CreditsRow();
            credits.version_number++;
            credits.release_date = ProjectCreditsHelpers.FormatReleaseDate(DateTime.Now);
            ProjectCredits.Update(credits);
            SaveBank(ProjectCredits);
        }

        /// <summary>The story's stable id for publishing; made and saved the first time it is asked for.</summary>
        public string GetOrCreateStoryId()
        {
            ProjectCreditsData credits = CreditsRow();
            if (string.IsNullOrEmpty(credits.story_id))
            {
                credits.story_id = Guid.NewGuid().ToString("N");
                ProjectCredits.Update(credits);
                SaveBank(ProjectCredits);
            }
            return credits.story_id;
        }

        private ProjectCreditsData CreditsRow()
        {
            ProjectCreditsData credits = ProjectCredits.GetActive().OrderBy(c => c.id, StringComparer.Ordinal).FirstOrDefault();
            if (credits == null)
            {
                credits = ProjectCredits.Create();
            }
            return credits;
        }

        #endregion

        #region Links

        /// <summary>The Beginning an End of Chapter leads to, or null when it leads nowhere yet.</summary>
        public string GetChapterLinkTarget(string eocId)
        {
            if (ChapterLinks == null || string.IsNullOrEmpty(eocId)) return null;
            ChapterLinkData link = ChapterLinks.GetActive().FirstOrDefault(l => l.eoc_element_id == eocId);
            return string.IsNullOrEmpty(link?.target_beginning_id) ? null : link.target_beginning_id;
        }

        /// <summary>Points an End of Chapter at a Beginning; an End of Chapter has one link at most.</summary>
        public void SetChapterLink(string eocId, string beginningId)
        {
            if (ChapterLinks == null || string.IsNullOrEmpty(eocId)) return;
            ChapterLinkData link = ChapterLinks.GetActive().FirstOrDefault(l => l.eoc_element_id == eocId)
                ?? ChapterLinks.Create();
            link.eoc_element_id = eocId;
            link.target_beginning_id = beginningId ?? "";
            ChapterLinks.Update(link);
        }

        /// <summary>Drops every link from or to the element (an End of Chapter or a Beginning).</summary>
        public void RemoveChapterLinksFor(string id)
        {
            if (ChapterLinks == null || string.IsNullOrEmpty(id)) return;
            foreach (ChapterLinkData link in ChapterLinks.GetActive().ToList())
            {
                if (link.eoc_element_id == id || link.target_beginning_id == id) ChapterLinks.Deactivate(link.id);
            }
        }

        /// <summary>Source element id to the Homecoming it was formally joined to.</summary>
        public Dictionary<string, string> GetHomecomingLinkMap()
        {
            var map = new Dictionary<string, string>();
            if (HomecomingLinks == null) return map;
            foreach (HomecomingLinkData link in HomecomingLinks.GetActive().OrderBy(l => l.id, StringComparer.Ordinal))
            {
                if (!string.IsNullOrEmpty(link.source_id)) map[link.source_id] = link.homecoming_id;
            }
            return map;
        }

        /// <summary>Joins a source element to a Homecoming, replacing any join it had.</summary>
        public void FormalizeHomecomingLink(string sourceId, string homecomingId)
        {
            if (HomecomingLinks == null || string.IsNullOrEmpty(sourceId) || string.IsNullOrEmpty(homecomingId)) return;
            foreach (HomecomingLinkData link in HomecomingLinks.GetActive().ToList())
            {
                if (link.source_id != sourceId) continue;
                if (link.homecoming_id == homecomingId) return;
                HomecomingLinks.Deactivate(link.id);
            }
            HomecomingLinkData created = HomecomingLinks.Create();
            created.source_id = sourceId;
            created.homecoming_id = homecomingId;
            HomecomingLinks.Update(created);
        }

        public void BreakHomecomingLink(string sourceId, string homecomingId)
        {
            if (HomecomingLinks == null) return;
            foreach (HomecomingLinkData link in HomecomingLinks.GetActive().ToList())
            {
                if (link.source_id == sourceId && link.homecoming_id == homecomingId) HomecomingLinks.Deactivate(link.id);
            }
        }

        /// <summary>Drops every join the element takes part in, as source or as Homecoming.</summary>
        public void RemoveHomecomingLinksFor(string elementId)
        {
            if (HomecomingLinks == null || string.IsNullOrEmpty(elementId)) return;
            foreach (HomecomingLinkData link in HomecomingLinks.GetActive().ToList())
            {
                if (link.source_id == elementId || link.homecoming_id == elementId) HomecomingLinks.Deactivate(link.id);
            }
        }

        #endregion

        #region Art

        /// <summary>The absolute path of an art uri (<c>ch_N/…/file.png</c>), or "" when it leaves the art folder.</summary>
        public string ResolveImagePath(string uri)
        {
            if (string.IsNullOrEmpty(uri) || string.IsNullOrEmpty(AssetsPath)) return "";
            string artRoot = Path.Combine(AssetsPath, "images", "art");
            return SafePath.Under(artRoot, uri.Replace('/', Path.DirectorySeparatorChar)) ?? "";
        }

        /// <summary>
        /// Re-reads which drawings the artists delivered: the untagged PNGs directly in
        /// images/art/&lt;chapter&gt;/, the same files the exporter picks over a stencil.
        /// </summary>
        public void RefreshArtSet()
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            string artRoot = string.IsNullOrEmpty(AssetsPath) ? null : Path.Combine(AssetsPath, "images", "art");
            if (artRoot != null && Directory.Exists(artRoot))
            {
                foreach (string chapterDir in Directory.GetDirectories(artRoot))
                {
                    foreach (string file in Directory.GetFiles(chapterDir, "*.png"))
                    {
                        string stem = Path.GetFileNameWithoutExtension(file);
                        // (ss) files are screenshots kept beside the art, never art themselves.
                        if (stem.StartsWith("(ss)", StringComparison.OrdinalIgnoreCase)) continue;
                        if (VariationFilename.TryParse(stem, out string baseName, out string tag, out _) && tag.Length == 0)
                            set.Add(VariationFilename.Normalize(baseName));
                    }
                }
            }
            _artSet = set;
        }

        /// <summary>True when an artist's drawing exists for the key (a stencil name or &lt;frameId&gt;_sketch).</summary>
        public bool HasArtOverride(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (_artSet == null) RefreshArtSet();
            return _artSet.Contains(VariationFilename.Normalize(key));
        }

        #endregion

        #region Undo snapshots

        /// <summary>Every bank's current contents, stored in the blob store; bank name to blob hash.</summary>
        public Dictionary<string, string> CaptureSnapshot(BlobStore blobs)
        {
            var snapshot = new Dictionary<string, string>();
            foreach (IUndoableBank bank in _all)
            {
                snapshot[bank.UndoName] = blobs.StoreOrRef(bank.SaveToBytes());
            }
            return snapshot;
        }

        /// <summary>
        /// Puts the banks back as a snapshot holds them and saves the ones that changed. Banks the
        /// snapshot does not know (a language added since) are left as they are.
        /// </summary>
        public void RestoreSnapshot(Dictionary<string, string> snapshot, BlobStore blobs)
        {
            if (snapshot == null || blobs == null) return;
            bool changed = false;
            foreach (IUndoableBank bank in _all)
            {
                if (!snapshot.TryGetValue(bank.UndoName, out string hash)) continue;
                byte[] bytes = blobs.GetDecompressed(hash);
                if (bytes == null || bytes.AsSpan().SequenceEqual(bank.SaveToBytes())) continue;
                bank.LoadFromText(Encoding.UTF8.GetString(bytes));
                bank.MarkDirty();
                changed = true;
            }
            if (!changed) return;
            SaveDirty();
            OnBanksChanged?.Invoke();
        }

        #endregion
    }
}
