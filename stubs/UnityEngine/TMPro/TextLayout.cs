// Stand-in for TextMeshPro's text generator: parses rich text and lays it out with a fixed advance per character. Part of the engine stand-in (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TMPro
{
    /// <summary>What one layout needs to know about the text object.</summary>
    internal struct LayoutSettings
    {
        public float FontSize;          // the size in points (already auto-sized)
        public float UnitScale;         // local units per point: 1 for UI text, 0.1 for 3D text
        public float CharacterSpacing;  // em/100, as TMP
        public float LineSpacing;       // em/100, as TMP
        public bool RichText;
        public bool Wrap;
        public float WrapWidth;
        public TextAlignmentOptions Alignment;
        public Rect Rect;
        public int MaxVisibleCharacters;
    }

    /// <summary>
    /// The measuring model of the stand-in (see DESIGN.md): each character advances
    /// 0.5 em × (1 + characterSpacing/100), a line is 1.2 em tall (ascent 0.95 em, descent 0.25 em)
    /// plus lineSpacing em/100 between lines, and words wrap at the rect width.
    /// </summary>
    internal static class TextLayout
    {
        /// <summary>
        /// Every character advances the same half em here, scaled by its size and the character
        /// spacing, unlike TMP, which takes each glyph's advance from the font asset, so widths
        /// there differ from character to character.
        /// </summary>
        private const float ADVANCE_EM = 0.5f;
        /// <summary>
        /// Line height, ascent and descent are fixed fractions of the em here, whereas TMP reads
        /// them from the face info of the font asset in use.
        /// </summary>
        private const float LINE_EM = 1.2f;
        private const float ASCENT_EM = 0.95f;
        private const float DESCENT_EM = 0.25f;
        private const float CAP_EM = 0.7f;
        private const float EPSILON = 0.001f;
        private const float FaceInfoPointSize = 100f;

        private struct ParsedChar
        {
            public char Character;
            public int Index;
            public float Scale;     // relative to the base size, from <size>
            public bool Sprite;
        }

        /// <summary>
        /// Of these tags, Parse acts only on noparse, br, sprite, size, link and a; the rest are
        /// stripped and have no effect, while in TMP tags such as cspace, mspace, indent, voffset
        /// and uppercase change the layout or the characters.
        /// </summary>
        private static readonly HashSet<string> KnownTags = new HashSet<string>
        {
            "b", "i", "u", "s", "color", "size", "mark", "sprite", "br", "alpha", "link", "font", "noparse",
            "nobr", "sup", "sub", "lowercase", "uppercase", "allcaps", "smallcaps", "align", "indent",
            "line-indent", "line-height", "cspace", "mspace", "voffset", "pos", "margin", "margin-left",
            "margin-right", "style", "material", "gradient", "width", "rotate", "space", "page", "strikethrough",
            "underline", "font-weight", "a",
        };

        /// <summary>Lays the text out and returns its info; size is the content's width and height.</summary>
        public static TMP_TextInfo Run(string text, in LayoutSettings s, out Vector2 size, out bool brokeWord)
        {
            var links = new List<TMP_LinkInfo>();
            List<ParsedChar> chars = Parse(text ?? "", s.RichText, s.FontSize, links);
            float em = s.FontSize * s.UnitScale;
            float spacing = 1f + s.CharacterSpacing / 100f;
            float wrapWidth = s.Wrap ? s.WrapWidth : float.PositiveInfinity;

            // 1. Line breaks, as [start, end) ranges over the parsed characters.
            var lines = new List<(int start, int end)>();
            brokeWord = false;
            int lineStart = 0;
            int breakAfter = -1;
            float x = 0f;
            for (int i = 0; i < chars.Count; i++)
            {
                ParsedChar c = chars[i];
                if (c.Character == '\n')
                {
                    lines.Add((lineStart, i + 1));
                    lineStart = i + 1;
                    breakAfter = -1;
                    x = 0f;
                    continue;
                }
                float adv = Advance(c, em, spacing);
                bool white = IsWhite(c.Character);
                if (IsCjk(c.Character) && i > lineStart) breakAfter = Math.Max(breakAfter, i - 1);
                // Whitespace may hang past the edge; anything else moves to a new line.
                while (!white && x + adv > wrapWidth + EPSILON && i > lineStart)
                {
                    if (breakAfter >= lineStart)
                    {
                        lines.Add((lineStart, breakAfter + 1));
                        lineStart = breakAfter + 1;
                        breakAfter = -1;
                        x = 0f;
                        for (int k = lineStart; k < i; k++) x += Advance(chars[k], em, spacing);
                    }
                    else
                    {
                        // A word longer than the line is broken between characters, as TMP does.
                        lines.Add((lineStart, i));
                        lineStart = i;
                        x = 0f;
                        brokeWord = true;
                    }
                }
                x += adv;
                if (white || c.Character == '-' || IsCjk(c.Character)) breakAfter = i;
            }
            if (chars.Count > 0) lines.Add((lineStart, chars.Count));

            // 2. Line metrics and the block height.
            int n = lines.Count;
            var lineScale = new float[n];
            var lineWidth = new float[n];
            float blockHeight = 0f;
            float maxWidth = 0f;
            for (int l = 0; l < n; l++)
            {
                float scale = 0f;
                float cursor = 0f, width = 0f;
                for (int i = lines[l].start; i < lines[l].end; i++)
                {
                    scale = Math.Max(scale, chars[i].Scale);
                    cursor += Advance(chars[i], em, spacing);
                    if (!IsWhite(chars[i].Character) && chars[i].Character != '\n') width = cursor;
                }
                lineScale[l] = scale > 0f ? scale : 1f;
                lineWidth[l] = width;
                maxWidth = Math.Max(maxWidth, width);
                blockHeight += LINE_EM * em * lineScale[l];
                if (l < n - 1) blockHeight += s.LineSpacing * em / 100f;
            }
            size = new Vector2(maxWidth, blockHeight);

            // 3. Placement from the rect's top-left with the alignment applied.
            Rect r = s.Rect;
            int vertical = (int)s.Alignment & 0xFF00;
            int horizontal = (int)s.Alignment & 0xFF;
            float firstAscent = n > 0 ? ASCENT_EM * em * lineScale[0] : 0f;
            float top;
            switch (vertical)
            {
                case 0x200:
                case 0x1000: top = r.center.y + blockHeight / 2f; break;
                case 0x400: top = r.yMin + blockHeight; break;
                case 0x800: top = r.center.y + firstAscent; break;
                case 0x2000: top = r.center.y + firstAscent - CAP_EM * em; break;
                default: top = r.yMax; break;
            }

            var info = new TMP_TextInfo
            {
                characterCount = chars.Count,
                lineCount = n,
                characterInfo = new TMP_CharacterInfo[chars.Count],
                lineInfo = new TMP_LineInfo[n],
            };
            int visible = 0;
            float lineTop = top;
            for (int l = 0; l < n; l++)
            {
                float ls = lineScale[l];
                float baseline = lineTop - ASCENT_EM * em * ls;
                float ascender = lineTop;
                float descender = baseline - DESCENT_EM * em * ls;
                float x0;
                if ((horizontal & 0x2) != 0 || (horizontal & 0x20) != 0) x0 = r.center.x - lineWidth[l] / 2f;
                else if ((horizontal & 0x4) != 0) x0 = r.xMax - lineWidth[l];
                else x0 = r.xMin;

                float cursor = x0;
                float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
                for (int i = lines[l].start; i < lines[l].end; i++)
                {
                    ParsedChar c = chars[i];
                    float adv = Advance(c, em, spacing);
                    float glyphWidth = c.Sprite ? adv : adv / spacing;
                    float cAscent = baseline + ASCENT_EM * em * c.Scale;
                    float cDescent = baseline - DESCENT_EM * em * c.Scale;
                    bool isVisible = !IsWhite(c.Character) && c.Character != '\n' && c.Character != '\u00A0' && !IsZeroWidth(c.Character)
                                     && i < s.MaxVisibleCharacters;
                    // Every character, sprites included, is given material 0 and drawn through the
                    // single mesh entry built below, whereas TMP gives sprites and fallback-font
                    // glyphs their own material reference and mesh.
                    var ci = new TMP_CharacterInfo
                    {
                        character = c.Character,
                        index = c.Index,
                        lineNumber = l,
                        isVisible = isVisible,
                        materialReferenceIndex = 0,
                        vertexIndex = isVisible ? visible * 4 : 0,
                        bottomLeft = new Vector3(cursor, cDescent, 0f),
                        topLeft = new Vector3(cursor, cAscent, 0f),
                        topRight = new Vector3(cursor + glyphWidth, cAscent, 0f),
                        bottomRight = new Vector3(cursor + glyphWidth, cDescent, 0f),
                        origin = cursor,
                        xAdvance = cursor + adv,
                        ascender = cAscent,
                        baseLine = baseline,
                        descender = cDescent,
                        scale = s.FontSize * c.Scale * s.UnitScale / FaceInfoPointSize,
                    };
                    if (isVisible)
                    {
                        visible++;
                        minX = Math.Min(minX, ci.bottomLeft.x);
                        maxX = Math.Max(maxX, ci.topRight.x);
                    }
                    info.characterInfo[i] = ci;
                    cursor += adv;
                }
                if (minX > maxX) minX = maxX = x0;
                int count = lines[l].end - lines[l].start;
                info.lineInfo[l] = new TMP_LineInfo
                {
                    characterCount = count,
                    firstCharacterIndex = lines[l].start,
                    lastCharacterIndex = lines[l].end - 1,
                    length = lineWidth[l],
                    lineHeight = LINE_EM * em * ls + s.LineSpacing * em / 100f,
                    ascender = ascender,
                    descender = descender,
                    width = s.Wrap ? s.WrapWidth : lineWidth[l],
                    lineExtents = new Extents { min = new Vector2(minX, descender), max = new Vector2(maxX, ascender) },
                };
                lineTop -= info.lineInfo[l].lineHeight;
            }

            info.linkCount = links.Count;
            info.linkInfo = links.ToArray();
            info.meshInfo = new[]
            {
                new TMP_MeshInfo { colors32 = new Color32[visible * 4], uvs2 = new Vector2[visible * 4] },
            };
            return info;
        }

        private static float Advance(in ParsedChar c, float em, float spacing)
        {
            // A sprite is one em wide times its size scale in this stub, unlike TMP, which takes
            // the sprite's width from the sprite asset's glyph metrics.
            if (c.Sprite) return em * c.Scale;
            if (c.Character == '\n' || c.Character == '\r' || IsZeroWidth(c.Character)) return 0f;
            float adv = ADVANCE_EM * em * c.Scale * spacing;
            return c.Character == '\t' ? adv * 4f : adv;
        }

        // A no-break space is blank but is no break opportunity, so it is not counted here.
        private static bool IsWhite(char c) => c == ' ' || c == '\t' || c == '\u3000';

        private static bool IsZeroWidth(char c) => c == '\u200B' || c == '\r' || c == '\u00AD' || c == '\uFEFF';

        // CJK ideographs and kana may break anywhere, as TMP's line-breaking rules allow.
        private static bool IsCjk(char c) => c >= '\u2E80' && c <= '\u9FFF' || c >= '\uF900' && c <= '\uFAFF' || c >= '\uFF00' && c <= '\uFFEF';

        /// <summary>
        /// Turns the source into characters with their source offsets. With rich text on, known
        /// tags are removed (unknown ones stay as text), &lt;br&gt; becomes a line feed, a
        /// &lt;sprite&gt; one em-wide character, &lt;size&gt; scales what follows and &lt;link&gt;
        /// records a link over the characters it holds.
        /// </summary>
        private static List<ParsedChar> Parse(string text, bool rich, float fontSize, List<TMP_LinkInfo> links)
        {
            var result = new List<ParsedChar>(text.Length);
            var sizes = new Stack<float>();
            float scale = 1f;
            bool noParse = false;
            int openLink = -1;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (rich && ch == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    if (close > i + 1)
                    {
                        string tag = text.Substring(i + 1, close - i - 1);
                        bool closing = tag.StartsWith("/");
                        string body = closing ? tag.Substring(1) : tag;
                        int cut = body.IndexOfAny(new[] { '=', ' ' });
                        string name = (cut >= 0 ? body.Substring(0, cut) : body).Trim().ToLowerInvariant();
                        string value = cut >= 0 && body[cut] == '=' ? body.Substring(cut + 1).Trim().Trim('"', '\'') : null;
                        if (name.StartsWith("#")) name = "color";
                        bool known = KnownTags.Contains(name);
                        if (noParse && !(closing && name == "noparse")) known = false;
                        if (known)
                        {
                            switch (name)
                            {
                                case "noparse":
                                    noParse = !closing;
                                    break;
                                case "br":
                                    result.Add(new ParsedChar { Character = '\n', Index = i, Scale = scale });
                                    break;
                                case "sprite":
                                    if (!closing) result.Add(new ParsedChar { Character = '\uE000', Index = i, Scale = scale, Sprite = true });
                                    break;
                                case "size":
                                    if (closing) scale = sizes.Count > 0 ? sizes.Pop() : 1f;
                                    else { sizes.Push(scale); scale = SizeScale(value, fontSize, scale); }
                                    break;
                                case "link":
                                case "a":
                                    if (openLink >= 0)
                                    {
                                        var done = links[openLink];
                                        done.linkTextLength = result.Count - done.linkTextfirstCharacterIndex;
                                        links[openLink] = done;
                                        openLink = -1;
                                    }
                                    if (!closing)
                                    {
                                        links.Add(new TMP_LinkInfo { linkID = value ?? "", linkTextfirstCharacterIndex = result.Count });
                                        openLink = links.Count - 1;
                                    }
                                    break;
                            }
                            i = close;
                            continue;
                        }
                    }
                }
                result.Add(new ParsedChar { Character = ch, Index = i, Scale = scale });
            }
            if (openLink >= 0)
            {
                var last = links[openLink];
                last.linkTextLength = result.Count - last.linkTextfirstCharacterIndex;
                links[openLink] = last;
            }
            return result;
        }

        /// <summary>&lt;size=V&gt;: "80%" and "1.5em" are relative, "+4"/"-4" offset the size, a bare number or "px" is absolute.</summary>
        private static float SizeScale(string value, float fontSize, float current)
        {
            if (string.IsNullOrEmpty(value) || fontSize <= 0f) return current;
            string v = value.Trim().ToLowerInvariant();
            float Num(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN;
            float result;
            if (v.EndsWith("%")) result = Num(v.TrimEnd('%')) / 100f;
            else if (v.EndsWith("em")) result = Num(v.Substring(0, v.Length - 2));
            else if (v.StartsWith("+") || v.StartsWith("-")) result = (fontSize * current + Num(v)) / fontSize;
            else result = Num(v.EndsWith("px") ? v.Substring(0, v.Length - 2) : v) / fontSize;
            return float.IsNaN(result) || result < 0f ? current : result;
        }
    }
}
