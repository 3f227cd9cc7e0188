/*
 * Routes editor requests for story elements to the BankManager bank that holds each element type,
 * choosing the bank either from an ElementType value or from the prefix of an element ID. Every
 * method that touches a bank returns null or does nothing until BankManager reports IsInitialized.
 * ID-based methods pass the ID through GetIdPrefix and match the result against one fixed prefix
 * table, repeated in four switches that have to stay in step. GetOrCreateElementData chains
 * lookup, creation, chapter stamping, ApplyDefaults and UpdateDataInBank, then marks
 * BankManagerBehaviour dirty when one exists.
 */
using System.Collections.Generic;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Bridge class that maps ElementType to the appropriate Bank for GoToElementWindow.
    /// </summary>
    public static class ElementBankBridge
    {
        /// <summary>
        /// Get the bank for a given ElementType.
        /// </summary>
        public static object GetElementBank(ElementType elementType)
        {
            // The result is typed as object, so the caller casts it to the bank it expects for
            // elementType. An uninitialized manager and an unlisted type both give null, so
            // callers cannot tell these two cases apart.
            var bankManager = BankManager.Instance;
            if (!bankManager.IsInitialized)
            {
                return null;
            }

            switch (elementType)
            {
                case ElementType.Frame: return bankManager.Frames;
                case ElementType.Dialogue: return bankManager.Dialogues;
                case ElementType.Sound: return bankManager.Sounds;
                case ElementType.Action: return bankManager.Actions;
                case ElementType.Description: return bankManager.Descriptions;
                case ElementType.ChoiceCase: return bankManager.ChoiceCases;
                case ElementType.EvaluateCase: return bankManager.EvaluateCases;
                case ElementType.RiskCase: return bankManager.RiskCases;
                case ElementType.Choice: return bankManager.Choices;
                case ElementType.Evaluate: return bankManager.Evaluates;
                case ElementType.Risk: return bankManager.Risks;
                case ElementType.Homecoming: return bankManager.Homecomings;
                case ElementType.Beginning: return bankManager.Beginnings;
                case ElementType.Turn: return bankManager.Turns;
                // EndOfChapter elements live in the Eocs bank; in the ID-based methods below their
                // prefix is "z".
                case ElementType.EndOfChapter: return bankManager.Eocs;
                default: return null;
            }
        }

        /// <summary>
        /// Create element data for a given ElementType.
        /// </summary>
        public static IBankData CreateElementData(ElementType elementType)
        {
            var bankManager = BankManager.Instance;
            if (!bankManager.IsInitialized)
            {
                return null;
            }

            IBankData data;
            // Each case calls Create on the bank for elementType. An unlisted type leaves data
            // null, which then fails the ElementData pattern below and is returned as null.
            switch (elementType)
            {
                case ElementType.Frame: data = bankManager.Frames.Create(); break;
                case ElementType.Dialogue: data = bankManager.Dialogues.Create(); break;
                case ElementType.Sound: data = bankManager.Sounds.Create(); break;
                case ElementType.Action: data = bankManager.Actions.Create(); break;
                case ElementType.Description: data = bankManager.Descriptions.Create(); break;
                case ElementType.ChoiceCase: data = bankManager.ChoiceCases.Create(); break;
                case ElementType.EvaluateCase: data = bankManager.EvaluateCases.Create(); break;
                case ElementType.RiskCase: data = bankManager.RiskCases.Create(); break;
                case ElementType.Choice: data = bankManager.Choices.Create(); break;
                case ElementType.Evaluate: data = bankManager.Evaluates.Create(); break;
                case ElementType.Risk: data = bankManager.Risks.Create(); break;
                case ElementType.Homecoming: data = bankManager.Homecomings.Create(); break;
                case ElementType.Beginning: data = bankManager.Beginnings.Create(); break;
                case ElementType.Turn: data = bankManager.Turns.Create(); break;
                case ElementType.EndOfChapter: data = bankManager.Eocs.Create(); break;
                default: data = null; break;
            }

            // Set chapter for ElementData types
            if (data is ElementData elementData)
            {
                // Only ElementData subclasses carry a chapter. A new element is stamped with the
                // chapter currently open in StoryRegistry, or with an empty string when no chapter
                // is known.
                elementData.chapter = GetCurrentChapterId();
            }

            return data;
        }

        /// <summary>
        /// Get current chapter ID from StoryRegistry.
        /// </summary>
        private static string GetCurrentChapterId()
        {
            if (StoryRegistry.Instance != null)
            {
                // A null CurrentChapterId also collapses to an empty string, so this method never
                // returns null.
                return StoryRegistry.Instance.CurrentChapterId ?? "";
            }
            return "";
        }

        /// <summary>
        /// Get element data by ID.
        /// </summary>
        public static IBankData GetElementData(string id)
        {
            // A null or empty ID returns before BankManager is touched.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            var bankManager = BankManager.Instance;
            if (!bankManager.IsInitialized)
            {
                return null;
            }

            // Worked prefixes: "f_12" gives "f" (Frames), "cc_3" gives "cc" (ChoiceCases) and
            // "c_3" gives "c" (Choices). An ID with no underscore gives "", which reaches the
            // default case and returns null.
            string prefix = GetIdPrefix(id);

            // The switch compares the whole prefix, not its first letter, so "de" (Description)
            // and "d" (Dialogue) stay distinct, as do "ev" (EvaluateCase) and "e" (Evaluate).
            // Matching is exact and case-sensitive.
            switch (prefix)
            {
                case "f": return bankManager.Frames.Get(id);
                case "d": return bankManager.Dialogues.Get(id);
                case "s": return bankManager.Sounds.Get(id);
                case "a": return bankManager.Actions.Get(id);
                case "de": return bankManager.Descriptions.Get(id);
                case "cc": return bankManager.ChoiceCases.Get(id);
                case "ev": return bankManager.EvaluateCases.Get(id);
                case "rc": return bankManager.RiskCases.Get(id);
                case "c": return bankManager.Choices.Get(id);
                case "e": return bankManager.Evaluates.Get(id);
                case "r": return bankManager.Risks.Get(id);
                case "h": return bankManager.Homecomings.Get(id);
                case "b": return bankManager.Beginnings.Get(id);
                case "t": return bankManager.Turns.Get(id);
                case "z": return bankManager.Eocs.Get(id);
                default: return null;
            }
        }

        /// <summary>
        /// Deactivate element data by ID (marks as inactive without removing from bank).
        /// </summary>
        public static void DeactivateElementData(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            var bankManager = BankManager.Instance;
            if (!bankManager.IsInitialized)
            {
                return;
            }

            string prefix = GetIdPrefix(id);

            // An ID whose prefix matches no case is ignored without a log or an error.
            switch (prefix)
            {
                case "f": bankManager.Frames.Deactivate(id); break;
                case "d": bankManager.Dialogues.Deactivate(id); break;
                case "s": bankManager.Sounds.Deactivate(id); break;
                case "a": bankManager.Actions.Deactivate(id); break;
                case "de": bankManager.Descriptions.Deactivate(id); break;
                case "cc": bankManager.ChoiceCases.Deactivate(id); break;
                case "ev": bankManager.EvaluateCases.Deactivate(id); break;
                case "rc": bankManager.RiskCases.Deactivate(id); break;
                case "c": bankManager.Choices.Deactivate(id); break;
                case "e": bankManager.Evaluates.Deactivate(id); break;
                case "r": bankManager.Risks.Deactivate(id); break;
                case "h": bankManager.Homecomings.Deactivate(id); break;
                case "b": bankManager.Beginnings.Deactivate(id); break;
                case "t": bankManager.Turns.Deactivate(id); break;
                case "z": bankManager.Eocs.Deactivate(id); break;
            }
        }

        /// <summary>
        /// Reactivate element data by ID.
        /// </summary>
        public static void ReactivateElementData(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            var bankManager = BankManager.Instance;
            if (!bankManager.IsInitialized)
            {
                return;
            }

            string prefix = GetIdPrefix(id);

            // Mirrors DeactivateElementData case for case, so a new element type must be added to
            // both switches with the same prefix.
            switch (prefix)
            {
                case "f": bankManager.Frames.Reactivate(id); break;
                case "d": bankManager.Dialogues.Reactivate(id); break;
                case "s": bankManager.Sounds.Reactivate(id); break;
                case "a": bankManager.Actions.Reactivate(id); break;
                case "de": bankManager.Descriptions.Reactivate(id); break;
                case "cc": bankManager.ChoiceCases.Reactivate(id); break;
                case "ev": bankManager.EvaluateCases.Reactivate(id); break;
                case "rc": bankManager.RiskCases.Reactivate(id); break;
                case "c": bankManager.Choices.Reactivate(id); break;
                case "e": bankManager.Evaluates.Reactivate(id); break;
                case "r": bankManager.Risks.Reactivate(id); break;
                case "h": bankManager.Homecomings.Reactivate(id); break;
                case "b": bankManager.Beginnings.Reactivate(id); break;
                case "t": bankManager.Turns.Reactivate(id); break;
                case "z": bankManager.Eocs.Reactivate(id); break;
            }
        }

        /// <summary>
        /// Get element type from ID prefix.
        /// </summary>
        public static ElementType? GetElementType(string id)
        {
            // Uses no BankManager, so it also works before the banks are initialized. It answers
            // from the prefix alone and does not check that an element with this ID exists.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            string prefix = GetIdPrefix(id);

            switch (prefix)
            {
                case "f": return ElementType.Frame;
                case "d": return ElementType.Dialogue;
                case "s": return ElementType.Sound;
                case "a": return ElementType.Action;
                case "de": return ElementType.Description;
                case "cc": return ElementType.ChoiceCase;
                case "ev": return ElementType.EvaluateCase;
                case "rc": return ElementType.RiskCase;
                case "c": return ElementType.Choice;
                case "e": return ElementType.Evaluate;
                case "r": return ElementType.Risk;
                case "h": return ElementType.Homecoming;
                case "b": return ElementType.Beginning;
                case "t": return ElementType.Turn;
                case "z": return ElementType.EndOfChapter;
                default: return null;
            }
        }

        /// <summary>
        /// Extract the type prefix from an element ID: the text before its last underscore.
        /// </summary>
        public static string GetIdPrefix(string id)
        {
            // Null or empty input gives "" instead of throwing, so callers can pass IDs through
            // unchecked.
            if (string.IsNullOrEmpty(id))
            {
                return "";
            }

            // Splitting on the last underscore lets a prefix itself contain underscores: "a_b_7"
            // yields "a_b", which matches no type.
            int lastUnderscore = id.LastIndexOf('_');
            // A result of -1 (no underscore, as in "f12") and a result of 0 (leading underscore,
            // as in "_12") both give an empty prefix, which no switch case matches.
            if (lastUnderscore <= 0)
            {
                return "";
            }

            // Substring(0, lastUnderscore) drops the underscore and everything after it, so
            // "rc_42" becomes "rc".
            return id.Substring(0, lastUnderscore);
        }

        /// <summary>
        /// Get or create element data by ID. If the element doesn't exist, creates a new bank entry
        /// with the given ID and default values.
        /// </summary>
        public static IBankData GetOrCreateElementData(string id, ElementType elementType)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            var bankManager = BankManager.Instance;
            if (!bankManager.IsInitialized)
            {
                return null;
            }

            // First try to get existing
            var existing = GetElementData(id);
            // The lookup picks the bank from the ID's prefix, while the creation below picks it
            // from elementType. An existing entry is returned unchanged: it gets no defaults, no
            // chapter stamp and no dirty mark.
            if (existing != null)
            {
                return existing;
            }

            // Create new with the ID
            IBankData data;
            // Each case passes the caller's ID to CreateWithId on the bank for elementType. An
            // unlisted type leaves data null, so none of the follow-up steps run and null is
            // returned.
            switch (elementType)
            {
                case ElementType.Frame: data = bankManager.Frames.CreateWithId(id); break;
                case ElementType.Dialogue: data = bankManager.Dialogues.CreateWithId(id); break;
                case ElementType.Sound: data = bankManager.Sounds.CreateWithId(id); break;
                case ElementType.Action: data = bankManager.Actions.CreateWithId(id); break;
                case ElementType.Description: data = bankManager.Descriptions.CreateWithId(id); break;
                case ElementType.ChoiceCase: data = bankManager.ChoiceCases.CreateWithId(id); break;
                case ElementType.EvaluateCase: data = bankManager.EvaluateCases.CreateWithId(id); break;
                case ElementType.RiskCase: data = bankManager.RiskCases.CreateWithId(id); break;
                case ElementType.Choice: data = bankManager.Choices.CreateWithId(id); break;
                case ElementType.Evaluate: data = bankManager.Evaluates.CreateWithId(id); break;
                case ElementType.Risk: data = bankManager.Risks.CreateWithId(id); break;
                case ElementType.Homecoming: data = bankManager.Homecomings.CreateWithId(id); break;
                case ElementType.Beginning: data = bankManager.Beginnings.CreateWithId(id); break;
                case ElementType.Turn: data = bankManager.Turns.CreateWithId(id); break;
                case ElementType.EndOfChapter: data = bankManager.Eocs.CreateWithId(id); break;
                default: data = null; break;
            }

            // Order matters here. The chapter and defaults are set on the object first, then
            // UpdateDataInBank writes it back, and only after that is the manager marked dirty, so
            // the queued save sees the filled-in entry.
            if (data != null)
            {
                // Set chapter for ElementData types
                if (data is ElementData elementData)
                {
                    // This runs before UpdateDataInBank, so the chapter is part of what is written
                    // back to the bank.
                    elementData.chapter = GetCurrentChapterId();
                }

                // Apply default values for new elements
                ApplyDefaults(data, elementType);

                // Update the bank so IsModified flag is set and value is persisted
                UpdateDataInBank(data, elementType);

                // Queue bank for save now so the new ID is persisted even before
                // the user fills in any fields.
                if (BankManagerBehaviour.Instance != null)
                    BankManagerBehaviour.Instance.MarkDirty();

                // Logs only when an entry was actually created; a hit on an existing entry returns
                // earlier without logging.
                UnityEngine.Debug.Log($"[ElementBankBridge] Created bank data for {id}");
            }

            return data;
        }

        /// <summary>
        /// Apply default values to newly created element data.
        /// </summary>
        public static void ApplyDefaults(IBankData data, ElementType elementType)
        {
            // Only Frame, Dialogue, Sound, Description, ChoiceCase, RiskCase and Choice receive
            // defaults; the other eight types keep their initial field values. Each case also
            // checks the runtime class, so data whose class does not match elementType is left
            // untouched.
            switch (elementType)
            {
                case ElementType.Frame:
                    if (data is FrameData frame)
                    {
                        // entry_angle stays at -1, so FrameData derives the motion from "rtl":
                        // AngleFor("rtl") falls to its default of 180 degrees, and EntryOffset
                        // returns 1 because the animation is not "center".
                        frame.animation = "rtl";
                        // Worked values: SpeedFor(312.5) computes log2(312.5 / 312.5) = 0 and
                        // returns 3, and SlideSpeedFor(3) computes 312.5 * 2^0 = 312.5, so this
                        // value and speed 3 map onto each other exactly.
                        frame.slide_speed = 312.5f; // speed notch 3, used directly when entry_speed is unset
                        frame.fade = 0f;
                        // text_id receives whatever CreateFrameEntry returns, so each frame built
                        // through this path is linked to a language entry from the start.
                        frame.text_id = LanguageBankHelper.CreateFrameEntry("", 0, 0, 1920, "center");
                    }
                    break;

                case ElementType.Dialogue:
                    if (data is DialogueData dialogue)
                    {
                        dialogue.no_bubble = false;
                        // Dialogue is the only type seeded with visible placeholder text; frames
                        // and descriptions pass an empty first argument instead.
                        dialogue.text_id = LanguageBankHelper.CreateDialogueEntry("New dialogue", "", 600, "center");
                    }
                    break;

                case ElementType.Sound:
                    if (data is SoundData sound)
                    {
                        // All three sound fields are set explicitly here rather than left to their
                        // initial values.
                        sound.fade_in = 0f;
                        sound.fade_out = 0f;
                        sound.wait = false;
                    }
                    break;

                case ElementType.Description:
                    if (data is DescriptionData description)
                    {
                        description.text_id = LanguageBankHelper.CreateDescriptionEntry("", 0, 0, 1920, "center");
                    }
                    break;

                case ElementType.ChoiceCase:
                    if (data is ChoiceCaseData choiceCase)
                    {
                        choiceCase.text_id = LanguageBankHelper.CreateChoiceButtonEntry("Choice", 384, "center");
                    }
                    break;

                case ElementType.RiskCase:
                    if (data is RiskCaseData riskCase)
                    {
                        // RiskCase is the only case that sets a numeric weight, starting it at 1
                        // together with the operator string "Multiply".
                        riskCase.weight = 1f;
                        riskCase.mod_operator = "Multiply";
                        riskCase.text_id = LanguageBankHelper.CreateRiskWeightEntry("Outcome", 384, "center");
                    }
                    break;

                case ElementType.Choice:
                    // Seed two placeholder options when the bank has none yet.
                    if (data is ChoiceData && BankManager.Instance.ChoiceOptions.CountByParent(data.Id) == 0)
                    {
                        // Two calls add two options. The CountByParent check above stops a Choice
                        // that already has options in the bank from getting more. Without a
                        // StoryRegistry instance both calls are skipped and the choice starts with
                        // no options.
                        StoryRegistry.Instance?.AddChoiceOption(data.Id);
                        StoryRegistry.Instance?.AddChoiceOption(data.Id);
                    }
                    break;
            }
        }

        /// <summary>
        /// Update data in the appropriate bank.
        /// </summary>
        private static void UpdateDataInBank(IBankData data, ElementType elementType)
        {
            // An uninitialized manager returns here without writing anything, so the data exists
            // only as a detached object.
            var bankManager = BankManager.Instance;
            if (!bankManager.IsInitialized)
            {
                return;
            }

            // Each case writes through the bank's typed Update. The runtime class check means data
            // that does not match elementType is not written, and no error is raised.
            switch (elementType)
            {
                case ElementType.Frame:
                    if (data is FrameData frame)
                        bankManager.Frames.Update(frame);
                    break;

                case ElementType.Dialogue:
                    if (data is DialogueData dialogue)
                        bankManager.Dialogues.Update(dialogue);
                    break;

                case ElementType.Sound:
                    if (data is SoundData sound)
                        bankManager.Sounds.Update(sound);
                    break;

                case ElementType.Action:
                    if (data is ActionData action)
                        bankManager.Actions.Update(action);
                    break;

                case ElementType.Description:
                    if (data is DescriptionData description)
                        bankManager.Descriptions.Update(description);
                    break;

                case ElementType.ChoiceCase:
                    if (data is ChoiceCaseData choiceCase)
                        bankManager.ChoiceCases.Update(choiceCase);
                    break;

                case ElementType.EvaluateCase:
                    if (data is EvaluateCaseData evaluateCase)
                        bankManager.EvaluateCases.Update(evaluateCase);
                    break;

                case ElementType.RiskCase:
                    if (data is RiskCaseData riskCase)
                        bankManager.RiskCases.Update(riskCase);
                    break;

                case ElementType.Choice:
                    if (data is ChoiceData choice)
                        bankManager.Choices.Update(choice);
                    break;

                case ElementType.Evaluate:
                    if (data is EvaluateData evaluate)
                        bankManager.Evaluates.Update(evaluate);
                    break;

                case ElementType.Risk:
                    if (data is RiskData risk)
                        bankManager.Risks.Update(risk);
                    break;

                case ElementType.Homecoming:
                    if (data is HomecomingData homecoming)
                        bankManager.Homecomings.Update(homecoming);
                    break;

                case ElementType.Beginning:
                    if (data is BeginningData beginning)
                        bankManager.Beginnings.Update(beginning);
                    break;

                case ElementType.Turn:
                    if (data is TurnData turn)
                        bankManager.Turns.Update(turn);
                    break;

                case ElementType.EndOfChapter:
                    // EocData goes to the Eocs bank, matching the EndOfChapter mapping in
                    // GetElementBank and CreateElementData.
                    if (data is EocData eoc)
                        bankManager.Eocs.Update(eoc);
                    break;
            }
        }
    }
}
