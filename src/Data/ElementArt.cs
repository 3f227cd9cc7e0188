/*
 * Locates exported PNG art for Dialogue bubbles and Sound elements, and derives the names that art
 * is matched by. Name builds a readable name from the element's data and StableKey normalizes it.
 * ResolveUri then searches {AssetsPath}/images/art/{chapter}/{kind folder} in the
 * selected-language, default-language and language-neutral folders, returning the first file whose
 * normalized stem equals the key. ResolvePath and Has are thin wrappers over ResolveUri.
 * UniqueNickname and SoundSeedName help produce the stencil names that Sound art is matched by.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MiroRo.Core;
using MiroRo.Data.Banks;
using UnityEngine;

namespace MiroRo.Data
{
    public static class ElementArt
    {
        /// <summary>
        /// Maximum UTF-8 byte length of a name from Name, enforced by TruncateUtf8.
        /// </summary>
        private const int NameByteBudget = 200;

        /// <summary>
        /// Gives the subfolder under a chapter's art directory for each kind. Any other kind gets
        /// "", which makes ResolveUri return "" before touching the disk.
        /// </summary>
        public static string FolderName(ArtKind kind)
        {
            switch (kind)
            {
                case ArtKind.DialogueBubble: return "Dialogue Bubbles";
                case ArtKind.Sound:          return "Sounds";
                default:                     return "";
            }
        }

        /// <summary>
        /// Dialogues get their readable voice-file name, Sounds their stencil name; 200 bytes max, no file I/O.
        /// </summary>
        public static string Name(ArtKind kind, string elementId)
        {
            if (string.IsNullOrEmpty(elementId)) return "";

            switch (kind)
            {
                case ArtKind.DialogueBubble:
                    var card = BankManager.Instance?.Dialogues?.Get(elementId);
                    string sourceLanguage = StoryRegistry.Instance?.SourceLanguage;
                    // A Dialogue name needs both the card and a registry source language; if
                    // either is missing, the result is "".
                    if (card == null || string.IsNullOrEmpty(sourceLanguage)) return "";
                    return TruncateUtf8(VoiceFileResolver.BuildReadableName(sourceLanguage, card), NameByteBudget);

                case ArtKind.Sound:
                    var elem = BankManager.Instance?.ElementPositions?.Get(elementId);
                    // Sound names come from the element's trimmed stencil name, not from the Sound
                    // bank row.
                    return TruncateUtf8(elem?.stencil_name?.Trim() ?? "", NameByteBudget);
                
                default:
                    return "";
            }
        }

        /// <summary>
        /// Normalised nickname key for cross-referencing art against its data bank. Derived from Name().
        /// </summary>
        public static string StableKey(ArtKind kind, string elementId)
        {
            return VoiceFileResolver.NormalizeStem(Name(kind, elementId));
        }
        
        /// <summary>Resolves an element's art to an assets-relative URI, or "" when nothing has been exported.</summary>
        public static string ResolveUri(ArtKind kind, string canonicalLang, string elementId)
        {
            // Runs the same lookup as the overload below and discards the found language folder.
            return ResolveUri(kind, canonicalLang, elementId, out _);
        }

        /// <summary>
        /// Resolves an element's art to an assets-relative URI.
        /// Layout: {chapter}/{FolderName(kind)}/{lang}/{file}.png
        /// </summary>
        public static string ResolveUri(ArtKind kind, string canonicalLang, string elementId, out string languageFolder)
        {
            // languageFolder stays "" on every failure path and is set only when a file is found.
            // A hit in the language-neutral folder also reports "".
            languageFolder = "";

            BankManager bm = BankManager.Instance;
            if (bm == null || string.IsNullOrEmpty(bm.AssetsPath)) return "";

            string key = StableKey(kind, elementId);
            if (string.IsNullOrEmpty(key)) return "";

            string kindFolder = FolderName(kind);
            if (string.IsNullOrEmpty(kindFolder)) return "";

            // The chapter comes from the owning Dialogue or Sound row and defaults to "ch_1". It
            // is used both in the disk path and in the returned URI.
            string chapter = ChapterFolder(kind, elementId);
            string kindRoot = Path.Combine(bm.AssetsPath, "images", "art", chapter, kindFolder);
            if (!Directory.Exists(kindRoot)) return "";

            // Folders are tried in order: selected language, default language, then the kind
            // folder itself. The first match wins even if a later folder also has a file.
            foreach (string lang in SearchFolders(canonicalLang))
            {
                string folder = string.IsNullOrEmpty(lang) ? kindRoot : Path.Combine(kindRoot, lang);
                if (!Directory.Exists(folder)) continue;

                string file = FindByKey(folder, key);
                if (file == null) continue;

                languageFolder = lang;

                // Forward slashes always.
                string langSeg = string.IsNullOrEmpty(lang) ? "" : lang + "/";
                // The URI omits the AssetsPath/images/art prefix, e.g. "ch_1/Sounds/rain.png" for
                // a neutral-folder hit, or with a language segment before the file name.
                return $"{chapter}/{kindFolder}/{langSeg}{Path.GetFileName(file)}";
            }

            return "";
        }

        /// <summary>Resolves an element's art straight to an absolute file path, or "" when nothing is exported.</summary>
        public static string ResolvePath(ArtKind kind, string canonicalLang, string elementId)
        {
            string uri = ResolveUri(kind, canonicalLang, elementId);
            if (string.IsNullOrEmpty(uri)) return "";
            // An empty URI returns "" at once. Otherwise BankManager.ResolveImagePath turns the
            // URI into the absolute path.
            return BankManager.Instance?.ResolveImagePath(uri) ?? "";
        }

        /// <summary>True when the element has art in the selected language, with fallback.</summary>
        public static bool Has(ArtKind kind, string canonicalLang, string elementId)
        {
            return !string.IsNullOrEmpty(ResolveUri(kind, canonicalLang, elementId));
        }

        /// <summary>
        /// Makes 'wanted' unique among the stencil names of other elements of the same type.
        /// </summary>
        public static string UniqueNickname(ArtKind kind, string wanted, string excludeElementId)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            // Without a registry, or with an empty request, the wanted name is returned unchanged.
            if (reg == null || string.IsNullOrEmpty(wanted)) return wanted;

            // Only elements of the owning type compete: Sound checks Sound elements, and every
            // other kind checks Dialogue elements. The excluded id keeps that element's own
            // current name out of the taken list.
            ElementType type = OwnerType(kind);
            var taken = new List<string>();
            foreach (Element e in reg.GetAllElements())
            {
                if (e.id == excludeElementId) continue;
                if (e.elementType != type) continue;
                if (string.IsNullOrEmpty(e.stencilName)) continue;
                taken.Add(e.stencilName);
            }

            return NameUniquifier.EnsureUnique(wanted, taken);
        }

        private static ElementType OwnerType(ArtKind kind) =>
            kind == ArtKind.Sound ? ElementType.Sound : ElementType.Dialogue;

        /// <summary>Seed name for a brand-new Sound element before the author renames it.</summary>
        public static string SoundSeedName(string audioId)
        {
            // Falls back in order: "Sound" for a blank id, then the audio entry's trimmed
            // description, then the id with its first letter uppercased, e.g. "rain_loop" becomes
            // "Rain_loop".
            if (string.IsNullOrWhiteSpace(audioId)) return "Sound";

            string desc = BankManager.Instance?.AudioManager?.Get(audioId)?.description;
            if (!string.IsNullOrWhiteSpace(desc)) return desc.Trim();

            return char.ToUpperInvariant(audioId[0]) + audioId.Substring(1);
        }

        /// <summary>Removes a single leading bracketed route letter, e.g. "[d] ", before comparison.</summary>
        public static string StripRouteLetter(string stem)
        {
            // Example: "[d] Hello" becomes "Hello". A stem without a leading '[', or without any
            // ']', is returned unchanged.
            if (string.IsNullOrEmpty(stem) || stem[0] != '[') return stem;
            int close = stem.IndexOf(']');
            return close < 0 ? stem : stem.Substring(close + 1).TrimStart();
        }

        private static IEnumerable<string> SearchFolders(string canonicalLang)
        {
            // Both names pass through LanguageCodes.FilenameForm so they can match folder names on
            // disk. The fallback is skipped when it equals the selected name, and the empty
            // neutral-folder entry always comes last.
            string selected = LanguageCodes.FilenameForm(canonicalLang ?? "");
            string fallback = LanguageCodes.FilenameForm(DefaultLanguage() ?? "");

            if (!string.IsNullOrEmpty(selected)) yield return selected;
            if (!string.IsNullOrEmpty(fallback) && fallback != selected) yield return fallback;

            yield return ""; // language-neutral folder
        }

        private static string DefaultLanguage()
        {
            // Takes the first chapter config's default_language, else the registry's source
            // language. The result may be null, which SearchFolders treats as empty.
            var cfg = BankManager.Instance?.ChapterConfig?.GetAll()?.FirstOrDefault();
            if (cfg != null && !string.IsNullOrEmpty(cfg.default_language)) return cfg.default_language;
            return StoryRegistry.Instance?.SourceLanguage;
        }

        /// <summary>Chapter folder for the element's owning data row.</summary>
        private static string ChapterFolder(ArtKind kind, string elementId)
        {
            BankManager bm = BankManager.Instance;
            string chapter = null;

            switch (kind)
            {
                case ArtKind.DialogueBubble: chapter = bm?.Dialogues?.Get(elementId)?.chapter; break;
                case ArtKind.Sound:          chapter = bm?.Sounds?.Get(elementId)?.chapter; break;
            }

            if (!string.IsNullOrEmpty(chapter)) return chapter;
            return "ch_1";
        }

        /// <summary>First file whose normalised stem matches, '[x] ' route prefix stripped and '(ss)' variants excluded. Linear scan.</summary>
        private static string FindByKey(string dir, string normalizedKey)
        {
            // Files come in filesystem enumeration order, so "first" depends on that order when
            // several stems normalize alike. Stems starting with "(ss)" are never matched.
            foreach (string path in Directory.EnumerateFiles(dir, "*.png"))
            {
                string stem = Path.GetFileNameWithoutExtension(path);
                if (stem.StartsWith("(ss)", StringComparison.Ordinal)) continue;
                if (VoiceFileResolver.NormalizeStem(StripRouteLetter(stem)) == normalizedKey) return path;
            }
            return null;
        }
        
        private static string TruncateUtf8(string s, int maxBytes)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            // Strings already within the budget are returned untouched, trailing spaces included.
            // Only cut strings are trimmed at the end.
            if (Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;

            char[] chars = s.ToCharArray();
            int bytes = 0;
            for (int i = 0; i < chars.Length; i++)
            {
                // A high surrogate and its partner are measured together so a pair is never split.
                // Example with a 200-byte budget: 198 ASCII characters followed by a 3-byte
                // character reach 201 bytes, so the result is the first 198 characters; a 2-byte
                // character there would have fit exactly.
                int charLen = char.IsHighSurrogate(chars[i]) && i + 1 < chars.Length ? 2 : 1;
                int charBytes = Encoding.UTF8.GetByteCount(chars, i, charLen);
                if (bytes + charBytes > maxBytes) return s.Substring(0, i).TrimEnd();
                bytes += charBytes;
                // Advances past the low surrogate when a pair was measured.
                i += charLen - 1;
            }
            return s;
        }
    }
}
