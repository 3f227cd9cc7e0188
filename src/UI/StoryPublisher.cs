using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MiroRo.Analytics;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Export;
using MiroRo.Flow;
using MiroRo.UI.Quiz;
using UnityEngine;
using UnityEngine.Networking;

namespace MiroRo.UI
{
    /// <summary>
    /// The publish portal: puts a story the writer made online under a pen
    /// name, and manages it once it's there (copy the link, publish an
    /// update, change the blurb or name, unpublish a chapter or the whole
    /// series). Writers who can't or won't publish publicly can zip the
    /// project and share it with friends instead.
    /// </summary>
    public static class StoryPublisher
    {
        const string Endpoint =
            "https://functions.publishing.example/publish-story";

        const string PortalUrl = "https://portal.publishing.example/publish";

        // Option labels.
        const string ShareOption =      "Share it!";
        const string CopyOption =       "Copy the link";
        const string UpdateOption =     "Publish an update";
        const string RenameOption =     "Change the name";
        const string TakeDownOption =       "Take it down";
        /// <summary>
        /// Option labels double as answer values: conditions compare answers against these strings,
        /// so changing one changes both.
        /// </summary>
        const string UnpublishOption =  "Unpublish";
        const string WholeSeriesOption = "The whole series";
        const string TakeChapterDownOption = "Take this chapter down";
        const string NeverMind =        "Never mind";
        const string MoveOption =       "Move it";
        const string NewPenOption =     "A new pen name";
        const string AddPenOption =     "Add it";
        const string BlurbOption =      "Change the blurb";
        const string AllChaptersOption = "All chapters together";

        const string PublicOption =      "Publish to the public";
        const string ZipOption =            "Zip and share my project";
        const string ContinuePublicOption = "Continue to publish publicly";
        const string ZipFriendsOption =     "Zip and share to friends";
        const string WontPublishOption =    "Never mind, I won't publish";
        const string YesOption =            "Yes";

        const string NoBeginningPrompt =
            "You don't have a series beginning uploaded yet. Upload all chapters instead of just this one?";
        const string BeginningDownPrompt =
            "This chapter is your series beginning, so it can't come down on its own. Unpublish the whole series instead?";

        const string OkayOption =           "Okay";
        const string OwnWorkRules =
            "No generative AI for writing, visual, or audio content. AI may be used for background research of a topic.\n\n" +
            "All content you add must be of your own work, no writing, visuals, or audio made by other people, " +
            "even if you have been given permission, hold the copyright, or the source is in the public domain. " +
            "Future collaboration within shared intellectual properties is planned, but not yet active.";

        const int BlurbMax = 200;
        const string BlurbPrompt = "Write a blurb. What kind of person would like this story?";

        static bool _seriesView;
        static string _gatePassedFor;
        const bool NovelsOnly = true;

        // ─────────────────────── entry ───────────────────────────────────

        /// <summary>Only projects in the writer's own folder can be published.</summary>
        public static bool CanPublishCurrentProject
            => ProjectFolderManager.CurrentProjectRoot == ProjectFolderManager.ProjectRoot.Yours;

        public static void Open()
        {
            if (QuizRunner.Instance == null) return;
            if (!CanPublishCurrentProject)
            {
                ZipShareToast.ShowFailure("This is someone else's story — only stories you made can be published.");
                return;
            }
            // Whether the chapters board was up is captured once, here, and every step of the form
            // reads this value.
            _seriesView = WriterViewMode.Instance != null && WriterViewMode.Instance.ChaptersBoardUp;

            string record = RecordPath;
            // No record file, or no open project, sends the writer to the gate first.
            if (record == null || !File.Exists(record))
            {
                // No publish record yet: the gate runs first, unless it was
                // already passed for this project.
                if (_gatePassedFor != null && _gatePassedFor == ProjectFolderManager.CurrentProjectPath)
                    ContinueToPublish(gatePassed: true);
                else
                    OpenGate(() => ContinueToPublish(gatePassed: true));
                return;
            }
            ContinueToPublish(gatePassed: false);
        }

        static void ContinueToPublish(bool gatePassed)
        {
            if (!MiriRoAccount.IsSignedIn)
            {
                ZipShareToast.ShowInfo("Publishing goes through your MiriRo account — let's sign you in first.", null, null);
                // Signing in resumes the same step with the same gate state.
                MiriRoAccount.EnsureSignedIn(() => ContinueToPublish(gatePassed));
                return;
            }
            CheckCanPublish(() =>
            {
                PublishRecord record = LoadRecord();
                MiriRoAccount.GetPenNames(pens =>
                {
                    // A null list means the account couldn't be reached. An empty list is valid
                    // and leads to the new-pen-name steps.
                    if (pens == null)
                    {
                        ZipShareToast.ShowFailure("Couldn't reach your account — check your internet connection and try again.");
                        return;
                    }
                    // With an existing record, the manage form opens whether or not the gate ran
                    // in this session.
                    if (record != null)
                    {
                        OpenManage(record, pens);
                        return;
                    }
                    // With no record and the gate not yet passed in this call, it runs now. This
                    // happens when a record file existed but didn't belong to this writer.
                    if (gatePassed)
                        OpenFirstPublish(pens);
                    else
                        OpenGate(() => OpenFirstPublish(pens));
                });
            });
        }

        static void CheckCanPublish(Action onYes)
        {
            string url = Endpoint + "?action=can_publish&install_uuid="
                + UnityWebRequest.EscapeURL(InstallId.Get());
            MiriRoAccount.GetFreshIdToken(idToken =>
            {
                var req = new UnityWebRequest(url, "POST")
                {
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = 30,
                };
                if (!string.IsNullOrEmpty(idToken))
                    req.SetRequestHeader("Authorization", "Bearer " + idToken);
                req.SendWebRequest().completed += _ =>
                {
                    try
                    {
                        Reply reply = ParseReply(req.downloadHandler?.text);
                        if (req.result == UnityWebRequest.Result.Success && reply != null && reply.ok)
                        {
                            onYes();
                            return;
                        }
                        // This 403 message means the account still needs setting up on the portal.
                        // The cached token is dropped, and the toast offers the portal link.
                        if (req.responseCode == 403 && reply != null && reply.error != null
                            && reply.error.Contains("isn't set up for publishing"))
                        {
                            MiriRoAccount.ForgetIdToken();
                            ZipShareToast.ShowInfo(reply.error, PortalUrl, null);
                            return;
                        }
                        // On 401 the session is dropped, and the check runs again after signing
                        // in.
                        if (req.responseCode == 401)
                        {
                            MiriRoAccount.ForgetSession();
                            ZipShareToast.ShowInfo("Your sign-in needs a refresh — publish continues right after.", null, null);
                            MiriRoAccount.EnsureSignedIn(() => CheckCanPublish(onYes));
                            return;
                        }
                        // A 404 or 400 from the check lets publishing continue, the same as an ok
                        // reply.
                        if (req.responseCode == 404 || req.responseCode == 400)
                        {
                            onYes();
                            return;
                        }
                        // The server's own error text is preferred. Without it, the connection
                        // message is shown.
                        ZipShareToast.ShowFailure(
                            !string.IsNullOrEmpty(reply != null ? reply.error : null) ? reply.error
                            : "Couldn't reach the publishing service — check your internet connection and try again.");
                    }
                    finally
                    {
                        req.Dispose();
                    }
                };
            });
        }

