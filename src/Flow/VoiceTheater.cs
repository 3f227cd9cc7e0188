/*
 * Renders a story as a scrolling column of beats on a white page and lets the user move a
 * selection through it, flip fork cases, and jump between one speaker's lines across every route.
 * BuildWalk follows the story from its start along the cases stored in _caseChoice to fill _beats.
 * RenderStrip then builds one UI item per beat into _items at the same index. SnapToSelection,
 * FlickToSelection plus Tick, or the NavigateCrossfade coroutine move the strip so the selected
 * item sits 35% down the viewport. BuildLineOrder separately lists every reachable dialogue line
 * with the fork cases leading to it, for StepSpeakerLine and BoothLinePlace. StepSelection,
 * SelectIndex, Rebuild and a finished crossfade end in OnSelectionSettled, which syncs the booth
 * line and calls the owner, while the _flipping flag blocks navigation during a crossfade.
 */
using System.Collections;
using System.Collections.Generic;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.Flow
{
    using Input = UnityEngine.Input;

    /// <summary>Voice theater: a true-white page that walks the story from its beginning along the currently
    /// chosen fork cases and lays it out as a scrolling column of beats: prose rows, dialogue bubbles (speaker
    /// tag plus a play button when a recording exists), fork rows with ‹ › case arrows, and a closing line.
    /// The selected beat glides to the upper part of the page; the others stay dimmed.</summary>
    public class VoiceTheater : MonoBehaviour
    {
        /// <summary>
        /// The page is 540 by 960, centred 440 px left of the canvas centre. A 44 px inset on every
        /// side leaves a viewport of 452 by 872, and those two numbers are the fallbacks used when
        /// the viewport rect reports zero size.
        /// </summary>
        private const float PAGE_CX = -440f, PAGE_H = 960f, PAGE_W = 540f;
        private const float CONTENT_PAD = 44f, BEAT_GAP = 26f;
        private const float PROSE_FONT = 30f, BUBBLE_FONT = 30f, TAG_FONT = 20f, BUBBLE_PAD = 20f, TAG_H = 30f, ARROW_FONT = 44f;
        /// <summary>
        /// SCROLL_S is the selection glide length in seconds; WHEEL_STEP is how much accumulated
        /// mouse-wheel travel counts as one beat step.
        /// </summary>
        private const float SCROLL_S = 0.22f, WHEEL_STEP = 0.6f;
        /// <summary>
        /// Unselected items rest at alpha 0.72 and scale 1, the selected item at alpha 1 and scale
        /// 1.07; every snap and glide eases toward these two pairs.
        /// </summary>
        private const float UNSEL_ALPHA = 0.72f, SEL_SCALE = 1.07f;
        /// <summary>
        /// Items are 92% of the viewport width, and the selected item's top edge lands 35% of the
        /// viewport height below the viewport's top.
        /// </summary>
        private const float ITEM_W_FRAC = 0.92f, SEL_TOP_FRAC = 0.35f;
        private const float FLIP_OUT_S = 0.12f, NAV_S = 0.3f, SLIDE_PX = 44f;   // case-flip fade-out / re-seat timing and slide
        private WriterViewMode _owner;
        private RectTransform _viewport;                        // masks the roll
        private RectTransform _strip;                           // the rolling stack of beats
        /// <summary>
        /// Strip y at the start and end of the current glide; because the strip is pivoted at its
        /// top, a larger y pushes the column further up.
        /// </summary>
        private float _scrollFrom, _scrollTo;
        /// <summary>
        /// Sum of wheel deltas since the last step; Tick resets it to zero whenever it triggers a
        /// step.
        /// </summary>
        private float _wheelAccum;
        private bool _flipping;                                 // a case crossfade is running

        /// <summary>
        /// Beats of the current walk in story order; after RenderStrip, _items holds exactly one
        /// rendered item per beat at the same index, which every index-based lookup relies on.
        /// </summary>
        private readonly List<Beat> _beats = new List<Beat>();
        /// <summary>
        /// A fork with no entry counts as case 0. Values are positions in that fork's list of case
        /// connections and are clamped to the list when the walk reads them.
        /// </summary>
        private readonly Dictionary<string, int> _caseChoice = new Dictionary<string, int>();   // fork id → chosen case
        /// <summary>
        /// Every reachable dialogue line in depth-first order. It is filled only by Rebuild, so it
        /// keeps the case order of that moment even after later flips.
        /// </summary>
        private readonly List<VoiceLine> _lineOrder = new List<VoiceLine>();
        /// <summary>
        /// Id of the dialogue the voice booth works on; empty means none.
        /// </summary>
        private string _boothLineId = "";
        private readonly List<(Beat beat, RectTransform rt, Image fill, CanvasGroup cg)> _items = new List<(Beat, RectTransform, Image, CanvasGroup)>();
        private int _selIndex = -1;
        /// <summary>
        /// Glide progress from 0 to 1; 1 means idle, so Tick eases nothing until FlickToSelection
        /// sets it to 0.
        /// </summary>
        private float _scrollT = 1f;
        /// <summary>
        /// Alpha and scale each item had when the current glide began, indexed like _items.
        /// </summary>
        private readonly List<(float alpha, float scale)> _emphFrom = new List<(float, float)>();

        public bool HasSelection => _selIndex >= 0 && _selIndex < _beats.Count;
        public bool SelectedIsFork => HasSelection && _beats[_selIndex].kind == BeatKind.Fork;
        public string BoothLineId => _boothLineId;

        public string BoothSpeaker
        {
            get
            {
                // Returns the speaker as stored on the beat, trimmed but in its original case;
                // empty for any non-dialogue selection.
                if (!HasSelection || _beats[_selIndex].kind != BeatKind.Dialogue) return "";
                return _beats[_selIndex].speaker;
            }
        }

        /// <summary>1-based position of the booth line among its speaker's lines across all routes, plus that
        /// speaker's line count. Both 0 when there's no booth line.</summary>
        public void BoothLinePlace(out int number, out int total)
        {
            // Counts through _lineOrder in its depth-first order. Example: if speaker "guide" owns
            // lines a, b and c there and the booth line is b, number becomes 2 and total 3.
            number = total = 0;
            if (string.IsNullOrEmpty(_boothLineId)) return;
            // Lowercased and trimmed to match how WalkRoutes stores speakers in _lineOrder; an
            // empty speaker leaves both outputs at 0.
            string speaker = BoothSpeaker.Trim().ToLowerInvariant();
            if (speaker.Length == 0) return;
            foreach (VoiceLine line in _lineOrder)
                if (line.speaker == speaker)
                {
                    total++;
                    if (line.id == _boothLineId) number = total;
                }
        }

        public static VoiceTheater Build(Transform canvas, WriterViewMode owner)
        {
            // Builds the page, its clipped viewport, the strip and both step arrows, then renders.
            // _owner is assigned before Rebuild because Rebuild ends in OnSelectionSettled, which
            // calls the owner.
            var go = new GameObject("VoiceTheater");
            go.transform.SetParent(canvas, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(PAGE_CX, 0f);
            rt.sizeDelta = new Vector2(PAGE_W, PAGE_H);
            VoiceTheater v = go.AddComponent<VoiceTheater>();
            v._owner = owner;
            Image img = go.AddComponent<Image>();
            img.sprite = Resources.Load<Sprite>("WhiteConstructionPaper");
            img.type = Image.Type.Sliced;
            img.color = Palette.TrueWhite;
            // The roll area: everything between the top and bottom arrow rows.
            GameObject vp = new GameObject("Viewport");
            vp.transform.SetParent(rt, false);
            v._viewport = vp.AddComponent<RectTransform>();
            v._viewport.anchorMin = Vector2.zero;
            v._viewport.anchorMax = Vector2.one;
            // The 44 px bands left above and below the viewport are where the step arrows sit.
            v._viewport.offsetMin = new Vector2(CONTENT_PAD, 44f);
            v._viewport.offsetMax = new Vector2(-CONTENT_PAD, -44f);
            // RectMask2D clips beats scrolled outside the viewport; the transparent image has
            // raycasts off so clicks pass through to the beats.
            vp.AddComponent<RectMask2D>();
            Image vpImg = vp.AddComponent<Image>();
            vpImg.color = Palette.WithAlpha(Palette.TrueWhite, 0f);
            vpImg.raycastTarget = false;
            GameObject strip = new GameObject("Strip");
            strip.transform.SetParent(v._viewport, false);
            v._strip = strip.AddComponent<RectTransform>();
            // The strip is anchored along the viewport's top edge and pivoted at its top, so its
            // anchoredPosition.y is how far the column has been pushed up.
            v._strip.anchorMin = new Vector2(0f, 1f);
            v._strip.anchorMax = new Vector2(1f, 1f);
            v._strip.pivot = new Vector2(0.5f, 1f);
            v._strip.anchoredPosition = Vector2.zero;
            // Step arrows at the page's top and bottom edges.
            v.MakeStepArrow(rt, "Up", "˄", new Vector2(0.5f, 1f), new Vector2(0f, -8f), -1);
            v.MakeStepArrow(rt, "Down", "˅", new Vector2(0.5f, 0f), new Vector2(0f, 8f), 1);
            // Layout may not have run yet here, so RenderStrip and SelectionOffset can fall back
            // to the 452 and 872 sizes.
            v.Rebuild();
            return v;
        }

        /// <summary>One frame of the selection's glide: ease the strip's offset and the emphasis from where the
        /// flick began to where it lands, then read the mouse wheel.</summary>
        public void Tick(float dt)
        {
            if (_scrollT < 1f)
            {
                // Progress advances by dt over SCROLL_S; at 60 fps each frame adds about 0.0167 /
                // 0.22 ≈ 0.076, so a glide takes about 13 frames.
                _scrollT = Mathf.Min(1f, _scrollT + dt / SCROLL_S);
                // Smoothstep eases in and out: at t = 0.25 it gives 0.25² × 2.5 = 0.15625, and at
                // t = 0.5 exactly 0.5.
                float u = _scrollT * _scrollT * (3f - 2f * _scrollT);       // smoothstep
                _strip.anchoredPosition = new Vector2(0f, Mathf.Lerp(_scrollFrom, _scrollTo, u));
                // Emphasis is skipped while a crossfade runs, because NavigateCrossfade drives
                // alpha and scale itself. The loop is bounded by both lists since _emphFrom is
                // only refilled at a flick.
                for (int i = 0; !_flipping && i < _items.Count && i < _emphFrom.Count; i++)
                {
                    RectTransform rt = _items[i].rt; CanvasGroup cg = _items[i].cg;
                    if (rt == null || cg == null) continue;
                    bool isSel = i == _selIndex;
                    cg.alpha = Mathf.Lerp(_emphFrom[i].alpha, isSel ? 1f : UNSEL_ALPHA, u);
                    float s = Mathf.Lerp(_emphFrom[i].scale, isSel ? SEL_SCALE : 1f, u);
                    rt.localScale = new Vector3(s, s, 1f);
                }
            }
            // Mouse wheel: one step per WHEEL_STEP of accumulated travel.
            float wheel = Input.mouseScrollDelta.y;
            if (wheel != 0f)
            {
                _wheelAccum += wheel;
                // Positive wheel y steps to an earlier beat and negative y to a later one. The
                // accumulator resets to zero, so extra travel is dropped: deltas 0.4 and 0.4 sum
                // to 0.8, giving one step and leaving nothing over.
                if (Mathf.Abs(_wheelAccum) >= WHEEL_STEP)
                {
                    StepSelection(_wheelAccum < 0f ? +1 : -1);
                    _wheelAccum = 0f;
                }
            }
        }

        /// <summary>Walk the story again, re-render the column and select its first beat.</summary>
        public void Rebuild()
        {
            // The order matters: RenderStrip lays out the _beats that BuildWalk fills, and
            // SnapToSelection and RefreshFills need both the new items and _selIndex.
            // BuildLineOrder reads only _caseChoice.
            BuildWalk();
            BuildLineOrder();
            RenderStrip();
            _selIndex = _beats.Count > 0 ? 0 : -1;
            SnapToSelection();
            RefreshFills();
            OnSelectionSettled();
        }

        /// <summary>Another storyline: forget the chosen cases and the booth line.</summary>
        public void ResetStory()
        {
            // Clears state only; the column on screen changes at the next Rebuild.
            _caseChoice.Clear();
            _boothLineId = "";
        }

        /// <summary>Disabling stops any running crossfade coroutine, so its guard goes with it.</summary>
        private void OnDisable()
        {
            // Without this, a disable in the middle of a crossfade would leave the guard set and
            // block every later step and flip.
            _flipping = false;
        }

        /// <summary>One beat at a time, no wrap.</summary>
        public void StepSelection(int dir)
        {
            if (_beats.Count == 0 || _flipping) return;
            // Clamped, not wrapped: at the last beat with dir +1 the target equals the current
            // index and the method returns without a glide.
            int tgt = Mathf.Clamp(_selIndex + dir, 0, _beats.Count - 1);                        // no wrap
            if (tgt == _selIndex) return;
            _selIndex = tgt;
            FlickToSelection();                                      // begin the glide now; Tick eases the rest
            RefreshFills();
            OnSelectionSettled();
        }

        private void SelectIndex(int idx)
        {
            // Entry point for beat clicks and speaker stepping. Re-selecting the current beat, an
            // out-of-range index or a running crossfade does nothing.
            if (idx == _selIndex || idx < 0 || idx >= _beats.Count || _flipping) return;
            _selIndex = idx;
            FlickToSelection(); RefreshFills();
            OnSelectionSettled();
        }

        /// <summary>‹ › on the selected fork: pick its previous or next case.</summary>
        public void FlipCase(int dir)
        {
            // Only acts when the selection is a fork. The arrows drawn on a fork row call
            // FlipCaseAt with their own index, so they also work on unselected forks.
            if (SelectedIsFork) FlipCaseAt(_selIndex, dir);
        }

        private void FlipCaseAt(int index, int dir)
        {
            if (_flipping || index < 0 || index >= _beats.Count || _beats[index].kind != BeatKind.Fork) return;
            Beat fork = _beats[index];
            int count = fork.options.Count;
            // A fork with zero or one case has nothing to flip to.
            if (count <= 1) return;
            // Wraps both ways: with 3 cases at index 0 and dir -1, (-1 % 3) is -1 in C#, plus 3 is
            // 2, and 2 % 3 is 2. The choice is stored before the crossfade re-walks so the new
            // walk follows it, and passing the fork's own id keeps the fork selected.
            _caseChoice[fork.id] = ((fork.optionIndex + dir) % count + count) % count;
            StartCoroutine(NavigateCrossfade(fork.id, index, dir));
        }

        /// <summary>Step to the selected speaker's previous or next line across all routes, switching fork cases
        /// as needed. On a non-dialogue beat this is a plain step.</summary>
        public void StepSpeakerLine(int dir)
        {
            if (_flipping || !HasSelection) return;
            Beat cur = _beats[_selIndex];
            if (cur.kind != BeatKind.Dialogue)
            {
                StepSelection(dir);
                return;
            }
            // Speakers are compared trimmed and lowercased, the form _lineOrder uses.
            string speaker = cur.speaker.Trim().ToLowerInvariant();
            // Negative when the current line is not in _lineOrder, for example when WalkRoutes
            // never recorded it.
            int pos = _lineOrder.FindIndex(l => l.id == cur.id);
            if (pos < 0)
            {
                // Fallback: scan only the visible walk in direction dir for the nearest dialogue
                // by the same speaker; if there is none, nothing changes.
                for (int i = _selIndex + dir; i >= 0 && i < _beats.Count; i += dir)
                    if (_beats[i].kind == BeatKind.Dialogue && _beats[i].speaker.Trim().ToLowerInvariant() == speaker)
                    {
                        SelectIndex(i);
                        return;
                    }
                return;
            }
            // Takes the next entry by the same speaker in _lineOrder order, which may lie on
            // another route; GoToLine switches the cases needed to reach it. Past either end,
            // nothing happens.
            for (int i = pos + dir; i >= 0 && i < _lineOrder.Count; i += dir)
                if (_lineOrder[i].speaker == speaker)
                {
                    GoToLine(_lineOrder[i], dir);
                    return;
                }
        }

        private void GoToLine(VoiceLine line, int dir)
        {
            // Set first so that if no case changes and the line cannot be selected as a separate
            // beat, the booth refresh below sees this id. Any selection change overwrites it.
            _boothLineId = line.id;
            bool changed = false;
            int firstChanged = int.MaxValue;
            foreach (KeyValuePair<string, int> step in line.route)
            {
                // A fork with no stored choice reads as 0, the same default BuildWalk uses.
                _caseChoice.TryGetValue(step.Key, out int chosen);
                if (chosen != step.Value)
                {
                    _caseChoice[step.Key] = step.Value;
                    changed = true;
                    int at = FindBeat(step.Key);
                    // Records the earliest changed fork that is on the current walk; changed forks
                    // not on it have no index and are skipped.
                    if (at >= 0) firstChanged = Mathf.Min(firstChanged, at);
                }
            }
            if (!changed)
            {
                // No case changed, so the line is looked up on the current walk and selected if it
                // is another beat.
                int at = FindBeat(line.id);
                if (at >= 0 && at != _selIndex)
                {
                    SelectIndex(at);
                    return;
                }
                // Either the line is already selected or it is not on the walk: only the booth
                // refreshes, using the id set above.
                _owner.VoiceBoothRefresh();
                return;
            }
            // No changed fork is on screen; a fadeFrom past the last item makes the fade-out phase
            // fade nothing.
            if (firstChanged == int.MaxValue) firstChanged = _beats.Count;
            StartCoroutine(NavigateCrossfade(line.id, firstChanged, dir));
        }

        /// <summary>Fade and slide out everything after the changed fork, re-walk, then slide the new beats in
        /// while the column glides to the target.</summary>
        private IEnumerator NavigateCrossfade(string targetId, int fadeFrom, int dir)
        {
            // The guard is set first so steps, flips and Tick's emphasis stay out until the end.
            // Any playing preview stops because its beat may leave the walk.
            _flipping = true;
            ListenManagerPanel.StopPreview();
            int n = _items.Count;
            float[] preA = new float[n];
            float[] preS = new float[n];
            float[] preX = new float[n];
            // Current alpha, scale and x of every old item; phase two continues the unchanged
            // items from these values.
            for (int i = 0; i < n; i++)
            {
                RectTransform rt = _items[i].rt; CanvasGroup cg = _items[i].cg;
                preA[i] = cg != null ? cg.alpha : UNSEL_ALPHA;
                preS[i] = rt != null ? rt.localScale.x : 1f;
                preX[i] = rt != null ? rt.anchoredPosition.x : 0f;
            }
            // If fadeFrom is a fork, its option row fades and slides out on its own while the
            // fork's prompt and counter stay.
            FindOptionRow(fadeFrom, out RectTransform outRow, out CanvasGroup outRowCg);
            float outRowX = outRow != null ? outRow.anchoredPosition.x : 0f;
            float t = 0f;
            while (t < 1f)
            {
                float u = t * t * (3f - 2f * t);
                // Only items after the changed fork fade to zero and slide SLIDE_PX × dir, for
                // example 44 px to the right for dir +1. Items up to the fork keep their place.
                for (int i = fadeFrom + 1; i < n; i++)
                {
                    RectTransform rt = _items[i].rt; CanvasGroup cg = _items[i].cg;
                    if (cg != null) cg.alpha = Mathf.Lerp(preA[i], 0f, u);
                    if (rt != null) rt.anchoredPosition = new Vector2(preX[i] + SLIDE_PX * dir * u, rt.anchoredPosition.y);
                }
                if (outRowCg != null)
                {
                    outRowCg.alpha = 1f - u;
                    outRow.anchoredPosition = new Vector2(outRowX + SLIDE_PX * dir * u, outRow.anchoredPosition.y);
                }
                yield return null;
                // t advances after the yield, so the first frame shows u = 0. The loop ends after
                // about FLIP_OUT_S = 0.12 s, possibly before u reaches 1, which is harmless
                // because RenderStrip then replaces these objects.
                t += Time.deltaTime / FLIP_OUT_S;
            }

            // The fork's id is taken before the re-walk so its new index can be found. A fadeFrom
            // outside the beats gives no id.
            string anchorId = fadeFrom >= 0 && fadeFrom < _beats.Count ? _beats[fadeFrom].id : null;
            BuildWalk();
            RenderStrip();
            // An empty walk ends the crossfade at once: the selection is cleared and the guard
            // dropped, with no settle call.
            if (_beats.Count == 0)
            {
                _selIndex = -1;
                _flipping = false;
                yield break;
            }
            int anchor = anchorId != null ? FindBeat(anchorId) : -1;
            // Without the fork on the new walk, the anchor falls back to fadeFrom clamped to the
            // new last index.
            if (anchor < 0) anchor = Mathf.Min(fadeFrom, _beats.Count - 1);
            int target = FindBeat(targetId);
            // Selects the target when the new walk contains it. For a flip the target is the fork
            // itself, so the fork stays selected.
            _selIndex = target >= 0 ? target : anchor;
            RefreshFills();

            int m = _items.Count;
            float[] layX = new float[m];
            float[] a0 = new float[m];
            float[] a1 = new float[m];
            float[] s0 = new float[m];
            float[] s1 = new float[m];
            for (int i = 0; i < m; i++)
            {
                RectTransform rt = _items[i].rt; CanvasGroup cg = _items[i].cg;
                layX[i] = rt != null ? rt.anchoredPosition.x : 0f;
                // Items after the anchor are incoming and start invisible at scale 1. Items at or
                // before it continue from the old values at the same index. This relies on the
                // walk up to the changed fork being the same as before, because cases before it
                // did not change.
                bool incoming = i > anchor;
                a0[i] = incoming ? 0f : i < n ? preA[i] : UNSEL_ALPHA;
                a1[i] = i == _selIndex ? 1f : UNSEL_ALPHA;
                s0[i] = incoming ? 1f : i < n ? preS[i] : 1f;
                s1[i] = i == _selIndex ? SEL_SCALE : 1f;
                // New items are hidden at once so they don't show for a frame at the 0.72 alpha
                // RenderStrip gave them.
                if (incoming && cg != null) cg.alpha = 0f;
            }
            // The new option row enters from the opposite side: for dir +1 the old row left to the
            // right, and the new one starts 44 px to the left and slides into place.
            FindOptionRow(anchor, out RectTransform inRow, out CanvasGroup inRowCg);
            float inRowX = inRow != null ? inRow.anchoredPosition.x : 0f;
            if (inRowCg != null) inRowCg.alpha = 0f;
            // The column glides from where it is to the new selection's offset over NAV_S = 0.3 s,
            // together with the fades.
            float fromY = _strip.anchoredPosition.y;
            float toY = SelectionOffset();
            t = 0f;
            while (t < 1f)
            {
                float u = t * t * (3f - 2f * t);
                _strip.anchoredPosition = new Vector2(0f, Mathf.Lerp(fromY, toY, u));
                for (int i = 0; i < m; i++)
                {
                    RectTransform rt = _items[i].rt; CanvasGroup cg = _items[i].cg;
                    if (cg != null) cg.alpha = Mathf.Lerp(a0[i], a1[i], u);
                    if (rt == null) continue;
                    // Incoming items start offset by -SLIDE_PX × dir and close the gap as u
                    // reaches 1.
                    float x = i > anchor ? layX[i] - SLIDE_PX * dir * (1f - u) : layX[i];
                    rt.anchoredPosition = new Vector2(x, rt.anchoredPosition.y);
                    float s = Mathf.Lerp(s0[i], s1[i], u);
                    rt.localScale = new Vector3(s, s, 1f);
                }
                if (inRowCg != null)
                {
                    inRowCg.alpha = u;
                    inRow.anchoredPosition = new Vector2(inRowX - SLIDE_PX * dir * (1f - u), inRow.anchoredPosition.y);
                }
                yield return null;
                t += Time.deltaTime / NAV_S;
            }
            // The loop can end before u = 1, so every item and the option row are set exactly to
            // their laid-out x.
            for (int i = 0; i < m; i++)
            {
                RectTransform rt = _items[i].rt;
                if (rt != null) rt.anchoredPosition = new Vector2(layX[i], rt.anchoredPosition.y);
            }
            if (inRowCg != null)
            {
                inRowCg.alpha = 1f;
                inRow.anchoredPosition = new Vector2(inRowX, inRow.anchoredPosition.y);
            }
            // Sets the final strip y, alpha and scale and makes _scrollT 1, so Tick does not
            // resume an older glide.
            SnapToSelection();
            // The guard is cleared before settling so the owner's refresh can trigger navigation
            // again.
            _flipping = false;
            OnSelectionSettled();
        }

        private int FindBeat(string id)
        {
            // Linear scan returning the first beat with this id, or -1.
            for (int i = 0; i < _beats.Count; i++)
                if (_beats[i].id == id) return i;
            return -1;
        }

        /// <summary>The option row of the fork at <paramref name="index"/>, if it has one with a CanvasGroup.</summary>
        private void FindOptionRow(int index, out RectTransform rt, out CanvasGroup cg)
        {
            rt = null;
            cg = null;
            // Both outputs stay null unless the item is a fork with an "OptionRow" child carrying
            // a CanvasGroup. rt is cleared when cg is missing, so callers only need to test cg.
            if (index < 0 || index >= _items.Count || _items[index].beat.kind != BeatKind.Fork) return;
            RectTransform item = _items[index].rt;
            rt = item != null ? item.Find("OptionRow") as RectTransform : null;
            cg = rt != null ? rt.GetComponent<CanvasGroup>() : null;
            if (cg == null) rt = null;
        }

        private void OnSelectionSettled()
        {
            SyncBoothToSelection();
            _owner.VoiceBoothRefresh();
        }

        private void SyncBoothToSelection()
        {
            // A dialogue selection makes its id the booth line; any other selection, or none,
            // empties it.
            _boothLineId = HasSelection && _beats[_selIndex].kind == BeatKind.Dialogue ? _beats[_selIndex].id : "";
        }

        /// <summary>A dialogue's recording changed: re-resolve its file and re-render if it's on the walk.</summary>
        public void RefreshRecordingFor(string dialogueId)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            BankManager banks = BankManager.Instance;
            // Without the registry or the dialogue bank, nothing is resolved and nothing
            // re-renders.
            if (reg == null || banks?.Dialogues == null) return;
            DialogueData data = banks.Dialogues.Get(dialogueId);
            if (data == null) return;
            // Same chapter fallback as BuildWalk: the dialogue's own chapter, else the registry's
            // current one.
            string chapter = string.IsNullOrEmpty(data.chapter) ? reg.CurrentChapterId : data.chapter;
            string voPath = VoiceFileResolver.ResolvePath(reg.SelectedLanguage, chapter, data);
            bool found = false;
            foreach (Beat beat in _beats)
                if (beat.kind == BeatKind.Dialogue && beat.id == dialogueId)
                {
                    beat.voPath = voPath;
                    found = true;
                }
            // A dialogue not on the current walk needs no re-render.
            if (!found) return;
            // A full re-render is needed because the loudspeaker button is built only when voPath
            // is non-empty and its click keeps the path it was built with. The snap ends any
            // running glide.
            RenderStrip();
            SnapToSelection();
            RefreshFills();
        }

        /// <summary>
        /// Falls back to 872 while the viewport reports no height.
        /// </summary>
        private float ViewportH => _viewport.rect.height > 0f ? _viewport.rect.height : 872f;

        private float SelectionOffset()
        {
            if (!HasSelection || _selIndex >= _items.Count) return 0f;
            // The item's top is at -(0.35 × ViewportH + height above it), so this offset equals
            // the column height above the item. Example with 872: the first item sits at -305.2
            // and its offset is 0. If the first item is 100 tall, the second sits at -(305.2 + 100
            // + 26) = -431.2 and its offset is 126.
            return -_items[_selIndex].rt.anchoredPosition.y - ViewportH * SEL_TOP_FRAC;
        }

        /// <summary>The selection glide: stash where the column is and each item's current emphasis, so the next
        /// frames ease them onward.</summary>
        private void FlickToSelection()
        {
            _scrollFrom = _strip.anchoredPosition.y;
            _scrollTo = SelectionOffset();
            _scrollT = 0f;
            _emphFrom.Clear();                                       // capture each item's CURRENT alpha/scale so a mid-flick
            foreach (var it in _items)                               // re-target eases from where it is
            {
                RectTransform rt = it.rt; CanvasGroup cg = it.cg;
                // An item without a CanvasGroup counts as alpha 1; one without a RectTransform
                // counts as scale 1.
                _emphFrom.Add((cg != null ? cg.alpha : 1f, rt != null ? rt.localScale.x : 1f));
            }
        }

        /// <summary>Kill a live selection glide and put the column where its target says it lands.</summary>
        private void SnapToSelection()
        {
            // Setting _scrollT to 1 stops Tick's glide; items lacking a RectTransform or
            // CanvasGroup keep their current look.
            _scrollT = 1f;
            _strip.anchoredPosition = new Vector2(0f, SelectionOffset());
            for (int i = 0; i < _items.Count; i++)
            {
                RectTransform rt = _items[i].rt; CanvasGroup cg = _items[i].cg;
                if (rt == null || cg == null) continue;
                bool isSel = i == _selIndex;
                cg.alpha = isSel ? 1f : UNSEL_ALPHA;
                float s = isSel ? SEL_SCALE : 1f;
                rt.localScale = new Vector3(s, s, 1f);
            }
        }

        // ---- Rendering ----------------------------------------------------------------------------------------

        private void RenderStrip()
        {
            // Old items are destroyed and _items is cleared, so no index points at them afterward.
            for (int i = _strip.childCount - 1; i >= 0; i--)
                Destroy(_strip.GetChild(i).gameObject);
            _items.Clear();
            // With the 452 fallback, items are 415.84 wide with an 18.08 px margin on the left.
            float viewW = _viewport.rect.width > 0f ? _viewport.rect.width : 452f;
            float itemW = viewW * ITEM_W_FRAC;
            float left = (viewW - itemW) * 0.5f;
            // Layout starts at the 35% line, so the first beat sits there while the strip is at 0.
            float y = ViewportH * SEL_TOP_FRAC;
            for (int i = 0; i < _beats.Count; i++)
            {
                Beat beat = _beats[i];
                Image fill = null;
                GameObject go;
                switch (beat.kind)
                {
                    case BeatKind.Dialogue:
                        go = BuildBubble(beat, itemW, out fill);
                        break;
                    case BeatKind.Fork:
                        go = BuildFork(beat, itemW, i);
                        break;
                    case BeatKind.End:
                        go = BuildRow(beat.text, itemW, TextAlignmentOptions.Center, FontStyles.Italic);
                        break;
                    default:
                        go = BuildRow(beat.text, itemW, TextAlignmentOptions.TopLeft, FontStyles.Normal);
                        break;
                }
                RectTransform rt = (RectTransform)go.transform;
                float h = rt.sizeDelta.y;
                // The pivot changes to top-centre, so x = left + half of the item's own width puts
                // its left edge at left. Narrower bubbles therefore line up on the left: a
                // 357.6-wide bubble is centred at 18.08 + 178.8 = 196.88.
                rt.pivot = new Vector2(0.5f, 1f);
                rt.anchoredPosition = new Vector2(left + rt.sizeDelta.x * 0.5f, -y);
                // Each item pushes the next one down by its height plus the 26 px gap.
                y += h + BEAT_GAP;
                // A per-iteration copy for the click closure; capturing i would make every
                // listener see the loop's final value.
                int index = i;
                Button btn = go.AddComponent<Button>();
                btn.transition = Selectable.Transition.None;
                // Bubbles reuse their own image as the click target. Rows and forks have no root
                // Image, so a transparent one is added to catch clicks.
                Image hit = go.GetComponent<Image>();
                if (hit == null)
                {
                    hit = go.AddComponent<Image>();
                    hit.color = Palette.WithAlpha(Palette.TrueWhite, 0f);
                }
                btn.targetGraphic = hit;
                btn.onClick.AddListener(() => SelectIndex(index));
                CanvasGroup cg = go.AddComponent<CanvasGroup>();
                // Items start at the unselected alpha; the caller's snap or crossfade then sets
                // the final emphasis.
                cg.alpha = UNSEL_ALPHA;
                _items.Add((beat, rt, fill, cg));
            }
            // The extra 65% of viewport height below the last item lets even the last item scroll
            // up to the 35% line.
            _strip.sizeDelta = new Vector2(0f, y + ViewportH * 0.65f);
        }

        private void RefreshFills()
        {
            for (int i = 0; i < _items.Count; i++)
            {
                Image fill = _items[i].fill;
                if (fill == null) continue;
                // Only bubbles have a fill; the selected bubble takes VoiceSelected and all others
                // the standard parchment color.
                fill.color = i == _selIndex ? Palette.VoiceSelected : Palette.Parchment.Standard;
            }
        }

        private GameObject BuildRow(string text, float w, TextAlignmentOptions align, FontStyles style)
        {
            GameObject go = new GameObject("Beat");
            go.transform.SetParent(_strip, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            TextMeshProUGUI tmp = MakeText(rt, "Words", text, PROSE_FONT, Palette.Parchment.Shadow, FontConfig.GetWriterFont(WriterFontRole.WrittenIn));
            RectTransform trt = tmp.rectTransform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero;
            trt.offsetMax = Vector2.zero;
            tmp.alignment = align;
            tmp.fontStyle = style;
            tmp.enableWordWrapping = true;
            // Height is the text's preferred height when wrapped at width w, never less than 34.
            float h = tmp.GetPreferredValues(text, w, 0f).y;
            rt.sizeDelta = new Vector2(w, Mathf.Max(h, 34f));
            return go;
        }

        private GameObject BuildBubble(Beat beat, float w, out Image bubble)
        {
            GameObject go = new GameObject("Bubble_" + beat.id);
            go.transform.SetParent(_strip, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            bubble = go.AddComponent<Image>();
            bubble.sprite = UIWidgets.GetRoundedSprite();
            bubble.type = Image.Type.Sliced;
            bubble.color = Palette.Parchment.Standard;
            TextMeshProUGUI words = MakeText(rt, "Words", beat.text, BUBBLE_FONT, Palette.Parchment.Shadow, FontConfig.GetWriterFont(WriterFontRole.WrittenIn));
            RectTransform wrt = words.rectTransform;
            wrt.anchorMin = Vector2.zero;
            wrt.anchorMax = Vector2.one;
            wrt.offsetMin = new Vector2(BUBBLE_PAD, BUBBLE_PAD);
            wrt.offsetMax = new Vector2(-BUBBLE_PAD, -BUBBLE_PAD);
            words.alignment = TextAlignmentOptions.TopLeft;
            words.enableWordWrapping = true;
            // Example at item width 415.84: the bubble is 357.6 wide, text wraps at 357.6 - 40 =
            // 317.6, and the height is text height + 40 + 15.
            float bubbleW = w * 0.86f;
            float textH = words.GetPreferredValues(beat.text, bubbleW - 2f * BUBBLE_PAD, 0f).y;
            rt.sizeDelta = new Vector2(bubbleW, textH + 2f * BUBBLE_PAD + 15f);

            // Speaker tag straddling the bubble's top edge, in the character's color.
            Color tagColor = LegendCharacterScanner.GetCharacterColor(StoryRegistry.Instance?.SelectedLanguage, beat.speaker, Palette.SeedFallback);
            GameObject tag = new GameObject("Tag");
            tag.transform.SetParent(rt, false);
            RectTransform tagRt = tag.AddComponent<RectTransform>();
            tagRt.anchorMin = tagRt.anchorMax = new Vector2(0f, 1f);
            // Anchored at the top-left with pivot (0, 0.5) and y 0, the 30 px tag is centred on
            // the bubble's top edge, 20 px in from the left.
            tagRt.pivot = new Vector2(0f, 0.5f);
            tagRt.anchoredPosition = new Vector2(BUBBLE_PAD, 0f);
            Image tagImg = tag.AddComponent<Image>();
            tagImg.sprite = UIWidgets.GetRoundedSprite();
            tagImg.type = Image.Type.Sliced;
            tagImg.color = tagColor;
            tagImg.raycastTarget = false;
            // The name's text color comes from Palette.WcagTextColor applied to the tag color.
            TextMeshProUGUI name = MakeText(tagRt, "Name", beat.speaker, TAG_FONT, Palette.WcagTextColor(tagColor), FontConfig.GetSecondaryTMPFontAsset());
            RectTransform nrt = name.rectTransform;
            nrt.anchorMin = Vector2.zero;
            nrt.anchorMax = Vector2.one;
            nrt.offsetMin = Vector2.zero;
            nrt.offsetMax = Vector2.zero;
            name.alignment = TextAlignmentOptions.Center;
            // Tag width is the name's preferred width plus 22 px.
            tagRt.sizeDelta = new Vector2(name.GetPreferredValues(beat.speaker).x + 22f, TAG_H);
            // The loudspeaker button exists only when a recording path was resolved for this
            // dialogue.
            if (!string.IsNullOrEmpty(beat.voPath))
                MakeSpeaker(rt, beat.voPath);
            return go;
        }

        /// <summary>A small loudspeaker button on the bubble's top-right edge that plays or stops the recording.</summary>
        private void MakeSpeaker(RectTransform bubbleRt, string voPath)
        {
            GameObject go = new GameObject("Speaker");
            go.transform.SetParent(bubbleRt, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            // Mirrors the tag: pivot (1, 0.5) at the top-right anchor centres the 48×30 button on
            // the top edge, 20 px in from the right.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(-BUBBLE_PAD, 0f);
            rt.sizeDelta = new Vector2(48f, TAG_H);
            Image bg = go.AddComponent<Image>();
            bg.sprite = UIWidgets.GetRoundedSprite();
            bg.type = Image.Type.Sliced;
            bg.color = Palette.OffBlack;
            Color ink = Palette.OffWhite;

            // Each bar is placed by its centre, measured from the button's left-middle point.
            void AddBar(string barName, Vector2 pos, Vector2 size)
            {
                GameObject bar = new GameObject(barName);
                bar.transform.SetParent(rt, false);
                RectTransform brt = bar.AddComponent<RectTransform>();
                brt.anchorMin = brt.anchorMax = new Vector2(0f, 0.5f);
                brt.pivot = new Vector2(0.5f, 0.5f);
                brt.anchoredPosition = pos;
                brt.sizeDelta = size;
                Image bimg = bar.AddComponent<Image>();
                bimg.color = ink;
                bimg.raycastTarget = false;
            }

            // The icon is a body bar, a cone starting at x 16, and two wave bars at x 30 and 35
            // that grow from 8 to 14 px tall, all in the OffWhite ink.
            AddBar("Body", new Vector2(13f, 0f), new Vector2(7f, 10f));
            GameObject cone = new GameObject("Cone");
            cone.transform.SetParent(rt, false);
            RectTransform crt = cone.AddComponent<RectTransform>();
            crt.anchorMin = crt.anchorMax = new Vector2(0f, 0.5f);
            crt.pivot = new Vector2(0f, 0.5f);
            crt.anchoredPosition = new Vector2(16f, 0f);
            crt.sizeDelta = new Vector2(9f, 18f);
            Cutout cut = cone.AddComponent<Cutout>();
            cut.color = ink;
            cut.raycastTarget = false;
            cut.SetCorners(new Vector2(0f, 5f), Vector2.zero, new Vector2(0f, -5f), Vector2.zero);
            AddBar("Wave1", new Vector2(30f, 0f), new Vector2(3f, 8f));
            AddBar("Wave2", new Vector2(35f, 0f), new Vector2(3f, 14f));

            Button btn = go.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.targetGraphic = bg;
            btn.onClick.AddListener(() =>
            {
                // Clicks are ignored while the owner reports a live recording. Otherwise a click
                // stops this recording if it is playing, or starts it.
                if (_owner.VoiceRecordingLive) return;
                if (ListenManagerPanel.IsPlaying(voPath))
                {
                    ListenManagerPanel.StopPreview();
                    return;
                }
                ListenManagerPanel.PlayPreview(voPath);
            });
            HoverScale hover = go.AddComponent<HoverScale>();
            hover.target = rt;
            hover.scaleFromCenter = true;
        }

        private GameObject BuildFork(Beat beat, float w, int index)
        {
            GameObject go = new GameObject("Fork_" + beat.id);
            go.transform.SetParent(_strip, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            TMP_FontAsset font = FontConfig.GetWriterFont(WriterFontRole.WrittenIn);
            float y = 0f;
            // The prompt appears only when the fork has text, spans the full width, and is
            // followed by a 10 px gap.
            if (!string.IsNullOrEmpty(beat.text))
            {
                TextMeshProUGUI prompt = MakeText(rt, "Prompt", beat.text, PROSE_FONT, Palette.Parchment.Shadow, font);
                RectTransform prt = prompt.rectTransform;
                prt.anchorMin = new Vector2(0f, 1f);
                prt.anchorMax = new Vector2(1f, 1f);
                prt.pivot = new Vector2(0.5f, 1f);
                prompt.alignment = TextAlignmentOptions.Center;
                prompt.enableWordWrapping = true;
                float ph = prompt.GetPreferredValues(beat.text, w, 0f).y;
                prt.anchoredPosition = new Vector2(0f, 0f);
                prt.sizeDelta = new Vector2(0f, ph);
                y += ph + 10f;
            }
            // optionIndex is clamped in BuildWalk, so indexing is within range whenever options
            // exist.
            string label = beat.options.Count > 0 ? beat.options[beat.optionIndex].label : "";
            GameObject row = new GameObject("OptionRow");
            row.transform.SetParent(rt, false);
            RectTransform rowRt = row.AddComponent<RectTransform>();
            rowRt.anchorMin = new Vector2(0f, 1f);
            rowRt.anchorMax = new Vector2(1f, 1f);
            rowRt.pivot = new Vector2(0.5f, 1f);
            // This CanvasGroup is what FindOptionRow looks for when a crossfade fades the row.
            row.AddComponent<CanvasGroup>();
            TextMeshProUGUI option = MakeText(rowRt, "Option", label, PROSE_FONT, Palette.Parchment.Shadow, font);
            RectTransform ort = option.rectTransform;
            // The option text spans the middle 68% of the row, the width it is measured at below;
            // the case arrows sit at 6% and 94%.
            ort.anchorMin = new Vector2(0.16f, 0f);
            ort.anchorMax = new Vector2(0.84f, 1f);
            ort.offsetMin = Vector2.zero;
            ort.offsetMax = Vector2.zero;
            option.alignment = TextAlignmentOptions.Center;
            option.enableWordWrapping = true;
            float oh = option.GetPreferredValues(label, w * 0.68f, 0f).y;
            // Minimum 56 px so the row is never shorter than the 56 px arrows.
            float rowH = Mathf.Max(56f, oh);
            rowRt.anchoredPosition = new Vector2(0f, -y);
            rowRt.sizeDelta = new Vector2(0f, rowH);
            if (beat.options.Count > 1)
            {
                // The arrows capture this fork's index, so clicking them flips that fork even when
                // another beat is selected.
                MakeForkArrow(rowRt, "PrevCase", "‹", new Vector2(0.06f, 0.5f), () => FlipCaseAt(index, -1));
                MakeForkArrow(rowRt, "NextCase", "›", new Vector2(0.94f, 0.5f), () => FlipCaseAt(index, 1));
            }
            y += rowH;
            if (beat.options.Count > 1)
            {
                // A 1-based "n of m" counter, localized through Loc.T, in a strip one BEAT_GAP
                // tall.
                TextMeshProUGUI counter = MakeText(rt, "Counter", string.Format(Loc.T("{0} of {1}", null), beat.optionIndex + 1, beat.options.Count),
                    TAG_FONT, Palette.WithAlpha(Palette.Parchment.Shadow, 0.6f), FontConfig.GetSecondaryTMPFontAsset());
                RectTransform crt = counter.rectTransform;
                crt.anchorMin = new Vector2(0f, 1f);
                crt.anchorMax = new Vector2(1f, 1f);
                crt.pivot = new Vector2(0.5f, 1f);
                crt.anchoredPosition = new Vector2(0f, -y);
                crt.sizeDelta = new Vector2(0f, BEAT_GAP);
                counter.alignment = TextAlignmentOptions.Center;
                y += BEAT_GAP;
            }
            // Example: a 40 px prompt gives y = 50, a 56 px row takes it to 106, and the counter
            // to 132; the height is never below 34.
            rt.sizeDelta = new Vector2(w, Mathf.Max(y, 34f));
            return go;
        }

        private void MakeForkArrow(RectTransform parent, string name, string glyph, Vector2 anchor, UnityEngine.Events.UnityAction onClick)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(56f, 56f);
            TextMeshProUGUI tmp = MakeText(rt, "Glyph", glyph, 40f, Palette.Parchment.Shadow, FontConfig.GetSecondaryTMPFontAsset());
            RectTransform trt = tmp.rectTransform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero;
            trt.offsetMax = Vector2.zero;
            tmp.alignment = TextAlignmentOptions.Center;
            // MakeText disables raycasts, so they are turned back on here for the glyph to receive
            // the button's clicks.
            tmp.raycastTarget = true;
            Button btn = go.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.targetGraphic = tmp;
            btn.onClick.AddListener(onClick);
            HoverScale hover = go.AddComponent<HoverScale>();
            hover.target = rt;
            hover.scaleFromCenter = true;
        }

        private TextMeshProUGUI MakeText(RectTransform parent, string name, string text, float size, Color color, TMP_FontAsset font)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();
            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;
            tmp.text = text;
            tmp.fontSize = size;
            tmp.color = color;
            // Text is click-through by default so it doesn't block the item or button it sits on.
            tmp.raycastTarget = false;
            return tmp;
        }

        /// <summary>˄ / ˅ arrow: a plain step, or with Shift held a step to the speaker's previous / next line.</summary>
        private void MakeStepArrow(RectTransform parent, string name, string glyph, Vector2 anchor, Vector2 offset, int dir)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = anchor;
            // With the pivot equal to the anchor, the arrow hangs inside the page edge: the top
            // arrow's top is 8 px below the page top, and the 44 px height fits the band beside
            // the viewport.
            rt.pivot = anchor;
            rt.anchoredPosition = offset;
            rt.sizeDelta = new Vector2(72f, 44f);
            TextMeshProUGUI tmp = MakeText(rt, "Glyph", glyph, ARROW_FONT, Palette.WithAlpha(Palette.Parchment.Shadow, 0.55f), FontConfig.GetSecondaryTMPFontAsset());
            RectTransform trt = tmp.rectTransform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero;
            trt.offsetMax = Vector2.zero;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.raycastTarget = true;
            Button btn = go.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.targetGraphic = tmp;
            btn.onClick.AddListener(() =>
            {
                // Shift is read at click time, so the same arrow steps either by beat or by
                // speaker line.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    StepSpeakerLine(dir);
                    return;
                }
                StepSelection(dir);
            });
            HoverScale hover = go.AddComponent<HoverScale>();
            hover.target = rt;
            hover.scaleFromCenter = true;
        }

        // ---- Story walk -------------------------------------------------------------------------------------

        /// <summary>Follow the story from its beginning along the chosen fork cases and collect the beats.</summary>
        private void BuildWalk()
        {
            // Cleared first, so a missing registry, bank or start element leaves an empty walk.
            _beats.Clear();
            StoryRegistry reg = StoryRegistry.Instance;
            BankManager banks = BankManager.Instance;
            if (reg == null || banks?.Dialogues == null) return;
            string language = reg.SelectedLanguage;
            string currentChapter = reg.CurrentChapterId;
            Element start = FindStart(reg);
            if (start == null) return;
            string next = start.id;
            HashSet<string> turnsSeen = new HashSet<string>();
            // Caps the walk at 4000 elements.
            int guard = 0;
            while (!string.IsNullOrEmpty(next) && guard++ < 4000)
            {
                Element el = reg.GetElement(next);
                if (el == null) break;
                switch (el.elementType)
                {
                    case ElementType.Description:
                    {
                        string text = reg.GetLocalizedText(el.id);
                        // Description text that is empty or whitespace adds no beat.
                        if (!string.IsNullOrWhiteSpace(text))
                            _beats.Add(new Beat { kind = BeatKind.Prose, id = el.id, text = text.Trim() });
                        break;
                    }
                    case ElementType.Dialogue:
                    {
                        string text = reg.GetLocalizedText(el.id);
                        // A blank dialogue adds no beat, but break still leads on to the fork
                        // check and the next connection.
                        if (string.IsNullOrWhiteSpace(text)) break;
                        // The speaker is the trimmed character of the element's language bank, in
                        // its original case.
                        string speaker = (reg.GetLanguageBankForElement(el.id)?.character ?? "").Trim();
                        string voPath = "";
                        DialogueData data = banks.Dialogues.Get(el.id);
                        if (data != null)
                        {
                            string chapter = string.IsNullOrEmpty(data.chapter) ? currentChapter : data.chapter;
                            voPath = VoiceFileResolver.ResolvePath(language, chapter, data);
                        }
                        _beats.Add(new Beat { kind = BeatKind.Dialogue, id = el.id, text = text.Trim(), speaker = speaker, voPath = voPath });
                        break;
                    }
                    case ElementType.Action:
                    {
                        ActionData action = banks.Actions?.Get(el.id);
                        // An action becomes a prose beat only when it is announced and has
                        // announcement text.
                        if (action != null && action.announced && !string.IsNullOrEmpty(action.announcement))
                            _beats.Add(new Beat { kind = BeatKind.Prose, id = el.id, text = action.announcement.Trim() });
                        break;
                    }
                    case ElementType.Turn:
                    {
                        // Reaching a turn already seen ends the walk. Both a turn and its pair are
                        // marked, so the walk jumps straight to the paired turn's first live
                        // connection.
                        if (turnsSeen.Contains(el.id))
                        {
                            next = null;
                        }
                        else
                        {
                            turnsSeen.Add(el.id);
                            Element paired = reg.GetElement(el.pairedTurnId);
                            if (paired == null)
                            {
                                next = null;
                            }
                            else
                            {
                                turnsSeen.Add(paired.id);
                                next = FirstLive(paired.outgoingConnections);
                            }
                        }
                        // continue skips the fork check below, since a turn's next step is already
                        // chosen.
                        continue;
                    }
                    case ElementType.EndOfChapter:
                        // A chapter end closes the walk with a localized "The End." beat.
                        _beats.Add(new Beat { kind = BeatKind.End, id = el.id, text = Loc.T("The End.", null) });
                        next = null;
                        continue;
                }

                // Any element that leaves the switch through break, whatever its type (including
                // types with no case above), is checked for IsFork; otherwise the walk follows its
                // first live connection.
                if (el.IsFork)
                {
                    // Options are the outgoing connections that resolve to case elements, in
                    // connection order, labelled with their trimmed localized text.
                    List<(string id, string label)> options = new List<(string id, string label)>();
                    if (el.outgoingConnections != null)
                        foreach (string caseId in el.outgoingConnections)
                        {
                            Element c = reg.GetElement(caseId);
                            if (c != null && c.IsCase)
                                options.Add((caseId, (reg.GetLocalizedText(caseId) ?? "").Trim()));
                        }
                    if (options.Count == 0)
                    {
                        // A fork with no case ends the walk at the fork, without a fork beat.
                        next = null;
                    }
                    else
                    {
                        _caseChoice.TryGetValue(el.id, out int chosen);
                        // A stored choice beyond the list is clamped: choice 5 with 3 cases
                        // becomes 2.
                        chosen = Mathf.Clamp(chosen, 0, options.Count - 1);
                        string prompt = (reg.GetLocalizedText(el.id) ?? "").Trim();
                        _beats.Add(new Beat { kind = BeatKind.Fork, id = el.id, text = prompt, options = options, optionIndex = chosen });
                        // The walk continues at the chosen case element, which then follows its
                        // own first live connection.
                        next = options[chosen].id;
                    }
                }
                else
                {
                    next = FirstLive(el.outgoingConnections);
                }
            }
            // A walk that did not end on an End beat gets a closing "To be continued..." beat with
            // an empty id; an empty walk gets none.
            if (_beats.Count > 0 && _beats[_beats.Count - 1].kind != BeatKind.End)
                _beats.Add(new Beat { kind = BeatKind.End, text = Loc.T("To be continued...", null) });
        }

        private static string FirstLive(List<string> outgoing)
        {
            // Returns the first id that is non-empty and resolves to an element; null ends the
            // caller's walk.
            if (outgoing == null) return null;
            StoryRegistry reg = StoryRegistry.Instance;
            foreach (string id in outgoing)
                if (!string.IsNullOrEmpty(id) && reg.GetElement(id) != null)
                    return id;
            return null;
        }

        /// <summary>The registered start element if it is a Beginning, else the Beginning with the lowest id.</summary>
        private static Element FindStart(StoryRegistry reg)
        {
            Element start = string.IsNullOrEmpty(reg.StartElementId) ? null : reg.GetElement(reg.StartElementId);
            if (start != null && start.elementType == ElementType.Beginning) return start;
            Element best = null;
            // Compares ids ordinally: "b10" sorts before "b2" because '1' is below '2'.
            foreach (Element el in reg.GetAllElements())
                if (el != null && el.elementType == ElementType.Beginning)
                    if (best == null || string.CompareOrdinal(el.id, best.id) < 0)
                        best = el;
            return best;
        }

        /// <summary>Every dialogue line reachable from the start, each with the fork cases that lead to it;
        /// the chosen case of each fork is walked first.</summary>
        private void BuildLineOrder()
        {
            _lineOrder.Clear();
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null) return;
            Element start = FindStart(reg);
            if (start == null) return;
            // The budget is passed by ref and shared by every branch, so it caps the whole
            // enumeration at 20000 elements.
            int budget = 20000;
            WalkRoutes(start.id, new Dictionary<string, int>(), new HashSet<string>(), new HashSet<string>(), ref budget);
        }

        private void WalkRoutes(string startId, Dictionary<string, int> route, HashSet<string> pathVisited, HashSet<string> seen, ref int budget)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            string next = startId;
            // Each element visited on any branch spends one unit of budget.
            while (!string.IsNullOrEmpty(next) && budget-- > 0)
            {
                // pathVisited holds only this path's elements, so a loop ends the branch while
                // separate branches, which get copies, may still reach the same element.
                if (!pathVisited.Add(next)) return;
                Element el = reg.GetElement(next);
                if (el == null) return;
                if (el.elementType == ElementType.Dialogue)
                {
                    // seen is shared by all branches, so each dialogue is recorded once, with the
                    // route of the first branch that reaches it. A blank line is marked seen but
                    // not recorded.
                    if (seen.Add(el.id) && !string.IsNullOrWhiteSpace(reg.GetLocalizedText(el.id)))
                    {
                        string speaker = (reg.GetLanguageBankForElement(el.id)?.character ?? "").Trim().ToLowerInvariant();
                        // The route is copied so later branches do not change what was recorded
                        // for this line.
                        _lineOrder.Add(new VoiceLine { id = el.id, speaker = speaker, route = new Dictionary<string, int>(route) });
                    }
                }
                else
                {
                    if (el.elementType == ElementType.Turn)
                    {
                        Element paired = reg.GetElement(el.pairedTurnId);
                        // A missing paired turn, or one already on this path, ends the branch.
                        if (paired == null || !pathVisited.Add(paired.id)) return;
                        next = FirstLive(paired.outgoingConnections);
                        continue;
                    }
                    if (el.elementType == ElementType.EndOfChapter) return;
                }
                if (el.IsFork)
                {
                    List<string> cases = new List<string>();
                    if (el.outgoingConnections != null)
                        foreach (string caseId in el.outgoingConnections)
                        {
                            Element c = reg.GetElement(caseId);
                            if (c != null && c.IsCase) cases.Add(caseId);
                        }
                    if (cases.Count == 0) return;
                    _caseChoice.TryGetValue(el.id, out int chosen);
                    chosen = Mathf.Clamp(chosen, 0, cases.Count - 1);
                    // Cases are tried starting at the chosen one and wrapping: with 3 cases and
                    // choice 1 the order is 1, 2, 0, so lines on the current route come first.
                    for (int i = 0; i < cases.Count; i++)
                    {
                        int pick = (chosen + i) % cases.Count;
                        // The stored index is the position among case connections, filtered the
                        // same way as BuildWalk's options, so putting it in _caseChoice makes
                        // BuildWalk take this branch.
                        Dictionary<string, int> branchRoute = new Dictionary<string, int>(route) { [el.id] = pick };
                        WalkRoutes(cases[pick], branchRoute, new HashSet<string>(pathVisited), seen, ref budget);
                    }
                    // A fork continues only through its cases, so the loop ends once every case
                    // has been walked.
                    return;
                }
                next = FirstLive(el.outgoingConnections);
            }
        }

        /// <summary>
        /// One row of the column. options and optionIndex are used only by forks, speaker and
        /// voPath only by dialogue, and the closing "To be continued..." beat has an empty id.
        /// </summary>
        private class Beat
        {
            public BeatKind kind;
            public List<(string id, string label)> options;
            public int optionIndex;
            public string id = "";
            public string text = "";
            public string speaker = "";
            public string voPath = "";
        }

        /// <summary>
        /// A reachable dialogue line: its speaker lowercased and trimmed, and the fork id to case
        /// index pairs that reach it.
        /// </summary>
        private class VoiceLine
        {
            public Dictionary<string, int> route;
            public string id = "";
            public string speaker = "";
        }

        private enum BeatKind
        {
            /// <summary>
            /// Prose comes from descriptions and announced actions; End covers both chapter ends
            /// and the closing line.
            /// </summary>
            Prose,
            Dialogue,
            Fork,
            End,
        }
    }
}
