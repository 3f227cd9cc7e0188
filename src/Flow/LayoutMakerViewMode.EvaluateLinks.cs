/*
 * Builds the rich-text header sentences that describe the active branch of an evaluate or random
 * fork, and handles clicks on the links inside them. Each builder wraps its editable parts in link
 * tags with ids such as "variable", "operator", "value", "outcome", "weight" or "modop". The
 * matching click handler resolves the same case from SelectedEntry and routes each id to a
 * variable picker, a quiz or a direct toggle. Each edit writes the record back to its bank and
 * then calls StoryRegistry.NotifyChanged. Quiz and picker callbacks fetch the record again by case
 * id instead of holding the one read when the dialog opened. KeyEventPhrase turns any element into
 * a short past-tense phrase for conditions that test key events.
 */
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Grid;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace MiroRo.Flow
{
    public partial class LayoutMakerViewMode : MonoBehaviour
    {
        /// <summary>Renders an element as a key-event phrase ("the reader chose...").
        /// Unknown elements fall back to a generic phrase so the UI never breaks.</summary>
        public static string KeyEventPhrase(string elementId)
        {
            string Snip(string s)
            {
                // Null or blank text becomes a lone ellipsis. Other text is trimmed and kept whole
                // up to 30 characters. A 40-character line is cut to its first 30 characters,
                // trailing spaces are trimmed, and "…" is appended.
                if (string.IsNullOrWhiteSpace(s)) return "…";
                s = s.Trim();
                return s.Length <= 30 ? s : s.Substring(0, 30).TrimEnd() + "…";
            }
            var story = StoryRegistry.Instance;
            var banks = BankManager.Instance;
            var el = story?.GetElement(elementId);
            // A missing registry, a missing element or a missing bank manager all give the same
            // fallback phrase instead of a null.
            if (el == null || banks == null) return Loc.T("a lost moment");

            switch (el.elementType)
            {
                case ElementType.Dialogue:
                {
                    var d = banks.Dialogues?.Get(elementId);
                    string lang = story.SelectedLanguage;
                    // The line lookup needs a dialogue record, a text id and a selected language.
                    // If any is missing, lb stays null and the phrase becomes "someone said "…"".
                    var lb = d != null && !string.IsNullOrEmpty(d.text_id) && !string.IsNullOrEmpty(lang)
                        ? banks.GetLanguageBank(lang)?.Get(d.text_id) : null;
                    string who = string.IsNullOrEmpty(lb?.character) ? Loc.T("someone") : lb.character;
                    return Loc.F("{0} said \"{1}\"", who, Snip(lb?.text));
                }
                case ElementType.Frame:
                {
                    var f = banks.Frames?.Get(elementId);
                    string lang = story.SelectedLanguage;
                    string text = f != null && !string.IsNullOrEmpty(f.text_id) && !string.IsNullOrEmpty(lang)
                        ? banks.GetLanguageBank(lang)?.Get(f.text_id)?.text : null;
                    // A frame with no text in the selected language falls back to the stencil name
                    // from its element position, so the phrase can still name it.
                    if (string.IsNullOrWhiteSpace(text))
                        text = banks.ElementPositions?.Get(elementId)?.stencil_name;
                    return Loc.F("\"{0}\" appeared", Snip(text));
                }
                case ElementType.Action:
                    // The action sentence is lowercased so it reads naturally inside quotes; a
                    // null sentence becomes "…" through Snip.
                    return Loc.F("\"{0}\" happened", Snip(CardManager.BuildActionSentence(el)?.ToLowerInvariant()));
                case ElementType.Sound:
                {
                    // A missing sound record passes an empty audio id to the audio lookup, and a
                    // missing description becomes "…".
                    var audio = banks.AudioManager?.Get(banks.Sounds?.Get(elementId)?.audio_id ?? "");
                    return Loc.F("\"{0}\" played", Snip(audio?.description));
                }
                case ElementType.ChoiceCase:
                    return Loc.F("the reader chose \"{0}\"", Snip(story.GetLocalizedText(elementId)));
                case ElementType.RiskCase:
                    return Loc.F("\"{0}\" came to pass", Snip(story.GetLocalizedText(elementId)));
                case ElementType.EvaluateCase:
                {
                    // Only the first condition that is active and does not itself test a key event
                    // names the road. If none qualifies, a generic sentence is returned.
                    var conds = banks.EvaluateConditions?.GetByParent(elementId);
                    if (conds != null)
                        foreach (var c in conds)
                            if (c.active && !c.key_event)
                                return Loc.F("the story took the \"{0}\" road", Snip(EvalConditionPlain(c)));
                    return Loc.T("the story took that road");
                }
                default:
                    return Loc.F("the story reached \"{0}\"", Snip(story.GetLocalizedText(elementId)));
            }
        }

        /// <summary>
        /// The header has a link to the tested variable, an operator link for numbers only, and a
        /// value link. OnEvaluateLinkClicked handles these link ids. Only the first valid condition
        /// gets links. Any further conditions are added as plain noparse text.
        /// </summary>
        string BuildEvaluateHeaderSentence(string forkId, int chosenGate)
        {
            string caseId = GetActiveEvaluateCaseId(forkId, chosenGate);
            // An empty case id means the fork has no outgoing branch to describe.
            if (string.IsNullOrEmpty(caseId)) return Loc.T("This evaluate has no branches yet.");
            var ec = BankManager.Instance?.EvaluateCases.Get(caseId);
            // An else case has no conditions of its own, so it gets a fixed sentence, and its
            // links are ignored when clicked.
            if (ec != null && ec.is_else)
                return Loc.T("If none of the others are true, the story continues this way.");

            var conds = BankManager.Instance?.EvaluateConditions.GetByParent(caseId);
            var valid = new List<EvaluateConditionData>();
            // A condition counts only when it is active and names a global. Inactive or
            // half-filled rows are left out of the sentence.
            if (conds != null) foreach (var c in conds)
                    if (c.active && !string.IsNullOrEmpty(c.global)) valid.Add(c);
            // With no valid condition, a placeholder variable link is shown. Clicking it opens the
            // picker, which can create the first condition for this case.
            if (valid.Count == 0)
                return Loc.F("If {0} meets a condition, the story continues this way.",
                             "<link=\"variable\"><u>" + Loc.T("a variable") + "</u></link>");

            EvaluateConditionData first = valid[0];
            // A key-event condition is shown as a phrase inside noparse tags with no links, so
            // none of its parts can be edited from the header.
            if (first.key_event)
                return Loc.F("If {0}, the story continues this way.",
                             "<noparse>" + KeyEventPhrase(first.global) + "</noparse>");

            // An unknown global is treated as a Number, and its id stands in for the missing
            // description.
            GlobalType type = BankManager.Instance?.Globals.Get(first.global)?.type ?? GlobalType.Number;
            string varName = BankManager.Instance?.Globals.Get(first.global)?.description ?? first.global;
            string varDesc = "<link=\"variable\"><u><noparse>" + varName + "</noparse></u></link>";
            string part;
            if (type == GlobalType.Switch)
            {
                // Only the exact string "true" reads as on. Any other value, including empty,
                // reads as off.
                string word = Loc.T(first.value == "true" ? "on" : "off");
                part = Loc.F("{0} is {1}", varDesc, "<link=\"value\"><u>" + word + "</u></link>");
            }
            else if (type == GlobalType.Word)
            {
                string word = string.IsNullOrEmpty(first.value) ? "…" : first.value;
                part = Loc.F("{0} is {1}", varDesc, "<link=\"value\"><u><noparse>" + word + "</noparse></u></link>");
            }
            else
            {
                string opDesc = "<link=\"operator\"><u>" + EvalOperatorPhrase(first.@operator) + "</u></link>";
                // When is_global is set, value holds another global's id and its description is
                // shown. Otherwise value is a literal, and "…" appears while it is empty.
                string rhs = first.is_global && !string.IsNullOrEmpty(first.value)
                    ? (BankManager.Instance?.Globals.Get(first.value)?.description ?? first.value)
                    : (string.IsNullOrEmpty(first.value) ? "…" : first.value);
                string valDesc = "<link=\"value\"><u><noparse>" + rhs + "</noparse></u></link>";
                part = Loc.F("{0} {1} {2}", varDesc, opDesc, valDesc);
            }
            string combined = part;
            // The case decides whether extra conditions join with "or" or "and". With conditions
            // A, B and C and an "or" join, the loop builds "A or B", then "A or B or C".
            bool anyJoin = ForkComputer.CaseMatchesAny(caseId);
            for (int i = 1; i < valid.Count; i++)
                combined = Loc.F(anyJoin ? "{0} or {1}" : "{0} and {1}", combined,
                                 "<noparse>" + EvalConditionPlain(valid[i]) + "</noparse>");
            return Loc.F("If {0}, the story continues this way.", combined);
        }

        /// <summary>
        /// Clicks act on the active case of the selected path entry. The same gate resolution as
        /// the header keeps the clicked link and the edited case in step.
        /// </summary>
        private void OnEvaluateLinkClicked(string linkId)
        {
            PathEntry e = SelectedEntry;
            if (e == null) return;
            string caseId = GetActiveEvaluateCaseId(e.elementId, e.chosenGate);
            if (string.IsNullOrEmpty(caseId)) return;
            var ec = BankManager.Instance?.EvaluateCases.Get(caseId);
            if (ec != null && ec.is_else) return;
            EvaluateConditionData cond = GetPrimaryEvaluateCondition(caseId);

            if (linkId == "variable")
            {
                LogicManagerPanel.Instance?.OpenPickMode(picked =>
                {
                    if (string.IsNullOrEmpty(picked)) return;
                    // With no primary condition, a new one is created under the case when the user
                    // picks a variable, so the placeholder link leads to a working condition.
                    EvaluateConditionData c = cond ?? BankManager.Instance?.EvaluateConditions.CreateForParent(caseId);
                    if (c == null) return;
                    // oldType is null for a condition with no global yet, so picking a known
                    // variable always resets the operator and value in that case.
                    GlobalType? oldType = string.IsNullOrEmpty(c.global) ? null
                        : BankManager.Instance?.Globals.Get(c.global)?.type;
                    GlobalType? newType = BankManager.Instance?.Globals.Get(picked)?.type;
                    c.global = picked;
                    // Changing variable type resets the comparison. Moving from a Number test such
                    // as ">= 5" to a Switch gives "== true". Moving to a Word gives "==" with an
                    // empty value. Picking a variable of the same type keeps the current operator
                    // and value.
                    if (newType != null && newType != oldType)
                    {
                        c.@operator = "==";
                        c.value = newType == GlobalType.Switch ? "true" : "";
                        c.is_global = false;
                    }
                    BankManager.Instance.EvaluateConditions.Update(c);
                    StoryRegistry.Instance?.NotifyChanged();
                });
            }
            else if (cond != null)
            {
                GlobalType type = BankManager.Instance?.Globals.Get(cond.global)?.type ?? GlobalType.Number;
                if (linkId == "operator")
                {
                    // Only numbers have an operator choice; switch and word conditions always
                    // compare for equality.
                    if (type != GlobalType.Number) return;
                    OpenEvaluateOperatorQuiz(caseId);
                }
                else if (linkId == "value")
                {
                    if (type == GlobalType.Switch)
                    {
                        // The value toggles between "true" and "false". Any other stored value
                        // becomes "true".
                        cond.value = cond.value == "true" ? "false" : "true";
                        BankManager.Instance.EvaluateConditions.Update(cond);
                        StoryRegistry.Instance?.NotifyChanged();
                    }
                    else if (type == GlobalType.Number && cond.is_global)
                    {
                        LogicManagerPanel.Instance?.OpenPickMode(picked =>
                        {
                            if (string.IsNullOrEmpty(picked)) return;
                            EvaluateConditionData c = GetPrimaryEvaluateCondition(caseId);
                            if (c == null) return;
                            c.value = picked;
                            c.is_global = true;
                            BankManager.Instance.EvaluateConditions.Update(c);
                            StoryRegistry.Instance?.NotifyChanged();
                        }, GlobalType.Number);
                    }
                    else OpenEvaluateValueQuiz(caseId, type);
                }
            }
        }

        void OpenEvaluateOperatorQuiz(string caseId)
        {
            if (QuizRunner.Instance == null) return;
            var def = new QuizDefinition
            {
                Title = "Evaluate",
                AccentColor = Palette.GetElementColor(ElementType.Evaluate),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        // Options holds the untranslated keys and OptionLabels the translated text
                        // shown to the user. The answer is turned back into an operator by
                        // EvalOperatorFromLabel.
                        Id = "operator",
                        Prompt = Loc.T("The story continues this way if the number {0} the value."),
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new[] { "is equal to", "is at least", "is greater than",
                            "is at most", "is less than", "is not equal to" },
                        OptionLabels = new[] { Loc.T("is equal to"), Loc.T("is at least"), Loc.T("is greater than"),
                            Loc.T("is at most"), Loc.T("is less than"), Loc.T("is not equal to") },
                    },
                },
            };
            // The completion callback fetches the primary condition again by case id. Cancelling
            // runs the empty action and leaves the condition unchanged.
            QuizRunner.Instance.Run(def, answers =>
            {
                EvaluateConditionData cond = GetPrimaryEvaluateCondition(caseId);
                if (cond == null) return;
                if (answers.TryGetValue("operator", out string opLabel))
                    cond.@operator = EvalOperatorFromLabel(opLabel);
                BankManager.Instance.EvaluateConditions.Update(cond);
                StoryRegistry.Instance?.NotifyChanged();
            }, () => { }, QuizKind.EvaluateConditionEdit, caseId, "operator");
        }

        void OpenEvaluateValueQuiz(string caseId, GlobalType varType)
        {
            if (QuizRunner.Instance == null) return;
            // The current condition is read only to prefill the text box; the save callback
            // fetches it again.
            EvaluateConditionData cond = GetPrimaryEvaluateCondition(caseId);
            // Number variables get numeric-only input with a "0" placeholder. Word variables get
            // free text with no placeholder.
            bool isNumber = varType == GlobalType.Number;
            var def = new QuizDefinition
            {
                Title = "Evaluate",
                AccentColor = Palette.GetElementColor(ElementType.Evaluate),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "value",
                        Prompt = Loc.T(isNumber ? "The story continues this way if the number is..."
                                                : "The story continues this way if the word is..."),
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        NumericOnly = isNumber,
                        Placeholder = isNumber ? "0" : "",
                        DefaultValue = cond?.value ?? "",
                    },
                },
            };
            QuizRunner.Instance.Run(def, answers =>
            {
                EvaluateConditionData c = GetPrimaryEvaluateCondition(caseId);
                if (c == null) return;
                // Entering a typed value clears is_global, so a number that was compared with
                // another global now compares with the literal. A null answer is stored as an
                // empty string.
                if (answers.TryGetValue("value", out string v)) { c.value = v ?? ""; c.is_global = false; }
                BankManager.Instance.EvaluateConditions.Update(c);
                StoryRegistry.Instance?.NotifyChanged();
            }, () => { }, QuizKind.EvaluateConditionEdit, caseId, "value");
        }

        /// <summary>
        /// The gate is clamped to the fork's outgoing connections, and the connection at that index
        /// is the case id. With three connections, gate 5 picks index 2 and gate -1 picks index 0.
        /// A fork with no connections gives null.
        /// </summary>
        static string GetActiveRiskCaseId(string forkId, int chosenGate)
        {
            Element el = StoryRegistry.Instance?.GetElement(forkId);
            if (el == null || el.outgoingConnections.Count == 0) return null;
            int idx = Mathf.Clamp(chosenGate, 0, el.outgoingConnections.Count - 1);
            return el.outgoingConnections[idx];
        }

        static string SourceLangText(string textId)
        {
            if (string.IsNullOrEmpty(textId)) return "";
            // The first supported language is the source language for outcome text. A missing bank
            // or entry yields an empty string.
            string lang = BankManager.Instance?.SupportedLanguages[0];
            return BankManager.Instance?.GetLanguageBank(lang)?.Get(textId)?.text ?? "";
        }

        static void SetSourceLangText(string textId, string text)
        {
            if (string.IsNullOrEmpty(textId)) return;
            string lang = BankManager.Instance?.SupportedLanguages[0];
            var bank = BankManager.Instance?.GetLanguageBank(lang);
            var lb = bank?.Get(textId);
            // Only an existing language entry is overwritten. An unknown text id changes nothing.
            if (lb != null) { lb.text = text; bank.Update(lb); }
        }

        /// <summary>
        /// "-" reads as subtract, "×" or "*" as multiply by, and "÷" or "/" as divide by. Anything
        /// else, including an empty operator, reads as add.
        /// </summary>
        static string ModOperatorVerb(string sym) => Loc.T(sym == "-" ? "subtract"
            : (sym == "×" || sym == "*") ? "multiply by" : (sym == "÷" || sym == "/") ? "divide by" : "add");
        /// <summary>
        /// This is the reverse mapping for quiz answers. It writes "×" and "÷", never "*" or "/",
        /// and any unknown label becomes "+".
        /// </summary>
        static string ModSymbolFromLabel(string label) => label == "subtract" ? "-"
            : label == "multiply by" ? "×" : label == "divide by" ? "÷" : "+";

        /// <summary>
        /// The sentence carries the color, outcome, weight, stacked, modop and modvar links, and
        /// OnRiskLinkClicked routes each one.
        /// </summary>
        string BuildRiskHeaderSentence(string forkId, int chosenGate)
        {
            string caseId = GetActiveRiskCaseId(forkId, chosenGate);
            if (string.IsNullOrEmpty(caseId)) return Loc.T("This Random has no outcomes yet.");
            RiskCaseData rc = BankManager.Instance?.RiskCases.Get(caseId);
            // A case id that has no record gives an empty header.
            if (rc == null) return "";

            // A case with no color of its own uses the palette's risk shadow color as a "#RRGGBB"
            // hex value.
            string hex = !string.IsNullOrEmpty(rc.color) ? rc.color : "#" + ColorUtility.ToHtmlStringRGB(Palette.Risk.Shadow);
            string colorDesc = "<link=\"color\"><color=" + hex + ">●</color></link>";
            string text = SourceLangText(rc.text_id);
            string outcome = string.IsNullOrWhiteSpace(text) ? Loc.T("an outcome") : text;
            string outcomeDesc = "<link=\"outcome\"><u><noparse>" + outcome + "</noparse></u></link>";
            // The weight is shown as a whole number, so 3.6 appears as 4, while the stored weight
            // keeps its fraction.
            int whole = Mathf.RoundToInt(rc.weight);
            string weightDesc = $"<link=\"weight\"><u>{whole}</u></link>";

            string maybe;
            // A case counts as stacked when it names a modifier variable. The modop and modvar
            // links exist only in that state.
            if (!string.IsNullOrEmpty(rc.mod))
            {
                string modName = BankManager.Instance?.Globals.Get(rc.mod)?.description ?? rc.mod;
                string modOp = "<link=\"modop\"><u>" + ModOperatorVerb(rc.mod_operator) + "</u></link>";
                string modVar = "<link=\"modvar\"><u><noparse>" + modName + "</noparse></u></link>";
                maybe = " " + Loc.F("The {0} to {1} {2}.", "<link=\"stacked\"><u>" + Loc.T("deck is stacked") + "</u></link>", modOp, modVar);
            }
            else
            {
                maybe = " " + Loc.F("The {0}.", "<link=\"stacked\"><u>" + Loc.T("deck is not stacked") + "</u></link>");
            }

            return Loc.F("{0} {1} has a weight of {2}.", colorDesc, outcomeDesc, weightDesc) + maybe;
        }

        void OnRiskLinkClicked(string linkId)
        {
            PathEntry e = SelectedEntry;
            if (e == null) return;
            // The prompt belongs to the fork itself, so it is handled before any case is resolved.
            if (linkId == "prompt") { OpenRiskPromptQuiz(e.elementId); return; }
            string caseId = GetActiveRiskCaseId(e.elementId, e.chosenGate);
            if (string.IsNullOrEmpty(caseId)) return;
            if (linkId == "outcome") OpenRiskOutcomeQuiz(caseId);
            else if (linkId == "weight") OpenRiskWeightQuiz(caseId);
            else if (linkId == "color") OpenRiskColorQuiz(caseId);
            else if (linkId == "stacked") ToggleRiskStacked(caseId);
            else if (linkId == "modop") OpenRiskModOperatorQuiz(caseId);
            else if (linkId == "modvar") PickRiskModVariable(caseId);
        }

        /// <summary>
        /// Stacking toggles. A stacked case has its variable and operator cleared at once. An
        /// unstacked case opens the modifier quiz instead of being changed here.
        /// </summary>
        void ToggleRiskStacked(string caseId)
        {
            RiskCaseData rc = BankManager.Instance?.RiskCases.Get(caseId);
            if (rc == null) return;
            if (!string.IsNullOrEmpty(rc.mod))
            {
                rc.mod = ""; rc.mod_operator = "";
                BankManager.Instance.RiskCases.Update(rc);
                StoryRegistry.Instance?.NotifyChanged();
            }
            else OpenRiskModifierQuiz(caseId);
        }

        /// <summary>
        /// Only Number globals are offered. When a case has no operator yet, a picked variable gets
        /// "+" so the sentence and the modifier stay complete.
        /// </summary>
        void PickRiskModVariable(string caseId)
        {
            LogicManagerPanel.Instance?.OpenPickMode(picked =>
            {
                if (string.IsNullOrEmpty(picked)) return;
                RiskCaseData rc = BankManager.Instance?.RiskCases.Get(caseId);
                if (rc == null) return;
                rc.mod = picked;
                if (string.IsNullOrEmpty(rc.mod_operator)) rc.mod_operator = "+";
                BankManager.Instance.RiskCases.Update(rc);
                StoryRegistry.Instance?.NotifyChanged();
            }, GlobalType.Number);
        }

        void OpenRiskModOperatorQuiz(string caseId)
        {
            if (QuizRunner.Instance == null) return;
            var def = new QuizDefinition
            {
                Title = "Random",
                AccentColor = Palette.GetElementColor(ElementType.RiskCase),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "modop",
                        Prompt = Loc.T("The deck is stacked to {0} the variable."),
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new[] { "add", "subtract", "multiply by", "divide by" },
                        OptionLabels = new[] { Loc.T("add"), Loc.T("subtract"), Loc.T("multiply by"), Loc.T("divide by") },
                    },
                },
            };
            QuizRunner.Instance.Run(def, answers =>
            {
                RiskCaseData rc = BankManager.Instance?.RiskCases.Get(caseId);
                if (rc == null) return;
                // The chosen label is stored as a symbol through ModSymbolFromLabel; a missing
                // answer leaves the operator unchanged.
                if (answers.TryGetValue("modop", out string opLabel)) rc.mod_operator = ModSymbolFromLabel(opLabel);
                BankManager.Instance.RiskCases.Update(rc);
                StoryRegistry.Instance?.NotifyChanged();
            }, () => { }, QuizKind.RiskDeets, caseId, "modop");
        }

        void OpenRiskOutcomeQuiz(string caseId)
        {
            if (QuizRunner.Instance == null) return;
            RiskCaseData rc = BankManager.Instance?.RiskCases.Get(caseId);
            // The text box is prefilled with the outcome's source-language text, or left empty
            // when the case is missing.
            string existing = rc != null ? SourceLangText(rc.text_id) : "";
            var def = new QuizDefinition
            {
                Title = "Random",
                AccentColor = Palette.GetElementColor(ElementType.RiskCase),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "outcome",
                        Prompt = Loc.T("Describe this outcome."),
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        DefaultValue = existing,
                    },
                },
            };
            QuizRunner.Instance.Run(def, answers =>
            {
                RiskCaseData c = BankManager.Instance?.RiskCases.Get(caseId);
                if (c == null) return;
                // A missing or null answer is treated as empty text.
                string text = answers.ContainsKey("outcome") ? answers["outcome"] ?? "" : "";
                // A case with no text id gets a new language entry, named "Outcome" when the
                // answer is blank. The case is saved only if an id came back. A case that already
                // has an id has its source-language text overwritten, even with blank text.
                if (string.IsNullOrEmpty(c.text_id))
                {
                    string createdId = LanguageBankHelper.CreateRiskWeightEntry(
                        string.IsNullOrWhiteSpace(text) ? "Outcome" : text);
                    if (!string.IsNullOrEmpty(createdId)) { c.text_id = createdId; BankManager.Instance.RiskCases.Update(c); }
                }
                else SetSourceLangText(c.text_id, text);
                StoryRegistry.Instance?.NotifyChanged();
            }, () => { }, QuizKind.RiskDeets, caseId, "outcome");
        }
    }
}
