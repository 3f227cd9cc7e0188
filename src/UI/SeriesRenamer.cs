using System.Collections.Generic;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.UI.Quiz;
using UnityEngine;

namespace MiroRo.UI
{
    /// <summary>
    /// "Rename series" from the project menu: a one-step quiz for the new name, then the series
    /// folder is renamed on disk and the series is opened again under its new name.
    /// </summary>
    public static class SeriesRenamer
    {
        public static void Open()
        {
            string current = ProjectFolderManager.CurrentProjectName;
            ProjectFolderManager.ProjectRoot root = ProjectFolderManager.CurrentProjectRoot;
            if (QuizRunner.Instance == null || string.IsNullOrEmpty(current))
            {
                Debug.Log("[SeriesRenamer] Ignored — no quiz or no open series.");
                return;
            }

            var definition = new QuizDefinition
            {
                Title = "Series",
                AccentColor = Palette.Chapter.Standard,
                FillColor = Palette.Chapter.Standard,
                NeverParks = true,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "name",
                        Prompt = "Call this series…",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        DefaultValue = current,
                        // Refused names stay in the step with the reason, before anything moves.
                        Validate = (raw, _) => SeriesFiles.WhyNotAllowed(raw, root, current)
                    }
                }
            };

            QuizRunner.Instance.Run(definition, answers =>
            {
                if (!answers.TryGetValue("name", out string raw)) return;
                Rename(current, root, raw);
            }, () => { }, QuizKind.RenameSeries);
        }

        private static void Rename(string current, ProjectFolderManager.ProjectRoot root, string raw)
        {
            string newName = SeriesFiles.Clean(raw);
            if (newName == current) return;

            // Everything is written out and the folder watchers let go before the folder moves;
            // the series is then opened again, under whichever name it ends up with.
            BankManager.Instance.SaveAll();
            BankManager.Instance.Dispose();
            bool renamed = SeriesFiles.Rename(current, root, raw, out string error);
            if (!renamed) MessageToast.Show(error);
            ProjectLaunchUI.Instance?.ReopenProject(renamed ? newName : current, root);
        }
    }
}
