/*
 * Turns taps on links and quiz answers into edits of Random, Choice and Sound records in the
 * layout view. Each editor either builds a QuizDefinition for QuizRunner or opens a pick mode. Its
 * callback then changes the record in BankManager, calls Update, and calls
 * StoryRegistry.NotifyChanged so the story views refresh. Deferred callbacks fetch the record
 * again by id before editing it, and cancelling does nothing. BuildChoiceHeaderSentence writes
 * TextMeshPro rich text with the link ids "text", "gate", "variable", "operator" and "value".
 * OnChoiceLinkClicked switches on those same ids, and both find the button through
 * GetActiveChoiceCaseId, so they work on the same Choice case.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Input;
using MiroRo.UI;
using MiroRo.UI.Quiz;

namespace MiroRo.Flow
{
    public partial class LayoutMakerViewMode : MonoBehaviour
    {
        /// <summary>
        /// Asks for the fork's reader-facing question in a single text step, prefilled with the
        /// current source-language text.
        /// </summary>
        private void OpenRiskPromptQuiz(string forkId)
        {
            // Without a quiz runner no editor opens and nothing changes.
            if (QuizRunner.Instance == null) return;
            RiskData fork = BankManager.Instance?.Risks.Get(forkId);
            // A missing fork or an empty prompt id gives an empty default rather than failing.
            string current = fork != null ? SourceLangText(fork.prompt_text_id) : "";
            QuizDefinition def = new QuizDefinition
            {
                Title = "Random",
                AccentColor = Palette.GetElementColor(ElementType.RiskCase),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "prompt",
                        Prompt = Loc.T("What does this Random ask the reader?"),
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        DefaultValue = current
                    }
                }
            };
            // The fork is fetched again here because this callback runs only when the quiz
            // finishes, after the record may have been changed or removed.
            QuizRunner.Instance.Run(def, answers =>
            {
                RiskData f = BankManager.Instance?.Risks.Get(forkId);
                if (f == null) return;
                // A missing key or a null answer becomes an empty string, so the code below never
                // handles null text.
                string text = answers.ContainsKey("prompt") ? answers["prompt"] ?? "" : "";
                // With no prompt entry yet, a new language entry is created. A blank answer falls
                // back to "Take a chance?" so the new entry has text. An existing entry is
                // overwritten with the answer as typed, even when it is empty.
                if (string.IsNullOrEmpty(f.prompt_text_id))
                {
                    string newId = LanguageBankHelper.CreateRiskPromptEntry(
                        string.IsNullOrWhiteSpace(text) ? "Take a chance?" : text);
                    // If creation returns no id, the fork keeps its empty prompt id, but
                    // NotifyChanged below still runs.
                    if (!string.IsNullOrEmpty(newId))
                    {
                        f.prompt_text_id = newId;
                        BankManager.Instance.Risks.Update(f);
                    }
                }
                else
                {
                    SetSourceLangText(f.prompt_text_id, text);
                }
                StoryRegistry.Instance?.NotifyChanged();
            },
            () => { },
            QuizKind.RiskDeets, forkId, "prompt");
        }
        private void OpenRiskWeightQuiz(string caseId)
        {
            // Passes the work to the element creator's weight quiz, and does nothing if the input
            // handler or its element creator is missing.
            InputHandler.Instance?.ElementCreator?.RunWeightQuiz(caseId, null);
        }
        /// <summary>
        /// Edits an outcome's optional color with a single color step, prefilled from the stored
        /// value.
        /// </summary>
        private void OpenRiskColorQuiz(string caseId)
        {
            if (QuizRunner.Instance == null) return;
            RiskCaseData rc = BankManager.Instance?.RiskCases.Get(caseId);
            QuizDefinition def = new QuizDefinition
            {
                Title = "Random",
                AccentColor = Palette.GetElementColor(ElementType.RiskCase),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "color",
                        Prompt = Loc.T("Give this outcome a color (optional)."),
                        InputType = QuizInputType.Color,
                        DisplayMode = QuizDisplayMode.Accordion,
                        DefaultValue = rc != null ? rc.color ?? "" : ""
                    }
                }
            };
            QuizRunner.Instance.Run(def, answers =>
            {
                RiskCaseData r = BankManager.Instance?.RiskCases.Get(caseId);
                if (r == null) return;
                // The answer is trimmed, so input that is only whitespace counts as empty and
                // clears the color.
                string raw = answers.ContainsKey("color") ? (answers["color"] ?? "").Trim() : "";
                // Input that NamedColors cannot parse matches neither branch, so the old color
                // stays, but the record is still updated and listeners notified.
                if (string.IsNullOrEmpty(raw))
                {
                    r.color = "";
                }
                else if (NamedColors.TryParse(raw, out Color c))
                {
                    // Store as a plain #RRGGBB hex.
                    byte rr = (byte)Mathf.RoundToInt(c.r * 255f);
                    byte gg = (byte)Mathf.RoundToInt(c.g * 255f);
                    byte bb = (byte)Mathf.RoundToInt(c.b * 255f);
                    r.color = $"#{rr:X2}{gg:X2}{bb:X2}";
                }
                BankManager.Instance.RiskCases.Update(r);
                StoryRegistry.Instance?.NotifyChanged();
            },
            () => { },
            QuizKind.RiskDeets, caseId, "color");
        }
        /// <summary>
        /// Builds a two-step quiz, an operator and then a source variable, with no defaults, so
        /// every run starts blank.
        /// </summary>
        private void OpenRiskModifierQuiz(string caseId)
        {
            if (QuizRunner.Instance == null) return;
            QuizDefinition def = new QuizDefinition
            {
                Title = "Random",
                AccentColor = Palette.GetElementColor(ElementType.RiskCase),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        // The answer to this step is turned into the stored operator by
                        // ModSymbolFromLabel in the callback below.
                        Id = "modop",
                        Prompt = Loc.T("Stack the deck to {0} a variable."),
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new[] { "add", "subtract", "multiply by", "divide by" },
                        OptionLabels = new[]{ Loc.T("add"), Loc.T("subtract"), Loc.T("multiply by"), Loc.T("divide by") }
                    },
                    new QuizStep
                    {
                        Id = "modvar",
                        Prompt = Loc.T("Weight in {0}."),
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new[] { "this variable" },
                        OptionLabels = new[]{ Loc.T("this variable") },
                        // Choosing the row opens a variable pick so the weighted value has a source.
                        OptionInterceptor = (pickedValue, resume) =>
                        {
                            // The pick is limited to Number globals. Cancelling resumes with
                            // nulls, while a pick resumes with the global id and its quoted
                            // description, or the quoted id if there is no description.
                            LogicManagerPanel.Instance?.OpenPickMode(picked =>
                            {
                                if (string.IsNullOrEmpty(picked)) { resume(null, null); return; }
                                string desc = BankManager.Instance?.Globals.Get(picked)?.description ?? picked;
                                resume(picked, $"\"{desc}\"");
                            }, GlobalType.Number);
                        }
                    }
                }
            };
            QuizRunner.Instance.Run(def, answers =>
            {
                RiskCaseData r = BankManager.Instance?.RiskCases.Get(caseId);
                if (r == null) return;
                // Only steps that return an answer overwrite fields, so a step without an answer
                // leaves that part of the modifier as it was.
                if (answers.TryGetValue("modop", out string opLabel))
                {
                    r.mod_operator = ModSymbolFromLabel(opLabel);
                }
                // The modvar answer is stored exactly as the step returned it.
                if (answers.ContainsKey("modvar")) r.mod = answers["modvar"];
                BankManager.Instance.RiskCases.Update(r);
                StoryRegistry.Instance?.NotifyChanged();
            },
            () => { },
            QuizKind.RiskDeets, caseId, "modifier");
        }

        /// <summary>The Choice the reader would be sent down for this gate: the outgoing
        /// connection at the gate index, clamped to the available connections.</summary>
        private static string GetActiveChoiceCaseId(string forkId, int chosenGate)
        {
            // With no element or no outgoing connections there is no button to show, so null is
            // returned.
            Element el = StoryRegistry.Instance?.GetElement(forkId);
            if (el == null || el.outgoingConnections.Count == 0) return null;
            // Out-of-range gates are clamped instead of rejected. With 3 connections, a gate of 5
            // gives index 2 and a gate of -1 gives index 0.
            int idx = Mathf.Clamp(chosenGate, 0, el.outgoingConnections.Count - 1);
            return el.outgoingConnections[idx];
        }

        /// <summary>One gate as plain readable text, resolved against the live bank.</summary>
        private static string ChoiceGatePlain(ChoiceGateConditionData c)
        {
            // A variable with no description, or one not found in the bank, is shown by its raw
            // id.
            GlobalVariableData gVar = BankManager.Instance?.Globals.Get(c.global);
            string varPlain = (gVar != null && !string.IsNullOrWhiteSpace(gVar.description)) ? gVar.description : c.global;
            string valuePlain;
            // A global-valued condition names a second variable, so its description is shown
            // instead of its id.
            if (c.is_global && !string.IsNullOrEmpty(c.value))
            {
                valuePlain = BankManager.Instance?.Globals.Get(c.value)?.description ?? c.value;
            }
            else
            {
                // For Switch variables only the exact string "true" reads "on", and any other
                // value reads "off".
                valuePlain = gVar != null && gVar.type == GlobalType.Switch
                    ? Loc.T(c.value == "true" ? "on" : "off")
                    : c.value;
            }
            // Switch conditions have no operator word, so they read "X is on". All other types put
            // the operator phrase between the variable and the value.
            return gVar != null && gVar.type == GlobalType.Switch
                ? Loc.F("{0} is {1}", varPlain, valuePlain)
                : Loc.F("{0} {1} {2}", varPlain, EvalOperatorPhrase(c.@operator), valuePlain);
        }

        /// <summary>Sentence for the readability line above the header: the text the
        /// button reads, then its main gate and every stacked condition. The editable
        /// words are wrapped in links.</summary>
        private string BuildChoiceHeaderSentence(string forkId, int chosenGate)
        {
            // Works out which button the header describes, the same way OnChoiceLinkClicked does,
            // so the links match the record edited on a tap.
            string caseId = GetActiveChoiceCaseId(forkId, chosenGate);
            if (string.IsNullOrEmpty(caseId)) return Loc.T("This choice has no buttons yet.");
            ChoiceCaseData cd = BankManager.Instance?.ChoiceCases.Get(caseId);
            if (cd == null) return "";
            // Skip cases get a fixed sentence with no links, and OnChoiceLinkClicked ignores taps
            // on them.
            if (cd.is_skip) return Loc.T("If none of the buttons can appear, the story continues this way.");

            // Rich text: the button words and the main gate's words are underlined links.
            string storyText = SourceLangText(cd.text_id);
            string textWord = string.IsNullOrWhiteSpace(storyText) ? "…" : storyText;
            // noparse stops angle brackets in author text from being read as TMP tags. The "…"
            // placeholder keeps the link tappable when the text is empty.
            string readsPart = "<link=\"text\"><u><noparse>" + textWord + "</noparse></u></link>";

            string conditionsPart;
            // An empty gate variable means the button is not gated, and only the "gate" link is
            // offered, for adding a condition.
            if (string.IsNullOrEmpty(cd.gate_global))
            {
                conditionsPart = " " + Loc.F("It {0}.", "<link=\"gate\"><u>" + Loc.T("always shows") + "</u></link>");
            }
            else if (cd.gate_key_event)
            {
                // A key-event gate links only "only shows when". The event phrase is plain text,
                // so it cannot be edited from this sentence.
                conditionsPart = " " + Loc.F("It {0} {1}.", "<link=\"gate\"><u>" + Loc.T("only shows when") + "</u></link>", "<noparse>" + KeyEventPhrase(cd.gate_global) + "</noparse>");
            }
            else
            {
                // A variable that is missing from the bank falls back to default(GlobalType).
                // OnChoiceLinkClicked uses the same fallback, so the sentence and the tap handler
                // agree on which links act.
                GlobalType varType = BankManager.Instance?.Globals.Get(cd.gate_global)?.type ?? default(GlobalType);
                string varLabel = BankManager.Instance?.Globals.Get(cd.gate_global)?.description ?? cd.gate_global;
                string varWord = "<link=\"variable\"><u><noparse>" + varLabel + "</noparse></u></link>";

                string mainWord;
                // Switch and Word gates have no operator link, because they are always read as
                // "is". Only the remaining types get an "operator" link.
                if (varType == GlobalType.Switch)
                {
                    string onOff = Loc.T(cd.gate_value == "true" ? "on" : "off");
                    mainWord = Loc.F("{0} is {1}", varWord, "<link=\"value\"><u>" + onOff + "</u></link>");
                }
                else if (varType == GlobalType.Word)
                {
                    // An empty Word value is shown as "…" so there is still a tappable value link.
                    string wordLabel = string.IsNullOrEmpty(cd.gate_value) ? "…" : cd.gate_value;
                    mainWord = Loc.F("{0} is {1}", varWord, "<link=\"value\"><u><noparse>" + wordLabel + "</noparse></u></link>");
                }
                else
                {
                    string opPart = "<link=\"operator\"><u>" + EvalOperatorPhrase(cd.gate_operator) + "</u></link>";
                    // A global-valued comparison shows the other variable's description. A literal
                    // shows the value, or "…" when it is empty.
                    string valueLabel = cd.gate_is_global && !string.IsNullOrEmpty(cd.gate_value)
                        ? (BankManager.Instance?.Globals.Get(cd.gate_value)?.description ?? cd.gate_value)
                        : (string.IsNullOrEmpty(cd.gate_value) ? "…" : cd.gate_value);
                    string valuePart = "<link=\"value\"><u><noparse>" + valueLabel + "</noparse></u></link>";
                    mainWord = Loc.F("{0} {1} {2}", varWord, opPart, valuePart);
                }

                string moreWord = "";
                // Stacked conditions are added as plain text without links, so only the main gate
                // can be edited from the header. Inactive conditions and those with no variable
                // are skipped.
                var moreGates = BankManager.Instance?.ChoiceGateConditions.GetByParent(caseId);
                if (moreGates != null)
                {
                    foreach (var g in moreGates)
                    {
                        if (!g.active || string.IsNullOrEmpty(g.global)) continue;
                        // Each pass prefixes the running text. With the format as written,
                        // starting from "" and adding "A" gives " and A", which is then joined
                        // onto mainWord.
                        moreWord = Loc.F("{0} and {1}", moreWord, "<noparse>" + ChoiceGatePlain(g) + "</noparse>");
                    }
                }

                conditionsPart = " " + Loc.F("It {0} {1}.", "<link=\"gate\"><u>" + Loc.T("only shows when") + "</u></link>", mainWord + moreWord);
            }

            return Loc.F("This button reads \"{0}\".", readsPart) + conditionsPart;
        }

        /// <summary>Opens the quiz (or pick mode) for a tapped link: the button text, the
        /// gate toggle, or one of the three words of the main gate condition.</summary>
        private void OnChoiceLinkClicked(string linkId)
        {
            // Taps always act on the currently selected path entry and its chosen gate.
            PathEntry entry = SelectedEntry;
            if (entry == null) return;
            string caseId = GetActiveChoiceCaseId(entry.elementId, entry.chosenGate);
            if (string.IsNullOrEmpty(caseId)) return;
            ChoiceCaseData cd = BankManager.Instance?.ChoiceCases.Get(caseId);
            // Skip cases have no editable links, so taps on them are ignored.
            if (cd == null || cd.is_skip) return;

            if (linkId == "text")
            {
                OpenChoiceTextQuiz(caseId);
            }
            else if (linkId == "gate")
            {
                // The gate link works as a toggle. An ungated button asks for a variable to start
                // a gate, and a gated one is cleared.
                if (string.IsNullOrEmpty(cd.gate_global))
                {
                    LogicManagerPanel.Instance?.OpenPickMode(picked =>
                    {
                        if (string.IsNullOrEmpty(picked)) return;
                        ChoiceCaseData c = BankManager.Instance?.ChoiceCases.Get(caseId);
                        if (c == null) return;
                        var vType = BankManager.Instance?.Globals.Get(picked)?.type;
                        // A new gate starts as "==" and not global-valued, with "true" for Switch
                        // variables and empty for others, so the header shows "is on" or "…".
                        c.gate_global = picked;
                        c.gate_operator = "==";
                        c.gate_value = vType == GlobalType.Switch ? "true" : "";
                        c.gate_is_global = false;
                        BankManager.Instance.ChoiceCases.Update(c);
                        StoryRegistry.Instance?.NotifyChanged();
                    });
                }
                else
                {
                    // Clear back to "always shows" and drop the stacked conditions.
                    cd.gate_global = "";
                    cd.gate_operator = "==";
                    cd.gate_value = "";
                    cd.gate_is_global = false;
                    cd.gate_key_event = false;
                    BankManager.Instance.ChoiceCases.Update(cd);
                    // Stacked conditions are deactivated, not deleted. The key-event flag is also
                    // reset, so the button reads "always shows" again.
                    BankManager.Instance?.ChoiceGateConditions.DeactivateByParent(caseId);
                    StoryRegistry.Instance?.NotifyChanged();
                }
            }
            else if (linkId == "variable")
            {
                LogicManagerPanel.Instance?.OpenPickMode(picked =>
                {
                    if (string.IsNullOrEmpty(picked)) return;
                    ChoiceCaseData c = BankManager.Instance?.ChoiceCases.Get(caseId);
                    if (c == null) return;
                    // oldType is null when there was no gate. A picked id missing from the bank
                    // leaves newType null, so the operator and value are kept.
                    var oldType = string.IsNullOrEmpty(c.gate_global) ? (GlobalType?)null : BankManager.Instance?.Globals.Get(c.gate_global)?.type;
                    var newType = BankManager.Instance?.Globals.Get(picked)?.type;
                    c.gate_global = picked;
                    // The operator and value reset only when the type changes, so swapping one
                    // Number variable for another keeps the comparison.
                    if (newType.HasValue && oldType != newType)
                    {
                        c.gate_operator = "==";
                        c.gate_value = newType == GlobalType.Switch ? "true" : "";
                        c.gate_is_global = false;
                    }
                    BankManager.Instance.ChoiceCases.Update(c);
                    StoryRegistry.Instance?.NotifyChanged();
                });
            }
            else
            {
                GlobalType varType = BankManager.Instance?.Globals.Get(cd.gate_global)?.type ?? default(GlobalType);
                if (linkId == "operator")
                {
                    // Only default-typed gates accept operator edits. Switch and Word sentences
                    // render no operator link, and this check also ignores a stray tap on one.
                    if (varType != default(GlobalType)) return;
                    OpenChoiceOperatorQuiz(caseId);
                }
                else if (linkId == "value")
                {
                    if (varType == GlobalType.Switch)
                    {
                        // Any value other than "true" toggles to "true", so a malformed Switch
                        // value recovers on the first tap.
                        cd.gate_value = cd.gate_value == "true" ? "false" : "true";
                        BankManager.Instance.ChoiceCases.Update(cd);
                        StoryRegistry.Instance?.NotifyChanged();
                    }
                    else if (varType == default(GlobalType) && cd.gate_is_global)
                    {
                        LogicManagerPanel.Instance?.OpenPickMode(picked =>
                        {
                            if (string.IsNullOrEmpty(picked)) return;
                            ChoiceCaseData c = BankManager.Instance?.ChoiceCases.Get(caseId);
                            if (c == null) return;
                            c.gate_value = picked;
                            c.gate_is_global = true;
                            BankManager.Instance.ChoiceCases.Update(c);
                            StoryRegistry.Instance?.NotifyChanged();
                        }, GlobalType.Number);
                    }
                    else
                    {
                        OpenChoiceValueQuiz(caseId, varType);
                    }
                }
            }
        }

        /// <summary>
        /// Offers six comparison phrases with no preselection. EvalOperatorFromLabel turns the
        /// chosen answer into the stored operator.
        /// </summary>
        private void OpenChoiceOperatorQuiz(string caseId)
        {
            if (QuizRunner.Instance == null) return;
            QuizDefinition def = new QuizDefinition
            {
                Title = "Choice",
                AccentColor = Palette.GetElementColor(ElementType.ChoiceCase),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "operator",
                        Prompt = Loc.T("The button shows when the number {0} the value."),
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new[]{ "is equal to", "is at least", "is greater than", "is at most", "is less than", "is not equal to" },
                        OptionLabels = new[]{ Loc.T("is equal to"), Loc.T("is at least"), Loc.T("is greater than"), Loc.T("is at most"), Loc.T("is less than"), Loc.T("is not equal to") }
                    }
                }
            };
            QuizRunner.Instance.Run(def, answers =>
            {
                ChoiceCaseData c = BankManager.Instance?.ChoiceCases.Get(caseId);
                if (c == null) return;
                if (answers.TryGetValue("operator", out string opLabel))
                {
                    c.gate_operator = EvalOperatorFromLabel(opLabel);
                }
                BankManager.Instance.ChoiceCases.Update(c);
                StoryRegistry.Instance?.NotifyChanged();
            },
            () => { },
            QuizKind.ChoiceGateEdit, caseId, "operator");
        }

        /// <summary>
        /// Only Number gates get numeric-only input and a "0" placeholder. Every other type is
        /// edited as free text, prefilled with the current value.
        /// </summary>
        private void OpenChoiceValueQuiz(string caseId, GlobalType varType)
        {
            if (QuizRunner.Instance == null) return;
            ChoiceCaseData c = BankManager.Instance?.ChoiceCases.Get(caseId);
            bool isNum = varType == GlobalType.Number;
            QuizDefinition def = new QuizDefinition
            {
                Title = "Choice",
                AccentColor = Palette.GetElementColor(ElementType.ChoiceCase),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "value",
                        Prompt = Loc.T(isNum ? "The button shows when the number is..." : "The button shows when the word is..."),
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        NumericOnly = isNum,
                        Placeholder = isNum ? "0" : "",
                        DefaultValue = c != null ? c.gate_value ?? "" : ""
                    }
                }
            };
            QuizRunner.Instance.Run(def, answers =>
            {
                ChoiceCaseData choiceCase = BankManager.Instance?.ChoiceCases.Get(caseId);
                if (choiceCase == null) return;
                // A typed value always turns gate_is_global off, so the comparison becomes a
                // literal again even if it referred to a variable before.
                if (answers.TryGetValue("value", out string valueRaw))
                {
                    choiceCase.gate_value = valueRaw ?? "";
                    choiceCase.gate_is_global = false;
                }
                BankManager.Instance.ChoiceCases.Update(choiceCase);
                StoryRegistry.Instance?.NotifyChanged();
            },
            () => { },
            QuizKind.ChoiceGateEdit, caseId, "value");
        }
        /// <summary>Handles a tapped link on a Sound's blurb: picks the audio, toggles
        /// waiting, or opens the fade quiz.</summary>
        private void OnSoundLinkClicked(string elementId, string linkId)
        {
            // Unknown sound ids are ignored, so taps on a blurb whose record is gone do nothing.
            SoundData sd = BankManager.Instance?.Sounds.Get(elementId);
            if (sd == null) return;

            if (linkId == "audio")
            {
                // An empty or cancelled audio pick keeps the existing audio, and the record is
                // fetched again because the pick finishes later.
                ListenManagerPanel.Instance?.OpenPickMode(audioId =>
                {
                    if (string.IsNullOrEmpty(audioId)) return;
                    SoundData s = BankManager.Instance?.Sounds.Get(elementId);
                    if (s == null) return;
                    s.audio_id = audioId;
                    BankManager.Instance.Sounds.Update(s);
                    StoryRegistry.Instance?.NotifyChanged();
                });
            }
            else if (linkId == "wait")
            {
                // The wait flag flips right away on the record fetched above, with no quiz.
                sd.wait = !sd.wait;
                BankManager.Instance.Sounds.Update(sd);
                StoryRegistry.Instance?.NotifyChanged();
            }
            else if (linkId == "fade_in" || linkId == "fade_out")
            {
                OpenSoundFadeQuiz(elementId, linkId);
            }
        }

    }
}
