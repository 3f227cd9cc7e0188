/*
 * Turns a story's sheets into one layered 1920x1080 PSD: a black background, then one group per
 * sheet that has content, each split into Frames, Sound and Dialogue groups. Callers first get
 * named sheets from WalkAndName, then pass them to Export, which saves dirty sketch canvases,
 * writes each sheet and saves to a versioned file under the output directory. Frames get stencil
 * picture layers loaded from PNGs under the assets path, plus one caption layer per export
 * language, rendered by TextRasterizer. Dialogues get a bubble folder and per-language text
 * layers. Frames and sounds that share a nickname share one Art folder, tracked in _drawnBy across
 * every element written by this exporter instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Flow;
using TMPro;
using UnityEngine;

namespace MiroRo.Export
{
    public class PsdExporter
    {
        private StoryRegistry _registry;
        private BankManager _bankManager;
        private TMP_FontAsset _federoFont;
        private TMP_FontAsset _kleeFont;
        /// <summary>
        /// Caption and dialogue loops walk this list from last to first, so layers are added in
        /// reverse list order.
        /// </summary>
        private List<string> _exportLanguages;
        private string _artistLanguage; // text layers in this language are visible; the others start hidden
        /// <summary>
        /// Called with (step, total, description) from ReportProgress; it may stay null.
        /// </summary>
        public Action<int, int, string> OnProgress;

        /// <summary>
        /// Fixed names for the per-sheet frames group, the untagged variation folder and the empty
        /// paint layer in each art folder.
        /// </summary>
        private const string FRAMES_GROUP = "Frames";
        private const string BASE_FOLDER = "Base";
        private const string DRAW_HERE = "Draw Here";

        // Elements that share art (same type + same nickname): the first one written holds the Art folder,
        // every later one gets a layer naming it.
        private readonly Dictionary<string, string> _drawnBy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null language list becomes a one-item list holding the registry's selected language,
        /// so the caption and text loops always have something to walk.
        /// </summary>
        public PsdExporter(StoryRegistry registry, BankManager bankManager, List<string> exportLanguages, string artistLanguage = null)
        {
            _registry = registry;
            _bankManager = bankManager;
            _exportLanguages = exportLanguages ?? new List<string> { registry.SelectedLanguage };
            _artistLanguage = artistLanguage;
            LoadFonts();
        }

        /// <summary>
        /// With no artist language set, every language counts as the artist's, so all caption and
        /// text layers start visible; otherwise only an exact, case-sensitive match does.
        /// </summary>
        private bool IsArtistLanguage(string lang)
        {
            return string.IsNullOrEmpty(_artistLanguage) || lang == _artistLanguage;
        }

        /// <summary>
        /// Return a flat list of sheets with all naming already applied by the
        /// visitor walk. The UI inspects this (for counts, previews) before
        /// committing to an export.
        /// </summary>
        public List<ExportSheet> WalkAndName()
        {
            // The walker builds the sheet list and AssignNames renames it in place; the same list
            // is returned for inspection and later passed to Export.
            ExportPathWalker walker = new ExportPathWalker(_registry, _bankManager);
            List<ExportSheet> sheets = walker.Walk();
            ExportNaming.AssignNames(sheets);
            return sheets;
        }

        /// <summary>
        /// Export a pre-walked, pre-named list of sheets to a .psd on disk.
        /// </summary>
        public string Export(List<ExportSheet> sheets, int version, string outputDir)
        {
            // Null or empty input writes nothing and returns null instead of a path.
            if (sheets == null || sheets.Count == 0)
            {
                Debug.LogWarning("[PsdExporter] No sheets to export.");
                return null;
            }

            // Save any unsaved sketch canvases first, so the walk below picks up their art.
            FrameSketchCanvasRegistry.SaveAllDirty();

            // The background layer goes in first, before any sheet group.
            PsdWriter writer = new PsdWriter(1920, 1080);
            writer.AddSolidColorLayer("Background", 0, 0, 0);

            // Progress counts only sheets with content. With 5 sheets and 2 empty, steps run 1..3
            // and the final "Saving PSD..." report is 3/3. The message text still shows
            // sheetNumber over the full count of 5.
            int sheetsWithContent = 0;
            foreach (ExportSheet s in sheets) if (s.HasContent) sheetsWithContent++;
            int sheetIndex = 0;
            for (int i = 0; i < sheets.Count; i++)
            {
                ExportSheet sheet = sheets[i];
                if (!sheet.HasContent)
                {
                    continue; // skip empty sheets
                }

                sheetIndex++;
                ReportProgress(sheetIndex, sheetsWithContent, "Sheet " + sheet.sheetNumber + "/" + sheets.Count);
                // A sheet numbered 2, named "Forest", with id s_7 becomes the group "[2] Forest
                // (s_7)".
                writer.BeginGroup("[" + sheet.sheetNumber + "] " + SanitizeLayerName(sheet.sheetName) + " (" + sheet.sheetId + ")", true, false);
                WriteSheetContents(writer, sheet);
                writer.EndGroup(); // Sheet
            }

            // Save
            string chapterName = GetChapterName();
            // The chapter name is sanitized for the file system and suffixed with the version, so
            // version 3 gives "<name>_v3.psd" inside outputDir.
            string filename = ExportUtils.SanitizeFilename(chapterName);
            string versionedFilename = filename + "_v" + version + ".psd";
            string fullPath = Path.Combine(outputDir, versionedFilename);

            ReportProgress(sheetsWithContent, sheetsWithContent, "Saving PSD...");
            writer.Save(fullPath);
            Debug.Log("[PsdExporter] Exported PSD to: " + fullPath);
            return fullPath;
        }

        private string GetChapterName()
        {
            // Takes the first chapter config, if any; a missing bank, config or name yields
            // "Chapter".
            ChapterConfigData config = _bankManager.ChapterConfig?.GetAll()?.FirstOrDefault();
            return config?.name ?? "Chapter";
        }

        private string GetDefaultLanguage()
        {
            // Order: default_language, then the first entry of the ';'-separated
            // supported_languages trimmed ("French; German" gives "French"), then "English".
            ChapterConfigData config = _bankManager.ChapterConfig?.GetAll()?.FirstOrDefault();
            if (config != null)
            {
                if (!string.IsNullOrEmpty(config.default_language))
                {
                    return config.default_language;
                }
                if (!string.IsNullOrEmpty(config.supported_languages))
                {
                    string first = config.supported_languages.Split(';').FirstOrDefault();
                    if (!string.IsNullOrEmpty(first))
                    {
                        return first.Trim();
                    }
                }
            }
            return "English";
        }

        private void WriteSheetContents(PsdWriter writer, ExportSheet sheet)
        {
            // Sorts the sheet's elements into three lists while keeping their sheet order, then
            // writes Frames, Sound and Dialogue groups in that fixed order. A group is written
            // only if its list is non-empty, and elements of any other type are dropped.
            List<ExportElement> elements = sheet.GetAllElementsInOrder();

            // Letter = the element's route letter.
            var frames = new List<(string letter, ExportElement el)>();
            var dialogues = new List<(string letter, ExportElement el)>();
            var sounds = new List<(string letter, ExportElement el)>();
            foreach (ExportElement el in elements)
            {
                if (el.type != ElementType.Frame && el.type != ElementType.Dialogue && el.type != ElementType.Sound)
                    continue; // only frames, sounds and dialogues are exported
                // Elements without a route letter get "?" in their layer name.
                string letter = RouteNumbering.GetElementLetter(el.elementId) ?? "?";
                if (el.type == ElementType.Frame) frames.Add((letter, el));
                else if (el.type == ElementType.Sound) sounds.Add((letter, el));
                else dialogues.Add((letter, el));
            }

            if (frames.Count > 0)
            {
                writer.BeginGroup(FRAMES_GROUP, true, true);
                for (int i = 0; i < frames.Count; i++) WriteFrame(writer, frames[i].el, frames[i].letter);
                writer.EndGroup();
            }

            if (sounds.Count > 0)
            {
                writer.BeginGroup("Sound", true, true);
                for (int i = 0; i < sounds.Count; i++) WriteSound(writer, sounds[i].el, sounds[i].letter);
                writer.EndGroup();
            }

            if (dialogues.Count > 0)
            {
                writer.BeginGroup("Dialogue", true, true);
                for (int i = 0; i < dialogues.Count; i++) WriteDialogue(writer, dialogues[i].el, dialogues[i].letter);
                writer.EndGroup();
            }
        }

        private string GetElementLayerName(ExportElement el)
        {
            string name = null;
            switch (el.type)
            {
                case ElementType.Frame:
                    {
                        // A frame uses its position's stencil_name when set, otherwise "Frame
                        // <id>"; the result is sanitized like every other name.
                        ElementPositionData pos = _bankManager.ElementPositions?.Get(el.elementId);
                        name = !string.IsNullOrEmpty(pos?.stencil_name) ? pos.stencil_name : "Frame " + el.elementId;
                    }
                    break;
                case ElementType.Dialogue:
                    name = "Dialogue " + el.elementId; // real id used as-is
                    break;
                default:
                    name = el.elementId; // real id used as-is
                    break;
            }
            return SanitizeLayerName(name);
        }

        private static string SanitizeLayerName(string s)
        {
            // Null and empty strings pass through unchanged; anything else has illegal characters
            // stripped and is trimmed.
            return string.IsNullOrEmpty(s) ? s : VariationFilename.StripIllegal(s).Trim();
        }

        // Folder name for a variation: the tag plus its [z] depth when non-zero; no tag = the Base folder.
        private static string VariationFolder(string tag, double z)
        {
            // Tag "fog" at z 1.5 gives "fog[z1.5]", at z 0 just "fog". The "0.###" format keeps at
            // most three decimals, so z 0.12345 gives "fog[z0.123]".
            if (string.IsNullOrEmpty(tag)) return BASE_FOLDER;
            string depth = z != 0 ? "[z" + z.ToString("0.###", CultureInfo.InvariantCulture) + "]" : "";
            return tag + depth;
        }

        private static void DrawHereFolder(PsdWriter writer, string name)
        {
            // Each variation folder holds a single empty "Draw Here" layer for the artist to paint
            // in.
            writer.BeginGroup(SanitizeLayerName(name), true, true);
            writer.AddEmptyLayer(DRAW_HERE); // empty paint layer
            writer.EndGroup();
        }

        private void WriteFrame(PsdWriter writer, ExportElement frame, string letter)
        {
            // Builds the frame group "[letter] name", holding a Stencil group (picture layers,
            // then captions) and either an Art folder or a note naming the frame that already
            // holds the shared art.
            Element stencilElem = _registry.GetElement(frame.elementId);
            string baseName = GetElementLayerName(frame);
            string frameName = "[" + letter + "] " + baseName; // letter = route letter
            writer.BeginGroup(frameName, true, false);

            // Art shared with an earlier frame of the same nickname: no Art folder here, just a note naming it.
            string shareKey = ShareKey(ElementType.Frame, stencilElem?.stencilName);
            string sharedWith = null;
            // The first frame written with a given nickname registers itself in _drawnBy and keeps
            // the Art folder. Later ones find it and point to it. A frame with no nickname has no
            // key and always gets its own Art folder.
            bool sharedArt = !string.IsNullOrEmpty(shareKey) && _drawnBy.TryGetValue(shareKey, out sharedWith);
            if (!sharedArt && !string.IsNullOrEmpty(shareKey)) _drawnBy[shareKey] = frameName;

            // Sorted deepest z first, then by tag.
            List<StencilFile> stencilFiles = DiscoverStencilFiles(stencilElem);

            // The frame's caption text id.
            string frameTextId = null;
            FrameData frameData = _bankManager.Frames?.Get(frame.elementId);
            if (frameData != null) frameTextId = frameData.text_id;

            // Stencil group: picture layers back-to-front, then the caption per language
            // (the artist's language visible, every other language hidden).
            writer.BeginGroup("Stencil", true, true);
            // Walking the sorted list backwards adds the shallowest file first. Files at z 2 "fg",
            // z 0 untagged and z -1 "bg" are sorted fg, base, bg and added as bg, base, fg.
            for (int i = stencilFiles.Count - 1; i >= 0; i--)
            {
                StencilFile file = stencilFiles[i];
                byte[] pixels = LoadPngAsArgb(file.fullPath);
                // The untagged file becomes "Box" and a tagged one becomes "Box (tag)", for
                // example "Box (fog)".
                string n = SanitizeLayerName(string.IsNullOrEmpty(file.tag) ? "Box" : "Box (" + file.tag + ")");
                // A PNG that fails to load still leaves an empty layer marked "(failed to load)",
                // so the layer list still matches the files found.
                if (pixels != null) writer.AddRasterLayer(n, pixels);
                else writer.AddEmptyLayer(n + " (failed to load)");
            }
            if (_exportLanguages != null && _exportLanguages.Count > 0)
            {
                for (int i = _exportLanguages.Count - 1; i >= 0; i--)
                {
                    string lang = _exportLanguages[i];
                    if (string.IsNullOrEmpty(lang)) continue;
                    string captionName = "Caption (" + lang + ")";
                    bool captionVisible = IsArtistLanguage(lang);
                    // Each non-empty language gets exactly one caption layer: rendered text when
                    // the language bank has the frame's text id, otherwise an empty layer with the
                    // same name and visibility.
                    if (!string.IsNullOrEmpty(frameTextId))
                    {
                        LanguageBankData textData = _bankManager.GetLanguageBank(lang)?.Get(frameTextId);
                        if (textData != null)
                        {
                            string textContent = LanguageBankHelper.GetEffectiveText(textData, frameTextId);
                            var pos = LanguageBankHelper.GetEffectivePosition(textData);
                            // The effective position tuple is read as (width, x, y).
                            int textWidth = pos.Item1;
                            int textX = pos.Item2;
                            int textY = pos.Item3;
                            byte[] textPixels = TextRasterizer.RenderFrameCaption(textContent, GetFrameFont(),
                                textWidth, textX, textY, textData.align);
                            writer.AddRasterLayer(captionName, textPixels, captionVisible);
                        }
                        else
                        {
                            writer.AddEmptyLayer(captionName, captionVisible);
                        }
                    }
                    else
                    {
                        writer.AddEmptyLayer(captionName, captionVisible);
                    }
                }
            }
            writer.EndGroup(); // Stencil

            // Art — one folder per variation, plus a Base folder always, in the stencil files' order.
            // Shared art stays in the frame that holds it.
            if (!sharedArt)
            {
                // The Art folder gets one Draw Here folder per stencil file, in the same
                // shallowest-first order as the picture layers.
                writer.BeginGroup("Art", true, true);
                bool hasBase = false;
                for (int i = stencilFiles.Count - 1; i >= 0; i--)
                {
                    StencilFile file = stencilFiles[i];
                    DrawHereFolder(writer, VariationFolder(file.tag, file.z));
                    if (string.IsNullOrEmpty(file.tag)) hasBase = true;
                }
                // A Base folder is added only when no untagged file was found, so a frame with no
                // stencil files still gets Art/Base.
                if (!hasBase) DrawHereFolder(writer, BASE_FOLDER);
                writer.EndGroup();
            }

            // The note uses the holder's full group name, for example "THIS ART IS SHARED WITH [A]
            // Forest".
            if (sharedArt) writer.AddEmptyLayer(SanitizeLayerName("THIS ART IS SHARED WITH " + sharedWith));

            writer.EndGroup(); // Frame
        }

        // Nicknamed art shares one key per type and nickname; unnicknamed art shares nothing.
        private static string ShareKey(ElementType type, string nickname)
        {
            // Type and nickname together form the key, so "Frame|Forest" and "Sound|Forest" stay
            // separate; lookups ignore case because of the dictionary's comparer.
            return string.IsNullOrEmpty(nickname) ? null : type + "|" + nickname;
        }

        private void WriteSound(PsdWriter writer, ExportElement sound, string letter)
        {
            // Sounds take their nickname from the position's stencil_name, trimmed, and use "Sound
            // <id>" when there is none. The trimmed nickname is also the share key.
            ElementPositionData pos = _bankManager.ElementPositions?.Get(sound.elementId);
            string nickname = (pos?.stencil_name ?? "").Trim();
            string soundName = "[" + letter + "] " + SanitizeLayerName(string.IsNullOrEmpty(nickname) ? "Sound " + sound.elementId : nickname);
            writer.BeginGroup(soundName, true, false);
            string shareKey = ShareKey(ElementType.Sound, nickname);
            string sharedWith = null;
            // Same first-writer rule as frames; the holder gets an Art folder with one Draw Here
            // layer and every later sound gets only the note.
            bool sharedArt = !string.IsNullOrEmpty(shareKey) && _drawnBy.TryGetValue(shareKey, out sharedWith);
            if (!sharedArt && !string.IsNullOrEmpty(shareKey)) _drawnBy[shareKey] = soundName;

            if (sharedArt) writer.AddEmptyLayer(SanitizeLayerName("THIS ART IS SHARED WITH " + sharedWith));
            else
            {
                writer.BeginGroup("Art", true, true);
                writer.AddEmptyLayer(DRAW_HERE);
                writer.EndGroup();
            }
            writer.EndGroup();
        }

        private void WriteDialogue(PsdWriter writer, ExportElement dialogue, string letter)
        {
            // Writes "[letter] bubble name" holding a Bubble folder shared by all languages and a
            // Stencil group with one text layer per language.
            DialogueData dialogueData = _registry.GetDialogueData(dialogue.elementId);
            // Without dialogue data nothing is written for this element, not even an empty group.
            if (dialogueData == null) return;

            // The bubble art's name; without one, fall back to the element's layer name.
            string bubbleName = SanitizeLayerName(ElementArt.Name(ArtKind.DialogueBubble, dialogueData.id));
            // Falls back to "Dialogue <id>" when the bubble art has no usable name.
            if (string.IsNullOrEmpty(bubbleName)) bubbleName = GetElementLayerName(dialogue);
            string dialogueName = "[" + letter + "] " + bubbleName; // letter = route letter
            writer.BeginGroup(dialogueName, true, false);

            // One bubble folder for all languages.
            writer.BeginGroup("Bubble", true, true);
            writer.AddEmptyLayer(DRAW_HERE);
            writer.EndGroup();

            // Text per language, the artist's language visible; no text layers without a text id.
            writer.BeginGroup("Stencil", true, true);

            string character = null;
            if (!string.IsNullOrEmpty(dialogueData.text_id))
            {
                // The speaker name for layer names is read from the default language's bank, so it
                // is the same in every language's layer name.
                LanguageBankData character_data = _bankManager.GetLanguageBank(GetDefaultLanguage())?.Get(dialogueData.text_id);
                if (character_data != null)
                    character = LanguageBankHelper.GetEffectiveCharacter(character_data, dialogueData.text_id);
            }
            if (string.IsNullOrEmpty(character)) character = "";

            // Without a text id the Stencil group stays empty.
            if (_exportLanguages != null && _exportLanguages.Count > 0 && !string.IsNullOrEmpty(dialogueData.text_id))
            {
                for (int i = _exportLanguages.Count - 1; i >= 0; i--)
                {
                    string lang = _exportLanguages[i];
                    if (string.IsNullOrEmpty(lang)) continue;
                    // The layer name becomes "Narrator Dialogue (French)", or "Dialogue (French)"
                    // when there is no speaker.
                    string textName = SanitizeLayerName(
                        (string.IsNullOrEmpty(character) ? "Dialogue" : character + " Dialogue") + " (" + lang + ")");
                    bool textVisible = IsArtistLanguage(lang);

                    LanguageBankData textData = _bankManager.GetLanguageBank(lang)?.Get(dialogueData.text_id);
                    if (textData != null)
                    {
                        string textContent = LanguageBankHelper.GetEffectiveText(textData, dialogueData.text_id);
                        string textCharacter = LanguageBankHelper.GetEffectiveCharacter(textData, dialogueData.text_id);
                        var pos = LanguageBankHelper.GetEffectivePosition(textData);
                        int textWidth = pos.Item1;
                        int textX = pos.Item2;
                        int textY = pos.Item3;
                        // No inline name — the layer is named "[Character] Dialogue (lang)".
                        byte[] textPixels = TextRasterizer.RenderBubble(textContent, GetDialogueFont(),
                            textWidth, textX, textY, textData.align, false, textCharacter);
                        // The rendered text gets the speaker from this language's bank, which can
                        // differ from the default-language name used in the layer name.
                        writer.AddRasterLayer(textName, textPixels, textVisible);
                    }
                    else
                    {
                        writer.AddEmptyLayer(textName, textVisible);
                    }
                }
            }

            writer.EndGroup(); // Stencil

            writer.EndGroup(); // Dialogue
        }

        /// <summary>
        /// One matched PNG: its variation tag (empty for Base), its z depth and its full path.
        /// </summary>
        private struct StencilFile
        {
            public string tag;
            public double z;
            public string fullPath;
        }

        // Variation art files for this frame: name + [tag] + [z{depth}] + .png; tag empty = Base art.
        // Returned deepest [z] first.
        private List<StencilFile> DiscoverStencilFiles(Element frameElement)
        {
            var out_ = new List<StencilFile>();
            // An empty list is returned when there is no element, no assets path, no stencil name
            // or no stencil folder for the chapter.
            if (frameElement == null) return out_;

            string assetsPath = _bankManager.AssetsPath;
            if (string.IsNullOrEmpty(assetsPath)) return out_;

            string stencilName = frameElement.stencilName;
            if (string.IsNullOrEmpty(stencilName))
            {
                Debug.Log("[PsdExporter] Frame " + frameElement.id + " has no stencil_name; emitting empty group.");
                return out_;
            }

            FrameData frameData = _bankManager.Frames?.Get(frameElement.id);
            // Frames with no chapter are looked up under "ch_1".
            string chapter = !string.IsNullOrEmpty(frameData?.chapter) ? frameData.chapter : "ch_1";
            string stencilsDir = Path.Combine(assetsPath, "images", "stencils", chapter);
            if (!Directory.Exists(stencilsDir))
            {
                Debug.Log("[PsdExporter] No chapter dir for frame " + frameElement.id + ": " + stencilsDir);
                return out_;
            }

            // Every PNG in the chapter folder is checked. Names starting with "(ss)" are skipped,
            // as are names that fail to parse or whose base name does not match the frame's
            // stencil name.
            foreach (string path in Directory.GetFiles(stencilsDir, "*.png"))
            {
                string fileNameLower = Path.GetFileNameWithoutExtension(path);
                // (ss) files are skipped.
                if (fileNameLower.StartsWith("(ss)", StringComparison.OrdinalIgnoreCase)) continue;
                // Parse name + [tag] + [z-depth].
                if (!VariationFilename.TryParse(fileNameLower, out string baseName, out string tag, out double z)) continue;
                if (!VariationFilename.Matches(baseName, stencilName)) continue;
                out_.Add(new StencilFile { tag = tag, z = z, fullPath = path });
            }

            // Deepest first, then by tag within a depth.
            out_.Sort(delegate (StencilFile a, StencilFile b)
            {
                // Higher z sorts first. Ties compare tags ordinally, and a null tag sorts ahead of
                // any non-null tag.
                int order = b.z.CompareTo(a.z);
                if (order != 0) return order;
                return string.Compare(a.tag, b.tag, StringComparison.Ordinal);
            });

            Debug.Log("[PsdExporter] Frame " + frameElement.id + " (" + stencilName + ", " + chapter + "): "
                + "found " + out_.Count + " stencil file(s): "
                + string.Join(", ", out_.ConvertAll(s => (string.IsNullOrEmpty(s.tag) ? BASE_FOLDER : s.tag) + "@z" + s.z)));
            return out_;
        }

        /// <summary>
        /// Returns null for a missing path or an image Unity cannot decode; otherwise returns the
        /// pixels converted to PsdWriter's ARGB layout.
        /// </summary>
        private byte[] LoadPngAsArgb(string pngPath)
        {
            if (string.IsNullOrEmpty(pngPath) || !File.Exists(pngPath)) return null;

            byte[] pngBytes = File.ReadAllBytes(pngPath);
            // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the PNG's
            // own dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!tex.LoadImage(pngBytes)) { UnityEngine.Object.DestroyImmediate(tex); return null; }

            // A size other than 1920x1080 only logs a warning; the pixels are still converted at
            // their actual size.
            if (tex.width != 1920 || tex.height != 1080)
            {
                Debug.LogWarning("[PsdExporter] Stencil at " + pngPath + " is " + tex.width + "x" + tex.height + ", expected 1920x1080");
            }

            byte[] argb = PsdWriter.ConvertPixels32ToARGB(tex.GetPixels32(), tex.width, tex.height, true);
            // The texture is destroyed on both the failure path and the success path once its
            // pixels are copied out.
            UnityEngine.Object.DestroyImmediate(tex);
            return argb;
        }

        private void LoadFonts()
        {
        }

        /// <summary>
        /// Both lookups use _kleeFont when it is set, otherwise _federoFont.
        /// </summary>
        private TMP_FontAsset GetFrameFont()    { return _kleeFont ?? _federoFont; }
        private TMP_FontAsset GetDialogueFont() { return _kleeFont ?? _federoFont; }

        private void ReportProgress(int step, int total, string description)
        {
            // The callback is optional; the log line is written either way.
            OnProgress?.Invoke(step, total, description);
            Debug.Log("[PsdExporter] (" + step + "/" + total + ") " + description);
        }
    }
}
