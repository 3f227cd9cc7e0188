/*
 * Draws the blackboard's arrows from fork exits to the sheets they lead to, plus the dashed "+"
 * zones where a fork handle can be dropped to start a new sheet, and animates zone fades and hover
 * scaling each frame. PaintBlackboardArrows throws away the arrow layer and refills the handle,
 * arrow, head and zone dictionaries; the Tick methods only read those dictionaries and their own
 * hover timers, so they reflect whatever the last paint produced. The current drag handle ties
 * these together: a dragged exit is left undrawn while painting, and DraggedZoneKey picks the one
 * zone that fades in. Sheet deletion removes a sheet's active elements, deactivates the sheet and
 * rebuilds the filmstrip under a single undo checkpoint.
 */
using System;
using System.Collections.Generic;
using MiroRo.Core;
using MiroRo.UI;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.Flow
{
using Input = UnityEngine.Input;

public partial class WriterViewMode : MonoBehaviour
{
    /// <summary>
    /// Rebuilds every arrow from _blackboardNodes. Exits with no entry in _blackboardExitRowY are
    /// skipped, so the exit rows must be measured before this runs.
    /// </summary>
    private void PaintBlackboardArrows()
    {
        if (_blackboardArrowLayer == null || _blackboardNodes == null) return;
        // Walks backwards so the indices of the remaining children stay valid while each one is
        // queued for destruction.
        for (int ai = _blackboardArrowLayer.childCount - 1; ai >= 0; ai--)
            Destroy(_blackboardArrowLayer.GetChild(ai).gameObject);
        // Clearing the handles here means hit-testing only sees arrows drawn in this pass.
        _blackboardHandles.Clear();
        Color ink = Palette.Blackboard.Ink;
        // Draws one arrow in the arrow layer's coordinates and registers its
        // handle so it can be grabbed.
        void DrawArrow(Vector2 from, Vector2 to, SheetExit ex, SheetNode src)
        {
            Vector2 fwd = to - from;
            // When the two points nearly coincide, the normalized vector would be meaningless, so
            // the direction falls back to rightward.
            Vector2 dir = fwd.sqrMagnitude <= MIN_ARROW_SPAN_SQR
                ? Vector2.right : fwd.normalized;
            // The handle tip sits 14 units (20 × 0.7) back from the end along the arrow; for a
            // rightward arrow ending at (300, 0) it is (286, 0).
            Vector2 end = to - dir * 20f * 0.7f;
            var go = new GameObject("Arrow");
            go.transform.SetParent(_blackboardArrowLayer, false);
            var trt = go.AddComponent<RectTransform>();
            trt.anchorMin = trt.anchorMax = new Vector2(0.5f, 0.5f);
            trt.pivot = new Vector2(0.5f, 0.5f);
            trt.sizeDelta = Vector2.zero;
            // The root has zero size and sits at the start point, so the arrow is drawn by its
            // offset (to − from) from that point.
            trt.anchoredPosition = from;
            RectTransform head = AddRoundedArrow(trt, Vector2.zero, to - from, ink, 3f);
            // Uses the same key that TickArrowHover builds from a handle, which lets the hover
            // animation find this head.
            _blackboardArrowRoot[ExitRowKey(src, ex)] = trt;
            if (head != null) _blackboardArrowHead[ExitRowKey(src, ex)] = head;
            _blackboardHandles.Add(new BlackboardHandle
            {
                tip = end, arrowEnd = to, fromPoint = from,
                departureTurnId = ex.elementId, fromSheetId = src.sheetId
            });
        }

        Dictionary<string, SheetNode> byId = new Dictionary<string, SheetNode>();
        // If two nodes share a sheet id, the later one wins.
        foreach (SheetNode n in _blackboardNodes) byId[n.sheetId] = n;
        _blackboardArrowRoot.Clear();
        _blackboardArrowHead.Clear();
        _blackboardZoneRects.Clear();
        _blackboardZoneGroups.Clear();
        _blackboardZoneFills.Clear();
        _dragHintGroup = null;
        _dragHintArrow = null;
        // Fork exits grouped by the sheet they lead to.
        var stubQueue = new Dictionary<string, List<(Vector2 tip, SheetExit ex, SheetNode src)>>();
        foreach (SheetNode n in _blackboardNodes)
        foreach (SheetExit ex in n.exits)
        {
            // Only live Turn exits get arrows; suspended exits and other kinds get nothing.
            if (ex.kind != SheetExitKind.Turn || ex.suspended) continue;
            if (!_blackboardExitRowY.TryGetValue(ExitRowKey(n, ex), out float dy))
                continue;
            // Arrows leave from the right side of the source card, FORK_TAB_ROOM past its
            // position, at the exit's row height.
            Vector2 tip = new Vector2(n.blackboardPos.x + FORK_TAB_ROOM, n.blackboardPos.y + dy);
            // An exit with no (or an unknown) target has no sheet to ride,
            // so it gets one of its own.
            if (string.IsNullOrEmpty(ex.toSheetId) || !byId.ContainsKey(ex.toSheetId))
            {
                Vector2 end = tip + new Vector2(BLACKBOARD_POKE_LEN, 0f);
                // While dragged, the stub's arrow is skipped, but its zone and drag hint are still
                // added.
                if (!IsHandleBeingDragged(ex.elementId, n.sheetId))
                    DrawArrow(tip, end, ex, n);
                AddNewSheetZone(ZoneKeyFor(ex, n), end);
                AddDragHint(ZoneKeyFor(ex, n), tip,
                    _blackboardArrowRoot.TryGetValue(ExitRowKey(n, ex), out RectTransform arrowRoot) ? arrowRoot : null);
                continue;
            }
            // Groups the exits by target sheet so that every fork into one sheet shares that
            // sheet's slots.
            if (!stubQueue.TryGetValue(ex.toSheetId, out var members))
                stubQueue[ex.toSheetId] = members = new List<(Vector2, SheetExit, SheetNode)>();
            members.Add((tip, ex, n));
        }
        foreach (var kv in stubQueue)
        {
            // Only exits whose target was found in byId were queued, so this lookup always
            // succeeds.
            SheetNode anchor = byId[kv.Key];
            var members = kv.Value;
            int n = members.Count;
            // For example, three forks into a card whose body is 104 high give max(104, 4 × 30) =
            // 120.
            float bodyH = Mathf.Max(NodeBodyH(anchor), (n + 1) * 30f); // room for N fork tabs
            // TOP fork gets the TOP anchor — the arrows fan out
            // without crossing.
            members.Sort((a, b) => b.tip.y.CompareTo(a.tip.y));
            for (int i = 0; i < n; i++)
            {
                var (tip, ex, src) = members[i];
                // A handle being dragged is not drawn; its new-sheet zone
                // stands in for it.
                if (IsHandleBeingDragged(ex.elementId, src.sheetId))
                {
                    Vector2 end = tip + new Vector2(BLACKBOARD_POKE_LEN, 0f);
                    AddNewSheetZone(ZoneKeyFor(ex, src), end);
                    continue;
                }
                // The slots are spaced evenly down the card's left edge. With the anchor at y = 0,
                // bodyH = 120 and n = 3, the spacing is 30 and the slots fall at y = 30, 0 and −30
                // for i = 0, 1 and 2.
                float ty = anchor.blackboardPos.y + bodyH * 0.5f
                    - (i + 1) * (bodyH / (n + 1));
                // Aims at a point 5 units beyond the tab room on the target card's left side.
                Vector2 slot = new Vector2(anchor.blackboardPos.x - FORK_TAB_ROOM - 5f, ty);
                DrawArrow(tip, slot, ex, src);
            }
        }
        // A zone that ended this pass without a rect is gone, so its alpha
        // entry goes too.
        var staleZones = new List<string>();
        // Keys are gathered first because the dictionary can't be changed while its keys are being
        // enumerated.
        foreach (string k in _blackboardZoneAlpha.Keys)
            if (!_blackboardZoneRects.ContainsKey(k)) staleZones.Add(k);
        foreach (string k in staleZones) _blackboardZoneAlpha.Remove(k);
    }

    // True when the sheet holds only Beginnings (besides turns and suspended
    // chapter ends), none of them the origin, and nothing parked.
    private static bool SheetHoldsOnlySpareBeginnings(StoryRegistry reg, string sheetId, string originId)
    {
        // Returns false for an empty sheet, because anyBeginning stays false when nothing
        // qualifies.
        if (reg == null || string.IsNullOrEmpty(sheetId)) return false;
        bool anyBeginning = false;
        foreach (Element e in reg.GetAllElements())
        {
            if (e == null || !e.IsActiveData || e.sheetId != sheetId) continue;
            if (e.parked) return false;
            // && binds tighter than ||, so this skips every Turn and only those EndOfChapter
            // elements that are suspended.
            if (e.elementType == ElementType.Turn
                || e.elementType == ElementType.EndOfChapter && e.suspended) continue;
            if (e.elementType != ElementType.Beginning) return false;
            if (e.id == originId) return false; // the origin stays its Sheet
            anyBeginning = true;
        }
        return anyBeginning;
    }

    // Clears this sheet's remaining elements then deactivates the sheet
    // itself, as one undo step.
    private void DeleteSheet(string sheetId)
    {
        var reg = StoryRegistry.Instance;
        if (reg == null || string.IsNullOrEmpty(sheetId)) return;
        // The checkpoint comes before any change, so a single undo brings back the elements and
        // the sheet together.
        UndoSystem.Instance?.Checkpoint("delete the sheet");
        // Snapshot first: RemoveElement mutates the very
        // collection being enumerated.
        var doomed = new List<string>();
        foreach (Element e in reg.GetAllElements())
            if (e != null && e.IsActiveData && e.sheetId == sheetId)
                doomed.Add(e.id);
        foreach (string id in doomed) reg.RemoveElement(id);
        var bankM = BankManager.Instance;
        // Deactivation goes through the null-conditional chain, so it only happens when a
        // BankManager and its Sheets exist.
        bankM?.Sheets?.Deactivate(sheetId);
        reg.MarkDirty();  // the bind-count dropping is a story change too
        // Pin the blackboard to the explicit empty state instead of promoting
        // another sheet.
        if (sheetId == _blackboardCurrentSheetId)
            _blackboardSheetOverride = NO_SHEET_SELECTED;
        // Rebuilds the filmstrip from the state left after the removal.
        BuildFilmstrip();
    }

    // Deletes the sheet on display, but only when it may be dismissed.
    private void DeleteSelectedSheet()
    {
        string sheetId = _blackboardCurrentSheetId;
        if (string.IsNullOrEmpty(sheetId)) return;
        // Deletion is allowed only for sheet ids listed in _blackboardDismissible; any other sheet
        // gets a toast.
        if (_blackboardDismissible.Contains(sheetId))
        {
            DeleteSheet(sheetId);
            return;
        }
        MessageToast.Show("Sheets must be empty to be deleted.");
    }

    /// <summary>
    /// Stub exits (no element id) are keyed by their source sheet; DraggedZoneKey builds the same
    /// form so the fade can match zones.
    /// </summary>
    private static string ZoneKeyFor(SheetExit ex, SheetNode src)
        => ex.elementId ?? "stub:" + src.sheetId;

    /// <summary>
    /// Null when no handle is being dragged, so no zone matches and TickZoneFade fades every zone
    /// out.
    /// </summary>
    private string DraggedZoneKey => _blackboardDragHandle?.departureTurnId
        ?? (_blackboardDragHandle != null ? "stub:" + _blackboardDragHandle.fromSheetId : null);

    // Exit rows are keyed per fork so two forks from one sheet never collide.
    private static string ExitRowKey(SheetNode n, SheetExit ex)
        => n.sheetId + "|" + (ex.elementId ?? "stub");

    /// <summary>
    /// Prefers the measured body height and falls back to the computed estimate when the sheet
    /// hasn't been measured.
    /// </summary>
    private float NodeBodyH(SheetNode n)
        => _blackboardCardBodyH.TryGetValue(n.sheetId, out float h) ? h : CardBodyHeight(n.exits.Count);

    private bool IsHandleBeingDragged(string departureTurnId, string fromSheetId)
        => _blackboardDragHandle != null && _blackboardDragHandle.departureTurnId == departureTurnId
            && _blackboardDragHandle.fromSheetId == fromSheetId;

    // A dashed square placed just past the arrowhead's tip, with a "+" label;
    // it starts invisible and inert.
    private void AddNewSheetZone(string key, Vector2 arrowTip)
    {
        const float zoneSize = 52f;
        // Places the zone 24 units past the tip, centred vertically. A tip at (200, 10) gives x
        // 224–276, y −16 to 36 and centre (250, 10).
        Rect zoneRect = new Rect(arrowTip.x + 24f, arrowTip.y - zoneSize * 0.5f,
            zoneSize, zoneSize);
        // The rect recorded here is what the stale-alpha sweep in PaintBlackboardArrows checks
        // for.
        _blackboardZoneRects[key] = zoneRect;
        var zone = new GameObject("NewSheetZone");
        zone.transform.SetParent(_blackboardArrowLayer, false);
        var zrt = zone.AddComponent<RectTransform>();
        zrt.anchorMin = zrt.anchorMax = new Vector2(0.5f, 0.5f);
        zrt.pivot = new Vector2(0.5f, 0.5f);
        zrt.sizeDelta = new Vector2(zoneSize, zoneSize);
        zrt.anchoredPosition = zoneRect.center;
        // The fill starts transparent, stretches over the whole zone and is stored by key in
        // _blackboardZoneFills.
        Image fill = NewInkImage(zrt, "ZoneFill", MiroRo.Core.Palette.Transparent);
        RectTransform frt = fill.rectTransform;
        frt.anchorMin = Vector2.zero; frt.anchorMax = Vector2.one;
        frt.offsetMin = Vector2.zero; frt.offsetMax = Vector2.zero;
        fill.raycastTarget = false;
        _blackboardZoneFills[key] = fill;
        AddDashedBorder(zrt, zoneSize, zoneSize, MiroRo.Core.Palette.WithAlpha(MiroRo.Core.Palette.Blackboard.Ink, 0.8f));
        var labelGO = new GameObject("Label");
        labelGO.transform.SetParent(zone.transform, false);
        var lrt = labelGO.AddComponent<RectTransform>();
        lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
        lrt.offsetMin = Vector2.zero; lrt.offsetMax = Vector2.zero;
        var label = labelGO.AddComponent<TextMeshProUGUI>();
        // Keeps the TMP default font if the writer font is missing.
        TMP_FontAsset font = FontConfig.GetWriterFont(WriterFontRole.PrePrinted);
        if (font != null) label.font = font;
        label.text = "+";
        label.fontSize = 34f;
        label.color = MiroRo.Core.Palette.WithAlpha(MiroRo.Core.Palette.Blackboard.Ink, 0.75f);
        label.alignment = TextAlignmentOptions.Center;
        label.enableWordWrapping = false;
        label.raycastTarget = false;
        var cg = zone.AddComponent<CanvasGroup>();
        // Carries the alpha over from the previous pass, so a repaint during a fade continues from
        // the same opacity instead of restarting at 0.
        cg.alpha = _blackboardZoneAlpha.TryGetValue(key, out float zoneAlpha) ? zoneAlpha : 0f;
        cg.blocksRaycasts = false;       // INERT by default
        cg.interactable = false;         // (the arrow hitbox keeps the press)
        _blackboardZoneGroups[key] = cg;
    }

    // A border of short dashes around a w×h rect centred on the parent.
    private static void AddDashedBorder(RectTransform parent, float w, float h, Color ink)
    {
        void Dash(float x, float y, float len, bool horizontal)
        {
            var go = new GameObject("Dash");
            go.transform.SetParent(parent, false);
            var drt = go.AddComponent<RectTransform>();
            drt.anchorMin = drt.anchorMax = new Vector2(0.5f, 0.5f);
            drt.pivot = new Vector2(0.5f, 0.5f);
            drt.sizeDelta = horizontal ? new Vector2(len, 2f) : new Vector2(2f, len);
            drt.anchoredPosition = new Vector2(x, y);
            Image img = go.AddComponent<Image>();
            img.color = ink;
            img.raycastTarget = false;
        }
        // Dashes start 4 units in from each corner, every 14 units. For w = 52 they fall at x =
        // −22, −8, 6 and 20, which gives four 8-long dashes per side.
        for (float x = -w * 0.5f + 4f; x <= w * 0.5f - 4f; x += 14f)
        {
            Dash(x, h * 0.5f, 8f, true);
            Dash(x, -h * 0.5f, 8f, true);
        }
        for (float y = -h * 0.5f + 4f; y <= h * 0.5f - 4f; y += 14f)
        {
            Dash(-w * 0.5f, y, 8f, false);
            Dash(w * 0.5f, y, 8f, false);
        }
    }

    // Fades the dragged handle's zone in and every other zone out.
    private void TickZoneFade()
    {
        // Before the first paint, or when there are no zones, there is nothing to fade.
        if (_blackboardZoneGroups.Count == 0) return;
        string dragged = DraggedZoneKey;
        foreach (var kv in _blackboardZoneGroups)
        {
            CanvasGroup cg = kv.Value;
            if (cg == null) continue;
            // The rate is 1 per 0.5 s of scaled time, so a full fade takes half a second and stops
            // when timeScale is 0.
            float a = Mathf.MoveTowards(cg.alpha, kv.Key == dragged ? 1f : 0f, Time.deltaTime / 0.5f);
            cg.alpha = a;
            // Saves the alpha so the next paint's AddNewSheetZone can restore it.
            _blackboardZoneAlpha[kv.Key] = a;
        }
    }

    private void TickArrowHover()
    {
        // With no arrowheads on the board, leftover hover timers have nothing to scale, so they
        // are dropped.
        if (_blackboardArrowHead.Count == 0) { _arrowHoverT.Clear(); return; }
        // Hover is only tested while no handle, card or board drag is in progress.
        WriterViewMode.BlackboardHandle over = _blackboardDragHandle == null
            && _blackboardCardDrag == null && !_blackboardDragging
            ? HandleAtScreen(Input.mousePosition) : null;
        // Builds the key the same way as ExitRowKey, so it matches the keys of
        // _blackboardArrowHead.
        string overKey = over != null
            ? over.fromSheetId + "|" + (over.departureTurnId ?? "stub") : null;
        if (overKey != null && !_arrowHoverT.ContainsKey(overKey)) _arrowHoverT[overKey] = 0f;
        if (_arrowHoverT.Count == 0) return;
        // Each frame moves the timer by unscaledDeltaTime / 0.12, so a full grow or shrink takes
        // 0.12 s even when the game is paused.
        float step = Time.unscaledDeltaTime / 0.12f;
        List<string> settled = null;
        // Loops over a copy of the keys so the timers can be written inside the loop.
        foreach (string key in new List<string>(_arrowHoverT.Keys))
        {
            float t = Mathf.MoveTowards(_arrowHoverT[key], key == overKey ? 1f : 0f, step);
            _arrowHoverT[key] = t;
            if (_blackboardArrowHead.TryGetValue(key, out RectTransform rt) && rt != null)
            {
                // SmoothStep eases both ends: t = 0.5 gives a scale halfway between 1 and
                // ARROW_HOVER_SCALE.
                float s = Mathf.Lerp(1f, ARROW_HOVER_SCALE, Mathf.SmoothStep(0f, 1f, t));
                rt.localScale = new Vector3(s, s, 1f);
            }
            // Timers that have fully shrunk are removed, so the dictionary only holds entries that
            // are still animating.
            if (t <= 0f && key != overKey) (settled ??= new List<string>()).Add(key);
        }
        if (settled != null) foreach (string k in settled) _arrowHoverT.Remove(k);
    }

    private void TickDeleteHover()
    {
        if (_blackboardDeleteRT.Count == 0) { _deleteHoverT.Clear(); return; }
        string overSheet = null;
        // The pointer must be inside the viewport and convert into content-local coordinates; the
        // null camera is the one used for screen-space overlay canvases.
        if (_blackboardNodes != null && _blackboardDragHandle == null
            && _blackboardCardDrag == null && !_blackboardDragging
            && _blackboardContent != null && _blackboardViewport != null
            && RectTransformUtility.RectangleContainsScreenPoint(_blackboardViewport,
                Input.mousePosition, null)
            && RectTransformUtility.ScreenPointToLocalPointInRectangle(_blackboardContent,
                Input.mousePosition, null, out Vector2 lp))
        {
            foreach (SheetNode n in _blackboardNodes)
                if (IsOverDelete(n, lp)) { overSheet = n.sheetId; break; }
        }
        // Same timer scheme as TickArrowHover, keyed by sheet id.
        if (overSheet != null && !_deleteHoverT.ContainsKey(overSheet)) _deleteHoverT[overSheet] = 0f;
        if (_deleteHoverT.Count == 0) return;
        float step = Time.unscaledDeltaTime / 0.12f;
        List<string> settled = null;
        foreach (string key in new List<string>(_deleteHoverT.Keys))
        {
            float t = Mathf.MoveTowards(_deleteHoverT[key], key == overSheet ? 1f : 0f, step);
            _deleteHoverT[key] = t;
            if (_blackboardDeleteRT.TryGetValue(key, out RectTransform rt) && rt != null)
            {
                float s = Mathf.Lerp(1f, DELETE_HOVER_SCALE, Mathf.SmoothStep(0f, 1f, t));
                rt.localScale = new Vector3(s, s, 1f);
            }
            if (t <= 0f && key != overSheet) (settled ??= new List<string>()).Add(key);
        }
        if (settled != null) foreach (string k in settled) _deleteHoverT.Remove(k);
    }

    // One shared disc sprite for the handles — a white circle texture,
    // tinted per instance.
    private static Sprite HandleDiscSprite
    {
        get
        {
            // Built lazily on first use and cached in a static field, so every instance shares one
            // texture.
            if (_handleDiscSprite == null)
            {
                const int d = 48;
                var tex = new Texture2D(d, d, TextureFormat.RGBA32, false);
                // r = 23.5 centres the disc between the middle pixels. Corner pixel (0, 0) has a
                // squared distance of 1104.5 > 552.25, so it stays clear.
                float r = d * 0.5f - 0.5f;
                float r2 = r * r;
                Color32 clear = Palette.Transparent;
                Color32 white = Palette.TrueWhite;
                var px = new Color32[d * d];
                for (int y = 0; y < d; y++)
                    for (int x = 0; x < d; x++)
                    {
                        float dx = x - r, dy = y - r;
                        px[y * d + x] = (dx * dx + dy * dy <= r2) ? white : clear;
                    }
                tex.SetPixels32(px);
                tex.Apply();
                // Clamping stops the transparent border from wrapping around into the opposite
                // edge when sampled.
                tex.wrapMode = TextureWrapMode.Clamp;
                _handleDiscSprite = Sprite.Create(tex, new Rect(0f, 0f, d, d), new Vector2(0.5f, 0.5f));
            }
            return _handleDiscSprite;
        }
    }

    // A header plus one row per exit (at least one row).
    private static float CardBodyHeight(int exitCount)
        => 24f + Mathf.Max(1, exitCount) * 40f;
}
}
