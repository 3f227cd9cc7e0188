using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Flow;
using UnityEngine;

namespace MiroRo.Export
{
    /// <summary>
    /// Chapter export entry point. Validation first (HardErrors abort), then assemble
    /// globals.json + chapters/&lt;ch_id&gt;.json + languages + characters into a self-contained
    /// bundle: the chosen export root gets <c>&lt;ProjectName&gt;/</c> holding the story data,
    /// an <c>images/</c> tree of trimmed WebPs, an <c>audio/</c> tree and a <c>vo/</c> tree.
    /// Story JSON carries only bundle-relative URIs (e.g. <c>ch_1/x.webp</c>).
    /// </summary>
    /// <remarks>
    /// Writes refresh <see cref="LastEmittedImageRelPaths"/> with the image-relative paths
    /// (<c>ch_N/file.webp</c>) of every WebP this export emitted.
    ///
    /// <para>A second trigger while an export is already in flight is rejected
    /// (<see cref="_isExporting"/>) rather than racing two writers over the same bundle.</para>
    /// </remarks>
    public class TheaterExporter : MonoBehaviour
    {
        public static TheaterExporter Instance { get; private set; }

        /// <summary>
        /// The image-relative paths (<c>ch_N/file.webp</c>) emitted by the most recent export.
        /// Empty before any export.
        /// </summary>
        public IReadOnlyCollection<string> LastEmittedImageRelPaths => _lastEmittedRelPaths;

        /// <summary>True while <see cref="Export"/> is running; guards against a re-entrant/rapid
        /// second trigger racing two exports over the same bundle.</summary>
        private bool _isExporting;

        /// <summary>Supported languages of the chapter currently being built.</summary>
        private List<string> _currentChapterLanguages;

        /// <summary>Whether the running export was started in script mode.</summary>
        private bool _scriptModeExport;

