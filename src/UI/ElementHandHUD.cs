/*
 * Builds, in Start, a screen-space overlay canvas with a column of clickable element labels down
 * the left edge and four word buttons in the right-hand corners. Each frame, Update copies the
 * input handler's pending card, quiz and turn state into currentPendingType. It then animates each
 * label between its short collapsed form and its full name, revealing characters one at a time and
 * blending the color toward the element's palette color. Clicking a label arms that element on the
 * input handler, or clears the pending state if that element is already the armed one. Hover comes
 * from pointer events or from SetHoverForCapture. The right-side buttons hand off to the managers
 * panel, the feedback box, Writer's View and the legend panel's Play, and the Play label is polled
 * so it can show a loading word during a launch.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Flow;
using MiroRo.Input;

namespace MiroRo.UI
{
    // The element-type "hand": labels stacked down the screen's left edge. At rest each
    // shows only its hotkey letter; hovering one (or arming it) reveals the element's full
    // name. Clicking an element arms a pending card that the viewport preview card then
    // renders.
    public class ElementHandHUD : MonoBehaviour
    {
        /// <summary>
        /// Per-label animation state. The hovered flag is written by both the pointer-enter/exit
        /// triggers and SetHoverForCapture, so whichever wrote last wins until the next event.
        /// </summary>
        private class Glyph
        {
            public ElementType type;
            public TextMeshProUGUI tmp;
            public bool hovered;
            public float animProgress;     // 0 = collapsed glyph, 1 = expanded full name
            public bool textIsExpanded;    // which string tmp.text currently holds
            public bool committedToReveal; // true while expanding or settling fully expanded
        }

        private const float GlyphFontSize = 64f;
        /// <summary>
        /// TopFrac and BottomFrac are the screen-height margins left empty above the first label
        /// and below the last; the labels spread evenly over the remaining 0.88 of the height.
        /// </summary>
        private const float TopFrac = 0.08f;
        private const float BottomFrac = 0.04f;
        private const float LeftInsetPx = 24f;
        /// <summary>
        /// Seconds spent revealing each character beyond the collapsed label; collapsing runs
        /// CollapseSpeedMultiplier times faster per character.
        /// </summary>
        private const float CharRevealDuration = 0.02f;
        private const float CollapseSpeedMultiplier = 1.5f;
        /// <summary>
        /// Outline thickness handed to the shared black-stroke helper for every label and button
        /// built here.
        /// </summary>
        private const float StrokeDilate = 1f;

        // Scene order top-to-bottom.
        private static readonly ElementType[] OrderedTypes =
        {
            ElementType.Frame, ElementType.Dialogue,     ElementType.Description,
            ElementType.Turn,  ElementType.ChoiceCase,   ElementType.Homecoming,
            ElementType.RiskCase, ElementType.Sound,     ElementType.Action,
            ElementType.EvaluateCase, ElementType.EndOfChapter,
        };

        // Collapsed glyph = the card's hotkey.
        private static readonly Dictionary<ElementType, string> Hotkeys =
            new Dictionary<ElementType, string>
            {
                { ElementType.Frame, "F" }, { ElementType.Dialogue, "D" },
                { ElementType.Sound, "S" }, { ElementType.Action, "A" },
                { ElementType.RiskCase, "R" }, { ElementType.EvaluateCase, "E" },
                { ElementType.ChoiceCase, "C" }, { ElementType.Homecoming, "M" },
                { ElementType.Turn, "T" }, { ElementType.EndOfChapter, "Z" },
            };

        /// <summary>
        /// Names is indexed directly, so every type in OrderedTypes needs an entry here or the
        /// lookup throws KeyNotFoundException. Hotkeys may omit types because CollapsedLabel falls
        /// back to the name.
        /// </summary>
        private static readonly Dictionary<ElementType, string> Names =
            new Dictionary<ElementType, string>
            {
                { ElementType.Frame, "Frame" }, { ElementType.Dialogue, "Dialogue" },
                { ElementType.Description, "Description" }, { ElementType.Sound, "Sound" },
                { ElementType.Action, "Action" }, { ElementType.RiskCase, "Random" },
                { ElementType.EvaluateCase, "Evaluate" }, { ElementType.ChoiceCase, "Choice" },
                { ElementType.Homecoming, "Merge Path" }, { ElementType.Turn, "Turn" },
                { ElementType.EndOfChapter, "End of chapter" },
            };
        /// <summary>
        /// Set by Awake to the first instance that wakes; any later duplicate destroys its own
        /// object and leaves this pointing at the first.
        /// </summary>
        public static ElementHandHUD Instance { get; private set; }
        private Canvas canvas;
        private InputHandler inputHandler;
        private RectTransform glyphLayer;
        /// <summary>
        /// The element highlighted as armed, refreshed from the input handler on every frame the
        /// world is awake. HandleClick reads it to decide between arming and disarming.
        /// </summary>
        private ElementType? currentPendingType;
        private TextMeshProUGUI playLabel;
        private Button playButton;
        /// <summary>
        /// Unscaled time at which the Play label is next checked; starting at zero makes the first
        /// awake frame check at once.
        /// </summary>
        private float _nextPlayLabelPoll;
        private readonly List<Glyph> glyphs = new List<Glyph>();

        private static string CollapsedLabel(ElementType type)
        {
            // Types without a hotkey fall back to the first two letters of their name, so
            // Description, which has no Hotkeys entry, collapses to "De".
            return Hotkeys.TryGetValue(type, out string key) ? key : Names[type].Substring(0, 2);
        }

        private void Awake()
        {
            // Only ONE hand of glyphs must exist at a time, or every letter ends up stacked twice.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        private void Start()
        {
            // The handler is looked up here and again in Update while it is still null; every
            // method that talks to it returns early when it is missing.
            inputHandler = FindObjectOfType<InputHandler>();
            // BuildCanvas must run first, because every later builder parents to the canvas or the
            // glyph layer it creates. BuildPlayButton also sets playLabel, which UpdatePlayLabel
            // needs.
            BuildCanvas();
            BuildGlyphs();
            BuildManagersButton();
            BuildComplainButton();
            BuildPlayButton();
            BuildWriterButton();
        }

        /// <summary>
        /// While the world is asleep nothing here runs, so label animations and the Play label stay
        /// frozen wherever they were.
        /// </summary>
        private void Update()
        {
            // The HUD goes silent while the World is asleep (Writer's View).
            if (WriterViewMode.WorldAsleep) return;

            // The input handler may not have been found yet; look it up again.
            if (inputHandler == null) inputHandler = FindObjectOfType<InputHandler>();
            // Pending state is read before the visuals so this frame's animation targets the
            // element that is armed right now.
            UpdatePendingState();
            UpdateGlyphVisuals();
            // Poll the Play label ~4Hz rather than per-frame.
            if (Time.unscaledTime >= _nextPlayLabelPoll)
            {
                // The next poll is measured in unscaled time, so the label keeps updating at a
                // time scale of zero. The glyph animation uses Time.deltaTime and stops in that
                // case.
                _nextPlayLabelPoll = Time.unscaledTime + 0.25f;
                UpdatePlayLabel();
            }
        }

        private void BuildCanvas()
        {
            GameObject canvasObj = new GameObject("ElementPaletteCanvas");
            canvasObj.transform.SetParent(transform);
            canvas = canvasObj.AddComponent<Canvas>();
            // An overlay canvas draws over the scene without a camera; sortingOrder 100 puts it
            // above overlay canvases with lower orders.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            HUDLayout.ConfigureScaler(scaler);
            // The GraphicRaycaster is what lets the labels' Buttons and EventTriggers receive
            // pointer events at all.
            canvasObj.AddComponent<GraphicRaycaster>();

            // Glyphs are children of this stretch-tall layer so each can anchor by fraction
            // and center itself vertically while still glued to the left edge.
            GameObject layerObj = new GameObject("GlyphLayer");
            layerObj.transform.SetParent(canvasObj.transform, false);
            glyphLayer = layerObj.AddComponent<RectTransform>();
            // X anchors at 0 and Y anchors from 0 to 1 with zero height delta make the layer as
            // tall as the canvas and 400 units wide, pinned to the left edge.
            glyphLayer.anchorMin = new Vector2(0f, 0f);
            glyphLayer.anchorMax = new Vector2(0f, 1f);
            glyphLayer.pivot = new Vector2(0f, 0.5f);
            glyphLayer.anchoredPosition = Vector2.zero;
            glyphLayer.sizeDelta = new Vector2(400f, 0f);
        }

        private void BuildGlyphs()
        {
            TMP_FontAsset font = FontConfig.GetSecondaryTMPFontAsset();
            int n = OrderedTypes.Length;
            // With no font the pivot uses 0.2, the same value GetBaselineFraction returns for a
            // font without usable line metrics.
            float baselineFraction = font != null ? GetBaselineFraction(font) : 0.2f;

            for (int i = 0; i < n; i++)
            {
                ElementType type = OrderedTypes[i];
                // t runs from 0 for the first label to 1 for the last. With 11 types, label 5 gets
                // t = 0.5 and anchorY = 1 - (0.08 + 0.5 * 0.88) = 0.48; the first label sits at
                // 0.92 and the last at 0.04.
                float t = n > 1 ? (float)i / (n - 1) : 0.5f;
                float anchorY = 1f - (TopFrac + t * (1f - TopFrac - BottomFrac));

                GameObject goObj = new GameObject($"Glyph_{type}");
                goObj.transform.SetParent(glyphLayer, false);

                RectTransform rt = goObj.AddComponent<RectTransform>();
                // Equal min and max anchors give a point anchor at that height, so the label keeps
                // its own size instead of stretching with the layer.
                rt.anchorMin = new Vector2(0f, anchorY);
                rt.anchorMax = new Vector2(0f, anchorY);
                // The pivot's height is the share of a line that lies below the baseline, so the
                // anchor point falls roughly on each label's baseline rather than on a box edge.
                rt.pivot = new Vector2(0f, baselineFraction);
                rt.anchoredPosition = new Vector2(LeftInsetPx, 0f);

                TextMeshProUGUI tmp = goObj.AddComponent<TextMeshProUGUI>();
                if (font != null) tmp.font = font;
                tmp.fontSize = GlyphFontSize;
                // Every label starts collapsed, which matches textIsExpanded defaulting to false.
                tmp.text = CollapsedLabel(type);
                tmp.color = Palette.TrueWhite;
                tmp.alignment = TextAlignmentOptions.TopLeft;
                // The text is the only graphic on the label, so it must take raycasts for hover
                // and clicks to register.
                tmp.raycastTarget = true;
                ApplyBlackStroke(tmp);
                // Width follows the text; the height stays fixed to one line.
                ContentSizeFitter sizeFitter = goObj.AddComponent<ContentSizeFitter>();
                sizeFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                // An unconstrained vertical fit keeps the height set below, so growing from one
                // letter to a full name changes only the width.
                sizeFitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
                // Size to one line of the collapsed letter.
                float lineHeight = GlyphFontSize * 1.2f;
                // 64 * 1.2 = 76.8 units, one line at the glyph font size.
                rt.sizeDelta = new Vector2(0f, lineHeight);

                ElementHandHUD.Glyph glyph = new ElementHandHUD.Glyph { type = type, tmp = tmp };
                // type and glyph are declared inside the loop body, so each lambda below captures
                // its own label rather than the last one built.
                ElementType captured = type;

                Button button = goObj.AddComponent<Button>();
                button.targetGraphic = tmp;
                // With Transition None the Button applies no tint of its own on top of the
                // per-frame color blend in UpdateGlyphVisuals.
                button.transition = Selectable.Transition.None;
                button.onClick.AddListener(() => HandleClick(captured));

                // Hover detection via EventTrigger.
                EventTrigger trigger = goObj.AddComponent<EventTrigger>();
                AddTrigger(trigger, EventTriggerType.PointerEnter, () => { glyph.hovered = true; });
                AddTrigger(trigger, EventTriggerType.PointerExit, () => { glyph.hovered = false; });

                glyphs.Add(glyph);
            }
        }

        private void AddTrigger(EventTrigger trigger, EventTriggerType eventType, System.Action callback)
        {
            EventTrigger.Entry entry = new EventTrigger.Entry { eventID = eventType };
            // The listener discards the event data, so callbacks only need to know which event
            // fired.
            entry.callback.AddListener(_ => callback());
            trigger.triggers.Add(entry);
        }

        private static void ApplyBlackStroke(TextMeshProUGUI tmp)
        {
            UIWidgets.ApplyBlackTextStroke(tmp, StrokeDilate);
        }

        // Where on the font's line each string sits: fraction of the line below the baseline
        // =  Mathf.Abs(descentLine) / (ascentLine + Mathf.Abs(descentLine)).
        private static float GetBaselineFraction(TMP_FontAsset font)
        {
            var face = font.faceInfo;
            float ascent = face.ascentLine;
            float descent = -face.descentLine; // descentLine is negative
            // For example, an ascentLine of 80 and a descentLine of -20 give 20 / (80 + 20) = 0.2.
            float total = ascent + descent;
            // A total of zero or less returns 0.2, which also avoids dividing by zero.
            return total > 0 ? descent / total : 0.2f;
        }

        private void UpdatePendingState()
        {
            // With no handler, the previous pending type is kept rather than cleared.
            if (inputHandler == null) return;
            // A pending card type takes precedence over the quiz element type, and a pending turn
            // overrides both by forcing Turn.
            currentPendingType = inputHandler.PendingCardType ?? inputHandler.QuizElementType;
            if (inputHandler.IsPendingTurn) currentPendingType = ElementType.Turn;
        }

        // External hover push for viewport card drags. Null = nothing is being dragged,
        // everything returns to normal.
        public void SetHoverForCapture(ElementType? type)
        {
            // Every glyph's hovered flag is overwritten, so a drag hover replaces any pointer
            // hover until the pointer next enters or leaves a label.
            foreach (Glyph g in glyphs) g.hovered = type.HasValue && g.type == type.Value;
        }

        private void UpdateGlyphVisuals()
        {
            foreach (Glyph glyph in glyphs)
            {
                bool isPending = currentPendingType.HasValue && currentPendingType.Value == glyph.type;
                bool hoverOrPending = glyph.hovered || isPending;

                // committedToReveal makes a reveal, once started, run all the way to the full name
                // even if hover ends midway. It is cleared on reaching 1, after which a label that
                // is no longer hovered or pending collapses.
                if (hoverOrPending && glyph.animProgress < 1f)
                    glyph.committedToReveal = true;
                if (glyph.animProgress >= 1f)
                    glyph.committedToReveal = false;

                bool revealing = hoverOrPending || glyph.committedToReveal;

                int fullLen = Names[glyph.type].Length;
                int collapsedLen = CollapsedLabel(glyph.type).Length;
                // Only the characters beyond the collapsed label are timed; Max(1, ...) keeps the
                // divisor above zero when a name is no longer than its collapsed form.
                int totalChars = Mathf.Max(1, fullLen - collapsedLen);
                float perChar = revealing ? CharRevealDuration : CharRevealDuration / CollapseSpeedMultiplier;
                // The step is scaled so a full reveal takes totalChars * perChar seconds. Dialogue
                // has 8 - 1 = 7 characters, so it expands in 7 * 0.02 = 0.14 s and collapses in 7
                // * 0.02 / 1.5 ≈ 0.093 s.
                float animSpeed = Time.deltaTime / (totalChars * perChar);
                glyph.animProgress = Mathf.MoveTowards(glyph.animProgress, revealing ? 1f : 0f, animSpeed);

                // The text switches to the full name as soon as progress leaves zero, and the
                // maxVisibleCharacters limit set below hides the part not yet revealed.
                bool wantsExpanded = glyph.animProgress > 0f;
                if (wantsExpanded && !glyph.textIsExpanded)
                {
                    glyph.tmp.text = Names[glyph.type];
                    glyph.textIsExpanded = true;
                }
                else if (!wantsExpanded && glyph.textIsExpanded)
                {
                    glyph.tmp.text = CollapsedLabel(glyph.type);
                    // The visible-character limit from the expanded phase is lifted so it no
                    // longer applies once the collapsed label is back.
                    glyph.tmp.maxVisibleCharacters = int.MaxValue;
                    glyph.textIsExpanded = false;
                }

                if (glyph.textIsExpanded)
                {
                    // At progress 0.3, Dialogue shows RoundToInt(1 + 7 * 0.3) = RoundToInt(3.1) =
                    // 3 characters, "Dia".
                    int visibleCount = Mathf.RoundToInt(Mathf.Lerp(collapsedLen, fullLen, glyph.animProgress));
                    int visibleCharacters = Mathf.Max(collapsedLen, visibleCount);
                    glyph.tmp.maxVisibleCharacters = visibleCharacters;
                }
                // The color follows the same progress, so a label is pure white when collapsed and
                // fully its element color once expanded.
                glyph.tmp.color = Color.Lerp(Palette.TrueWhite, Palette.GetElementColor(glyph.type), glyph.animProgress);
            }
        }

        /// <summary>
        /// This compares against currentPendingType from the last Update, which can come from a
        /// quiz element or a pending turn. Clicking a label highlighted for either reason therefore
        /// calls ClearPendingState.
        /// </summary>
        private void HandleClick(ElementType type)
        {
            // Clicks do nothing until the input handler has been found.
            if (inputHandler == null) return;
            // Clicking the armed element again disarms it.
            if (currentPendingType.HasValue && currentPendingType.Value == type)
                inputHandler.ClearPendingState();
            else
                inputHandler.SetPendingElementType(type);
        }

        private void BuildManagersButton()
        {
            GameObject goObj = new GameObject("ManagersButton");
            // Passing false makes the child take its position relative to the canvas instead of
            // keeping its world placement.
            goObj.transform.SetParent(canvas.transform, false);

            RectTransform rt = goObj.AddComponent<RectTransform>();
            // Bottom-right corner.
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            // (-24, 24) insets the button from the bottom-right corner by the same 24 units the
            // labels use from the left edge.
            rt.anchoredPosition = new Vector2(-LeftInsetPx, LeftInsetPx);

            TMP_FontAsset font = FontConfig.GetSecondaryTMPFontAsset();
            TextMeshProUGUI tmp = goObj.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;
            tmp.text = "Managers";
            tmp.fontSize = GlyphFontSize;
            tmp.color = Palette.TrueWhite;
            tmp.alignment = TextAlignmentOptions.BottomRight;
            tmp.raycastTarget = true;
            ApplyBlackStroke(tmp);

            ContentSizeFitter sf = goObj.AddComponent<ContentSizeFitter>();
            sf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Fitting both axes to the preferred size makes the rect, and with it the clickable
            // area, hug the word.
            sf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            Button button = goObj.AddComponent<Button>();
            button.targetGraphic = tmp;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() =>
            {
                // The null-conditional makes the click do nothing when no managers panel instance
                // exists.
                ManagersLineupPanel.Instance?.Toggle();
            });

            HoverScale hs = goObj.AddComponent<HoverScale>();
            hs.target = rt;
            hs.scaleFromCenter = true;
        }

        /// The feedback button — a plain chrome word, same build pattern as the Managers
        /// button, pinned top-right.
        private void BuildComplainButton()
        {
            GameObject goObj = new GameObject("ComplainButton");
            goObj.transform.SetParent(canvas.transform, false);

            RectTransform rt = goObj.AddComponent<RectTransform>();
            // Top-right corner, one row below "Play".
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            // -120 is 96 units below the Play button's -24, the same row spacing the Writer button
            // uses below this one.
            rt.anchoredPosition = new Vector2(-LeftInsetPx, -120f);

            TMP_FontAsset font = FontConfig.GetSecondaryTMPFontAsset();
            TextMeshProUGUI tmp = goObj.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;
            // The word is set through LocalizedText rather than assigned directly, as the other
            // buttons' words are.
            LocalizedText.Apply(tmp, "Feedback", null);
            tmp.fontSize = GlyphFontSize;
            tmp.color = Palette.TrueWhite;
            tmp.alignment = TextAlignmentOptions.TopRight;
            tmp.raycastTarget = true;
            ApplyBlackStroke(tmp);

            ContentSizeFitter sf = goObj.AddComponent<ContentSizeFitter>();
            sf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            sf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            Button button = goObj.AddComponent<Button>();
            button.targetGraphic = tmp;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() =>
            {
                // Unlike the Managers button, this calls Open rather than Toggle.
                ComplaintBox.Open();
            });

            HoverScale hs = goObj.AddComponent<HoverScale>();
            hs.target = rt;
            hs.scaleFromCenter = true;
        }

        /// "Writer": enters Writer's View unless it is already active.
        private void BuildWriterButton()
        {
            GameObject goObj = new GameObject("WriterButton");
            goObj.transform.SetParent(canvas.transform, false);

            RectTransform rt = goObj.AddComponent<RectTransform>();
            // Top-right corner, one HUD row (96f) below ComplainButton's y = -120f.
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-LeftInsetPx, -216f);

            TMP_FontAsset font = FontConfig.GetSecondaryTMPFontAsset();
            TextMeshProUGUI tmp = goObj.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;
            tmp.text = "Writer";
            tmp.fontSize = GlyphFontSize;
            tmp.color = Palette.TrueWhite;
            tmp.alignment = TextAlignmentOptions.TopRight;
            tmp.raycastTarget = true;
            ApplyBlackStroke(tmp);

            ContentSizeFitter sf = goObj.AddComponent<ContentSizeFitter>();
            sf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            sf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            Button button = goObj.AddComponent<Button>();
            button.targetGraphic = tmp;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() =>
            {
                // Clicks do nothing while Writer's View is already active or when no
                // WriterViewMode instance exists.
                if (WriterViewMode.Instance != null && !WriterViewMode.Instance.IsActive)
                    WriterViewMode.Instance.Enter(false);
            });

            HoverScale hs = goObj.AddComponent<HoverScale>();
            hs.target = rt;
            hs.scaleFromCenter = true;
        }

        private void BuildPlayButton()
        {
            GameObject goObj = new GameObject("PlayButton");
            goObj.transform.SetParent(canvas.transform, false);

            RectTransform rt = goObj.AddComponent<RectTransform>();
            // Pinned top-right, matching the Managers button's inset.
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            // (-24, -24) sets the top row; the Feedback and Writer buttons sit 96 and 192 units
            // further down.
            rt.anchoredPosition = new Vector2(-LeftInsetPx, -LeftInsetPx);

            TMP_FontAsset font = FontConfig.GetSecondaryTMPFontAsset();
            TextMeshProUGUI tmp = goObj.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;
            tmp.text = "Play";
            tmp.fontSize = GlyphFontSize;
            tmp.color = Palette.TrueWhite;
            tmp.alignment = TextAlignmentOptions.TopRight;
            tmp.raycastTarget = true;
            ApplyBlackStroke(tmp);
            // Kept so UpdatePlayLabel can swap the word while a launch is in progress.
            playLabel = tmp;

            ContentSizeFitter sf = goObj.AddComponent<ContentSizeFitter>();
            sf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            sf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            Button button = goObj.AddComponent<Button>();
            button.targetGraphic = tmp;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() =>
            {
                // Play is forwarded to the legend panel and does nothing when no instance exists.
                LegendManagerPanel.Instance?.Play();
            });
            playButton = button;

            HoverScale hs = goObj.AddComponent<HoverScale>();
            hs.target = rt;
            hs.scaleFromCenter = true;

            // A transparent hit area padded beyond the glyph, so the clickable area keeps
            // pace with HoverScale's growth.
            AddPaddedHitArea(goObj, padX: 16f, padY: 8f);
        }

        // Pad the clickable hitbox beyond its visible glyph: a transparent Image stretched
        // over the parent with outward offsets.
        private static void AddPaddedHitArea(GameObject buttonObj, float padX, float padY)
        {
            GameObject hitObj = new GameObject("HitArea");
            hitObj.transform.SetParent(buttonObj.transform, false);
            RectTransform rt = hitObj.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Offsets of 16 and 8 units on each side make the hit rect 32 units wider and 16 units
            // taller than the button's own rect.
            rt.offsetMin = new Vector2(-padX, -padY);
            rt.offsetMax = new Vector2( padX,  padY);
            Image img = hitObj.AddComponent<Image>();
            img.color = Palette.Transparent;
            // The Image is fully transparent but still takes raycasts. A click on it reaches the
            // parent's Button, because Unity's event system passes the click up to the nearest
            // ancestor with a click handler.
            img.raycastTarget = true;
            // As the first child it draws before, and so behind, the button's other children.
            hitObj.transform.SetAsFirstSibling();
        }

        private void UpdatePlayLabel()
        {
            if (playLabel == null) return;
            // The label follows LegendManagerPanel.IsLaunching; with no panel present it stays
            // "Play", and it is written only when the wanted word differs from the current one.
            string want = LegendManagerPanel.Instance != null && LegendManagerPanel.Instance.IsLaunching
                ? "Loading…" : "Play";
            if (playLabel.text != want) playLabel.text = want;
        }

    }
}