        /// The selected chapter's id and display name.
        static (string id, string name) CurrentChapter()
        {
            // With no registry, the selected chapter defaults to "ch_1". A blank chapter name
            // falls back to the id.
            string id = StoryRegistry.Instance?.CurrentChapterId ?? "ch_1";
            string name = BankManager.Instance?.ChapterConfig?.Get(id)?.name;
            return (id, string.IsNullOrWhiteSpace(name) ? id : name.Trim());
        }

        /// Number of active chapters.
        static int ChapterCount()
            => BankManager.Instance?.ChapterConfig?.GetActive().Count() ?? 1;

        static string JustThisChapterOption(string name) => "Just '" + name + "'";

        /// <summary>
        /// The which-chapters questions only matter with several chapters and the board not up.
        /// </summary>
        static bool AsksWhichChapters => ChapterCount() > 1 && !_seriesView;
        /// <summary>
        /// The first active chapter is the series beginning, with "ch_1" when no config is loaded.
        /// </summary>
        static string BeginningChapterId() =>
            BankManager.Instance?.ChapterConfig?.GetActive().FirstOrDefault()?.id ?? "ch_1";
        static bool StandingOnBeginning => CurrentChapter().id == BeginningChapterId();

        /// <summary>"All chapters together, or just this one?" — asked only
        /// when the story has more than one chapter and the chapters board
        /// isn't up.</summary>
        static QuizStep ScopeStep(Func<Dictionary<string, string>, bool> when)
        {
            // Asked at all?
            bool multi = AsksWhichChapters;
            return new QuizStep
            {
                Id = "scope",
                Prompt = "Put all the chapters online together, or just the one you have selected?",
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Condition = a => multi && when(a),
                Options = new[] { AllChaptersOption, JustThisChapterOption(CurrentChapter().name) },
            };
        }

        /// <summary>Whether one publish takes up every chapter or just the
        /// selected one: all of them from the chapters board or a one-chapter
        /// story, otherwise as answered in the scope or beginning step.</summary>
        static bool WantsAllChapters(Dictionary<string, string> a)
        {
            // Outside the chapters board, or with a single chapter, the answers decide. "All
            // chapters together" in scope, or "Yes" in beginning, means all, and anything else
            // means just the selected chapter. A single-chapter story asks neither step, so the
            // result is false there. On the chapters board with several chapters, the result is
            // always all.
            if (!_seriesView || ChapterCount() <= 1)
            {
                if (!a.TryGetValue("scope", out string scope) || scope != AllChaptersOption) return a.TryGetValue("beginning", out string beginning) && beginning == YesOption;
            }
            return true;
        }

        /// <summary>Zips the project and tells the writer where it was saved.</summary>
        public static void ZipAndShare()
        {
            if (ProjectZipExporter.RunInteractive(out string path, out string failure))
                ZipShareToast.ShowSuccess(Loc.F("Saved as {0}", Path.GetFileName(path)),
                                          path, null, null);
            else if (!string.IsNullOrEmpty(failure)) ZipShareToast.ShowFailure(failure);
        }

        static IEnumerator ZipNextFrame()
        {
            yield return null;
            ZipAndShare();
        }

        static void ResumeThenZip(string option, Action<string, string> resume)
        {
            resume(option, option);
            // The quiz is resumed first. The zip starts on the next frame, after the runner has
            // moved on.
            QuizRunner.Instance.StartCoroutine(ZipNextFrame());
        }

        // ─────────────────────── gate & flows ────────────────────────────

        /// <summary>The gate before a first publish: age, content and
        /// own-work rules. Choosing to zip instead zips the project.</summary>
        static void OpenGate(Action onPublish)
        {
            bool ChoseZip(Dictionary<string, string> a) =>
                a.TryGetValue("age", out string age) && age == ZipOption
                || a.TryGetValue("content", out string content) && content == ZipFriendsOption;

            var steps = new List<QuizStep>();
            steps.Add(new QuizStep
            {
                Id = "age",
                Prompt = "Currently, publishing to the MiriRo server is restricted to creators of 18 years of age and older. Younger users may still zip and share your project to friends.",
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Options = new[] { PublicOption, ZipOption },
                OptionInterceptor = (o, resume) =>
                {
                    // Choosing to zip still records the answer, so the "zipped" step's condition
                    // sees it.
                    if (o == ZipOption) ResumeThenZip(o, resume);
                    else resume(o, o);
                },
            });
            steps.Add(new QuizStep
            {
                Id = "content",
                Prompt = "Currently, stories published publicly on MiriRo can not contain explicit sexual content. If your story contains this, please don't publish now, although you may zip and share your project to send to friends.",
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Condition = a => a.TryGetValue("age", out string c) && c == PublicOption,
                Options = new[] { ContinuePublicOption, ZipFriendsOption },
                OptionInterceptor = (o, resume) =>
                {
                    if (o == ZipFriendsOption) ResumeThenZip(o, resume);
                    else resume(o, o);
                },
            });
            steps.Add(new QuizStep
            {
                Id = "own",
                Prompt = OwnWorkRules,
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Condition = a => a.TryGetValue("content", out string c) && c == ContinuePublicOption,
                Options = new[] { ContinuePublicOption, WontPublishOption },
            });
            steps.Add(new QuizStep
            {
                Id = "zipped",
                Prompt = "In a moment, check your computer's desktop for the file you can share to friends.",
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Condition = ChoseZip,
                Options = new[] { OkayOption },
                EnterOption = OkayOption,
            });

            var definition = new QuizDefinition
            {
                Title = "Publish", AccentColor = Palette.Turn.Standard,
                FillColor = Palette.OffWhite, Steps = steps,
            };
            QuizRunner.Instance.Run(definition, answers =>
            {
                // Only "Continue to publish publicly" on the own-work step passes the gate. Every
                // other ending publishes nothing.
                if (answers.TryGetValue("own", out string own) && own == ContinuePublicOption)
                {
                    _gatePassedFor = ProjectFolderManager.CurrentProjectPath;
                    onPublish();
                }
            }, () => { }, QuizKind.Publish, "publish");
        }

