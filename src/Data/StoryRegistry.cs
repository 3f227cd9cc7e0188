using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using MiroRo.Data.Banks;
using MiroRo.Core;

namespace MiroRo.Data
{
    /// <summary>
    /// Story Registry - Universal element lookup system
    /// 
    /// Each chapter has its own folder with its CSV files.
    /// On load, the elements of all chapters are read into memory and indexed by chapter.
    /// Element IDs are globally unique (elem_xxx), so any element can be looked up by ID
    /// regardless of which chapter it currently belongs to.
    /// 
    /// File structure per chapter:
    ///   chapters/ch_1/element_positions.csv  (ALL elements — including chapter-move-exempt ones, e.g. Turn/Homecoming anchors)
    ///   chapters/ch_1/frames.csv
    ///   chapters/ch_1/dialogues.csv
    ///   chapters/ch_1/sounds.csv
    ///   chapters/ch_1/actions.csv
    ///   chapters/ch_1/descriptions.csv
    ///   chapters/ch_1/risks.csv
    ///   chapters/ch_1/evaluates.csv
    ///   chapters/ch_1/choices.csv
    ///   chapters/ch_1/choice_cases.csv
    ///   chapters/ch_1/evaluate_cases.csv
    ///   chapters/ch_1/risk_cases.csv
    ///   chapters/ch_1/homecomings.csv
    ///   chapters/ch_1/beginnings.csv
    ///   chapters/ch_1/turns.csv
    ///   chapters/ch_1/end_of_chapters.csv
    ///   chapters/ch_1/chapter_config.csv      (chapter metadata)
    /// 
    /// Shared per story:
    ///   story/globals.csv       (flat story-global variables)
    ///   story/project_credits.csv
    ///   chapters/ch_1/audio_manager.csv      (per-chapter audio slot declarations)
    ///   chapters/ch_1/voice_manager.csv       (one file per language per chapter)
    ///   chapters/ch_1/action_operations.csv   (child data of actions)
    ///   chapters/ch_1/choice_options.csv      (child data of choices)
    /// </summary>
    public class StoryRegistry : MonoBehaviour
    {
        #region Singleton
        
        public static StoryRegistry Instance { get; private set; }
        
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            BankManager.Instance.OnBanksLoaded += HandleBanksLoaded;
            BankManager.Instance.OnBanksChanged += HandleBanksChanged;
            Loc.OnChanged += FollowEditorLanguage;
        }

        private void Update()
        {
            // Picks up changes made to the bank files outside the editor.
            BankManager.Instance.ProcessFileChanges();
        }

        private void OnDestroy()
        {
            if (Instance != this) return;
            BankManager.Instance.OnBanksLoaded -= HandleBanksLoaded;
            BankManager.Instance.OnBanksChanged -= HandleBanksChanged;
            Loc.OnChanged -= FollowEditorLanguage;
            // The bank behaviour saves pending edits before it disposes the banks; disposing them
            // first, while it is still alive, would drop those edits.
            if (BankManagerBehaviour.Instance == null) BankManager.Instance.Dispose();
        }
        
        #endregion
        
        #region Events

        public event Action OnRegistryChanged;

        public void NotifyChanged()
        {
            OnRegistryChanged?.Invoke();
        }

        #endregion
        
        #region Language

        /// <summary>
        /// The editor's language, as a story language code ("english", "deutsch"). The editor
        /// UI's language (bottom-left menu) governs the whole session, and SelectedLanguage is a
        /// thin adapter onto Core/Loc for the bank code that reads it. The per-chapter
        /// selected_language CSV field it persists into stays — it still documents what each
        /// story was made in.
        /// </summary>
        [Header("Settings")]
        [SerializeField] private List<string> defaultLanguages = new List<string> { "English" };

        public string SelectedLanguage
        {
            get
            {
                // An empty, null or no-longer-supported value falls back to the first supported
                // language, or "english" when the list is empty, and the fallback is cached in the
                // field.
                if (string.IsNullOrEmpty(_selectedLanguage) || !SupportedLanguages.Contains(_selectedLanguage))
                {
                    _selectedLanguage = SupportedLanguages.Count > 0 ? SupportedLanguages[0] : "english";
                }
                return _selectedLanguage;
            }
            set
            {
                // Matching ignores case, so "English" from the editor maps onto the lowercase code
                // stored in the chapter's list; a value not in the list leaves the selection and
                // the CSV untouched.
                string match = SupportedLanguages.FirstOrDefault(l => string.Equals(l, value, StringComparison.OrdinalIgnoreCase));
                if (match == null) return;
                _selectedLanguage = match;
                // Persist before raising the change event so listeners that re-read the chapter
                // config see the new selected_language.
                PersistSelectedLanguage();
                Debug.Log($"[StoryRegistry] Selected language: {_selectedLanguage}");
                OnRegistryChanged?.Invoke();
            }
        }

        /// <summary>The chapter's source language — where its writing stands. A chapter
        /// without the field reads as its first language.</summary>
        public string SourceLanguage
        {
            get
            {
                // A source language that is set but no longer listed in supported_languages reads
                // as the first supported language rather than failing.
                string raw = BankManager.Instance.ChapterConfig?.Get(_currentChapterId)?.source_language;
                if (!string.IsNullOrEmpty(raw) && SupportedLanguages.Contains(raw)) return raw;
                return SupportedLanguages.Count > 0 ? SupportedLanguages[0] : "english";
            }
            set
            {
                // Unsupported values are dropped silently, as is a write when the active chapter
                // has no config row.
                if (!SupportedLanguages.Contains(value)) return;
                var chapter = BankManager.Instance.ChapterConfig?.Get(_currentChapterId);
                if (chapter == null) return;
                chapter.source_language = value;
                BankManager.Instance.ChapterConfig.Update(chapter);
                MarkDirty();
            }
        }

        public List<string> SupportedLanguages
        {
            get
            {
                // Before the banks are initialized the serialized defaults are returned as they
                // stand, with their original casing ("English"), not lowercased like the chapter
                // list.
                if (!BankManager.Instance.IsInitialized) return defaultLanguages;

                var chapter = BankManager.Instance.ChapterConfig?.Get(_currentChapterId);
                if (chapter == null || string.IsNullOrEmpty(chapter.supported_languages))
                {
                    return new List<string> { "english" };
                }
                // The field is a semicolon list; for example " English; Deutsch ;" gives
                // ["english", "deutsch"]. Entries are trimmed and lowercased, and empty entries
                // are dropped.
                var langs = chapter.supported_languages
                    .Split(';')
                    .Select(s => s.Trim().ToLowerInvariant())
                    .Where(s => s.Length > 0)
                    .ToList();
                // A field holding only separators or spaces still yields "english", so callers
                // always get at least one language.
                return langs.Count > 0 ? langs : new List<string> { "english" };
            }
        }
        