        private void Awake()
        {
            // Only the first instance survives, and any later duplicate destroys its own
            // GameObject.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        /// <summary>
        /// Parameterless overload: runs the export without an export root.
        /// </summary>
        public void Export()
        {
            Export(exportRoot: null, out _);
        }

        public bool Export(string exportRoot, out ValidationReport report, bool scriptMode = false)
        {
            // The flag is set on the main thread and has no lock. It guards re-entry from UI
            // triggers, not concurrent threads.
            if (_isExporting)
            {
                report = new ValidationReport();
                report.Error("EXPORT_IN_PROGRESS", "An export is already in progress; ignoring duplicate request.", "", "");
                Debug.LogWarning("[TheaterExporter] Export already running; ignoring re-entrant call.");
                return false;
            }
            _isExporting = true;
            // Carry the flag through the inner paths; it only affects GlobalsJson.
            _scriptModeExport = scriptMode;
            try { return ExportInner(exportRoot, out report); }
            finally { _isExporting = false; }
        }

        /// <summary>
        /// The order matters. Chapters are settled before the project check. Dirty canvases are
        /// saved, then the banks, before validation reads them. Chapters and images are built and
        /// patched before anything is written. Version bumping is the last step.
        /// </summary>
        private bool ExportInner(string exportRoot, out ValidationReport report)
        {
            // Bring every chapter's canvas into a consistent state (sheet markers, rider seating,
            // connections) before exporting, then return to the chapter and sheet that were open.
            void SettleOpenChapter()
            {
                WriterViewMode.EnforceSheetMarkersAllSheets();
                RiderSeating.Reconcile();
                ConnectionRenderer.Instance?.ComputeConnectionsNow();
            }

            var reg = StoryRegistry.Instance;
            var startChapterId = reg?.CurrentChapterId;
            var startSheetId = WriterViewMode.Instance?.CurrentSheetId;
            // Each non-current chapter is made current just long enough to settle its canvas. The
            // starting chapter is settled last so the editor ends up where it began.
            var chaptersForSettle = BankManager.Instance?.ChapterConfig?.GetActive().ToList()
                ?? new System.Collections.Generic.List<ChapterConfigData>();
            foreach (var ch in chaptersForSettle)
            {
                if (ch.id == startChapterId) continue;
                reg?.SetCurrentChapter(ch.id);
                SettleOpenChapter();
            }
            reg?.SetCurrentChapter(startChapterId);
            SettleOpenChapter();
            // The sheet is re-adopted only when one was open. Otherwise the settle pass leaves
            // whichever sheet is current for the chapter.
            if (!string.IsNullOrEmpty(startSheetId)
                && WriterViewMode.Instance != null)
                WriterViewMode.Instance.AdoptSheet(startSheetId);

            if (BankManager.Instance == null || !BankManager.Instance.IsInitialized)
            {
                report = new ValidationReport();
                report.Error("NO_PROJECT", "No project is loaded; cannot export.", "", "");
                return false;
            }

            // Flush every live canvas into its bank row before reading the banks, so edits to the
            // current chapter's frame art make it into this export.
            FrameSketchCanvasRegistry.SaveAllDirty();

            // Export to whatever's in the banks; validation surfaces anything actually incomplete.
            BankManager.Instance.SaveAll();

            // Validate everything an export would ship, across all chapters.
            report = ValidationEngine.RunAll();
            // Hard errors stop the export before any folder is created, so a blocked export leaves
            // the existing bundle untouched.
            if (report.HasHardErrors)
            {
                Debug.LogWarning($"[TheaterExporter] Export blocked: {report.Errors.Count()} hard error(s)");
                return false;
            }

            // Emit into <export root>/<bundleName>.
            var bundleName = ResolveProjectName();

            // This check comes after validation, so the no-arg Export() always reports
            // NO_EXPORT_ROOT unless validation fails first.
            if (string.IsNullOrEmpty(exportRoot))
            {
                report.Error("NO_EXPORT_ROOT", "Export root is not set.", "", "");
                return false;
            }
            var bundleRoot = Path.Combine(exportRoot, bundleName);

            try
            {
                Directory.CreateDirectory(bundleRoot);
                Directory.CreateDirectory(Path.Combine(bundleRoot, "chapters"));
                Directory.CreateDirectory(Path.Combine(bundleRoot, "images"));
                // The bundle's own audio library.
                Directory.CreateDirectory(Path.Combine(bundleRoot, "audio"));
                // The bundle's spoken lines.
                Directory.CreateDirectory(Path.Combine(bundleRoot, "vo"));
            }
            catch (Exception e)
            {
                // The exception detail is discarded, and only a generic message reaches the
                // report.
                report.Error("IO_ERROR", "Couldn't make the folders this export needs.", "", "");
                return false;
            }

            // Gather supported languages across all chapters.
            var allSupportedLanguages = new SortedSet<string>(System.StringComparer.Ordinal);
            var chapterConfigs = BankManager.Instance.ChapterConfig.GetActive().ToList();
            // With no active chapter, the first-chapter id falls back to "ch_1".
            _firstChapterId = chapterConfigs.FirstOrDefault()?.id ?? "ch_1";
            // Read once, before the per-chapter passes, so a forward reference resolves.
            _loopingEndings = ChapterLoops.SeveredEndings();
            foreach (var ch in chapterConfigs)
            {
                foreach (var lang in SplitLanguages(ch.supported_languages))
                    allSupportedLanguages.Add(lang);
            }

            // Reset per-export state shared by the passes below.
            _imageOverrides.Clear();
            // Instance fields carry state between passes. Clearing them here keeps a previous
            // export's images, warnings and references out of this bundle.
            _emittedImages.Clear();
            _missingStencilWarnings.Clear();
            _danglingKeyEvents.Clear();
            // The value references (`{Name}`) the text carries that match no tracked value — exported
            // as plain text, and reported once at the end.
            _unknownValueRefs.Clear();
            _lastEmittedRelPaths.Clear();

            // Pass 1: globals() + chapters(). Building the chapters populates _emittedImages.
            var globals = BuildGlobalsJson(bundleName, chapterConfigs);
            var chapterJsonByChapterId =
                new List<(ChapterConfigData chapter, ChapterJson json)>();
            foreach (var chapter in chapterConfigs)
            {
                var supported = SplitLanguages(chapter.supported_languages);
                var chapJson = BuildChapterJson(chapter, supported);
                chapterJsonByChapterId.Add((chapter, chapJson));
            }

            // Surface missing-stencil warnings collected while building frames.
            foreach (var msg in _missingStencilWarnings)
                report.Warning("MISSING_STENCIL_PNG", msg, "", "");

            // Surface any dangling key-event conditions (a criterion pointing at a deleted element).
            foreach (var msg in _danglingKeyEvents)
                report.Warning("DANGLING_KEY_EVENT", msg, "", "");

            // Pass 2: emit WebPs (cropped + resized), patch image refs in all chapters.
            EmitImageAssets(bundleRoot, globals);
            // Patching has to follow EmitImageAssets, since the overrides come from it. Refs to
            // images that failed to encode are dropped here.
            foreach (var (_, cj) in chapterJsonByChapterId)
                PatchImageRefs(cj);

            // Warn on art files with no matching stencil
            WarnUnmatchedArt(chapterConfigs, report);

            // Pass 3: write files.
            _jsonWriteFailed = false;
            foreach (var (chapter, cj) in chapterJsonByChapterId)
                WriteJson(Path.Combine(bundleRoot, "chapters", chapter.id + ".json"), cj);
            // WriteJson logs its failures instead of throwing and flags them, so a failed write
            // ends the export as failed before the version bump.
            WriteJson(Path.Combine(bundleRoot, "globals.json"), globals);
            EmitCharactersJson(bundleRoot, chapterConfigs, allSupportedLanguages);
            EmitLanguageBanks(bundleRoot, chapterConfigs, allSupportedLanguages);
            {
                // Audio entries are written both here and in globals.audio_manager, built from the
                // same active rows.
                var audioEntries = new SortedDictionary<string, AudioManagerEntry>(System.StringComparer.Ordinal);
                var audioSrcDir = Path.Combine(BankManager.Instance.AssetsPath, "audio");
                var audioDstDir = Path.Combine(bundleRoot, "audio");
                foreach (var a in BankManager.Instance.AudioManager.GetActive())
                {
                    audioEntries[a.Id] = new AudioManagerEntry
                    {
                        uri = a.uri ?? "",
                        introUri = a.intro_uri ?? "",
                        volume = a.volume,
                        tag = a.tag ?? "",
                        loop = a.loop,
                    };
                    // Carry the referenced files into the bundle beside the story that asks for them.
                    CopyBundleAudio(audioSrcDir, audioDstDir, a.uri);
                    // Files are copied only for active Audio Manager rows. A missing or escaping
                    // file is logged, not reported.
                    CopyBundleAudio(audioSrcDir, audioDstDir, a.intro_uri);
                }
                WriteJson(Path.Combine(bundleRoot, "audio", "audio.json"), audioEntries);
            }

            foreach (var unknown in _unknownValueRefs.OrderBy(t => t, System.StringComparer.Ordinal))
                report.Warning("UNKNOWN_VALUE_REF",
                    $"\"{{{unknown}}}\" doesn't match any tracked value — exported as plain text.",
                    "", "");

            if (_jsonWriteFailed)
            {
                report.Error("IO_ERROR", "Couldn't write every file this export needs.", "", "");
                return false;
            }

            Debug.Log($"[TheaterExporter] Export complete -> {bundleRoot}");

            // Bump the bank version stamp. Non-fatal if the stamp file is unwritable.
            try { BankManager.Instance.BumpVersion(); }
            catch (Exception e) { Debug.LogWarning($"[BankManager] BumpVersion failed: {e.Message}"); }

            return true;
        }

        /// <summary>
        /// Export into the configured export root with no dialog. The existing bundle is archived
        /// first; orphaned assets are pruned after a successful export. Results surface via
        /// <see cref="MiroRo.UI.ExportToast"/>.
        /// </summary>
        public ValidationReport RunUserExport(bool scriptMode = false)
        {
            var exportRoot = ExportArchiver.ResolveExportRoot();
            if (string.IsNullOrEmpty(exportRoot))
            {
                var noRoot = new ValidationReport();
                noRoot.Error("NO_EXPORT_ROOT",
                    "Export root not configured. Set it in chapter settings or install pt-theater.",
                    "", "");
                MiroRo.UI.ExportToast.Show(false, noRoot, false);
                return noRoot;
            }

            var projectName = ResolveProjectName();

            // Archiving happens before validation, so a blocked export still archives the existing
            // bundle.
            ExportArchiver.ArchiveExisting(exportRoot, projectName);

            var ok = Export(exportRoot, out var report, scriptMode);

            if (ok)
                ExportArchiver.PruneOrphanedAssets(exportRoot, projectName);

            MiroRo.UI.ExportToast.Show(ok, report, false);
            return report;
        }

        /// <summary>
        /// Re-export the current bundle with no dialog — for the editor's "Export Snapshot" button.
        /// Picks up the project name + export root from the current settings and runs the canonical
        /// <see cref="Export(string, out ValidationReport, bool)"/> path directly. Results surface
        /// via <see cref="MiroRo.UI.ExportToast"/>. Also creates a full snapshot of the
        /// export root after a successful export.
        /// </summary>
        public ValidationReport RunSnapshotExport()
        {
            var exportRoot = ExportArchiver.ResolveExportRoot();
            if (string.IsNullOrEmpty(exportRoot))
            {
                var noRoot = new ValidationReport();
                noRoot.Error("NO_EXPORT_ROOT",
                    "Export root not configured.",
                    "", "");
                MiroRo.UI.ExportToast.Show(false, noRoot, true);
                return noRoot;
            }

            // The same project name the export writes its bundle under.
            var projectName = ResolveProjectName();

            // Archive the existing bundle before starting the export.
            ExportArchiver.ArchiveExisting(exportRoot, projectName);

            var ok = Export(exportRoot, out var report, false);

            if (ok)
            {
                ExportArchiver.PruneOrphanedAssets(exportRoot, projectName);
                ExportArchiver.CreateSnapshot(exportRoot, projectName);
            }

            MiroRo.UI.ExportToast.Show(ok, report, true);
            return report;
        }

        /// <summary>Alias for <see cref="RunSnapshotExport"/>.</summary>
        public void ExportSnapshot() => RunSnapshotExport();

        /// <summary>The bundle folder name: the current project name, else the project folder's
        /// name, else "Unnamed".</summary>
        private static string ResolveProjectName()
        {
            var name = ProjectFolderManager.CurrentProjectName;
            if (string.IsNullOrEmpty(name))
            {
                var bm = BankManager.Instance;
                if (bm != null && !string.IsNullOrEmpty(bm.BasePath))
                    name = Path.GetFileName(bm.BasePath.TrimEnd(Path.DirectorySeparatorChar));
            }
            return string.IsNullOrEmpty(name) ? "Unnamed" : name;
        }

        /// <summary>
        /// Builds one <c>cards[]</c> entry for an element of the given type, or null if this type
        /// has no story-JSON card (Beginning, Homecoming, Turn, EndOfChapter and any other type).
        /// </summary>
        private object BuildCardForElement(string elementId, string type)
        {
            var bm = BankManager.Instance;
            switch (type)
            {
                // Each builder gets a possibly-null row. The image, dialogue, description and
                // operation builders return null for a missing row, and the card is then omitted.
                case nameof(ElementType.Frame):       return BuildImageCard(bm.Frames.Get(elementId));
                case nameof(ElementType.Dialogue):    return BuildDialogueCard(bm.Dialogues.Get(elementId));
                case nameof(ElementType.Sound):       return BuildAudioCard(bm.Sounds.Get(elementId));
                case nameof(ElementType.Action):      return BuildOperationCard(bm.Actions.Get(elementId));
                case nameof(ElementType.Choice):      return BuildButtonGate(elementId);
                case nameof(ElementType.Evaluate):    return BuildIfElseGate(elementId);
                case nameof(ElementType.Risk):        return BuildChanceGate(bm.Risks.Get(elementId), elementId);
                case nameof(ElementType.Description): return BuildDescriptionCard(bm.Descriptions.Get(elementId));
            }
            return null;
        }

        /// <summary>True for the fork types: Choice, Risk and Evaluate.</summary>
        private static bool IsForkType(string type)
            => type == nameof(ElementType.Choice) || type == nameof(ElementType.Risk) || type == nameof(ElementType.Evaluate);

        private ImageCard BuildImageCard(FrameData frame)
        {
            if (frame == null) return null;
            var card = new ImageCard
            {
                duration = frame.timing_override ? frame.spotlight : (float?)null,
                fade = frame.fade,
                animation = frame.animation ?? "rtl",
                slideSpeed = frame.slide_speed,
                entryAngle = frame.EntryAngle(),
                entryOffset = frame.EntryOffset(),
                entrySpeed = frame.EntrySpeed(),
                entryPersonality = string.IsNullOrWhiteSpace(frame.personality) ? null : frame.personality.Trim(),
                // A frame without words carries no text id.
                textId = HasWords(frame.id) ? frame.text_id : null,
                zIndex = frame.z_index == 0 ? (int?)null : frame.z_index,
            };

            // A frame with no stencil name gets a card with no images.
            var elementId = frame.id;
            var newBaseName = StoryRegistry.Instance?.GetElement(elementId)?.stencilName;
            if (string.IsNullOrEmpty(newBaseName)) return card;

            int chapterNum = ResolveChapterNumber(frame.chapter);
            var assetsPath = BankManager.Instance.AssetsPath;
            var basePngPath = FindBasePngForStencil(newBaseName, chapterNum, assetsPath, out var source);
            if (basePngPath == null)
            {
                _missingStencilWarnings.Add($"Frame '{frame.id}' (stencil '{newBaseName}', chapter ch_{chapterNum}) has no PNG on disk.");
                return card;
            }

            // The URI is built from the chapter number and the file name only, so the source
            // folder (art or stencils) doesn't affect the bundle path or the synthetic id.
            var baseRelUri  = $"ch_{chapterNum}/{Path.GetFileName(basePngPath)}";
            var syntheticId = SyntheticImageId(baseRelUri);
            _emittedImages[syntheticId] = new EmittedImage
            {
                sourcePngPath = basePngPath,
                source        = source,
                description   = newBaseName,
                sourceUri     = baseRelUri
            };

            // The base image goes first, unconditionally; each tagged variant whose Variation Tag
            // carries a complete condition follows, in the variants' z order.
            card.images.Add(new ImageRef { imageId = syntheticId });

            // Walk every tagged variant for this base name in art/stencils of this chapter.
            foreach (var v in WalkVariations(newBaseName, chapterNum, assetsPath))
            {
                // Match against all Variation Tags: compare its description against the variation's filename
                var tag = BankManager.Instance.VariationTags.GetActive()
                    .FirstOrDefault(t => VariationFilename.Matches(t.description, v.tag));
                // A variation is emitted only when a Variation Tag matches and its global,
                // operator and value are all non-empty. An untagged or partly configured variant
                // is left out of the bundle entirely.
                if (tag != null && !string.IsNullOrEmpty(tag.if_global) &&
                    !string.IsNullOrEmpty(tag.@operator) && !string.IsNullOrEmpty(tag.value))
                {
                    var vid = SyntheticImageId(v.relUri);
                    _emittedImages[vid] = new EmittedImage
                    {
                        sourcePngPath = v.fullPath,
                        source        = v.source,
                        description   = v.tag,
                        sourceUri     = v.relUri
                    };
                    card.images.Add(new ImageRef
                    {
                        imageId = vid,
                        eval = new EvalCondition
                        {
                            globalId = tag.if_global,
                            op = tag.@operator,
                            value = tag.value,
                            isGlobal = tag.is_global
                        }
                    });
                }
            }
            return card;
        }

        /// <summary>
        /// Builds a `dialogues` card: the text id, bubble settings written only at non-default
        /// values, the timing override and the per-language bubble art.
        /// </summary>
        private DialogueCard BuildDialogueCard(DialogueData d)
        {
            if (d == null) return null;
            // A line without words would be a blank page; ship no card for it.
            if (!HasWords(d.id)) return null;
            var card = new DialogueCard
            {
                textId = d.text_id ?? "",
                // Bubble fields are written only at non-default values.
                noBubble = d.no_bubble ? true : (bool?)null,
                bubbleType = string.IsNullOrEmpty(d.bubble_type) || d.bubble_type == "normal" ? null : d.bubble_type,
                duration = d.timing_override ? d.spotlight : (float?)null,
            };
            // The map is null when no language resolves any art, and the field is then left out of
            // the JSON.
            card.bubbleImage = ResolveArtByLanguage(ArtKind.DialogueBubble, d.id, d.chapter, "bubbles");
            return card;
        }

        /// <summary>
        /// Resolves an element's art once per supported language of the current chapter into a
        /// per-language map. Returns null (field absent) when no language resolves any art.
        /// </summary>
        private SortedDictionary<string, ImageRef> ResolveArtByLanguage(
            ArtKind kind, string elementId, string chapter, string bundleFolder)
        {
            // This depends on BuildChapterJson having set _currentChapterLanguages for the chapter
            // being built. Outside that pass it returns null.
            if (_currentChapterLanguages == null || _currentChapterLanguages.Count == 0) return null;
            var key = ElementArt.StableKey(kind, elementId);
            if (string.IsNullOrEmpty(key)) return null;
            int chapterNum = ResolveChapterNumber(chapter);
            var map = new SortedDictionary<string, ImageRef>(System.StringComparer.Ordinal);
            foreach (var lang in _currentChapterLanguages)
            {
                var uri = ElementArt.ResolveUri(kind, lang, elementId, out var langDir);
                if (string.IsNullOrEmpty(uri)) continue;
                var srcPath = BankManager.Instance.ResolveImagePath(uri);
                if (string.IsNullOrEmpty(srcPath) || !File.Exists(srcPath)) continue;
                // The language's own folder names it — never the filename prefix.
                var prefix = string.IsNullOrEmpty(langDir) ? "" : langDir + "/";
                // The file name comes from the stable key, not the source file name, so renaming
                // the source art doesn't change the bundle URI or the emitted id.
                var bundleUri = $"ch_{chapterNum}/{bundleFolder}/{prefix}{key}.png";
                var emitId = SyntheticImageId(bundleUri);
                _emittedImages[emitId] = new EmittedImage
                {
                    sourcePngPath = srcPath,
                    source = "art",
                    description = ElementArt.Name(kind, elementId),
                    sourceUri = bundleUri
                };
                // The map is keyed by the language's filename form, which may differ from the
                // lower-case code used elsewhere in the export.
                map[LanguageCodes.FilenameForm(lang)] = new ImageRef { imageId = emitId };
            }
            return map.Count > 0 ? map : null;
        }

        /// <summary>
        /// A description block: body via text_id, and its kind when it is not plain narration.
        /// </summary>
        private DescriptionCard BuildDescriptionCard(DescriptionData d)
        {
            if (d == null) return null;
            // An empty line is a blank page; ship no card for it.
            if (!HasWords(d.id)) return null;
            return new DescriptionCard
            {
                textId = d.text_id ?? "",
                kind = !string.IsNullOrEmpty(d.kind) && d.kind != "narration" ? d.kind : null,
            };
        }

        /// <summary>
        /// One bundle audio file, carried across beside the story JSON that references it. The
        /// name may spell a sub-folder (<c>sfx/miriro.wav</c>) and the bundle keeps that shape.
        /// A missing source is a warning, not a stopped export.
        /// </summary>
        private static void CopyBundleAudio(string srcDir, string destDir, string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return;
            try
            {
                // Both ends confined to their folder, so a name like ../../x can't write elsewhere.
                var src = SafePath.Under(srcDir, fileName);
                var dst = SafePath.Under(destDir, fileName);
                if (src == null || dst == null)
                {
                    Debug.LogWarning($"[TheaterExporter] Audio name reaches outside its folder, not exported: {fileName}");
                    return;
                }
                if (!File.Exists(src))
                {
                    Debug.LogWarning($"[TheaterExporter] Audio file missing, not exported: {fileName}");
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.Copy(src, dst, overwrite: true);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[TheaterExporter] Audio copy failed for {fileName}: {ex.Message}");
            }
        }

        /// <summary>True when the element's text resolves to non-blank words at the current
        /// reading language.</summary>
        private static bool HasWords(string elementId)
            => !string.IsNullOrWhiteSpace(StoryRegistry.Instance?.GetLocalizedText(elementId));

        /// <summary>
        /// The text's value references (<c>{Name}</c>) translated from the value's NAME to the
        /// GLOBAL ID the theatre resolves against <c>globals.json</c>. An unmatched name is
        /// exported as plain text and recorded for one end-of-export warning.
        /// </summary>
        private string TranslateValueRefs(string text)
        {
            // Text with no '{' skips the regex altogether. Null and empty text are returned
            // unchanged.
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text;
            var globals = BankManager.Instance?.Globals;
            if (globals == null) return text;
            return ValueRefRe.Replace(text, m =>
            {
                var name = m.Groups[1].Value.Trim();
                // A name that is already a global id is kept as it is. Otherwise the first active
                // global whose description matches the name supplies the id.
                if (globals.Get(name) != null) return "{" + name + "}"; // already an id
                foreach (var g in globals.GetActive())
                    if (VariationFilename.Matches(g.description, name))
                        return "{" + g.Id + "}";
                _unknownValueRefs.Add(m.Groups[1].Value);
                // The braces are removed, so "{Gold}" becomes "Gold". The set keeps the untrimmed
                // capture, so names that differ only in spacing are reported separately.
                return m.Groups[1].Value; // kept as plain text; the warning says why
            });
        }

        /// <summary>A readable caption for a sound, e.g. "the title music fades out". Null for
        /// the generic music/sfx slots and for rows with no description to name them by.</summary>
        private static string BuildSoundCaption(SoundData s)
        {
            if (s == null || s.audio_id == "music" || s.audio_id == "sfx" || string.IsNullOrEmpty(s.audio_id)) return null;
            var am = BankManager.Instance.AudioManager.Get(s.audio_id);
            var desc = am != null ? am.description : null;
            if (string.IsNullOrEmpty(desc)) return null;
            var kind = am.tag == "sfx" ? "sound effect" : "music";
            var gesture = s.fade_in > 0f ? "fades in" : s.fade_out > 0f ? "fades out" : "plays";
            return $"{desc} {kind} {gesture}";
        }

        /// <summary>True when the sound's audio id names the generic music/sfx slot or an
        /// active Audio Manager row.</summary>
        private static bool AudioResolves(SoundData s)
        {
            if (s == null || string.IsNullOrEmpty(s.audio_id)) return false;
            // The generic music/sfx slots always resolve.
            if (s.audio_id == "music" || s.audio_id == "sfx") return true;
            var am = BankManager.Instance?.AudioManager?.Get(s.audio_id);
            return am != null && am.active;
        }

        /// <summary>A sound card, or null when its audio doesn't resolve.</summary>
        private AudioCard BuildAudioCard(SoundData s)
        {
            // The card is dropped when the audio id is empty, unknown or inactive, and the page
            // then ships without it.
            if (!AudioResolves(s)) return null;
            return new AudioCard
            {
                audioId = s.audio_id ?? "",
                fadeIn = s.fade_in,
                fadeOut = s.fade_out,
                wait = s.wait,
                caption = BuildSoundCaption(s),
                artImage = ResolveArtByLanguage(ArtKind.Sound, s.id, s.chapter, "sounds"),
            };
        }

        /// <summary>
        /// One Operation card = its operations in sibling order (0..n). Empty operations still
        /// export; <see cref="ValidationEngine"/> flags them.
        /// </summary>
        private OperationCard BuildOperationCard(ActionData a)
        {
            if (a == null) return null;
            var card = new OperationCard
            {
                @global = a.@global ?? "",
                announcement = a.announced && !string.IsNullOrWhiteSpace(a.announcement)
                    ? TranslateValueRefs(a.announcement.Trim())
                    : null,
            };
            // A missing operations bank leaves the operation list empty. The card is still
            // exported, and validation flags it.
            var ops = BankManager.Instance.ActionOperations?.GetByParent(a.id)
                .OrderBy(o => o.order)
                .ToList();
            if (ops != null)
            {
                foreach (var o in ops)
                {
                    card.operations.Add(new Operation
                    {
                        op = o.@operator ?? "set",
                        value = o.value ?? "",
                        isGlobal = o.is_global,
                    });
                }
            }
            return card;
        }

        /// <summary>Button gate for a Choice event: one button per active, non-empty case, each
        /// with the case's own gate conditions.</summary>
        private ButtonGate BuildButtonGate(string choiceForkId)
        {
            var gate = new ButtonGate();
            var fork = BankManager.Instance.Choices?.Get(choiceForkId);
            gate.textId = string.IsNullOrEmpty(fork?.prompt_text_id) ? null : fork.prompt_text_id;

            foreach (var caseId in ForkComputer.CasesOfFork(choiceForkId))
            {
                var c = BankManager.Instance.ChoiceCases.Get(caseId);
                // Inactive and empty cases are skipped, so button order follows CasesOfFork among
                // the cases that remain.
                if (c == null || !c.active || ForkComputer.IsCaseEmpty(caseId)) continue;
                // Empty branches never export as a button.

                var button = new ButtonEntry
                {
                    textId = c.text_id ?? "",
                    // The navigation truth: this button's exact branch.
                    jump   = caseId,
                    // keeps the forced skip visibly marked.
                    isSkip = c.is_skip,
                };

                // The case's own condition: either a key event or a global comparison.
                List<EvalCondition> gates = null;
                // A case with no gate global gets no primary condition, even when gate_key_event
                // is set.
                if (!string.IsNullOrEmpty(c.gate_global))
                {
                    gates = new List<EvalCondition>();
                    if (c.gate_key_event)
                    {
                        // A key-event gate whose element is gone is exported unconditional,
                        // and reported.
                        if (ElementIsLive(c.gate_global))
                            gates.Add(new EvalCondition
                            {
                                keyEventId = c.gate_global ?? "",
                                keyEventLabel = LayoutMakerViewMode.KeyEventPhrase(c.gate_global),
                            });
                        else
                            _danglingKeyEvents.Add($"Choice option '{c.id}' is shown only if '{c.gate_global}' has happened, but that element no longer exists. The option is exported unconditional.");
                    }
                    else
                        gates.Add(new EvalCondition { globalId = c.gate_global ?? "", op = c.gate_operator ?? "==",
                            value = c.gate_value ?? "", isGlobal = c.gate_is_global });
                }
                // Extra AND-conditions (ChoiceGateCondition rows), each with its own global,
                // operator and compare-to-global flag.
                var extra = BankManager.Instance.ChoiceGateConditions?.GetByParent(caseId)
                    .OrderBy(x => x.order).ToList();
                if (extra != null && extra.Count > 0)
                {
                    gates ??= new List<EvalCondition>();
                    foreach (var x in extra)
                        if (!string.IsNullOrEmpty(x.global))
                            gates.Add(new EvalCondition { globalId = x.global ?? "",
                                op = x.@operator ?? "==", value = x.value ?? "",
                                isGlobal = x.is_global });
                }
                // An empty condition list is normalized to null, so the button is written with no
                // gate field.
                button.gate = gates != null && gates.Count > 0 ? gates : null;
                gate.buttons.Add(button);
            }
            return gate;
        }

        /// <summary>
        /// Structured ifElse gate for an Evaluate event: one condition per active, non-empty case,
        /// with the else case (empty evals) added last.
        /// </summary>
        private IfElseGate BuildIfElseGate(string evaluateForkId)
        {
            var gate = new IfElseGate();
            var evalRow = BankManager.Instance.Evaluates?.Get(evaluateForkId);
            gate.textId = evalRow != null && evalRow.announced && !string.IsNullOrEmpty(evalRow.prompt_text_id)
                ? evalRow.prompt_text_id
                : null;

            var caseIds = ForkComputer.CasesOfFork(evaluateForkId);
            IfElseCondition elseBranch = null;
            foreach (var caseId in caseIds)
            {
                var caseRow = BankManager.Instance.EvaluateCases.Get(caseId);
                if (caseRow == null || !caseRow.active || ForkComputer.IsCaseEmpty(caseId)) continue;

                if (caseRow.is_else)
                {
                    // A second else case replaces the first, and only the last one enumerated is
                    // kept.
                    elseBranch = new IfElseCondition { evals = new List<EvalCondition>(), jump = caseId, };
                    continue;
                }

                var cond = new IfElseCondition { evals = new List<EvalCondition>(), jump = caseId };
                var evalsForCase = ForkComputer.ConditionsOf(caseId);
                foreach (var ev in evalsForCase)
                {
                    if (ev.key_event)
                    {
                        // The dangling check is still written into the JSON. Only the report
                        // changes.
                        if (!ElementIsLive(ev.global))
                            _danglingKeyEvents.Add($"Evaluate case '{ev.parent_id}' checks whether '{ev.global}' has happened, but that element no longer exists. The check will always be false.");
                        cond.evals.Add(new EvalCondition
                        {
                            keyEventId    = ev.global ?? "",
                            keyEventLabel = LayoutMakerViewMode.KeyEventPhrase(ev.global ?? ""),
                        });
                    }
                    else
                    {
                        cond.evals.Add(new EvalCondition
                        {
                            globalId = ev.global ?? "",
                            op       = ev.@operator ?? "==",
                            value    = ev.value ?? "",
                            isGlobal = ev.is_global,
                        });
                    }
                }

                // "any" is written only for an OR across 2+ evals; otherwise it reads as "all".
                if (caseRow.match == "any" && cond.evals.Count >= 2)
                    cond.match = "any";

                gate.conditions.Add(cond);
            }

            // Add the else branch last so the theatre walk-order reads conditions then else.
            if (elseBranch != null)
                gate.conditions.Add(elseBranch);

            return gate;
        }

        /// <summary>
        /// Chance gate for a Risk event: one weight per active, non-empty case, in case order,
        /// with its modifier, color and jump.
        /// </summary>
        private ChanceGate BuildChanceGate(RiskData r, string riskForkId)
        {
            var gate = new ChanceGate { textId = string.IsNullOrEmpty(r?.prompt_text_id) ? null : r.prompt_text_id };
            var caseIds = ForkComputer.CasesOfFork(riskForkId);
            foreach (var caseId in caseIds)
            {
                var c = BankManager.Instance.RiskCases.Get(caseId);
                if (c == null || !c.active || ForkComputer.IsCaseEmpty(caseId)) continue;
                // The weight is rounded to a whole number, so 2.5 becomes 2 under Unity's banker's
                // rounding and 0.4 becomes 0.
                gate.weights.Add(new ChanceWeight
                {
                    weight = Mathf.RoundToInt(c.weight),
                    textId = c.text_id ?? "",
                    mod = string.IsNullOrEmpty(c.mod) ? null : ModOperatorSymbol(c.mod_operator),
                    color = string.IsNullOrEmpty(c.color) ? null : c.color,
                    // The text color readable on the case's color.
                    textColor = ReadableHexForCardColor(c.color),
                    @global  = string.IsNullOrEmpty(c.mod) ? null : c.mod,
                    jump     = caseId,
                });
            }
            return gate;
        }

        /// <summary>Op symbol for the Risk modifier row's operator column.</summary>
        private static string ModOperatorSymbol(string stored) => stored switch
        {
            "-" or "subtracts from" => "-",
            "*" or "multiplied by" => "*",
            "/" or "divided by" => "/",
            _ => "+",
        };

        /// <summary>Black or white (<c>#RRGGBB</c>) text readable on the given card color; null
        /// when the color is empty or doesn't parse.</summary>
        private static string ReadableHexForCardColor(string colorHex)
        {
            if (string.IsNullOrEmpty(colorHex)) return null;
            var c = Core.NamedColors.TryParse(colorHex, out var parsed) ? parsed : (Color?)null;
            return c == null ? null : Core.Palette.WcagTextColor(c.Value) == Core.Palette.TrueWhite ? "#FFFFFF" : "#000000";
        }

        private static bool ElementIsLive(string elementId)
        {
            if (string.IsNullOrEmpty(elementId)) return false;
            var pos = BankManager.Instance?.ElementPositions?.Get(elementId);
            return pos != null && pos.active;
        }

        /// <summary>
        /// Resolves a Beginning id to the sheet and position the theatre opens. Null when the
        /// Beginning is missing, inactive or has no live placement on a sheet.
        /// </summary>
        private SeriesChapterJson ResolveBeginning(string beginningId)
        {
            if (string.IsNullOrEmpty(beginningId)) return null;
            var bp = BankManager.Instance.Beginnings?.Get(beginningId);
            if (bp == null || !bp.active) return null;
            var pos = BankManager.Instance.ElementPositions?.Get(beginningId);
            if (pos == null || !pos.active || string.IsNullOrEmpty(pos.sheet_id)) return null;
            return new SeriesChapterJson { beginning_sheet = pos.sheet_id, beginning_position = beginningId };
        }

        private string ChapterOf(string elementId)
        {
            var bp = BankManager.Instance.Beginnings?.Get(elementId);
            var chapter = bp?.chapter;
            return string.IsNullOrEmpty(chapter) ? _firstChapterId : chapter;
        }

        /// <summary>
        /// Where an ending leads: the chapter, sheet and position of the Beginning it is wired to.
        /// Null when it is not wired, when its seam loops, or when the target is not live.
        /// </summary>
        private ChapterLinkJson ResolveChapterLink(string eocElementId)
        {
            var target = BankManager.Instance.GetChapterLinkTarget(eocElementId);
            if (string.IsNullOrEmpty(target)) return null;
            // A looping ending leads nowhere of its own; ChapterLoops owns that rule.
            if (_loopingEndings.Contains(eocElementId)) return null;

            var place = ResolveBeginning(target);
            if (place == null)
            {
                Debug.LogWarning($"[TheaterExporter] Ending '{eocElementId}' is wired to Beginning '{target}', which is not a live way in — exported as leading nowhere.");
                return null;
            }
            // The chapter falls back to the first chapter id when the Beginning names none.
            return new ChapterLinkJson { chapter = ChapterOf(target), sheet = place.beginning_sheet, position = place.beginning_position };
        }

        private ChapterJson BuildChapterJson(ChapterConfigData chapter, List<string> supportedLanguages)
        {
            var cj = new ChapterJson();
            // Chapter's supported languages.
            cj.supportedLanguages.AddRange(supportedLanguages);

            // Per-chapter language stash so the art resolvers can emit per-language refs.
            _currentChapterLanguages = supportedLanguages;
            var chapSheets = SheetGrouper.GroupChapter(chapter.id);
            foreach (var kv in chapSheets)
            {
                var bucket = kv.Value;
                var frames = new SortedDictionary<string, FrameJson>(StringComparer.Ordinal);
                foreach (var id in bucket.orderedElementIds)
                {
                    var el = BankManager.Instance.ElementPositions.Get(id);
                    if (el == null || !el.active) continue;
                    var fj = new FrameJson
                    {
                        jump = SheetGrouper.GetJumpTarget(id, bucket),
                    };
                    // An ending exports as a page marked end-of-chapter, with the link to the
                    // chapter to read next.
                    if (el.type == nameof(ElementType.EndOfChapter))
                    {
                        fj.endOfChapter = true;
                        fj.next = ResolveChapterLink(id);
                    }
                    // An Evaluate, or a fork whose every branch is empty, jumps to what continues
                    // below it on its sheet. A void fork ships no card at all.
                    var voidHere = IsForkType(el.type) && !ForkComputer.ForkHasRealCases(id);
                    // An Evaluate replaces the sheet-grouper jump with the element that continues
                    // below it on the sheet. The empty string means nowhere.
                    if (el.type == nameof(ElementType.Evaluate) || voidHere)
                    {
                        var forkEl = StoryRegistry.Instance?.GetElement(id);
                        var elementsOnSheet = StoryRegistry.Instance?
                            .GetAllElementsEverywhere()
                            .Where(e => e.sheetId == forkEl?.sheetId).ToList();
                        fj.jump = CardinalResolver.ContinueBelowTarget(forkEl, elementsOnSheet) ?? "";
                    }
                    // Single-card pages.
                    if (!voidHere)
                    {
                        var card = BuildCardForElement(id, el.type);
                        if (card != null) fj.cards.Add(card);
                    }
                    // The key is the element id, so the sorted dictionary orders frames by id and
                    // not by their position on the sheet.
                    frames[id] = fj;
                }
                cj.sheets[bucket.sheetKey] = frames;
            }
            return cj;
        }

        private GlobalsJson BuildGlobalsJson(string projectName, List<ChapterConfigData> chapters)
        {
            var g = new GlobalsJson
            {
                root = projectName,
                beginning_position = "",
                beginning_sheet    = "",
                script_mode        = _scriptModeExport ? true : (bool?)null,
                // A fresh id and UTC timestamp for each export.
                export_id          = Guid.NewGuid().ToString("N"),
                exported_at        = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            };

            // Beginning = a Beginning marker of the first chapter: the editor's remembered start
            // when it belongs to that chapter, else the first active one that does.
            var firstChapter = chapters.FirstOrDefault();
            if (firstChapter != null)
            {
                var firstChapterId = firstChapter.id;
                BeginningData first = null;
                var remembered = StoryRegistry.Instance?.StartElementId;
                if (!string.IsNullOrEmpty(remembered))
                {
                    var anyRemembered = BankManager.Instance.Beginnings.Get(remembered);
                    // A remembered start is used only when it is active and belongs to the first
                    // chapter. Otherwise the first active Beginning of that chapter is used.
                    if (anyRemembered != null && anyRemembered.active
                        && ValidationEngine.BelongsToChapter(anyRemembered.chapter, firstChapter.id, firstChapterId))
                        first = anyRemembered;
                }
                first ??= BankManager.Instance.Beginnings.GetActive()
                    .FirstOrDefault(b => ValidationEngine.BelongsToChapter(b.chapter, firstChapter.id, firstChapterId));
                if (first != null)
                {
                    g.beginning_position = first.id;
                    var pos = BankManager.Instance.ElementPositions.Get(first.id);
                    // A Beginning with no placement gets a synthesized sheet id "sheet_<id>".
                    g.beginning_sheet = pos?.sheet_id ?? $"sheet_{first.id}";
                }
            }

            g.series = new SeriesJson
            {
                name = firstChapter?.series_name ?? "",
                start_chapter = _firstChapterId,
            };
            foreach (var chapter in chapters)
            {
                // Each chapter opens at its first Beginning that resolves to a live place.
                var place = BankManager.Instance.Beginnings.GetActive()
                    .Where(b => ValidationEngine.BelongsToChapter(b.chapter, chapter.id, _firstChapterId))
                    .Select(b => ResolveBeginning(b.id)).FirstOrDefault(p => p != null);
                // A chapter with no live Beginning still gets an entry, with only its name set.
                var chapterJson = place ?? new SeriesChapterJson();
                chapterJson.name = chapter.name ?? "";
                g.series.chapters[chapter.id] = chapterJson;
                g.series.order.Add(chapter.id);
            }

            // Globals
            foreach (var gv in BankManager.Instance.Globals.GetActive())
            {
                g.globals[gv.Id] = new GlobalEntry
                {
                    description = gv.description ?? "",
                    value = ParseGlobalValue(gv),
                };
            }

            // Audio Manager
            foreach (var am in BankManager.Instance.AudioManager.GetActive())
            {
                g.audio_manager[am.Id] = new AudioManagerEntry
                {
                    uri = am.uri ?? "",
                    introUri = am.intro_uri ?? "",
                    volume = am.volume,
                    tag = am.tag ?? "",
                    loop = am.loop,
                };
            }

            return g;
        }

        private static object ParseGlobalValue(GlobalVariableData gv)
        {
            switch (gv.type)
            {
                case GlobalType.Number:
                    if (float.TryParse(gv.value, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                        return f == Mathf.Round(f) ? (object)(int)f : f;
                    return 0;
                case GlobalType.Switch:
                    // Only "true", "True" and "1" count as on. Any other spelling, including
                    // "TRUE", "yes" or null, is exported as false.
                    return gv.value == "true" || gv.value == "True" || gv.value == "1";
                case GlobalType.Word:
                default:
                    return gv.value ?? "";
            }
        }

        // ── Image emission ──────────────────────────────────────────────────

        private void EmitImageAssets(string bundleRoot, GlobalsJson globals)
        {
            foreach (var kvp in _emittedImages)
            {
                var syntheticId = kvp.Key;
                var info        = kvp.Value;

                var bounds  = ImageTrimmer.TrimSingle(info.sourcePngPath);
                // Preserve any sub-directory in the image's URI inside images/.
                var uriNoExt = Path.GetFileNameWithoutExtension(info.sourceUri);
                var uriDir   = Path.GetDirectoryName(info.sourceUri) ?? "";
                // The directory inside the URI is kept. For example, "ch_1/bubbles/fr/key.png"
                // becomes images/ch_1/bubbles/fr/key.webp, with the uri
                // "ch_1/bubbles/fr/key.webp".
                var bundleUriPath = string.IsNullOrEmpty(uriDir)
                    ? $"{uriNoExt}.webp"
                    : Path.Combine(uriDir, $"{uriNoExt}.webp").Replace("\\", "/");
                var outDir  = string.IsNullOrEmpty(uriDir)
                    ? Path.Combine(bundleRoot, "images")
                    : Path.Combine(bundleRoot, "images", uriDir);
                Directory.CreateDirectory(outDir);

                var outPath = Path.Combine(outDir, uriNoExt + ".webp");
                // The two numbers are the encoder quality (85) and the size cap (1280). A failed
                // encode skips every record below, so the image gets no image_manager entry and no
                // override, and PatchImageRefs then drops its refs.
                bool ok = WebpAssetProcessor.EncodeCropped(info.sourcePngPath, bounds, outPath, 85, 1280);
                if (!ok) { Debug.LogWarning($"[TheaterExporter] cwebp failed for {info.sourcePngPath}"); continue; }

                // An empty trim result (zero width or height) is written as 0,0,0,0 so that
                // negative or garbage offsets never reach the theatre.
                int x = bounds.width  > 0 ? bounds.x : 0;
                int y = bounds.height > 0 ? bounds.y : 0;
                int w = bounds.width  > 0 ? bounds.width  : 0;
                int h = bounds.height > 0 ? bounds.height : 0;

                // Emit uri as a path relative to the bundle's images folder.
                globals.image_manager[syntheticId] = new ImageManagerEntry
                {
                    description = info.description ?? "",
                    uri  = bundleUriPath,
                    x    = x,
                    y    = y,
                    width  = w,
                    height = h,
                    // Where the image came from: "art" or "stencils".
                    source = info.source
                };

                // Record the trimmed bounds so PatchImageRefs can resolve synthetic IDs
                // before the chapter JSON is serialized.
                _imageOverrides[syntheticId] = new ImageOverride
                {
                    uri = bundleUriPath,
                    x = x, y = y, width = w, height = h,
                    source = info.source
                };
                // Only successful encodes are recorded. The set compares case-insensitively, so
                // paths that differ only in case count once.
                _lastEmittedRelPaths.Add(bundleUriPath);
            }
        }

        /// <summary>
        /// Fills each ImageRef in cj.sheets with the uri and trimmed bounds from _imageOverrides;
        /// refs whose image wasn't emitted are dropped.
        /// </summary>
        private void PatchImageRefs(ChapterJson cj)
        {
            foreach (var sheet in cj.sheets.Values)
            {
                foreach (var frame in sheet.Values)
                {
                    foreach (var card in frame.cards)
                    {
                        if (card is ImageCard ic)
                        {
                            var patched = new List<ImageRef>(ic.images.Count);
                            foreach (var imgRef in ic.images)
                            {
                                if (_imageOverrides.TryGetValue(imgRef.imageId, out var o))
                                {
                                    imgRef.uri    = o.uri;
                                    imgRef.x      = o.x;
                                    imgRef.y      = o.y;
                                    imgRef.width  = o.width;
                                    imgRef.height = o.height;
                                    patched.Add(imgRef);
                                }
                            }
                            ic.images = patched;
                        }
                        else if (card is DialogueCard dc)
                        {
                            dc.bubbleImage = PatchArtByLanguage(dc.bubbleImage);
                        }
                        else if (card is AudioCard ac)
                        {
                            ac.artImage = PatchArtByLanguage(ac.artImage);
                        }
                    }
                }
            }
        }

        /// <summary>Patch a per-language art map; languages with no emitted image drop out.</summary>
        private SortedDictionary<string, ImageRef> PatchArtByLanguage(SortedDictionary<string, ImageRef> byLanguage)
        {
            if (byLanguage == null) return null;
            var patched = new SortedDictionary<string, ImageRef>(System.StringComparer.Ordinal);
            foreach (var kvp in byLanguage)
            {
                // Languages whose image failed to encode drop out. If none are left, the field is
                // removed.
                if (!_imageOverrides.TryGetValue(kvp.Value.imageId, out var o)) continue;
                kvp.Value.uri    = o.uri;
                kvp.Value.x      = o.x;
                kvp.Value.y      = o.y;
                kvp.Value.width  = o.width;
                kvp.Value.height = o.height;
                patched[kvp.Key] = kvp.Value;
            }
            return patched.Count > 0 ? patched : null;
        }

        private static string SyntheticImageId(string relUri)
        {
            if (string.IsNullOrEmpty(relUri)) return "im_";
            // Slashes become "__" and dots become "_", so "ch_2/forest.webp" gives
            // "im_ch_2__forest_webp". Two different paths can collide, for example "a_b.png" and
            // "a.b.png" both give "im_a_b_png", and the later entry in _emittedImages then
            // overwrites the earlier one.
            return "im_" + relUri.Replace("/", "__").Replace(".", "_");
        }

        private static int ResolveChapterNumber(string chapterId)
        {
            if (string.IsNullOrEmpty(chapterId)) return 1;
            var us = chapterId.IndexOf('_');
            // The number comes from the text after the first underscore. "ch_3" gives 3, while
            // "ch_x", "ch3", an empty string and null all give 1. A chapter id with a second
            // underscore, such as "ch_3_b", fails to parse and also gives 1.
            return us < 0 ? 1 : (int.TryParse(chapterId.Substring(us + 1), out var n) ? n : 1);
        }

        /// <summary>
        /// Looks for the base PNG for a stencil name (without extension) under both
        /// images/art/ch_N and images/stencils/ch_N. Art beats stencils on conflict.
        /// </summary>
        private static string FindBasePngForStencil(string stencilName, int chapterNum, string assetsPath, out string source)
        {
            var normalized = VariationFilename.Normalize(stencilName);
            var artDir = Path.Combine(assetsPath, "images", "art", "ch_" + chapterNum);
            var stencilsDir = Path.Combine(assetsPath, "images", "stencils", "ch_" + chapterNum);

            // Art is searched before stencils, so an art PNG shadows a stencil PNG with the same
            // base name.
            var hit = FindBasePngInDir(artDir, normalized);
            if (hit != null) { source = "art"; return hit; }
            hit = FindBasePngInDir(stencilsDir, normalized);
            if (hit != null) { source = "stencils"; return hit; }
            source = null;
            return null;
        }

        /// <summary>First untagged PNG in <paramref name="dir"/> whose normalized base name equals
        /// <paramref name="normalizedBase"/>. <c>(ss)</c> files are skipped.</summary>
        private static string FindBasePngInDir(string dir, string normalizedBase)
        {
            if (!Directory.Exists(dir)) return null;
            foreach (var file in Directory.EnumerateFiles(dir, "*.png"))
            {
                var fname = Path.GetFileName(file);
                // Files whose names start with "(ss)" are never treated as base art. The same skip
                // appears in WalkVariations and WarnUnmatchedArt, and the three must agree on it.
                if (fname.StartsWith("(ss)", StringComparison.OrdinalIgnoreCase)) continue;
                if (VariationFilename.TryParse(Path.GetFileNameWithoutExtension(fname),
                        out var fileBase, out var fileTag, out _)
                    && string.IsNullOrEmpty(fileTag) && VariationFilename.Normalize(fileBase) == normalizedBase)
                    return file;
            }
            return null;
        }

        private struct EmittedImage
        {
            public string sourcePngPath;
            public string source;
            public string description;
            public string sourceUri;
        }

        private struct ImageOverride
        {
            public string uri;
            public int x, y, width, height;
            public string source;
        }

        private struct VariationFile
        {
            public string tag;
            public double z;
            public string fullPath;
            public string source;
            public string relUri;
        }

        /// <summary>
        /// Tagged filename variations of a base stencil, found by their own filenames and ordered
        /// by z. <c>(ss)</c> files are skipped. Art wins over stencils when both carry the same tag.
        /// </summary>
        private static IEnumerable<VariationFile> WalkVariations(string baseName, int chapterNum, string assetsPath)
        {
            var normalized = VariationFilename.Normalize(baseName);
            var byTag = new Dictionary<string, VariationFile>(StringComparer.OrdinalIgnoreCase);
            void Scan(string dir, string source)
            {
                if (!Directory.Exists(dir)) return;
                foreach (var file in Directory.EnumerateFiles(dir, "*.png"))
                {
                    var fname = Path.GetFileName(file);
                    if (fname.StartsWith("(ss)", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!VariationFilename.TryParse(Path.GetFileNameWithoutExtension(fname),
                            out var fileBase, out var fileTag, out var z)) continue;
                    if (string.IsNullOrEmpty(fileTag)) continue;
                    if (VariationFilename.Normalize(fileBase) != normalized) continue;   // another image's tag
                    // The first file with a tag wins. An art file replaces an existing entry only
                    // when that entry came from stencils. Tags compare case-insensitively, so
                    // "Night" and "night" are treated as the same variation.
                    if (!byTag.TryGetValue(fileTag, out var existing)
                        || (existing.source != "art" && source == "art"))
                        byTag[fileTag] = new VariationFile
                        {
                            tag = fileTag, z = z, fullPath = file, source = source,
                            relUri = $"ch_{chapterNum}/{fname}",
                        };
                }
            }
            Scan(Path.Combine(assetsPath, "images", "art", "ch_" + chapterNum), "art");
            Scan(Path.Combine(assetsPath, "images", "stencils", "ch_" + chapterNum), "stencils");
            // ToList copies the results now, so the directory scan isn't re-run each time the
            // caller enumerates.
            return byTag.Values.OrderBy(v => v.z).ToList();
        }

        /// <summary>
        /// Warns about art PNGs in each chapter's art folder whose base name matches no Frame's
        /// stencil name.
        /// </summary>
        private void WarnUnmatchedArt(List<ChapterConfigData> chapters, ValidationReport report)
        {
            var assetsPath = BankManager.Instance.AssetsPath;
            if (string.IsNullOrEmpty(assetsPath)) return;
            var referenced = new HashSet<string>(StringComparer.Ordinal);
            var allElems = StoryRegistry.Instance?.GetAllElementsEverywhere();
            foreach (var e in (allElems ?? Enumerable.Empty<Element>()))
                if (e.elementType == ElementType.Frame && !string.IsNullOrEmpty(e.stencilName))
                    referenced.Add(VariationFilename.Normalize(e.stencilName));
            foreach (var ch in chapters)
            {
                int chNum = ResolveChapterNumber(ch.id);
                var artDir = Path.Combine(assetsPath, "images", "art", "ch_" + chNum);
                if (!Directory.Exists(artDir)) continue;
                foreach (var file in Directory.EnumerateFiles(artDir, "*.png"))
                {
                    var fname = Path.GetFileName(file);
                    if (fname.StartsWith("(ss)", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!VariationFilename.TryParse(Path.GetFileNameWithoutExtension(fname),
                            out var fileBase, out _, out _)) continue;
                    // No stencil matches the file's BASE name (tagged variants are checked by base).
                    if (!referenced.Contains(VariationFilename.Normalize(fileBase)))
                        report.Warning("UNMATCHED_ART", $"Art file 'ch_{chNum}/{fname}' has no matching stencil — won't export.", "", ch.id);
                }
            }
        }

        private void EmitCharactersJson(string bundleRoot, List<ChapterConfigData> chapters, SortedSet<string> allSupportedLanguages)
        {
            var bm = BankManager.Instance;
            if (bm?.LegendCharacters == null) return;

            // The name source is the first chapter's source language, else its default language,
            // else the first supported language.
            string sourceKey = null;
            var first = chapters.FirstOrDefault();
            if (first != null)
            {
                if (!string.IsNullOrEmpty(first.source_language))
                    sourceKey = first.source_language.ToLowerInvariant();
                else if (!string.IsNullOrEmpty(first.default_language))
                    sourceKey = first.default_language.ToLowerInvariant();
            }
            if (string.IsNullOrEmpty(sourceKey))
                sourceKey = allSupportedLanguages.FirstOrDefault() ?? "english";

            var cj = new CharactersJson();
            foreach (var ch in bm.LegendCharacters.GetActive())
            {
                var entry = new CharacterEntry
                {
                    source_name = ch.source_name ?? "",
                    color       = string.IsNullOrEmpty(ch.color_hex) ? "#888888" : ch.color_hex,
                };
                // The source name is written first under sourceKey. A translation into the same
                // language, if that language is supported, overwrites it.
                entry.names[sourceKey] = ch.source_name ?? "";
                foreach (var tr in bm.LegendCharacterTranslations.GetByParent(ch.id))
                {
                    if (string.IsNullOrWhiteSpace(tr.language) || string.IsNullOrWhiteSpace(tr.translated_name)) continue;
                    var lang = tr.language.ToLowerInvariant();
                    // Only translations into a supported language are exported.
                    if (allSupportedLanguages.Contains(lang))
                        entry.names[lang] = tr.translated_name;
                }
                cj.characters.Add(entry);
            }
            // The sort is ordinal by source name, so the output order is stable across exports.
            cj.characters.Sort((a, b) => string.CompareOrdinal(a.source_name ?? "", b.source_name ?? ""));
            WriteJson(Path.Combine(bundleRoot, "characters.json"), cj);
        }

        private void EmitLanguageBanks(
            string bundleRoot,
            List<ChapterConfigData> chapters,
            SortedSet<string> allSupportedLanguages)
        {
            // With no supported language in any chapter, no language or vo files are written at
            // all.
            if (allSupportedLanguages.Count == 0) return;

            // Resolution fallback chain:
            //   1. Requested language's row has non-blank text → use it.
            //   2. Requested language's row missing, inactive or blank → fall back to default language's text.
            //   3. Default language bank missing → skip language emission.
            string defaultLang = null;
            var ch0 = chapters.FirstOrDefault();
            if (ch0 != null)
            {
                if (!string.IsNullOrEmpty(ch0.default_language))
                    defaultLang = ch0.default_language.ToLowerInvariant();
                else
                {
                    var list = SplitLanguages(ch0.supported_languages);
                    // SplitLanguages has already lower-cased the code, so it matches the keys in
                    // allSupportedLanguages.
                    if (list.Count > 0) defaultLang = list[0];
                }
            }
            if (string.IsNullOrEmpty(defaultLang))
                defaultLang = allSupportedLanguages.First();

            var defaultBank = BankManager.Instance.GetLanguageBank(defaultLang);
            if (defaultBank == null)
            {
                Debug.LogWarning($"[TheaterExporter] Default language bank '{defaultLang}' missing; skipping language emission");
                return;
            }

            // Default bank drives iteration order (every line gets exported even without a translation).
            var defaultRows = defaultBank.GetActive().ToList();
            // Active dialogues keyed by their text id, for the voice-take lookup below.
            var dialoguesById = new Dictionary<string, DialogueData>(System.StringComparer.Ordinal);
            foreach (var dg in BankManager.Instance.Dialogues.GetActive())
                if (!string.IsNullOrEmpty(dg.text_id)) dialoguesById[dg.text_id] = dg;

            foreach (var lang in allSupportedLanguages)
            {
                var translatedBank = BankManager.Instance.GetLanguageBank(lang);

                var chapterJsonObj            = new SortedDictionary<string, LanguageBankEntry>(System.StringComparer.Ordinal);
                var voiceJsonObj              = new SortedDictionary<string, VoiceBankEntry>(System.StringComparer.Ordinal);
                var voDir = System.IO.Path.Combine(bundleRoot, "vo", lang);

                foreach (var defaultRow in defaultRows)
                {
                    LanguageBankData translatedRow = null;
                    if (translatedBank != null)
                        translatedRow = translatedBank.Get(defaultRow.Id);

                    // Fallback chain: blank translation → default.
                    bool useDefault = translatedRow == null
                                      || !translatedRow.active
                                      || string.IsNullOrEmpty(translatedRow.text);

                    var effective = useDefault ? defaultRow : translatedRow;

                    // Value references translate for every language's text, the default's too.
                    var translated = TranslateValueRefs(effective.text ?? "");

                    // A line that falls back to the default language is prefixed with that language.
                    if (useDefault && lang != defaultLang)
                        translated = $"[{defaultLang}] " + translated;

                    // Visual columns: the effective row supplies position/size/align, with its
                    // language-specific geometry when use_lang_coords is set.
                    var posRow = effective;
                    var entry = new LanguageBankEntry
                    {
                        text      = translated,
                        character = string.IsNullOrEmpty(posRow.character) ? null : posRow.character,
                        x         = posRow.use_lang_coords ? posRow.lang_x     : posRow.x,
                        y         = posRow.use_lang_coords ? posRow.lang_y     : posRow.y,
                        width     = posRow.use_lang_coords ? posRow.lang_width : posRow.width,
                        align     = posRow.align ?? "center",
                    };

                    // Voice take — the dialogue whose text_id matches this LanguageBank row.
                    if (dialoguesById.TryGetValue(defaultRow.Id, out var dlg))
                    {
                        // A dialogue with no chapter takes the editor's current chapter, which was
                        // restored in ExportInner before the export ran.
                        var chapterId = string.IsNullOrEmpty(dlg.chapter)
                            ? StoryRegistry.Instance?.CurrentChapterId
                            : dlg.chapter;
                        var audioPath = VoiceFileResolver.ResolvePath(lang, chapterId, dlg);
                        if (!string.IsNullOrEmpty(audioPath) && File.Exists(audioPath))
                        {
                            // Metacharacters are stripped, so distinct source names can collapse
                            // to one bundle name, and the later copy overwrites the earlier one.
                            var fileName = UrlSafeAssetFileName(Path.GetFileName(audioPath));
                            // One clip per line, copied into the bundle under a URL-safe name.
                            entry.vo = new List<VoiceVariation>
                            {
                                new VoiceVariation { voiceId = defaultRow.Id },
                            };
                            // The voice entry is recorded before the copy is tried, so a failed
                            // copy leaves a vo_ entry pointing at a file that isn't there.
                            voiceJsonObj[defaultRow.Id] = new VoiceBankEntry { uri = fileName, volume = 1.0f };
                            try
                            {
                                Directory.CreateDirectory(voDir);
                                File.Copy(audioPath, Path.Combine(voDir, fileName), overwrite: true);
                            }
                            catch (Exception e)
                            {
                                Debug.LogWarning($"[TheaterExporter] VO copy failed for '{fileName}': {e.Message}");
                            }
                        }
                    }

                    chapterJsonObj[defaultRow.Id] = entry;
                }

                // Language banks share the chapters/ folder with the <chapter id>.json files. A
                // language code equal to a chapter id would overwrite that chapter's file.
                WriteJson(Path.Combine(bundleRoot, "chapters", lang + ".json"), chapterJsonObj);
                WriteJson(Path.Combine(bundleRoot, "vo", "vo_" + lang + ".json"), voiceJsonObj);
            }
        }

        /// <summary>
        /// URL-safe bundle file name for a VO take: URL metacharacters and path separators are
        /// dropped and runs of spaces collapse to one. The source audio file is untouched.
        /// </summary>
        private static string UrlSafeAssetFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return fileName;
            var sb = new System.Text.StringBuilder(fileName.Length);
            bool lastSpace = false;
            foreach (char c in fileName)
            {
                // For example, "take #1: hi?.wav" becomes "take 1 hi.wav". Trim removes only
                // leading and trailing spaces, so an empty result is possible.
                if (",?#%&+;:=/\\[]".IndexOf(c) >= 0) continue;   // URL metacharacters + path seps
                if (c == ' ') { if (lastSpace) continue; lastSpace = true; }
                else lastSpace = false;
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// The invariant culture keeps decimals as "0.5" under any system locale. Null fields are
        /// left out, which is what the (bool?)null and (int?)null choices elsewhere rely on.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Culture = CultureInfo.InvariantCulture,
            NullValueHandling = NullValueHandling.Ignore,
        };

        /// <summary>
        /// <c>{Name}</c> inside spoken text → the value's id. A name no value carries passes
        /// through as plain text with `UNKNOWN_VALUE_REF`.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ValueRefRe =
            new System.Text.RegularExpressions.Regex(@"\{([^{}\r\n]+?)\}");

        private readonly System.Collections.Generic.HashSet<string> _unknownValueRefs = new System.Collections.Generic.HashSet<string>();

        /// <summary>Set when any WriteJson call of the running export fails.</summary>
        private static bool _jsonWriteFailed;

        private static void WriteJson(string path, object obj)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                Directory.CreateDirectory(dir);
                var json = JsonConvert.SerializeObject(obj, JsonSettings);
                File.WriteAllText(path, json);
            }
            catch (Exception e) { _jsonWriteFailed = true; Debug.LogError($"[TheaterExporter] Failed to write {path}: {e.Message}"); }
        }

        private static List<string> SplitLanguages(string supported)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(supported)) return list;
            foreach (var raw in supported.Split(';'))
            {
                // Codes are lower-cased and trimmed, and empty segments like ";;" are skipped.
                // Duplicates within one chapter are kept.
                var trimmed = raw.Trim().ToLowerInvariant();
                if (!string.IsNullOrEmpty(trimmed)) list.Add(trimmed);
            }
            return list;
        }

        private SortedDictionary<string, EmittedImage> _emittedImages =
            new SortedDictionary<string, EmittedImage>(StringComparer.Ordinal);
        private Dictionary<string, ImageOverride> _imageOverrides = new Dictionary<string, ImageOverride>();
        private List<string> _missingStencilWarnings = new List<string>();
        private List<string> _danglingKeyEvents = new List<string>();
        /// <summary>
        /// This fallback is used by ChapterOf and the series start chapter when no chapter is
        /// active.
        /// </summary>
        private string _firstChapterId = "ch_1";
        /// <summary>
        /// The paths are compared case-insensitively, to match file systems that ignore case.
        /// </summary>
        private HashSet<string> _lastEmittedRelPaths = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Endings whose seam loops rather than leading to a Beginning — see ChapterLoops.</summary>
        private HashSet<string> _loopingEndings = new HashSet<string>();
    }
}