        /// <summary>The pen name steps: pick one of the account's pen names
        /// or add a new one. With no pen names yet, only the new one is asked.</summary>
        static IEnumerable<QuizStep> PenSteps(List<string> pens,
                                              Func<Dictionary<string, string>, bool> when)
        {
            bool hasPens = pens.Count > 0;
            // "A new pen name" is always the last option, after the account's existing names.
            var options = new List<string>(pens) { NewPenOption };
            yield return new QuizStep
            {
                Id = "pen",
                Prompt = "Pen name:",
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Condition = a => hasPens && when(a),
                Options = options.ToArray(),
            };
            yield return new QuizStep
            {
                Id = "pen_new",
                Prompt = hasPens ? "New pen name:" : "Pen name:",
                InputType = QuizInputType.Text,
                DisplayMode = QuizDisplayMode.Accordion,
                CompactInput = true,
                Condition = a => when(a)
                    && (!hasPens || a.TryGetValue("pen", out string c) && c == NewPenOption),
                Validate = (v, _) => string.IsNullOrWhiteSpace(v)
                    ? "Every published story needs a pen name." : null,
            };
            yield return new QuizStep
            {
                Id = "pen_add",
                Prompt = "This will permanently add this pen name to your account. An account can hold only a small, limited number of pen names.",
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Condition = a => when(a)
                    && (!hasPens || a.TryGetValue("pen", out string c) && c == NewPenOption),
                Options = new[] { AddPenOption, NeverMind },
            };
        }

        /// <summary>The blurb step, at most BlurbMax characters.</summary>
        static QuizStep BlurbStep(Func<Dictionary<string, string>, bool> when,
                                  string current) => new QuizStep
                                  {
                                      Id = "blurb",
                                      Prompt = BlurbPrompt,
                                      InputType = QuizInputType.Text,
                                      DisplayMode = QuizDisplayMode.Accordion,
                                      InputHeightFraction = 0.28f,
                                      DefaultValue = current ?? "",
                                      Condition = when,
                                      Validate = (v, _) => (v ?? "").Trim().Length > BlurbMax
                                          ? string.Format("Keep it to {0} characters.", BlurbMax) : null,
                                  };

        static string ChosenPen(Dictionary<string, string> a)
        {
            string chosen = a.TryGetValue("pen", out string p) ? p : "";
            // Any answer other than "A new pen name" is one of the account's existing pen names.
            if (chosen.Length > 0 && chosen != NewPenOption) return chosen;  // an existing pen name
            // The pen_add step must say "Add it". "Never mind", or no answer, means no pen name
            // and stops every step that depends on one.
            if ((a.TryGetValue("pen_add", out string add) ? add : "") != AddPenOption) return null; // "Never mind"
            string named = (a.TryGetValue("pen_new", out string n) ? n : "").Trim();  // the new pen name
            return named.Length == 0 ? null : named;
        }

        // The story name and blurb last entered, keyed by project path, so a
        // first publish that didn't go through starts from them next time.
        static readonly Dictionary<string, (string story, string blurb)> _drafts =
            new Dictionary<string, (string, string)>();

        /// <summary>First publish: story name, pen name, blurb, which
        /// chapters, then a confirmation. On success the publish record is
        /// saved in the project folder.</summary>
        static void OpenFirstPublish(List<string> pens)
        {
            string project = ProjectFolderManager.CurrentProjectPath ?? "";
            _drafts.TryGetValue(project, out var draft);
            // With several chapters, outside the chapters board, and a chapter other than the
            // first active one selected, a lone chapter can't be the first thing online. The form
            // then asks to upload all chapters instead of asking for scope or confirmation.
            bool needsBeginning = AsksWhichChapters && !StandingOnBeginning;

            var steps = new List<QuizStep>();
            steps.Add(new QuizStep
            {
                Id = "story",
                Prompt = "Are you ready for other people to read your story? Story name:",
                InputType = QuizInputType.Text,
                DisplayMode = QuizDisplayMode.Accordion,
                CompactInput = true,
                DefaultValue = string.IsNullOrEmpty(draft.story)
                    ? (ProjectFolderManager.CurrentProjectName ?? "")
                    : draft.story,
                CancelLabel = NeverMind,
                Validate = (v, _) => string.IsNullOrWhiteSpace(v) ? "Your story needs a name." : null,
            });
            steps.AddRange(PenSteps(pens, _ => true));
            steps.Add(BlurbStep(a => ChosenPen(a) != null, draft.blurb ?? ""));
            steps.Add(ScopeStep(a => ChosenPen(a) != null && !needsBeginning));
            steps.Add(new QuizStep
            {
                Id = "beginning",
                Prompt = NoBeginningPrompt,
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Condition = a => ChosenPen(a) != null && needsBeginning,
                Options = new[] { YesOption, NeverMind },
            });
            steps.Add(new QuizStep
            {
                Id = "confirm", Prompt = "Put '" + CurrentChapter().name + "' online for anyone with the link?",
                InputType = QuizInputType.Options, DisplayMode = QuizDisplayMode.Accordion,
                Condition = a => ChosenPen(a) != null && !WantsAllChapters(a) && !needsBeginning,
                Options = new[] { ShareOption, NeverMind }
            });
            steps.Add(new QuizStep
            {
                Id = "confirm_all", Prompt = "Put all " + ChapterCount() + " chapters online for anyone with the link?",
                InputType = QuizInputType.Options, DisplayMode = QuizDisplayMode.Accordion,
                Condition = a => ChosenPen(a) != null && WantsAllChapters(a) && !needsBeginning,
                Options = new[] { ShareOption, NeverMind }
            });

            var definition = new QuizDefinition
            {
                Title = "Publish", AccentColor = Palette.Turn.Standard,
                FillColor = Palette.OffWhite, Steps = steps,
            };
            QuizRunner.Instance.Run(definition, answers =>
            {
                bool detailed = WantsAllChapters(answers);
                // The answer that counts depends on the path. "Yes" in beginning counts when the
                // beginning step was asked. Otherwise it is "Share it!" in whichever of
                // confirm_all or confirm matches the scope. Anything else ends here with nothing
                // sent.
                if ((needsBeginning ? (answers.TryGetValue("beginning", out string go) ? go : "") == YesOption
                    : (answers.TryGetValue(detailed ? "confirm_all" : "confirm", out string confirm) ? confirm : "") == ShareOption) == false) return;
                string story = (answers.TryGetValue("story", out string s) ? s : "").Trim();
                string pen   = ChosenPen(answers);
                // A blank story name or no usable pen name means nothing is sent.
                if (story.Length == 0 || pen == null) return;
                string blurb = (answers.TryGetValue("blurb", out string b) ? b : "").Trim();
                // The draft is stored before sending and removed only on success, so a failed
                // first publish starts from the same name and blurb next time.
                _drafts[project] = (story, blurb);
                Publish(story, pen, detailed,
                    url => { _drafts.Remove(project); SaveRecord(story, pen, url, blurb); if (blurb.Length > 0) Describe(story, pen, blurb, null); });
            }, () => { }, QuizKind.Publish, "publish");
        }

