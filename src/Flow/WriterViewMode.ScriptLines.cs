/*
 * Builds the UI objects for one writer page, where every item sits on a fixed grid of 60px rows
 * with row n at y = -(n*60) from the page top. AddLine chooses the look for each script line: a
 * paper clipping for descriptions, a receipt slip for actions, or plain grid-fitted text. Each
 * builder returns how many whole rows it used, so the caller can move its row cursor forward. The
 * rest of the file handles unit tapes and moving units on or off the current sheet. When a unit is
 * a fork, its members or wards are moved with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.Flow
{
    /// <summary>
    /// One bubble, rendered as one writer document: one continuous screenplay
    /// column built over the bubble graph.
    /// </summary>
    public partial class WriterViewMode : MonoBehaviour
    {
        private void AddGridOverlay(RectTransform content)
        {
            // The loop is inclusive, so it draws GRID_ROWS + 1 lines, at y = 0, -60, … down to
            // -(GRID_ROWS*60). That rules off both edges of every row.
            for (int i = 0; i <= GRID_ROWS; i++)
                AddGridLine(content, "GridRow", new Vector2(STACK_W, 3f), new Vector2(0f, -(i * 60f)), 0.3f);
        }
        private void AddGridLine(RectTransform content, string name, Vector2 size, Vector2 pos, float alpha)
        {
            // same top-anchored frame as lines: y = -(row*60).
            var go = new GameObject(name);
            // Passing false keeps local layout values, so the anchors and position below are read
            // in the content's own frame.
            go.transform.SetParent(content, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1); rt.anchorMax = new Vector2(0.5f, 1); rt.pivot = new Vector2(0.5f, 1);
            rt.sizeDelta = size; rt.anchoredPosition = pos;
            var img = go.AddComponent<Image>();
            img.color = Palette.WithAlpha(Palette.Parchment.Shadow, alpha);
            // Grid lines take no pointer events, so they never sit between the user and the lines
            // or decals drawn over them.
            img.raycastTarget = false;
        }

        // Fits the secondary font so that one line of text takes exactly one 60px grid row.
        private static float GridFittedFontSize()
        {
            // The result goes in a static field, so the first value worked out is kept for every
            // instance from then on.
            if (_gridFontSize > 0) return _gridFontSize; // cache
            var grid = Core.FontConfig.GetSecondaryTMPFontAsset();
            // The face's line height is divided by its point size to get the ratio. When no asset
            // is found, or its point size is zero, 1.25 is used instead.
            var gridRatio = grid != null && grid.faceInfo.pointSize > 0
                ? grid.faceInfo.lineHeight / grid.faceInfo.pointSize
                : 1.25f;
            // Example: a lineHeight of 1.25 times the pointSize gives 60 / 1.25 = 48. The Max
            // keeps the divisor from falling to zero or going negative.
            _gridFontSize = 60f / Mathf.Max(0.1f, gridRatio);
            return _gridFontSize;
        }

        /// <summary>
        /// Returns the number of grid rows the line takes up. Descriptions and actions go to their
        /// own builders before any plain text object is made.
        /// </summary>
        private int AddLine(RectTransform page, ScriptLine line, int row)
        {
            if (line.Owner != null && line.Owner.elementType == ElementType.Description)
                return AddDescriptionClipping(page, line, row);
            if (line.Owner != null && line.Owner.elementType == ElementType.Action)
                return AddActionReceipt(page, line, row);

            var go = new GameObject("Line");
            go.transform.SetParent(page, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0, 1);
            // LineTag links the UI object to the owning element's id, and only lines that have an
            // owner get one.
            if (line.Owner != null) go.AddComponent<LineTag>().ElementId = line.Owner.id;

            var tmp = go.AddComponent<TextMeshProUGUI>();
            var tmpFont = line.Owner != null && line.Owner.elementType == ElementType.Description
                ? Core.FontConfig.GetWriterFont(WriterFontRole.Narration)
                : Core.FontConfig.GetSecondaryTMPFontAsset();
            if (tmpFont != null) tmp.font = tmpFont;
            tmp.text = line.Text;
            tmp.fontSize = GridFittedFontSize();
            tmp.lineSpacing = 0;
            tmp.color = Palette.OffBlack;
            tmp.alignment = line.Right ? TextAlignmentOptions.TopRight : TextAlignmentOptions.Top;
            tmp.enableWordWrapping = true;
            // Truncate cuts off any text that spills past the rect. The rect is sized below to the
            // rows the text needs.
            tmp.overflowMode = TextOverflowModes.Truncate;
            tmp.fontStyle = line.Bold ? FontStyles.Bold : FontStyles.Normal;
            tmp.raycastTarget = false;
            // Size the rect to exactly the rows the text needs.
            float width = 600;
            float textH = tmp.GetPreferredValues(line.Text, width, 0).y;
            // The 0.02 margin lets text up to 1.2px past a row edge still count as that row. For
            // example, textH 61 gives 61/60 - 0.02 ≈ 0.997, so 1 row, while textH 130 gives about
            // 2.147, so 3 rows and a height of 180.
            int rows = Mathf.Max(1, Mathf.CeilToInt(textH / 60f - 0.02f));
            rt.sizeDelta = new Vector2(width, rows * 60f);
            // The column starts 60px in from the page's left edge, matching the highlight decals
            // and both card builders.
            rt.anchoredPosition = new Vector2(60f, -(row * 60f));
            // per-row highlight decals behind the body text
            if (line.Owner != null)
                AddLineHighlight(page, row, rows, width, line.Owner.elementType);
            // The highlights are created after the text, so without this call they would be drawn
            // over it.
            go.transform.SetAsLastSibling(); // the text above its highlight decals
            return rows;
        }

        private void AddLineHighlight(RectTransform page, int row, int rows, float textWidth,
            ElementType type)
        {
            // The decal uses the element type's highlight color at half alpha.
            var fill = Palette.WithAlpha(Palette.GetTriple(type).Highlight, 0.5f);
            // Each row gets its own decal, 60px tall and the width of the text, so a three-row
            // line gets three stacked decals.
            for (int i = 0; i < rows; i++)
            {
                var go = new GameObject("LineHighlight");
                go.transform.SetParent(page, false);
                var rt = go.AddComponent<RectTransform>();
                rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0, 1);
                rt.sizeDelta = new Vector2(textWidth, 60f);
                rt.anchoredPosition = new Vector2(60f, -((row + i) * 60f)); // behind the text
                var img = go.AddComponent<Image>(); img.sprite = LineHighlightSprite;
                // The decals take pointer events while the text over them does not, so on owned
                // lines it is the decals that get hit.
                img.color = fill; img.raycastTarget = true;
            }
        }

        // Descriptions render as paper clippings: a newspaper-textured card with the text
        // on whole grid rows and the description kind in the top-right corner.
        private int AddDescriptionClipping(RectTransform page, ScriptLine line, int row)
        {
            float clipW = CLIPPING_WIDTH_PX;
            // The text is inset 30px from the left and is 60px narrower than the card, which
            // leaves a 30px margin on each side.
            float inner = clipW - 60;

            var clip = new GameObject("DescriptionClipping");
            clip.transform.SetParent(page, false);
            var crt = clip.AddComponent<RectTransform>();
            crt.anchorMin = new Vector2(0, 1); crt.anchorMax = new Vector2(0, 1); crt.pivot = new Vector2(0, 1);
            crt.anchoredPosition = new Vector2(60f, -(row * 60f));
            // The tag sits on the card root, so the element id covers the text, paper and kind
            // label together.
            if (line.Owner != null) clip.AddComponent<LineTag>().ElementId = line.Owner.id;

            var textGo = new GameObject("ClippingText");
            textGo.transform.SetParent(clip.transform, false);
            var tRt = textGo.AddComponent<RectTransform>();
            tRt.anchorMin = new Vector2(0, 1); tRt.anchorMax = new Vector2(0, 1); tRt.pivot = new Vector2(0, 1);
            var tmp = textGo.AddComponent<TextMeshProUGUI>();
            var tmpFont = Core.FontConfig.GetWriterFont(WriterFontRole.Narration);
            if (tmpFont != null) tmp.font = tmpFont;
            tmp.text = line.Text;
            tmp.fontSize = BODY_FONT;
            tmp.lineSpacing = 0;
            tmp.color = Palette.OffBlack;
            tmp.alignment = TextAlignmentOptions.TopLeft;
            tmp.enableWordWrapping = true;
            tmp.raycastTarget = false;
            float textH = tmp.GetPreferredValues(line.Text, inner, 0).y;
            // Text height is rounded up to whole rows with the same 0.02 margin that AddLine uses.
            float rowsH = Mathf.Max(1, Mathf.CeilToInt(textH / 60f - 0.02f)) * 60f;
            tRt.sizeDelta = new Vector2(inner, rowsH);
            tRt.anchoredPosition = new Vector2(30, -34);
            // The card adds 34px above the text and 24px below. Example: two rows of text make 34
            // + 120 + 24 = 178px, so the function returns ceil(178/60) = 3 rows. Even one row of
            // text takes 2 grid rows, since 118px needs two.
            float clipH = 34 + rowsH + 24;
            crt.sizeDelta = new Vector2(clipW, clipH);

            // Paper: sits under the text, tinted per element and per description kind.
            var paperGo = new GameObject("ClippingPaper");
            paperGo.transform.SetParent(clip.transform, false);
            // The paper is created after the text but moved to index 0, so it is drawn under the
            // text and the kind label.
            paperGo.transform.SetAsFirstSibling();
            var pRt = paperGo.AddComponent<RectTransform>();
            pRt.anchorMin = new Vector2(0, 1); pRt.anchorMax = new Vector2(0, 1); pRt.pivot = new Vector2(0, 1);
            pRt.sizeDelta = new Vector2(clipW, clipH);
            pRt.anchoredPosition = Vector2.zero;
            int seed = (line.Owner != null ? line.Owner.id : "x").GetHashCode();
            // The shade comes from the id's hash and falls in [0.8, 1.0). Abs undoes the negative
            // remainder a negative hash would give. With no owner, a fixed "x" is hashed.
            float shade = 0.8f + Mathf.Abs(seed % 1000) / 1000f * 0.2f;
            string kind = line.Owner != null ? BankManager.Instance?.Descriptions.Get(line.Owner.id)?.kind : null;
            var kindTint = DescriptionKindTint(kind);
            var paperTint = Palette.TrueWhite * shade * kindTint;
            // Multiplying by the shade and tint also scales alpha, so alpha is put back to fully
            // opaque here.
            paperTint.a = 1f;
            var tex = NewspaperTexture;
            if (tex != null && tex.width > 0 && tex.height > 0)
            {
                var raw = paperGo.AddComponent<RawImage>();
                raw.texture = tex;
                // When the texture is larger than the card, this picks a window of the same pixel
                // size. When it is smaller, the whole texture is stretched over the card.
                float uvW = Mathf.Min(1f, clipW / tex.width);
                float uvH = Mathf.Min(1f, clipH / tex.height);
                // The offsets come from the same seed, split by 997 and 991, and place the window
                // within the free span (1 - uvW) and (1 - uvH). The same element therefore always
                // shows the same patch of newspaper.
                float uvX = Mathf.Abs(seed % 997) / 997f * (1f - uvW);
                float uvY = Mathf.Abs(seed / 997 % 991) / 991f * (1f - uvH);
                raw.uvRect = new Rect(uvX, uvY, uvW, uvH);
                raw.color = paperTint;
                raw.raycastTarget = true;
            }
            else
            {
                // Without a usable texture, the paper is a plain color shaded and tinted the same
                // way.
                var pimg = paperGo.AddComponent<Image>();
                var fill = Palette.CardFaceLight * shade * kindTint;
                fill.a = 1f;
                pimg.color = fill;
                pimg.raycastTarget = true;
            }

            // The kind label is made only when a kind string exists. It uses the narration font at
            // 60% of the body text's alpha.
            if (!string.IsNullOrEmpty(kind))
            {
                var kindGo = new GameObject("ClippingKind");
                kindGo.transform.SetParent(clip.transform, false);
                var kRt = kindGo.AddComponent<RectTransform>();
                // This anchors to the card's top-right corner, inset by 10px each way.
                kRt.anchorMin = new Vector2(1, 1); kRt.anchorMax = new Vector2(1, 1); kRt.pivot = new Vector2(1, 1);
                kRt.sizeDelta = new Vector2(inner, 60f);
                kRt.anchoredPosition = new Vector2(-10, -10);
                var kindTmp = kindGo.AddComponent<TextMeshProUGUI>();
                if (tmpFont != null) kindTmp.font = tmpFont;
                kindTmp.text = kind;
                kindTmp.fontSize = 22.8096f;
                kindTmp.color = Palette.WithAlpha(tmp.color, tmp.color.a * 0.6f);
                kindTmp.alignment = TextAlignmentOptions.TopRight;
                kindTmp.enableWordWrapping = false;
                kindTmp.raycastTarget = false;
            }

            if (line.Owner != null)
            {
                var did = line.Owner.id;
                // The id is copied into a local first, so the gesture's closure keeps the id
                // string and not the line object. The gesture goes on the paper because the text
                // does not take pointer events.
                AddEditGesture(paperGo, () => EditDescription(did));
            }
            // The card height is rounded up to whole rows, with at least one.
            return Mathf.Max(1, Mathf.CeilToInt(clipH / 60f));
        }

        // Warm tint for tell/sight, cool tint for show/sound, normalized to unit luminance.
        private static Color DescriptionKindTint(string kind)
        {
            Color tint;
            // A null kind falls through to the default case and gives plain white, with no tint.
            switch (kind)
            {
                case "tell":
                case "sight":
                    tint = new Color(1.15f, 0.95f, 0.86f);
                    break;
                case "show":
                case "sound":
                    tint = new Color(0.93f, 0.99f, 1.09f);
                    break;
                default:
                    return Color.white;
            }
            // Rec. 601 luma weights are used. Dividing by the luma brings the weighted brightness
            // to 1. Example: "show" has a luma of about 0.983, so each channel is scaled by about
            // 1.017. Only the hue changes, not the overall brightness.
            float luma = 0.299f * tint.r + 0.587f * tint.g + 0.114f * tint.b;
            return tint * (1f / luma);
        }

        private int AddActionReceipt(RectTransform page, ScriptLine line, int row)
        {
            float slipW = RECEIPT_WIDTH_PX;
            // The content is inset 24px on each side.
            float inner = slipW - 48;
            var tmpFont = Core.FontConfig.GetWriterFont(WriterFontRole.Narration);

            var slip = new GameObject("ActionReceipt");
            slip.transform.SetParent(page, false);
            var srt = slip.AddComponent<RectTransform>();
            srt.anchorMin = new Vector2(0, 1); srt.anchorMax = new Vector2(0, 1); srt.pivot = new Vector2(0, 1);
            srt.anchoredPosition = new Vector2(60f, -(row * 60f));
            if (line.Owner != null) slip.AddComponent<LineTag>().ElementId = line.Owner.id;

            // Header: the receipt label at the body font, tracked wide.
            var hdrGo = new GameObject("ReceiptHeader");
            hdrGo.transform.SetParent(slip.transform, false);
            var hRt = hdrGo.AddComponent<RectTransform>();
            hRt.anchorMin = new Vector2(0, 1); hRt.anchorMax = new Vector2(0, 1); hRt.pivot = new Vector2(0, 1);
            var hdr = hdrGo.AddComponent<TextMeshProUGUI>();
            if (tmpFont != null) hdr.font = tmpFont;
            hdr.text = "TRACK A VALUE";
            hdr.fontSize = BODY_FONT;
            hdr.characterSpacing = 6f;
            hdr.color = Palette.OffBlack;
            hdr.alignment = TextAlignmentOptions.Center;
            hdr.enableWordWrapping = false;
            hdr.raycastTarget = false;
            float headH = 37.2f;
            hRt.sizeDelta = new Vector2(inner, headH);
            hRt.anchoredPosition = new Vector2(24, -16);
            // The body starts 2px below the header, which runs from y = 16 to 53.2. So bodyTop is
            // 55.2.
            float bodyTop = 16 + headH + 2;

            // Body: the instruction, full opacity. Also drives the receipt height.
            var bodyGo = new GameObject("ReceiptText");
            bodyGo.transform.SetParent(slip.transform, false);
            var bRt = bodyGo.AddComponent<RectTransform>();
            bRt.anchorMin = new Vector2(0, 1); bRt.anchorMax = new Vector2(0, 1); bRt.pivot = new Vector2(0, 1);
            var body = bodyGo.AddComponent<TextMeshProUGUI>();
            if (tmpFont != null) body.font = tmpFont;
            body.text = line.Text;
            body.fontSize = 26.928001f;
            body.color = Palette.OffBlack;
            body.alignment = TextAlignmentOptions.BottomLeft;
            body.enableWordWrapping = true;
            body.raycastTarget = false;
            var bodyPref = body.GetPreferredValues(line.Text, inner, 0);
            // The body is at least 37.2px tall, the same as the header, even when the text is
            // shorter.
            float bodyH = Mathf.Max(37.2f, bodyPref.y);
            bRt.sizeDelta = new Vector2(inner, bodyH);
            // DEBUG_LINE_PX adds to the gap between the header and the body, so changing it moves
            // everything below down by the same amount.
            float bodyY = bodyTop + 3 + DEBUG_LINE_PX;
            bRt.anchoredPosition = new Vector2(24, -bodyY);
            float bodyBottom = bodyY + bodyH + 2;

            // Announcement: quoted when announced, dimmed "(not announced)" otherwise; tapping it edits it.
            var annId = line.Owner != null ? line.Owner.id : null;
            var ann = line.Owner != null ? BankManager.Instance?.Actions.Get(line.Owner.id) : null;
            // It counts as announced only when the flag is set and the text is non-empty.
            // Otherwise the dimmed placeholder is shown.
            bool announced = ann != null && ann.announced && !string.IsNullOrEmpty(ann.announcement);
            string annText = announced
                ? $"\"{ann.announcement}\""
                : "(not announced)";
            var annGo = new GameObject("ReceiptAnnouncement");
            annGo.transform.SetParent(slip.transform, false);
            var aRt = annGo.AddComponent<RectTransform>();
            aRt.anchorMin = new Vector2(0, 1); aRt.anchorMax = new Vector2(0, 1); aRt.pivot = new Vector2(0, 1);
            var annLabel = annGo.AddComponent<TextMeshProUGUI>();
            if (tmpFont != null) annLabel.font = tmpFont;
            annLabel.text = annText;
            annLabel.fontSize = 24.7104f;
            annLabel.color = announced ? Palette.OffBlack : Palette.WithAlpha(Palette.OffBlack, 0.45f);
            annLabel.fontStyle = announced ? FontStyles.Italic : FontStyles.Normal;
            annLabel.alignment = TextAlignmentOptions.TopLeft;
            annLabel.enableWordWrapping = true;
            // The label takes pointer events and is drawn above the paper, so a tap on it hits the
            // announcement editor and not the paper's general editor.
            annLabel.raycastTarget = true;
            float annH = Mathf.Max(30f, annLabel.GetPreferredValues(annText, inner, 0).y);
            aRt.sizeDelta = new Vector2(inner, annH);
            // The announcement sits 11px below the body's bottom edge. It is at least 30px tall.
            float annY = bodyBottom + 3 + 8;
            aRt.anchoredPosition = new Vector2(24, -annY);
            if (line.Owner != null)
                AddEditGesture(annGo, () => EditAnnouncement(annId));
            // The slip's height is the bottom of the announcement plus BLACKBOARD_REPEL_BUFFER.
            // This makes the slip, and the row count it returns, include that buffer.
            float slipH = annY + annH + BLACKBOARD_REPEL_BUFFER;
            srt.sizeDelta = new Vector2(slipW, slipH);

            // Thin edge around the slip, under the paper.
            var edgeGo = new GameObject("ReceiptEdge");
            edgeGo.transform.SetParent(slip.transform, false);
            // At index 0, with 2px outside the slip on every side, this forms a thin dark border
            // around the paper.
            edgeGo.transform.SetAsFirstSibling();
            var edgeRt = edgeGo.AddComponent<RectTransform>();
            edgeRt.anchorMin = Vector2.zero; edgeRt.anchorMax = Vector2.one;
            edgeRt.offsetMin = new Vector2(-2, -2); edgeRt.offsetMax = new Vector2(2, 2);
            var eimg = edgeGo.AddComponent<Image>();
            eimg.color = Palette.WithAlpha(Palette.OffBlack, 0.22f);
            eimg.raycastTarget = false;

            var paperGo = new GameObject("ReceiptPaper");
            paperGo.transform.SetParent(slip.transform, false);
            // Index 1 places the paper above the edge but under the header, body and announcement,
            // which were created before it.
            paperGo.transform.SetSiblingIndex(1);
            var pRt = paperGo.AddComponent<RectTransform>();
            pRt.anchorMin = Vector2.zero; pRt.anchorMax = Vector2.one;
            pRt.offsetMin = Vector2.zero; pRt.offsetMax = Vector2.zero;
            var pimg = paperGo.AddComponent<Image>();
            pimg.color = Palette.TrueWhite;
            pimg.raycastTarget = true;
            if (line.Owner != null)
            {
                var aid = line.Owner.id;
                // A tap on the paper opens the general editor for the action. The announcement
                // above it keeps its own gesture.
                AddEditGesture(paperGo, () => OpenEditor(aid));
            }

            return Mathf.Max(1, Mathf.CeilToInt(slipH / 60));
        }

        // Branch units take their fork's highlight color; everything else is plain white.
        private static Color TapeColor(Element owner)
        {
            var reg = StoryRegistry.Instance;
            // The chain goes owner, then its branch, then that branch's fork. If any link is
            // missing, or the registry is missing, the result is white.
            var branch = owner != null && !string.IsNullOrEmpty(owner.branchId)
                ? reg?.GetElement(owner.branchId) : null;
            var fork = branch != null ? reg?.GetElement(branch.forkId) : null;
            return fork != null
                ? Palette.GetTriple(fork.elementType).Highlight
                : Palette.TrueWhite;
        }

        private GameObject AddUnitTape(RectTransform container, Rect vis, Element owner)
        {
            // The tape is the unit's scaled width, clamped to 40–160px, and it is always 48px
            // tall.
            float tapeW = Mathf.Clamp(vis.width * BIN_CONTENT_SCALE, 40f, 160f);
            var tapeGo = new GameObject("UnitTape");
            tapeGo.transform.SetParent(container, false);
            var rt = tapeGo.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(tapeW, 48);
            // The tape is centered a little left of the unit's middle (6% of its width) and sits
            // on the unit's top edge. Because -vis.y is used, vis counts y downward from the top
            // of the container.
            rt.anchoredPosition = new Vector2(
                vis.x + vis.width * 0.5f - vis.width * 0.06f,
                -vis.y); // top edge of the unit
            // The 4° tilt is about the centered pivot, so the tape stays over the point it was
            // placed at.
            rt.localRotation = Quaternion.Euler(0, 0, 4f);
            var img = tapeGo.AddComponent<Image>();
            img.sprite = TapeSprite;
            img.type = Image.Type.Simple;
            img.preserveAspect = false;
            img.color = TapeColor(owner);
            img.raycastTarget = false;

            var labGo = new GameObject("OrderLabel");
            labGo.transform.SetParent(tapeGo.transform, false);
            var labRt = labGo.AddComponent<RectTransform>();
            labRt.anchorMin = Vector2.zero; labRt.anchorMax = Vector2.one;
            labRt.offsetMin = Vector2.zero; labRt.offsetMax = Vector2.zero;
            var tmp = labGo.AddComponent<TextMeshProUGUI>();
            tmp.font = Core.FontConfig.GetWriterFont(WriterFontRole.Title);
            tmp.fontSize = CHOICE_ADD_FONT;
            tmp.color = Palette.OffBlack;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.enableWordWrapping = false;
            tmp.raycastTarget = false;
            // The label starts empty, and the returned tape object is what the caller uses to
            // reach it later.
            tmp.text = ""; // set by the row builder
            return tapeGo;
        }
        public void SetTapeVisible(string id, bool visible)
        {
            // Unknown ids and destroyed tapes are skipped. SetActive is called only when the state
            // would actually change.
            if (_unitTape.TryGetValue(id, out var tape) && tape != null && tape.activeSelf != visible)
                tape.SetActive(visible);
        }
        public void SetUnitOnSheet(string id, bool onSheet)
        {
            SetTapeVisible(id, onSheet); // Tape AND its label share one visibility lifecycle
            // An off-sheet unit is drawn at half alpha and lifted, while an on-sheet unit is fully
            // opaque.
            SetUnitAlpha(id, onSheet ? 1f : 0.5f);
            LiftIfOffSheet(id, onSheet);
            // A fork's case members follow the fork.
            var owner = StoryRegistry.Instance?.GetElement(id);
            // For a fork, each outgoing connection's case members get the same tape, alpha and
            // lift treatment. Connections that have no members are skipped.
            if (owner != null && owner.IsFork)
                foreach (var conn in owner.outgoingConnections)
                    if (MembersOfCase(conn) is { } kids)
                        foreach (var kidId in kids)
                        {
                            SetTapeVisible(kidId, onSheet);
                            SetUnitAlpha(kidId, onSheet ? 1f : 0.5f);
                            LiftIfOffSheet(kidId, onSheet);
                        }
        }
        private void LiftIfOffSheet(string id, bool onSheet)
        {
            // Only units leaving the sheet are lifted. Putting a unit back on the sheet does not
            // restore its earlier sibling order.
            if (onSheet) return;
            if (_unitRT.TryGetValue(id, out var r) && r != null)
                LiftAboveBlackboard(r.gameObject, r.GetSiblingIndex());
        }
        /// <summary>
        /// A unit is stamped as parked when it is not on the sheet at this moment.
        /// </summary>
        private void CommitParked(string id) => StampParkedAssembly(id, !IsUnitOnSheetNow(id));
        // A fork's case cells travel with it.
        private void StampParkedAssembly(string id, bool parked)
        {
            StampParked(id, parked);
            var owner = StoryRegistry.Instance?.GetElement(id);
            if (owner == null || !owner.IsFork) return;
            // Every ward of a fork gets the same parked flag as the fork.
            foreach (var kidId in ForkWardIds(owner)) StampParked(kidId, parked);
        }
        // Adopts a unit (and a fork's members) onto the sheet being rendered.
        private void AdoptOntoCurrentSheet(string id)
        {
            var reg = StoryRegistry.Instance;
            var owner = reg?.GetElement(id);
            var sheetId = _renderBubble?.syntheticSheetId;
            // Nothing happens without a known element and a synthetic sheet id on the bubble being
            // rendered. After this guard reg cannot be null, because owner came from it.
            if (owner == null || string.IsNullOrEmpty(sheetId)) return;

            List<(Element kid, float savedPageLoc)> laid = null;
            // The saved locations of a fork's non-case wards that have no rendered rect yet are
            // recorded before anything moves, so they can be restored after rehoming and
            // repositioning.
            if (sheetId != owner.sheetId && owner.IsFork)
                foreach (var kidId in ForkWardIds(owner))
                    if (!_unitRT.ContainsKey(kidId))
                        if (reg.GetElement(kidId) is { IsCase: false } k)
                            (laid ??= new List<(Element, float)>()).Add((k, k.pageLoc));

            bool moved = sheetId != owner.sheetId;
            if (moved)
            {
                // A fork's wards take on the new sheet id along with the fork. MarkDirty is called
                // once for the whole change.
                owner.sheetId = sheetId;
                if (owner.IsFork)
                    foreach (var kidId in ForkWardIds(owner))
                    {
                        var kid = reg.GetElement(kidId);
                        if (kid != null) kid.sheetId = sheetId;
                    }
                reg.MarkDirty();
            }

            var chapter = reg.CurrentChapterId;
            if (!string.IsNullOrEmpty(chapter) && reg.ChapterOf(id) != chapter)
                RehomeToChapter(owner, chapter);
            // Chapter rehoming happens before this call, so the writer position is set for the
            // unit's final chapter.
            SetWriterPos(id, LeftPxOf(owner), TopPxOf(owner), true);

            if (laid != null)
            {
                float srcBase = BubbleManager.Instance != null ? BubbleManager.Instance.SheetSourceFlow(_renderBubble) : 0;
                foreach (var (kid, savedPageLoc) in laid)
                {
                    kid.pageLoc = savedPageLoc;
                    // Each saved ward's x is rebuilt as the sheet's source flow plus its page
                    // location. Example: srcBase 1200 with pageLoc 300 gives x = 1500.
                    kid.position = new Vector2(srcBase + savedPageLoc, kid.position.y);
                }
            }

            if (moved) ForkChangedSheets(owner);
            // End markers are pushed past the fork's deck anchor when there is one, and past the
            // unit's own x otherwise.
            SlideEndMarkersPastContent(sheetId, DeckAnchor(owner)?.position.x ?? owner.position.x);
            // Connections and bubbles are recomputed only when the sheet actually changed.
            if (moved) { ConnectionRenderer.Instance?.ComputeConnectionsNow(); BubbleManager.Instance?.RecomputeBubbles(); }
        }
    }
}