        #endregion

        #region Story Lifecycle
        
        /// <summary>
        /// True if a story/project has been loaded or initialized.
        /// </summary>
        public bool IsInitialized => BankManager.Instance.IsInitialized;
        
        /// <summary>
        /// The ID of the active chapter.
        /// </summary>
        public string CurrentChapterId => _currentChapterId;
        
        /// <summary>
        /// The name of the currently active chapter.
        /// </summary>
        public string CurrentChapterName => BankManager.Instance.ChapterConfig?.Get(_currentChapterId)?.name ?? "Chapter 1";

        /// <summary>
        /// Start element ID of the active chapter.
        /// </summary>
        public string StartElementId => _startElementId;
        
        /// <summary>
        /// Follow the editor language on every editor-side Loc change, so the bottom-left
        /// setting is the single visible authority. SetLocalizedText/getters key off
        /// SelectedLanguage. Guarded to an initialized story (SelectedLanguage reads the
        /// chapter's supported languages).
        /// </summary>
        private void FollowEditorLanguage()
        {
            // SelectedLanguage reads the chapter's supported languages, so a Loc change before a
            // story is loaded must not reach it.
            if (!BankManager.Instance.IsInitialized) return;
            SelectedLanguage = Loc.Current;
        }

        /// <summary>
        /// Apply the editor's current language to the story's selected language. Call after
        /// the working project is loaded and the editor's language decided.
        /// </summary>
        public void AdoptEditorLanguage() => FollowEditorLanguage();

        /// <summary>
        /// Initialize a new story at the given path, creating the first chapter.
        /// </summary>
        public void InitializeNew(string storyPath, string storyName = "Untitled Story", string chosenLanguage = "English")
        {
            // A blank choice falls back to the serialized defaults instead of creating a story
            // with no language.
            var languages = !string.IsNullOrWhiteSpace(chosenLanguage)
                ? new List<string> { chosenLanguage }
                : defaultLanguages;

            BankManager.Instance.Initialize(storyPath, languages);
            // The series open before this one must not lend it its start.
            _startElementId = null;

            // Flat project credits - write-once, not version-tracked.
            var credits = BankManager.Instance.ProjectCredits.Create();
            // The credits row is created and written straight back so the new story always has a
            // project_credits entry on disk.
            BankManager.Instance.ProjectCredits.Update(credits);

            // Create first chapter and write name and start_element_id
            var chapter = BankManager.Instance.ChapterConfig.Create();
            // Loc.T localizes the template first, then the number is filled in, so translated
            // chapter names keep their own word order.
            chapter.name = string.Format(Loc.T("Chapter {0}", null), 1);
            chapter.start_element_id = "";

            // The new story is written in the language the author chose: default_language and
            // selected_language both start on it, and it is the chapter's one supported language
            // (the export writes the text of the supported languages only).
            if (!string.IsNullOrWhiteSpace(chosenLanguage))
            {
                chapter.supported_languages = chosenLanguage;
                chapter.default_language = chosenLanguage;
                chapter.selected_language = chosenLanguage;
            }

            BankManager.Instance.ChapterConfig.Update(chapter);

            _currentChapterId = chapter.Id;
            // Set the field directly rather than through the setter, so no second persist or
            // change event fires before the story is saved.
            if (!string.IsNullOrWhiteSpace(chosenLanguage)) _selectedLanguage = chosenLanguage;

            SeedDefaultGlobals();

            // Globals are seeded before SaveAll so the first write to disk already contains them.
            BankManager.Instance.SaveAll();
            Debug.Log($"[StoryRegistry] Initialized new story at: {storyPath}");
            OnRegistryChanged?.Invoke();
        }

        /// <summary>
        /// The starter globals, declared at story creation: money, karma, in a relationship,
        /// hair color.
        /// </summary>
        private static void SeedDefaultGlobals()
        {
            var globals = BankManager.Instance?.Globals;
            // The local function captures globals, which is null-checked below before any call, so
            // Seed never runs on a null bank.
            void Seed(string nickname, GlobalType type, string initialValue)
            {
                var global = globals.Create();
                global.description = nickname;
                global.type = type;
                global.value = initialValue;
                globals.Update(global);
            }
            if (globals == null) return;
            Seed("money", GlobalType.Number, "0");
            Seed("karma", GlobalType.Number, "0");
            Seed("in a relationship", GlobalType.Switch, "false");
            Seed("hair color", GlobalType.Word, "default");
        }

        /// <summary>
        /// Reset the registry (clear all in-memory data).
        /// </summary>
        public void ResetRegistry()
        {
            _elements.Clear();
            _startElementId = null;
            // Unlike LoadStory, this always reinitializes at the project's banks path with the
            // default languages, discarding whatever story was open.
            BankManager.Instance.Initialize(ProjectFolderManager.BanksPath, defaultLanguages);
            var chapter = BankManager.Instance.ChapterConfig.Create();
            // Unlike InitializeNew, the name here is not passed through Loc, and no default or
            // selected language is written.
            chapter.name = "Chapter 1";
            chapter.start_element_id = "";
            BankManager.Instance.ChapterConfig.Update(chapter);
            _currentChapterId = chapter.Id;
            SeedDefaultGlobals();
            BankManager.Instance.SaveAll();
            Debug.Log("[StoryRegistry] Registry reset - fresh project");
            OnRegistryChanged?.Invoke();
        }
        
        /// <summary>
        /// Load a story from the given path.
        /// </summary>
        public void LoadStory(string storyPath)
        {
            if (!Directory.Exists(storyPath))
            {
                Debug.LogError($"[StoryRegistry] Story path does not exist: {storyPath}");
                return;
            }
            
            var languages = DetectLanguages(storyPath);
            // A story with no language_bank_*.csv files yet still opens with the default
            // languages.
            if (languages.Count == 0) languages = defaultLanguages;
            
            BankManager.Instance.Initialize(storyPath, languages);
            // RebuildFromBanks runs before the change event so listeners see the freshly loaded
            // elements.
            RebuildFromBanks();
            Debug.Log($"[StoryRegistry] Loaded story from: {storyPath}");
            OnRegistryChanged?.Invoke();
        }
        
