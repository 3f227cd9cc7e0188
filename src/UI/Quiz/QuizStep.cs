using System;
using System.Collections.Generic;

namespace MiroRo.UI.Quiz
{
    /// <summary>
    /// One question of a <see cref="QuizDefinition"/>. The answer is stored under <see cref="Id"/>;
    /// two steps may share an Id when their Conditions never hold together. Prompt stays writable
    /// because some Conditions rewrite it as the answers change.
    /// </summary>
    public class QuizStep
    {
        public string Id;
        /// <summary>"{0}" in the prompt is filled with the answer once given.</summary>
        public string Prompt;
        public QuizInputType InputType;
        public QuizDisplayMode DisplayMode;

        // ---- options ----
        /// <summary>The values stored as the answer.</summary>
        public string[] Options;
        /// <summary>What is shown for each option; the values themselves when null.</summary>
        public string[] OptionLabels;
        /// <summary>The option the Enter key picks.</summary>
        public string EnterOption;
        /// <summary>Names a cancel control under the step, which cancels the whole quiz.</summary>
        public string CancelLabel;
        /// <summary>
        /// Given the picked option and a resume callback, takes over (a picker, a side job).
        /// resume(value, display) answers the step; resume(null, null) leaves it open.
        /// </summary>
        public Action<string, Action<string, string>> OptionInterceptor;
        /// <summary>The interceptor starts as soon as the step opens, with the first option.</summary>
        public bool AutoLaunchInterceptor;

        /// <summary>Asked only while this holds for the answers so far; null asks always.</summary>
        public Func<Dictionary<string, string>, bool> Condition;
        /// <summary>Given the typed value and the answers so far, an error to show, or null to accept.</summary>
        public Func<string, Dictionary<string, string>, string> Validate;

        // ---- text input ----
        public string DefaultValue;
        public string Placeholder;
        /// <summary>One short line instead of the full-width box.</summary>
        public bool CompactInput;
        /// <summary>Height of a full-width box as a part of the screen height; 0 keeps the usual.</summary>
        public float InputHeightFraction;
        public bool NumericOnly;
        /// <summary>Counts down the lines left as the box fills.</summary>
        public bool ShowLineBudget;
        /// <summary>A clickable link under the input.</summary>
        public string LinkLabel;
        public string LinkUrl;
        /// <summary>A tick box beside the input; its answer, under CheckboxId, is "true" or "false".</summary>
        public string CheckboxId;
        public string CheckboxLabel;
        /// <summary>Offers the story's character names that start with what is typed.</summary>
        public bool SuggestCharacters;

        // ---- slider ----
        public float[] SliderNotchValues;
        public string[] SliderNotchLabels;
        public int SliderDefaultIndex;

        // ---- below the input ----
        /// <summary>Builds the caller's own panel under the input (spell check's rows).</summary>
        public Action<QuizStepBelowHost> BuildBelow;
        public float BelowHeight;
    }
}
