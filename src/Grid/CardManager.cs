using System.Collections.Generic;
using UnityEngine;
using TMPro;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;

namespace MiroRo.Grid
{
    /// <summary>
    /// Builds and keeps one card GameObject per element of the current chapter on the map:
    /// a flat face and border in the element's colours, a label that stays readable under the
    /// view roll, a breathing selection ring, a route highlight and the focus/unreachable dims.
    /// Forks are drawn by ForkManager and get no card here. Sizes are world units; a card's
    /// height runs along the story flow (data x), its width across it (data y).
    /// </summary>
    public class CardManager : MonoBehaviour
    {
        public static CardManager Instance { get; private set; }

        /// <summary>Size of a plain card.</summary>
        public float CardWidth = 1f;
        public float CardHeight = 0.7f;

        /// <summary>Case cards are text cards: wider, and at least this tall (ForkManager agrees).</summary>
        private const float CASE_CARD_WIDTH = 3.2f;
        private const float CASE_CARD_HEIGHT = 1.79f;
        /// <summary>Point-like markers (sound, homecoming) are discs of this diameter.</summary>
        private const float MARKER_DIAMETER = 0.7f;

        private const float CARD_Z = 0f;
        private const float BORDER_WIDTH = 0.04f;
        private const float SELECTION_WIDTH = 0.07f;
        private const float SELECTION_GAP = 0.05f;
        private const float ROUTE_WIDTH = 0.06f;
        private const float LABEL_FONT_SIZE = 1.6f;
        private const int LABEL_MAX_CHARS = 40;

        /// <summary>Dim levels, the same as ForkManager's: focus-dark is near black, unreachable is grey.</summary>
        private const float FOCUS_DARK_GRAY = 0.0f;
        private const float FOCUS_DARK_BRIGHT = 0.1f;

        /// <summary>Elements staged or parked below this on either axis are off the map.</summary>
        private const float OFFSCREEN_LIMIT = -5000f;

        private readonly Dictionary<string, GameObject> _visuals = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, string> _labels = new Dictionary<string, string>();
        private HashSet<string> _selected = new HashSet<string>();
        private HashSet<string> _focusDark = new HashSet<string>();
        private HashSet<string> _unreachable = new HashSet<string>();
        private HashSet<string> _litRoute;
        private StoryRegistry _subscribed;
        private bool _dirty;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (_subscribed != null) _subscribed.OnRegistryChanged -= MarkDirty;
            if (Instance == this) Instance = null;
        }

        private void MarkDirty() => _dirty = true;

        private void LateUpdate()
        {
            // The registry may be created after this manager; follow its change event once it
            // exists so edits that nobody rebuilds for still reach the map.
            StoryRegistry registry = StoryRegistry.Instance;
            if (registry != _subscribed)
            {
                if (_subscribed != null) _subscribed.OnRegistryChanged -= MarkDirty;
                _subscribed = registry;
                if (registry != null) registry.OnRegistryChanged += MarkDirty;
                _dirty = true;
            }
            if (_dirty) RebuildVisuals();
        }

        #region Sizes

        /// <summary>Card size (width across the flow, height along it) of an element.</summary>
        public Vector2 GetElementSize(string elementId)
        {
            Element el = StoryRegistry.Instance?.GetElement(elementId);
            if (el == null) return new Vector2(CardWidth, CardHeight);
            return SizeOf(el.elementType);
        }

        private Vector2 SizeOf(ElementType type)
        {
            switch (type)
            {
                case ElementType.ChoiceCase:
                case ElementType.EvaluateCase:
                case ElementType.RiskCase:
                    return new Vector2(CASE_CARD_WIDTH, CASE_CARD_HEIGHT);
                case ElementType.Sound:
                case ElementType.Homecoming:
                    return new Vector2(MARKER_DIAMETER, MARKER_DIAMETER);
                default:
                    return new Vector2(CardWidth, CardHeight);
            }
        }

        /// <summary>Distance along the flow from an element's centre to where links leave it.</summary>
        public float GetFlowExitOffset(string elementId) => GetElementSize(elementId).y * 0.5f;

        /// <summary>Distance along the flow from an element's centre to where links arrive.</summary>
        public float GetFlowEntryOffset(string elementId) => GetElementSize(elementId).y * 0.5f;