        #endregion
        
        #region Rebuild from Banks
        
        /// <summary>
        /// Rebuild elements from banks. Reads all CSV active entries into
        /// memory and creates unified Elements from IElementData.
        /// </summary>
        public void RebuildFromBanks()
        {
            // Both indexes are cleared together; an element left in _elementChapter without a
            // matching element would still be counted by GetAllElements' chapter filter.
            _elements.Clear();
            _elementChapter.Clear();
            var configs = BankManager.Instance.ChapterConfig.GetActive().ToList();
            if (configs.Count > 0)
            {
                // The first active config row counts as the logically first chapter: it is the
                // fallback for any element with no chapter of its own.
                _firstChapterId = configs[0].Id;
                // A current chapter that no longer exists after a reload snaps to the first
                // chapter; a valid one is kept across rebuilds.
                if (string.IsNullOrEmpty(_currentChapterId) ||
                    !configs.Any(c => c.Id == _currentChapterId))
                    _currentChapterId = configs[0].Id;
                // The start element and selected language are taken from the current chapter's row.
                var currentConfig = configs.First(c => c.Id == _currentChapterId);
                _startElementId = currentConfig.start_element_id;
                var lang = currentConfig.selected_language;
                // A stored language outside the supported list is ignored, leaving the getter's
                // fallback to choose.
                if (!string.IsNullOrEmpty(lang) && SupportedLanguages.Contains(lang))
                    _selectedLanguage = lang;
            }

            // Build elements from element bank (positions)
            foreach (var posData in BankManager.Instance.ElementPositions.GetActive())
            {
                // Position rows whose id maps to no element type are skipped, so they never appear
                // in the registry.
                var elementType = ElementBankBridge.GetElementType(posData.Id);
                if (elementType != null)
                {
                    _elements[posData.Id] = new Element(
                        posData.Id,
                        elementType.Value,
                        posData);
                    // The chapter is read from the element's own data row; an empty value resolves
                    // to the first chapter.
                    _elementChapter[posData.Id] = ReadChapterOf(posData.Id);
                }
            }
            
            Debug.Log($"[StoryRegistry] Rebuilt: {_elements.Count} elements");
        }
        
        #endregion
        
        #region Element Lookup
        
        /// <summary>
        /// Get element by ID.
        /// </summary>
        public Element GetElement(string elementId)
        {
            if (string.IsNullOrEmpty(elementId)) return null;
            return _elements.TryGetValue(elementId, out var element) ? element : null;
        }
        
        /// <summary>
        /// All elements of the active chapter.
        /// </summary>
        public List<Element> GetAllElements()
        {
            // With an empty chapter index nothing can be filtered, so all elements are returned.
            if (_elementChapter.Count == 0)
                return _elements.Values.ToList();   // no chapter index (tests/pre-load): everything stays reachable
            var result = new List<Element>(_elements.Count);
            foreach (var element in _elements.Values)
                if (InCurrentChapter(element.id))
                    result.Add(element);
            return result;
        }

        /// <summary>Every element across all chapters (flow may cross a chapter boundary at runtime).</summary>
        public List<Element> GetAllElementsEverywhere() => _elements.Values.ToList();

        /// <summary>Chapter an element belongs to. Missing/unknown → the logically first chapter (lenient read).</summary>
        public string ChapterOf(string elementId)
        {
            if (string.IsNullOrEmpty(elementId)) return _firstChapterId;
            // Elements absent from the index, or indexed with an empty chapter, count as belonging
            // to the first chapter.
            return _elementChapter.TryGetValue(elementId, out var c) && !string.IsNullOrEmpty(c)
                ? c
                : _firstChapterId;
        }

        public bool InCurrentChapter(string elementId) => ChapterOf(elementId) == _currentChapterId;

        public string FirstChapterId => _firstChapterId;

        /// <summary>Move an element into another chapter (persisted in its CSV row; auto-save is on).</summary>
        public void SetChapterOf(string elementId, string chapterId)
        {
            if (string.IsNullOrEmpty(elementId) || string.IsNullOrEmpty(chapterId)) return;
            var data = ElementBankBridge.GetElementData(elementId) as ElementData;
            if (data == null) return;
            // Skip only when both the row and the index already say this chapter; if either
            // disagrees, both are rewritten.
            if (data.chapter == chapterId && _elementChapter.TryGetValue(elementId, out var current) && current == chapterId) return;
            data.chapter = chapterId;
            // The row is written before the index is updated, so the CSV carries the new chapter
            // with the data.
            UpdateElementData(data);                  // element banks save chapter with the row
            _elementChapter[elementId] = chapterId;
            MarkDirty();
        }

        private string ReadChapterOf(string elementId)
        {
            var data = ElementBankBridge.GetElementData(elementId) as ElementData;
            // Elements with no data row or an empty chapter field count as being in the first
            // chapter.
            return (data != null && !string.IsNullOrEmpty(data.chapter)) ? data.chapter : _firstChapterId;
        }

        /// <summary>
        /// Switch the active chapter to an existing chapter and notify listeners.
        /// </summary>
        public void SetCurrentChapter(string chapterId)
        {
            if (string.IsNullOrEmpty(chapterId) || chapterId == _currentChapterId) return;
            // Unknown chapter ids are ignored so the current chapter always refers to an existing
            // config row.
            if (BankManager.Instance?.ChapterConfig?.Get(chapterId) == null) return;
            _currentChapterId = chapterId;
            OnRegistryChanged?.Invoke();
        }
        
        /// <summary>
        /// Live view of _elements (for direct in-memory scans where a chapter
        /// detour would be wasteful).
        /// </summary>
        public Dictionary<string, Element>.ValueCollection ElementsView => _elements.Values;

        /// <summary>
        /// Get all elements that are children of a sheet (have valid sheetId).
        /// </summary>
        public List<Element> GetElementsOnSheet(string sheetId)
        {
            // This scans all chapters, not only the active one.
            return _elements.Values.Where(e => e.sheetId == sheetId).ToList();
        }
        
        /// <summary>
        /// Get all orphaned elements (not assigned to any sheet).
        /// </summary>
        public List<Element> GetOrphanedElements()
        {
            return _elements.Values.Where(e => e.IsOrphaned).ToList();
        }
        
