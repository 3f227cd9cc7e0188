namespace MiroRo.UI.Quiz
{
    /// <summary>How a quiz step takes its answer.</summary>
    public enum QuizInputType
    {
        /// <summary>One of <see cref="QuizStep.Options"/>; the answer is the option's value.</summary>
        Options,
        /// <summary>Typed text, checked by <see cref="QuizStep.Validate"/> when set.</summary>
        Text,
        /// <summary>A colour typed as a name or hex; the answer is the text as typed.</summary>
        Color,
        /// <summary>A notch of <see cref="QuizStep.SliderNotchValues"/>; the answer is its value.</summary>
        Slider
    }
}
