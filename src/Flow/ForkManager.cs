using System.Collections.Generic;
using System.Linq;
using MiroRo.Data;
using MiroRo.Grid;
using UnityEngine;
using System;
using MiroRo.Core; // Palette.
using MiroRo.Data.Banks;
using TMPro;

namespace MiroRo.Flow
{
    /// <summary>
    /// Manages Fork visualization and recomputation.
    /// Singleton that listens to registry changes and recomputes fork layout.
    /// </summary>
    public class ForkManager : MonoBehaviour
    {
        public static ForkManager Instance { get; private set; }

        private List<Fork> _forks = new List<Fork>();
        private Dictionary<string, Fork> _caseToFork = new Dictionary<string, Fork>();
        private Dictionary<string, Fork> _entityToFork = new Dictionary<string, Fork>();
        
        /// <summary>Lit-route connector set; each entry is "forkEntityId|caseId".
        /// Null until the first route update.</summary>
        private HashSet<string> _litRoutePairs;

        // Fork visual tracking
        private Dictionary<string, GameObject> _forkVisuals = new Dictionary<string, GameObject>();
        private Dictionary<string, Material> _forkMaterials = new Dictionary<string, Material>();
        private Dictionary<string, Mesh> _forkMeshes = new Dictionary<string, Mesh>();
        private Dictionary<string, Material> _forkBorderMaterials = new Dictionary<string, Material>();
        private Dictionary<string, Mesh> _forkBorderMeshes = new Dictionary<string, Mesh>();
        private Dictionary<string, Mesh> _forkConnectorMeshes = new Dictionary<string, Mesh>();
        private Dictionary<string, Mesh> _forkRouteConnectorMeshes = new Dictionary<string, Mesh>();
        private Material _forkConnectorMaterial;
        private Material _forkRouteConnectorMaterial;
        private Dictionary<string, GameObject> _promptLabels = new Dictionary<string, GameObject>();
        private Dictionary<string, GameObject> _convenienceBadges = new Dictionary<string, GameObject>();
        private HashSet<string> _unreachableForkIds = new HashSet<string>();

        /// <summary>Forks rendered focus-dark (dim 0, inner 0.10).</summary>
        private HashSet<string> _focusDarkForkIds = new HashSet<string>();

        private const float FOCUS_DARK_GRAY = 0.0f;
        private const float FOCUS_DARK_BRIGHT = 0.1f;

        // Chalice geometry (world units).
        private const float ChaliceBowlHeight = 0.7f;
        private const float ChaliceBorderWidth = 0.15f;
        private const float ChaliceSlopeTan = 1.2349f;
        private const float ForkConnectorWidth = 0.08f;
        private const float ForkRouteConnectorWidth = 0.18f;

        private bool _suppressRecomputation = false;
        public bool SuppressRecomputation { get => _suppressRecomputation; set => _suppressRecomputation = value; }

        // Drag-preview mode: suppress all JSON writes but refresh fork positions live.
        // Necessary because the prospective edit lives in a cloned registry; without preview,
        // fork membership/positions wouldn't update until the drag commits.
        private bool _dragPreviewMode = false;
        private float _lastDragPreviewTime = 0f;
        private const float DRAG_PREVIEW_INTERVAL = 0.1f;

        public void BeginDragPreview()
        {
            _dragPreviewMode = true;
            // Resetting to 0 lets the first recompute of a new drag run as soon as the interval
            // has elapsed since startup.
            _lastDragPreviewTime = 0f;
        }

        public void EndDragPreview()
        {
            _dragPreviewMode = false;
        }

        private void Awake()
        {
            // A second manager destroys its own GameObject, so Instance keeps pointing at the
            // first one.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            // Destroy all fork visual materials and meshes
            foreach (var mat in _forkMaterials.Values)
            {
                if (mat != null)
                    Destroy(mat);
            }
            foreach (var mesh in _forkMeshes.Values)
            {
                if (mesh != null)
                    Destroy(mesh);
            }
            
            // Destroy border meshes/materials
            foreach (var mat in _forkBorderMaterials.Values)
            {
                if (mat != null)
                    Destroy(mat);
            }
            foreach (var mesh in _forkBorderMeshes.Values)
            {
                if (mesh != null)
                    Destroy(mesh);
            }
            // Connector tube meshes (shared material)
            foreach (var mesh in _forkConnectorMeshes.Values)
            {
                if (mesh != null)
                    Destroy(mesh);
            }
            foreach (var mesh in _forkRouteConnectorMeshes.Values)
            {
                if (mesh != null)
                    Destroy(mesh);
            }
            if (_forkConnectorMaterial != null)
                Destroy(_forkConnectorMaterial);
            if (_forkRouteConnectorMaterial != null)
                Destroy(_forkRouteConnectorMaterial);

            // Destroy all fork visual GameObjects
            foreach (var visual in _forkVisuals.Values)
            {
                if (visual != null)
                    Destroy(visual);
            }

            // Destroy all prompt labels
            foreach (var label in _promptLabels.Values)
            {
                if (label != null)
                    Destroy(label);
            }

            // The badge dictionary is not cleared here.
            _forkMaterials.Clear();
            _forkMeshes.Clear();
            _forkBorderMaterials.Clear();
            _forkBorderMeshes.Clear();
            _forkConnectorMeshes.Clear();
            _forkRouteConnectorMeshes.Clear();
            _forkVisuals.Clear();
            _promptLabels.Clear();

            // Instance is cleared only if it still points here, so a duplicate's destruction does
            // not unset the live singleton.
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Get all forks in the current registry.
        /// </summary>
        public List<Fork> GetAllForks()
        {
            // This returns the live list, which is replaced on each recompute rather than updated
            // in place.
            return _forks;
        }

        /// <summary>
        /// Get fork that contains a given case.
        /// </summary>
        public Fork GetForkForCase(string caseElementId)
        {
            return _caseToFork.TryGetValue(caseElementId, out var fork) ? fork : null;
        }

        /// <summary>
        /// Get all cases in a fork by fork entity ID.
        /// </summary>
        public List<string> GetCasesForFork(string forkEntityId)
        {
            // This returns the fork's own list, so callers' edits change the fork.
            return _entityToFork.TryGetValue(forkEntityId, out var fork) ? fork.caseIds : null;
        }

        /// <summary>
        /// Get fork metadata by fork entity ID.
        /// </summary>
        public Fork GetForkByEntity(string forkEntityId)
        {
            return _entityToFork.TryGetValue(forkEntityId, out var fork) ? fork : null;
        }

        /// <summary>
        /// Recompute Fork positions, extents, and entry points from current registry state.
        /// Called after case layout changes or fork membership changes.
        /// </summary>
        public void RecomputeForks()
        {
            // Skip recomputation during batch operations (CSV import)
            if (_suppressRecomputation)
            {
                // During drag preview, throttle a full recompute so dragging a case live-updates
                // its fork. Other suppressed callers (CSV import etc.) keep the cheap path.
                if (_dragPreviewMode && Time.unscaledTime - _lastDragPreviewTime >= DRAG_PREVIEW_INTERVAL)
                {
                    _lastDragPreviewTime = Time.unscaledTime;
                    RecomputeForkPreview();
                }
                else
                {
                    // Bounds and visuals are refreshed without membership detection or registry
                    // sync, so no entities are created or removed while suppressed.
                    RefreshVisualsOnly();
                }
                return;
            }

            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null) return;

            CardManager cardManager = CardManager.Instance;
            float cardW = cardManager != null ? cardManager.CardWidth : 1f;
            float cardH = cardManager != null ? cardManager.CardHeight : 0.7f;

            float caseSlot = 3.2f;

            // World height of an in-flow Case card.
            const float caseCardWorldHeight = 1.79f;

            // Padding depends on the camera flow direction, so it is re-read on every recompute.
            Vector2 padding = ForkPadding();

            // Step 1: Compute forks using existing algorithm
            _forks = ForkComputer.ComputeForks(registry, cardW, cardH, caseSlot, caseCardWorldHeight);

            // Step 2: Compute bounds and entry points for each fork.
            foreach (Fork fork in _forks)
            {
                ForkComputer.ComputeBounds(fork, registry, padding);
                // Entry point = bowl top/middle.
                fork.entryPoint = new Vector2(fork.center.x - fork.extents.x - ChaliceBowlHeight, fork.center.y);
            }

            // Step 3: Rebuild fast lookup dicts
            _caseToFork.Clear();
            _entityToFork.Clear();
            foreach (Fork fork in _forks)
            {
                foreach (string caseId in fork.caseIds)
                {
                    // If a case appears in two computed forks, the later fork wins the lookup.
                    _caseToFork[caseId] = fork;
                }
            }

            // Step 4: Sync fork entities in registry (reuse entities, don't destroy/recreate)
            SyncForkEntities(registry);

            // Step 4.5: Sync case.forkId fields
            SyncCaseForkIds(registry);

            // Step 5: Update fork visuals
            UpdateForkVisuals();
        }

