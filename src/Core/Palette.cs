/*
 * Holds the editor's colours, each built once from a 24-bit hex value through Hex or T and kept in
 * static fields. Element kinds get a Triple, and the nested tables reuse some of those triples, so
 * changing a triple also changes what refers to it. GetTriple maps an element type to its triple.
 * WcagTextColor picks light or dark text for a background from its relative luminance.
 */
using MiroRo.Data;
using UnityEngine;

namespace MiroRo.Core
{
    /// <summary>
    /// The editor's colour table. Every view takes its colours from here so that one change
    /// recolours the whole editor. Element kinds each get a <see cref="Triple"/>: the standard
    /// colour, a darker shadow for edges and pressed states, and a lighter highlight.
    /// </summary>
    public static class Palette
    {
        /// <summary>One hue in three strengths.</summary>
        public sealed class Triple
        {
            public readonly Color Standard;
            public readonly Color Shadow;
            public readonly Color Highlight;

            public Triple(Color standard, Color shadow, Color highlight)
            {
                Standard = standard;
                Shadow = shadow;
                Highlight = highlight;
            }
        }

        /// <summary>
        /// Bits 16–23 become red, 8–15 green and 0–7 blue, each divided by 255, and alpha is always
        /// 1; for example 0xF2A541 gives about (0.949, 0.647, 0.255). Anything above bit 23 is
        /// masked away.
        /// </summary>
        static Color Hex(uint rgb) => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
        /// <summary>
        /// Arguments go in the same order as the Triple constructor: standard, shadow, highlight.
        /// </summary>
        static Triple T(uint standard, uint shadow, uint highlight) => new Triple(Hex(standard), Hex(shadow), Hex(highlight));

        // Neutrals.
        public static readonly Color OffWhite = Hex(0xF4F1EA);
        public static readonly Color OffBlack = Hex(0x1E1D22);
        public static readonly Color TrueWhite = Color.white;
        public static readonly Color TrueBlack = Color.black;
        /// <summary>
        /// Unlike every Hex colour, this one has zero alpha.
        /// </summary>
        public static readonly Color Transparent = new Color(0f, 0f, 0f, 0f);
        public static readonly Color DimTextOnDark = Hex(0x9C9AA3);
        public static readonly Color InputFieldBg = Hex(0x2A2930);
        public static readonly Color SceneLight = Hex(0xFFF6E8);
        public static readonly Color WarmTan = Hex(0xC8A27A);
        public static readonly Color CardFaceLight = Hex(0xFAF7F0);
        public static readonly Color BubbleEdge = Hex(0x3A3840);
        /// <summary>
        /// White at 12% alpha, so it lightens whatever lies under it instead of hiding it.
        /// </summary>
        public static readonly Color BlackboardDropFill = new Color(1f, 1f, 1f, 0.12f);

        // Accents.
        public static readonly Color GlowMagenta = Hex(0xE040C8);
        public static readonly Color HighlightTint = Hex(0xFFF3B0);
        public static readonly Color PressedTint = Hex(0xC9C6BE);
        public static readonly Color RouteHighlight = Hex(0xFFC43D);
        public static readonly Color SeedFallback = Hex(0x8A8F98);
        public static readonly Color SpellDoubt = Hex(0xE5484D);
        public static readonly Color VoiceSelected = Hex(0x3DBE8B);

        // Element kinds and editor surfaces.
        public static readonly Triple Frame = T(0x5B8DEF, 0x3A66C4, 0x9DBBF7);
        public static readonly Triple Dialogue = T(0xF2A541, 0xC47D1C, 0xF8CB8A);
        public static readonly Triple Description = T(0x9AA5B1, 0x6E7884, 0xC7CED6);
        public static readonly Triple Sound = T(0x2FB8AC, 0x1D8A80, 0x7FD8D0);
        public static readonly Triple Action = T(0xB57EDC, 0x8A55B3, 0xD6B5EE);
        public static readonly Triple Turn = T(0x7C8B3A, 0x596526, 0xB4C075);
        public static readonly Triple Beginning = T(0x3DBE5B, 0x279241, 0x8CDD9E);
        public static readonly Triple EndOfChapter = T(0xD9534F, 0xA63A36, 0xEC9995);
        public static readonly Triple Homecoming = T(0x4AA3DF, 0x2F7CB0, 0x94C9EE);
        public static readonly Triple Choice = T(0xE86FA1, 0xBA4878, 0xF3AECB);
        public static readonly Triple Evaluate = T(0x8E7CC3, 0x66579B, 0xC1B6E2);
        public static readonly Triple Risk = T(0xE8743B, 0xB75220, 0xF3B08E);
        public static readonly Triple Sheet = T(0xD8CFC0, 0xAA9F8C, 0xEDE7DD);
        public static readonly Triple Chapter = T(0x6C7A89, 0x4B5661, 0xA6B1BC);
        public static readonly Triple Surface = T(0x2E2D34, 0x1F1E24, 0x45444D);
        public static readonly Triple Selection = T(0x4C9AFF, 0x2C72D6, 0x9CC7FF);
        public static readonly Triple Error = T(0xE5484D, 0xB3292E, 0xF29A9D);
        public static readonly Triple Warning = T(0xF5A524, 0xC27D0E, 0xF9CD80);
        public static readonly Triple Success = T(0x30A46C, 0x1F7A4E, 0x86D1AB);
        public static readonly Triple Parchment = T(0xF1E6CF, 0xCDBB97, 0xFBF5E8);