        /// <summary>The manage form for a story that's already online.</summary>
        static void OpenManage(PublishRecord record, List<string> pens)
        {
            bool downBeginning = AsksWhichChapters && StandingOnBeginning;

            // When the beginning is selected, "Yes" to the beginning prompt means the whole
            // series. Otherwise it is any unpublish that isn't "Just this chapter".
            bool TakingAllDown(Dictionary<string, string> a)
            {
                if (!Unpublishing(a)) return false;
                return downBeginning
                    ? (a.TryGetValue("downbeginning", out string yes) ? yes : "") == YesOption
                    : !ChapterDown(a);
            }

            // The selected chapter appears in the header only when several chapters exist and the
            // board isn't up.
            string header = _seriesView || ChapterCount() <= 1 ?
                "Your story is online at " + record.url + "\nPen name: " + record.pen_name :
                "Your story is online at " + record.url + "\nPen name: " + record.pen_name
                + "\nChapter selected: '" + CurrentChapter().name + "'";

            var steps = new List<QuizStep>();
            steps.Add(new QuizStep
            {
                Id = "action",
                Prompt = header,
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Options = new[]
                {
                    CopyOption, UpdateOption, BlurbOption, RenameOption,
                    UnpublishOption, NeverMind,
                },
            });
            steps.Add(ScopeStep(a => a.TryGetValue("action", out string c) && c == UpdateOption));
            steps.Add(new QuizStep
            {
                Id = "downscope",
                Prompt = "Unpublish just '" + CurrentChapter().name + "', or the whole series?",
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Condition = a => Unpublishing(a) && AsksWhichChapters && !downBeginning,
                Options = new[] { JustThisChapterOption(CurrentChapter().name), WholeSeriesOption },
            });
            steps.Add(new QuizStep
            {
                Id = "downbeginning",
                Prompt = BeginningDownPrompt,
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Condition = a => Unpublishing(a) && downBeginning,
                Options = new[] { YesOption, NeverMind },
            });
            steps.Add(new QuizStep
            {
                Id = "chapterdown", Prompt = "Take '" + CurrentChapter().name + "' off the internet? The rest of the story stays up.",
                InputType = QuizInputType.Options, DisplayMode = QuizDisplayMode.Accordion,
                Condition = a => Unpublishing(a) && ChapterDown(a),
                Options = new[] { TakeChapterDownOption, NeverMind }
            });
            steps.Add(new QuizStep
            {
                Id = "story",
                Prompt = "New story name:",
                InputType = QuizInputType.Text,
                DisplayMode = QuizDisplayMode.Accordion,
                CompactInput = true,
                Condition = a => Renaming(a),
                DefaultValue = record.story_name,
                Validate = (v, _) => string.IsNullOrWhiteSpace(v)
                    ? "Your story needs a name." : null,
            });
            steps.AddRange(PenSteps(pens, Renaming));
            steps.Add(BlurbStep(a => a.TryGetValue("action", out string c) && c == BlurbOption,
                                record.blurb));
            steps.Add(new QuizStep
            {
                Id = "move",
                Prompt = "Move it? The old link will stop working.",
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Condition = a => Renaming(a) && ChosenPen(a) != null,
                Options = new[] { MoveOption, NeverMind },
            });
            steps.Add(new QuizStep
            {
                Id = "down",
                Prompt = "Take your story off the internet? The link will stop working.",
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Condition = a => TakingAllDown(a) && !downBeginning,
                Options = new[] { TakeDownOption, NeverMind },
            });

            var definition = new QuizDefinition
            {
                Title = "Publish", AccentColor = Palette.Turn.Standard,
                FillColor = Palette.OffWhite, Steps = steps,
            };
            QuizRunner.Instance.Run(definition, answers =>
            {
                string chosen = answers.TryGetValue("action", out string c) ? c : "";
                if (chosen == CopyOption)
                {
                    GUIUtility.systemCopyBuffer = record.url;
                    ZipShareToast.ShowSuccess("Link copied: " + record.url, null, record.url, record.url);
                }
                else if (chosen == UpdateOption)
                    Publish(record.story_name, record.pen_name, WantsAllChapters(answers), url => SaveRecord(record.story_name, record.pen_name, url, record.blurb));
                else if (chosen == BlurbOption)
                    Describe(record.story_name, record.pen_name,
                             (answers.TryGetValue("blurb", out string b) ? b : "").Trim(), record);
                else if (chosen == RenameOption
                         && (answers.TryGetValue("move", out string m) ? m : "") == MoveOption)
                {
                    string story = (answers.TryGetValue("story", out string s) ? s : "").Trim();
                    string pen   = ChosenPen(answers);
                    if (story.Length == 0 || pen == null) return;
                    // A rename always sends just the selected chapter, and passes the old name and
                    // pen name so the server can move the story.
                    Publish(story, pen, false, url => SaveRecord(story, pen, url, record.blurb),
                            prevStoryName: record.story_name, prevPenName: record.pen_name);
                }
                else if (chosen == UnpublishOption)
                {
                    if (ChapterDown(answers))
                    {
                        if ((answers.TryGetValue("chapterdown", out string go) ? go : "") != TakeChapterDownOption) return;
                        UnpublishChapter(record, CurrentChapter());
                    }
                    else if (TakingAllDown(answers) && (downBeginning
                                || (answers.TryGetValue("down", out string down) ? down : "") == TakeDownOption))
                        Unpublish(record, silent: false);
                }
            }, () => { }, QuizKind.Publish, "publish");
        }

        // ─────────────────────── record (project folder) ─────────────────

        static string RecordPath
        {
            get
            {
                // No open project means no record path. Load and save then do nothing.
                string p = ProjectFolderManager.CurrentProjectPath;
                return string.IsNullOrEmpty(p) ? null : Path.Combine(p, "publish.json");
            }
        }

        [Serializable] class PublishRecord
        {
            public string story_name;
            public string pen_name;
            public string url;
            public string install_uuid;
            public string account_uid;
            public string blurb;
            public string last_published;
        }

        [Serializable] class DescribeBody
        {
            public string blurb;
        }

