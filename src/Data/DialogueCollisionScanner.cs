/*
 * Detects Dialogue cards in one chapter whose speaker and line match after normalization, and
 * keeps a differentiator on each card so matching cards can be told apart. FindCollisions is the
 * core lookup: it reads the card's row from a language bank, normalizes character and text, and
 * returns the matching active peers. CollidesWithPeers, AutoAssignDifferentiator and the quiz
 * conditions all build on it. CheckAndResolve handles one card: it clears a stale differentiator,
 * keeps a unique one, or asks the author through a quiz, with auto-numbering as the fallback.
 * AutoResolvePreExistingCollisions sweeps every chapter without prompting, and every change goes
 * through Dialogues.Update followed by SaveDirty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using MiroRo.Data.Banks;
using MiroRo.UI.Quiz;

namespace MiroRo.Data
{
    /// <summary>
    /// Two Dialogue cards in the same chapter that share (character, text) collide.
    /// When that happens the author gets a DIFFERENTIATE quiz to tell them apart.
    /// </summary>
    public static class DialogueCollisionScanner
    {
        /// <summary>
        /// Matches any single character outside ASCII letters, digits and the plain space.
        /// HasInvalidChars uses it, and StripInvalidChars applies the same set by hand.
        /// </summary>
        private static readonly Regex InvalidCharsPattern = new Regex(@"[^A-Za-z0-9 ]");

        public const int MaxLength = 20;

        /// <summary>
        /// Builds the comparison form used for collision matching. It decomposes with FormD, then
        /// keeps only ASCII letters (lowercased) and digits, dropping accents, spaces and
        /// punctuation. Example: "Café, Bob!" yields "cafebob". Null or empty input gives "".
        /// </summary>
        public static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string f = s.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(f.Length);
            for (int i = 0; i < f.Length; i++)
            {
                char c = f[i];
                // Uppercase ASCII is shifted by 32 to its lowercase code. Every other character is
                // dropped, including the combining marks that FormD split off.
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
                else if (c >= 'A' && c <= 'Z') sb.Append((char)(c + 32));
            }
            return sb.ToString();
        }

        public static bool HasInvalidChars(string s) =>
            !string.IsNullOrEmpty(s) && InvalidCharsPattern.IsMatch(s);

        /// <summary>
        /// Keeps ASCII letters, digits and spaces in their original case and order. Unlike
        /// Normalize, it neither decomposes accents nor lowercases, so "Café 2" becomes "Caf 2".
        /// </summary>
        public static string StripInvalidChars(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                    (c >= '0' && c <= '9') || c == ' ') sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// O(n) scan over the active dialogues of the same chapter.
        /// </summary>
        public static List<string> FindCollisions(string dialogueId)
        {
            // The result holds the ids of other active dialogues in the same chapter whose
            // normalized character and text both equal this card's. On any missing input it is
            // empty, never null.
            var result = new List<string>();
            if (string.IsNullOrEmpty(dialogueId) || BankManager.Instance?.Dialogues == null) return result;

            DialogueData self = BankManager.Instance.Dialogues.Get(dialogueId);
            if (self == null || string.IsNullOrEmpty(self.text_id)) return result;

            // Picks the language: the registry's source language when a StoryRegistry exists, else
            // the first supported language, else "english". CheckAndResolve repeats this chain so
            // its prompt text comes from the same bank.
            string canon = StoryRegistry.Instance != null ? StoryRegistry.Instance.SourceLanguage
                                                         : BankManager.Instance.SupportedLanguages.Count > 0 ? BankManager.Instance.SupportedLanguages[0] : "english";

            var bank = BankManager.Instance.GetLanguageBank(canon);
            if (bank == null) return result;

            LanguageBankData myRow = bank.Get(self.text_id);
            if (myRow == null) return result;
            string myChar = Normalize(myRow.character);
            string myText = Normalize(myRow.text);
            // A row whose character and text both normalize to empty matches nothing, so lines of
            // punctuation alone never count as collisions.
            if (string.IsNullOrEmpty(myChar) && string.IsNullOrEmpty(myText)) return result;

            foreach (DialogueData other in BankManager.Instance.Dialogues.GetActive())
            {
                // Skips the card itself by id. The card need not be active for its peers to be
                // found.
                if (other.id == dialogueId) continue;
                if (other.chapter != self.chapter) continue;
                if (string.IsNullOrEmpty(other.text_id)) continue;
                var row = bank.Get(other.text_id);
                if (row == null) continue;
                if (Normalize(row.character) != myChar) continue;
                if (Normalize(row.text) != myText) continue;
                result.Add(other.id);
            }
            return result;
        }

        /// <summary>
        /// Checks a candidate against the differentiators of the card's current collision peers,
        /// ignoring case and surrounding whitespace. Example: " Loud " and a peer's "loud" both
        /// become "loud" and collide. A blank candidate never collides.
        /// </summary>
        public static bool CollidesWithPeers(string dialogueId, string candidate)
        {
            if (string.IsNullOrEmpty(candidate)) return false;
            string cand = candidate.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(cand)) return false;

            foreach (string peerId in FindCollisions(dialogueId))
            {
                DialogueData peer = BankManager.Instance.Dialogues.Get(peerId);
                if (peer == null) continue;
                string peerDiff = (peer.differentiator ?? "").Trim().ToLowerInvariant();
                if (peerDiff == cand) return true;
            }
            return false;
        }

        /// <summary>
        /// Smallest positive integer not already used as a peer differentiator.
        /// O(k) in the collision set.
        /// </summary>
        public static string AutoAssignDifferentiator(string dialogueId)
        {
            // Returns "" when the card has no peers, so callers can assign the result without a
            // separate collision check.
            var peerIds = FindCollisions(dialogueId);
            if (peerIds.Count == 0) return "";
            HashSet<int> taken = new HashSet<int>();
            foreach (string peerId in peerIds)
            {
                DialogueData peer = BankManager.Instance.Dialogues.Get(peerId);
                if (peer == null) continue;
                string pd = peer.differentiator ?? "";
                // A blank peer differentiator counts as holding 1, so a group's first card, which
                // the load-time sweep leaves blank, implicitly owns number 1. Example: peers with
                // "", "2" and "loud" give taken {1, 2} and the result "3". Non-numeric values such
                // as "loud", and numbers below 1, reserve nothing.
                if (string.IsNullOrWhiteSpace(pd)) { taken.Add(1); continue; }
                if (int.TryParse(pd.Trim(), out int parsed) && parsed >= 1) taken.Add(parsed);
            }
            // Scans upward for the first free number. The "1" fallback applies only if all of 1 to
            // 9999 are taken.
            for (int n = 1; n < 10000; n++) if (!taken.Contains(n)) return n.ToString();
            return "1";
        }

        /// <summary>
        /// If a collision persists and the differentiator is blank or colliding, open a DIFFERENTIATE quiz.
        /// Without a QuizRunner the differentiator is auto-assigned silently.
        /// </summary>
        public static void CheckAndResolve(string dialogueId)
        {
            if (string.IsNullOrEmpty(dialogueId) || BankManager.Instance?.Dialogues == null) return;
            DialogueData data = BankManager.Instance.Dialogues.Get(dialogueId);
            if (data == null) return;

            var collisions = FindCollisions(dialogueId);
            // With no peers left, any leftover differentiator is cleared. The save happens only
            // when something actually changed.
            if (collisions.Count == 0)
            {
                if (!string.IsNullOrEmpty(data.differentiator))
                {
                    data.differentiator = "";
                    BankManager.Instance.Dialogues.Update(data);
                    BankManager.Instance.SaveDirty();
                }
                return;
            }

            // Already set, valid, and collides with no one -> nothing to do
            if (!string.IsNullOrEmpty(data.differentiator) && !CollidesWithPeers(dialogueId, data.differentiator))
                return;

            // Reads the raw, un-normalized character and text only to word the quiz prompt. A
            // missing bank or row leaves both as empty strings.
            string canon = StoryRegistry.Instance != null ? StoryRegistry.Instance.SourceLanguage
                                                         : BankManager.Instance.SupportedLanguages.Count > 0 ? BankManager.Instance.SupportedLanguages[0] : "english";
            LanguageBankData myRow = BankManager.Instance.GetLanguageBank(canon)?.Get(data.text_id);
            string myChar = myRow?.character ?? "";
            string myText = myRow?.text ?? "";

            // Without a QuizRunner the card still gets a free number, so the collision is not left
            // open here.
            if (QuizRunner.Instance == null)
            {
                data.differentiator = AutoAssignDifferentiator(dialogueId);
                BankManager.Instance.Dialogues.Update(data);
                BankManager.Instance.SaveDirty();
                Debug.Log("[DialogueCollisionScanner] no QuizRunner — auto-assigned silently");
                return;
            }

            OpenDifferentiatorQuiz(dialogueId, myChar, myText);
        }

        /// <summary>
        /// Builds a three-step text quiz and hands it to QuizRunner. Steps 2 and 3 appear only
        /// while the previous answer, after stripping, still matches a peer's differentiator. Both
        /// confirm and cancel end in FinalizeDifferentiator, so the card leaves the quiz with a
        /// differentiator whenever it still exists.
        /// </summary>
        private static void OpenDifferentiatorQuiz(string dialogueId, string character, string text)
        {
            var def = new QuizDefinition
            {
                Title = "DIFFERENTIATE",
                AccentColor = Core.Palette.GetElementColor(ElementType.Dialogue),
                FillColor = Core.Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "differentiator_1",
                        Prompt = $"{character} already says '{text}' in this chapter. What's different about this one?",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                    },
                    new QuizStep
                    {
                        Id = "differentiator_2",
                        Prompt = "Be more specific.",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput  = true,
                        Condition = answers => StillCollides(dialogueId, answers, "differentiator_1"),
                    },
                    new QuizStep
                    {
                        Id = "differentiator_3",
                        Prompt = "That differentiator already exists for this dialogue! Make it UNIQUE!",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput  = true,
                        Condition = answers => StillCollides(dialogueId, answers, "differentiator_2"),
                    },
                },
            };

            QuizRunner.Instance.Run(def,
                onConfirm: answers =>
                {
                    // Fetches the card again by id because the quiz completes later. If the card
                    // was removed in the meantime, nothing is written.
                    var data = BankManager.Instance?.Dialogues?.Get(dialogueId);
                    if (data == null) return;

                    // Deepest step answered last, so its value wins when multiple were shown
                    string raw = answers.TryGetValue("differentiator_3", out var f3) ? f3 :
                                 answers.TryGetValue("differentiator_2", out var f2) ? f2 :
                                 answers.TryGetValue("differentiator_1", out var f1) ? f1 :
                                 "";
					raw = raw ?? "";
                    // Strips the answer to letters, digits and spaces before storing, so "angry!!"
                    // is saved as "angry". An answer that strips to blank or matches a peer falls
                    // back to an auto-assigned number.
                    string value = StripInvalidChars(raw).Trim();
                    if (string.IsNullOrWhiteSpace(value) || CollidesWithPeers(dialogueId, value))
                        FinalizeDifferentiator(data, AutoAssignDifferentiator(dialogueId));
                    else
                        FinalizeDifferentiator(data, value);
                },
                onCancel: () =>
                {
                    var data = BankManager.Instance?.Dialogues?.Get(dialogueId);
                    if (data == null) return;
                    // Cancelling still assigns a number, so the collision does not stay
                    // unresolved.
                    FinalizeDifferentiator(data, AutoAssignDifferentiator(dialogueId));
                },
                kind: QuizKind.Differentiate,
                elementId: dialogueId);
        }

        /// <summary>
        /// Serves as the condition for a follow-up step. It is true only when the named earlier
        /// step has an answer that strips to non-blank text and that text collides; a missing or
        /// blank earlier answer hides the follow-up.
        /// </summary>
        private static bool StillCollides(string dialogueId, Dictionary<string, string> answers, string priorStepId)
        {
            if (!answers.TryGetValue(priorStepId, out var raw)) return false;
            string v = StripInvalidChars(raw ?? "").Trim();
            if (string.IsNullOrWhiteSpace(v)) return false;
            return CollidesWithPeers(dialogueId, v);
        }

        /// <summary>
        /// Writes the value, pushes the row back to the Dialogues bank and saves. Every quiz
        /// outcome ends here.
        /// </summary>
        private static void FinalizeDifferentiator(DialogueData data, string value)
        {
            data.differentiator = value;
            BankManager.Instance.Dialogues.Update(data);
            BankManager.Instance.SaveDirty();
        }

        /// <summary>
        /// Any pre-existing peer after the first (by id) in its (character, text) group that has no
        /// valid differentiator gets one auto-assigned. The first peer of each group is left alone,
        /// and nothing here ever opens a quiz.
        /// </summary>
        public static void AutoResolvePreExistingCollisions()
        {
            // Any exception is logged as a warning and swallowed, so a failure in this sweep does
            // not propagate to the caller.
            try
            {
                var bm = BankManager.Instance;
                if (bm?.Dialogues == null || bm.ChapterConfig == null) return;

                int added = 0;
                var all = new List<DialogueData>(bm.Dialogues.GetActive());
                if (all.Count == 0) return;

                // Dialogues are grouped by chapter, with a null chapter grouped under "", because
                // collisions only count within one chapter.
                foreach (var group in System.Linq.Enumerable.GroupBy(all, d => d.chapter ?? ""))
                {
                    string chapter = group.Key;
                    // Each chapter is compared in its configured source language when that
                    // language is supported, otherwise in the first supported language, otherwise
                    // in "english".
                    string lang = bm.ChapterConfig.Get(chapter)?.source_language;
                    if (string.IsNullOrEmpty(lang) || !System.Linq.Enumerable.Contains(bm.SupportedLanguages, lang))
                        lang = bm.SupportedLanguages.Count > 0 ? bm.SupportedLanguages[0] : "english";
                    var langBank = bm.GetLanguageBank(lang);
                    if (langBank == null) continue;

                    var byContent = new Dictionary<string, List<DialogueData>>();
                    foreach (var d in group)
                    {
                        if (string.IsNullOrEmpty(d.text_id)) continue;
                        var row = langBank.Get(d.text_id);
                        if (row == null) continue;
                        string nc = Normalize(row.character);
                        string nt = Normalize(row.text);
                        if (string.IsNullOrEmpty(nc) && string.IsNullOrEmpty(nt)) continue;
                        // The control-character separator keeps character and text apart in the
                        // key. Without it, ("ab","c") and ("a","bc") would both join to "abc" and
                        // be grouped together.
                        string k = nc + "\x01" + nt;
                        if (!byContent.TryGetValue(k, out var lst)) byContent[k] = lst = new List<DialogueData>();
                        lst.Add(d);
                    }

                    foreach (var bucket in byContent.Values)
                    {
                        if (bucket.Count <= 1) continue;
                        // Ordinal id order makes the choice of the untouched first card the same
                        // on every run. The loop below starts at index 1, so that card is skipped.
                        bucket.Sort((a, b) => string.Compare(a.id, b.id, StringComparison.Ordinal));
                        for (int i = 1; i < bucket.Count; i++)
                        {
                            var d = bucket[i];
                            // A member keeps a differentiator that is already set and unique among
                            // its peers. Blank or clashing differentiators are replaced.
                            if (!string.IsNullOrEmpty(d.differentiator) && !CollidesWithPeers(d.id, d.differentiator)) continue;
                            string nd = AutoAssignDifferentiator(d.id);
                            if (string.IsNullOrEmpty(nd)) continue;
                            d.differentiator = nd;
                            bm.Dialogues.Update(d);
                            added++;
                        }
                    }
                }

                // Saving happens once after all chapters, and only if at least one differentiator
                // was assigned.
                if (added > 0)
                {
                    bm.SaveDirty();
                    Debug.Log($"[DialogueCollisionScanner] Auto-assigned {added} differentiator(s) on load.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DialogueCollisionScanner] AutoResolvePreExistingCollisions: {ex}");
            }
        }
    }
}