        /// <summary>
        /// Whether an element's visual turns with the view roll so it stays upright. Discs
        /// (sound, homecoming) do; rectangular cards stay aligned with the flow and only their
        /// label turns (ViewRotatableLabel).
        /// </summary>
        public static bool CountersRoll(Element element)
        {
            return element != null && IsMarker(element.elementType);
        }

        private static bool IsMarker(ElementType type) => type == ElementType.Sound || type == ElementType.Homecoming;

        #endregion

        #region Visuals

        /// <summary>Every card visual by element id (the harness's dumpcards).</summary>
        public IEnumerable<KeyValuePair<string, GameObject>> DriveVisuals()
        {
            return _visuals;
        }

        /// <summary>
        /// Brings the cards in line with the registry: a card for every element of the current
        /// chapter on the map, none for anything else, and each card's place, label and state
        /// refreshed.
        /// </summary>
        public void RebuildVisuals()
        {
            _dirty = false;
            StoryRegistry registry = StoryRegistry.Instance;
            var wanted = new Dictionary<string, Element>();
            if (registry != null && BankManager.Instance != null && BankManager.Instance.IsInitialized)
            {
                foreach (Element el in registry.GetAllElements())
                {
                    if (el == null || !el.active || el.IsFork) continue;
                    if (el.position.x < OFFSCREEN_LIMIT || el.position.y < OFFSCREEN_LIMIT) continue;
                    wanted[el.id] = el;
                }
            }

            var stale = new List<string>();
            foreach (var kv in _visuals)
                if (!wanted.ContainsKey(kv.Key) || kv.Value == null) stale.Add(kv.Key);
            foreach (string id in stale)
            {
                if (_visuals[id] != null) Destroy(_visuals[id]);
                _visuals.Remove(id);
                _labels.Remove(id);
            }

            foreach (var kv in wanted)
            {
                Element el = kv.Value;
                string label = CardLabel(el);
                // A card whose label changed is built afresh; the label is baked into its text.
                if (_visuals.TryGetValue(el.id, out GameObject existing)
                    && _labels.TryGetValue(el.id, out string shown) && shown == label)
                {
                    existing.transform.position = CoordinateMapper.DataToWorld(el.position, CARD_Z);
                    continue;
                }
                if (existing != null) Destroy(existing);
                GameObject visual = CreateElementVisual(el, transform);
                _visuals[el.id] = visual;
                _labels[el.id] = label;
            }

            ApplySelection(false);
            ApplyDims();
            ApplyLitRoute();
        }

        /// <summary>
        /// Builds the card visual of one element under <paramref name="parent"/>, placed at the
        /// element's position. PlacementGhost builds its ghost with this as well.
        /// </summary>
        public GameObject CreateElementVisual(Element element, Transform parent)
        {
            if (element == null) return null;
            var visual = new GameObject("Card_" + element.id);
            visual.transform.SetParent(parent, false);
            visual.transform.position = CoordinateMapper.DataToWorld(element.position, CARD_Z);

            Palette.Triple theme = Palette.GetTriple(element.elementType);
            // World axes: the card's width lies across the flow (world x), its height along it.
            Vector2 size = SizeOf(element.elementType);
            bool marker = IsMarker(element.elementType);

            Mesh faceMesh = marker
                ? MeshBuilder.CreateFlatCircleMesh(size.x * 0.5f)
                : MeshBuilder.CreateFlatCardMesh(size.x, size.y);
            AddMeshChild(visual.transform, "Face", faceMesh, theme.Standard, 3000);

            Mesh borderMesh = marker
                ? MeshBuilder.CreateFlatCircleBorder(size.x * 0.5f, BORDER_WIDTH)
                : MeshBuilder.CreateFlatCardBorder(size.x, size.y, BORDER_WIDTH);
            AddMeshChild(visual.transform, "Border", borderMesh, theme.Shadow, 3001);

            string text = CardLabel(element);
            if (!string.IsNullOrEmpty(text))
            {
                var labelObj = new GameObject("Label");
                labelObj.transform.SetParent(visual.transform, false);
                // Slightly in front of the face (the camera looks along +z).
                labelObj.transform.localPosition = new Vector3(0f, 0f, -0.01f);
                TextMeshPro tmp = labelObj.AddComponent<TextMeshPro>();
                tmp.font = FontConfig.GetSecondaryTMPFontAsset();
                tmp.fontSize = LABEL_FONT_SIZE;
                tmp.color = Palette.WcagTextColor(theme.Standard);
                tmp.alignment = TextAlignmentOptions.Center;
                tmp.enableWordWrapping = false;
                tmp.overflowMode = TextOverflowModes.Ellipsis;
                tmp.sortingOrder = 100;
                // Markers turn as a whole (CountersRoll); a card's label turns on its own and
                // stacks near quarter turns so it still fits the card.
                labelObj.AddComponent<ViewRotatableLabel>().Init(text, !marker);
            }

            if (marker && CameraController.Instance != null)
                visual.transform.rotation = Quaternion.Euler(0f, 0f, CameraController.Instance.AppliedViewRoll);
            return visual;
        }

