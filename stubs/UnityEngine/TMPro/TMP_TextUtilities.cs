// Stand-in for TextMeshPro's TMP_TextUtilities: finding characters and links under a screen point from the textInfo. Part of the engine stand-in (see README).
using UnityEngine;

namespace TMPro
{
    public static class TMP_TextUtilities
    {
        /// <summary>Index of the link whose characters hold the screen point, or -1.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            if (text == null || !ToLocal(text, position, camera, out Vector2 p)) return -1;
            TMP_TextInfo info = text.textInfo;
            for (int l = 0; l < info.linkCount; l++)
            {
                TMP_LinkInfo link = info.linkInfo[l];
                int end = Mathf.Min(info.characterCount, link.linkTextfirstCharacterIndex + link.linkTextLength);
                for (int i = link.linkTextfirstCharacterIndex; i < end; i++)
                {
                    if (Inside(info.characterInfo[i], p)) return l;
                }
            }
            return -1;
        }

        /// <summary>Index (in textInfo.characterInfo) of the character closest to the screen point, or -1 when there is none.</summary>
        public static int FindNearestCharacter(TMP_Text text, Vector3 position, Camera camera, bool visibleOnly)
        {
            if (text == null || !ToLocal(text, position, camera, out Vector2 p)) return -1;
            TMP_TextInfo info = text.textInfo;
            int best = -1;
            float bestDistance = float.PositiveInfinity;
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo c = info.characterInfo[i];
                if (visibleOnly && !c.isVisible) continue;
                float dx = Mathf.Max(c.bottomLeft.x - p.x, 0f, p.x - c.topRight.x);
                float dy = Mathf.Max(c.bottomLeft.y - p.y, 0f, p.y - c.topRight.y);
                float distance = dx * dx + dy * dy;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// The caret slot (0..characterCount, in textInfo characters) nearest the screen point:
        /// the line is the one nearest vertically, the slot the gap nearest horizontally.
        /// </summary>
        internal static int GetCursorIndexFromPosition(TMP_Text text, Vector3 position, Camera camera)
        {
            if (text == null || !ToLocal(text, position, camera, out Vector2 p)) return 0;
            TMP_TextInfo info = text.textInfo;
            if (info.lineCount == 0) return 0;
            int line = 0;
            float bestDy = float.PositiveInfinity;
            for (int l = 0; l < info.lineCount; l++)
            {
                TMP_LineInfo li = info.lineInfo[l];
                float dy = Mathf.Max(li.descender - p.y, 0f, p.y - li.ascender);
                if (dy < bestDy)
                {
                    bestDy = dy;
                    line = l;
                }
            }
            TMP_LineInfo chosen = info.lineInfo[line];
            int first = chosen.firstCharacterIndex;
            int last = Mathf.Min(chosen.lastCharacterIndex, info.characterCount - 1);
            for (int i = first; i <= last; i++)
            {
                TMP_CharacterInfo c = info.characterInfo[i];
                // A line feed ends the line: the caret goes before it.
                if (c.character == '\n' || p.x < (c.origin + c.xAdvance) / 2f) return i;
            }
            return Mathf.Min(last + 1, info.characterCount);
        }

        private static bool Inside(in TMP_CharacterInfo c, Vector2 p)
        {
            return p.x >= c.bottomLeft.x && p.x <= c.topRight.x && p.y >= c.bottomLeft.y && p.y <= c.topRight.y;
        }

        private static bool ToLocal(TMP_Text text, Vector3 screen, Camera camera, out Vector2 local)
        {
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, screen, camera, out local);
        }
    }
}
