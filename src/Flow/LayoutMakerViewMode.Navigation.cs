using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.LayoutMaker;
using MiroRo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MiroRo.Flow
{
    public partial class LayoutMakerViewMode : MonoBehaviour
    {
        private bool HandleQuadCornerDrag()
        {
            if (_viewportRect == null) return false;

            if (UnityEngine.Input.GetMouseButtonDown(0) && !_cornerDragActive && !_quadDragActive)
            {
                Vector2 mouseScreen = UnityEngine.Input.mousePosition;
                if (IsPointerOverBubbleOrHandle(mouseScreen)) return false;

                string frameId; MiroRo.LayoutMaker.FrameSketchCanvas sketchCanvas;
                int cornerIndex; Vector2[] corners;
                if (!TryFindCornerUnderCursor(mouseScreen, out frameId, out sketchCanvas, out cornerIndex, out corners)) return false;

                // Two clicks on the SAME corner, close together, square the frame up.
                string tapKey = frameId + "#" + cornerIndex;
                // unscaledTime is used so that a paused or slowed timeScale does not stretch the
                // double-click window.
                bool isDouble = tapKey == _cornerLastTap &&
                                Time.unscaledTime - _cornerLastTapTime < DOUBLE_TAP_S;
                _cornerLastTap = tapKey;
                _cornerLastTapTime = Time.unscaledTime;

                if (isDouble)
                {
                    // The tap memory is cleared so that a third quick click starts a new pair
                    // rather than squaring again.
                    _cornerLastTap = null;
                    Vector2[] squared = SquareUp(corners, cornerIndex);
                    // Grab, ride and drop all run in this one call, so the caption is carried from
                    // the old corners to the squared ones in a single step, with no drag in
                    // between.
                    GrabCaption(frameId);
                    RideCaption(MapIntoQuad(_rideStart, corners, squared));
                    DropCaption(frameId);   // settle the ride straight through
                    sketchCanvas?.SetQuadCorners(squared);
                    return true;    // still over the frame, so no pan, no move, no deselect
                }

                _cornerDragActive = true;
                _cornerDragFrameId = frameId;
                _cornerDragCanvas = sketchCanvas;
                _cornerDragIndex = cornerIndex;
                _cornerDragStartCorners = corners;
                GrabCaption(frameId);
                ScreenToViewportNormalized(mouseScreen, out _cornerDragStartMouseNormalized);
            }

            if (!_cornerDragActive) return false;

            if (UnityEngine.Input.GetMouseButton(0))
            {
                Vector2 mouseScreen = UnityEngine.Input.mousePosition;
                Vector2 mouseNorm;
                // When the cursor leaves the viewport rect, the drag stays active and still
                // consumes input, but the frame keeps its last shape.
                if (!ScreenToViewportNormalized(mouseScreen, out mouseNorm)) return true;

                int i = _cornerDragIndex;
                // The new corner is the drag's start corner plus the whole mouse offset since the
                // press. It is not built up frame by frame, so rounding never accumulates and
                // releasing Shift mid-drag gives the same result as never holding it.
                Vector2 moved = _cornerDragStartCorners[i] + (mouseNorm - _cornerDragStartMouseNormalized);

                // The start corners are cloned because they must stay untouched for the whole
                // drag. Every frame rebuilds from them, and MapIntoQuad maps the caption from
                // them.
                Vector2[] next = (Vector2[])_cornerDragStartCorners.Clone();
                next[i] = moved;

                // By default the two neighbours of the dragged corner follow along, so the edges
                // through the opposite corner keep their lines and the frame stretches about that
                // corner. Holding Shift skips this (simple drag).
                bool holdSimpleDrag_Shift = UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift);

                if (!holdSimpleDrag_Shift && next.Length == 4)
                {
                    // the two neighbours are (i+3, i+1) and the far one (i+2)
                    int nb1 = (i + 3) & 3, nb2 = (i + 1) & 3, opp = (i + 2) & 3;
                    Vector2 anchor = _cornerDragStartCorners[i];

                    // Each neighbour lands where the line through the moved corner, along its
                    // ORIGINAL edge direction, meets the FIXED edge from the opposite corner.
                    // Parallel lines have no crossing; LineIntersect bails and the neighbour
                    // stays exactly where it was.
                    Vector2 d1 = _cornerDragStartCorners[nb1] - anchor;
                    Vector2 d2 = _cornerDragStartCorners[nb2] - anchor;
                    Vector2 r1 = _cornerDragStartCorners[nb1] - _cornerDragStartCorners[opp];
                    Vector2 r2 = _cornerDragStartCorners[nb2] - _cornerDragStartCorners[opp];

                    Vector2 hit1;
                    // The first line runs from the moved corner along the neighbour's original
                    // edge. The second runs from the opposite corner along the edge it shares with
                    // that neighbour, so that edge keeps its direction.
                    if (LineIntersect(moved, d1, _cornerDragStartCorners[opp], r1, out hit1))
                        next[nb1] = hit1;

                    Vector2 hit2;
                    if (LineIntersect(moved, d2, _cornerDragStartCorners[opp], r2, out hit2))
                        next[nb2] = hit2;
                }

                _cornerDragCanvas?.SetQuadCorners(next);
                RideCaption(MapIntoQuad(_rideStart, _cornerDragStartCorners, next));
            }
            else
            {
                // DropCaption runs before the frame id is cleared because it takes that id.
                DropCaption(_cornerDragFrameId);
                _cornerDragActive = false;
                _cornerDragCanvas = null;
                _cornerDragFrameId = null;
                _cornerDragStartCorners = null;
            }
            return true;
        }

        // The frame corner nearest the cursor in screen pixels, within CornerHitThresholdPx.
        private bool TryFindCornerUnderCursor(Vector2 screenPos, out string frameId,
                                              out MiroRo.LayoutMaker.FrameSketchCanvas canvas,
                                              out int cornerIndex, out Vector2[] corners)
        {
            frameId = null; canvas = null; cornerIndex = -1; corners = null;
            // best starts at the threshold, so only corners strictly closer than
            // CornerHitThresholdPx can match. Layers are scanned top down and only a strictly
            // nearer corner replaces the current one, so on a tie the upper layer's corner wins.
            float best = CornerHitThresholdPx;

            // topmost layer first, and the nearest corner across all of them wins
            for (int i = _layers.Count - 1; i >= 0; i--)
            {
                LayoutMakerLayer layer = _layers[i];
                if (layer == null || layer.ElementType != ElementType.Frame) continue;
                if (ArtBeatsQuad(layer)) continue;              // locked for this panel

                FrameData data = BankManager.Instance?.Frames.Get(layer.ElementId);
                if (data == null || string.IsNullOrEmpty(data.quad)) continue;
                Vector2[] q;
                if (!TryParseQuadString(data.quad, out q)) continue;

                for (int k = 0; k < q.Length; k++)
                {
                    Vector2 cornerScreen = CornerToScreen(q[k]);
                    float d = Vector2.Distance(screenPos, cornerScreen);
                    if (d < best)
                    {
                        best = d;
                        frameId = layer.ElementId;
                        canvas = layer.SketchCanvas;
                        cornerIndex = k;
                        // corners is the parsed array itself. The drag later clones it rather than
                        // editing it.
                        corners = q;
                    }
                }
            }
            return frameId != null;
        }

        // Makes the two corners either side of corner i meet it at 90 degrees. Both edge
        // directions are turned towards a right angle, then each neighbour is placed on its new
        // edge, level with the opposite corner. Corner i itself never moves.
        //
        // Everything is measured in a space scaled by the viewport's aspect, then converted back.
        private Vector2[] SquareUp(Vector2[] q, int i)
        {
            if (q.Length != 4) return q;

            // normalized x and y are not the same length on screen, so the shape is measured in
            // a space scaled by the viewport's aspect (16:9 when it is unknown)
            float aspect = _viewportRect != null && _viewportRect.rect.height > 1f
                ? _viewportRect.rect.width / _viewportRect.rect.height
                : 16f / 9f;
            // To and From must stay exact inverses, which needs a non-zero aspect. The height > 1
            // guard above ensures the division never uses a near-zero height.
            Vector2 To(Vector2 v) { return new Vector2(v.x * aspect, v.y); }
            Vector2 From(Vector2 x) { return new Vector2(x.x / aspect, x.y); }

            int back = (i + 3) & 3, fwd = (i + 1) & 3, opp = (i + 2) & 3;

            Vector2 corner = To(q[i]);
            Vector2 e1 = To(q[back]) - corner;      // how the two edges run, away from corner i
            Vector2 e2 = To(q[fwd]) - corner;
            // A neighbour sitting on corner i, within 1e-4 in length, gives an edge with no
            // direction, so the quad is returned unchanged.
            if (e1.sqrMagnitude < 1e-8f || e2.sqrMagnitude < 1e-8f) return q;

            float a1 = Mathf.Atan2(e1.y, e1.x) * Mathf.Rad2Deg;
            float a2 = Mathf.Atan2(e2.y, e2.x) * Mathf.Rad2Deg;

            // the two neighbour ORIENTATIONS to square up. DeltaAngle takes the short way round,
            // so a 100 degree angle is swung to 90; each edge takes half of the correction.
            float delta = Mathf.DeltaAngle(a1, a2);
            // Edges less than 1 degree apart are close to collinear and cannot be squared
            // sensibly. The input array itself is returned, not a copy.
            if (Mathf.Abs(delta) < 1f) return q;
            // Half the gap to 90 is given to each edge. For a delta of 100, swing is (90 - 100) *
            // 0.5 = -5, so b1 = a1 + 5 and b2 = a2 - 5, leaving them 90 apart. For a delta of
            // -100, swing is +5 and the gap becomes -90.
            float swing = ((delta >= 0f ? 90f : -90f) - delta) * 0.5f;
            float b1 = a1 - swing, b2 = a2 + swing;

            // When either edge is close enough to an axis, both are turned by the same amount
            // to lie on it; the right angle between them is kept.
            float toCard = ToCardinal(b1);
            // b1 is tried first and b2 only if b1 is out of range. The same correction is added to
            // both edges, so the 90 degree gap survives the snap.
            if (Mathf.Abs(toCard) > CARDINAL_SNAP_DEG)
                toCard = ToCardinal(b2);
            if (Mathf.Abs(toCard) <= CARDINAL_SNAP_DEG)
            {
                b1 += toCard;
                b2 += toCard;
            }

            Vector2 u1 = new Vector2(Mathf.Cos(b1 * Mathf.Deg2Rad), Mathf.Sin(b1 * Mathf.Deg2Rad));
            Vector2 u2 = new Vector2(Mathf.Cos(b2 * Mathf.Deg2Rad), Mathf.Sin(b2 * Mathf.Deg2Rad));

            // slide each neighbour along its own edge until it is level with the OPPOSITE corner
            Vector2 far = To(q[opp]) - corner;
            Vector2[] answer = (Vector2[])q.Clone();
            // Projecting the far corner onto each new edge puts the neighbour at the foot of the
            // perpendicular from the opposite corner. For example, corner (0,0), opposite (2,1)
            // and u1 = (1,0) put back at (2,0).
            answer[back] = From(corner + u1 * Vector2.Dot(far, u1));
            answer[fwd] = From(corner + u2 * Vector2.Dot(far, u2));
            return answer;
        }

        // the multiple of 90 degrees nearest to the angle, as a signed correction
        private static float ToCardinal(float degrees)
        {
            float best = 0f;
            float bestGap = float.MaxValue;
            for (int k = 0; k < 4; k++)
            {
                // DeltaAngle gives the signed short-way difference. For example, 87 yields +3, and
                // 181 yields -1 towards 180.
                float gap = Mathf.DeltaAngle(degrees, k * 90f);
                // The >= comparison means that on an exact tie between two axes, the lower
                // multiple of 90 wins.
                if (Mathf.Abs(gap) >= bestGap) continue;
                bestGap = Mathf.Abs(gap);
                best = gap;
            }
            return best;
        }

        private Vector2 CornerToScreen(Vector2 cornerNorm)
        {
            Rect r = _viewportRect.rect;
            Vector3 local = new Vector3(
                r.xMin + cornerNorm.x * r.width,
                r.yMin + cornerNorm.y * r.height, 0f);
            Vector3 world = _viewportRect.TransformPoint(local);
            // A null camera suits a screen-space overlay canvas, where world and screen
            // coordinates coincide.
            return RectTransformUtility.WorldToScreenPoint(null, world);
        }

        private static bool LineIntersect(Vector2 p1, Vector2 d1, Vector2 p2, Vector2 d2, out Vector2 hit)
        {
            hit = Vector2.zero;
            float cross = d1.x * d2.y - d1.y * d2.x;
            // Directions whose cross product is under 1e-6 count as parallel. This also covers a
            // zero-length direction, which has no line at all.
            if (Mathf.Abs(cross) < 1e-6f) return false; // parallel, no single answer
            // This solves p1 + t*d1 = p2 + s*d2 for t using 2D cross products. Only p1 and d1 are
            // needed to place the hit.
            float t = ((p2.x - p1.x) * d2.y - (p2.y - p1.y) * d2.x) / cross;
            hit = p1 + t * d1;
            return true;
        }
        
        // Writes the corners a quad drag started from back into the frame's quad, keeping the
        // stored origin field.
        private void RewriteQuadToSnapshot()
        {
            if (_quadDragStartCorners == null) return;

            CSVBank<FrameData> bank = BankManager.Instance?.Frames;
            FrameData data = bank?.Get(_quadDragFrameId);
            if (data == null || string.IsNullOrEmpty(data.quad)) return;

            // eight corner values, then the origin
            string[] f = data.quad.Split(',');
            // A quad with fewer than nine fields is left as it is. Fields after the ninth are not
            // written back.
            if (f.Length < 9) return;
            string origin = f[8];

            StringBuilder sb = new StringBuilder(96);
            CultureInfo inv = CultureInfo.InvariantCulture;
            for (int i = 0; i < 4; i++)
            {
                if (i > 0) sb.Append(',');
                // The invariant culture keeps the decimal point a '.', since a comma would split
                // into extra fields. "0.######" keeps up to six decimals and drops trailing zeros,
                // so 0.5 is written as "0.5".
                sb.Append(_quadDragStartCorners[i].x.ToString("0.######", inv));
                sb.Append(',');
                sb.Append(_quadDragStartCorners[i].y.ToString("0.######", inv));
            }
            sb.Append(',');
            sb.Append(origin);

            data.quad = sb.ToString();
            // The bank is marked dirty so the restored quad gets saved.
            bank.MarkDirty();
        }

        // A frame whose sketch carries an art override is not edited through its quad.
        private static bool ArtBeatsQuad(LayoutMakerLayer layer)
        {
            return layer != null && layer.SketchCanvas != null && layer.SketchCanvas.HasArtOverride();
        }

        // The topmost FRAME QUAD under the cursor; frames with an art override are ignored.
        // Iterate reversed to mirror the draw order so the nearest layer above wins the overlap.
        private bool TryFindQuadUnderCursor(Vector2 mouseNorm, out string frameId,
                                            out MiroRo.LayoutMaker.FrameSketchCanvas canvas, out Vector2[] corners)
        {
            frameId = null;
            canvas = null;
            corners = null;

            for (int i = _layers.Count - 1; i >= 0; i--)
            {
                LayoutMakerLayer layer = _layers[i];
                if (layer == null || layer.ElementType != ElementType.Frame) continue;
                if (ArtBeatsQuad(layer)) continue;

                FrameData data = BankManager.Instance?.Frames.Get(layer.ElementId);
                if (data == null || string.IsNullOrEmpty(data.quad)) continue;

                Vector2[] q;
                if (!TryParseQuadString(data.quad, out q)) continue;
                if (!PointInQuad(mouseNorm, q)) continue;

                frameId = layer.ElementId;
                canvas = layer.SketchCanvas;
                corners = q;
                return true;
            }
            return false;
        }

        // mouse -> viewport local -> normalized. Normalized y is measured UP from the bottom
        // of the rect.
        private bool ScreenToViewportNormalized(Vector2 screenPos, out Vector2 norm)
        {
            norm = Vector2.zero;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_viewportRect, screenPos, null, out local))
                return false;

            Rect r = _viewportRect.rect;
            // The result is 0..1 inside the rect and goes beyond that range outside it. A
            // zero-width or zero-height rect would divide by zero.
            norm = new Vector2((local.x - r.xMin) / r.width, (local.y - r.yMin) / r.height);
            return true;
        }

        // the quad's winding is whatever the parser gave it, so split into triangles
        // rather than assuming an orientation
        private static bool PointInQuad(Vector2 p, Vector2[] q)
        {
            // The quad is fanned into triangles from q[0], which covers it fully when it is
            // convex. Points on an edge count as inside.
            for (int i = 1; i + 1 < q.Length; i++)
                if (PointInTri(p, q[0], q[i], q[i + 1])) return true;
            return false;
        }

        private static bool PointInTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float den = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
            if (Mathf.Abs(den) < 1e-6f) return false; // degenerate triangle
            float u = ((b.y - c.y) * (p.x - c.x) + (c.x - b.x) * (p.y - c.y)) / den;
            float v = ((c.y - a.y) * (p.x - c.x) + (a.x - c.x) * (p.y - c.y)) / den;
            float w = 1f - u - v;
            return u >= 0f && v >= 0f && w >= 0f;
        }
        
        // Delegates to FrameSketchCanvas's own parser, one less copy to drift out of sync with the
        // quad format.
        private static bool TryParseQuadString(string s, out Vector2[] pts)
        {
            string origin;
            return MiroRo.LayoutMaker.FrameSketchCanvas.TryParseQuad(s, out pts, out origin);
        }

        // Raycasts under the cursor and returns true if the topmost hit is a dialogue bubble or
        // one of its resize handles. Those overlap frame quads and take the click instead of a
        // corner drag.
        private bool IsPointerOverBubbleOrHandle(Vector2 screenPos)
        {
            EventSystem es = EventSystem.current;
            if (es == null) return false;

            var ped = new PointerEventData(es) { position = screenPos };
            _quadDragRaycastScratch.Clear();
            es.RaycastAll(ped, _quadDragRaycastScratch);

            for (int i = 0; i < _quadDragRaycastScratch.Count; i++)
            {
                RaycastResult r = _quadDragRaycastScratch[i];
                if (r.gameObject == null) continue;

                if (r.gameObject.GetComponentInParent<LayoutMaker.LayoutMakerDialogueBubble>() != null) return true;
                if (r.gameObject.GetComponentInParent<UI.ResizeHandle>() != null) return true;

                // Only the first hit with a live gameObject is checked. If anything else sits on
                // top, it is not a bubble click.
                break;
            }
            return false;
        }

        private LayoutMakerDialogueBubble FindBubbleForFrame(string frameId)
        {
            for (int i = 0; i < _layers.Count; i++)
            {
                LayoutMakerLayer layer = _layers[i];
                if (layer == null) continue;
                foreach (LayoutMakerDialogueBubble b in layer.Bubbles)
                    if (b != null && b.ElementId == frameId) return b;
            }
            return null;
        }
        
        // Lands the view on a story element: selects it (a case through its fork), optionally
        // parks the playhead on it, and lets ResyncFromSelection jump sheets when needed.
        public void NavigateToElement(string elementId, bool park = true)
        {
            if (!IsActive || string.IsNullOrEmpty(elementId)) return;

            StoryRegistry registry = StoryRegistry.Instance;
            Element element = registry?.GetElement(elementId);
            if (element == null) return;

            // A case, or an element under one, sets its fork's branch on the story walk first.
            Element owner = element.IsCase ? element : registry.GetElement(element.branchId);
            if (owner != null && !string.IsNullOrEmpty(owner.forkId))
            {
                Element fork = registry.GetElement(owner.forkId);
                // The case's position among its fork's outgoing connections is its branch index.
                // It is -1 when the case is not among them, and then the walk is left alone.
                int branch = fork != null ? fork.outgoingConnections.IndexOf(owner.id) : -1;
                if (branch >= 0) StoryWalkMode.Instance?.SetForkBranch(owner.forkId, branch);
            }

            string subject = element.IsCase && !string.IsNullOrEmpty(element.forkId)
                ? element.forkId                // a case names its fork
                : elementId;

            // ParkOn must come before the selection change. ResyncFromSelection rebuilds the path,
            // and that rebuild consumes and clears the park request.
            if (park) ParkOn(subject);
            Input.InputHandler.Instance?.SetSelection(subject);
            ResyncFromSelection();
            Debug.Log($"[IllusNav] NavigateToElement({elementId}) -> cursor={SelectedElementId} sheet={CurrentSheetId}");
        }

        // Follows the current selection: on this sheet it rebuilds the path around it; on another
        // sheet it jumps there, unless the view is held on this sheet, in which case the
        // selection is put back.
        private void ResyncFromSelection()
        {
            Bubble chosen = FindBubbleByRoot(_currentBubbleRootId);
            if (chosen == null) return;

            // a case stands for its fork
            string target = GetSingleSelectedId() ?? _navElementId;
            Element selected = StoryRegistry.Instance?.GetElement(target);
            if (selected != null && selected.IsCase && !string.IsNullOrEmpty(selected.forkId))
                target = selected.forkId;

            if (!chosen.elementIds.Contains(target))
            {
                // Someone chose a card from another sheet: go there, unless the lock is on, in
                // which case the distant selection is put back the way it was.
                if (_stayOnSheet)
                {
                    // With the view held on this sheet, the off-sheet selection is overwritten by
                    // the element the view is on.
                    if (!string.IsNullOrEmpty(_navElementId)) Input.InputHandler.Instance?.SetSelection(_navElementId);
                    return;
                }

                Bubble other = BubbleManager.Instance?.GetBubbleForElement(target);
                if (other != null && other.rootId != _currentBubbleRootId)
                {
                    JumpToSheet(other, target);
                    return;
                }

                // No sheet to go to, the old one then.
                if (!string.IsNullOrEmpty(_navElementId)) Input.InputHandler.Instance?.SetSelection(_navElementId);
                return;
            }

            // the content is redrawn when the selection moved or the shown content is out of date
            bool moved = target != _navElementId;
            _navElementId = target;
            RebuildPathFromNav();
            RefreshViewport();
            if (moved || ContentNeedsRebuild()) RefreshLayoutMakerContent();
            if (!_embedded) PushLitRoute();
        }

        // Switches to another sheet, remembering where the old one was left and landing on
        // landingId; outside the embedded view the camera moves over to the new sheet.
        private void JumpToSheet(Bubble newBubble, string landingId)
        {
            // remember the sheet we are leaving w/ its stop on it
            Bubble leaving = FindBubbleByRoot(_currentBubbleRootId);
            // The stop on the old sheet is stored before _currentBubbleRootId changes, since that
            // change makes the old bubble unreachable by root.
            if (leaving != null && !string.IsNullOrEmpty(_navElementId))
                _sheetNavMemory[leaving.syntheticSheetId] = _navElementId;

            _currentBubbleRootId = newBubble.rootId;
            // The root, nav element and park request are all set before RebuildPathFromNav, which
            // reads all three.
            _navElementId = landingId;
            WriterViewMode.Instance?.AdoptSheet(newBubble.syntheticSheetId);
            ParkOn(landingId);
            SnapshotSheetBounds(newBubble);
            BubbleManager.Instance?.SelectBubble(newBubble);

            if (!_embedded) BubbleManager.Instance?.SetLayoutMakerFocus(_currentBubbleRootId);

            RebuildPathFromNav();
            RefreshViewport();
            RefreshLayoutMakerContent();
            if (!_embedded) PushLitRoute();
            
            if (!_embedded)
            {
                // to new sheet view
                CameraController cam = CameraController.Instance;
                Camera mainCam = Camera.main;
                if (cam != null && mainCam != null)
                {
                    ComputeFramedCamera(newBubble, mainCam, out Vector2 target, out float zoom);
                    StartTransition(target, zoom, true, false);
                }
            }
            
        }

        private bool ContentNeedsRebuild()
        {
            return CurrentSheetId != _displayedSheetId ||
                   _reachIndex != _displayedSelectedIndex;
        }

        // The single selected id, or null for none / a marquee of several.
        private string GetSingleSelectedId()
        {
            HashSet<string> sel = Input.InputHandler.Instance?.SelectedCardIds;
            if (sel == null || sel.Count != 1) return null;
            // A HashSet has no indexer, so the one element is read through foreach.
            foreach (string id in sel) return id;
            return null;
        }

        // Rebuilds the routes of the current sheet, picks the one holding the element the view
        // is on, fills the path from it and brings the timeline and selection in line.
        private void RebuildPathFromNav()
        {
            _path.Clear();
            // Both indices are reset first, so an early return leaves nothing selected and the
            // path empty.
            _selectedIndex = _reachIndex = -1;

            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null || string.IsNullOrEmpty(_currentBubbleRootId)) return;

            BuildRoutes();

            string owner = string.IsNullOrEmpty(_navElementId) ? _currentBubbleRootId : _navElementId;

            // a case element stands for its fork
            Element arrived = registry.GetElement(owner);
            if (arrived != null && arrived.IsCase && !string.IsNullOrEmpty(arrived.forkId))
                owner = arrived.forkId;

            // embedded with the strip open, a pending park request picks the route; else the owner
            string keep = _embedded && _sheetStripOpen && !string.IsNullOrEmpty(_parkRequest)
                ? _parkRequest : owner;
            PreferRouteContaining(keep);

            MaterializeRoute(registry);

            _parkOn = _embedded && _sheetStripOpen ? _parkRequest : owner;
            // A park request is honoured by one rebuild only.
            _parkRequest = null;

            RefreshTimeline();
            SyncSelectionToPlayhead(owner);
        }

        private void MovePlayheadTo(float t)
        {
            _playheadT = Mathf.Clamp01(t);
            _timeline?.MovePlayhead(_playheadT);
        }

        // Where the playhead should park on the next path rebuild.
        private void ParkOn(string elementId)
        {
            _parkRequest = elementId;
        }

        // Every route the current bubble offers; the route chosen before is kept by its key.
        private void BuildRoutes()
        {
            string remember = CurrentRoute?.Key;
            _routes = SheetRoutes.Build(FindBubbleByRoot(_currentBubbleRootId));
            // When the remembered key is missing from the new routes, or there was none, the first
            // route is used.
            _routeIndex = 0;
            if (string.IsNullOrEmpty(remember)) return;
            for (int i = 0; i < _routes.Count; i++)
                if (_routes[i].Key == remember) { _routeIndex = i; return; }
        }

        private void PreferRouteContaining(string elementId)
        {
            if (string.IsNullOrEmpty(elementId) || _routes.Count == 0) return;

            Element found = StoryRegistry.Instance?.GetElement(elementId);
            string branch = found != null && found.IsSplit && StoryWalkMode.Instance != null
                ? Branch(found, StoryWalkMode.Instance.GetForkBranch(found.id))
                : null;

            // route the current sheet already draws is not given up merely because
            // another one also holds the element: selecting a card is not an instruction to switch
            if (CurrentRoute != null && Holds(CurrentRoute, elementId, branch)) return;

            // first with the branch the walk takes at the element, then the element alone
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 1 drops the branch, so an element is still found on a route that takes a
                // different branch.
                string constraint = pass == 0 ? branch : null;
                for (int i = 0; i < _routes.Count; i++)
                {
                    if (Holds(_routes[i], elementId, constraint))
                    {
                        _routeIndex = i;
                        PushRouteToWalk();
                        return;
                    }
                }
            }
        }

        private static string Branch(Element fork, int idx)
        {
            return idx < 0 || idx >= fork.outgoingConnections.Count ? null : fork.outgoingConnections[idx];
        }

        private static bool Holds(SheetRoutes.Route route, string elementId, string branch)
        {
            foreach (SheetRoutes.Step s in route.Steps)
                if (s.Id == elementId && (branch == null || s.Branch == branch)) return true;
            return false;
        }

        // Moves on to the next route that also holds the element (and branch, if given).
        public void CycleRouteContaining(string elementId, string branch)
        {
            if (!IsActive || _routes.Count < 2 || string.IsNullOrEmpty(elementId)) return;
            // Stepping up to Count wraps all the way round. The current route, reached last, is
            // skipped, so this only ever moves to a different route.
            for (int step = 1; step <= _routes.Count; step++)
            {
                int i = (_routeIndex + step) % _routes.Count;
                if (i == _routeIndex || !Holds(_routes[i], elementId, branch)) continue;

                _routeIndex = i;
                PushRouteToWalk();
                RememberPlayhead();
                MaterializeRoute(StoryRegistry.Instance);
                RefreshTimeline();
                SyncSelectionToPlayhead(_navElementId);
                RefreshViewport();
                RefreshLayoutMakerContent();
                return;
            }
        }

        private void StepRoute(int delta)
        {
            if (_routes.Count < 2) return;
            _routeIndex = PickRoute(delta);
            PushRouteToWalk();
            RememberPlayhead();
            MaterializeRoute(StoryRegistry.Instance);
            RefreshTimeline();
            SyncSelectionToPlayhead(_navElementId);
            RefreshViewport();
            RefreshLayoutMakerContent();
        }

        // Steps to another option at the decision under the playhead, keeping every decision
        // before it. Of the routes taking that option, the one sharing most of the later
        // decisions wins. Without a decision to step, the adjacent route is taken.
        private int PickRoute(int delta)
        {
            int n = _routes.Count;
            // This is the modulo that stays non-negative for negative delta. For example, index 0
            // with delta -1 and n = 3 gives 2.
            int adjacent = ((_routeIndex + delta) % n + n) % n;

            // A route key is its decisions joined by '>'. Each part is one click.
            string[] clicks = CurrentRoute?.Key?.Split('>');
            if (clicks == null || clicks.Length == 0) return adjacent;

            int at = DecisionUnderPlayhead(clicks);
            if (at < 0 || at >= clicks.Length) return adjacent;

            List<string> options = new List<string>();
            for (int i = 0; i < n; i++)
            {
                string[] other = _routes[i].Key?.Split('>');
                if (!SharesPrefix(other, clicks, at)) continue;
                // Options are kept in route order and without duplicates, so stepping moves
                // through them in a stable order.
                if (!options.Contains(other[at])) options.Add(other[at]);
            }

            int from = options.IndexOf(clicks[at]);
            if (options.Count < 2 || from < 0) return adjacent;

            // The option index wraps in both directions, like adjacent above.
            string want = options[((from + delta) % options.Count + options.Count) % options.Count];

            int best = -1, bestLength = -1;
            for (int i = 0; i < n; i++)
            {
                string[] other = _routes[i].Key?.Split('>');
                if (!SharesPrefix(other, clicks, at) || other[at] != want) continue;

                // of the roads forward, keep the one that shares the most of the rest of the
                // play with the road already on screen
                int shares = 0;
                for (int k = at + 1; k < other.Length && k < clicks.Length && other[k] == clicks[k]; k++)
                    shares++;
                // The strict > means the earliest route wins when shares are equal.
                if (shares > bestLength) { bestLength = shares; best = i; }
            }
            return best >= 0 ? best : adjacent;
        }

        private static bool SharesPrefix(string[] other, string[] mine, int k)
        {
            // This also rules out routes too short to have a decision at k, so other[k] is safe to
            // read afterwards.
            if (other == null || other.Length <= k) return false;
            for (int j = 0; j < k; j++)
                if (other[j] != mine[j]) return false;
            return true;
        }

        // The decision the playhead is parked under, as an index into the route's clicks, or -1.
        // A playhead on the route's entrance counts as click zero.
        private int DecisionUnderPlayhead(string[] decisions)
        {
            if (_timeline == null || !_sheetStripOpen) return -1;

            string branch = _timeline.BranchAt(_playheadT);
            // The result is -1 when the branch under the playhead is not among this route's
            // decisions.
            if (!string.IsNullOrEmpty(branch)) return System.Array.IndexOf(decisions, branch);

            if (string.IsNullOrEmpty(CurrentRoute?.DoorId)) return -1;
            Element under = StoryRegistry.Instance?.GetElement(_timeline.CarUnderPlayhead());
            return under != null && SheetRoutes.IsEntrance(under) ? 0 : -1;
        }

        // Tells the story walk which branch each fork on the current route takes.
        private void PushRouteToWalk()
        {
            SheetRoutes.Route route = CurrentRoute;
            StoryWalkMode walk = StoryWalkMode.Instance;
            StoryRegistry registry = StoryRegistry.Instance;
            if (route == null || walk == null || registry == null) return;

            foreach (SheetRoutes.Step s in route.Steps)
            {
                if (string.IsNullOrEmpty(s.Branch)) continue;
                Element e = registry.GetElement(s.Id);
                if (e == null || !e.IsSplit) continue;
                int idx = e.outgoingConnections.IndexOf(s.Branch);
                if (idx >= 0) walk.SetForkBranch(e.id, idx);
            }
        }

        // Fills the path with one plain entry per step of the current route.
        private void MaterializeRoute(StoryRegistry registry)
        {
            _path.Clear();
            SheetRoutes.Route route = CurrentRoute;
            if (route == null || registry == null) return;

            foreach (SheetRoutes.Step step in route.Steps)
            {
                Element e = registry.GetElement(step.Id);
                if (e == null) continue;

                // forks record their branches and which one the route takes
                bool split = e.IsSplit;
                _path.Add(new PathEntry
                {
                    elementId = e.id,
                    elementType = e.elementType,
                    sheetId = e.sheetId,
                    branches = split ? new List<string>(e.outgoingConnections) : null,
                    chosenGate = split ? e.outgoingConnections.IndexOf(step.Branch) : -1,
                });
            }
        }

        // Embedded with the strip open, the element the timeline has reached is the selection.
        // Otherwise the fallback element, or the last step of the path.
        private void SyncSelectionToPlayhead(string fallback)
        {
            if (_path.Count == 0) { _selectedIndex = _reachIndex = -1; return; }

            if (_embedded && _sheetStripOpen && _timeline != null)
            {
                string at = _timeline.ReachedId;
                // If the reached id is empty or not on the path, nothing is selected.
                _reachIndex = _selectedIndex = string.IsNullOrEmpty(at)
                    ? -1 : _path.FindIndex(e => e.elementId == at);
                _navElementId = SelectedElementId;
                return;
            }

            int on = string.IsNullOrEmpty(fallback) ? -1 : _path.FindIndex(e => e.elementId == fallback);
            // A fallback that is missing from the path selects the last step.
            _reachIndex = _selectedIndex = on >= 0 ? on : _path.Count - 1;
            _navElementId = SelectedElementId;
        }

        public void SetPlayhead(float t)
        {
            if (!_embedded) return;
            _playheadT = Mathf.Clamp01(t);
            RememberPlayhead();
            _timeline?.MovePlayhead(_playheadT);
            SyncSelectionToPlayhead(_navElementId);
            RefreshWords();
            // SyncSelectionToPlayhead has just moved the reach index. The viewport is redrawn only
            // if that changed the card or sheet shown.
            if (!ContentNeedsRebuild()) return;         // still on this card: nothing to redraw
            RefreshViewport();
            RefreshLayoutMakerContent(false);
        }

        private void Scrub(float dir)
        {
            float len = _timeline != null ? _timeline.LineLength : 0f;
            // A line shorter than 1 px cannot be scrubbed, and a zero-length line would divide by
            // zero.
            if (len < 1f) return;
            // The speed in pixels per second becomes a fraction of the line. For example, 200 px/s
            // over a 0.016 s frame on an 800 px line moves the playhead 0.004.
            SetPlayhead(_playheadT + dir * SCRUB_PX_PER_S * Time.unscaledDeltaTime / len);
        }

        private void RememberPlayhead()
        {
            string sheet = CurrentBoardSheetId;
            if (!string.IsNullOrEmpty(sheet) && CurrentRoute != null)
                _sheetPlayhead[sheet] = (CurrentRoute.Key, _playheadT);
        }

        private void RestorePlayhead()
        {
            string sheet = CurrentBoardSheetId;
            if (!string.IsNullOrEmpty(sheet) && _sheetPlayhead.TryGetValue(sheet, out (string route, float t) memory))
            {
                // If the remembered route no longer exists, the route index is kept, but the
                // stored time is still applied.
                for (int i = 0; i < _routes.Count; i++)
                    if (_routes[i].Key == memory.route) { _routeIndex = i; PushRouteToWalk(); break; }
                _playheadT = memory.t;
            }
        }

        private static bool IsSplitType(ElementType type)
        {
            return type == ElementType.Risk || type == ElementType.Evaluate || type == ElementType.Choice;
        }
    }
}