        /// <summary>
        /// Get sheet by ID.
        /// </summary>
        public Sheet GetSheet(string sheetId)
        {
            if (string.IsNullOrEmpty(sheetId)) return null;
            var data = BankManager.Instance?.Sheets.Get(sheetId);
            if (data == null) return null;
            // A new Sheet wrapper is built on every call; callers should not rely on getting the
            // same instance back.
            return new Sheet(sheetId, data);
        }
        
        /// <summary>
        /// Get all sheets.
        /// </summary>
        public List<Sheet> GetAllSheets()
        {
            // Return empty list as sheets are transient view state
            return new List<Sheet>();
        }
        
        /// <summary>
        /// Get the start element.
        /// </summary>
        public Element GetStartElement()
        {
            if (string.IsNullOrEmpty(_startElementId)) return null;
            return GetElement(_startElementId);
        }
        
        #endregion
        
        #region Element Mutation
        
        /// <summary>
        /// Create a new element of the specified type at the given position.
        /// Creates data rows in element bank and element positions bank.
        /// </summary>
        public Element CreateElementAt(ElementType elementType, Vector2 position, string sheetId = null, string chapterId = null)
        {
            var elementData = ElementBankBridge.CreateElementData(elementType);
            if (elementData == null) return null;
            // Only ElementData rows carry a chapter; other data types fall back to the current
            // chapter in the in-memory index only.
            if (elementData is ElementData ed) ed.chapter = string.IsNullOrEmpty(chapterId) ? _currentChapterId : chapterId;
            // Defaults are applied after the chapter is set and then written back, so the
            // persisted row holds both.
            ElementBankBridge.ApplyDefaults(elementData, elementType);
            // Persist defaults (e.g., AudioFade fadeEnabled) to CSV
            if (elementData is ElementData ed2) UpdateElementData(ed2);
            
            // Element position record
            var posData = BankManager.Instance.ElementPositions.CreateWithId(elementData.Id);
            posData.type = elementType.ToString();
            posData.sheet_id = sheetId ?? "";
            posData.position_x = position.x;
            posData.position_y = position.y;
            BankManager.Instance.ElementPositions.Update(posData);

            // Node representation in memory
            var element = new Element(elementData.Id, elementType, posData);
            _elements[element.id] = element;
            // This mirrors the chapter written to the row above: an explicit chapter if given,
            // else the active one.
            _elementChapter[element.id] = string.IsNullOrEmpty(chapterId) ? _currentChapterId : chapterId;

            // The first Beginning created becomes the chapter's start element; later ones leave an
            // existing start in place.
            if (elementType == ElementType.Beginning && string.IsNullOrEmpty(_startElementId))
                SetStartElement(element.id);
            Analytics.PulseLedger.Note($"create {elementType} {element.id} at ({position.x:0.0},{position.y:0.0}) sheet={(string.IsNullOrEmpty(sheetId)?"-":sheetId)}");
            MarkDirty();
            OnRegistryChanged?.Invoke();
            return element;
        }

        /// <summary>
        /// Remove an element by ID.
        /// </summary>
        public void RemoveElement(string elementId)
        {
            var element = GetElement(elementId);
            if (element == null) return;
            Analytics.PulseLedger.Note($"remove {element.elementType} {elementId}");

            // Turn pairs own each other: deleting either half deletes both, or the dead half
            // keeps pointing at a missing partner (transitions would report "broken link").
            string pairedTurnId = element.elementType == ElementType.Turn ? element.pairedTurnId : null;

            // Riders (description halves of homecomings) never outlive the page they describe.
            List<string> riderIds = null;
            // Riders are collected before removal, because they are found by their anchorId
            // pointing at this element.
            foreach (var el in _elements.Values)
                if (el != null && el.IsRider && el.anchorId == elementId)
                    (riderIds ??= new List<string>()).Add(el.id);

            // A sheet's root leaving hands its role over to the next halfway turn.
            HandRootOver(element);

            // Delete language bank entries for Case elements
            if (element.elementType == ElementType.ChoiceCase)
            {
                // Case text is deleted from the language bank first; after deactivation the
                // text_id could no longer be read here.
                var caseData = BankManager.Instance.ChoiceCases.Get(elementId);
                if (caseData != null && !string.IsNullOrEmpty(caseData.text_id))
                    LanguageBankHelper.DeleteEntry(caseData.text_id);
            }
            else if (element.elementType == ElementType.RiskCase)
            {
                var caseData = BankManager.Instance.RiskCases.Get(elementId);
                if (caseData != null && !string.IsNullOrEmpty(caseData.text_id))
                    LanguageBankHelper.DeleteEntry(caseData.text_id);
            }
            
            // Mark element data row and positions inactive in CSV (element bank is savable)
            ElementBankBridge.DeactivateElementData(elementId);
            BankManager.Instance.ElementPositions.Deactivate(elementId);

            // Deactivate child data for structural children of parent elements
            DeactivateElementChildren(elementId, element.elementType);

            // Remove any homecoming links that referenced this element.
            BankManager.Instance.RemoveHomecomingLinksFor(elementId);

            // When the start element goes, another Beginning takes over, or none; the chapter
            // config is rewritten either way.
            if (_startElementId == elementId)
            {
                // This picks from all chapters, and takes the first match in dictionary order
                // rather than a defined one.
                var newStart = _elements.Values.FirstOrDefault(e => e.elementType == ElementType.Beginning && e.id != elementId);
                _startElementId = newStart?.id;
                UpdateChapterConfig();
            }

            // Remove from the dictionary before recursing into the partner, so the partner's own
            // removal finds this half gone and does not recurse back.
            _elements.Remove(elementId);
            
            // Remove paired turn if this is a Turn element
            if (!string.IsNullOrEmpty(pairedTurnId) && GetElement(pairedTurnId) != null)
                RemoveElement(pairedTurnId);

            // Remove orphaned description halves along with their anchor.
            if (riderIds != null)
                foreach (var riderId in riderIds)
                    if (GetElement(riderId) != null) RemoveElement(riderId);

            MarkDirty();
            OnRegistryChanged?.Invoke();
        }

