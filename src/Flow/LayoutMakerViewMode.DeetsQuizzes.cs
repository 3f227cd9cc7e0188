/*
 * Handles layout-maker edits on the strip and opens the per-element quizzes. Each removal path
 * first changes the StoryRegistry, then refreshes card visuals, connections, the path, the
 * viewport and the content, in that order. The footer swatch strip makes one button per brush
 * colour; a tap sends that colour to the toolbar, and the swatch matching the toolbar's colour is
 * enlarged, using the shared _activeSwatchIndex and _swatchBorders. A bubble tap selects its
 * element and sends frames, dialogue and choice cases to their quizzes. Each quiz is a
 * QuizDefinition of QuizSteps handed to QuizRunner, and the frame quiz writes its answers back to
 * the frame bank on confirm.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Grid;
using MiroRo.Input;
using MiroRo.LayoutMaker;
using MiroRo.UI;
using MiroRo.UI.Quiz;

namespace MiroRo.Flow
{
    public partial class LayoutMakerViewMode : MonoBehaviour
    {
        /// <summary>
        /// Works on SelectedElementId, not on a playhead lookup, so the caller must select the
        /// rider first. Called by DriveRemoveRider.
        /// </summary>
        private void RemoveRiderAtPlayhead()
        {
            var reg = StoryRegistry.Instance;
            var el = reg?.GetElement(SelectedElementId);
            // Only a rider can be removed here - never a moment point.
            if (el == null || !el.IsRider) return;
            // The undo checkpoint is taken before the removal so that an undo can bring the rider
            // back. Frames are labelled as pictures and every other rider type as a sound.
            Data.Undo.UndoSystem.Instance?.Checkpoint(
                el.elementType == ElementType.Frame ? "remove a picture" : "remove a sound");
            reg.RemoveElement(el.id);
            // Seating is reconciled right after the registry change and before visuals are
            // rebuilt, so the cards are drawn from the updated seating.
            RiderSeating.Reconcile();
            CardManager.Instance?.RebuildVisuals();
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
            RebuildPathFromNav();
            RefreshViewport();
            RefreshLayoutMakerContent(true);
            Analytics.PulseLedger.Note("remove a rider from the strip");
        }

        /// <summary>Removes the selected element, rebuilds the strip and logs the riders
        /// that are still there.</summary>
        public void DriveRemoveElement()
        {
            // Removes any element type with no type check. Unlike RemoveRiderAtPlayhead, it takes
            // no undo checkpoint and it also recomputes bubbles.
            var reg = StoryRegistry.Instance;
            var el = reg?.GetElement(SelectedElementId);
            if (el == null) { Debug.LogWarning("[LayoutMaker] DriveRemoveElement: nothing selected"); return; }
            string id = el.id;
            reg.RemoveElement(id);
            RiderSeating.Reconcile();
            CardManager.Instance?.RebuildVisuals();
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
            BubbleManager.Instance?.RecomputeBubbles();
            RebuildPathFromNav();
            RefreshViewport();
            RefreshLayoutMakerContent(true);
            // The log lists each remaining rider with its anchor id, so a rider still pointing at
            // the removed id shows up in the output.
            var sb = new System.Text.StringBuilder("[LayoutMaker] DriveRemoveElement " + id + " | still here:");
            foreach (var e in reg.GetAllElements()) if (e != null && e.IsRider) sb.Append(' ').Append(e.id).Append("->").Append(e.anchorId);
            Debug.Log(sb.ToString());
        }

        /// <summary>Adds a picture or sound rider at the playhead: the playhead's car is the
        /// anchor, the rider is seated on it at the playhead's fraction, and the playhead
        /// moves to where the new rider arrives.</summary>
        public void DriveAddRider(bool sound)
        {
            var reg = StoryRegistry.Instance;
            // Returns silently when there is no timeline or registry; only the no-car and
            // create-failed cases are logged.
            if (_timeline == null || reg == null) return;

            // The car under the playhead - a rider is seated on a car that is actually there.
            if (!_timeline.TryAnchorForNewRider(_playheadT,
                    out var host, out var fraction, out var arrivedAt))
            {
                Debug.LogWarning("[LayoutMaker] DriveAddRider: playhead is on no car");
                return;
            }

            // The playhead moves before the element exists, so the later refresh calls already see
            // the playhead at the rider's arrival point.
            MovePlayheadTo(arrivedAt);

            // The element is created at a fixed far position with null arguments; SeatRiderAt then
            // places it on the host at the fraction.
            var e = reg.CreateElementAt(sound ? ElementType.Sound : ElementType.Frame,
                new Vector2(-9999f, -9999f), null, null);
            if (e == null) { Debug.LogWarning("[LayoutMaker] DriveAddRider: create failed"); return; }
            // Only pictures get their frame quad parked; a sound rider has no frame data to park.
            if (!sound) ElementCreator.ParkFrameQuad(BankManager.Instance?.Frames.Get(e.id));
            SeatRiderAt(e.id, host, fraction); ParkOn(e.id);
            RebuildPathFromNav(); RefreshViewport(); RefreshLayoutMakerContent(true);
            // The element is fetched again after seating so the log shows its seated flow position
            // and branch, not the values it had at creation.
            var made = reg.GetElement(e.id);
            var sb = new System.Text.StringBuilder();
            // Lists each layer in the new element's sheet stack with its place, so the new rider's
            // position in the stack can be checked.
            foreach (var m in FrameLayers.Stack(made?.sheetId)) sb.Append(' ').Append(m.id).Append('@').Append(FrameLayers.PlaceOf(m.id));
            Debug.Log($"[LayoutMaker] DriveAddRider {e.id} -> host={host} t={fraction:0.###} " +
                      $"flow={made?.position.x:0.####} branch='{made?.branchId}' stack:{sb}");
        }

        /// <summary>Logs the strip's slots, then removes the rider at the current selection
        /// through RemoveRiderAtPlayhead and logs whether it is gone.</summary>
        public void DriveRemoveRider()
        {
            // The id is kept before removal so the after-check looks up the same element even if
            // the selection changes.
            string selBefore = SelectedElementId;
            var log = new System.Text.StringBuilder(200);
            log.Append($"[LayoutMaker] DriveRemoveRider selected='{selBefore}' t={_playheadT:0.###} |");
            // Logs every timeline slot as rider or moment with its id and its U value rounded to a
            // whole number.
            if (_timeline != null) foreach (var s in _timeline.Slots)
                log.Append($" {(s.IsRider ? "rider" : "moment")}:{s.Id}@u{s.U:0}");
            Debug.Log(log.ToString());
            RemoveRiderAtPlayhead();
            // Reports "gone" when the element is missing or not active, and "STILL ACTIVE" only
            // when active is true.
            Debug.Log($"[LayoutMaker] DriveRemoveRider {selBefore} -> {(StoryRegistry.Instance?.GetElement(selBefore)?.active == true ? "STILL ACTIVE" : "gone")}");
        }


        /// <summary>
        /// Fills the host with a strip inset 6 px on each side and lays out the brush swatches
        /// column by column inside it. _swatchHostRT and _swatchBorders are filled here for
        /// RefreshFooterIndicators to use.
        /// </summary>
        private void BuildSwatchStrip(RectTransform host)
        {
            var bg = new GameObject("SwatchStrip");
            bg.transform.SetParent(host, false);
            var stripRT = bg.AddComponent<RectTransform>();
            _swatchHostRT = stripRT;
            stripRT.anchorMin = new Vector2(0f, 0f);
            stripRT.anchorMax = new Vector2(1f, 1f);
            stripRT.offsetMin = new Vector2(6f, 6f);
            stripRT.offsetMax = new Vector2(-6f, -6f);


            var brushPalette = Palette.Brush.All;
            // Rows are the palette length divided by SWATCH_COLUMNS, rounded up, with a minimum of
            // 1. An empty palette therefore gives no division by zero and no swatches. For
            // example, 12 colours in 4 columns give 3 rows.
            int rows = Mathf.Max(1, Mathf.CeilToInt(brushPalette.Length / (float)SWATCH_COLUMNS));
            _swatchBorders = new Image[brushPalette.Length];

            for (int i = 0; i < brushPalette.Length; i++)
            {
                // Capture the per-iteration index so the click closure refers to the right entry.
                int idx = i;
                var (n, c) = brushPalette[i];

                var border = CreateFooterSwatch(bg.transform, n, c, () => OnFooterSwatchClicked(idx));
                _swatchBorders[i] = border;

                // Swatches fill down a column before moving right. With 3 rows, index 7 gives
                // column 2 and row 1. With 4 columns, its anchors are x 0.5 to 0.75 and y 0.333 to
                // 0.667, since row 0 sits at the top. Because rows times columns is at least the
                // palette length, the column index never reaches SWATCH_COLUMNS.
                int col = i / rows;
                int row = i % rows;
                var brt = border.rectTransform;
                brt.anchorMin = new Vector2(col / (float)SWATCH_COLUMNS, 1f - (row + 1) / (float)rows);
                brt.anchorMax = new Vector2((col + 1) / (float)SWATCH_COLUMNS, 1f - row / (float)rows);
                brt.pivot = new Vector2(0.5f, 0.5f);
                // The 1 px inset on each side leaves a 2 px gap between neighbouring swatches.
                brt.offsetMin = new Vector2(1f, 1f);
                brt.offsetMax = new Vector2(-1f, -1f);
            }
        }

        /// <summary>
        /// Builds one swatch: an off-black border Image that is also the Button's target, with a
        /// child fill in the swatch colour inset 2 px, so a 2 px dark frame shows around the
        /// colour. Returns the border so the caller can position and scale it.
        /// </summary>
        private static Image CreateFooterSwatch(Transform parent, string name, Color color, Action onClick)
        {
            var go = new GameObject("Swatch_" + name);
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();

            var border = go.AddComponent<Image>();
            border.color = Palette.OffBlack;

            var btn = go.AddComponent<Button>();
            btn.targetGraphic = border;
            // There is no button transition; the selected swatch is shown by the scale change in
            // RefreshFooterIndicators.
            btn.transition = Selectable.Transition.None;

            btn.onClick.AddListener(() => onClick());

            var fill = new GameObject("Fill");
            fill.transform.SetParent(go.transform, false);
            var frt = fill.AddComponent<RectTransform>();
            frt.anchorMin = Vector2.zero;
            frt.anchorMax = Vector2.one;
            frt.offsetMin = new Vector2(2, 2);
            frt.offsetMax = new Vector2(-2, -2);

            var fillImg = fill.AddComponent<Image>();
            fillImg.color = color;
            // The fill takes no raycasts, so every click over the swatch reaches the border
            // graphic and triggers the button.
            fillImg.raycastTarget = false;

            return border;
        }

        // Push the tapped brush colour to the toolbar, and recolour the current frame's quad.
        private void OnFooterSwatchClicked(int index)
        {
            // An index outside the palette, or a missing toolbar, leaves both the colour and the
            // selection unchanged.
            if (index < 0 || index >= Palette.Brush.All.Length) return;
            var toolbar = MiroRo.LayoutMaker.LayoutMakerToolbar.Instance;
            if (toolbar == null) return;

            var (_, c) = Palette.Brush.All[index];
            toolbar.SetColorDirect(c);
            // _activeSwatchIndex is set first; RefreshFooterIndicators then derives it again from
            // the toolbar colour and overwrites it only when a swatch matches.
            _activeSwatchIndex = index;
            RefreshFooterIndicators();

            // Recolour the current frame's quad, if it has one.
            if (!string.IsNullOrEmpty(_currentFrameId))
            {
                var fd = MiroRo.Data.Banks.BankManager.Instance?.Frames.Get(_currentFrameId);
                // Frame data without a quad string is not recoloured.
                if (fd != null && !string.IsNullOrEmpty(fd.quad))
                {
                    // The hex string carries RGB only, with no alpha, so the quad's alpha is not
                    // set here.
                    string hex = ColorUtility.ToHtmlStringRGB(c);
                    MiroRo.Data.Undo.FrameSketchCanvasRegistry.GetByFrameId(_currentFrameId)?.RecolorQuad(hex);
                }
            }
        }

        /// <summary>
        /// When the toolbar colour matches no swatch, the earlier _activeSwatchIndex is kept. Only
        /// that swatch is scaled to 1.25; all others go back to scale 1.
        /// </summary>
        private void RefreshFooterIndicators()
        {
            var toolbar = MiroRo.LayoutMaker.LayoutMakerToolbar.Instance;
            if (toolbar == null || _swatchBorders == null) return;
            // Reverse-lookup the active swatch from the toolbar's color so external
            // changes are reflected.
            int sel = FindSwatchIndexFor(toolbar.SelectedColor);
            if (sel >= 0) _activeSwatchIndex = sel;
            for (int i = 0; i < _swatchBorders.Length; i++)
            {
                bool active = i == _activeSwatchIndex;
                var brt = _swatchBorders[i].rectTransform;
                brt.localScale = active ? new Vector3(1.25f, 1.25f, 1f) : Vector3.one;
                // Moving the enlarged swatch to the last sibling draws it above its neighbours, so
                // its 1.25 scale is not covered by them.
                if (active) brt.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Compares red, green and blue with Mathf.Approximately and ignores alpha. If two palette
        /// entries share a colour, the first one wins. Returns -1 when nothing matches.
        /// </summary>
        private static int FindSwatchIndexFor(Color c)
        {
            var palette = Palette.Brush.All;
            for (int i = 0; i < palette.Length; i++)
            {
                var (_, pc) = palette[i];
                if (Mathf.Approximately(pc.r, c.r) && Mathf.Approximately(pc.g, c.g) && Mathf.Approximately(pc.b, c.b)) return i;
            }
            return -1;
        }


        /// <summary>
        /// Builds and runs the Frame Deets quiz for frameId. It does nothing when the id is empty
        /// or the frame has no bank data.
        /// </summary>
        public void OpenFrameDeetsQuiz(string frameId, string singleStepId = null)
        {
            if (string.IsNullOrEmpty(frameId)) return;
            var fd = BankManager.Instance?.Frames.Get(frameId);
            if (fd == null) return;
            var reg = StoryRegistry.Instance;
            var lang = reg?.GetLanguageBankForElement(frameId);
            // The caption default falls back to an empty string when the frame has no effective
            // text, so the text step never starts from null.
            string currentText = LanguageBankHelper.GetEffectiveText(lang, reg?.GetElementTextId(frameId)) ?? "";

            // Answers are looked up by the English option strings in Options, not by the
            // translated OptionLabels. An answer that is not a key in these maps is skipped on
            // confirm.
            var animationLabelToValue = new Dictionary<string, string>
            {
                { "Left to right", "ltr" },
                { "Right to left", "rtl" },
                { "Top to bottom", "ttb" },
                { "Bottom to top", "btt" },
                { "Center fade", "center" },
            };
            // The speed values are stored as strings and parsed on confirm before going through
            // FrameData.SpeedFor.
            var slideSpeedLabelToValue = new Dictionary<string, string>
            {
                { "Quick", "2000" },
                { "Medium", "1250" },
                { "Slow", "400" },
            };

            var animationStep = new QuizStep
            {
                Id = "animation",
                Prompt = Loc.T("This image animates in..."),
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Options = new[] { "Left to right", "Right to left", "Top to bottom", "Bottom to top", "Center fade" },
                OptionLabels = new[] { Loc.T("Left to right"), Loc.T("Right to left"), Loc.T("Top to bottom"), Loc.T("Bottom to top"), Loc.T("Center fade") },
            };
            var slideSpeedStep = new QuizStep
            {
                Id = "slide_speed",
                Prompt = Loc.T("How fast?"),
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Options = new[] { "Quick", "Medium", "Slow" },
                OptionLabels = new[] { Loc.T("Quick"), Loc.T("Medium"), Loc.T("Slow") },
            };
            var captionStep = new QuizStep
            {
                Id = "caption",
                Prompt = Loc.T("What do we see in this frame?"),
                InputType = QuizInputType.Text,
                DisplayMode = QuizDisplayMode.Accordion,
                CompactInput = false,
                Placeholder = Loc.T("Describe what we see in this frame."),
                DefaultValue = currentText,
            };

            // A full run asks caption, then animation, then slide speed.
            var allSteps = new List<QuizStep> { captionStep, animationStep, slideSpeedStep };
            List<QuizStep> stepsToRun;
            if (singleStepId == null)
            {
                stepsToRun = allSteps;
            }
            else if (singleStepId == "animation" || singleStepId == "slide_speed" || singleStepId == "caption")
            {
                // A known single id runs only that step. Any other id, including an empty string,
                // logs a warning and opens no quiz.
                stepsToRun = allSteps.FindAll(s => s.Id == singleStepId);
            }
            else
            {
                Debug.LogWarning($"[LayoutMakerViewMode] OpenFrameDeetsQuiz: unknown singleStepId '{singleStepId}'");
                return;
            }

            var def = new QuizDefinition
            {
                Title = Loc.T("Frame Deets"),
                AccentColor = Palette.GetElementColor(ElementType.Frame),
                FillColor = Palette.OffWhite,
                Steps = stepsToRun,
            };

            QuizRunner.Instance.Run(def,
                onConfirm: answers =>
                {
                    // The frame data is fetched again by id, because the frame may have been
                    // changed or removed while the quiz was open. If it is gone, nothing is
                    // written.
                    var fdNow = BankManager.Instance?.Frames.Get(frameId);
                    if (fdNow == null) return;
                    if (answers.TryGetValue("animation", out var animLabel) &&
                        animationLabelToValue.TryGetValue(animLabel, out var animVal))
                    {
                        if (animVal == "center")
                        {
                            // Center has no direction: the image fades in place.
                            fdNow.SetEntryOffset(0f);
                        }
                        else
                        {
                            // For example, after Center fade sets the offset to 0, picking "Left
                            // to right" sets the angle and then restores an offset of 1. A
                            // non-zero offset is left as it is.
                            fdNow.SetEntryAngle(FrameData.AngleFor(animVal));
                            // A direction needs a distance to slide: restore one while the offset is still zero.
                            if (fdNow.EntryOffset() <= 0.001f) fdNow.SetEntryOffset(1f);
                        }
                    }
                    if (answers.TryGetValue("slide_speed", out var slideLabel) &&
                        slideSpeedLabelToValue.TryGetValue(slideLabel, out var slideVal))
                    {
                        // InvariantCulture keeps the parse independent of the device's
                        // decimal-separator setting.
                        fdNow.SetEntrySpeed(FrameData.SpeedFor(float.Parse(slideVal, System.Globalization.CultureInfo.InvariantCulture)));
                    }
                    if (answers.TryGetValue("caption", out var cap))
                    {
                        // The caption is written to every supported language, so every translation
                        // of this frame's text becomes the same new text. It is stored only when
                        // EnsureElementTextId gives back a non-empty id.
                        string newText = cap ?? "";
                        string textId = StoryRegistry.Instance?.EnsureElementTextId(frameId);
                        if (!string.IsNullOrEmpty(textId))
                        {
                            var bank = BankManager.Instance;
                            if (bank != null) foreach (var l in bank.SupportedLanguages) LanguageBankHelper.UpdateText(textId, l, newText);
                            MiroRo.Data.Banks.BankManagerBehaviour.Instance?.ScheduleSave();
                        }
                    }
                    // The frame update, ShareArrival and the change notification run on every
                    // confirm, even when no answer changed anything.
                    BankManager.Instance.Frames.Update(fdNow);
                    FrameNaming.ShareArrival(frameId);
                    StoryRegistry.Instance?.NotifyChanged();
                },
                onCancel: () => { },
                kind: QuizKind.FrameDeets,
                elementId: frameId,
                singleStepId: singleStepId,
                storedAnswers: null,
                persistentValues: null);
        }



        /// <summary>
        /// Cancels any running quiz before the frame leaves the registry, then takes the same
        /// refresh steps as the other removals. The registry is also marked dirty.
        /// </summary>
        private void DeleteFrame(string frameId)
        {
            var reg = StoryRegistry.Instance;
            if (reg == null || string.IsNullOrEmpty(frameId)) return;
            Data.Undo.UndoSystem.Instance?.Checkpoint("delete a picture");
            QuizRunner.Instance?.Cancel();
            reg.RemoveElement(frameId);
            reg.MarkDirty();
            CardManager.Instance?.RebuildVisuals();
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
            RebuildPathFromNav();
            RefreshViewport();
            RefreshLayoutMakerContent(true);
            Analytics.PulseLedger.Note("delete a picture from the page");
        }

        // Bubble tap dispatch. Ignored while a quiz is running so a tap on the dim overlay
        // doesn't trigger a second quiz.
        private void HandleBubbleTapped(string elementId)
        {
            // An empty id, a missing element or a running quiz ends the tap with nothing changed.
            if (string.IsNullOrEmpty(elementId)) return;
            if (QuizRunner.Instance != null && QuizRunner.Instance.IsActive) return;
            var reg = StoryRegistry.Instance;
            var el = reg?.GetElement(elementId);
            if (el == null) return;
            // The element is selected before dispatch, so the selection follows the tap even for
            // types that open no quiz.
            PickElement(elementId);
            switch (el.elementType)
            {
                // Tapping a frame quad opens that frame's caption step directly.
                case ElementType.Frame:
                    OpenFrameDeetsQuiz(elementId, "caption");
                    break;
                case ElementType.Dialogue:
                    OpenDialogueTextQuiz(elementId);
                    break;
                case ElementType.ChoiceCase:
                    // A choice case with a fork id first navigates to its branch, then opens the
                    // text quiz; without a fork id only the quiz opens.
                    if (!string.IsNullOrEmpty(el.forkId)) NavigateToCaseBranch(el);
                    OpenChoiceTextQuiz(elementId);
                    break;
            }
        }


        /// <summary>
        /// "What is being said?" - a textarea with a line budget and a thought checkbox,
        /// pre-filled with the element's existing text. A bubble with no speaker yet also asks
        /// which character says it and, for a new character, the colour of their nametag.
        /// </summary>
        public void OpenDialogueTextQuiz(string dialogueId)
        {
            if (string.IsNullOrEmpty(dialogueId)) return;
            var dd = BankManager.Instance?.Dialogues.Get(dialogueId);
            if (dd == null || string.IsNullOrEmpty(dd.text_id)) return;
            var bm = BankManager.Instance;
            // The first supported language is treated as the source, and the current text and
            // character are read from it.
            string sourceLang = bm.SupportedLanguages[0];
            var line = bm.GetLanguageBank(sourceLang)?.Get(dd.text_id);
            var currentText = line?.text ?? "";
            // The element counts as uncast when its line is missing or its character is blank or
            // only whitespace. Only then are the character and colour steps added.
            bool uncast = string.IsNullOrWhiteSpace(line?.character);

            var steps = new List<QuizStep>
            {
                // Prefilled with the element's existing text, with a live line budget.
                new QuizStep
                {
                    Id = "line",
                    Prompt = Loc.T("What is being said?"),
                    InputType = QuizInputType.Text,
                    DisplayMode = QuizDisplayMode.Accordion,
                    DefaultValue = currentText,
                    CheckboxId = "thought",
                    CheckboxLabel = Loc.T("thought"),
                    ShowLineBudget = true,
                },
            };

            var def = new QuizDefinition
            {
                Title = Loc.T("Dialogue"),
                AccentColor = Palette.GetElementColor(ElementType.Dialogue),
                FillColor = Palette.OffWhite,
                Steps = steps,
            };
            if (uncast)
            {
                def.Steps.Add(new QuizStep
                {
                    Id = "character",
                    Prompt = Loc.T("Which character says it?"),
                    InputType = QuizInputType.Text,
                    DisplayMode = QuizDisplayMode.Accordion,
                    CompactInput = true,
                    SuggestCharacters = true,
                });
                def.Steps.Add(new QuizStep
                {
                    Id = "charColor",
                    Prompt = Loc.T("This is a new character. What color is their nametag?"),
                    InputType = QuizInputType.Color,
                    DisplayMode = QuizDisplayMode.Accordion,
                    Condition = answers =>
                    {
                        // The colour step appears only when the trimmed character name has no
                        // colour yet. A missing answer is checked as an empty name.
                        string name = answers.TryGetValue("character", out var c) ? (c ?? "").Trim() : "";
                        return MiroRo.Data.Banks.LanguageBankHelper.CharacterHasNoColor(name);
                    },
                });
            }
            // The thought checkbox starts checked only when the bubble type is exactly "thought";
            // it is passed to the runner as a stored answer.
            var persist = new Dictionary<string, string> { ["thought"] = (dd.bubble_type == "thought") ? "true" : "false" };

            QuizRunner.Instance.Run(def,
                onConfirm: _ => { },
                onCancel: () => { },
                kind: QuizKind.DialogueText, elementId: dialogueId, singleStepId: null,
                storedAnswers: persist, persistentValues: null);
        }

        /// <summary>
        /// Character-name step for a dialogue element: the name prefilled with the element's
        /// current character, with character suggestions, and a colour step for a character
        /// that has none yet.
        /// </summary>
        public void OpenDialogueCharacterQuiz(string dialogueId)
        {
            if (string.IsNullOrEmpty(dialogueId)) return;
            var dd = BankManager.Instance?.Dialogues.Get(dialogueId);
            if (dd == null || string.IsNullOrEmpty(dd.text_id)) return;
            var bm = BankManager.Instance;
            string sourceLang = bm.SupportedLanguages[0];
            var bank = bm.GetLanguageBank(sourceLang);
            var ld = bank?.Get(dd.text_id);
            // The name step starts from the current character in the source language, or from an
            // empty string when there is none.
            string current = ld?.character ?? "";

            var characterStep = new QuizStep
            {
                Id = "character",
                Prompt = Loc.T("Which character says it?"),
                InputType = QuizInputType.Text,
                DisplayMode = QuizDisplayMode.Accordion,
                CompactInput = true,
                DefaultValue = current,
                SuggestCharacters = true,
            };
            // Colour is asked only for a character that has none yet.
            var colorStep = new QuizStep
            {
                Id = "charColor",
                Prompt = Loc.T("Their color is"),
                InputType = QuizInputType.Color,
                DisplayMode = QuizDisplayMode.Accordion,
                CompactInput = true,
            };
            // The colour step is always part of the definition; this condition decides from the
            // trimmed name answer whether it is shown.
            colorStep.Condition = answers =>
            {
                string name = answers.TryGetValue("character", out var c) ? (c ?? "").Trim() : "";
                return MiroRo.Data.Banks.LanguageBankHelper.CharacterHasNoColor(name);
            };

            var rdef = new QuizDefinition
            {
                Title = Loc.T("Character"),
                AccentColor = Palette.GetElementColor(ElementType.Dialogue),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep> { characterStep, colorStep },
            };
            QuizRunner.Instance.Run(rdef,
                onConfirm: _ => { },
                onCancel: () => { },
                kind: QuizKind.DialogueCharacter, elementId: dialogueId, singleStepId: null,
                storedAnswers: null, persistentValues: null);
        }
    }
}
