using TMPro;
using UnityEngine;

namespace MiroRo.UI.Quiz
{
    /// <summary>
    /// What a step's <see cref="QuizStep.BuildBelow"/> is handed: the empty panel under the
    /// step's input (<see cref="QuizStep.BelowHeight"/> tall) and the parts of the step it may
    /// read or restyle.
    /// </summary>
    public class QuizStepBelowHost
    {
        public RectTransform Host;
        /// <summary>The step's text input; it carries a TextEntryFit.</summary>
        public TMP_InputField Input;
        /// <summary>The step's prompt label, which the builder may rewrite.</summary>
        public TMP_Text Prompt;
        public float FontSize;
        public TMP_FontAsset LabelFont;
        public Color TextColor;
    }
}