        /// <summary>
        /// Deactivate child data rows for structural children of a parent element,
        /// and delete any language bank entries referenced by those children.
        /// </summary>
        private void DeactivateElementChildren(string parentId, ElementType elementType)
        {
            var bm = BankManager.Instance;
            // Only Action, Choice and EvaluateCase have child rows here; other types have nothing
            // to deactivate.
            switch (elementType)
            {
                case ElementType.Action:
                    bm.ActionOperations.DeactivateByParent(parentId);
                    break;
                case ElementType.Choice:
                    foreach (var opt in bm.ChoiceOptions.GetByParent(parentId))
                    {
                        // Option texts are deleted before the options are deactivated, while
                        // GetByParent still returns them.
                        if (!string.IsNullOrEmpty(opt.text_id))
                            LanguageBankHelper.DeleteEntry(opt.text_id);
                    }
                    bm.ChoiceOptions.DeactivateByParent(parentId);
                    break;
                case ElementType.EvaluateCase:
                    bm.EvaluateConditions.DeactivateByParent(parentId);
                    break;
            }
        }
        
        /// <summary>
        /// Create a Turn element and its paired Turn element.
        /// </summary>
        public (Element first, Element second) CreateTurnPair(Vector2 pos1, Vector2 pos2)
        {
            // Each half is created as an ordinary Turn, so each one raises its own change event
            // before the pair is linked.
            var turn1 = CreateElementAt(ElementType.Turn, pos1);
            var turn2 = CreateElementAt(ElementType.Turn, pos2);
            
            // The two halves are linked both ways; RemoveElement relies on either side's
            // pairedTurnId to delete the other.
            turn1.pairedTurnId = turn2.id;
            turn2.pairedTurnId = turn1.id;
            
            MarkDirty();
            OnRegistryChanged?.Invoke();
            return (turn1, turn2);
        }

        /// <summary>
        /// The leaving element is the page's root and its turn pair is about to leave with it:
        /// hand the root role over to the next halfway turn so the page still has a beginning
        /// (its flow) and every homecoming still knows where it returns to.
        /// </summary>
        public void HandRootOver(Element leaving)
        {
            // Only a Turn destination half on a sheet can be a root; anything else leaves nothing
            // to hand over.
            if (leaving == null || leaving.elementType != ElementType.Turn || !leaving.IsTurnDestinationHalf) return;
            string sheet = leaving.sheetId;
            if (string.IsNullOrEmpty(sheet)) return;

            Element next = null;
            foreach (var el in _elements.Values)
            {
                if (el == null || el.id == leaving.id || el.sheetId != sheet) continue;
                // A Beginning on the same sheet is the root already, so the scan stops without
                // moving anything.
                if (el.elementType == ElementType.Beginning) return;     // root elsewhere; nothing to hand
                if (el.elementType == ElementType.Turn && el.IsTurnDestinationHalf
                    && el.id != leaving.pairedTurnId)
                {
                    // Any other destination half that ranks above the leaving one means the
                    // leaving turn was not the root.
                    if (Element.TurnIdCompare(el.id, leaving.id) > 0) return;           // another root already exists
                    // Among the lower-ranked halves the highest one is kept, i.e. the closest to
                    // the leaving root.
                    if (next == null || Element.TurnIdCompare(el.id, next.id) > 0) next = el; // candidate at page end
                }
            }

            // Only the x coordinate moves, onto the leaving root's flow; when it already matches,
            // nothing is changed.
            if (next == null || Mathf.Approximately(next.position.x, leaving.position.x)) return;

            Debug.Log($"[StoryRegistry] {sheet}: root {leaving.id} leaves; {next.id} takes over at its flow " +
                      $"({next.position.x:0.##} → {leaving.position.x:0.##}) so the page's rows stay put");
            next.position = new Vector2(leaving.position.x, next.position.y);
        }

        /// <summary>
        /// Remove a Turn element and its paired Turn element.
        /// </summary>
        public void RemoveTurnPair(string turnId)
        {
            // The partner goes as well, because RemoveElement follows pairedTurnId.
            RemoveElement(turnId);  // Also removes paired
        }
        
        /// <summary>
        /// Set an element's parent sheet. Pass "" to reparent to orphan (preserve position).
        /// </summary>
        public void SetElementSheet(string elementId, string sheetId)
        {
            var element = GetElement(elementId);
            if (element == null) return;

            bool wasOrphaned = element.IsOrphaned;
            string from = element.sheetId;
            // Assigning "" makes the element orphaned but keeps its position untouched.
            element.sheetId = sheetId;
            bool isOrphaned = element.IsOrphaned;
            Analytics.PulseLedger.Note($"reparent {elementId} {(string.IsNullOrEmpty(from)?"orphan":from)}→{(string.IsNullOrEmpty(sheetId)?"orphan":sheetId)}");
            MarkDirty();
            
            // Listeners are notified only when the element crosses between orphaned and parented;
            // a move between sheets just marks the story dirty.
            if (wasOrphaned != isOrphaned)
                OnRegistryChanged?.Invoke();
        }
        
        /// <summary>
        /// Update an element's position.
        /// </summary>
        public void UpdateElementPosition(string elementId, Vector2 position)
        {
            var element = GetElement(elementId);
            if (element == null) return;
            
            element.position = position;
            MarkDirty();
        }
        
        /// <summary>
        /// Set the start element.
        /// </summary>
        public void SetStartElement(string elementId)
        {
            // No check is made here that the id exists or is a Beginning; null clears the start
            // element and is stored as "".
            _startElementId = elementId;
            UpdateChapterConfig();
            MarkDirty();
        }
        
        /// <summary>
        /// Update an element's outgoing connections.
        /// </summary>
        public void UpdateElementConnections(string elementId, List<string> connections)
        {
            var element = GetElement(elementId);
            if (element == null) return;
            
            // A null list is stored as empty so readers never see null connections.
            element.outgoingConnections = connections ?? new List<string>();
        }

        #endregion
        
        #region Per-Element Bank Data Access
        
        /// <summary>
        /// Get the element bank data for a specific element.
        /// </summary>
        public T GetElementData<T>(string elementId) where T : ElementData
        {
            return ElementBankBridge.GetElementData(elementId) as T;
        }
        
        /// <summary>Get frame-specific data for an element.</summary>
        public FrameData GetFrameData(string id) => BankManager.Instance.Frames.Get(id);

        /// <summary>Get dialogue-specific data for an element.</summary>
        public DialogueData GetDialogueData(string id) => BankManager.Instance.Dialogues.Get(id);

        /// <summary>Get sound-specific data for an element.</summary>
        public SoundData GetSoundData(string id) => BankManager.Instance.Sounds.Get(id);

