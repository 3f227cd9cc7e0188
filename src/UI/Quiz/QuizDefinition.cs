using System.Collections.Generic;
using UnityEngine;

namespace MiroRo.UI.Quiz
{
    /// <summary>A quiz: a titled list of steps that <see cref="QuizRunner"/> asks one at a time.</summary>
    public class QuizDefinition
    {
        public string Title;
        /// <summary>Title bar, buttons and the open step's edge.</summary>
        public Color AccentColor;
        /// <summary>The panel behind the steps.</summary>
        public Color FillColor;
        public List<QuizStep> Steps = new List<QuizStep>();
        /// <summary>
        /// A run of this quiz left part-way is never stashed, and a stash for its key is not
        /// resumed: for quizzes that loop or that the caller rebuilds each time.
        /// </summary>
        public bool NeverParks;
    }
}
