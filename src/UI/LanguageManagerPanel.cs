using System.Collections.Generic;
using MiroRo.Data;
using MiroRo.Data.Banks;
using UnityEngine;

namespace MiroRo.UI
{
    /// <summary>
    /// Manager 4, Language: the languages the story is written in, each with how many texts its
    /// language bank holds. The language being worked in is marked; a click works in another.
    /// </summary>
    public class LanguageManagerPanel : ListPanelBase
    {
        public static LanguageManagerPanel Instance { get; private set; }

        protected override string Title => "Language — the story's languages";

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        protected override void BuildRows()
        {
            BankManager bm = BankManager.Instance;
            List<string> languages = bm?.SupportedLanguages ?? new List<string>();
            if (languages.Count == 0) { AddNote("No story is open."); return; }

            string current = StoryRegistry.Instance?.SelectedLanguage;
            foreach (string language in languages)
            {
                string lang = language;
                int texts = bm.GetLanguageBank(lang)?.ActiveCount ?? 0;
                bool selected = string.Equals(lang, current, System.StringComparison.OrdinalIgnoreCase);
                AddRow(lang, texts == 1 ? "1 text" : $"{texts} texts", () =>
                {
                    if (StoryRegistry.Instance == null) return;
                    StoryRegistry.Instance.SelectedLanguage = lang;
                    Refresh();
                }, selected);
            }
        }
    }
}