        /// <summary>Get action-specific data for an element.</summary>
        public ActionData GetActionData(string id) => BankManager.Instance.Actions.Get(id);

        /// <summary>Get choice-specific data for an element.</summary>
        public ChoiceData GetChoiceData(string id) => BankManager.Instance.Choices.Get(id);

        /// <summary>Get evaluate-specific data for an element.</summary>
        public EvaluateData GetEvaluateData(string id) => BankManager.Instance.Evaluates.Get(id);

        /// <summary>Get risk-specific data for an element.</summary>
        public RiskData GetRiskData(string id) => BankManager.Instance.Risks.Get(id);

        /// <summary>Get choice-case data for an element.</summary>
        public ChoiceCaseData GetChoiceCaseData(string id) => BankManager.Instance.ChoiceCases.Get(id);

        /// <summary>Get evaluate-case data for an element.</summary>
        public EvaluateCaseData GetEvaluateCaseData(string id) => BankManager.Instance.EvaluateCases.Get(id);

        /// <summary>Get risk-case data for an element.</summary>
        public RiskCaseData GetRiskCaseData(string id) => BankManager.Instance.RiskCases.Get(id);

        /// <summary>Update an element's bank data with full write-through.</summary>
        public void UpdateElementData(ElementData data)
        {
            if (data == null) return;
            var bm = BankManager.Instance;
            // The switch dispatches on the runtime type; a type not listed here is not written,
            // though the story is still marked dirty.
            switch (data)
            {
                case FrameData d: bm.Frames.Update(d); break;
                case DialogueData d: bm.Dialogues.Update(d); break;
                case SoundData d: bm.Sounds.Update(d); break;
                case ActionData d: bm.Actions.Update(d); break;
                case DescriptionData d: bm.Descriptions.Update(d); break;
                case ChoiceData d: bm.Choices.Update(d); break;
                case EvaluateData d: bm.Evaluates.Update(d); break;
                case RiskData d: bm.Risks.Update(d); break;
                case HomecomingData d: bm.Homecomings.Update(d); break;
                case BeginningData d: bm.Beginnings.Update(d); break;
                case TurnData d: bm.Turns.Update(d); break;
                case EocData d: bm.Eocs.Update(d); break;
                case ChoiceCaseData d: bm.ChoiceCases.Update(d); break;
                case EvaluateCaseData d: bm.EvaluateCases.Update(d); break;
                case RiskCaseData d: bm.RiskCases.Update(d); break;
            }
            // Mark story dirty without triggering file-changed reload (we already have fresh data)
            MarkDirty();
        }
        
        /// <summary>Get audio manager data by id (direct access).</summary>
        public AudioManagerData GetAudioManagerData(string id) => BankManager.Instance.AudioManager.Get(id);

        /// <summary>Get voice manager data by id for current language.</summary>
        public VoiceManagerData GetVoiceManagerData(string id) => BankManager.Instance.GetVoiceManager(SelectedLanguage)?.Get(id);

        /// <summary>Get language bank data by id for current language.</summary>
        public LanguageBankData GetLanguageBankData(string id) => BankManager.Instance.GetLanguageBank(SelectedLanguage)?.Get(id);

        /// <summary>Get global variable declaration data by id.</summary>
        public GlobalVariableData GetGlobalData(string id) => BankManager.Instance.Globals.Get(id);

        /// <summary>Get all global variable declarations in this story.</summary>
        public IEnumerable<GlobalVariableData> GetAllGlobals() => BankManager.Instance.Globals.GetActive();

        /// <summary>Create a new audio manager entry (for + buttons).</summary>
        public AudioManagerData CreateAudioManagerEntry() => BankManager.Instance.AudioManager.Create();

        /// <summary>Create a new voice manager entry for current language.</summary>
        public VoiceManagerData CreateVoiceManagerEntry() => BankManager.Instance.GetVoiceManager(SelectedLanguage)?.Create();

        /// <summary>Create a new language bank entry for current language.</summary>
        public LanguageBankData CreateLanguageBankEntry() => BankManager.Instance.GetLanguageBank(SelectedLanguage)?.Create();

        /// <summary>Create a new global variable declaration entry.</summary>
        public GlobalVariableData CreateGlobal() => BankManager.Instance.Globals.Create();

        /// <summary>Get action operations as a list for an action element.</summary>
        public IEnumerable<ActionOperationData> GetActionOperations(string actionId) =>
            BankManager.Instance.ActionOperations.GetByParent(actionId);

        /// <summary>Create an action operation for an action element.</summary>
        public ActionOperationData AddActionOperation(string actionId) =>
            BankManager.Instance.ActionOperations.CreateForParent(actionId);

        /// <summary>Get choice options as a list for a choice element.</summary>
        public IEnumerable<ChoiceOptionData> GetChoiceOptions(string choiceId) =>
            BankManager.Instance.ChoiceOptions.GetByParent(choiceId);

        /// <summary>Create a choice option for a choice element (order auto-assigned).</summary>
        public ChoiceOptionData AddChoiceOption(string choiceId)
        {
            var data = BankManager.Instance.ChoiceOptions.CreateForParent(choiceId);
            // Every new option gets its own language row with the placeholder "Choice", button
            // width 384 and centered alignment.
            data.text_id = LanguageBankHelper.CreateChoiceButtonEntry("Choice", 384, "center");
            BankManager.Instance.ChoiceOptions.Update(data);
            return data;
        }

        /// <summary>
        /// Remove a child bank data row from its CSV, deleting any language bank entry it references.
        /// Called when a child visual is deleted via its ... button.
        /// </summary>
        public void RemoveChildData(IChildBankData child)
        {
            if (child == null) return;

            // Only choice options are handled; other child types fall through, and the story is
            // still marked dirty and listeners notified.
            switch (child)
            {
                case ChoiceOptionData d:
                    if (!string.IsNullOrEmpty(d.text_id))
                        LanguageBankHelper.DeleteEntry(d.text_id);
                    BankManager.Instance.ChoiceOptions.Deactivate(d.Id);
                    break;
            }

            MarkDirty();
            OnRegistryChanged?.Invoke();
        }
        
        #endregion
        
        #region Save / Load
        
        /// <summary>
        /// Save all data to disk.
        /// </summary>
        public void Save()
        {
            // Positions are batched automatically; just mark dirty so the user's save captures latest state
            MarkDirty();
        }
        
