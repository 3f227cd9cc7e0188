/*
 * Keeps one on-screen sheet per bubble, a group of story elements that share a root element, which
 * BubbleComputer derives from StoryRegistry. RecomputeBubbles is the main entry point: it rebuilds
 * the bubbles, their reachability and the element-to-bubble lookup, then writes derived data back
 * (a one-time root repair per project, each element's pageLoc, the Sheets bank), then syncs
 * meshes, materials, name tags, the selection glow and card dimming. While recomputation is
 * suppressed it either does a throttled full rebuild during a drag preview or only moves the
 * existing visuals. The per-sheet dictionaries and the glow state are keyed by the bubble's
 * rootId, and Update animates the glow each frame.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Core;
using MiroRo.Grid;

namespace MiroRo.Flow {
    /// <summary>
    /// Scene singleton; other code reaches it through Instance.
    /// </summary>
    public class BubbleManager : MonoBehaviour {
        public static BubbleManager Instance { get; private set; }

        private List<Bubble> _bubbles = new List<Bubble>();
        /// <summary>
        /// Maps each element id to the bubble that contains it. It is rebuilt from scratch on every
        /// recompute, so an element in two bubbles keeps the last one listed.
        /// </summary>
        private Dictionary<string, Bubble> _elementToBubble = new Dictionary<string, Bubble>();
        /// <summary>
        /// Mesh object per bubble, keyed by rootId; _bubbleMaterials, _nameTags and _sheetBadges
        /// use the same key so they can be pruned together.
        /// </summary>
        private Dictionary<string, GameObject> _bubbleVisuals = new Dictionary<string, GameObject>();
        private Dictionary<string, Material> _bubbleMaterials = new Dictionary<string, Material>();
        private Dictionary<string, SheetNameTag> _nameTags = new Dictionary<string, SheetNameTag>();
        private Dictionary<string, GameObject> _sheetBadges = new Dictionary<string, GameObject>();
        private Shader _bubbleShader;
        /// <summary>
        /// Index into the bubbles sorted by center x, not into _bubbles itself; -1 means no
        /// position yet, and NavigateToBubble then starts from the bubble nearest the camera.
        /// </summary>
        private int _currentBubbleIndex = -1;
        private bool _suppressRecomputation = false;
        private bool _dragPreviewMode = false;
        private float _lastDragPreviewTime = 0f;
        private const float DRAG_PREVIEW_INTERVAL = 0.1f;
        public bool IsDragPreview => _dragPreviewMode;
        private const float UNREACHABLE_OPACITY = 0.3f;
        private HashSet<string> _lastUnreachable = new HashSet<string>();
        private string _layoutMakerFocusRoot = null;
        private const float FOCUS_DIM_OPACITY = 0.1f;
        /// <summary>
        /// _shadowCurrent is the glow value applied now and _shadowTarget the value it moves
        /// toward: 1 for the selected sheet, 0 for one fading out.
        /// </summary>
        private Dictionary<string, float> _shadowCurrent = new Dictionary<string, float>();
        private Dictionary<string, float> _shadowTarget = new Dictionary<string, float>();
        private Bubble _selectedBubble = null;
        private const float ShadowAnimSpeed = 5f;
        /// <summary>
        /// Objects switched off by SetVisibilityForCapture, so RestoreCaptureVisibility turns back
        /// on exactly those and nothing that was already hidden.
        /// </summary>
        private readonly List<GameObject> _capturedHidden = new List<GameObject>();
        /// <summary>
        /// Static, so the sunken-page repair runs once per project name for the life of the
        /// process, not once per manager instance.
        /// </summary>
        private static string _healedProject;

        private static readonly Color EdgeColor = Palette.BubbleEdge;
        private static readonly Color FillLight = Palette.OffWhite;
        private static readonly Color FillDark = Palette.Parchment.Standard;

        /// <summary>
        /// A second instance destroys its whole GameObject, not just this component, and leaves the
        /// first instance in place.
        /// </summary>
        private void Awake() {
            if (Instance != null && Instance != this) {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        /// <summary>
        /// Materials made with new Material are not freed with their GameObjects, so they are
        /// destroyed here. Tags and badges are destroyed explicitly as well.
        /// </summary>
        private void OnDestroy() {
            foreach (var mat in _bubbleMaterials.Values) {
                if (mat != null) Destroy(mat);
            }
            _bubbleMaterials.Clear();

            foreach (var tag in _nameTags.Values) {
                if (tag != null) Destroy(tag.gameObject);
            }
            _nameTags.Clear();

            foreach (var badge in _sheetBadges.Values) {
                if (badge != null) Destroy(badge);
            }
            _sheetBadges.Clear();

            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Moves each glow toward its target at ShadowAnimSpeed per second, so a full 0-to-1 fade
        /// takes 1 / 5 = 0.2 s.
        /// </summary>
        private void Update() {
            if (_shadowTarget.Count == 0) return;

            var completedKeys = new List<string>();
            foreach (var key in new List<string>(_shadowTarget.Keys)) {
                float current = _shadowCurrent.ContainsKey(key) ? _shadowCurrent[key] : 0f;
                float target = _shadowTarget[key];

                current = Mathf.MoveTowards(current, target, Time.deltaTime * ShadowAnimSpeed);

                _shadowCurrent[key] = current;
                if (_bubbleMaterials.TryGetValue(key, out Material mat) && mat.HasProperty("_SelectionGlow")) {
                    mat.SetFloat("_SelectionGlow", current);
                }

                // An entry is dropped only once a fade-out has fully finished. Removal waits until
                // after the loop so the dictionaries are not changed while their keys are walked.
                if (current <= 0f && target <= 0f) completedKeys.Add(key);
            }

            foreach (var key in completedKeys) {
                _shadowCurrent.Remove(key);
                _shadowTarget.Remove(key);
            }
        }

        public List<Bubble> GetAllBubbles() => _bubbles;
        public Bubble SelectedBubble => _selectedBubble;

        public void SetAllBadgesActive(bool active) {
            foreach (var badge in _sheetBadges.Values) {
                if (badge != null) badge.SetActive(active);
            }
        }

        /// <summary>
        /// keepRootId receives a bubble rootId. Earlier hiding is undone first, so repeated calls
        /// do not pile up in _capturedHidden.
        /// </summary>
        public void SetVisibilityForCapture(System.Predicate<string> keepRootId) {
            RestoreCaptureVisibility();
            HideUnless(_bubbleVisuals, keepRootId);
            HideUnless(_sheetBadges, keepRootId);
            foreach (var kvp in _nameTags) {
                if (kvp.Value == null) continue;
                GameObject tagGo = kvp.Value.gameObject;
                // Only tags that are currently active are hidden and recorded, so restoring later
                // cannot reveal a tag that was off before the capture.
                if (tagGo.activeSelf && !keepRootId(kvp.Key)) {
                    tagGo.SetActive(false);
                    _capturedHidden.Add(tagGo);
                }
            }
        }

        public void RestoreCaptureVisibility() {
            foreach (var go in _capturedHidden)
                if (go != null) go.SetActive(true);
            _capturedHidden.Clear();
        }

        /// <summary>
        /// Same rule as for name tags: null or already inactive objects are skipped, and each
        /// object that gets hidden is recorded for restoring.
        /// </summary>
        private void HideUnless(Dictionary<string, GameObject> dict, System.Predicate<string> keep) {
            foreach (var kvp in dict) {
                if (kvp.Value == null || !kvp.Value.activeSelf) continue;
                if (!keep(kvp.Key)) {
                    kvp.Value.SetActive(false);
                    _capturedHidden.Add(kvp.Value);
                }
            }
        }

        /// <summary>
        /// Passing null deselects. The old selection's glow target drops to 0 so it fades out in
        /// Update rather than vanishing at once.
        /// </summary>
        public void SelectBubble(Bubble bubble) {
            if (_selectedBubble != null) {
                _shadowTarget[_selectedBubble.rootId] = 0f;
            }
            _selectedBubble = bubble;
            if (bubble != null) {
                // Records the position in x order so that later arrow navigation steps from the
                // clicked sheet.
                var all = _bubbles.OrderBy(b => b.center.x).ToList();
                _currentBubbleIndex = all.IndexOf(bubble);

                _shadowTarget[bubble.rootId] = 1f;
                if (!_shadowCurrent.ContainsKey(bubble.rootId))
                    _shadowCurrent[bubble.rootId] = 0f;
            }

            // The panel is told in every case, including deselection with null.
            MiroRo.UI.DeetsPanel.Instance?.OnSheetSelected(bubble);
        }

        public bool SuppressRecomputation {
            get => _suppressRecomputation;
            set => _suppressRecomputation = value;
        }

        /// <summary>
        /// Resetting the timestamp to 0 lets the first RecomputeBubbles of a drag do a full preview
        /// rebuild straight away, as long as unscaledTime is at least 0.1.
        /// </summary>
        public void BeginDragPreview() { _dragPreviewMode = true; _lastDragPreviewTime = 0f; }
        public void EndDragPreview() { _dragPreviewMode = false; }

        public Bubble GetBubbleForElement(string elementId) {
            return _elementToBubble.TryGetValue(elementId, out Bubble bubble) ? bubble : null;
        }

        public void SelectBubbleForElement(string elementId) {
            Bubble bubble = GetBubbleForElement(elementId);
            if (bubble != null) SelectBubble(bubble);
        }

        /// <summary>
        /// Resolves the bubble's element ids through the registry and drops ids the registry no
        /// longer knows. Returns an empty list when there is no registry or bubble.
        /// </summary>
        public List<Element> GetElementsInBubble(Bubble bubble) {
            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null || bubble == null) return new List<Element>();
            var list = new List<Element>();
            foreach (string id in bubble.elementIds) {
                Element element = registry.GetElement(id);
                if (element != null) list.Add(element);
            }
            return list;
        }

        /// <summary>
        /// Returns the x position of the bubble's root element, or 0 when the bubble or its root
        /// cannot be found.
        /// </summary>
        public float SheetSourceFlow(Bubble bubble) {
            Element root = bubble != null ? StoryRegistry.Instance?.GetElement(bubble.rootId) : null;
            return root == null ? 0f : root.position.x;
        }

        /// <summary>
        /// Hit test against each bubble's center-plus-extents box, widened by one card width. For
        /// example, center x 10, extents.x 4 and CardWidth 1 accept x from 5 to 15. When boxes
        /// overlap, the first bubble in _bubbles wins.
        /// </summary>
        public Bubble GetBubbleAtPosition(Vector2 worldPos) {
            float cellMargin = CardManager.Instance != null ? CardManager.Instance.CardWidth * 1.0f : 1.0f;
            foreach (var bubble in _bubbles) {
                if (Mathf.Abs(worldPos.x - bubble.center.x) <= bubble.extents.x + cellMargin &&
                    Mathf.Abs(worldPos.y - bubble.center.y) <= bubble.extents.y + cellMargin) {
                    return bubble;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the synthetic sheet id of the first bubble whose name tag contains the point, or
        /// null when none does.
        /// </summary>
        public string GetSheetIdAtNameTag(Vector2 worldPos) {
            foreach (var bubble in _bubbles) {
                if (_nameTags.TryGetValue(bubble.rootId, out SheetNameTag tag) &&
                    tag != null && tag.ContainsWorldPoint(worldPos)) {
                    return bubble.syntheticSheetId;
                }
            }
            return null;
        }

        public void RecomputeBubbles() {
            // While dragging, a full rebuild runs at most every 0.1 s of unscaled time, and in
            // between only the existing visuals move. For example, calls at 1.00, 1.05 and 1.10
            // give rebuild, visuals only, rebuild.
            if (_suppressRecomputation) {
                if (_dragPreviewMode) {
                    float now = Time.unscaledTime;
                    if (now - _lastDragPreviewTime >= DRAG_PREVIEW_INTERVAL) {
                        _lastDragPreviewTime = now;
                        RecomputeDragPreview();
                    } else {
                        RefreshVisualsOnly();
                    }
                    return;
                }
                RefreshVisualsOnly();
                return;
            }

            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null) return;

            // ComputeBubbles returns new Bubble objects, which is why RefreshSelectionGlow later
            // matches the old selection again by rootId.
            _bubbles = BubbleComputer.ComputeBubbles(registry);
            BubbleComputer.ComputeReachability(_bubbles, registry);

            _elementToBubble.Clear();
            foreach (var bubble in _bubbles) {
                foreach (string id in bubble.elementIds) _elementToBubble[id] = bubble;
            }

            // The repair must run before SyncPageLoc, because it moves root x positions that
            // pageLoc is measured from.
            HealSunkenPages(registry, _bubbles);
            SyncPageLoc(registry);
            // The bank sync must come before UpdateBubbleVisuals, because UpdateNameTag reads
            // sheet names from the bank, including sheets created here.
            SyncSheetsBank(registry);
            UpdateBubbleVisuals();
            RefreshSelectionGlow();
            PushReachabilityToCards();
        }

        /// <summary>
        /// Same rebuild as RecomputeBubbles but without the repair, pageLoc and bank writes, so a
        /// drag in progress does not schedule saves or change sheets.
        /// </summary>
        private void RecomputeDragPreview() {
            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null) return;

            _bubbles = BubbleComputer.ComputeBubbles(registry);
            BubbleComputer.ComputeReachability(_bubbles, registry);

            _elementToBubble.Clear();
            foreach (var bubble in _bubbles) {
                foreach (string id in bubble.elementIds) _elementToBubble[id] = bubble;
            }

            UpdateBubbleVisuals();
            RefreshSelectionGlow();
            PushReachabilityToCards();
        }

        /// <summary>
        /// Treats elements that have no bubble as unreachable, along with those in bubbles not
        /// reachable from the beginning.
        /// </summary>
        private void PushReachabilityToCards() {
            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null || CardManager.Instance == null) return;

            var unreachable = new HashSet<string>();
            foreach (var el in registry.GetAllElements()) {
                bool reachable = _elementToBubble.TryGetValue(el.id, out var b)
                                    && b.reachableFromBeginning;
                if (!reachable) unreachable.Add(el.id);
            }

            // The set is pushed to cards and forks only when it differs from the last one pushed.
            // Because _lastUnreachable starts empty, an empty result is not pushed until something
            // has first been unreachable.
            if (unreachable.SetEquals(_lastUnreachable)) return;
            _lastUnreachable = unreachable;
            CardManager.Instance.SetUnreachableElements(unreachable);
            ForkManager.Instance?.SetUnreachableForks(unreachable);
        }

        /// <summary>
        /// A null or empty rootId clears the focus. While focus is set it overrides the
        /// reachability dimming in UpdateShaderProperties.
        /// </summary>
        public void SetLayoutMakerFocus(string rootId) {
            _layoutMakerFocusRoot = rootId;
            foreach (var bubble in _bubbles) {
                if (_bubbleMaterials.TryGetValue(bubble.rootId, out Material mat))
                    UpdateShaderProperties(bubble, mat);
            }
            PushFocusDarkToCards();
        }

        private void PushFocusDarkToCards() {
            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null || CardManager.Instance == null) return;

            var dark = new HashSet<string>();
            // With no focus the set stays empty and is still sent, which clears any earlier
            // dimming. With focus, every element outside the focused bubble is dimmed, including
            // elements in no bubble.
            if (!string.IsNullOrEmpty(_layoutMakerFocusRoot)) {
                foreach (var el in registry.GetAllElements()) {
                    if (_elementToBubble.TryGetValue(el.id, out var b) && b.rootId == _layoutMakerFocusRoot) continue;
                    dark.Add(el.id);
                }
            }
            CardManager.Instance.SetFocusDarkElements(dark);
            ForkManager.Instance?.SetFocusDarkForks(dark);
        }

        /// <summary>
        /// direction is added to the index in x order, so -1 and +1 step to neighboring sheets.
        /// </summary>
        public void NavigateToBubble(int direction) {
            if (_bubbles.Count == 0) return;

            var allBubbles = _bubbles.OrderBy(b => b.center.x).ToList();

            // With no valid position, the starting index is taken from the bubble whose center is
            // nearest the main camera's x and y, or 0 when there is no camera. The step is then
            // applied from there.
            if (_currentBubbleIndex < 0 || _currentBubbleIndex >= allBubbles.Count) {
                Camera cam = Camera.main;
                if (cam != null) {
                    Vector2 camPos = cam.transform.position;
                    float minDist = float.MaxValue;
                    for (int i = 0; i < allBubbles.Count; i++) {
                        float dist = Vector2.Distance(camPos, allBubbles[i].center);
                        if (dist < minDist) { minDist = dist; _currentBubbleIndex = i; }
                    }
                } else {
                    _currentBubbleIndex = 0;
                }
            }

            // Clamped, not wrapped. For example, with 3 bubbles at index 2, +1 stays on 2.
            _currentBubbleIndex = Mathf.Clamp(_currentBubbleIndex + direction, 0, allBubbles.Count - 1);
            SelectBubble(allBubbles[_currentBubbleIndex]);
        }

        /// <summary>
        /// Pulls a Turn root forward when its whole page of regular units sits far below it. The
        /// repair changes the registry and schedules a save.
        /// </summary>
        private static void HealSunkenPages(StoryRegistry registry, List<Bubble> bubbles) {
            string project = ProjectFolderManager.CurrentProjectName;
            if (string.IsNullOrEmpty(project) || project == _healedProject) return;
            // The project is marked as handled before the null check, so a call with no bubbles
            // still uses up this project's single run.
            _healedProject = project;
            if (bubbles == null) return;

            int healed = 0;
            foreach (Bubble bubble in bubbles) {
                Element root = registry.GetElement(bubble.rootId);
                if (root == null) continue;
                if (root.elementType != ElementType.Turn) continue;

                float nearest = float.MaxValue;
                int clearedOnSheet = 0;
                foreach (string id in bubble.elementIds) {
                    if (id == root.id) continue;
                    Element child = registry.GetElement(id);
                    // Only non-Turn, unparked children count toward the nearest unit.
                    if (child == null || child.elementType == ElementType.Turn || child.parked) continue;

                    if (child.position.x < nearest) nearest = child.position.x;
                    clearedOnSheet++;
                }
                if (clearedOnSheet == 0) continue;

                // A gap of more than 20 triggers the move. For example, root x 5 with the nearest
                // unit at 40 gives a drop of 35, and the root moves to 39, just one before that
                // unit. The root's y is kept.
                float drop = nearest - root.position.x;
                if (drop <= 20f) continue;

                float revealedFlow = nearest - 1f;
                Debug.Log($"[BubbleManager] Sunken page {bubble.syntheticSheetId}: its {clearedOnSheet} unit(s) began " +
                          $"{drop:0.#} rows below the root {root.id} — the root's flow moves from " +
                          $"{root.position.x:0.##} to {revealedFlow:0.##} so the page shows them again");
                root.position = new Vector2(revealedFlow, root.position.y);
                healed++;
            }

            // Registry dirtying and saving happen only when at least one root moved.
            if (healed == 0) return;
            registry.MarkDirty();
            BankManagerBehaviour.Instance?.ScheduleSave();
            Debug.Log($"[BubbleManager] Healed {healed} sunken page(s) in '{project}'");
        }

        /// <summary>
        /// pageLoc is each element's x offset from its bubble's root, floored at 0.
        /// </summary>
        private void SyncPageLoc(StoryRegistry registry) {
            bool dirty = false;
            foreach (var element in registry.GetAllElements()) {
                if (!_elementToBubble.TryGetValue(element.id, out var bubble)) continue;
                var root = registry.GetElement(bubble.rootId);
                float rootFlow = root != null ? root.position.x : 0f;
                // For example, root x 39 and element x 42 give 3. An element left of its root
                // gives 0, the root itself gives 0, and a missing root counts as x 0. Elements in
                // no bubble keep their value.
                float derivedLoc = Mathf.Max(0f, element.position.x - rootFlow);
                // The tolerance keeps float noise from marking data dirty and scheduling a save on
                // every recompute.
                if (Mathf.Abs(element.pageLoc - derivedLoc) > 0.0001f) {
                    element.pageLoc = derivedLoc;
                    dirty = true;
                }
            }
            if (dirty) BankManagerBehaviour.Instance?.ScheduleSave();
        }

        /// <summary>
        /// Makes the Sheets bank mirror the current bubbles. It creates or reactivates one sheet
        /// per synthetic id, stores its center, and deactivates the rest.
        /// </summary>
        private void SyncSheetsBank(StoryRegistry registry) {
            var bank = Data.Banks.BankManager.Instance?.Sheets;
            if (bank == null) return;

            var bankRef = Data.Banks.BankManager.Instance;
            // The derived-write flag is saved and put back in finally, so an outer caller that had
            // already set it keeps it set, even if this sync throws.
            bool wasApplyingDerived = bankRef != null && bankRef.IsApplyingDerivedWrite;
            if (bankRef != null) bankRef.MarkApplyingDerivedWrite(true);
            try {
            var seenSheetIds = new HashSet<string>();
            // Bubbles are written in order of center x, so new sheets are created left to right.
            var bubblesByFlow = new List<Bubble>(_bubbles);
            bubblesByFlow.Sort((a, b) => a.center.x.CompareTo(b.center.x));

            foreach (Bubble bubble in bubblesByFlow) {
                seenSheetIds.Add(bubble.syntheticSheetId);
                Data.Banks.SheetData existing = bank.Get(bubble.syntheticSheetId);

                if (existing == null) {
                    existing = bank.CreateWithId(bubble.syntheticSheetId);
                    // The id is already in seenSheetIds, so a sheet that failed to be created is
                    // skipped here but is not deactivated below.
                    if (existing == null) continue;
                    existing.name = bubble.syntheticSheetId;
                } else if (!existing.Active) {
                    bank.Reactivate(existing.Id);
                }

                existing.position_x = bubble.center.x;
                existing.position_y = bubble.center.y;
                bank.Update(existing);
            }

            // Sheets whose bubble disappeared are deactivated, not deleted, so a later bubble with
            // the same id reactivates them.
            foreach (Data.Banks.SheetData sheet in bank.GetAll()) {
                if (seenSheetIds.Contains(sheet.Id)) continue;
                bank.Deactivate(sheet.Id);
            }
            } finally {
                if (bankRef != null) bankRef.MarkApplyingDerivedWrite(wasApplyingDerived);
            }
        }

        /// <summary>
        /// Points the selection at the rebuilt Bubble with the same rootId, or clears it if that
        /// root no longer forms a bubble.
        /// </summary>
        private void RefreshSelectionGlow() {
            if (_selectedBubble == null) return;
            string rootId = _selectedBubble.rootId;
            Bubble newBubble = null;
            foreach (var b in _bubbles) if (b.rootId == rootId) { newBubble = b; break; }
            if (newBubble != null) {
                _selectedBubble = newBubble;
                // A recreated material starts without the glow, so the current animated value is
                // written back at once instead of waiting for Update.
                if (_shadowCurrent.TryGetValue(rootId, out float glow) && _bubbleMaterials.TryGetValue(rootId, out Material mat) && mat.HasProperty("_SelectionGlow"))
                    mat.SetFloat("_SelectionGlow", glow);
            } else {
                _selectedBubble = null;
            }
        }

        /// <summary>
        /// Recomputes bounds for the bubbles already known, without changing which elements belong
        /// to them. Bubbles without a visual are skipped, not created.
        /// </summary>
        private void RefreshVisualsOnly() {
            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null) return;

            // Cell width passed to ComputeBounds is two card widths, or 2 when there is no
            // CardManager.
            float cellWidth = CardManager.Instance != null ? CardManager.Instance.CardWidth * 2f : 2f;

            foreach (var bubble in _bubbles) {
                BubbleComputer.ComputeBounds(bubble, registry, cellWidth);

                if (_bubbleVisuals.TryGetValue(bubble.rootId, out GameObject visual)) {
                    UpdateBubbleVisualTransform(bubble, visual);
                    if (_bubbleMaterials.TryGetValue(bubble.rootId, out Material mat))
                        UpdateShaderProperties(bubble, mat);
                }

                if (_nameTags.TryGetValue(bubble.rootId, out SheetNameTag tag)) {
                    tag.UpdatePosition(bubble);
                }
            }
        }

        /// <summary>
        /// Updates or creates a visual for each current bubble, then destroys visuals, materials,
        /// tags and badges whose rootId is no longer a bubble root. Tags and badges are refreshed
        /// last.
        /// </summary>
        private void UpdateBubbleVisuals() {
            var activeRoots = new HashSet<string>();

            foreach (var bubble in _bubbles) {
                activeRoots.Add(bubble.rootId);
                if (_bubbleVisuals.TryGetValue(bubble.rootId, out GameObject visual)) {
                    UpdateBubbleVisualTransform(bubble, visual);
                    if (_bubbleMaterials.TryGetValue(bubble.rootId, out Material mat))
                        UpdateShaderProperties(bubble, mat);
                } else {
                    visual = CreateBubbleVisual(bubble);
                    _bubbleVisuals[bubble.rootId] = visual;
                }
            }

            // Keys are gathered first and removed afterward, because a Dictionary cannot be
            // changed while it is being enumerated.
            var toRemove = new List<string>();
            foreach (var kvp in _bubbleVisuals) {
                if (!activeRoots.Contains(kvp.Key)) {
                    Destroy(kvp.Value);
                    toRemove.Add(kvp.Key);
                }
            }
            foreach (var key in toRemove) {
                _bubbleVisuals.Remove(key);
                // Each bubble owns its material instance, so it is destroyed along with the
                // visual.
                if (_bubbleMaterials.TryGetValue(key, out Material mat)) {
                    Destroy(mat);
                    _bubbleMaterials.Remove(key);
                }
            }

            var tagsToRemove = new List<string>();
            foreach (var kvp in _nameTags) {
                if (!activeRoots.Contains(kvp.Key)) {
                    if (kvp.Value != null) Destroy(kvp.Value.gameObject);
                    tagsToRemove.Add(kvp.Key);
                }
            }
            foreach (var key in tagsToRemove) _nameTags.Remove(key);

            var badgesToRemove = new List<string>();
            foreach (var kvp in _sheetBadges) {
                if (!activeRoots.Contains(kvp.Key)) {
                    if (kvp.Value != null) Destroy(kvp.Value);
                    badgesToRemove.Add(kvp.Key);
                }
            }
            foreach (var key in badgesToRemove) _sheetBadges.Remove(key);

            // Tags are created lazily here, after pruning, so each surviving bubble ends with
            // exactly one tag.
            foreach (var bubble in _bubbles) {
                UpdateNameTag(bubble);
                UpdateSheetBadge(bubble);
            }
        }

        /// <summary>
        /// The object is parented to this manager, so it is destroyed together with it.
        /// </summary>
        private GameObject CreateBubbleVisual(Bubble bubble) {
            GameObject go = new GameObject("Sheet_" + bubble.rootId);
            go.transform.SetParent(transform, false);

            MeshFilter filter = go.AddComponent<MeshFilter>();
            // A unit quad; the real size comes from localScale in UpdateBubbleVisualTransform.
            filter.mesh = MeshBuilder.CreateFlatCardMesh(1f, 1f);

            MeshRenderer renderer = go.AddComponent<MeshRenderer>();

            // The shader lookup is cached after the first success. One material per bubble lets
            // each sheet have its own opacity and glow.
            if (_bubbleShader == null) _bubbleShader = Shader.Find("MiroRo/Bubble");

            Material mat;
            if (_bubbleShader != null) {
                mat = new Material(_bubbleShader);
                mat.SetColor("_EdgeColor", EdgeColor);
                mat.SetColor("_FillLight", FillLight);
                mat.SetColor("_FillDark", FillDark);
                float glowWidth = CardManager.Instance != null ? CardManager.Instance.CardWidth * 1.5f : 1.5f;
                mat.SetFloat("_GlowWidth", glowWidth);
            } else {
                Debug.LogWarning("[BubbleManager] Bubble shader not found, using fallback.");
                // The fallback is a faint tint of the highlight color at 8% alpha.
                // UpdateShaderProperties checks HasProperty, so it only sets what this shader
                // exposes.
                mat = new Material(Shader.Find("Sprites/Default"));
                mat.color = new Color(Palette.Selection.Highlight.r, Palette.Selection.Highlight.g, Palette.Selection.Highlight.b, 0.08f);
            }

            renderer.material = mat;
            _bubbleMaterials[bubble.rootId] = mat;

            UpdateBubbleVisualTransform(bubble, go);
            UpdateShaderProperties(bubble, mat);
            return go;
        }

        /// <summary>
        /// Sizes the quad to the axis-aligned box around the four corners, padded by three card
        /// widths on each side.
        /// </summary>
        private void UpdateBubbleVisualTransform(Bubble bubble, GameObject visual) {
            float cardMargin = CardManager.Instance != null ? CardManager.Instance.CardWidth * 3f : 3f;

            float minX = Mathf.Min(Mathf.Min(bubble.cornerBL.x, bubble.cornerTL.x), Mathf.Min(bubble.cornerTR.x, bubble.cornerBR.x));
            float maxX = Mathf.Max(Mathf.Max(bubble.cornerBL.x, bubble.cornerTL.x), Mathf.Max(bubble.cornerTR.x, bubble.cornerBR.x));
            float minY = Mathf.Min(Mathf.Min(bubble.cornerBL.y, bubble.cornerTL.y), Mathf.Min(bubble.cornerTR.y, bubble.cornerBR.y));
            float maxY = Mathf.Max(Mathf.Max(bubble.cornerBL.y, bubble.cornerTL.y), Mathf.Max(bubble.cornerTR.y, bubble.cornerBR.y));

            Vector2 dataCenter = new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
            // For example, corner x from 10 to 20, y from 0 to 4 and CardWidth 1 give extents (8,
            // 5), so w is 16, h is 10 and the scale is (10, 16, 1).
            Vector2 dataExtents = new Vector2((maxX - minX) / 2f + cardMargin, (maxY - minY) / 2f + cardMargin);

            float w = dataExtents.x * 2f;
            float h = dataExtents.y * 2f;
            visual.transform.position = CoordinateMapper.DataToWorld(dataCenter, 0.005f);
            // The data y span goes on the quad's x scale and the data x span on its y scale.
            // _QuadWorldSize in UpdateShaderProperties uses the same swap, so the two must change
            // together.
            visual.transform.localScale = new Vector3(h, w, 1f);
        }

        /// <summary>
        /// An unset name, or one still equal to the synthetic id, shows an empty label.
        /// </summary>
        private void UpdateNameTag(Bubble bubble) {
            Data.Banks.SheetData sheet = Data.Banks.BankManager.Instance?.Sheets.Get(bubble.syntheticSheetId);
            string displayName = "";
            if (sheet != null && !string.IsNullOrEmpty(sheet.name) &&
                sheet.name != bubble.syntheticSheetId) {
                displayName = sheet.name;
            }

            if (!_nameTags.TryGetValue(bubble.rootId, out SheetNameTag tag)) {
                // The tilt comes from the low byte of the rootId hash scaled to 0..1, then mapped
                // to -0.3..+0.3. A byte of 0 gives -0.3 and 255 gives +0.3, so the same root keeps
                // the same tilt for as long as its hash is stable.
                float anglePos = (bubble.rootId.GetHashCode() & 0xFF) / (float)0xFF;
                float rotation = (anglePos - 0.5f) * 0.6f;
                tag = SheetNameTag.Create(transform, rotation);
                _nameTags[bubble.rootId] = tag;
            }

            tag.UpdateText(displayName);
            tag.UpdatePosition(bubble);
        }

        /// <summary>
        /// Destroys and forgets any badge stored for this bubble's root.
        /// </summary>
        private void UpdateSheetBadge(Bubble bubble) {
            if (_sheetBadges.TryGetValue(bubble.rootId, out GameObject badge)) {
                if (badge != null) Destroy(badge);
                _sheetBadges.Remove(bubble.rootId);
            }
        }

        /// <summary>
        /// Opacity and corner data go only to properties the shader exposes.
        /// </summary>
        private void UpdateShaderProperties(Bubble bubble, Material mat) {
            if (mat == null) return;

            if (mat.HasProperty("_Opacity")) {
                // Focus takes priority: the focused sheet gets 1 and all others 0.1. Without
                // focus, reachable sheets get 1 and unreachable ones 0.3.
                float opacity = !string.IsNullOrEmpty(_layoutMakerFocusRoot)
                    ? (bubble.rootId == _layoutMakerFocusRoot ? 1f : FOCUS_DIM_OPACITY)
                    : (bubble.reachableFromBeginning ? 1f : UNREACHABLE_OPACITY);
                mat.SetFloat("_Opacity", opacity);
            }

            if (!mat.HasProperty("_GlowWidth")) return;

            // Corners are converted to world space so the shader can work on the quad's world
            // coordinates.
            Vector3 wBL = CoordinateMapper.DataToWorld(bubble.cornerBL, 0);
            Vector3 wTL = CoordinateMapper.DataToWorld(bubble.cornerTL, 0);
            Vector3 wTR = CoordinateMapper.DataToWorld(bubble.cornerTR, 0);
            Vector3 wBR = CoordinateMapper.DataToWorld(bubble.cornerBR, 0);

            mat.SetVector("_CornerBL", new Vector4(wBL.x, wBL.y, 0, 0));
            mat.SetVector("_CornerTL", new Vector4(wTL.x, wTL.y, 0, 0));
            mat.SetVector("_CornerTR", new Vector4(wTR.x, wTR.y, 0, 0));
            mat.SetVector("_CornerBR", new Vector4(wBR.x, wBR.y, 0, 0));

            float cardMargin = CardManager.Instance != null ? CardManager.Instance.CardWidth * 3f : 3f;
            float minX = Mathf.Min(Mathf.Min(bubble.cornerBL.x, bubble.cornerTL.x), Mathf.Min(bubble.cornerTR.x, bubble.cornerBR.x));
            float maxX = Mathf.Max(Mathf.Max(bubble.cornerBL.x, bubble.cornerTL.x), Mathf.Max(bubble.cornerTR.x, bubble.cornerBR.x));
            float minY = Mathf.Min(Mathf.Min(bubble.cornerBL.y, bubble.cornerTL.y), Mathf.Min(bubble.cornerTR.y, bubble.cornerBR.y));
            float maxY = Mathf.Max(Mathf.Max(bubble.cornerBL.y, bubble.cornerTL.y), Mathf.Max(bubble.cornerTR.y, bubble.cornerBR.y));

            Vector2 dc = new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
            float sizeX = (maxX - minX) / 2f + cardMargin;
            float sizeY = (maxY - minY) / 2f + cardMargin;
            // This repeats the box and axis swap from UpdateBubbleVisualTransform, so the shader's
            // idea of the quad matches the mesh transform.
            float worldW = sizeY * 2f; float worldH = sizeX * 2f;
            Vector3 wc = CoordinateMapper.DataToWorld(dc, 0);
            mat.SetVector("_QuadWorldCenter", new Vector4(wc.x, wc.y, 0, 0));
            mat.SetVector("_QuadWorldSize", new Vector4(worldW, worldH, 0, 0));
        }
    }
}