        /// <summary>
        /// Sync fork entities in the registry with computed forks.
        /// Reuse existing fork entity if the case set matches, create new only if needed.
        /// Fork entities that no longer match any computed fork are removed.
        /// </summary>
        private void SyncForkEntities(StoryRegistry registry)
        {
            // The claimed set stops two computed forks from reusing the same entity. It also marks
            // which fork entities survive the delete pass below.
            HashSet<string> claimedForkEntities = new HashSet<string>();

            // Iterate through computed forks and match to existing entities
            foreach (Fork fork in _forks)
            {
                // Try to find existing fork entity with matching case set
                string reuseForkEntityId = FindExistingForkEntity(fork, registry, claimedForkEntities);

                if (reuseForkEntityId != null)
                {
                    // Reuse existing entity
                    fork.forkEntityId = reuseForkEntityId;
                    claimedForkEntities.Add(reuseForkEntityId);
                }
                else
                {
                    // Create new fork entity
                    Element forkEntity = registry.CreateElementAt(
                        fork.forkType,
                        fork.center,
                        null,
                        null
                    );
                    // If creation fails, forkEntityId stays empty. UpdateForkVisuals then skips
                    // this fork and it gets no visual.
                    if (forkEntity != null)
                    {
                        fork.forkEntityId = forkEntity.id;
                        claimedForkEntities.Add(forkEntity.id);
                    }
                }

                // Update the fork entity (reused or newly created) with current data
                if (!string.IsNullOrEmpty(fork.forkEntityId))
                {
                    Element forkEntity = registry.GetElement(fork.forkEntityId);
                    if (forkEntity != null)
                    {
                        // Ensure position is correct
                        forkEntity.position = fork.center;

                        // Update outgoing connections to current case set
                        forkEntity.outgoingConnections = new List<string>(fork.caseIds);

                        // The fork lives on the sheet of its first case that has one
                        foreach (string caseId in fork.caseIds)
                        {
                            Element caseEl = registry.GetElement(caseId);
                            if (caseEl != null && !string.IsNullOrEmpty(caseEl.sheetId))
                            {
                                forkEntity.sheetId = caseEl.sheetId;
                                break;
                            }
                        }
                    }
                    _entityToFork[fork.forkEntityId] = fork;
                }
            }

            // Delete unclaimed fork entities (no longer needed)
            List<Element> allElements = registry.GetAllElements();
            // Ids are collected first and removed after the scan, so the registry is not changed
            // while its elements are being walked.
            List<string> unclaimedForkIds = new List<string>();

            foreach (Element el in allElements)
            {
                // Every fork entity not claimed this pass is removed, including ones whose cases
                // merged into another fork.
                if (el.IsFork && !claimedForkEntities.Contains(el.id))
                {
                    unclaimedForkIds.Add(el.id);
                }
            }

            foreach (string unclaimedId in unclaimedForkIds)
            {
                registry.RemoveElement(unclaimedId);
            }
        }

