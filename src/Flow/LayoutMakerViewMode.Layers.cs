/*
 * Composes the layered mockup of the current sheet and the three text plates that caption it.
 * RefreshLayoutMakerContent keeps one layer per segment element up to the reached one. Layers past
 * that point are handed to Retire, and one that returns is revived at its current fade. Per-frame
 * ticks move the shared _layerFade values and the retiring list toward their targets, and
 * UpdateLayoutMakerOpacity turns those values into visibility. For the plates, RefreshWords
 * decides each text through Say, and TickWords fades the old text out before swapping in the new
 * one. Element art is taken only from ImageCache, so nothing is loaded here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using MiroRo.Core;
using TMPro;
using UnityEngine.UI;
using UnityEngine;
using MiroRo.LayoutMaker;
using MiroRo.Data;
using MiroRo.Data.Banks;

namespace MiroRo.Flow
{
    public partial class LayoutMakerViewMode : MonoBehaviour
    {
        /// <summary>
        /// Adds a child named "Words" to the host, stretched to its rect and inset by padX on the
        /// sides and padY at top and bottom. The text auto-sizes between minSize and size, wraps,
        /// and lets clicks pass through. When FontConfig has no asset, TMP's default font stays in
        /// place.
        /// </summary>
        private static TextMeshProUGUI Words_Label(GameObject host, float size,
                                                   float minSize, Color ink,
                                                   TextAlignmentOptions align,
                                                   float padX, float padY)
        {
            var go = new GameObject("Words");
            go.transform.SetParent(host.transform, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(padX, padY);
            rt.offsetMax = new Vector2(-padX, -padY);
            var t = go.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetTMPFontAsset();
            if (font != null) t.font = font;
            t.fontSize = size;
            t.enableAutoSizing = true;
            t.fontSizeMin = minSize;
            t.fontSizeMax = size;
            t.color = ink;
            t.alignment = align;
            t.enableWordWrapping = true;
            t.raycastTarget = false;
            return t;
        }

        // Rewrite whichever of the three words this view owns. A null text
        // puts the plate away.
        private void RefreshWords()
        {
            // With the embedded sheet strip open, the plates follow the timeline's selection
            // rather than the view's own selected element.
            string id = (_embedded && _sheetStripOpen && _timeline != null)
                ? _timeline.SelectedId
                : SelectedElementId;
            // Each plate is told independently, so one can fade out while another changes text.
            Say(_overheadLabel, OverheadLabelFor(id));
            Say(_announce, AnnouncementFor(id));
            Say(_prompt, PromptFor(id));
        }

        // What this element says, in prose — its action, sound, or the case a
        // fork took.
        private static string AnnouncementFor(string elementId)
        {
            // A missing registry or unknown id leaves el null, and all three plates then go quiet.
            var reg = StoryRegistry.Instance;
            var el = reg?.GetElement(elementId);
            if (el == null) return null;
            switch (el.elementType)
            {
                case ElementType.Action:
                    return ActionReading(elementId);
                case ElementType.Sound:
                    // A sound with authored art speaks through its picture.
                    return HasElementArt(ArtKind.Sound, elementId)
                        ? null
                        : SoundReading(elementId);
                // A choice says nothing here; PromptFor supplies its question text on the prompt
                // plate.
                case ElementType.Choice:
                    return null;
                case ElementType.Risk:
                    string riskChosen = ChosenCaseOf(el);
                    // An undecided fork (no branch recorded) returns null, so the plate fades away
                    // rather than showing an empty heading.
                    if (!string.IsNullOrEmpty(riskChosen)) return Loc.T("Random outcome:", null) + "\n" + SheetGraph.CaseLabel(reg, riskChosen);
                    return null;
                case ElementType.Evaluate:
                    string evalChosen = ChosenCaseOf(el);
                    if (!string.IsNullOrEmpty(evalChosen)) return Loc.T("Evaluate:", null) + "\n" + SheetGraph.CaseLabel(reg, evalChosen);
                    return null;
                default:
                    return null;
            }
        }

        // The element's own prompt text from its bank: risk / evaluate / choice.
        // Null for anything that doesn't ask a question.
        private static string PromptFor(string elementId)
        {
            var el = StoryRegistry.Instance?.GetElement(elementId);
            if (el == null) return null;
            // Only risk, evaluate and choice elements have a bank entry with a prompt id; every
            // other type falls through to null.
            string promptId =
                el.elementType == ElementType.Risk
                    ? BankManager.Instance?.Risks.Get(elementId)?.prompt_text_id
                : el.elementType == ElementType.Evaluate
                    ? BankManager.Instance?.Evaluates.Get(elementId)?.prompt_text_id
                : el.elementType == ElementType.Choice
                    ? BankManager.Instance?.Choices.Get(elementId)?.prompt_text_id
                : null;
            if (string.IsNullOrEmpty(promptId)) return null;
            string text = LanguageBankHelper.GetEffectiveText(
                StoryRegistry.Instance?.GetLanguageBankData(promptId), promptId);
            // Text that is only whitespace counts as no prompt, which keeps Say from showing an
            // empty plate.
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        // The case the walk took at this fork. Null = undecided.
        private static string ChosenCaseOf(Element fork)
        {
            // Without a walk-mode instance the branch is -1 and the fork counts as undecided.
            // Example: branch 1 on a fork with three outgoing connections returns the second
            // connection's id.
            int branch = StoryWalkMode.Instance?.GetForkBranch(fork.id) ?? -1;
            if (branch < 0 || branch >= fork.outgoingConnections.Count) return null;
            return fork.outgoingConnections[branch];
        }

        // Whether this element has authored art of this kind.
        private static bool HasElementArt(ArtKind kind, string elementId)
        {
            // Only checks that a URI resolves for the selected language; it does not check that
            // the image is cached, unlike TryAddElementArt.
            return !string.IsNullOrEmpty(ElementArt.ResolveUri(
                kind, StoryRegistry.Instance?.SelectedLanguage, elementId));
        }

        // How a sound reads: what plays, and whether it fades.
        private static string SoundReading(string soundId)
        {
            var sound = BankManager.Instance?.Sounds.Get(soundId);
            if (sound == null) return Loc.T("(Nothing plays here yet.)", null);
            if (string.IsNullOrEmpty(sound.audio_id))
                return Loc.T("This sound doesn't have any audio yet.", null);
            // A positive fade_out wins over fade_in: a sound with both reads as "fades out".
            bool fadesOut = sound.fade_out > 0f || sound.audio_id == "music" || sound.audio_id == "sfx";
            // The ids "music" and "sfx" stand for every track of that kind, so they get a fixed
            // sentence and skip the audio lookup.
            if (sound.audio_id == "music") return Loc.T("All music fades out.", null);
            if (sound.audio_id == "sfx") return Loc.T("All sound effects fade out.", null);
            var audio = BankManager.Instance?.AudioManager.Get(sound.audio_id);
            // Example: an audio entry tagged music with description "Theme" and fade_in 0.5 reads
            // as The music "Theme" fades in.
            string kind = Loc.T(audio != null && audio.tag == "music" ? "music" : "sound effect", null);
            string name = audio != null && !string.IsNullOrWhiteSpace(audio.description)
                ? audio.description
                : Loc.T("(unnamed)", null);
            string verb = Loc.T(fadesOut ? "fades out" : sound.fade_in > 0f ? "fades in" : "plays", null);
            return Loc.F("The {0} \"{1}\" {2}.", new object[] { kind, name, verb });
        }

        // Hands a Words surface its next text. This only decides WHAT it says
        // and WHEN the label shows.
        private static void Say(Words w, string text)
        {
            // A Words without a rect has not been built yet and is ignored.
            if (w?.Rect == null) return;
            // Whitespace-only text is treated as silence, the same as null.
            w.Want = string.IsNullOrWhiteSpace(text) ? null : text;
            // Activating the plate is what lets TickWords run for it, because TickWords skips a
            // plate that is inactive and wants nothing.
            if (w.Want != null && !w.Rect.gameObject.activeSelf)
                w.Rect.gameObject.SetActive(true);
            // The AWAY half (removal) belongs to the fade that's running, not to
            // whoever asked for silence.
        }

        // ── The plates' FADE ──
        // `Want` is what each plate should show; `Shown` is what the viewer is
        // currently reading. The text is only replaced once the ink has faded out.
        private static void TickWords(Words w, float step)
        {
            if (w?.Rect == null) return;
            // An inactive plate with nothing wanted is at rest and costs nothing per frame.
            if (w.Want == null && !w.Rect.gameObject.activeSelf) return; // at rest
            bool asked = w.Want != null;
            // The dim backing stays up for as long as any text is wanted, even while the words
            // themselves swap.
            w.DimAlpha = Mathf.MoveTowards(w.DimAlpha, asked ? 1f : 0f, step);
            // This is a string comparison, so identical text asked again does not trigger a fade.
            bool changing = w.Want != w.Shown;
            // Ink rises only when the wanted text is the one already shown; otherwise it drains
            // toward zero first.
            w.InkAlpha = Mathf.MoveTowards(w.InkAlpha, (asked && !changing) ? 1f : 0f, step);
            // Once the ink reaches zero the swap happens. Example: going from text A to text B at
            // a step of about 0.069 takes roughly 15 frames out and 15 frames back in.
            if (asked && changing && w.InkAlpha <= 0f)
            {
                w.Shown = w.Want;            // behind the plate — nobody's reading yet
                if (w.Label != null) w.Label.text = w.Shown;
                // Fitted lets the owner resize the plate to the new words, for example via
                // FitPlate, before they become visible.
                w.Fitted?.Invoke();
            }
            if (w.Dim != null) w.Dim.alpha = w.DimAlpha;
            if (w.Ink != null) w.Ink.alpha = w.InkAlpha;
            // Only when both alphas reach zero with nothing asked is the plate hidden and Shown
            // cleared. The next text therefore fades in fresh instead of being treated as
            // unchanged.
            if (!asked && w.DimAlpha <= 0f && w.InkAlpha <= 0f)
            {
                w.Shown = null;
                w.Rect.gameObject.SetActive(false);
            }
        }

        private void TickWordSurfaces()
        {
            // While the view is inactive the plates freeze at their current alphas.
            if (!IsActive) return;
            // The step is a fraction of a full fade per frame. It uses unscaled time, so fades
            // still move while timeScale is 0. With FADE_S = 0.24 at 60 fps, each frame moves
            // alpha by about 0.069, so a full fade takes 15 frames.
            float step = Time.unscaledDeltaTime / FADE_S;
            // All three plates share one step, so they fade in step with each other.
            TickWords(_overheadLabel, step);
            TickWords(_announce, step);
            TickWords(_prompt, step);
        }

        // Only a description has an overhead label.
        private static string OverheadLabelFor(string momentId)
            => StoryRegistry.Instance?.GetElement(momentId)?.elementType
               == ElementType.Description
                   ? DescriptionOverheadLabel(momentId) : null;

        // The nameplate sizes its width to its words, never wider than the page.
        private static void FitPlate(Words w)
        {
            if (w?.Plate == null || w.Label == null || w.Rect == null) return;
            float page = w.Rect.rect.width;
            if (page < 1f) return;
            // Wrapping width is the page less padding on both sides, never below 1. Example: page
            // 800 and PlatePad 20 give a max of 760; text preferring 300 yields a plate 340 wide.
            // The width is clamped to the page, and the height always stays PlateH.
            float max = Mathf.Max(1f, page - w.PlatePad * 2f);
            float width = Mathf.Clamp(
                w.Label.GetPreferredValues(w.Label.text, max, 0f).x + w.PlatePad * 2f,
                0f, page);
            w.Plate.sizeDelta = new Vector2(width, w.PlateH);
        }

        // The overhead nameplate's words = the description's effective text.
        private static string DescriptionOverheadLabel(string descriptionId)
        {
            var reg = StoryRegistry.Instance;
            var lang = reg?.GetLanguageBankForElement(descriptionId);
            string bankId = reg?.GetElementTextId(descriptionId);
            string body = LanguageBankHelper.GetEffectiveText(lang, bankId);
            if (!string.IsNullOrWhiteSpace(body)) return body;
            // A description with no effective text still gets a plate, with a placeholder line.
            return Loc.T("(Nothing written here yet.)", null);
        }

        // How an action reads: its announcement when it has one, otherwise what
        // it does to its variable.
        private static string ActionReading(string actionId)
        {
            // The order of checks matters: a missing action, then an authored announcement, then a
            // sentence built from the variable and the active operation.
            var action = BankManager.Instance?.Actions.Get(actionId);
            if (action == null) return Loc.T("(Nothing happens here yet.)", null);
            if (action.announced && !string.IsNullOrWhiteSpace(action.announcement))
                return action.announcement;
            var variable = string.IsNullOrEmpty(action.@global)
                ? null
                : BankManager.Instance?.Globals.Get(action.@global);
            string subject = variable != null && !string.IsNullOrWhiteSpace(variable.description)
                ? variable.description
                : Loc.T("something", null);
            var op = GetActiveActionOp(actionId);
            // Without both a resolvable variable and an active operation, only the generic
            // sentence can be formed.
            if (variable == null || op == null)
                return Loc.F("This changes {0}.", new object[] { subject });

            if (variable.type == GlobalType.Switch)
            {
                // Switches read as on, off or flip; any other value falls back to "changes".
                string verb = Loc.T(op.@operator == "flip" ? "flips"
                    : op.value == "true" ? "turns on"
                    : op.value == "false" ? "turns off"
                    : "changes", null);
                return Loc.F("{0} {1}.", new object[] { subject, verb });
            }
            if (variable.type == GlobalType.Word)
            {
                return Loc.F("{0} becomes {1}.", new object[]
                {
                    subject,
                    string.IsNullOrEmpty(op.value) ? Loc.T("nothing yet", null) : op.value
                });
            }

            // Numeric operators map to a verb, the three divide variants read alike, and any other
            // operator reads as "becomes". Example: increase with value 3 on a variable described
            // as Coins reads "Coins increases by 3."
            string change;
            switch (op.@operator)
            {
                case "increase": change = "increases by"; break;
                case "decrease": change = "decreases by"; break;
                case "multiply": change = "multiplies by"; break;
                case "divideCeil":
                case "divideFloor":
                case "divideExact": change = "divides by"; break;
                default: change = "becomes"; break;
            }
            string amount;
            // A literal value is shown as is. When is_global is set, the value is another global's
            // id, and its description is shown, falling back to the raw id.
            if (!op.is_global || string.IsNullOrEmpty(op.value))
                amount = string.IsNullOrEmpty(op.value) ? Loc.T("nothing yet", null) : op.value;
            else
                amount = BankManager.Instance?.Globals.Get(op.value)?.description ?? op.value;
            return Loc.F("{0} {1} {2}.", new object[] { subject, Loc.T(change, null), amount });
        }

        /// <summary>
        /// Lasting types stay on screen once reached; every other type shows only while it is the
        /// reached element.
        /// </summary>
        private static bool Lasts(ElementType type)
            => type == ElementType.Frame || type == ElementType.Dialogue
               || type == ElementType.Sound;

        // Opacity → layer visibility. Lasting layers (frames, dialogue, sounds)
        // stay, each at its own fade; every other layer shows only while it is
        // the reached element, with the chosen gate's bubble glowing.
        private void UpdateLayoutMakerOpacity()
        {
            var reached = ReachedEntry;
            // With nothing reached, the layers keep their current state.
            if (reached == null) return;
            string reachedId = reached.elementId;
            foreach (var layer in _layers)
            {
                if (layer == null) continue;
                float fade = FadeOf(layer.ElementId);
                if (!Lasts(layer.ElementType))
                {
                    bool isReached = layer.ElementId == reachedId;
                    layer.gameObject.SetActive(isReached);
                    if (!isReached)
                    {
                        // Resetting the fade to 0 makes the layer fade in from nothing the next
                        // time it becomes the reached element, since TickLayerFades raises only
                        // active layers.
                        _layerFade[layer.ElementId] = 0f;
                        continue;
                    }
                    layer.SetOpacity(FadeOf(layer.ElementId));
                    // A negative chosenGate (no gate chosen) clamps to 0, so the first bubble
                    // glows.
                    int gate = Mathf.Max(0, reached.chosenGate);
                    var bubbles = layer.Bubbles;
                    for (int i = 0; i < bubbles.Count; i++)
                        bubbles[i].SetGlow(i == gate);
                }
                else
                {
                    layer.SetOpacity(fade);
                    if (layer.ElementType == ElementType.Frame)
                        layer.SetSketchInteractive(layer.ElementId == SelectedElementId);
                }
            }
        }

        // Element type → color, from Palette.
        private Color GetTypeColor(ElementType type) =>
            Palette.GetElementColor(type);

        // Builds (or tops up) the layers for the current sheet's segment, up to
        // and including the reached element. Layers past it retire with a fade;
        // a retiring layer that comes back is revived at its current fade.
        private void RefreshLayoutMakerContent(bool rebuildAll = true)
        {
            // The segment is read before the registry check, so an empty registry still skips
            // every change below.
            var segment = GetCurrentSheetSegment();
            if (StoryRegistry.Instance == null) return;

            if (rebuildAll)
            {
                // The ids on screen before the clear are remembered, so layers rebuilt below can
                // start fully shown instead of flashing in.
                _wasShowing.Clear();
                foreach (var layer in _layers)
                    if (layer != null) _wasShowing.Add(layer.ElementId);
                ClearLayoutMakerContent();
            }

            int reachIdx = segment.FindIndex(e => e.elementId == ReachedEntry?.elementId);
            // When the reached element is not in the segment, the whole segment is shown. An empty
            // segment gives -1, so nothing is visible and every layer retires.
            int lastVisible = reachIdx >= 0 ? reachIdx : segment.Count - 1;
            EnsureBubbleOverlay();

            var visible = new HashSet<string>();
            for (int i = 0; i <= lastVisible; i++)
                visible.Add(segment[i].elementId);
            // Walking backward keeps RemoveAt from skipping the entry that slides into the freed
            // slot.
            for (int i = _layers.Count - 1; i >= 0; i--)
            {
                if (!visible.Contains(_layers[i].ElementId))
                {
                    Retire(_layers[i]);
                    _layers.RemoveAt(i);
                }
            }

            var font = GetKleeFont() ?? GetFederoFont();
            var sprite = LayoutMakerDialogueBubble.GetOrCreateRoundedRectSprite();
            for (int i = 0; i <= lastVisible; i++)
            {
                var entry = segment[i];
                // Layers that already exist are kept as they are, which makes a call with
                // rebuildAll false a top-up.
                if (_layers.Exists(l => l != null && l.ElementId == entry.elementId)) continue;

                int retiringIdx = _retiring.FindIndex(r => r.Item1 != null && r.Item1.ElementId == entry.elementId);
                // A layer that is still fading out is reused at its current fade, so it turns
                // around and fades back in without a rebuild.
                if (retiringIdx >= 0)
                {
                    var (revived, fade) = _retiring[retiringIdx];
                    _retiring.RemoveAt(retiringIdx);
                    _layerFade[entry.elementId] = fade;
                    _layers.Add(revived);
                    continue;
                }

                var created = LayoutMakerLayer.Create(_viewportRect, entry.elementId, entry.elementType);
                // Types with no case here, such as actions and forks, get an empty layer; their
                // content is the plates' words and the visibility rules.
                switch (entry.elementType)
                {
                    case ElementType.Frame:
                        PopulateFrameLayer(created, entry.elementId, font, sprite);
                        break;
                    case ElementType.Dialogue:
                        PopulateDialogueLayer(created, entry.elementId, font, sprite);
                        break;
                    case ElementType.Choice:
                        PopulateChoiceLayer(created, entry.elementId, font, sprite);
                        break;
                    case ElementType.Sound:
                        PopulateSoundLayer(created, entry.elementId);
                        break;
                }
                // A full rebuild keeps what was already on screen fully shown.
                _layerFade[entry.elementId] = rebuildAll && _wasShowing.Contains(entry.elementId) ? 1f : 0f;
                _layers.Add(created);
            }

            // Layers are kept in segment order; PictureUnder relies on this order when it scans
            // from the end.
            _layers.Sort((a, b) =>
                segment.FindIndex(e => e.elementId == a.ElementId)
                    .CompareTo(segment.FindIndex(e => e.elementId == b.ElementId)));
            ApplyFrameLayerOrder();
            _displayedSheetId = CurrentSheetId;
            // The sheet and index recorded here are what the view last composed.
            _displayedSelectedIndex = _reachIndex;
            TraceComposition(segment, reachIdx, lastVisible);
            UpdateLayoutMakerOpacity();
        }

        // Logs what the mockup is composed of, only when it changes.
        private void TraceComposition(List<PathEntry> segment, int reachIdx, int lastVisible)
        {
            var showing = new List<string>();
            foreach (var layer in _layers)
                if (layer != null) showing.Add(layer.ElementId);

            // Every field goes into one string, so any change in reach, selection, route or layers
            // produces a new trace.
            string reached = ReachedEntry?.elementId ?? "<none>";
            var reg = StoryRegistry.Instance;
            var order = new List<string>();
            for (int i = 0; i < segment.Count; i++)
            {
                string id = segment[i].elementId;
                var el = reg?.GetElement(id);
                if (el != null && el.IsRider)
                    id = id + "@" + (string.IsNullOrEmpty(el.anchorId) ? "?" : el.anchorId);
                order.Add(i == lastVisible ? id + "<" : id);
            }

            string trace = string.Format("[Mockup] reached={0} reachIdx={1} ", reached, reachIdx)
                + string.Format("sel={0} lastVisible={1} ", _selectedIndex, lastVisible)
                + string.Format("route={0}/{1}", _routeIndex + 1, _routes.Count)
                + (CurrentRoute != null ? " key=" + CurrentRoute.Key : "")
                + "\n  order: " + string.Join(" ", order)
                + "\n  showing: " + (showing.Count == 0 ? "<nothing>" : string.Join(" ", showing));
            if (reachIdx < 0 && !string.IsNullOrEmpty(ReachedEntry?.elementId))
                trace += "\n  !! reached '" + reached + "' is NOT in this sheet's order — falling back to showing the whole segment.";
            if (segment.Count == 0)
                trace += "\n  !! segment is EMPTY (selection is off the path) — everything retires.";

            // Logging only a trace that differs from the previous one keeps repeated refreshes out
            // of the log.
            if (trace == _lastCompositionTrace) return;
            _lastCompositionTrace = trace;
            Debug.Log(trace);
        }

        private float FadeOf(string elementId)
            => _layerFade.TryGetValue(elementId, out float fade) ? fade : 1f;

        private void ShowSwatches(bool on)
        {
            // The host is touched only when its state actually differs from the one wanted.
            if (_swatchHostRT != null && _swatchHostRT.gameObject.activeSelf != on)
                _swatchHostRT.gameObject.SetActive(on);
        }

        // Moves a layer to the retiring list, where it fades out and is destroyed.
        private void Retire(LayoutMakerLayer layer)
        {
            if (layer == null) return;
            // The current fade goes with the layer, so fading out starts from wherever it was, and
            // a revive can resume from that value.
            _retiring.Add((layer, FadeOf(layer.ElementId)));
            _layerFade.Remove(layer.ElementId);
            // A retiring frame can no longer be sketched on while it fades.
            layer.SetSketchInteractive(false);
        }

        private void TickLayerFades()
        {
            if (!IsActive) return;
            float step = Time.unscaledDeltaTime / FADE_S;

            bool changed = false;
            foreach (var layer in _layers)
            {
                // Hidden layers, which are non-lasting layers that are not reached, are not
                // advanced; their fade stays at 0 until they are reached again.
                if (layer == null || !layer.gameObject.activeSelf) continue;
                float fade = FadeOf(layer.ElementId);
                if (fade >= 1f) continue;
                _layerFade[layer.ElementId] = Mathf.MoveTowards(fade, 1f, step);
                changed = true;
            }
            // Opacity is reapplied only in frames where some fade moved.
            if (changed) UpdateLayoutMakerOpacity();

            for (int i = _retiring.Count - 1; i >= 0; i--)
            {
                var (retiring, fade) = _retiring[i];
                fade = Mathf.MoveTowards(fade, 0f, step);
                // Entries whose layer was already destroyed are dropped; layers that are fully
                // faded have their content cleared and their object destroyed.
                if (retiring == null || fade <= 0f)
                {
                    if (retiring != null)
                    {
                        retiring.ClearContent();
                        Destroy(retiring.gameObject);
                    }
                    _retiring.RemoveAt(i);
                }
                else
                {
                    retiring.SetOpacity(fade);
                    // The tuple is a value, so the updated fade has to be written back into the
                    // list.
                    _retiring[i] = (retiring, fade);
                }
            }
        }

        // The overlay over the viewport, with a transparent picker behind
        // everything else on it.
        private void EnsureBubbleOverlay()
        {
            // The overlay is built once and reused on later refreshes.
            if (_bubbleOverlay != null) return;

            var go = new GameObject("BubbleOverlay");
            go.transform.SetParent(_viewportRect, false);
            _bubbleOverlay = go.AddComponent<RectTransform>();
            _bubbleOverlay.anchorMin = Vector2.zero;
            _bubbleOverlay.anchorMax = Vector2.one;
            _bubbleOverlay.offsetMin = Vector2.zero;
            _bubbleOverlay.offsetMax = Vector2.zero;

            var pickerGo = new GameObject("PicturePicker");
            pickerGo.transform.SetParent(go.transform, false);
            var pickerRT = pickerGo.AddComponent<RectTransform>();
            pickerRT.anchorMin = Vector2.zero;
            pickerRT.anchorMax = Vector2.one;
            pickerRT.offsetMin = Vector2.zero;
            pickerRT.offsetMax = Vector2.zero;
            pickerGo.AddComponent<CanvasRenderer>();
            // The picker is transparent but still a raycast target, so it catches pointer events
            // on empty parts of the viewport.
            Graphic picker = pickerGo.AddComponent<PicturePicker>();
            picker.color = Palette.Transparent;
            picker.raycastTarget = true;
            // Placing it first puts it behind every later child of the overlay.
            pickerGo.transform.SetAsFirstSibling();
        }

        // The topmost visible frame (other than the selected one) under a screen
        // point, or null.
        public string PictureUnder(Vector2 screenPoint, Camera eventCamera)
        {
            string selected = SelectedElementId;
            // Scans from the end of the segment-ordered list, so later elements win where frames
            // overlap. Hidden layers, non-frames and the selected frame are skipped.
            for (int i = _layers.Count - 1; i >= 0; i--)
            {
                var layer = _layers[i];
                if (layer == null || !layer.gameObject.activeSelf) continue;
                if (layer.ElementType != ElementType.Frame || layer.ElementId == selected) continue;
                if (layer.SketchCanvas != null && layer.SketchCanvas.QuadContains(screenPoint, eventCamera))
                    return layer.ElementId;
            }
            return null;
        }

        private void PopulateDialogueLayer(LayoutMakerLayer layer, string elementId, TMP_FontAsset font, Sprite sprite)
        {
            var reg = StoryRegistry.Instance;
            var lang = reg.GetLanguageBankForElement(elementId);
            // An element without a language bank gets no bubble, and the layer stays empty.
            if (lang == null) return;

            string textId = reg.GetElementTextId(elementId);
            string text = LanguageBankHelper.GetEffectiveText(lang, textId);
            var (x, y, width) = LanguageBankHelper.GetEffectivePosition(lang);
            // Bank positions are in 1920×1080 pixels, top-down.
            float normX = (x + width * 0.5f) / 1920f;
            float normY = 1f - y / 1080f;
            float normWidth = width / 1920f;
            string character = LanguageBankHelper.GetEffectiveCharacter(lang, textId);

            TextAlignmentOptions align;
            // A null or unrecognized align value centers the text.
            switch (lang.align ?? "center")
            {
                case "left": align = TextAlignmentOptions.Left; break;
                case "right": align = TextAlignmentOptions.Right; break;
                default: align = TextAlignmentOptions.Center; break;
            }

            // The art is added before the bubble. When art exists, the character name is not
            // passed to the bubble, and the bubble is told that art is present.
            bool hasArt = TryAddElementArt(layer, ArtKind.DialogueBubble, elementId);
            var bubble = LayoutMakerDialogueBubble.Create(_viewportRect, elementId, text,
                normX, normY, normWidth, font, sprite, OnBubbleDragEnd,
                false, null, false, hasArt ? null : character, align, hasArt);
            layer.AddBubble(bubble, null);
        }

        private void PopulateSoundLayer(LayoutMakerLayer layer, string elementId)
        {
            // A sound layer holds only its art; the reading itself is shown on the announcement
            // plate.
            TryAddElementArt(layer, ArtKind.Sound, elementId);
        }

        // Puts the element's cached art of this kind, if any, on the layer.
        private bool TryAddElementArt(LayoutMakerLayer layer, ArtKind kind, string elementId)
        {
            // Returns false, adding nothing, when there is no id, no URI for the selected
            // language, or no texture already in ImageCache.
            if (string.IsNullOrEmpty(elementId)) return false;
            string uri = ElementArt.ResolveUri(kind, StoryRegistry.Instance?.SelectedLanguage, elementId);
            if (string.IsNullOrEmpty(uri)) return false;
            var texture = ImageCache.Get(uri);
            if (texture == null) return false;

            var go = new GameObject("ElementArt_" + elementId);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var image = go.AddComponent<RawImage>();
            image.texture = texture;
            // A white tint shows the texture in its own colors, and turning off raycasts lets
            // clicks reach the bubbles and picker.
            image.color = Palette.TrueWhite;
            image.raycastTarget = false;
            layer.SetElementArt(image);
            return true;
        }
    }
}