        static PublishRecord LoadRecord()
        {
            try
            {
                string path = RecordPath;
                if (path == null || !File.Exists(path)) return null;
                var r = JsonUtility.FromJson<PublishRecord>(File.ReadAllText(path));
                // A record without a link counts as no record.
                if (r == null || string.IsNullOrEmpty(r.url)) return null;
                // The signed-in writer's record decides; records without an
                // account id fall back to the install id.
                return (!string.IsNullOrEmpty(r.account_uid)
                    ? r.account_uid == MiriRoAccount.Uid
                    : r.install_uuid == InstallId.Get()) ? r : null;
            }
            catch { return null; }
        }

        static void SaveRecord(string storyName, string penName, string url, string blurb)
        {
            try
            {
                string path = RecordPath;
                if (path == null) return;
                // The record is written pretty-printed. last_published is UTC, to the minute.
                File.WriteAllText(path, JsonUtility.ToJson(new PublishRecord
                {
                    story_name = storyName, pen_name = penName, url = url,
                    install_uuid = InstallId.Get(), account_uid = MiriRoAccount.Uid,
                    blurb = blurb ?? "",
                    last_published = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm"),
                }, true));
            }
            catch (Exception e) { Debug.LogWarning("[StoryPublisher] couldn't save publish record: " + e.Message); }
        }