        /// <summary>The Writer view's blackboard: a dark slate with chalk inks.</summary>
        public static class Blackboard
        {
            public static readonly Color Background = Hex(0x2B3A33);
            public static readonly Color Ink = Hex(0xEDEBE4);
            /// <summary>
            /// These inks are read from the element triples, so recolouring Choice, Evaluate or
            /// Risk also changes the blackboard's chalk.
            /// </summary>
            public static readonly Color ChoiceInk = Choice.Highlight;
            public static readonly Color EvaluateInk = Evaluate.Highlight;
            public static readonly Color RiskInk = Risk.Highlight;
        }

        /// <summary>The manager panels' skin.</summary>
        public static class ManagerSkin
        {
            public static readonly Color HeaderText = Hex(0xF4F1EA);
            /// <summary>
            /// Follows Error.Standard, so the delete colour changes with the error colour.
            /// </summary>
            public static readonly Color Delete = Error.Standard;
        }

        /// <summary>Dimming layers behind modals.</summary>
        public static class Scrim
        {
            public static readonly Color Heavy = new Color(0f, 0f, 0f, 0.75f);
        }

        public static class Characters
        {
            /// <summary>The colour of a speaker with no character colour.</summary>
            public static readonly Color Neutral = Hex(0xB8B4AC);
        }

        /// <summary>The layout maker's brush swatches, by name.</summary>
        public static class Brush
        {
            /// <summary>
            /// Pairs of display name and colour. Some values repeat other fields: Black equals
            /// OffBlack, Red equals Error.Standard and SpellDoubt, and Green equals
            /// Success.Standard.
            /// </summary>
            public static readonly (string name, Color color)[] All =
            {
                ("Black", Hex(0x1E1D22)),
                ("White", Hex(0xFFFFFF)),
                ("Red", Hex(0xE5484D)),
                ("Orange", Hex(0xF76B15)),
                ("Yellow", Hex(0xFFC53D)),
                ("Green", Hex(0x30A46C)),
                ("Teal", Hex(0x12A594)),
                ("Blue", Hex(0x0090FF)),
                ("Indigo", Hex(0x3E63DD)),
                ("Purple", Hex(0x8E4EC6)),
                ("Pink", Hex(0xD6409F)),
                ("Brown", Hex(0xA18072)),
            };
        }

        /// <summary>
        /// Each case kind falls through to its parent's triple, so a ChoiceCase is coloured like
        /// its Choice. Any type not listed gets Surface.
        /// </summary>
        public static Triple GetTriple(ElementType type)
        {
            switch (type)
            {
                case ElementType.Frame: return Frame;
                case ElementType.Dialogue: return Dialogue;
                case ElementType.Description: return Description;
                case ElementType.Sound: return Sound;
                case ElementType.Action: return Action;
                case ElementType.Turn: return Turn;
                case ElementType.Beginning: return Beginning;
                case ElementType.EndOfChapter: return EndOfChapter;
                case ElementType.Homecoming: return Homecoming;
                case ElementType.Choice:
                case ElementType.ChoiceCase: return Choice;
                case ElementType.Evaluate:
                case ElementType.EvaluateCase: return Evaluate;
                case ElementType.Risk:
                case ElementType.RiskCase: return Risk;
                default: return Surface;
            }
        }

        public static Color GetElementColor(ElementType type) => GetTriple(type).Standard;

        /// <summary>
        /// Replaces the alpha rather than multiplying it, so a colour with alpha 0.5 passed with
        /// 0.5 stays at 0.5.
        /// </summary>
        public static Color WithAlpha(Color c, float alpha) => new Color(c.r, c.g, c.b, alpha);

        public static Color WhiteAlpha(float alpha) => new Color(1f, 1f, 1f, alpha);

        /// <summary>
        /// Black or white text, whichever has the higher WCAG contrast ratio against
        /// <paramref name="background"/>.
        /// </summary>
        public static Color WcagTextColor(Color background)
        {
            // The contrast ratio is (lighter + 0.05) / (darker + 0.05), with white's luminance
            // taken as 1 and black's as 0. Example: a mid grey of 0.5 per channel gives L ≈ 0.214,
            // so white scores 1.05 / 0.264 ≈ 3.98 and black scores 0.264 / 0.05 ≈ 5.28, and black
            // wins. The two scores meet near L ≈ 0.179.
            float l = RelativeLuminance(background);
            float contrastWhite = 1.05f / (l + 0.05f);
            float contrastBlack = (l + 0.05f) / 0.05f;
            // A tie goes to dark text. The ratios are worked out against pure black and white, but
            // OffBlack and OffWhite are what is returned.
            return contrastBlack >= contrastWhite ? OffBlack : OffWhite;
        }

        static float RelativeLuminance(Color c)
        {
            // The luminance weights favour green most and ignore alpha, so a transparent colour is
            // judged as if it were opaque.
            return 0.2126f * Linear(c.r) + 0.7152f * Linear(c.g) + 0.0722f * Linear(c.b);
        }

        static float Linear(float channel)
        {
            // Turns the sRGB channel into linear light. Values at or below 0.03928 use the
            // straight division, and higher values use the 2.4 power curve.
            return channel <= 0.03928f ? channel / 12.92f : Mathf.Pow((channel + 0.055f) / 1.055f, 2.4f);
        }
    }
}
