/*
 * Builds the rich-text header sentences that describe a selected story element (picture, dialogue,
 * entry point, chapter ending, sound, action, turn) and turns clicks on their underlined links
 * into edits. Each builder wraps editable phrases in link tags whose ids, such as "timing",
 * "announced" or "value", are the same strings that OnHeaderSentenceLinkClicked and the per-type
 * handlers compare against, so a click reaches the editor for that field. Edits go through quizzes
 * run by QuizRunner or through the logic panel's pick mode. Their callbacks re-read the record
 * from BankManager, write it back with Update and call StoryRegistry's NotifyChanged. Missing
 * records lead to an early return or a fallback phrase.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using MiroRo.Input;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.UI;
using MiroRo.UI.Quiz;

namespace MiroRo.Flow
{
    public partial class LayoutMakerViewMode : MonoBehaviour
    {
        /// <summary>
        /// Opens the "Dialogue Deets" quiz for a dialogue. With a step id only that part
        /// ("bubble" or "timing") is asked.
        /// </summary>
        public void OpenDialogueDeetsQuiz(string dialogueId, string singleStepId = null)
        {
            // A null or empty id ends the call before any quiz is built.
            if (string.IsNullOrEmpty(dialogueId))
            {
                return;
            }
            // The null-conditional treats a missing BankManager and an unknown id alike: nothing
            // opens.
            DialogueData dialogue = BankManager.Instance?.Dialogues.Get(dialogueId);
            if (dialogue == null)
            {
                return;
            }

            // Options hold the untranslated strings that the answer callback compares against,
            // while OptionLabels hold the translated text shown to the player; the two arrays are
            // given in matching order.
            QuizStep bubbleStep = new QuizStep
            {
                Id = "bubble",
                Prompt = Loc.T("This dialogue {0} | {1} a speech bubble."),
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Options = new string[] { "has", "does not have" },
                OptionLabels = new string[] { Loc.T("has"), Loc.T("does not have") }
            };

            // TimingAuto and TimingCustom are class constants. The callback sets timing_override
            // only when the answer equals TimingCustom, so any other answer counts as automatic.
            QuizStep timingStep = new QuizStep
            {
                Id = "timing",
                Prompt = Loc.T("How does this dialogue advance?"),
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Options = new string[] { TimingAuto, TimingCustom },
                OptionLabels = new string[] { Loc.T(TimingAuto), Loc.T(TimingCustom) }
            };

            // The seconds step appears in the full quiz and in the "timing" subset, never on its
            // own. Its default is written with the invariant culture, so it parses back with the
            // same rules Validate uses.
            QuizStep spotlightStep = new QuizStep
            {
                Id = "spotlight",
                Prompt = Loc.T("If timed: how many seconds until it advances?"),
                InputType = QuizInputType.Text,
                DisplayMode = QuizDisplayMode.Accordion,
                CompactInput = true,
                NumericOnly = false,
                Placeholder = Loc.T("seconds (0–5)"),
                DefaultValue = dialogue.spotlight.ToString(CultureInfo.InvariantCulture),
                Validate = (string raw, Dictionary<string, string> _) =>
                {
                    // Validate returns null to accept the text and a translated message to reject
                    // it. Blank or whitespace-only input is rejected first.
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        return Loc.T("empty");
                    }
                    float seconds;
                    // With the invariant culture and NumberStyles.Float, "2.5" parses to 2.5, but
                    // "2,5" fails because a comma is neither a decimal point nor an allowed
                    // thousands separator here.
                    if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                    {
                        return Loc.T("not a number");
                    }
                    // Both ends are inclusive: 0 and 5 pass, while -0.1 or 5.01 give "out of
                    // range".
                    if (seconds < 0f || seconds > 5f)
                    {
                        return Loc.T("out of range");
                    }
                    return null;
                }
            };

            List<QuizStep> allSteps = new List<QuizStep> { bubbleStep, timingStep, spotlightStep };
            List<QuizStep> steps;
            // A null step id asks all three steps. "timing" brings the seconds step with it, and
            // "bubble" keeps only the bubble step. These ids match the "bubble" and "timing" links
            // that BuildDialogueHeaderSentence and BuildTimingClause emit.
            if (singleStepId == null)
            {
                steps = allSteps;
            }
            else if (singleStepId == "timing")
            {
                steps = new List<QuizStep> { timingStep, spotlightStep };
            }
            else if (singleStepId == "bubble")
            {
                steps = allSteps.Where(s => s.Id == singleStepId).ToList();
            }
            else
            {
                // Any other step id logs a warning and opens nothing.
                Debug.LogWarning("[LayoutMakerViewMode] OpenDialogueDeetsQuiz: unknown singleStepId '" + singleStepId + "'");
                return;
            }

            QuizDefinition quiz = new QuizDefinition
            {
                Title = Loc.T("Dialogue Deets"),
                AccentColor = Palette.GetElementColor(ElementType.Dialogue),
                FillColor = Palette.OffWhite,
                Steps = steps
            };

            // Each field below is written only if answers contains that step's id, so a partial
            // quiz leaves the other fields as they were.
            QuizRunner.Instance.Run(quiz, answers =>
            {
                // The dialogue is fetched again inside the callback rather than reusing the
                // earlier object, so a record removed while the quiz was open is skipped.
                DialogueData current = BankManager.Instance?.Dialogues.Get(dialogueId);
                if (current == null)
                {
                    return;
                }
                string bubble;
                if (answers.TryGetValue("bubble", out bubble))
                {
                    // This compares with the raw option string "does not have", not its translated
                    // label.
                    current.no_bubble = bubble == "does not have";
                }
                string timing;
                if (answers.TryGetValue("timing", out timing))
                {
                    current.timing_override = timing == TimingCustom;
                }
                string spotlight;
                if (answers.TryGetValue("spotlight", out spotlight))
                {
                    // The same invariant culture as Validate is used, so text that Validate
                    // accepted parses to the same value here.
                    current.spotlight = float.Parse(spotlight, CultureInfo.InvariantCulture);
                }
                // A single Update stores all answered fields before listeners are told that the
                // story changed.
                BankManager.Instance.Dialogues.Update(current);
                StoryRegistry.Instance?.NotifyChanged();
            }, () => { }, QuizKind.DialogueDeets, dialogueId, singleStepId, null, null);
        }

        /// <summary>
        /// Opens a quiz that edits the text of a choice button in the first supported language.
        /// </summary>
        public void OpenChoiceTextQuiz(string caseId)
        {
            if (string.IsNullOrEmpty(caseId))
            {
                return;
            }
            ChoiceCaseData choiceCase = BankManager.Instance?.ChoiceCases.Get(caseId);
            // A case without a text_id has no language row to edit, so no quiz opens.
            if (choiceCase == null || string.IsNullOrEmpty(choiceCase.text_id))
            {
                return;
            }
            BankManager bankManager = BankManager.Instance;
            // Only the first entry of SupportedLanguages is read and edited; other languages keep
            // their text.
            string language = bankManager.SupportedLanguages[0];
            // A missing language bank or entry shows an empty default instead of failing.
            string currentText = bankManager.GetLanguageBank(language)?.Get(choiceCase.text_id)?.text ?? "";

            QuizStep textStep = new QuizStep
            {
                Id = "buttonText",
                Prompt = Loc.T("This button says..."),
                InputType = QuizInputType.Text,
                DisplayMode = QuizDisplayMode.Accordion,
                DefaultValue = currentText
            };
            QuizDefinition quiz = new QuizDefinition
            {
                Title = "Choice",
                AccentColor = Palette.GetElementColor(ElementType.ChoiceCase),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep> { textStep }
            };

            QuizRunner.Instance.Run(quiz, answers =>
            {
                string answer;
                // If the answer has no "buttonText" key, there is nothing to save.
                if (!answers.TryGetValue("buttonText", out answer))
                {
                    return;
                }
                // A null answer becomes an empty string, so the stored text is never null.
                string newText = answer ?? "";
                // The case and its text_id are looked up again, because either may have changed
                // while the quiz was open.
                ChoiceCaseData current = BankManager.Instance?.ChoiceCases.Get(caseId);
                if (current == null || string.IsNullOrEmpty(current.text_id))
                {
                    return;
                }
                BankManager manager = BankManager.Instance;
                // The language is read from SupportedLanguages[0] again at save time, not captured
                // when the quiz opened.
                CSVBank<LanguageBankData> languageBank = manager.GetLanguageBank(manager.SupportedLanguages[0]);
                LanguageBankData entry = languageBank?.Get(current.text_id);
                // The entry is only updated, never created, so a text_id with no language row
                // saves nothing.
                if (entry == null)
                {
                    return;
                }
                entry.text = newText;
                languageBank.Update(entry);
                // After the bank update, this path also asks BankManagerBehaviour to schedule a
                // save, then refreshes story listeners.
                BankManagerBehaviour.Instance?.ScheduleSave();
                StoryRegistry.Instance?.NotifyChanged();
            }, () => { }, QuizKind.ChoiceText, caseId, null, null, null);
        }

        /// <summary>
        /// There are three wordings, each wrapped in a "timing" link. Without an override it reads
        /// "advances on its own", whatever spotlight holds. With an override and 0 or less it reads
        /// "advances instantly"; otherwise it gives a seconds count.
        /// </summary>
        private static string BuildTimingClause(bool timingOverride, float spotlight)
        {
            if (!timingOverride)
            {
                return "<link=\"timing\"><u>" + Loc.T("advances on its own") + "</u></link>";
            }
            if (spotlight <= 0f)
            {
                return "<link=\"timing\"><u>" + Loc.T("advances instantly") + "</u></link>";
            }
            // "0.##" keeps at most two decimals and drops trailing zeros: 2.5 gives "2.5", 3 gives
            // "3", and 1.234 gives "1.23".
            string amount = spotlight.ToString("0.##", CultureInfo.InvariantCulture);
            // Values within 0.0001 of 1 count as singular, so 1 reads "1 second" and 1.5 reads
            // "1.5 seconds".
            string unit = Loc.T(Math.Abs(spotlight - 1f) < 0.0001f ? "second" : "seconds");
            // noparse makes the whole formatted phrase display as literal text inside the link.
            return "<link=\"timing\"><u><noparse>" + Loc.F("advances after {0} {1}", amount, unit) + "</noparse></u></link>";
        }

        /// <summary>
        /// Returns an empty string when there is no frame, otherwise a single sentence with a
        /// "caption" link.
        /// </summary>
        private string BuildHeaderSentence(FrameData fd)
        {
            if (fd == null)
            {
                return "";
            }
            StoryRegistry registry = StoryRegistry.Instance;
            // GetEffectiveText receives nulls when the registry is missing; its result decides
            // between the placeholder and the real caption.
            string caption = LanguageBankHelper.GetEffectiveText(registry?.GetLanguageBankForElement(fd.id), registry?.GetElementTextId(fd.id));
            // A blank or whitespace-only caption becomes a placeholder link. A real caption is
            // trimmed and wrapped in noparse so its characters are not read as rich-text tags.
            string captionLink = string.IsNullOrWhiteSpace(caption)
                ? "<link=\"caption\"><u>" + Loc.T("nothing described yet") + "</u></link>"
                : "<link=\"caption\"><u><noparse>" + caption.Trim() + "</noparse></u></link>";
            return Loc.F("This picture shows {0}.", captionLink);
        }

        private string BuildDialogueHeaderSentence(DialogueData dd)
        {
            if (dd == null)
            {
                return "";
            }
            // The bubble phrase is picked from no_bubble and translated before it goes into the
            // "bubble" link.
            string bubbleText = Loc.T(dd.no_bubble ? "does not have a bubble" : "has a bubble");
            string bubbleLink = "<link=\"bubble\"><u><noparse>" + bubbleText + "</noparse></u></link>";
            string timingClause = BuildTimingClause(dd.timing_override, dd.spotlight);
            // For example, no_bubble false, timing_override true and spotlight 2 give "The
            // dialogue has a bubble and advances after 2 seconds.", with both clauses clickable.
            return Loc.F("The dialogue {0} and {1}.", bubbleLink, timingClause);
        }

        private string BuildBeginningHeaderSentence(BeginningData bd, bool isOrigin)
        {
            // A null record and a null name both become "" and then the "(unnamed)" placeholder; a
            // whitespace-only name also counts as empty after Trim.
            string name = bd != null ? (bd.name ?? "").Trim() : "";
            string displayName = string.IsNullOrEmpty(name) ? Loc.T("(unnamed)") : name;
            string nameLink = "<link=\"name\"><u><noparse>" + displayName + "</noparse></u></link>";
            string nameSentence = Loc.F("This entry point to the chapter is named {0}.", nameLink);
            // For the origin, the phrase is bold but not a link; otherwise it is an "origin" link,
            // so only a non-origin beginning offers that click.
            string originPart = isOrigin
                ? "<b>" + Loc.T("is", "the series entry point") + "</b>"
                : "<link=\"origin\"><u>" + Loc.T("is not", "the series entry point") + "</u></link>";
            return nameSentence + " " + Loc.F("It {0} the entry point of the series.", originPart);
        }

        private string BuildEocHeaderSentence(EocData ed)
        {
            // Name handling matches the beginning sentence. A chapter ending has only the "name"
            // link, which is also the only link OnHeaderSentenceLinkClicked handles for that type.
            string name = ed != null ? (ed.name ?? "").Trim() : "";
            string displayName = string.IsNullOrEmpty(name) ? Loc.T("(unnamed)") : name;
            string nameLink = "<link=\"name\"><u><noparse>" + displayName + "</noparse></u></link>";
            return Loc.F("This ending to the chapter is named {0}.", nameLink);
        }

        private string BuildSoundHeaderSentence(SoundData sd)
        {
            if (sd == null)
            {
                return "";
            }
            // The audio ids "music" and "sfx" stand for all music or all sound effects. They
            // always take the fade-out wording, even when fade_out is 0, and are never looked up
            // in the AudioManager bank.
            bool isFadeOut = sd.fade_out > 0f || sd.audio_id == "music" || sd.audio_id == "sfx";
            AudioManagerData audio = !string.IsNullOrEmpty(sd.audio_id) && sd.audio_id != "music" && sd.audio_id != "sfx"
                ? BankManager.Instance?.AudioManager.Get(sd.audio_id)
                : null;
            if (isFadeOut)
            {
                // The target is chosen in order: all music, all sound effects, the described audio
                // as a link, or a generic "a sound" link when no description exists.
                string target = sd.audio_id == "music" ? Loc.T("all music")
                    : sd.audio_id == "sfx" ? Loc.T("all sound effects")
                    : audio != null && !string.IsNullOrWhiteSpace(audio.description)
                        ? "<link=\"audio\"><u><noparse>" + audio.description + "</noparse></u></link>"
                        : "<link=\"audio\"><u>" + Loc.T("a sound") + "</u></link>";
                // For example, audio_id "music" with fade_out 0 gives "This fades out all music
                // instantly.", because FadeClause prints "instantly" for zero.
                return Loc.F("This fades out {0} {1}.", target, FadeClause(sd.fade_out, "fade_out"));
            }
            // For playback, audio with no description is treated the same as no audio, and the
            // sentence asks the user to pick one.
            if (audio == null || string.IsNullOrWhiteSpace(audio.description))
            {
                return Loc.F("This sound doesn't have any audio yet — {0}.", "<link=\"audio\"><u>" + Loc.T("pick one") + "</u></link>");
            }
            string audioLink = "<link=\"audio\"><u><noparse>" + audio.description + "</noparse></u></link>";
            string sentence = Loc.F("This plays {0}. It fades in {1}.", audioLink, FadeClause(sd.fade_in, "fade_in"));
            // The wait sentence is added only for non-looping audio; looping audio gets none.
            if (!audio.loop)
            {
                sentence = sentence + " " + Loc.F("We {0} for it to finish before moving on.",
                    "<link=\"wait\"><u>" + Loc.T(sd.wait ? "wait" : "don't wait") + "</u></link>");
            }
            return sentence;
        }

        /// <summary>
        /// Positive seconds give "over N second(s)", using the same two-decimal format and singular
        /// rule as BuildTimingClause; zero or negative seconds give "instantly". linkId becomes the
        /// link id, such as "fade_in" or "fade_out".
        /// </summary>
        private static string FadeClause(float seconds, string linkId)
        {
            if (seconds > 0f)
            {
                string amount = seconds.ToString("0.##", CultureInfo.InvariantCulture);
                string unit = Loc.T(Math.Abs(seconds - 1f) < 0.0001f ? "second" : "seconds");
                return Loc.F("over {0}", "<link=\"" + linkId + "\"><u>" + amount + " " + unit + "</u></link>");
            }
            return "<link=\"" + linkId + "\"><u>" + Loc.T("instantly") + "</u></link>";
        }

        private string BuildActionHeaderSentence(string actionId)
        {
            // An unknown action id gives an empty header.
            ActionData action = BankManager.Instance?.Actions.Get(actionId);
            if (action == null)
            {
                return "";
            }
            // An action with no global, or whose global id is not in the bank, shows "(no
            // variable)".
            GlobalVariableData variable = !string.IsNullOrEmpty(action.@global) ? BankManager.Instance?.Globals.Get(action.@global) : null;
            string variableName = variable != null && !string.IsNullOrWhiteSpace(variable.description) ? variable.description : Loc.T("(no variable)");
            string variableLink = "<link=\"variable\"><u><noparse>" + variableName + "</noparse></u></link>";
            string announcedLink = "<link=\"announced\"><u>" + Loc.T(action.announced ? "announced" : "kept secret") + "</u></link>";
            // An empty announcement shows an ellipsis; otherwise it is put in quotes, and noparse
            // keeps it literal.
            string announcementText = string.IsNullOrWhiteSpace(action.announcement) ? "…" : "\"" + action.announcement + "\"";
            string announcementLink = "<link=\"announcement\"><u><noparse>" + announcementText + "</noparse></u></link>";
            // The announcement part is built first because every sentence below ends with it. It
            // reads "The player is told" when announced and "It would say" when kept secret.
            string announcementPart = " " + Loc.F("This change is {0}.", announcedLink) + " "
                + (action.announced
                    ? Loc.F("The player is told: {0}.", announcementLink)
                    : Loc.F("It would say: {0}.", announcementLink));

            // Without both a variable and an active operation, only the generic "This changes"
            // sentence can be built.
            ActionOperationData op = GetActiveActionOp(actionId);
            if (variable == null || op == null)
            {
                return Loc.F("This changes {0}.", variableLink) + announcementPart;
            }

            // For switches, operator "flip" gives "flips"; otherwise value "true" gives "turns
            // on", "false" gives "turns off", and anything else gives "changes".
            if (variable.type == GlobalType.Switch)
            {
                string switchVerb = Loc.T(op.@operator == "flip" ? "flips"
                    : op.value == "true" ? "turns on"
                    : op.value == "false" ? "turns off"
                    : "changes");
                string switchLink = "<link=\"operator\"><u>" + switchVerb + "</u></link>";
                return Loc.F("{0} {1}.", variableLink, switchLink) + announcementPart;
            }

            // Word variables always read "becomes" with the literal value, whatever the operator
            // is.
            if (variable.type == GlobalType.Word)
            {
                string word = string.IsNullOrEmpty(op.value) ? "…" : op.value;
                string wordLink = "<link=\"value\"><u><noparse>" + word + "</noparse></u></link>";
                return Loc.F("{0} becomes {1}.", variableLink, wordLink) + announcementPart;
            }

            // For the remaining types, the three divide variants share one wording, and any
            // operator not listed, such as "set", reads "becomes".
            string verb;
            switch (op.@operator)
            {
                case "increase":
                    verb = "increases by";
                    break;
                case "decrease":
                    verb = "decreases by";
                    break;
                case "multiply":
                    verb = "multiplies by";
                    break;
                case "divideCeil":
                    verb = "divides by";
                    break;
                case "divideFloor":
                    verb = "divides by";
                    break;
                case "divideExact":
                    verb = "divides by";
                    break;
                default:
                    verb = "becomes";
                    break;
            }
            string operatorLink = "<link=\"operator\"><u>" + Loc.T(verb) + "</u></link>";
            string valueText;
            // A literal value, or an empty one, is shown as typed, or as "…" when empty. A value
            // marked is_global holds a variable id and is shown by that variable's description,
            // falling back to the id.
            if (!op.is_global || string.IsNullOrEmpty(op.value))
            {
                valueText = string.IsNullOrEmpty(op.value) ? "…" : op.value;
            }
            else
            {
                valueText = BankManager.Instance?.Globals.Get(op.value)?.description ?? op.value;
            }
            string valueLink = "<link=\"value\"><u><noparse>" + valueText + "</noparse></u></link>";
            // For example, operator "increase", value "3" and is_global false give "Coins
            // increases by 3.", followed by the announcement sentences.
            return Loc.F("{0} {1} {2}.", variableLink, operatorLink, valueLink) + announcementPart;
        }

        private static ActionOperationData GetActiveActionOp(string actionId)
        {
            // Operations are stored as children of the action. The first one marked active, in
            // GetByParent order, is the one shown and edited; null means none is active.
            IEnumerable<ActionOperationData> ops = BankManager.Instance?.ActionOperations.GetByParent(actionId);
            if (ops == null)
            {
                return null;
            }
            foreach (ActionOperationData op in ops)
            {
                if (op.active)
                {
                    return op;
                }
            }
            return null;
        }

        private string BuildTurnHeaderSentence(string turnId)
        {
            StoryRegistry registry = StoryRegistry.Instance;
            // pairedTurnId names the linked element; without it, the sentence says the turn is not
            // linked yet.
            string pairedId = registry?.GetElement(turnId)?.pairedTurnId;
            if (string.IsNullOrEmpty(pairedId))
            {
                return Loc.T("All visual content is wiped from the screen, but this turn isn't linked to another sheet yet.");
            }
            // registry cannot be null here, because a null registry would have left pairedId empty
            // above.
            Element paired = registry.GetElement(pairedId);
            Sheet sheet = paired != null ? registry.GetSheet(paired.sheetId) : null;
            // A missing paired element or sheet, or a blank sheet name, falls back to "another
            // sheet". The name is shown bold inside noparse, not as a link.
            string sheetName = sheet != null && !string.IsNullOrWhiteSpace(sheet.name) ? sheet.name : Loc.T("another sheet");
            return Loc.F("All visual content is wiped from the screen, and the story continues on the sheet {0}.", "<b><noparse>" + sheetName + "</noparse></b>");
        }

        internal void OnHeaderSentenceLinkClicked(string linkId)
        {
            // Clicks act on the currently selected path entry and are ignored when nothing is
            // selected.
            PathEntry entry = SelectedEntry;
            if (entry == null)
            {
                return;
            }
            // Clicks are ignored while a quiz is running, so a second quiz never starts over an
            // open one.
            if (QuizRunner.Instance != null && QuizRunner.Instance.IsActive)
            {
                return;
            }
            // Dispatch goes by the selected element's type; the first match handles the click and
            // returns.
            if (entry.elementType == ElementType.Frame)
            {
                OpenFrameDeetsQuiz(entry.elementId, linkId);
                return;
            }
            if (entry.elementType == ElementType.Dialogue)
            {
                // linkId is passed straight in as the step id, so "bubble" and "timing" open those
                // steps and any other id is logged and ignored.
                OpenDialogueDeetsQuiz(entry.elementId, linkId);
                return;
            }
            if (entry.elementType == ElementType.Beginning)
            {
                OnBeginningLinkClicked(entry.elementId, linkId);
                return;
            }
            // Chapter endings react only to the "name" link.
            if (entry.elementType == ElementType.EndOfChapter && linkId == "name")
            {
                OpenEocNameQuiz(entry.elementId);
                return;
            }
            if (entry.elementType == ElementType.Sound)
            {
                OnSoundLinkClicked(entry.elementId, linkId);
                return;
            }
            if (entry.elementType == ElementType.Action)
            {
                OnActionLinkClicked(entry.elementId, linkId);
                return;
            }
            if (entry.elementType == ElementType.Evaluate)
            {
                OnEvaluateLinkClicked(linkId);
                return;
            }
            if (entry.elementType == ElementType.Risk)
            {
                OnRiskLinkClicked(linkId);
                return;
            }
            // Any element type not matched above falls through without doing anything.
            if (entry.elementType == ElementType.Choice)
            {
                OnChoiceLinkClicked(linkId);
            }
        }

        private void OnActionLinkClicked(string elementId, string linkId)
        {
            // "announced" flips the flag at once, with no quiz, and saves it.
            if (linkId == "announced")
            {
                ActionData action = BankManager.Instance?.Actions.Get(elementId);
                if (action == null)
                {
                    return;
                }
                action.announced = !action.announced;
                BankManager.Instance.Actions.Update(action);
                StoryRegistry.Instance?.NotifyChanged();
                return;
            }
            if (linkId == "announcement")
            {
                OpenActionAnnouncementQuiz(elementId);
                return;
            }
            // "variable" opens the logic panel's pick mode. The callback runs when the user picks,
            // and an empty pick is treated as a cancel.
            if (linkId == "variable")
            {
                LogicManagerPanel.Instance?.OpenPickMode(picked =>
                {
                    if (string.IsNullOrEmpty(picked))
                    {
                        return;
                    }
                    ActionData action = BankManager.Instance?.Actions.Get(elementId);
                    if (action == null)
                    {
                        return;
                    }
                    // The old type is read before the global is overwritten; an action with no
                    // global has no old type.
                    GlobalType? oldType = string.IsNullOrEmpty(action.@global)
                        ? null
                        : BankManager.Instance?.Globals.Get(action.@global)?.type;
                    GlobalType? newType = BankManager.Instance?.Globals.Get(picked)?.type;
                    action.@global = picked;
                    BankManager.Instance.Actions.Update(action);
                    // The operation is reset only when the picked variable exists and its type
                    // differs. Moving from a Number to a Switch variable resets it to set "true",
                    // while picking another Number keeps the operator and value. A picked id
                    // missing from the bank is still stored but triggers no reset.
                    if (newType.HasValue && oldType != newType)
                    {
                        ResetActionOperation(elementId, newType.Value);
                    }
                    StoryRegistry.Instance?.NotifyChanged();
                });
                return;
            }
            // "value" on a global-valued operation opens the picker limited to GlobalType.Number;
            // a literal value opens the action quiz at its "value" step instead.
            if (linkId == "value")
            {
                ActionOperationData op = GetActiveActionOp(elementId);
                if (op != null && op.is_global)
                {
                    LogicManagerPanel.Instance?.OpenPickMode(picked =>
                    {
                        if (string.IsNullOrEmpty(picked))
                        {
                            return;
                        }
                        // The active operation is read again when the pick arrives, since it may
                        // have changed while the panel was open.
                        ActionOperationData current = GetActiveActionOp(elementId);
                        if (current == null)
                        {
                            return;
                        }
                        current.value = picked;
                        current.is_global = true;
                        BankManager.Instance.ActionOperations.Update(current);
                        StoryRegistry.Instance?.NotifyChanged();
                    }, GlobalType.Number);
                    return;
                }
                InputHandler.Instance?.ElementCreator?.OpenActionQuiz(elementId, "value");
                return;
            }
            // Any other link id, including "operator", opens the action quiz at its "operator"
            // step.
            InputHandler.Instance?.ElementCreator?.OpenActionQuiz(elementId, "operator");
        }

        private void ResetActionOperation(string elementId, GlobalType newType)
        {
            // Uses the active operation or, if there is none, creates one under the action; if
            // neither yields one, nothing is reset.
            ActionOperationData op = GetActiveActionOp(elementId) ?? BankManager.Instance?.ActionOperations.CreateForParent(elementId);
            if (op == null)
            {
                return;
            }
            // Each listed type resets to operator "set" with a literal starting value: "0" for
            // numbers, "true" for switches and "" for words. is_global is cleared so the value is
            // not read as a variable id.
            switch (newType)
            {
                case GlobalType.Number:
                    op.@operator = "set";
                    op.value = "0";
                    op.is_global = false;
                    break;
                case GlobalType.Switch:
                    op.@operator = "set";
                    op.value = "true";
                    op.is_global = false;
                    break;
                case GlobalType.Word:
                    op.@operator = "set";
                    op.value = "";
                    op.is_global = false;
                    break;
            }
            // The operation is saved even when newType matches none of the cases, leaving its
            // fields as they were.
            BankManager.Instance.ActionOperations.Update(op);
        }

        /// <summary>
        /// Maps comparison symbols to readable phrases; an unknown symbol is returned unchanged.
        /// </summary>
        private static string EvalOperatorPhrase(string op)
        {
            switch (op)
            {
                case "==":
                    return Loc.T("is");
                case "!=":
                    return Loc.T("is not");
                case ">":
                    return Loc.T("is greater than");
                case "<":
                    return Loc.T("is less than");
                case ">=":
                    return Loc.T("is at least");
                case "<=":
                    return Loc.T("is at most");
                default:
                    return op;
            }
        }

        /// <summary>
        /// Maps English labels back to symbols; any label not listed falls back to "==".
        /// </summary>
        private static string EvalOperatorFromLabel(string label)
        {
            switch (label)
            {
                case "is equal to":
                    return "==";
                case "is not equal to":
                    return "!=";
                case "is at least":
                    return ">=";
                case "is greater than":
                    return ">";
                case "is at most":
                    return "<=";
                case "is less than":
                    return "<";
                default:
                    return "==";
            }
        }

        /// <summary>
        /// Returns the outgoing connection for a gate index. chosenGate is clamped, so with three
        /// connections 5 gives index 2 and -1 gives index 0. A missing fork, or one with no
        /// connections, gives null.
        /// </summary>
        private static string GetActiveEvaluateCaseId(string forkId, int chosenGate)
        {
            Element fork = StoryRegistry.Instance?.GetElement(forkId);
            if (fork == null || fork.outgoingConnections.Count == 0)
            {
                return null;
            }
            int index = Mathf.Clamp(chosenGate, 0, fork.outgoingConnections.Count - 1);
            return fork.outgoingConnections[index];
        }

        private static EvaluateConditionData GetPrimaryEvaluateCondition(string caseId)
        {
            // As in GetActiveActionOp, the first active condition under the case wins, and null
            // means none is active.
            IEnumerable<EvaluateConditionData> conditions = BankManager.Instance?.EvaluateConditions.GetByParent(caseId);
            if (conditions == null)
            {
                return null;
            }
            foreach (EvaluateConditionData condition in conditions)
            {
                if (condition.active)
                {
                    return condition;
                }
            }
            return null;
        }

        public static string EvalConditionPlain(EvaluateConditionData c)
        {
            if (c.key_event)
            {
                return KeyEventPhrase(c.@global);
            }
            GlobalVariableData variable = BankManager.Instance?.Globals.Get(c.@global);
            // Falls back to the raw id when the variable is missing or has no description.
            string variableName = variable != null && !string.IsNullOrWhiteSpace(variable.description) ? variable.description : c.@global;
            string valueText;
            // For switches, only the value "true" shows "on" and anything else shows "off"; other
            // literals show as stored. A global-valued comparison shows the other variable's
            // description, or its id.
            if (!c.is_global || string.IsNullOrEmpty(c.value))
            {
                valueText = variable != null && variable.type == GlobalType.Switch
                    ? Loc.T(c.value == "true" ? "on" : "off")
                    : c.value;
            }
            else
            {
                valueText = BankManager.Instance?.Globals.Get(c.value)?.description ?? c.value;
            }
            // Switches always read "is" and ignore the stored operator: a switch described "Door
            // open" with value "true" gives "Door open is on". A number "Coins" with ">=" and "5"
            // gives "Coins is at least 5".
            if (variable != null && variable.type == GlobalType.Switch)
            {
                return Loc.F("{0} is {1}", variableName, valueText);
            }
            return Loc.F("{0} {1} {2}", variableName, EvalOperatorPhrase(c.@operator), valueText);
        }
    }
}
