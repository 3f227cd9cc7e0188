/*
 * Opens single-step quiz dialogs that edit one field of a story element (a sound's fade time, a
 * beginning's or end-of-chapter's name, an action's announcement) and, on confirm, write the
 * answer back through BankManager and then call StoryRegistry.NotifyChanged. Each opener reads the
 * current value to prefill the input and builds a QuizDefinition. Its confirm callback fetches the
 * element again by id, so an element that disappeared while the quiz was open is left alone. Names
 * are made unique case-insensitively against other active elements by adding a counter. The rest
 * holds UI helpers for plain and skewed panels, art-override checks for frames, the view's path,
 * selection and layer state, and small nested types for path entries, text blocks and picture
 * hit-testing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using MiroRo.Core;
using MiroRo.LayoutMaker;

namespace MiroRo.Flow
{
    public partial class LayoutMakerViewMode : MonoBehaviour
    {
        // === QUIZ OPENERS ===
        private void OpenSoundFadeQuiz(string elementId, string field)
        {
            // With no quiz runner nothing can be shown, so the opener does nothing at all. A sound
            // id the bank cannot find also stops it before any UI appears.
            if (QuizRunner.Instance == null) return;
            var sd = BankManager.Instance?.Sounds.Get(elementId);
            if (sd == null) return;

            // Any field value other than "fade_in" is treated as fade_out, both here and when the
            // answer is saved.
            float current = (field == "fade_in") ? sd.fade_in : sd.fade_out;
            string label = Loc.T(field == "fade_in" ? "fade in" : "fade out");
            var def = new QuizDefinition
            {
                Title = "Sound",
                AccentColor = Palette.GetElementColor(ElementType.Sound),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        // The step Id is the field name itself, and the confirm callback reads the
                        // answer back under that same key. The default value is written in
                        // invariant culture so it parses the same way below in any locale.
                        Id = field,
                        Prompt = Loc.F("How long does it take to {0}?", label),
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        Placeholder = Loc.T("seconds (0–5)"),
                        DefaultValue = current.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Validate = (raw, _) =>
                        {
                            // Returns a localized error text to reject the input, or null to
                            // accept it. Both bounds are inclusive: "0" and "5" pass, "2.5"
                            // passes, "5.1" is out of range and "abc" is not a number.
                            if (string.IsNullOrWhiteSpace(raw)) return Loc.T("empty");
                            if (!float.TryParse(raw, System.Globalization.NumberStyles.Float,
                                                System.Globalization.CultureInfo.InvariantCulture, out float v))
                                return Loc.T("not a number");
                            if (v < 0f || v > 5f) return Loc.T("out of range");
                            return null;
                        },
                    },
                }
            };

            // The sound is fetched again on confirm instead of reusing sd. Input that no longer
            // parses leaves the stored value unchanged. The trailing arguments pass the quiz kind,
            // the element id and the field along with the definition.
            QuizRunner.Instance.Run(def, onConfirm: answers =>
            {
                var s = BankManager.Instance?.Sounds.Get(elementId);
                if (s == null) return;
                if (answers.TryGetValue(field, out string raw) &&
                    float.TryParse(raw, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out float v))
                {
                    // The value is stored in the bank before listeners are notified, so anything
                    // reacting to NotifyChanged sees the new fade time.
                    if (field == "fade_in") s.fade_in = v; else s.fade_out = v;
                    BankManager.Instance.Sounds.Update(s);
                    StoryRegistry.Instance?.NotifyChanged();
                }
            }, onCancel: () => { }, QuizKind.SoundDeets, elementId, field, null, null);
        }


        /// <summary>
        /// Dispatches clicks on a beginning's inline links. "origin" marks this element as the
        /// story start, "name" opens the rename quiz, and any other link id is ignored.
        /// </summary>
        private void OnBeginningLinkClicked(string elementId, string linkId)
        {
            if (linkId == "origin")
            {
                // Make THIS beginning the start of the whole story.
                StoryRegistry.Instance?.SetStartElement(elementId);
                StoryRegistry.Instance?.NotifyChanged();
            }
            else if (linkId == "name")
            {
                OpenBeginningNameQuiz(elementId);
            }
        }

        // The Beginning's NAME quiz. The name lives on BeginningData.
        private void OpenBeginningNameQuiz(string elementId)
        {
            // If the beginning is missing, the quiz still opens with an empty default, but the
            // confirm callback then finds nothing and saves nothing.
            if (QuizRunner.Instance == null) return;
            var data = BankManager.Instance?.Beginnings.Get(elementId);
            string current = data?.name ?? "";
            var def = new QuizDefinition
            {
                Title = "Beginning",
                AccentColor = Palette.GetElementColor(ElementType.Beginning),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "name",
                        Prompt = Loc.T("Name this beginning."),
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        DefaultValue = current,
                    },
                }
            };

            QuizRunner.Instance.Run(def, onConfirm: answers =>
            {
                var d = BankManager.Instance?.Beginnings.Get(elementId);
                if (d == null) return;
                // A missing key or a null answer becomes an empty string. Trimming means an answer
                // of only spaces clears the name.
                string typed = answers.ContainsKey("name") ? (answers["name"] ?? "").Trim() : "";
                if (!string.IsNullOrEmpty(typed))          // dedupe, but empty is allowed (just no name)
                {
                    string stem = typed;
                    int n = 2;
                    // The counter always goes on the original stem and does not pile up. If
                    // another beginning already has "Intro", the name becomes "Intro 2"; if that
                    // is taken too, "Intro 3". The check ignores case, so "intro" also clashes
                    // with "Intro".
                    while (IsBeginningNameTakenByOther(typed, elementId)) { typed = $"{stem} {n}"; n++; }
                }
                d.name = typed;
                BankManager.Instance.Beginnings.Update(d);
                StoryRegistry.Instance?.NotifyChanged();
            }, onCancel: () => { }, QuizKind.BeginningName, elementId, null, null, null);
        }

        /// <summary>
        /// True only when some active beginning other than exceptId has a non-empty name equal to
        /// name, ignoring case. Unnamed beginnings never clash. If the bank or its list is missing
        /// the result is false, so the typed name is kept as it is.
        /// </summary>
        private bool IsBeginningNameTakenByOther(string name, string exceptId)
        {
            var all = BankManager.Instance?.Beginnings.GetActive();
            if (all == null) return false;
            foreach (var b in all)
            {
                if (b.id == exceptId) continue;
                if (!string.IsNullOrEmpty(b.name) &&
                    b.name.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Same flow as the beginning name quiz, but it reads and writes the end-of-chapter bank
        /// and checks for clashes with IsEocNameTakenByOther.
        /// </summary>
        public void OpenEocNameQuiz(string elementId)
        {
            if (QuizRunner.Instance == null) return;
            var data = BankManager.Instance?.Eocs.Get(elementId);
            string current = data?.name ?? "";
            var def = new QuizDefinition
            {
                Title = Loc.T("End of Chapter"),
                AccentColor = Palette.GetElementColor(ElementType.EndOfChapter),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "name",
                        Prompt = Loc.T("Name this ending."),
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        DefaultValue = current,
                    },
                }
            };

            QuizRunner.Instance.Run(def, onConfirm: answers =>
            {
                var d = BankManager.Instance?.Eocs.Get(elementId);
                if (d == null) return;
                string typed = answers.ContainsKey("name") ? (answers["name"] ?? "").Trim() : "";
                if (!string.IsNullOrEmpty(typed))
                {
                    string stem = typed;
                    int n = 2;
                    // Same stem-plus-counter loop as for beginnings. It only checks end-of-chapter
                    // names, so a beginning and an ending may share a name.
                    while (IsEocNameTakenByOther(typed, elementId)) { typed = $"{stem} {n}"; n++; }
                }
                d.name = typed;
                BankManager.Instance.Eocs.Update(d);
                StoryRegistry.Instance?.NotifyChanged();
            }, onCancel: () => { }, QuizKind.EndOfChapterName, elementId, null, null, null);
        }

        /// <summary>
        /// Unlike the name quizzes, this step has no validator, no compact input and no dedupe, and
        /// an empty announcement is stored as it is.
        /// </summary>
        private void OpenActionAnnouncementQuiz(string elementId)
        {
            if (QuizRunner.Instance == null) return;
            var data = BankManager.Instance?.Actions.Get(elementId);
            string current = data?.announcement ?? "";
            var def = new QuizDefinition
            {
                Title = "Action",
                AccentColor = Palette.GetElementColor(ElementType.Action),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "announcement",
                        Prompt = Loc.T("Summarize this variable change to your reader."),
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        DefaultValue = current,
                    },
                }
            };

            QuizRunner.Instance.Run(def, onConfirm: answers =>
            {
                var d = BankManager.Instance?.Actions.Get(elementId);
                if (d == null) return;
                // A missing or null answer clears the announcement instead of keeping the old one.
                d.announcement = answers.ContainsKey("announcement") ? (answers["announcement"] ?? "").Trim() : "";
                BankManager.Instance.Actions.Update(d);
                StoryRegistry.Instance?.NotifyChanged();
            }, onCancel: () => { }, QuizKind.ActionAnnouncement, elementId, null, null, null);
        }

        /// <summary>
        /// Mirror of IsBeginningNameTakenByOther for end-of-chapter elements: same rules, it skips
        /// exceptId and unnamed entries, and a missing list gives false.
        /// </summary>
        private bool IsEocNameTakenByOther(string name, string exceptId)
        {
            var all = BankManager.Instance?.Eocs.GetActive();
            if (all == null) return false;
            foreach (var b in all)
            {
                if (b.id == exceptId) continue;
                if (!string.IsNullOrEmpty(b.name) &&
                    b.name.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        // === PANEL OVERLAYS ===

        private GameObject CreatePanel(Transform parent, string name, Color color,
            Vector2 anchorMin, Vector2 anchorMax,
            Vector2 offsetMin, Vector2 offsetMax)
        {
            // Builds a GameObject with a RectTransform set from the given anchors and offsets and
            // a plain Image tinted with color. Image keeps its default raycast setting, unlike the
            // cutouts below.
            GameObject panel = new GameObject(name);
            panel.transform.SetParent(parent, false);
            RectTransform rt = panel.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;
            Image image = panel.AddComponent<Image>();
            image.color = color;
            return panel;
        }

        // One parallelogram: fill + optional colored border. The shape is Cutout (skewable
        // Graphic); border = a second Cutout on the same rect, drawn first, with the fill
        // inset by the border thickness.
        private static RectTransform BuildSkewedCutout(Transform parent, string name,
            Color fill, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size,
            Vector2 bl, Vector2 br, Vector2 tl, Vector2 tr,
            Color? border = null, float borderThickness = 0f)
        {
            // A single anchor point is used for both min and max, so the shape's size comes only
            // from sizeDelta and does not stretch with the parent.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchor; rt.anchorMax = anchor; rt.pivot = pivot;
            rt.anchoredPosition = position; rt.sizeDelta = size;

            // A border is drawn only when a border color is given and the thickness is above zero.
            // A color with thickness 0 gives a plain fill shape.
            bool hasBorder = border.HasValue && borderThickness > 0f;

            var outer = go.AddComponent<Cutout>();
            outer.color = hasBorder ? border.Value : fill;
            outer.SetCorners(bl, br, tl, tr);
            // Raycasts are turned off so the shape never swallows pointer events meant for
            // elements beneath it.
            outer.raycastTarget = false;

            // With no border the outer rect itself is returned. With a border the inner fill rect
            // is returned, so callers should parent their content to the returned rect and not to
            // its parent.
            if (!hasBorder) return rt;

            // The fill is a child, so Unity UI draws it after the outer shape and it covers the
            // border color except at the inset edge. A 100×40 rect with thickness 2 leaves a 96×36
            // fill.
            var inner = new GameObject("Fill");
            inner.transform.SetParent(go.transform, false);
            var irt = inner.AddComponent<RectTransform>();
            irt.anchorMin = Vector2.zero;
            irt.anchorMax = Vector2.one;
            irt.offsetMin = new Vector2(borderThickness, borderThickness);
            irt.offsetMax = new Vector2(-borderThickness, -borderThickness);

            var ic = inner.AddComponent<Cutout>();
            ic.color = fill;
            ic.SetCorners(bl, br, tl, tr);
            ic.raycastTarget = false;

            return irt;
        }
        // Per-frame: is there an artist override for THIS frame's sketch?
        private static bool HasArtFor(string frameId)
        {
            // False for an empty frame id or a missing BankManager; otherwise the bank decides
            // using the key from GetArtKeyForFrame.
            return !string.IsNullOrEmpty(frameId) && BankManager.Instance != null &&
                   BankManager.Instance.HasArtOverride(GetArtKeyForFrame(frameId));
        }

        // The override key is the element's stencil name, or elementId_sketch when it has none.
        private static string GetArtKeyForFrame(string frameId)
        {
            Element el = StoryRegistry.Instance?.GetElement(frameId);
            // A missing element or an empty stencil name both fall back to the frame id plus
            // "_sketch", so "f12" becomes "f12_sketch".
            return !string.IsNullOrEmpty(el?.stencilName) ? el.stencilName : frameId + "_sketch";
        }

        // Refreshes the toolbar dimming, the swatches and the bubble of the selected frame
        // after its art override changed.
        public static void NotifyArtOverrideChanged(string frameId)
        {
            // Does nothing unless the view, its toolbar and the selected entry exist, and unless
            // the changed frame is the one selected.
            var inst = Instance;
            if (inst == null || inst._toolbar == null) return;

            var member = inst.SelectedEntry;
            if (member == null || member.elementId != frameId) return;

            // A non-frame selection gives hasArt false, so the toolbar is not dimmed and the
            // swatches stay hidden. For a frame with art the toolbar is dimmed and the swatches
            // and bubble are hidden. For a frame without art the swatches and bubble are shown.
            bool hasArt = member.elementType == ElementType.Frame && HasArtFor(frameId);
            inst._toolbar.SetDimmed(hasArt);
            inst.ShowSwatches(member.elementType == ElementType.Frame && !hasArt);

            var bubble = inst.FindBubbleForFrame(frameId);
            if (bubble != null) bubble.gameObject.SetActive(!hasArt);
        }

        private TimelineDirection _timelineDirection = TimelineDirection.LeftToRight;

        // THE path. Flat: sheet members sit contiguously.
        private List<PathEntry> _path = new List<PathEntry>();

        private Dictionary<string, string> _sheetNavMemory = new Dictionary<string, string>();
        private List<SheetRoutes.Route> _routes = new List<SheetRoutes.Route>();
        /// <summary>
        /// Starts at 1 rather than 0.
        /// </summary>
        private float _playheadT = 1f;
        private readonly Dictionary<string, (string route, float t)> _sheetPlayhead
            = new Dictionary<string, (string route, float t)>();

        /// <summary>
        /// -1 means nothing is selected and nothing has appeared yet.
        /// </summary>
        private int _selectedIndex = -1;    // flat index into _path
        private int _reachIndex = -1;       // furthest index that has appeared

        private List<LayoutMakerLayer> _layers = new List<LayoutMakerLayer>();
        private int _displayedSelectedIndex = -1;
        private readonly HashSet<string> _focusedSheetMembers = new HashSet<string>();
        /// <summary>
        /// A negative value acts as "no deadline set", like the -1 index sentinels above.
        /// </summary>
        private float _autoEnterDeadline = -1f;

        private readonly List<RectTransform> _grabBars = new List<RectTransform>();

        private float _markInk = 1f;

        private readonly Dictionary<string, float> _layerFade = new Dictionary<string, float>();

        // element ids whose layer was showing in the previous layout pass
        private readonly HashSet<string> _wasShowing = new HashSet<string>();

        // Layers that left _layers but have not been reset yet.
        private readonly List<(LayoutMakerLayer layer, float fade)> _retiring
            = new List<(LayoutMakerLayer, float)>();

        /// <summary>
        /// Anchors are fractions of the parent. The embedded rect spans 0.781 − 0.219 = 0.562 of
        /// the width, centred horizontally (0.219 + 0.781 = 1), and 0.911 − 0.315 = 0.596 of the
        /// height, set above centre.
        /// </summary>
        private static readonly Vector2 EMBEDDED_ANCHOR_MIN = new Vector2(0.219f, 0.315f);
        private static readonly Vector2 EMBEDDED_ANCHOR_MAX = new Vector2(0.781f, 0.911f);

        /// <summary>
        /// Buffers reused between calls so repeated queries do not allocate. Because they are
        /// static, every instance shares them, so a caller must finish with a buffer before the
        /// next call fills it again.
        /// </summary>
        private static readonly UnityEngine.Vector3[] _cornerScratch = new UnityEngine.Vector3[4];
        private static readonly System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>
            _quadDragRaycastScratch = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>(8);

        // === SECTIONS ===

        // THE canonical path-entry type.
        private class PathEntry
        {
            public string elementId;
            public ElementType elementType;
            public string sheetId;
            public List<string> branches;
            public int chosenGate;
        }

        /// <summary>
        /// Groups the parts of one text block: its rect, label, two CanvasGroups, a backing plate
        /// with its height and padding, two strings, two alpha values and a callback. It has no
        /// behaviour of its own.
        /// </summary>
        private sealed class Words
        {
            public RectTransform Rect;
            public TextMeshProUGUI Label;
            public CanvasGroup Dim;
            public CanvasGroup Ink;
            public RectTransform Plate;
            public float PlateH;
            public float PlatePad;
            public string Want;
            public string Shown;
            public float DimAlpha;
            public float InkAlpha;
            public Action Fitted;
        }

        // Invisible graphic that only catches raycasts where a picture lies under the pointer.
        private class PicturePicker : MaskableGraphic, ICanvasRaycastFilter,
            UnityEngine.EventSystems.IPointerClickHandler, UnityEngine.EventSystems.IPointerDownHandler
        {
            /// <summary>
            /// Clears the mesh so the graphic draws nothing but still takes part in UI raycasting.
            /// </summary>
            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
            }

            /// <summary>
            /// The raycast filter accepts a hit only where PictureUnder finds an element.
            /// Everywhere else the pointer passes through to graphics behind this one.
            /// </summary>
            public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
            {
                return LayoutMakerViewMode.Instance?.PictureUnder(screenPoint, eventCamera) != null;
            }

            public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e)
            {
            }

            public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
            {
                // A press that turned into a drag is not treated as a pick. The element is looked
                // up again at the release position, not where the press began.
                if (e.dragging) return;
                string elementId = LayoutMakerViewMode.Instance?.PictureUnder(e.position, e.pressEventCamera);
                if (!string.IsNullOrEmpty(elementId))
                    LayoutMakerViewMode.Instance.PickElement(elementId);
            }
        }
    }
    /// <summary>
    /// Sits on a TextMeshPro sentence and passes clicks on its link tags to the host view as link
    /// ids.
    /// </summary>
    internal class FrameSentenceClickHandler : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
    {
        public LayoutMakerViewMode host;
        public TMPro.TextMeshProUGUI tmp;

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Both references must be set, for example by the code that adds this component; until
            // then clicks are ignored.
            if (host == null || tmp == null) return;
            int linkIndex = TMPro.TMP_TextUtilities.FindIntersectingLink(tmp, eventData.position, eventData.pressEventCamera);
            // FindIntersectingLink returns -1 when no link lies under the pointer, so plain text
            // clicks are ignored.
            if (linkIndex < 0) return;

            // The link id is passed on exactly as written in the text's link tag, with no checks
            // of its own.
            string linkId = tmp.textInfo.linkInfo[linkIndex].GetLinkID();
            host.OnHeaderSentenceLinkClicked(linkId);
        }
    }
}
