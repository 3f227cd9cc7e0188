/*
 * Lays out the Writer View's creation and disposal flow. A jar click starts a creation quiz. Fork
 * cases are filled, trimmed and extended in the StoryRegistry. A translucent ghost follows the
 * cursor while a unit is pending placement. The recycle bin at the bottom of the canvas takes a
 * pending or dragged element, together with everything that travels with it. The preview and the
 * bin both build their visuals through the normal PlaceWriterUnit path and then strip the per-unit
 * maps and interactive components that path registers, so neither is treated as a live sheet unit.
 */
using System.Collections.Generic;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Input;
using MiroRo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MiroRo.Flow
{
    /// <summary>Writer View: one scene's elements laid out as an editable sheet of
    /// type and pasted bubbles, with click-to-place creation and a recycle bin.</summary>
    public partial class WriterViewMode : MonoBehaviour
    {
        /// <summary>
        /// Projects p onto segment ab and clamps the projection parameter to [0,1]. Example:
        /// a=(0,0), b=(10,0), p=(15,3) gives dot 150 over lenSq 100, so t=1.5 clamps to 1 and the
        /// result is (10,0).
        /// </summary>
        static Vector2 ClosestPointOnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float lenSq = ab.sqrMagnitude;
            // A segment shorter than about 0.01 would make the division blow up, so its start
            // point stands in as the closest point.
            if (lenSq < 0.0001f) return a;
            return a + ab * Mathf.Clamp01(Vector2.Dot(p - a, ab) / lenSq);
        }

        /// <summary>Apply the navigation to the parchment: the uvRect window slides and zooms
        /// over the texture, and the content follows with the same pan and zoom.</summary>
        private void ApplyBlackboardNav()
        {
            // Clamping runs first so that the uvRect and the content are both computed from a pan
            // already inside its limits.
            if (_blackboardParchment == null || _blackboardViewport == null) return;
            ClampBlackboardPan();
            // One texture repeat covers 360 px at zoom 1. With zoom 1, a 720 px wide viewport and
            // zero pan, the uvRect starts at x = -1 with width 2, centred on the texture origin.
            float basePx = 360f * _blackboardNav.Zoom;
            float innerW = _blackboardViewport.rect.width, innerH = _blackboardViewport.rect.height;
            _blackboardParchment.uvRect = new Rect(
                (-0.5f * innerW - _blackboardNav.Pan.x) / basePx, (-0.5f * innerH - _blackboardNav.Pan.y) / basePx,
                innerW / basePx, innerH / basePx);
            // The content takes the same pan and scale as the texture window, so items on it stay
            // fixed relative to the parchment while navigating.
            if (_blackboardContent != null)
            {
                _blackboardContent.anchoredPosition = _blackboardNav.Pan;
                _blackboardContent.localScale = new Vector3(_blackboardNav.Zoom, _blackboardNav.Zoom, 1f);
            }
        }

        // ====== Writer interactions ======
        /// <summary>Select a jar: a beat is typed, a choice fork opens the fork quiz.</summary>
        private void OnJarClicked(ElementType type)
        {
            // Ignored while the view is inactive or while an element is being edited in place, so
            // a click can't start a second edit.
            if (!IsActive || _editingElementId != null) return;
            if (type == ElementType.Choice)
            {
                CreateForkViaQuiz();
                return;
            }
            // Risk and Evaluate jars create a single case of their kind rather than a whole fork;
            // every other type is created as it is.
            ElementType t = type == ElementType.Risk ? ElementType.RiskCase
                          : type == ElementType.Evaluate ? ElementType.EvaluateCase : type;
            CreateViaQuiz(t);
        }

        /// <summary>A fork being born: the creator's fork quiz, then the pending-placement flow.</summary>
        private void CreateForkViaQuiz()
        {
            // Both the creator and the render bubble are needed for the quiz and the placement
            // coroutine, so nothing starts without them.
            if (InputHandler.Instance?.ElementCreator == null || _renderBubble == null) return;
            CancelPendingPlacement(true);     // one unit in hand at a time
            InputHandler.Instance.ElementCreator.BeginForkCreation();
            // The coroutine waits for the quiz to finish before putting the result into pending
            // placement.
            StartCoroutine(PlaceAfterQuiz(_renderBubble));
        }

        /// <summary>
        /// Picks placeholder text for an empty case by its fork's type, with a generic prompt for
        /// any other type.
        /// </summary>
        private static string EmptyCasePrompt(ElementType forkType)
        {
            switch (forkType)
            {
                case ElementType.Choice: return "Click to create a player choice";
                case ElementType.Risk: return "Click to create a possible outcome";
                case ElementType.Evaluate: return "Click here to set up the check";
                default: return "Click to fill this in";
            }
        }

        /// <summary>Reopen the quiz on an empty branch case. Once it is filled, surplus empty
        /// cases are tidied away and the view is rebuilt.</summary>
        private void OpenEmptyCaseQuiz(string caseId, ElementType forkType)
        {
            if (!IsActive || _editingElementId != null || string.IsNullOrEmpty(caseId)) return;
            // The callback first trims surplus empty cases and only then rebuilds, so the rebuilt
            // filmstrip never shows cases that are about to be removed.
            InputHandler.Instance?.ElementCreator?.FillForkCase(caseId, forkType, () =>
            {
                NormalizeForkCases(caseId);
                BuildFilmstrip();
            }, null);
        }

        /// <summary>
        /// True when at least one plain element, neither fork nor case, names this case as its
        /// branchId. A null registry or an empty id counts as having none.
        /// </summary>
        private static bool CaseHasBranchElements(string caseId)
        {
            StoryRegistry sr = StoryRegistry.Instance;
            if (sr == null || string.IsNullOrEmpty(caseId)) return false;
            foreach (Element el in sr.GetAllElements())
                if (el != null && !el.IsFork && !el.IsCase && el.branchId == caseId) return true;
            return false;
        }

        /// <summary>Empty cases with nothing below them are dropped, except that a fork with no
        /// filled case keeps one open empty case. Empty cases with branch elements are kept.</summary>
        private void SettleForkCases(string forkId)
        {
            StoryRegistry sr = StoryRegistry.Instance;
            if (sr == null || string.IsNullOrEmpty(forkId)) return;
            Element fork = sr.GetElement(forkId);
            if (fork == null) return;
            // The ids to drop are collected first and removed after the scan, so nothing is
            // removed while the fork's connection list is still being enumerated.
            List<string> drop = new List<string>();
            bool keepOneTail = false;
            foreach (string cid in fork.outgoingConnections)
            {
                Element c = sr.GetElement(cid);
                if (c == null || !c.IsCase) continue;
                // A case is droppable only when it is empty and has no members. A case with
                // content or with members marks the fork as having a filled case.
                if (ForkComputer.IsCaseEmpty(cid) && !CaseHasBranchElements(cid)) drop.Add(cid);
                else keepOneTail = true;
            }
            // Example: three empty, memberless cases with none filled gives drop = 3 before this
            // line; the last one is taken off the list, so two are removed and one empty case
            // stays open. If any case was filled, all three empty ones go.
            if (!keepOneTail && drop.Count > 0) drop.RemoveAt(drop.Count - 1);
            if (drop.Count == 0) return;
            foreach (string cid in drop) sr.RemoveElement(cid);
            // Connections are recomputed only when something was actually removed.
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
        }

        private void NormalizeForkCases(string caseId)
        {
            // A missing case yields a null forkId, which SettleForkCases rejects, so this is a
            // no-op for unknown ids.
            Element c = StoryRegistry.Instance?.GetElement(caseId);
            SettleForkCases(c?.forkId);
        }

        /// <summary>A new empty case for the fork, placed below the case it follows, on the same
        /// sheet, page and column.</summary>
        private Element AddCaseToFork(Element fork, Element after)
        {
            StoryRegistry sr = StoryRegistry.Instance;
            if (sr == null || fork == null || after == null) return null;
            ElementType caseType = ForkComputer.ForkTypeToCaseType(fork.elementType);
            // The new case sits 3 units below the one it follows. Example: after at (4, 10) gives
            // a new case at (4, 13).
            Element c = sr.CreateElementAt(caseType, new Vector2(after.position.x, after.position.y + 3f), null, null);
            if (c == null) return null;
            // Choice and Risk cases start with empty localized text, so they show as empty cases.
            if (caseType == ElementType.ChoiceCase || caseType == ElementType.RiskCase)
                sr.SetLocalizedText(c.id, "");
            // Sheet, page and writer column are copied so the new case lands in the same column as
            // its neighbour. The forkId link is what NormalizeForkCases and IsMemberOfRecycledFork
            // follow.
            c.sheetId = after.sheetId;
            c.pageLoc = after.pageLoc;
            c.writerX = after.writerX;
            c.forkId = fork.id;
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
            return c;
        }

        /// <summary>The ghost that follows the cursor until a unit is placed: the same visual at
        /// reduced opacity, removed once it has landed.</summary>
        private void BuildPlacementPreview(string id)
        {
            // Any earlier ghost is removed first, so at most one preview exists.
            DestroyPlacementPreview();
            if (string.IsNullOrEmpty(id) || _stage == null) return;
            Element el = StoryRegistry.Instance?.GetElement(id);
            if (el == null) return;
            // A pending case stands for a whole fork, which is drawn as a card stack instead of a
            // unit.
            if (el.IsCase) { BuildForkGhostCard(); return; }                // a fork is one card, not a unit
            WriterUnit? unit = BuildUnitFor(el);
            if (unit == null) return;
            // Snapshot of the unit keys before placement, used to spot every key this placement
            // registers.
            HashSet<string> before = new HashSet<string>(_unitRT.Keys);
            PlaceWriterUnit(_stage, unit.Value, 0f, 0f);
            // The rect and visual centre are read before the cleanup below, because the cleanup
            // also removes this id's own entries when they are new.
            _unitRT.TryGetValue(id, out RectTransform rt);
            if (_unitVisual.TryGetValue(id, out Rect vb)) _placementCenterX = vb.center.x;
            // Every key added by this placement, the previewed element's own included, is dropped
            // from the per-unit maps, and its tape object is destroyed. The ghost then isn't
            // tracked, hit-tested or reordered as a placed unit.
            foreach (string other in new List<string>(_unitRT.Keys))
                if (!before.Contains(other))
                {
                    if (_unitTape.TryGetValue(other, out GameObject tv) && tv != null) Object.Destroy(tv);
                    _unitRT.Remove(other); _unitVisual.Remove(other); _unitTape.Remove(other);
                    _unitTapeBox.Remove(other); _unitOrderLabel.Remove(other); _deckCards.Remove(other);
                    _deckAnimating.Remove(other); _writerZ.Remove(other);
                }
            if (rt == null) return;
            // Drag, resize and click behaviours are removed and raycasts turned off, so the ghost
            // can't intercept the click that places it.
            foreach (WriterDraggable d in rt.GetComponentsInChildren<WriterDraggable>(true)) Destroy(d);
            foreach (CardResizeHandle h in rt.GetComponentsInChildren<CardResizeHandle>(true)) Destroy(h);
            foreach (ClickProxy cp in rt.GetComponentsInChildren<ClickProxy>(true)) Destroy(cp);
            foreach (Graphic g in rt.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            // The ghost starts at 0.7 alpha. FollowPlacementPreview raises it to 1 while the
            // cursor is over a page.
            CanvasGroup cg = rt.GetComponent<CanvasGroup>() ?? rt.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = 0.7f;
            cg.blocksRaycasts = false;
            cg.interactable = false;
            rt.SetAsLastSibling();
            LiftAboveBlackboard(rt.gameObject);
            _placementPreview = rt;
            FollowPlacementPreview();
        }

        /// <summary>
        /// A nested Canvas with override sorting draws above the blackboard at order 135 plus the
        /// offset. It needs its own GraphicRaycaster to take part in UI raycasts.
        /// </summary>
        private static void LiftAboveBlackboard(GameObject go, int order = 0)
        {
            Canvas canvas = go.GetComponent<Canvas>();
            if (canvas == null) canvas = go.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = 135 + order;
            if (go.GetComponent<GraphicRaycaster>() == null) go.AddComponent<GraphicRaycaster>();
        }

        /// <summary>The placement ghost of a fork: a stack of index cards, one back card per extra
        /// parent behind the front card, all tinted with the fork's highlight color.</summary>
        private void BuildForkGhostCard()
        {
            if (_stage == null) return;
            GameObject stack = new GameObject("ForkPlacementGhost");
            stack.transform.SetParent(_stage, false);
            RectTransform stackRt = stack.AddComponent<RectTransform>();
            stackRt.anchorMin = new Vector2(0f, 1f);
            stackRt.anchorMax = new Vector2(0f, 1f);
            stackRt.pivot = new Vector2(0f, 1f);
            float w = 717.5f, h = 540f;
            stackRt.sizeDelta = new Vector2(w, h);
            Element fork = StoryRegistry.Instance?.GetElement(_pendingPlacementId);
            // The pending element is a case, so its type is converted to its fork's type to pick
            // the highlight color. Evaluate's triple is used when the element can't be found.
            Color peek = Palette.GetTriple(fork != null ? ForkComputer.CaseTypeToForkType(fork.elementType) : ElementType.Evaluate).Highlight;
            int extras = _pendingForkExtras.Count;
            // Back cards are added from the farthest (index extras) down to 1, then the front card
            // last. Later siblings draw on top in Unity UI, so the front card covers the stack.
            for (int i = extras; i >= 1; i--)
                AddGhostCard(stack.transform, w, h, TabPokeX(i), TabStaggerY(i), IndexCardBackSprite, peek);
            AddGhostCard(stack.transform, w, h, 0f, 0f, IndexCardSprite(9), peek);
            CanvasGroup cg = stack.AddComponent<CanvasGroup>();
            cg.alpha = 0.7f;
            cg.blocksRaycasts = false;
            cg.interactable = false;
            stack.transform.SetAsLastSibling();
            LiftAboveBlackboard(stack);
            _placementPreview = stackRt;
            FollowPlacementPreview();
        }

        /// <summary>
        /// Positions a card from the parent's top-left corner. A positive y moves it down, because
        /// the anchored position uses -y.
        /// </summary>
        private static void AddGhostCard(Transform parent, float w, float h, float x, float y, Sprite sprite, Color tint)
        {
            GameObject go = new GameObject("GhostCard");
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, -y);
            Image img = go.AddComponent<Image>();
            // Without a sprite the card is a plain tinted rectangle.
            if (sprite != null)
            {
                img.sprite = sprite;
                img.type = Image.Type.Simple;
                img.preserveAspect = false;
            }
            img.color = tint;
            img.raycastTarget = false;
        }

        private void FollowPlacementPreview()
        {
            if (_placementPreview == null || _stage == null) return;
            Element el = StoryRegistry.Instance?.GetElement(_pendingPlacementId);
            if (el == null) return;
            // A null camera matches a Screen Space Overlay canvas. When the cursor can't be mapped
            // into the stage, the ghost stays where it was.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_stage, UnityEngine.Input.mousePosition, null, out Vector2 local)) return;
            // Converts stage-local coordinates to sheet coordinates. Example: local (100, 200)
            // gives cx = 460 and visualTop = 400.
            float cx = local.x + 360f, visualTop = 600f - local.y;
            float contentCenter = PendingContentCenterX(el);
            // Shifting by the content centre puts the ghost's content, not its left edge, under
            // the cursor. The y is negated for the top-left pivot.
            _placementPreview.anchoredPosition = new Vector2(cx - contentCenter, -visualTop);
            CanvasGroup cg = _placementPreview.GetComponent<CanvasGroup>();
            if (cg != null) cg.alpha = PointOnPage(cx, visualTop) ? 1f : 0.7f;
            // While a fork is pending, the silhouettes are refreshed on every move.
            if (el.IsCase) RefreshSilhouettes(false);
        }

        private void DestroyPlacementPreview()
        {
            if (_placementPreview != null) { Destroy(_placementPreview.gameObject); _placementPreview = null; }
            // -1 means no placement centre is recorded.
            _placementCenterX = -1f;
        }
        // ====== The recycle bin ======
        /// <summary>The bin at the mat's bottom right: a lower and an upper sprite face with the
        /// contained item between them. Clicking the bin puts the pending element into it.</summary>
        private void BuildRecycleBin()
        {
            if (_canvas == null) return;
            GameObject rootGo = new GameObject("RecycleBin");
            rootGo.transform.SetParent(_canvas.transform, false);
            _binRoot = rootGo.AddComponent<RectTransform>();
            // The bin hangs from the canvas's bottom centre with a bottom-right pivot, so its
            // offset is measured to its lower right corner.
            _binRoot.anchorMin = new Vector2(0.5f, 0f);
            _binRoot.anchorMax = new Vector2(0.5f, 0f);
            _binRoot.pivot = new Vector2(1f, 0f);
            _binRoot.sizeDelta = new Vector2(BIN_W, BIN_H);
            _binRoot.anchoredPosition = new Vector2(992.70636f, -259.2f);
            // A transparent image covering the bin is the click target; the faces added below
            // don't take raycasts.
            Graphic hit = rootGo.AddComponent<Image>();
            hit.color = Palette.Transparent;
            hit.raycastTarget = true;
            AddClickPos(rootGo, _ => BinPendingPlacement());
            // Sibling order gives the layering: lower face, then the content holder, then the
            // upper face, so the item shows between the two faces.
            AddBinFace("BinLower", BinLowerSprite);
            GameObject holeGo = new GameObject("BinContent");
            holeGo.transform.SetParent(_binRoot, false);
            _binContentRt = holeGo.AddComponent<RectTransform>();
            _binContentRt.anchorMin = Vector2.zero;
            _binContentRt.anchorMax = Vector2.one;
            _binContentRt.offsetMin = Vector2.zero;
            _binContentRt.offsetMax = Vector2.zero;
            AddBinFace("BinUpper", BinUpperSprite);
            RenderRecycleBinTop();
        }

        /// <summary>Whether the element is a member of a case whose fork has already been recycled.</summary>
        private bool IsMemberOfRecycledFork(Element el)
        {
            // Checked only for plain elements, and only while something is in the bin.
            if (_recycled.Count == 0 || el == null || el.IsFork || el.IsCase) return false;
            if (string.IsNullOrEmpty(el.branchId)) return false;
            Element c = StoryRegistry.Instance?.GetElement(el.branchId);     // a member's branchId points at its case
            Element f = c != null ? StoryRegistry.Instance?.GetElement(c.forkId) : null;
            return f != null && _recycled.Contains(f.id);
        }

        private void BinPendingPlacement()
        {
            string s = _pendingPlacementId;
            Element e = string.IsNullOrEmpty(s) ? null : StoryRegistry.Instance?.GetElement(s);
            // Forks and cases are rejected here, so this click path only bins single elements.
            if (e == null || e.IsFork || e.IsCase) return;                   // the bin takes a plain element only
            Analytics.PulseLedger.Consume("put what's in the hand in the bin");
            // Pending state and the ghost are cleared before recycling, so the rebuild inside
            // RecycleUnit sees nothing in hand.
            _pendingPlacementId = null;
            _pendingIsMove = false;
            DestroyPlacementPreview();
            UpdatePlacementOverlay();
            // The element's current left and top pixel position is kept as its home.
            RecycleUnit(s, new Vector2(LeftPxOf(e), TopPxOf(e)));
        }

        private void AddBinFace(string name, Sprite sprite)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_binRoot, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.type = Image.Type.Simple;
            img.preserveAspect = true;
            img.color = Palette.TrueWhite;
            img.raycastTarget = false;
        }

        /// <summary>The bin's content: only the most recently recycled item shows.</summary>
        private void RenderRecycleBinTop()
        {
            if (_binContentRt == null) return;
            // Children are destroyed from the last index down. Destroy takes effect later in the
            // frame, so the loop is not thrown off by children disappearing.
            for (int i = _binContentRt.childCount - 1; i >= 0; i--)
                Destroy(_binContentRt.GetChild(i).gameObject);
            _binUnitRt = null;
            if (_recycled.Count == 0) return;
            // The last entry of _recycled is the most recent, and it is the only one shown.
            string id = _recycled[_recycled.Count - 1];
            Element e = StoryRegistry.Instance?.GetElement(id);
            WriterUnit? unit = e == null ? null : BuildUnitFor(e);
            if (unit == null) return;
            // Same cleanup as the placement preview: the item's visual is built by the normal path
            // and then removed from every per-unit map, so the sheet never treats it as a placed
            // unit.
            HashSet<string> before = new HashSet<string>(_unitRT.Keys);
            PlaceWriterUnit(_binContentRt, unit.Value, 0f, 0f);
            _unitRT.TryGetValue(id, out RectTransform rt);
            foreach (string other in new List<string>(_unitRT.Keys))
                if (!before.Contains(other))
                {
                    if (_unitTape.TryGetValue(other, out GameObject tv) && tv != null) Object.Destroy(tv);
                    _unitRT.Remove(other); _unitVisual.Remove(other); _unitTape.Remove(other);
                    _unitTapeBox.Remove(other); _unitOrderLabel.Remove(other); _deckCards.Remove(other);
                    _deckAnimating.Remove(other); _writerZ.Remove(other);
                }
            if (rt == null) return;
            foreach (WriterDraggable d in rt.GetComponentsInChildren<WriterDraggable>(true)) Destroy(d);
            foreach (CardResizeHandle h in rt.GetComponentsInChildren<CardResizeHandle>(true)) Destroy(h);
            foreach (ClickProxy cp in rt.GetComponentsInChildren<ClickProxy>(true)) Destroy(cp);
            // A CanvasGroup from placement may have a reduced alpha, so the bin item is set back
            // to fully opaque.
            CanvasGroup cg = rt.GetComponent<CanvasGroup>();
            if (cg != null) cg.alpha = 1f;
            rt.localScale = Vector3.one * BIN_CONTENT_SCALE;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(150.44936f, -86.4f);
            _binUnitRt = rt;
            // The drag handler knows its owner and element id, so the item can be dragged back out
            // of the bin.
            BinItemDrag bin = rt.gameObject.AddComponent<BinItemDrag>();
            bin.Owner = this;
            bin.ElementId = id;
        }

        private WriterUnit? BuildUnitFor(Element el)
        {
            // Cases never get a unit of their own. A fork becomes one empty line that carries the
            // fork. Any other element with no lines produces no unit.
            if (el == null || el.IsCase) return null;
            if (el.IsFork)
                return new WriterUnit { Element = el, Lines = new List<ScriptLine> { new ScriptLine("", false, el) { Fork = el } } };
            List<ScriptLine> lines = new List<ScriptLine>();
            AppendElementLines(lines, el);
            if (lines.Count == 0) return null;
            return new WriterUnit { Element = el, Lines = lines };
        }

        public bool PointerOverBin(PointerEventData e) =>
            _binRoot != null && RectTransformUtility.RectangleContainsScreenPoint(_binRoot, e.position, null);

        /// <summary>
        /// Falls back to 1 when there is no canvas or its scale factor is not positive, so callers
        /// can divide by it.
        /// </summary>
        private float CanvasScale => _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;

        /// <summary>Send an existing element to the bin, remembering where it lived. Refused while
        /// a History Check refers to it or to anything that travels with it.</summary>
        public void RecycleUnit(string id, Vector2 home)
        {
            Element el = StoryRegistry.Instance?.GetElement(id);
            // Cases can't be binned on their own; they leave only as part of their fork's ward.
            if (el == null || el.IsCase) { Debug.Log("[Bin] RecycleUnit refused " + id + ": " + (el == null ? "not in registry" : "is a Case")); return; }
            List<string> ward = BinWardIds(el);
            // Both the element's own references and those of everything travelling with it are checked.
            List<DependencyRef> refs = DependencyChecker.FindKeyEventReferences(id);
            // The element's own references are checked first, then each ward member's, stopping at
            // the first member that has any.
            if (refs.Count == 0)
                foreach (string wid in ward)
                {
                    refs = DependencyChecker.FindKeyEventReferences(wid);
                    if (refs.Count > 0) break;
                }
            // On refusal the references panel opens and the filmstrip is rebuilt with the drag
            // cleared, which puts the dragged unit back on the sheet.
            if (refs.Count > 0)
            {
                Debug.Log($"[Bin] RecycleUnit refused {id}: {refs.Count} History Check reference(s)");
                ReferencesPanel panel = ReferencesPanel.EnsureExists();
                panel?.Open("A History Check depends on this", refs);
                _draggingElementId = null;
                BuildFilmstrip();
                return;
            }
            // The list never holds an id twice. A repeat recycle moves nothing in the list but
            // still overwrites the stored home.
            if (!_recycled.Contains(id)) _recycled.Add(id);
            _recycledHome[id] = home;
            // Root handover and bank deactivation apply to the element and to every ward member
            // alike. Only the element's own home position is recorded.
            StoryRegistry.Instance?.HandRootOver(el);
            foreach (string wid in ward) StoryRegistry.Instance?.HandRootOver(StoryRegistry.Instance?.GetElement(wid));
            MiroRo.Data.Banks.ElementBankBridge.DeactivateElementData(id);
            MiroRo.Data.Banks.BankManager.Instance?.ElementPositions?.Deactivate(id);
            foreach (string wid in ward)
            {
                MiroRo.Data.Banks.ElementBankBridge.DeactivateElementData(wid);
                MiroRo.Data.Banks.BankManager.Instance?.ElementPositions?.Deactivate(wid);
            }
            _draggingElementId = null;
            BuildFilmstrip();
        }

        /// <summary>What leaves the sheet WITH its element: for a fork, its cases and their members;
        /// then the paired side of anything carried, and every rider anchored on what is carried.</summary>
        private static List<string> BinWardIds(Element el)
        {
            List<string> ward = new List<string>();
            StoryRegistry sr = StoryRegistry.Instance;
            if (el == null || sr == null) return ward;
            // Example: fork F with cases C1 and C2, member M in C1, M paired with T, rider R
            // anchored on T. The ward becomes C1, C2, M, then T, then R. F itself is never in the
            // list.
            if (el.IsFork) ward.AddRange(ForkWardIds(el));
            HashSet<string> carried = new HashSet<string>(ward) { el.id };
            List<string> pairs = new List<string>();
            // Pairs are followed one level only: a pair's own pair is not added.
            foreach (string cid in carried)
            {
                string pair = sr.GetElement(cid)?.pairedTurnId;
                if (!string.IsNullOrEmpty(pair) && !carried.Contains(pair) && !pairs.Contains(pair)) pairs.Add(pair);
            }
            ward.AddRange(pairs);
            carried.UnionWith(pairs);
            // Riders are matched against the carried set after pairs are added, so riders on
            // paired turns travel too. Carried is not extended with riders, so a rider anchored on
            // another rider is not picked up.
            foreach (Element r in sr.GetAllElementsEverywhere())
                if (r != null && r.IsRider && !string.IsNullOrEmpty(r.anchorId)
                    && carried.Contains(r.anchorId) && !carried.Contains(r.id)) ward.Add(r.id);
            return ward;
        }

        private static List<string> ForkWardIds(Element fork)
        {
            List<string> ward = new List<string>();
            StoryRegistry sr = StoryRegistry.Instance;
            if (fork == null || !fork.IsFork || sr == null) return ward;
            // branchId is the CASE's pointer, so a case's members hang off the case, not the fork.
            HashSet<string> caseIds = new HashSet<string>(fork.outgoingConnections ?? new List<string>());
            ward.AddRange(caseIds);
            foreach (Element m in sr.GetAllElementsEverywhere())
                if (m != null && !m.IsFork && !m.IsCase && !string.IsNullOrEmpty(m.branchId)
                    && caseIds.Contains(m.branchId)) ward.Add(m.id);
            return ward;
        }

        /// <summary>Every member of a fork's cases - the elements whose branchId is one of the
        /// fork's cases, wherever they sit.</summary>
        private List<string> ForkMemberIds(Element fork)
        {
            List<string> ids = new List<string>();
            StoryRegistry sr = StoryRegistry.Instance;
            if (fork == null || !fork.IsFork || sr == null) return ids;
            // A fork's members hang off its CASES: a case's children point at the case, never at the fork.
            HashSet<string> caseIds = new HashSet<string>(fork.outgoingConnections ?? new List<string>());
            // Same member scan as ForkWardIds, but the case ids themselves are left out of the
            // result.
            foreach (Element m in sr.GetAllElementsEverywhere())
                if (m != null && !m.IsFork && !m.IsCase && !string.IsNullOrEmpty(m.branchId)
                    && caseIds.Contains(m.branchId)) ids.Add(m.id);
            return ids;
        }
    }
}