        /// <summary>
        /// Find an existing fork entity that matches the given fork's case set.
        /// </summary>
        private string FindExistingForkEntity(Fork fork, StoryRegistry registry, HashSet<string> alreadyClaimed)
        {
            // Look through the fork's cases to find a shared fork entity reference
            foreach (string caseId in fork.caseIds)
            {
                Element caseEl = registry.GetElement(caseId);
                if (caseEl != null)
                {
                    string caseForkId = caseEl.forkId;
                    // An entity already claimed by an earlier fork is skipped, so the next case's
                    // reference is tried instead.
                    if (!string.IsNullOrEmpty(caseForkId) && !alreadyClaimed.Contains(caseForkId))
                    {
                        Element forkEl = registry.GetElement(caseForkId);
                        if (forkEl != null && forkEl.IsFork)
                        {
                            // Verify the fork type matches
                            if (ForkComputer.CaseTypeToForkType(caseEl.elementType) == forkEl.elementType)
                            {
                                return caseForkId;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sync case.forkId fields to match computed forks.
        /// Every case (branch + else/skip) must reference the fork that encloses it.
        /// Clear forkId for cases not in any fork.
        /// </summary>
        private void SyncCaseForkIds(StoryRegistry registry)
        {
            foreach (Element el in registry.GetAllElements())
            {
                if (el.IsCase)
                {
                    if (_caseToFork.TryGetValue(el.id, out Fork fork))
                    {
                        // The field is written only when it differs, so unchanged cases are left
                        // untouched.
                        if (el.forkId != fork.forkEntityId)
                        {
                            el.forkId = fork.forkEntityId;
                        }
                    }
                    else
                    {
                        // Not in any fork
                        if (!string.IsNullOrEmpty(el.forkId))
                        {
                            // Cases that fall out of every fork lose their stale reference here.
                            el.forkId = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fork enclosure padding in world units. X is the case-column padding, wider in
        /// horizontal flow. Y is the top identification strip.
        /// </summary>
        private static Vector2 ForkPadding()
        {
            // Example: horizontal flow gives X padding 0.895 + 1.3 = 2.195; otherwise 0.895 + 0.6
            // = 1.495. Y is always 2.2.
            float flow = CameraController.Instance != null && CameraController.Instance.IsHorizontalFlow ? 1.3f : 0.6f;
            return new Vector2(0.895f + flow, 2.2f);
        }

        /// <summary>
        /// Refresh fork visuals without recomputing structure.
        /// Called during suppressed updates (e.g., position changes during CSV import).
        /// </summary>
        private void RefreshVisualsOnly()
        {
            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null) return;

            Vector2 padding = ForkPadding();

            // Pin the fallback case during suppressed updates too: a drag commit / batch move
            // mutates positions while suppressed, and without this the else/skip case stays put.
            PinFallbackCases(registry);

            // Keep visuals live during suppressed batches (e.g. a group move): re-enclose
            // each fork around its now-shifted cases. Bounds only — no membership detection.
            foreach (Fork fork in _forks)
            {
                ForkComputer.ComputeBounds(fork, registry, padding);
                fork.entryPoint = new Vector2(fork.center.x - fork.extents.x - ChaliceBowlHeight, fork.center.y);
                if (!string.IsNullOrEmpty(fork.forkEntityId))
                {
                    Element forkEl = registry.GetElement(fork.forkEntityId);
                    // The entity position follows the re-enclosed fork so anchors use the live
                    // centre.
                    if (forkEl != null) forkEl.position = fork.center;
                }
                // Rebuild chalice whenever visual exists.
                if (!string.IsNullOrEmpty(fork.forkEntityId) && _forkVisuals.TryGetValue(fork.forkEntityId, out var visual) && visual != null)
                {
                    RebuildChalice(fork, visual);
                }
                // Risk forks without an entity id are skipped, because labels are keyed by that
                // id.
                if (fork.forkType == ElementType.Risk && !string.IsNullOrEmpty(fork.forkEntityId)) UpdateRiskPromptLabel(fork);
                UpdateConvenienceBadge(fork);
            }
        }

        /// <summary>
        /// Live fork refresh during a Case drag-preview. Same rebuild as
        /// RecomputeForks but without writing case.forkId back to the registry or syncing fork
        /// entities (which calls RemoveElement). Each fork's forkEntityId is matched against
        /// existing entities so its visual is updated in place rather than recreated/destroyed.
        /// </summary>
        private void RecomputeForkPreview()
        {
            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null) return;

            CardManager cardManager = CardManager.Instance;
            float cardW = cardManager != null ? cardManager.CardWidth : 1f;
            float cardH = cardManager != null ? cardManager.CardHeight : 0.7f;

            // Spacing constants mirror the full RecomputeForks path.
            float caseSlot = 3.2f;
            const float caseCardWorldHeight = 1.79f;

            Vector2 padding = ForkPadding();

            // This replaces _forks. Forks that lose their entity match below keep an empty id and
            // get no visual this pass.
            _forks = ForkComputer.ComputeForks(registry, cardW, cardH, caseSlot, caseCardWorldHeight);

            // Pin the else/skip case to its fork anchor before computing bounds.
            PinFallbackCases(registry);

            // Compute bounds + entry points.
            foreach (Fork fork in _forks)
            {
                ForkComputer.ComputeBounds(fork, registry, padding);
                fork.entryPoint = new Vector2(fork.center.x - fork.extents.x - ChaliceBowlHeight, fork.center.y);
            }

            // Rebuild fast lookup dicts.
            _caseToFork.Clear();
            _entityToFork.Clear();
            foreach (Fork fork in _forks)
            {
                foreach (string caseId in fork.caseIds)
                {
                    _caseToFork[caseId] = fork;
                }
            }

            // Match each computed fork to its existing persistent entity (claim list prevents
            // double-claiming). No registry writes — no RemoveElement.
            HashSet<string> claimedForkEntities = new HashSet<string>();
            foreach (Fork fork in _forks)
            {
                string forkEntityId = FindExistingForkEntity(fork, registry, claimedForkEntities);
                if (forkEntityId != null)
                {
                    fork.forkEntityId = forkEntityId;
                    claimedForkEntities.Add(forkEntityId);
                    _entityToFork[forkEntityId] = fork;

                    // Update entity position so anchors use the live fork position.
                    Element forkEl = registry.GetElement(forkEntityId);
                    if (forkEl != null)
                    {
                        forkEl.position = fork.center;
                    }
                }
            }

            UpdateForkVisuals();
        }

        /// <summary>
        /// Create/update visual representations for all forks.
        /// </summary>
        private void UpdateForkVisuals()
        {
            HashSet<string> seenForkIds = new HashSet<string>();

            foreach (Fork fork in _forks)
            {
                // Forks without an entity id get no visual. Their previous visual, if any, is
                // destroyed below because its key is not seen.
                if (string.IsNullOrEmpty(fork.forkEntityId)) continue;
                seenForkIds.Add(fork.forkEntityId);

                // Create or get visual
                if (!_forkVisuals.TryGetValue(fork.forkEntityId, out GameObject visual) || visual == null)
                {
                    visual = CreateForkVisual(fork);
                    _forkVisuals[fork.forkEntityId] = visual;
                }

                RebuildChalice(fork, visual);

                // Refresh prompt for risk forks each pass; clear it for all other forks.
                if (fork.forkType == ElementType.Risk) UpdateRiskPromptLabel(fork);
                else RemovePromptLabel(fork.forkEntityId);

                UpdateConvenienceBadge(fork);
                // Dim is re-applied every pass so new visuals pick up the current focus and
                // unreachable sets.
                ApplyForkDim(fork.forkEntityId, visual);
                // NOTE: no save here — RecomputeForks is also called during suppressed
                // batch operations (group move, CSV import, panel resize).
            }

            // Destroy visuals for deleted forks
            List<string> toRemove = new List<string>();
            foreach (var kvp in _forkVisuals)
            {
                // Every per-fork resource keyed by a vanished id is destroyed together. The shared
                // connector materials are kept.
                if (!seenForkIds.Contains(kvp.Key))
                {
                    Destroy(kvp.Value);
                    toRemove.Add(kvp.Key);
                }
            }

            foreach (string forkId in toRemove)
            {
                _forkVisuals.Remove(forkId);
                if (_forkMaterials.TryGetValue(forkId, out var mat))
                {
                    Destroy(mat);
                    _forkMaterials.Remove(forkId);
                }
                if (_forkMeshes.TryGetValue(forkId, out var mesh))
                {
                    Destroy(mesh);
                    _forkMeshes.Remove(forkId);
                }
                if (_forkBorderMaterials.TryGetValue(forkId, out var borderMat))
                {
                    Destroy(borderMat);
                    _forkBorderMaterials.Remove(forkId);
                }
                if (_forkBorderMeshes.TryGetValue(forkId, out var borderMesh))
                {
                    Destroy(borderMesh);
                    _forkBorderMeshes.Remove(forkId);
                }
                if (_forkConnectorMeshes.TryGetValue(forkId, out var connectorMesh))
                {
                    Destroy(connectorMesh);
                    _forkConnectorMeshes.Remove(forkId);
                }
                if (_forkRouteConnectorMeshes.TryGetValue(forkId, out var routeConnectorMesh))
                {
                    Destroy(routeConnectorMesh);
                    _forkRouteConnectorMeshes.Remove(forkId);
                }
                if (_promptLabels.TryGetValue(forkId, out var label))
                {
                    Destroy(label);
                    _promptLabels.Remove(forkId);
                }
                if (_convenienceBadges.TryGetValue(forkId, out var badge))
                {
                    Destroy(badge);
                    _convenienceBadges.Remove(forkId);
                }
            }
        }

        /// <summary>
        /// Dim forks fully behind an opaque sheet.
        /// </summary>
        public void SetUnreachableForks(HashSet<string> ids)
        {
            // A null set is replaced by an empty one, so lookups never see null.
            _unreachableForkIds = ids ?? new HashSet<string>();
            ApplyAllForkDims();
        }

        public void SetFocusDarkForks(HashSet<string> ids)
        {
            _focusDarkForkIds = ids ?? new HashSet<string>();
            ApplyAllForkDims();
        }

        /// <summary>Re-apply dim to every existing fork's two-channel material.</summary>
        private void ApplyAllForkDims()
        {
            foreach (var kvp in _forkVisuals)
            {
                if (kvp.Value != null) ApplyForkDim(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Two-channel dim via shared <see cref="ElementDim"/>: focus-dark forks = 0/0.10,
        /// unreachable forks = dimmed at 1/1, all others restored to rest.
        /// </summary>
        private void ApplyForkDim(string forkId, GameObject visual)
        {
            // Focus-dark wins over the unreachable dim.
            if (_focusDarkForkIds.Contains(forkId))
            {
                EnsureDim(visual).Set(true, FOCUS_DARK_GRAY, FOCUS_DARK_BRIGHT);
                return;
            }
            if (_unreachableForkIds.Contains(forkId))
            {
                EnsureDim(visual).Set(true, 1f, 1f);
                return;
            }
            // Restore rest intensity. The base materials are left untouched here —
            // ElementDim multiplies them at render time.
            ElementDim existing = visual.GetComponent<ElementDim>();
            // No ElementDim is added just to reset it. Forks that were never dimmed stay without
            // the component.
            if (existing != null) existing.Set(false, 1f, 1f);
        }

        /// <summary>
        /// A missing component is added on first dim, so later calls reuse it.
        /// </summary>
        private static ElementDim EnsureDim(GameObject visual) => visual.GetComponent<ElementDim>() ?? visual.AddComponent<ElementDim>();

        // Fork base = its base triple's Standard (resting light).
        private static Core.Palette.Triple ForkTriple(ElementType forkType)
        {
            switch (forkType)
            {
                case ElementType.Risk: return Core.Palette.Risk;
                case ElementType.Evaluate: return Core.Palette.Evaluate;
                case ElementType.Choice: return Core.Palette.Choice;
                default: return Core.Palette.Surface;
            }
        }

        /// <summary>
        /// Create the visual GameObject for a fork.
        /// </summary>
        private GameObject CreateForkVisual(Fork fork)
        {
            GameObject visual = new GameObject($"Fork_{fork.forkEntityId}");
            visual.transform.SetParent(transform, false);

            Core.Palette.Triple theme = ForkTriple(fork.forkType);

            // Chalice (Face) mesh
            var faceObj = new GameObject("Face");
            faceObj.transform.SetParent(visual.transform, false);
            var faceFilter = faceObj.AddComponent<MeshFilter>();
            var faceRenderer = faceObj.AddComponent<MeshRenderer>();

            // Each fork gets its own face and border material, so a fork's colour can change
            // without affecting others. OnDestroy and the removal pass free them.
            Material faceMat = new Material(Shader.Find("Unlit/Color"));
            faceMat.color = theme.Standard;
            // Double-sided.
            faceMat.SetInt("_Cull", 0);
            // The border queue is 3101, one above the face at 3100, so the border draws over the
            // body.
            faceMat.renderQueue = 3100;
            faceRenderer.material = faceMat;

            Mesh faceMesh = new Mesh();
            faceMesh.MarkDynamic();
            faceFilter.sharedMesh = faceMesh;

            _forkMaterials[fork.forkEntityId] = faceMat;
            _forkMeshes[fork.forkEntityId] = faceMesh;

            // Border mesh (separate from sheet border)
            var borderObj = new GameObject("Border");
            borderObj.transform.SetParent(visual.transform, false);
            var borderFilter = borderObj.AddComponent<MeshFilter>();
            var borderRenderer = borderObj.AddComponent<MeshRenderer>();

            Material borderMat = new Material(Shader.Find("Unlit/Color"));
            borderMat.color = theme.Shadow;
            borderMat.SetInt("_Cull", 0);
            borderMat.renderQueue = 3101;
            borderRenderer.material = borderMat;

            Mesh borderMesh = new Mesh();
            borderMesh.MarkDynamic();
            borderFilter.sharedMesh = borderMesh;

            _forkBorderMaterials[fork.forkEntityId] = borderMat;
            _forkBorderMeshes[fork.forkEntityId] = borderMesh;

            // Connector tubes (bowl → each outgoing case card's left edge): rest connectors
            // and lit-route connectors on two separate meshes with shared materials.
            {
                var connObj = new GameObject("Connectors");
                connObj.transform.SetParent(visual.transform, false);
                var connFilter = connObj.AddComponent<MeshFilter>();
                var connRend = connObj.AddComponent<MeshRenderer>();
                // The connector materials are shared across all forks and are destroyed only in
                // OnDestroy, never per fork.
                connRend.sharedMaterial = GetForkConnectorMaterial();
                var connMesh = new Mesh();
                connMesh.MarkDynamic();
                connFilter.sharedMesh = connMesh;
                _forkConnectorMeshes[fork.forkEntityId] = connMesh;

                var routeObj = new GameObject("RouteConnectors");
                routeObj.transform.SetParent(visual.transform, false);
                var routeFilter = routeObj.AddComponent<MeshFilter>();
                var routeRend = routeObj.AddComponent<MeshRenderer>();
                routeRend.sharedMaterial = GetForkRouteConnectorMaterial();
                var routeMesh = new Mesh();
                routeMesh.MarkDynamic();
                routeFilter.sharedMesh = routeMesh;
                _forkRouteConnectorMeshes[fork.forkEntityId] = routeMesh;
            }

            return visual;
        }

        private Material GetForkConnectorMaterial()
        {
            if (_forkConnectorMaterial == null)
            {
                _forkConnectorMaterial = new Material(Shader.Find("Unlit/Color"));
                _forkConnectorMaterial.color = Core.Palette.OffBlack;
                _forkConnectorMaterial.SetInt("_Cull", 0);
                _forkConnectorMaterial.renderQueue = 3100;
            }
            return _forkConnectorMaterial;
        }

        private Material GetForkRouteConnectorMaterial()
        {
            if (_forkRouteConnectorMaterial == null)
            {
                _forkRouteConnectorMaterial = new Material(Shader.Find("Unlit/Color"));
                _forkRouteConnectorMaterial.color = Core.Palette.RouteHighlight;
                _forkRouteConnectorMaterial.SetInt("_Cull", 0);
                // Above the floor and the rest connectors so the highlight wins where they overlap.
                _forkRouteConnectorMaterial.renderQueue = 3110;
            }
            return _forkRouteConnectorMaterial;
        }

        /// <summary>Lit-route set handed over by FlowManager. Lit connectors render on a
        /// separate mesh in the route highlight colour.</summary>
        public void SetLitRoute(HashSet<string> pairs)
        {
            // The set is held by reference, not copied. Connectors re-read it only when a chalice
            // is rebuilt.
            _litRoutePairs = pairs;
        }

        private static void ApplyConnectorMesh(Mesh mesh, List<Vector3> verts, List<int> tris)
        {
            if (mesh == null) return;
            // Clearing before the empty check lets a fork that lost all connections drop its old
            // ribbons.
            mesh.Clear();
            if (verts.Count == 0) return; // fork with no outgoing connections — empty mesh
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            // Flatten normals to -Z, matching the other fork meshes.
            var normals = new Vector3[verts.Count];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.back;
            mesh.normals = normals;
            mesh.RecalculateBounds();
        }

        private void RebuildChalice(Fork fork, GameObject visual)
        {
            // Both meshes are required; a fork missing either is left unchanged.
            if (!_forkMeshes.TryGetValue(fork.forkEntityId, out var mesh)) return;
            if (!_forkBorderMeshes.TryGetValue(fork.forkEntityId, out var thickBorderMesh)) return;
            // Position is identity, scale is fixed 1:1.
            visual.transform.position = Vector3.zero;
            visual.transform.localScale = Vector3.one;

            // Chalice geometry from the fork's raw content bounds (center / extents are in world units).
            float topY = fork.center.y - fork.extents.y;
            float botY = fork.center.y + fork.extents.y;
            float leftX = fork.center.x - fork.extents.x;
            float cardLeftX = leftX;
            float farLeftX = leftX - ChaliceBowlHeight; // chalice opens on the left, toward entries
            float railOutset = 0.5668475f;
            float botLeft = topY - railOutset;
            float botRight = botY + railOutset;
            float fzBase = -0.007f; // body
            // The border's Z is 0.001 more negative than the body's, so the border sits in front
            // of it.
            float fzBorder = -0.008f; // border rides on top of the body

            var blB = new Vector2(farLeftX, botLeft);
            var brB = new Vector2(farLeftX, botRight);
            var trB = new Vector2(cardLeftX, botY);
            var tlB = new Vector2(cardLeftX, topY);

            var baseEdges = new[] { blB, brB, trB, tlB };
            var baseMesh = Grid.MeshBuilder.CreateFlatPolygonMesh(baseEdges);
            CopyPolygonMesh(baseMesh, mesh, fzBase);

            BuildChaliceOpenTopBorder(thickBorderMesh, blB, brB, trB, tlB, ChaliceBorderWidth, fzBorder);

            // Connector tubes into the child cases: rest connectors into the connector mesh,
            // lit connectors (this route) into the route mesh. Both are rebuilt every pass.
            if (_forkConnectorMeshes.TryGetValue(fork.forkEntityId, out var connMesh))
            {
                // routeMesh may be null. Lit connectors then fall back to the rest mesh at rest
                // width.
                _forkRouteConnectorMeshes.TryGetValue(fork.forkEntityId, out var routeMesh);
                var restVerts = new List<Vector3>();
                var restTris = new List<int>();
                var litVerts = new List<Vector3>();
                var litTris = new List<int>();
                float compact = leftX;
                var bowlTop = new Vector2(compact, fork.center.y);
                var dataElements = StoryRegistry.Instance;

                foreach (string caseId in fork.caseIds)
                {
                    var caseEl = dataElements?.GetElement(caseId);
                    // Cases missing from the registry get no connector.
                    if (caseEl == null) continue;
                    float caseHeight = CardManager.Instance != null
                        ? CardManager.Instance.GetElementSize(caseId).y
                        : 1.79f;
                    float halfCaseH = caseHeight * 0.5f;
                    float cardRight = caseEl.position.x - halfCaseH;
                    // Cases not right of the bowl get no connector.
                    if (cardRight <= compact) continue;
                    // The key is "forkEntityId|caseId", matching the format documented on
                    // _litRoutePairs.
                    bool lit = _litRoutePairs != null && _litRoutePairs.Contains(fork.forkEntityId + "|" + caseId);

                    var pts = Grid.MeshBuilder.ConnectorCurve(bowlTop,
                        new Vector2(cardRight, caseEl.position.y), 12, 0.3f);
                    if (lit && routeMesh != null)
                    {
                        Grid.MeshBuilder.AppendRibbon(litVerts, litTris, pts,
                            ForkRouteConnectorWidth, 0.01f);
                    }
                    else
                    {
                        Grid.MeshBuilder.AppendRibbon(restVerts, restTris, pts,
                            ForkConnectorWidth, 0.01f);
                    }
                }

                // Both meshes are rebuilt every pass, so a connector that stops being lit leaves
                // the route mesh.
                ApplyConnectorMesh(connMesh, restVerts, restTris);
                ApplyConnectorMesh(routeMesh, litVerts, litTris);
            }
        }

        /// <summary>
        /// U-shaped open-top border: bottom + right + left, no top. Thickens inward.
        /// </summary>
        private static void BuildChaliceOpenTopBorder(Mesh dst, Vector2 bl, Vector2 br, Vector2 tr, Vector2 tl, float thickness, float z)
        {
            // Three edges of 4 vertices and 6 indices each match the 12 and 18 capacities.
            var vs = new List<Vector3>(12);
            var ts = new List<int>(18);

            // Bottom edge BL→BR
            AppendThickLine(vs, ts, bl, br, thickness, z);
            // Right edge BR→TR
            AppendThickLine(vs, ts, br, tr, thickness, z);
            // Left edge TL→BL
            AppendThickLine(vs, ts, tl, bl, thickness, z);

            dst.Clear();
            dst.SetVertices(vs);
            dst.SetTriangles(ts, 0);
            // Same -Z normal convention as the other fork meshes.
            var ns = new Vector3[vs.Count];
            for (int i = 0; i < ns.Length; i++) ns[i] = Vector3.back;
            dst.normals = ns;
            dst.RecalculateBounds();
        }

        private static void AppendThickLine(List<Vector3> verts, List<int> tris, Vector2 start, Vector2 end, float thickness, float z)
        {
            Vector2 delta = end - start;
            float len = delta.magnitude;
            // Zero-length edges add nothing, so no degenerate quad is emitted.
            if (len < 0.00001f) return;

            Vector2 dir = delta / len;
            Vector2 normal = new Vector2(-dir.y, dir.x);
            float half = thickness * 0.5f;

            // Each end is extended by half the thickness so adjacent edges overlap at the corners
            // without gaps.
            Vector2 extStart = start - dir * half;
            Vector2 extEnd = end + dir * half;

            int baseIdx = verts.Count;
            verts.Add(new Vector3(extStart.x + normal.x * half, extStart.y + normal.y * half, z));
            verts.Add(new Vector3(extStart.x - normal.x * half, extStart.y - normal.y * half, z));
            verts.Add(new Vector3(extEnd.x + normal.x * half, extEnd.y + normal.y * half, z));
            verts.Add(new Vector3(extEnd.x - normal.x * half, extEnd.y - normal.y * half, z));
            // Two triangles make the quad, with vertices ordered start+, start-, end+, end-.
            tris.Add(baseIdx); tris.Add(baseIdx + 2); tris.Add(baseIdx + 1);
            tris.Add(baseIdx + 1); tris.Add(baseIdx + 2); tris.Add(baseIdx + 3);
        }

        private static void CopyPolygonMesh(Mesh src, Mesh dst, float z)
        {
            dst.Clear();

            // Mesh.vertices returns a copy, so the Z is set on the array and the array is written
            // back.
            var verts = src.vertices;
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 v = verts[i];
                v.z = z;
                verts[i] = v;
            }

            dst.SetVertices(verts);
            dst.SetTriangles(src.triangles, 0);
            dst.normals = src.normals;
            dst.RecalculateBounds();

            // The source mesh is a temporary from CreateFlatPolygonMesh and is destroyed once its
            // data is copied.
            Destroy(src);
        }

        /// <summary>
        /// The risk row prompt is obsolete: no prompt label is shown anymore;
        /// every call clears any stale label.
        /// </summary>
        private void UpdateRiskPromptLabel(Fork fork)
        {
            RemovePromptLabel(fork.forkEntityId);
        }

        /// <summary>
        /// Create a TMPro label for the risk prompt.
        /// </summary>
        private GameObject CreatePromptLabel(Fork fork)
        {
            GameObject labelObj = new GameObject($"PromptLabel_{fork.forkEntityId}");
            labelObj.transform.SetParent(transform, false);

            TextMeshPro text = labelObj.AddComponent<TextMeshPro>();
            text.font = Core.FontConfig.GetTMPFontAsset();
            text.fontSize = 4.5f;
            text.color = Core.Palette.ManagerSkin.HeaderText;
            text.alignment = TextAlignmentOptions.Bottom;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.sortingOrder = 3101;

            RectTransform rect = labelObj.GetComponent<RectTransform>();
            if (rect != null)
                rect.sizeDelta = new Vector2(8f, 1.5f);

            return labelObj;
        }

        /// <summary>
        /// Remove a prompt label.
        /// </summary>
        private void RemovePromptLabel(string forkEntityId)
        {
            if (_promptLabels.TryGetValue(forkEntityId, out var label))
            {
                if (label != null) Destroy(label);
                _promptLabels.Remove(forkEntityId);
            }
        }

        // Show or hide every convenience badge.
        public void SetAllBadgesActive(bool active)
        {
            foreach (var kvp in _convenienceBadges)
            {
                if (kvp.Value != null)
                    kvp.Value.SetActive(active);
            }
        }

        // ---------------- Capture visibility stash ----------------
        // Hide the fork visuals that aren't part of the current capture, then restore exactly
        // the objects we flipped off.
        private readonly List<GameObject> _capturedHidden = new List<GameObject>();

        /// <summary>
        /// Hide the visual, prompt label and badge of every fork whose sheet (taken from its
        /// first case) is NOT kept by keepSheetId, recording what we hid in _capturedHidden.
        /// Only objects we flipped off are remembered so re-activation is exact.
        /// </summary>
        public void SetVisibilityForCapture(System.Predicate<string> keepSheetId)
        {
            // Any earlier stash is restored first. Without this, a second call would record
            // nothing for objects already hidden, and they would never come back.
            RestoreCaptureVisibility();
            var reg = StoryRegistry.Instance;
            foreach (Fork fork in _forks)
            {
                if (fork == null || string.IsNullOrEmpty(fork.forkEntityId)) continue;
                // A fork with no cases is tested with an empty sheet id, so the predicate decides
                // its visibility.
                string forkSys = "";
                if (fork.caseIds != null && fork.caseIds.Count > 0)
                    forkSys = reg?.GetElement(fork.caseIds[0])?.sheetId ?? "";
                // The sheet is taken from the first case only, even though SyncForkEntities picks
                // the first case that has a sheet.
                if (keepSheetId(forkSys)) continue; // this fork's sheet is kept - leave it shown

                // The chalice visual root, its prompt label and its badge.
                Hide(_forkVisuals, fork.forkEntityId);
                Hide(_promptLabels, fork.forkEntityId);
                Hide(_convenienceBadges, fork.forkEntityId);
            }
        }

        /// <summary>Restore chalice visuals hidden by SetVisibilityForCapture (only ones we flipped off).</summary>
        public void RestoreCaptureVisibility()
        {
            foreach (var go in _capturedHidden)
            {
                if (go != null) go.SetActive(true);
            }
            _capturedHidden.Clear();
        }

        private void Hide(Dictionary<string, GameObject> dict, string key)
        {
            // Only objects that are currently active are hidden and recorded. Restore therefore
            // never turns on something that was hidden for another reason.
            if (dict.TryGetValue(key, out var go) && go != null && go.activeSelf)
            {
                go.SetActive(false);
                _capturedHidden.Add(go);
            }
        }

        /// <summary>Convenience forks render no badge now; clears any stale badge.</summary>
        private void UpdateConvenienceBadge(Fork fork)
        {
            // Badges are keyed by entity id, so a fork without one has nothing to clear.
            if (string.IsNullOrEmpty(fork.forkEntityId)) return;
            if (_convenienceBadges.TryGetValue(fork.forkEntityId, out var old))
            {
                if (old != null) Destroy(old);
                _convenienceBadges.Remove(fork.forkEntityId);
            }
        }

        // ---------------- Detection ----------------
        // Missing-fallback repair + duplicate collapse on the live registry.
        // Returns true if the registry was mutated (caller re-syncs forkId / forks).
        // Reconcile, but for Choice forks: at most one skip case, at the BOTTOM.
        // - Missing: all branches gated but no skip case → create one at the bottom with gate_is_global = false.
        // - Duplicate: multiple skip cases → keep the first, remove the rest
        // - Not all branches gated: remove any skip cases
        // - Zero-branch fork: if the fork has zero branches (only a skip), remove it
        private bool ReconcileChoiceSkipCases(StoryRegistry registry)
        {
            var removeIds = new List<string>();
            var createPositions = new List<(Vector2 pos, string sid)>();
            foreach (Fork fork in _forks)
            {
                if (fork == null || fork.forkType != ElementType.Choice || fork.caseIds == null
                    || fork.caseIds.Count == 0) continue;
                int skipCount = 0, branchCount = 0, gateCount = 0;
                foreach (string cid in fork.caseIds)
                {
                    var d = BankManager.Instance?.ChoiceCases.Get(cid);
                    if (d == null) continue;
                    if (d.is_skip) skipCount++; else { branchCount++; if (!string.IsNullOrEmpty(d.gate_global)) gateCount++; }
                }

                // Zero-branch fork (only skip cases): remove the entire fork
                if (fork.caseIds.Count == 1 && skipCount == 1)
                {
                    removeIds.Add(fork.caseIds[0]);
                    continue;
                }

                // Keep exactly one skip case; remove duplicates (keep the first)
                if (skipCount > 1)
                {
                    bool kept = false;
                    foreach (string cid in fork.caseIds)
                    {
                        var d = BankManager.Instance?.ChoiceCases.Get(cid);
                        if (d == null || !d.is_skip) continue;
                        // The first skip case in caseIds order is kept; every later one is queued
                        // for removal.
                        if (!kept) { kept = true; continue; }
                        removeIds.Add(cid);
                    }
                }

                // A skip case is valid only when at least one branch exists and every branch has a
                // gate_global. Zero branches therefore never qualify.
                bool hasValidSkip = branchCount > 0 && gateCount == branchCount;
                // If branches exist but none are fully gated, remove any skip cases
                if (!hasValidSkip && skipCount > 0)
                {
                    foreach (string cid in fork.caseIds)
                    {
                        var d = BankManager.Instance?.ChoiceCases.Get(cid);
                        if (d != null && d.is_skip) removeIds.Add(cid);
                    }
                }

                if (hasValidSkip && skipCount == 0)
                {
                    float maxY = float.MinValue; float atX = fork.center.x; string sid = "";
                    foreach (string cid in fork.caseIds)
                    {
                        var el = registry.GetElement(cid); if (el == null) continue;
                        if (el.position.y > maxY) { maxY = el.position.y; atX = el.position.x; sid = el.sheetId ?? ""; }
                    }
                    // The new skip case goes 3.8 below the lowest case. Example: lowest case at y
                    // = 5 gives y = 8.8 at that case's X and on its sheet.
                    createPositions.Add((new Vector2(atX, maxY + 3.2f + 0.6f), sid));
                }
            }
            // When nothing changed, this returns before RebuildVisuals, so an idle reconcile costs
            // no visual rebuild.
            if (removeIds.Count == 0 && createPositions.Count == 0) return false;
            // Removals run before creations. A fork is never counted again inside this pass,
            // because _forks is not recomputed here.
            foreach (string id in removeIds) registry.RemoveElement(id);
            foreach (var (pos, sid) in createPositions)
            {
                var e = registry.CreateElementAt(ElementType.ChoiceCase, pos, null, null);
                // If creation fails, that fork just stays without a fallback until the next
                // reconcile.
                if (e == null) continue;
                e.sheetId = sid ?? "";
                var d = BankManager.Instance?.ChoiceCases.Get(e.id);
                // A created skip case starts ungated: empty global, "==" operator, empty value,
                // and gate_is_global false.
                if (d != null) { d.is_skip = true; d.gate_global = ""; d.gate_operator = "=="; d.gate_value = ""; d.gate_is_global = false; BankManager.Instance.ChoiceCases.Update(d); }
            }
            CardManager.Instance?.RebuildVisuals();
            return true;
        }
        // Exactly one else case per Evaluate fork, at the BOTTOM.
        // - Missing: no else → create one AT THE BOTTOM (max Y) with is_else=true.
        // - Duplicate: multiple else → keep the first one encountered, remove the rest.
        private bool ReconcileEvaluateElseCases(StoryRegistry registry)
        {
            var removeIds = new List<string>();
            var createPositions = new List<(Vector2 pos, string sid)>();
            foreach (Fork fork in _forks)
            {
                if (fork == null || fork.forkType != ElementType.Evaluate || fork.caseIds == null ||
                    fork.caseIds.Count == 0)
                    continue;
                int elseCount = 0;
                foreach (string cid in fork.caseIds)
                {
                    var d = BankManager.Instance?.EvaluateCases.Get(cid);
                    if (d != null && d.is_else) elseCount++;
                }
                // Zero-branch fork (only else): remove the entire fork — no
                // Evaluate → else pass-through.
                if (fork.caseIds.Count == 1 && elseCount == 1)
                {
                    // An Evaluate fork whose only case is its else case is removed entirely rather
                    // than kept as a pass-through.
                    removeIds.Add(fork.caseIds[0]);
                    continue;
                }

                if (elseCount > 1)
                {
                    bool kept = false;
                    foreach (string cid in fork.caseIds)
                    {
                        var d = BankManager.Instance?.EvaluateCases.Get(cid);
                        if (d == null || !d.is_else) continue;
                        // The first else case in caseIds order is kept; the rest are queued for
                        // removal.
                        if (!kept) { kept = true; continue; }
                        removeIds.Add(cid);
                    }
                }
                // Cases with no EvaluateCases record do not count as else cases, so a fork of such
                // cases also gets a new else case.
                if (elseCount == 0)
                {
                    // Needs an else case: create one at the bottom (max Y), under the bottom-most branch.
                    float maxY = float.MinValue; float atX = fork.center.x; string sid = "";
                    foreach (string cid in fork.caseIds)
                    {
                        var el = registry.GetElement(cid);
                        if (el == null) continue;
                        if (el.position.y > maxY) { maxY = el.position.y; atX = el.position.x; sid = el.sheetId ?? ""; }
                    }
                    // Position: below the bottom-most branch.
                    createPositions.Add((new Vector2(atX, maxY + 3.2f + 0.6f), sid));
                }
            }
            if (removeIds.Count == 0 && createPositions.Count == 0) return false;
            foreach (string id in removeIds) registry.RemoveElement(id);
            foreach (var (pos, sid) in createPositions)
            {
                var e = registry.CreateElementAt(ElementType.EvaluateCase, pos, null, null);
                if (e == null) continue;
                e.sheetId = sid ?? "";
                var d = BankManager.Instance?.EvaluateCases.Get(e.id);
                // is_else is written back through Update so the bank record matches the new
                // element.
                if (d != null) { d.is_else = true; BankManager.Instance.EvaluateCases.Update(d); }
            }
            CardManager.Instance?.RebuildVisuals();
            return true;
        }

        // ---------------- Fallback pinning ----------------
        // The else/skip case (fallback) keeps its order in fork.caseIds; this pin moves its
        // POSITION to the fixed fallback slot below the bottom-most branch.
        private static float CaseSlot => 3.8000002f;

        private static bool IsFallbackCase(Element el)
        {
            if (el == null) return false;
            // A case whose bank record is missing counts as a branch, not a fallback.
            if (el.elementType == ElementType.EvaluateCase) return BankManager.Instance?.EvaluateCases.Get(el.id)?.is_else == true;
            if (el.elementType == ElementType.ChoiceCase) return BankManager.Instance?.ChoiceCases.Get(el.id)?.is_skip == true;
            return false;
        }

        /// <summary>Pin each fork's else/skip case to its fixed fallback anchor. Returns true if any moved.</summary>
        private bool PinFallbackCases(StoryRegistry registry)
        {
            bool moved = false;
            foreach (Fork fork in _forks)
            {
                if (fork == null || fork.caseIds == null || fork.caseIds.Count == 0) continue;
                Element fallbackEl = null;
                // Larger Y is further down, so the case with the greatest Y is the bottom-most
                // branch.
                Element branchEl = null; // furthest-DOWN non-fallback case (max Y).
                foreach (string id in fork.caseIds)
                {
                    var el = registry.GetElement(id);
                    if (el == null) continue;
                    // If a fork holds more than one fallback case, the last one in caseIds is the
                    // one pinned. The others are treated as neither branch nor fallback.
                    if (IsFallbackCase(el)) fallbackEl = el;
                    else if (branchEl == null || el.position.y > branchEl.position.y) branchEl = el;
                }
                // A fork with no fallback, or with only a fallback and no branches, has no anchor,
                // so nothing moves.
                if (fallbackEl == null || branchEl == null) continue;

                // One case slot BELOW the bottom-most branch.
                var target = new Vector2(branchEl.position.x, branchEl.position.y + (CaseSlot));
                // The squared-distance tolerance of 1e-6 is a distance of 0.001 units. Small float
                // drift therefore does not call UpdateCardPosition or report a move on every pass.
                if ((fallbackEl.position - target).sqrMagnitude > 1e-6f)
                {
                    fallbackEl.position = target;
                    CardManager.Instance?.UpdateCardPosition(fallbackEl.id, target); // visual resync.
                    moved = true;
                }
            }
            return moved;
        }

        // ---------------- Hit testing ----------------
        /// <summary>
        /// World-space chalice hit test: returns the id of the first fork whose bowl contains
        /// worldDataPos, or null. The bowl spans from the back wall to ChaliceBowlHeight left
        /// of it and widens vertically by ChaliceSlopeTan toward the open side.
        /// </summary>
        public string GetForkAtPosition(Vector2 worldDataPos)
        {
            foreach (Fork fork in _forks)
            {
                if (fork == null || string.IsNullOrEmpty(fork.forkEntityId)) continue;

                float backX = fork.center.x - fork.extents.x;     // back-wall (right) line.
                float frontX = backX - ChaliceBowlHeight;        // chalice exit (left).

                // Points outside the bowl's X band (from backX - ChaliceBowlHeight to backX)
                // cannot hit this fork.
                if (worldDataPos.x < frontX || worldDataPos.x > backX) continue;

                // The half-height widens toward the open left side. Example: extents.y = 2 at 0.7
                // left of the back wall gives 2 + 0.7 / 1.2349 ≈ 2.567.
                float rowHalfWorld = fork.extents.y + (backX - worldDataPos.x) / ChaliceSlopeTan;
                // The first fork in _forks order wins where bowls overlap.
                if (Mathf.Abs(worldDataPos.y - fork.center.y) <= rowHalfWorld)
                    return fork.forkEntityId;
            }
            return null;
        }

        /// <summary>Case ids whose forkId == forkEntityId (the fork's members).</summary>
        public IEnumerable<string> GetForkMemberIds(string forkEntityId)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            // A missing registry or empty id yields nothing instead of failing.
            if (reg == null || string.IsNullOrEmpty(forkEntityId)) yield break;
            foreach (Element el in reg.GetAllElements())
                if (el.IsCase && el.forkId == forkEntityId) yield return el.id;
        }
    }
}