        private void PersistSelectedLanguage()
        {
            var chapter = BankManager.Instance.ChapterConfig?.Get(_currentChapterId);
            if (chapter != null)
            {
                chapter.selected_language = _selectedLanguage;
                BankManager.Instance.ChapterConfig.Update(chapter);
                MarkDirty();
            }
        }
        
        private void UpdateChapterConfig()
        {
            var chapter = BankManager.Instance.ChapterConfig.Get(_currentChapterId);
            if (chapter != null)
            {
                // A null start element is written as an empty string so the CSV field is never
                // null.
                chapter.start_element_id = _startElementId ?? "";
                BankManager.Instance.ChapterConfig.Update(chapter);
            }
        }
        
        /// <summary>
        /// Mark the story as having unsaved changes.
        /// </summary>
        public void MarkDirty()
        {
            // Without the behaviour instance, nothing is marked and the change reaches disk only
            // on an explicit save.
            if (BankManagerBehaviour.Instance != null)
                BankManagerBehaviour.Instance.MarkDirty();
        }

        /// <summary>
        /// Save all data unconditionally (for explicit user save).
        /// </summary>
        public void SaveAll()
        {
            BankManager.Instance.SaveAll();
            Debug.Log("[StoryRegistry] All data saved");
        }

        /// <summary>
        /// Save only if data has changed. Called periodically by timer.
        /// </summary>
        public void SaveDirty()
        {
            BankManager.Instance.SaveDirty();
        }

        
        #endregion
        
        #region Internal Methods
        
        private string _startElementId = null;
        private string _selectedLanguage = null;
        private Dictionary<string, Element> _elements = new Dictionary<string, Element>();

        // Chapter index: elementId → chapterId (rebuilt from the element rows on load/rebuild).
        private readonly Dictionary<string, string> _elementChapter = new Dictionary<string, string>();
        private string _firstChapterId = "ch_1";
        private string _currentChapterId = "ch_1";

        private void HandleBanksLoaded()
        {
            RebuildFromBanks();
            OnRegistryChanged?.Invoke();
        }

        /// <summary>A CSV edited outside the editor re-reads; bindings find the new
        /// data by id, so text boxes, speakers and thumbnails refresh without a reopen.</summary>
        private void HandleBanksChanged()
        {
            RebuildFromBanks();
            OnRegistryChanged?.Invoke();
        }
 
        /// <summary>
        /// Detect languages from existing language_bank files in the story's chapters folder.
        /// </summary>
        public static List<string> DetectLanguages(string storyPath)
        {
            var languages = new List<string>();
            var chaptersDir = Path.Combine(storyPath, "chapters");
            if (Directory.Exists(chaptersDir))
            {
                foreach (var file in Directory.GetFiles(chaptersDir, "language_bank_*.csv"))
                {
                    // The language is whatever follows the prefix, taken as written:
                    // "language_bank_english.csv" gives "english". Only the chapters folder itself
                    // is searched, not its subfolders.
                    var lang = Path.GetFileNameWithoutExtension(file).Replace("language_bank_", "");
                    if (!string.IsNullOrEmpty(lang))
                        languages.Add(lang);
                }
            }
            return languages;
        }
        
        /// <summary>
        /// Get the bank name (element type key) for an element type.
        /// </summary>
        public static string GetBankName(ElementType elementType)
        {
            switch (elementType)
            {
                case ElementType.Frame:         return "Frames";
                case ElementType.Dialogue:      return "Dialogues";
                case ElementType.Sound:         return "Sounds";
                case ElementType.Action:        return "Actions";
                case ElementType.Description:   return "Descriptions";
                case ElementType.Risk:          return "Risks";
                case ElementType.Evaluate:      return "Evaluates";
                case ElementType.Choice:        return "Choices";
                case ElementType.Beginning:     return "Beginnings";
                case ElementType.Homecoming:    return "Homecomings";
                case ElementType.Turn:          return "Turns";
                case ElementType.EndOfChapter:  return "Eocs";
                case ElementType.ChoiceCase:    return "ChoiceCases";
                case ElementType.EvaluateCase:  return "EvaluateCases";
                case ElementType.RiskCase:      return "RiskCases";
                default:                        return null;
            }
        }

        /// <summary>
        /// Get the text_id for an element by looking up its data type.
        /// Returns null for element types without text.
        /// </summary>
        public string GetElementTextId(string elementId)
        {
            var element = GetElement(elementId);
            if (element == null) return null;
            var bm = BankManager.Instance;
            switch (element.elementType)
            {
                case ElementType.Frame:       return bm.Frames.Get(elementId)?.text_id;
                case ElementType.Description: return bm.Descriptions.Get(elementId)?.text_id;
                case ElementType.Dialogue:    return bm.Dialogues.Get(elementId)?.text_id;
                // Risk, Choice and Evaluate keep their text under prompt_text_id rather than
                // text_id.
                case ElementType.Risk:        return bm.Risks.Get(elementId)?.prompt_text_id;
                case ElementType.Choice:      return bm.Choices.Get(elementId)?.prompt_text_id;
                case ElementType.Evaluate:    return bm.Evaluates.Get(elementId)?.prompt_text_id;
                case ElementType.ChoiceCase:  return bm.ChoiceCases.Get(elementId)?.text_id;
                case ElementType.RiskCase:    return bm.RiskCases.Get(elementId)?.text_id;
                default: return null;
            }
        }