        private static GameObject AddMeshChild(Transform parent, string name, Mesh mesh, Color color, int queue)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var filter = go.AddComponent<MeshFilter>();
            var renderer = go.AddComponent<MeshRenderer>();
            filter.sharedMesh = mesh;
            var mat = new Material(Shader.Find("Unlit/Color"));
            mat.color = color;
            mat.renderQueue = queue;
            renderer.sharedMaterial = mat;
            return go;
        }

        /// <summary>What a card says: its text, a name, or its type.</summary>
        private static string CardLabel(Element el)
        {
            string text = null;
            BankManager bm = BankManager.Instance;
            switch (el.elementType)
            {
                case ElementType.Action:
                    text = BuildActionSentence(el);
                    break;
                case ElementType.Beginning:
                    text = bm?.Beginnings?.Get(el.id)?.name;
                    break;
                case ElementType.EndOfChapter:
                    text = bm?.Eocs?.Get(el.id)?.name;
                    break;
                case ElementType.Turn:
                case ElementType.Homecoming:
                    break;
                default:
                    text = StoryRegistry.Instance?.GetLocalizedText(el.id);
                    break;
            }
            if (string.IsNullOrWhiteSpace(text)) text = el.stencilName;
            if (string.IsNullOrWhiteSpace(text)) text = el.elementType.ToString();
            text = text.Trim();
            return text.Length > LABEL_MAX_CHARS ? text.Substring(0, LABEL_MAX_CHARS - 1) + "…" : text;
        }

        /// <summary>Moves one card during a live drag, without a rebuild.</summary>
        public void UpdateCardPosition(string elementId, Vector2 dataPosition)
        {
            if (_visuals.TryGetValue(elementId, out GameObject visual) && visual != null)
                visual.transform.position = CoordinateMapper.DataToWorld(dataPosition, CARD_Z);
        }

        #endregion

        #region Selection, dims and route

        /// <summary>
        /// Shows the selection ring on exactly these cards. With <paramref name="animate"/>
        /// a newly selected card's ring pops in; rings already shown keep breathing.
        /// </summary>
        public void UpdateSelection(HashSet<string> selectedIds, bool animate)
        {
            bool changed = !_selected.SetEquals(selectedIds ?? new HashSet<string>());
            _selected = selectedIds != null ? new HashSet<string>(selectedIds) : new HashSet<string>();
            ApplySelection(animate);
            // The inspector follows the selection: one element shows its fields, none or several clear it.
            if (changed) MiroRo.UI.DeetsPanel.Instance?.OnSelectionChanged(_selected.Count == 1 ? System.Linq.Enumerable.First(_selected) : null);
        }

        private void ApplySelection(bool animate)
        {
            foreach (var kv in _visuals)
            {
                if (kv.Value == null) continue;
                Transform ring = kv.Value.transform.Find("Selection");
                bool want = _selected.Contains(kv.Key);
                if (!want)
                {
                    if (ring != null) Destroy(ring.gameObject);
                    continue;
                }
                if (ring != null) continue;

                Vector2 size = GetElementSize(kv.Key);
                Mesh mesh = MeshBuilder.CreateFlatCardBorder(size.x + 2f * SELECTION_GAP,
                    size.y + 2f * SELECTION_GAP, SELECTION_WIDTH);
                GameObject ringObj = AddMeshChild(kv.Value.transform, "Selection", mesh,
                    Palette.Selection.Standard, 3002);
                var animator = ringObj.AddComponent<SelectionAnimator>();
                if (!animate) animator.SkipEntrance();
            }
        }

        /// <summary>Cards outside the Layout Maker's focused sheet go near black.</summary>
        public void SetFocusDarkElements(HashSet<string> ids)
        {
            _focusDark = ids ?? new HashSet<string>();
            ApplyDims();
        }

        /// <summary>Cards no beginning can reach go grey.</summary>
        public void SetUnreachableElements(HashSet<string> ids)
        {
            _unreachable = ids ?? new HashSet<string>();
            ApplyDims();
        }

        private void ApplyDims()
        {
            foreach (var kv in _visuals)
            {
                if (kv.Value == null) continue;
                // Focus-dark wins over the unreachable dim, as for forks.
                if (_focusDark.Contains(kv.Key))
                    EnsureDim(kv.Value).Set(true, FOCUS_DARK_GRAY, FOCUS_DARK_BRIGHT);
                else if (_unreachable.Contains(kv.Key))
                    EnsureDim(kv.Value).Set(true, 1f, 1f);
                else
                    kv.Value.GetComponent<ElementDim>()?.Set(false, 1f, 1f);
            }
        }

        private static ElementDim EnsureDim(GameObject visual) =>
            visual.GetComponent<ElementDim>() ?? visual.AddComponent<ElementDim>();

        /// <summary>Outlines the cards on the Layout Maker's lit route; null clears it.</summary>
        public void SetLitRoute(HashSet<string> elementIds)
        {
            _litRoute = elementIds;
            ApplyLitRoute();
        }

        private void ApplyLitRoute()
        {
            foreach (var kv in _visuals)
            {
                if (kv.Value == null) continue;
                Transform outline = kv.Value.transform.Find("Route");
                bool want = _litRoute != null && _litRoute.Contains(kv.Key);
                if (!want)
                {
                    if (outline != null) Destroy(outline.gameObject);
                    continue;
                }
                if (outline != null) continue;
                Vector2 size = GetElementSize(kv.Key);
                AddMeshChild(kv.Value.transform, "Route",
                    MeshBuilder.CreateFlatCardBorder(size.x, size.y, ROUTE_WIDTH),
                    Palette.RouteHighlight, 3003);
            }
        }

        #endregion

        #region Action sentence

        /// <summary>
        /// A plain sentence for what an Action does to its tracked value, from its first active
        /// operation: "Add 2 to money", "Turn on lamp", "Set mood to happy".
        /// </summary>
        public static string BuildActionSentence(Element el)
        {
            BankManager bm = BankManager.Instance;
            if (el == null || bm == null) return "Change something";
            ActionData action = bm.Actions?.Get(el.id);
            GlobalVariableData variable = action != null && !string.IsNullOrEmpty(action.global)
                ? bm.Globals?.Get(action.global) : null;
            string subject = variable != null && !string.IsNullOrEmpty(variable.description)
                ? variable.description : "something";

            ActionOperationData op = null;
            var ops = bm.ActionOperations?.GetByParent(el.id);
            if (ops != null)
                foreach (var o in ops)
                    if (o.active) { op = o; break; }
            if (op == null) return "Change " + subject;

            string amount = op.value ?? "";
            // A value that names another tracked value reads as that value's description.
            if (op.is_global && !string.IsNullOrEmpty(amount))
                amount = bm.Globals?.Get(amount)?.description ?? amount;
            if (string.IsNullOrEmpty(amount)) amount = "nothing yet";

            if (variable != null && variable.type == GlobalType.Switch)
            {
                if (op.@operator == "flip") return "Flip " + subject;
                if (op.value == "true") return "Turn on " + subject;
                if (op.value == "false") return "Turn off " + subject;
                return "Change " + subject;
            }
            switch (op.@operator)
            {
                case "increase": return "Add " + amount + " to " + subject;
                case "decrease": return "Subtract " + amount + " from " + subject;
                case "multiply": return "Multiply " + subject + " by " + amount;
                case "divideCeil": return "Divide " + subject + " by " + amount + ", rounding up";
                case "divideFloor": return "Divide " + subject + " by " + amount + ", rounding down";
                case "divideExact": return "Divide " + subject + " by " + amount;
                default: return "Set " + subject + " to " + amount;
            }
        }

        #endregion
    }
}
