using System.Collections.Generic;
using MiroRo.Data;

namespace MiroRo.UI.Quiz
{
    /// <summary>The runner's one look into the story: names to offer on a SuggestCharacters step.</summary>
    public partial class QuizRunner
    {
        partial void FindCharacterNames(List<string> names)
        {
            // The Legend's names as they read in the language being edited.
            StoryRegistry registry = StoryRegistry.Instance;
            string language = registry?.SelectedLanguage ?? registry?.SourceLanguage ?? "";
            foreach (var (_, display) in LegendCharacterScanner.EnumerateForOperatingLanguage(language))
            {
                if (!string.IsNullOrWhiteSpace(display)) names.Add(display);
            }
        }
    }
}