        /// <summary>
        /// Ensures an element has a text_id in the language bank.
        /// If the element exists but has no text_id, creates a new language bank entry.
        /// Returns the text_id, or null if the element isn't found.
        /// </summary>
        public string EnsureElementTextId(string elementId)
        {
            var existingId = GetElementTextId(elementId);
            // An existing id is returned untouched, so the call is cheap and idempotent for
            // elements that already have text.
            if (!string.IsNullOrEmpty(existingId)) return existingId;

            // Element exists but has no text_id — assign a new language bank row
            var element = GetElement(elementId);
            if (element == null) return null;
            var bm = BankManager.Instance;

            switch (element.elementType)
            {
                case ElementType.Frame:
                {
                    var data = bm.Frames.Get(elementId);
                    if (data != null)
                    {
                        // The numbers passed here, such as 1920 or 300, 400, 400, are the entry's
                        // starting layout; each type has its own defaults.
                        data.text_id = LanguageBankHelper.CreateFrameEntry("", 0, 0, 1920, "center");
                        bm.Frames.Update(data);
                        return data.text_id;
                    }
                    break;
                }
                case ElementType.Dialogue:
                {
                    var data = bm.Dialogues.Get(elementId);
                    if (data != null)
                    {
                        data.text_id = LanguageBankHelper.CreateDialogueEntry("New dialogue", "narrator", 600, "center");
                        bm.Dialogues.Update(data);
                        return data.text_id;
                    }
                    break;
                }
                case ElementType.Description:
                {
                    var data = bm.Descriptions.Get(elementId);
                    if (data != null)
                    {
                        data.text_id = LanguageBankHelper.CreateDescriptionEntry("", 0, 0, 1920, "center");
                        bm.Descriptions.Update(data);
                        return data.text_id;
                    }
                    break;
                }
                case ElementType.Risk:
                {
                    var data = bm.Risks.Get(elementId);
                    if (data != null)
                    {
                        data.prompt_text_id = LanguageBankHelper.CreateRiskPromptEntry("", 300, 400, 400, "center");
                        bm.Risks.Update(data);
                        return data.prompt_text_id;
                    }
                    break;
                }
                case ElementType.Choice:
                {
                    var data = bm.Choices.Get(elementId);
                    if (data != null)
                    {
                        data.prompt_text_id = LanguageBankHelper.CreateChoicePromptEntry("", 300, 400, 400, "center");
                        bm.Choices.Update(data);
                        return data.prompt_text_id;
                    }
                    break;
                }
                case ElementType.Evaluate:
                {
                    var data = bm.Evaluates.Get(elementId);
                    if (data != null)
                    {
                        data.prompt_text_id = LanguageBankHelper.CreateEvaluatePromptEntry("", 300, 400, 400, "center");
                        bm.Evaluates.Update(data);
                        return data.prompt_text_id;
                    }
                    break;
                }
                // RiskCase has no branch here, so a RiskCase without text_id still returns null.
                case ElementType.ChoiceCase:
                {
                    var data = bm.ChoiceCases.Get(elementId);
                    if (data != null)
                    {
                        data.text_id = LanguageBankHelper.CreateChoiceButtonEntry("", 384, "center");
                        bm.ChoiceCases.Update(data);
                        return data.text_id;
                    }
                    break;
                }
            }
            return null;
        }

        /// <summary>
        /// Get the localized text for a text-bearing element.
        /// Returns empty string if element has no text_id.
        /// </summary>
        public string GetLocalizedText(string elementId)
        {
            var textId = GetElementTextId(elementId);
            // Elements without text, including unknown ids, read as "" rather than null.
            if (string.IsNullOrEmpty(textId)) return "";
            var lb = BankManager.Instance.GetLanguageBank(SelectedLanguage);
            return LanguageBankHelper.GetEffectiveText(lb?.Get(textId), textId);
        }

        /// <summary>
        /// Set the localized text for a text-bearing element.
        /// Creates a text_id first if the element has none.
        /// </summary>
        public void SetLocalizedText(string elementId, string text)
        {
            var textId = EnsureElementTextId(elementId);
            if (string.IsNullOrEmpty(textId)) return;
            var lb = BankManager.Instance.GetLanguageBank(SelectedLanguage);
            var entry = lb?.Get(textId);
            // Text only changes when the current language bank already has a row for this id; if
            // not, the call does nothing.
            if (entry != null) { entry.text = text; lb.Update(entry); MarkDirty(); }
        }

        /// <summary>
        /// Get the full LanguageBankData entry for an element's text_id.
        /// Returns null if the element has no text_id.
        /// </summary>
        public LanguageBankData GetLanguageBankForElement(string elementId)
        {
            var textId = GetElementTextId(elementId);
            if (string.IsNullOrEmpty(textId)) return null;
            return BankManager.Instance.GetLanguageBank(SelectedLanguage)?.Get(textId);
        }

        /// <summary>Read an element's text entry in a specific language.</summary>
        public LanguageBankData GetLanguageBankForElement(string elementId, string language)
        {
            var textId = GetElementTextId(elementId);
            if (string.IsNullOrEmpty(textId)) return null;
            return BankManager.Instance.GetLanguageBank(language)?.Get(textId);
        }
        /// <summary>
        /// Get the button text for a choice option (per-language).
        /// Looks up the option by choiceId + gateIndex from choice_options child bank.
        /// </summary>
        public string GetChoiceButtonText(string choiceId, int gateIndex)
        {
            var options = BankManager.Instance.ChoiceOptions.GetByParent(choiceId).ToList();
            // A negative gateIndex passes this check and would throw on the indexer below.
            if (gateIndex >= options.Count) return "";
            var opt = options[gateIndex];
            if (string.IsNullOrEmpty(opt.text_id)) return "";
            var lb = BankManager.Instance.GetLanguageBank(SelectedLanguage);
            // A missing row or missing text reads as "", never null.
            return lb?.Get(opt.text_id)?.text ?? "";
        }

        /// <summary>Per-language read of a choice option's button text.</summary>
        public string GetChoiceButtonText(string choiceId, int gateIndex, string language)
        {
            var options = BankManager.Instance.ChoiceOptions.GetByParent(choiceId).ToList();
            if (gateIndex >= options.Count) return "";
            var opt = options[gateIndex];
            if (string.IsNullOrEmpty(opt.text_id)) return "";
            var lb = BankManager.Instance.GetLanguageBank(language);
            return lb?.Get(opt.text_id)?.text ?? "";
        }

        /// <summary>
        /// Set the button text for a choice option (per-language).
        /// If option has text_id, updates the language bank. Otherwise creates a new entry.
        /// </summary>
        public void SetChoiceButtonText(string choiceId, int gateIndex, string text)
        {
            var options = BankManager.Instance.ChoiceOptions.GetByParent(choiceId).ToList();
            if (gateIndex >= options.Count) return;
            var opt = options[gateIndex];
            if (string.IsNullOrEmpty(opt.text_id))
            {
                // A new entry receives the text through the helper, while an existing one is
                // updated only in the selected language's bank.
                opt.text_id = LanguageBankHelper.CreateChoiceButtonEntry(text, 384, "center");
                BankManager.Instance.ChoiceOptions.Update(opt);
                MarkDirty();
            }
            else
            {
                var lb = BankManager.Instance.GetLanguageBank(SelectedLanguage);
                var entry = lb?.Get(opt.text_id);
                if (entry != null) { entry.text = text; lb.Update(entry); MarkDirty(); }
            }
        }

        #endregion
    }
}