        static void ClearRecord()
        {
            try
            {
                string path = RecordPath;
                if (path != null && File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        // ─────────────────────── publish ─────────────────────────────────

        static void Publish(string storyName, string penName, bool allChapters, Action<string> onPublished,
                            string prevStoryName = null, string prevPenName = null,
                            bool retriedAfterUpload = false)
        {
            Bundle bundle = BuildWritingBundle(allChapters, out string error);
            if (bundle == null)
            {
                ZipShareToast.ShowFailure(error);
                return;
            }
            // The story id is sent with every request, alongside the pen and story names.
            string storyId = BankManager.Instance.GetOrCreateStoryId();
            string identity = "pen_name=" + UnityWebRequest.EscapeURL(penName)
                + "&story_name=" + UnityWebRequest.EscapeURL(storyName)
                + "&install_uuid=" + UnityWebRequest.EscapeURL(InstallId.Get())
                + "&story_id=" + UnityWebRequest.EscapeURL(storyId);
            if (!string.IsNullOrEmpty(prevStoryName))
                identity += "&prev_story_name=" + UnityWebRequest.EscapeURL(prevStoryName);
            if (!string.IsNullOrEmpty(prevPenName))
                identity += "&prev_pen_name=" + UnityWebRequest.EscapeURL(prevPenName);

            Action retry = () => Publish(storyName, penName, allChapters, onPublished,
                                         prevStoryName, prevPenName, retriedAfterUpload);
            Action<string> fail = message =>
            {
                bundle.Discard();
                ZipShareToast.ShowFailure(message);
            };

            // A story with no media skips the media check and sends the zip straight away.
            if (bundle.Media.Count == 0)
            {
                SendBundle(bundle, identity, storyName, penName, onPublished,
                           prevStoryName, prevPenName, retriedAfterUpload);
                return;
            }
            // A 401 during the check throws this bundle away and retry rebuilds it after sign-in,
            // because the temp export is deleted on Discard.
            MediaCheck(bundle, identity,
                missing => UploadMissing(bundle, missing,
                    () => SendBundle(bundle, identity, storyName, penName, onPublished,
                                     prevStoryName, prevPenName, retriedAfterUpload),
                    fail),
                () => { bundle.Discard(); retry(); },
                fail);
        }

        /// <summary>Tells the server which media files the story uses; it
        /// answers with the ones it doesn't have yet.</summary>
        static void MediaCheck(Bundle bundle, string identity, Action<MissingFile[]> onChecked,
                               Action onRetry, Action<string> onFailed)
        {
            var json = new StringBuilder("{\"files\":[");
            for (int i = 0; i < bundle.Media.Count; i++)
            {
                MediaFile m = bundle.Media[i];
                if (i > 0) json.Append(',');
                // The name is escaped because it is a file path. The hash is hex and the size is a
                // number, so neither needs quoting rules.
                json.Append("{\"name\":\"").Append(JsonEscape(m.Name))
                    .Append("\",\"sha256\":\"").Append(m.Sha256)
                    .Append("\",\"bytes\":").Append(m.Bytes).Append('}');
            }
            json.Append("]}");
            byte[] body = Encoding.UTF8.GetBytes(json.ToString());

            MiriRoAccount.GetFreshIdToken(idToken =>
            {
                var req = new UnityWebRequest(Endpoint + "?action=media_check&" + identity, "POST")
                {
                    uploadHandler = new UploadHandlerRaw(body),
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = 60,
                };
                req.SetRequestHeader("Content-Type", "application/json");
                if (!string.IsNullOrEmpty(idToken))
                    req.SetRequestHeader("Authorization", "Bearer " + idToken);
                req.SendWebRequest().completed += _ =>
                {
                    try
                    {
                        MediaReply reply = null;
                        try { reply = JsonUtility.FromJson<MediaReply>(req.downloadHandler?.text ?? ""); }
                        catch { }
                        if (req.result == UnityWebRequest.Result.Success && reply != null && reply.ok)
                        {
                            // A missing list of null becomes empty, and UploadMissing then goes
                            // straight to sending.
                            onChecked(reply.missing ?? new MissingFile[0]);
                            return;
                        }
                        if (req.responseCode == 401)
                        {
                            MiriRoAccount.ForgetSession();
                            ZipShareToast.ShowInfo("Your sign-in needs a refresh — publish continues right after.", null, null);
                            MiriRoAccount.EnsureSignedIn(onRetry);
                            return;
                        }
                        if (req.responseCode == 403 && reply != null && reply.error != null
                            && reply.error.Contains("isn't set up for publishing"))
                        {
                            MiriRoAccount.ForgetIdToken();
                            bundle.Discard();
                            ZipShareToast.ShowInfo(reply.error, PortalUrl, null);
                            return;
                        }
                        onFailed(!string.IsNullOrEmpty(reply != null ? reply.error : null) ? reply.error
                            : "Couldn't reach the publishing service — check your internet connection and try again.");
                    }
                    finally
                    {
                        req.Dispose();
                    }
                };
            });
        }

        /// <summary>Uploads the files the server asked for, three at a time.</summary>
        static void UploadMissing(Bundle bundle, MissingFile[] missing, Action onDone, Action<string> onFailed)
        {
            if (missing == null || missing.Length == 0)
            {
                onDone();
                return;
            }
            int total = missing.Length;
            int started = 0;
            int finished = 0;
            bool failed = false;
            ZipShareToast.ShowInfo(string.Format("Uploading pictures and sounds… 0/{0}", total), null, null);

            Action startNext = null;
            startNext = () =>
            {
                // started only moves forward, so each missing file is taken once, even when
                // several completions call this back to back. Once any upload has failed, no new
                // upload begins.
                if (failed || started >= total) return;
                MissingFile wanted = missing[started++];
                MediaFile file = bundle.Media.Find(f => f.Name == wanted.name);
                if (file == null)
                {
                    failed = true;
                    onFailed("The publishing service asked for a file this export doesn't have. (" + wanted.name + ")");
                    return;
                }
                byte[] data;
                try
                {
                    data = File.ReadAllBytes(file.Path);
                }
                catch (Exception e)
                {
                    failed = true;
                    onFailed("A file couldn't be read for upload. (" + Path.GetFileName(file.Path) + ": " + e.Message + ")");
                    return;
                }
                // The upload goes to the link the server gave. Its headers are set only as the
                // server returned them.
                UnityWebRequest req = UnityWebRequest.Put(wanted.url, data);
                req.timeout = 300;
                if (!string.IsNullOrEmpty(wanted.content_type))
                    req.SetRequestHeader("Content-Type", wanted.content_type);
                if (!string.IsNullOrEmpty(wanted.cache_control))
                    req.SetRequestHeader("Cache-Control", wanted.cache_control);
                if (!string.IsNullOrEmpty(wanted.length_range))
                    req.SetRequestHeader("x-goog-content-length-range", wanted.length_range);
                req.SendWebRequest().completed += _ =>
                {
                    try
                    {
                        // Completions that arrive after another upload failed are dropped, so
                        // onFailed is reported once and onDone never follows it.
                        if (failed) return;
                        if (req.result != UnityWebRequest.Result.Success)
                        {
                            failed = true;
                            onFailed(string.Format("Couldn't upload {0} — check your internet connection and try again. ({1})",
                                                   Path.GetFileName(wanted.name), req.responseCode));
                            return;
                        }
                        finished++;
                        ZipShareToast.ShowInfo(string.Format("Uploading pictures and sounds… {0}/{1}", finished, total), null, null);
                        // finished counts only successful uploads, so onDone needs every requested
                        // file to have gone up.
                        if (finished == total)
                        {
                            onDone();
                            return;
                        }
                        startNext();
                    }
                    finally
                    {
                        req.Dispose();
                    }
                };
            };
            // Starts at most three uploads. Each finished upload starts the next one, so the
            // number in flight never goes above three. For example, with 5 missing files, files 1
            // to 3 start here, and the first two to finish start files 4 and 5. onDone runs once,
            // when finished reaches total.
            for (int i = 0; i < Math.Min(3, total); i++) startNext();
        }

        static void SendBundle(Bundle bundle, string identity, string storyName, string penName,
                               Action<string> onPublished, string prevStoryName, string prevPenName,
                               bool retriedAfterUpload)
        {
            string url = Endpoint + "?" + identity;
            MiriRoAccount.GetFreshIdToken(idToken =>
            {
                var req = new UnityWebRequest(url, "POST")
                {
                    uploadHandler = new UploadHandlerRaw(bundle.Zip),
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = 60,
                };
                req.SetRequestHeader("Content-Type", "application/zip");
                if (!string.IsNullOrEmpty(idToken))
                    req.SetRequestHeader("Authorization", "Bearer " + idToken);
                req.SendWebRequest().completed += _ =>
                {
                    try
                    {
                        Reply reply = ParseReply(req.downloadHandler?.text);
                        if (req.result == UnityWebRequest.Result.Success && reply != null && reply.ok)
                        {
                            // The temp export is deleted on every outcome, on success as well.
                            bundle.Discard();
                            // The builder always sets ScriptMode, so the toast says "novel".
                            string kind = bundle.ScriptMode ? "novel" : "graphic novel";
                            string what = bundle.Sent == null ? "Published" : bundle.Sent + " published";
                            ZipShareToast.ShowSuccess(what + " as a " + kind + "! " + reply.url, null, reply.url, reply.url);
                            onPublished?.Invoke(reply.url);
                            return;
                        }
                        if (req.responseCode == 401)
                        {
                            bundle.Discard();
                            MiriRoAccount.ForgetSession();
                            ZipShareToast.ShowInfo("Your sign-in needs a refresh — publish continues right after.", null, null);
                            MiriRoAccount.EnsureSignedIn(() => Publish(storyName, penName, bundle.AllChapters,
                                                                         onPublished, prevStoryName, prevPenName));
                            return;
                        }
                        if (req.responseCode == 403 && reply != null && reply.error != null
                            && reply.error.Contains("isn't set up for publishing"))
                        {
                            bundle.Discard();
                            MiriRoAccount.ForgetIdToken();
                            ZipShareToast.ShowInfo(reply.error, PortalUrl, null);
                            return;
                        }
                        // A 409 gets exactly one fresh attempt, with retriedAfterUpload set to
                        // true. That attempt rebuilds the bundle and runs the media check again,
                        // and a second 409 falls through to the failure toast.
                        if (req.responseCode == 409 && !retriedAfterUpload)
                        {
                            bundle.Discard();
                            Publish(storyName, penName, bundle.AllChapters, onPublished,
                                    prevStoryName, prevPenName, true);
                            return;
                        }
                        bundle.Discard();
                        ZipShareToast.ShowFailure(
                            !string.IsNullOrEmpty(reply != null ? reply.error : null) ? reply.error
                            : "Couldn't reach the publishing service — check your internet connection and try again.");
                    }
                    finally
                    {
                        req.Dispose();
                    }
                };
            });
        }

        /// <summary>Sends the blurb. With a record, the record is updated and
        /// the writer told; without one, only a failure is shown.</summary>
        static void Describe(string storyName, string penName, string blurb, PublishRecord record)
        {
            string url = Endpoint + "?action=describe&pen_name=" + UnityWebRequest.EscapeURL(penName)
                + "&story_name=" + UnityWebRequest.EscapeURL(storyName)
                + "&install_uuid=" + UnityWebRequest.EscapeURL(InstallId.Get())
                + "&story_id=" + UnityWebRequest.EscapeURL(BankManager.Instance.GetOrCreateStoryId());
            byte[] body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(new DescribeBody { blurb = blurb ?? "" }));
            MiriRoAccount.GetFreshIdToken(idToken =>
            {
                var req = new UnityWebRequest(url, "POST")
                {
                    uploadHandler = new UploadHandlerRaw(body),
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = 60,
                };
                req.SetRequestHeader("Content-Type", "application/json");
                if (!string.IsNullOrEmpty(idToken))
                    req.SetRequestHeader("Authorization", "Bearer " + idToken);
                req.SendWebRequest().completed += _ =>
                {
                    try
                    {
                        Reply reply = ParseReply(req.downloadHandler?.text);
                        // After a first publish the record is null, so success is silent there,
                        // and a failure mentions that the story itself is up.
                        if (req.result == UnityWebRequest.Result.Success && reply != null && reply.ok)
                        {
                            if (record != null)
                            {
                                SaveRecord(record.story_name, record.pen_name, record.url, blurb);
                                ZipShareToast.ShowSuccess(string.IsNullOrEmpty(blurb) ? "Blurb cleared." : "Blurb saved.",
                                                          null, null, null);
                            }
                            return;
                        }
                        string message = !string.IsNullOrEmpty(reply != null ? reply.error : null) ? reply.error
                            : "Couldn't reach the publishing service — check your internet connection and try again.";
                        ZipShareToast.ShowFailure(record != null ? message
                            : "Your story is up, but the blurb didn't save: " + message);
                    }
                    finally
                    {
                        req.Dispose();
                    }
                };
            });
        }

        static void UnpublishChapter(PublishRecord record, (string id, string name) chapter)
        {
            string url = Endpoint + "?action=unpublish_chapter&pen_name=" + UnityWebRequest.EscapeURL(record.pen_name)
                + "&story_name=" + UnityWebRequest.EscapeURL(record.story_name)
                + "&install_uuid=" + UnityWebRequest.EscapeURL(InstallId.Get())
                + "&story_id=" + UnityWebRequest.EscapeURL(BankManager.Instance.GetOrCreateStoryId())
                + "&chapter_id=" + UnityWebRequest.EscapeURL(chapter.id);
            MiriRoAccount.GetFreshIdToken(idToken =>
            {
                var req = new UnityWebRequest(url, "POST")
                {
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = 60,
                };
                if (!string.IsNullOrEmpty(idToken))
                    req.SetRequestHeader("Authorization", "Bearer " + idToken);
                req.SendWebRequest().completed += _ =>
                {
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        ZipShareToast.ShowSuccess("'" + chapter.name + "' is off the internet. The rest of your story is still up.",
                                                  null, null, null);
                    }
                    else
                    {
                        // A 404 is reported as the chapter not having been online.
                        string message = req.responseCode == 404
                            ? "'" + chapter.name + "' wasn't online."
                            : "Couldn't take '" + chapter.name + "' down. Nothing changed.";
                        Debug.LogWarning(string.Format("[StoryPublisher] unpublish_chapter failed: {0} {1}",
                                                       req.responseCode, req.error));
                        ZipShareToast.ShowFailure(message);
                    }
                    req.Dispose();
                };
            });
        }

        /// <summary>Takes the whole story off the server. When silent, a
        /// failure is only logged and the publish record is kept.</summary>
        static void Unpublish(PublishRecord record, bool silent)
        {
            string identity = "pen_name=" + UnityWebRequest.EscapeURL(record.pen_name)
                + "&story_name=" + UnityWebRequest.EscapeURL(record.story_name)
                + "&install_uuid=" + UnityWebRequest.EscapeURL(InstallId.Get())
                + "&story_id=" + UnityWebRequest.EscapeURL(BankManager.Instance.GetOrCreateStoryId());
            string url = Endpoint + "?action=unpublish&" + identity;
            MiriRoAccount.GetFreshIdToken(idToken =>
            {
                var req = new UnityWebRequest(url, "POST")
                {
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = 60,
                };
                if (!string.IsNullOrEmpty(idToken))
                    req.SetRequestHeader("Authorization", "Bearer " + idToken);
                req.SendWebRequest().completed += _ =>
                {
                    try
                    {
                        Reply reply = ParseReply(req.downloadHandler?.text);
                        bool ok = req.result == UnityWebRequest.Result.Success
                                  && reply != null && reply.ok;
                        if (silent)
                        {
                            // A silent unpublish only logs a failure, and never touches the record
                            // or shows a toast.
                            if (!ok) Debug.LogWarning("[StoryPublisher] old copy cleanup failed: "
                                                      + (reply?.error ?? req.error));
                        }
                        else if (ok)
                        {
                            // The record is cleared only when the server confirms, so a failed
                            // take-down leaves the manage form available.
                            ClearRecord();
                            ZipShareToast.ShowSuccess("Your story is off the internet. The link no longer works.");
                        }
                        else ZipShareToast.ShowFailure(
                            !string.IsNullOrEmpty(reply != null ? reply.error : null) ? reply.error
                            : "Couldn't reach the publishing service. Check your connection and try again.");
                    }
                    finally
                    {
                        req.Dispose();
                    }
                };
            });
        }

        // ─────────────────── bundle builder ──────────────────────────────

        /// <summary>One media file of the export, with the hash the server's
        /// media check compares.</summary>
        sealed class MediaFile
        {
            public string Name;     // path relative to the exported project
            public string Path;     // where the exported copy is on disk
            public string Sha256;
            public long Bytes;
        }

        [Serializable] class MediaReply
        {
            public bool ok;
            public string error;
            public int online;
            public MissingFile[] missing;
        }

        [Serializable] class MissingFile
        {
            public string name;
            public string url;
            public string content_type;
            public string cache_control;
            public string length_range;
        }

        /// <summary>The zipped story and its media, built in a temporary
        /// export folder that is deleted once the publish is done.</summary>
        sealed class Bundle
        {
            public byte[] Zip;
            public string TempRoot;     // where TheaterExporter put the project
            public bool ScriptMode;
            /// <summary>
            /// Copied into each retry so a rebuilt bundle zips the same chapters as the first try.
            /// </summary>
            public bool AllChapters;
            public readonly List<MediaFile> Media = new List<MediaFile>();

            /// What went up, for the confirmation toast. Null when the story
            /// has only one chapter.
            public string Sent;

            /// <summary>
            /// Deletes the export folder and everything in it. Errors are swallowed, so Discard can
            /// be called more than once.
            /// </summary>
            public void Discard()
            {
                try { if (Directory.Exists(TempRoot)) Directory.Delete(TempRoot, true); }
                catch { }
            }
        }

        static readonly string[] MediaExtensions =
        {
            "webp", "png", "jpg", "jpeg", "gif", "mp3", "ogg", "wav", "m4a",
        };

        static StoryPublisher.Bundle BuildWritingBundle(bool allChapters, out string error)
        {
            // On failure the result is null and error holds the message to show. The temp folder
            // is deleted on every failure path.
            error = null;
            TheaterExporter exporter = TheaterExporter.Instance;
            if (exporter == null)
            {
                error = "The exporter isn't ready — try again in a moment.";
                return null;
            }
            string tempRoot = Path.Combine(Application.temporaryCachePath, "publish-export");
            var bundle = new Bundle {
                TempRoot = tempRoot,
                ScriptMode = true,
                AllChapters = allChapters,
            };

            try
            {
                // The export folder is a fixed path under the temp cache, so anything left from an
                // earlier run is removed first and can't end up in this bundle.
                if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true);
                Directory.CreateDirectory(tempRoot);

                if (!exporter.Export(tempRoot, out ValidationReport report, scriptMode: true))
                {
                    error = "The story couldn't be prepared for publishing. Try Play first — if that works, publishing will too.";
                    bundle.Discard();
                    return null;
                }

                // The exporter writes the project into a subfolder named after the project, so
                // every path below is taken relative to it.
                string projectDir = Path.Combine(tempRoot, ProjectFolderManager.CurrentProjectName);
                string globals    = Path.Combine(projectDir, "globals.json");
                string characters = Path.Combine(projectDir, "characters.json");
                string chapters   = Path.Combine(projectDir, "chapters");
                // Without globals.json there is no story to send.
                if (!File.Exists(globals))
                {
                    error = "The export didn't produce a story bundle.";
                    bundle.Discard();
                    return null;
                }

                foreach (string dir in new[] { "images", "audio", "vo" })
                {
                    string source = Path.Combine(projectDir, dir);
                    if (!Directory.Exists(source)) continue;
                    foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                    {
                        string leaf = Path.GetFileName(file);
                        if (leaf.StartsWith(".", StringComparison.Ordinal)
                            || leaf.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                        string ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
                        if (Array.IndexOf(MediaExtensions, ext) < 0) continue;
                        string relative = Path.GetRelativePath(projectDir, file).Replace('\\', '/');

                        bundle.Media.Add(new MediaFile
                        {
                            Name = relative, Path = file, Sha256 = Sha256Of(file),
                            Bytes = new FileInfo(file).Length,
                        });
                    }
                }

                using (var mem = new MemoryStream())
                {
                    // leaveOpen is true so disposing the archive doesn't close mem before ToArray.
                    using (var zip = new ZipArchive(mem, ZipArchiveMode.Create, true))
                    {
                        AddFile(zip, globals, "globals.json");
                        if (File.Exists(characters)) AddFile(zip, characters, "characters.json");

                        if (Directory.Exists(chapters))
                        {
                            string current = CurrentChapter().id + ".json";
                            int available = 0, zipped = 0;
                            foreach (string file in Directory.GetFiles(chapters, "*.json"))
                            {
                                string leaf = Path.GetFileName(file);
                                // Only files starting with "ch_" count as chapters. Other JSON in
                                // the folder is always zipped, whatever scope was chosen.
                                bool chapter = leaf.StartsWith("ch_", StringComparison.Ordinal);
                                if (chapter) available++;
                                // With one chapter chosen, only the file named after the selected
                                // chapter id (for example "ch_3.json") goes in.
                                if (!chapter || allChapters || leaf == current)
                                {
                                    AddFile(zip, file, "chapters/" + leaf);
                                    if (chapter) zipped++;
                                }
                            }
                            // With more than one chapter, say which ones went up.
                            if (available > 1)
                                bundle.Sent = zipped == available ? string.Format("All {0} chapters", zipped)
                                                                  : "'" + CurrentChapter().name + "'";
                        }
                        {
                            // media.json maps each media file to its
                            // content-addressed name ("<sha256>.<ext>").
                            var manifest = new StringBuilder("{");
                            // With no media, the manifest is written as "{}", so media.json is
                            // always in the zip.
                            for (int i = 0; i < bundle.Media.Count; i++)
                            {
                                MediaFile m = bundle.Media[i];
                                if (i > 0) manifest.Append(',');
                                // Each entry maps a relative name to its hash plus lowercased
                                // extension. For example, "art/Cover.PNG" maps to "<64 hex
                                // chars>.png".
                                manifest.Append('"').Append(JsonEscape(m.Name)).Append("\":\"")
                                        .Append(m.Sha256).Append('.')
                                        .Append(Path.GetExtension(m.Name).TrimStart('.').ToLowerInvariant())
                                        .Append('"');
                            }
                            manifest.Append('}');
                            using (var stream = zip.CreateEntry("media.json", CompressionLevel.Optimal).Open())
                            {
                                byte[] bytes = Encoding.UTF8.GetBytes(manifest.ToString());
                                stream.Write(bytes, 0, bytes.Length);
                            }
                        }
                    }

                    // Read the bytes only after the ZipArchive is disposed, because the archive
                    // writes its central directory on dispose. leaveOpen (true, above) keeps mem
                    // usable for this.
                    bundle.Zip = mem.ToArray();
                    return bundle;
                }
            }
            catch (Exception e)
            {
                // Any exception while building is logged and turned into a "nothing was published"
                // message.
                Debug.LogError("[StoryPublisher] bundle failed: " + e.Message);
                error = "Something went wrong getting your story ready. Nothing was published.";
                bundle.Discard();
                return null;
            }
        }

        static string Sha256Of(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                var hex = new StringBuilder(64);
                // SHA-256 gives 32 bytes, so this produces 64 lowercase hex characters. That is
                // why the hash can be put into JSON without escaping.
                foreach (byte b in hash) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        /// <summary>
        /// Builds JSON string content by hand for the media lists, which are written without
        /// JsonUtility.
        /// </summary>
        static string JsonEscape(string s)
        {
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        static void AddFile(ZipArchive zip, string path, string entryName)
        {
            ZipArchiveEntry entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using (FileStream src = File.OpenRead(path))
            using (Stream dst = entry.Open())
                src.CopyTo(dst);
        }

        // ─────────────────────── wire ────────────────────────────────────

        [Serializable] class Reply { public bool ok; public string url; public string error; }

        static Reply ParseReply(string json)
        {
            // A missing or unparsable body gives null, and every caller treats that as not ok.
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonUtility.FromJson<Reply>(json); }
            catch { return null; }
        }

        static bool Renaming(Dictionary<string, string> a) => a.TryGetValue("action", out string c) && c == RenameOption;

        static bool Unpublishing(Dictionary<string, string> a) => a.TryGetValue("action", out string c) && c == UnpublishOption;

        /// <summary>
        /// This compares against the label built from the currently selected chapter's name, so it
        /// must run while the same chapter is still selected.
        /// </summary>
        static bool ChapterDown(Dictionary<string, string> a) => a.TryGetValue("downscope", out string c) && c == JustThisChapterOption(CurrentChapter().name);
    }
}
