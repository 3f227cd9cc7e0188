/*
 * Offers an artwork menu through the shared quiz runner and sends the chosen option to one of
 * three actions: opening one export dialog, importing a picked .psd and reporting how it went in a
 * second quiz, or opening the assets images folder in Explorer. The only shared state is the open
 * dialog reference, which the dialog's close callback clears. Folder paths come from BankManager,
 * and when it or its paths are missing the actions do nothing or start the picker with no folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using MiroRo.Core;
using MiroRo.Data.Banks;
using MiroRo.Export;
using MiroRo.UI.Quiz;
using Debug = UnityEngine.Debug;

namespace MiroRo.UI
{
    /// <summary>
    /// The Artwork door: export a .psd template to draw in, import one back, or open the
    /// assets folder.
    /// </summary>
    public static class ArtExchange
    {
        /// <summary>
        /// Each English constant is both the key passed to Loc.T and, once translated, the option
        /// text the answer is compared against, so the menu and the dispatch must translate the
        /// same constant.
        /// </summary>
        const string Export = "Export a .psd template to start drawing";
        const string Import = "Import a .psd I've been working in";
        const string Reveal = "Open the assets folder on my computer";
        const string NeverMind = "Never mind";

        /// <summary>
        /// Non-null while an export dialog is showing, which keeps a second one from opening.
        /// </summary>
        static ExportDialog _dialog;

        public static void Open()
        {
            QuizRunner runner = QuizRunner.Instance;

            // With no runner there is nowhere to show the menu, so the door does nothing.
            if (runner == null)
                return;

            runner.Run(new QuizDefinition
            {
                Title = Loc.T("Artwork"),
                AccentColor = Palette.Turn.Standard,
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "what",
                        Prompt = Loc.T("I want to…"),
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[]
                        {
                            Loc.T(Export),
                            Loc.T(Import),
                            Loc.T(Reveal),
                        },
                        CancelLabel = Loc.T(NeverMind),
                    },
                },
            }, answers =>
            {
                // A missing answers map or "what" key gives an empty string, which matches no
                // option, so nothing runs. Answers come back as translated text, so each branch
                // compares against Loc.T of the same constant.
                string what = answers != null && answers.TryGetValue("what", out string v) ? v : "";
                if (what == Loc.T(Export))
                {
                    OpenExportDialog();
                }
                else if (what == Loc.T(Import))
                {
                    RunImport();
                }
                else if (what == Loc.T(Reveal))
                {
                    RevealAssetsFolder();
                }
            }, () => { }, QuizKind.ArtExchange, "art-exchange");
        }

        static void OpenExportDialog()
        {
            if (_dialog != null)
                return;

            // The dialog clears the reference when it closes, so the next time opens a new one.
            _dialog = ExportDialog.Show(() => _dialog = null);
        }

        static void RunImport()
        {
            // The picker starts in the PSD folder when it exists and gets an empty string
            // otherwise.
            string path = NativeFilePicker.PickPsdFile(Loc.T("Choose the .psd you have been drawing in"), PsdFolder());
            if (string.IsNullOrEmpty(path))
            {
                // An empty path with no LastFailure counts as a cancelled pick and shows nothing,
                // while a failure reason goes out through the same report quiz as a real import.
                string why = NativeFilePicker.LastFailure;
                if (!string.IsNullOrEmpty(why))
                    Tell(new PsdImportReport { Failure = why });
                return;
            }

            Tell(PsdImporter.Import(path));
        }

        /// <summary>Says how the put-back went.</summary>
        static void Tell(PsdImportReport report)
        {
            if (QuizRunner.Instance == null || report == null)
                return;

            string say = report.Summary();
            if (report.Notes.Count > 0)
            {
                // At most three notes are listed. For example, five notes show three and then "2
                // more drawings…", and four notes end with the singular sentence.
                int shown = Mathf.Min(report.Notes.Count, 3);
                for (int i = 0; i < shown; i++)
                    say += "\n\n" + report.Notes[i];
                if (report.Notes.Count > shown)
                {
                    int more = report.Notes.Count - shown;
                    say += "\n\n" + (more == 1
                        ? Loc.T("One more drawing had something to say about it.")
                        : Loc.F("{0} more drawings had something to say about them.", more));
                }
            }

            // One acknowledging option. The answer is ignored, so this quiz only displays the
            // report.
            QuizRunner.Instance.Run(new QuizDefinition
            {
                Title = Loc.T("Artwork"),
                AccentColor = Palette.Turn.Standard,
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "ok",
                        Prompt = say,
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { Loc.T("Thanks") },
                    },
                },
            }, _ => { }, () => { }, QuizKind.ArtExchange, "art-exchange-result");
        }

        static void RevealAssetsFolder()
        {
            var bm = BankManager.Instance;
            if (bm == null || string.IsNullOrEmpty(bm.AssetsPath))
                return;

            string images = Path.Combine(bm.AssetsPath, "images");
            // A failure to create the folder is ignored, and Show still tries to open the path.
            try { Directory.CreateDirectory(images); } catch { }
            Show(images);
        }

        static string PsdFolder()
        {
            BankManager bm = BankManager.Instance;
            if (bm == null || string.IsNullOrEmpty(bm.BasePath))
                return "";
            // The export is kept beside the base folder.
            string parent = Path.GetDirectoryName(bm.BasePath.TrimEnd(Path.DirectorySeparatorChar));
            // The base path has its trailing separator trimmed first, so the parent is taken from
            // the base folder itself. For example, "C:\Game\Banks\" becomes "C:\Game\Banks", whose
            // parent is "C:\Game".
            if (string.IsNullOrEmpty(parent))
                return "";
            // Continuing the example, this gives "C:\Game\PSD for Artists", which is used only if
            // it already exists.
            string folder = Path.Combine(parent, "PSD for Artists");
            return Directory.Exists(folder) ? folder : "";
        }

        public static void Show(string folder)
        {
            // An empty folder is ignored, and a failed Explorer launch is only logged as a
            // warning.
            if (string.IsNullOrEmpty(folder))
                return;
            // Explorer wants back-slashes and the path as one quoted argument.
            try { Process.Start("explorer.exe", "\"" + folder.Replace("/", "\\") + "\""); }
            catch (Exception e) { Debug.LogWarning("[ArtExchange] Could not open " + folder + ": " + e.Message); }
        }
    }
}
