using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using MiroRo.Analytics;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.UI.Quiz;

namespace MiroRo.UI
{
    /// <summary>
    /// The Feedback door's one path: say it, choose whether the project folder and the screens you are
    /// working with go with it, and confirm the send. Leaving the quiz without the &quot;Send
    /// it&quot; choice is "Never mind" — nothing is sent.
    ///
    /// The payload is the text plus the diagnostic log (with the Tools snapshot), and — once they
    /// have said yes — a zip of the project's text files and a zip of the recent screens.
    /// </summary>
    public static class ComplaintBox
    {
        const string Endpoint = "https://feedback.example/submit-complaint";
        const string InstallIdKey = "pt_install_uuid";
        const string Prompt = "Tell us EVERYTHING you find to be confusing or frustrating.";
        const string SendOption = "Send it to MiriRo";
        const string IncludeOption = "include";
        const string ExcludeOption = "NOT include";
        const string IncludePrompt = "I want to {0} the project file I'm working through (helpful for us).";
        const string AllowOption = "allow";
        const string DisallowOption = "NOT allow";
        const string ScreensPrompt = "I want to {0} screenshots to be included (helps us see what you see).";

        const int MaxRequestChars = 7600000;
        const int MaxScreensBytes = 4000000;
        const long MaxProjectZipBytes = 4500000;

        // The media folders and the Assets mirror are not copied.
        static readonly string[] SkipFolders = { "images", "audio", "vo", "exports", "Assets" };
        static readonly string[] TextExtensions = { ".csv", ".json", ".txt", ".md" };

        // Written with JsonUtility; the field names are the ones sent.
        [System.Serializable]
        class ComplaintPayload
        {
            public string text;
            public string project;
            public string version;
            public string os;
            public string install_uuid;
            public string log;
            public string project_zip;    // base64 zip of the project, empty if none was taken
            public string screens_zip;    // base64 zip of the recent screens, empty unless they agreed too
        }

        /// <summary>
        /// The pictures taken when Feedback was opened, kept until this visit ends with the send or
        /// with Never mind, so a resumed form still has them.
        /// </summary>
        static List<ScreenRing.Shot> _draftShots;

        public static void Open()
        {
            QuizRunner runner = QuizRunner.Instance;
            if (runner == null)
                return;

            // A form is resumed only when shots are held and the runner still has a stash for this
            // quiz; otherwise fresh shots are taken now.
            bool resume = _draftShots != null && _draftShots.Count > 0
                && QuizRunner.Instance.HasStash(QuizKind.Complain, "complain");
            List<ScreenRing.Shot> shots = resume ? _draftShots : ScreenRing.Before(Time.realtimeSinceStartup);
            // Kept across visits so a resumed form offers the same pictures the user agreed to.
            _draftShots = shots;

            runner.Run(new QuizDefinition
            {
                Title = Loc.T("Feedback"),
                AccentColor = Palette.Sound.Standard,
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "complaint",
                        Prompt = Loc.T(Prompt),
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = false,
                        InputHeightFraction = 0.36f,
                    },
                    new QuizStep
                    {
                        Id = IncludeOption,
                        Prompt = Loc.T(IncludePrompt),
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { IncludeOption, ExcludeOption },
                        OptionLabels = new string[]
                        {
                            Loc.T(IncludeOption),
                            Loc.T(ExcludeOption)
                        },
                    },
                    new QuizStep
                    {
                        Id = "screens",
                        Prompt = Loc.T(ScreensPrompt),
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { AllowOption, DisallowOption },
                        OptionLabels = new string[]
                        {
                            Loc.T(AllowOption),
                            Loc.T(DisallowOption)
                        },
                        // Nothing to send, so nothing to ask.
                        Condition = _ => shots.Count > 0,
                    },
                    new QuizStep
                    {
                        Id = "confirm",
                        Prompt = Loc.T("Send this to MiriRo?"),
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { SendOption, "Never mind" },
                        OptionLabels = new string[]
                        {
                            Loc.T(SendOption),
                            Loc.T("Never mind")
                        },
                        EnterOption = SendOption,
                    },
                },
            }, answers =>
            {
                // The visit ends here whatever was chosen, so the next Open takes new shots.
                _draftShots = null;

                // The stored option values, not the translated labels, are compared, so the result
                // does not depend on the language.
                bool send = answers.TryGetValue("confirm", out string confirm)
                    && confirm == SendOption;
                bool includeProject = answers.TryGetValue(IncludeOption, out string include)
                    && include == IncludeOption;
                // When the screens step was skipped there is no "screens" answer, and nothing is
                // sent.
                bool sendScreens = answers.TryGetValue("screens", out string screens)
                    && screens == AllowOption;
                answers.TryGetValue("complaint", out string complaint);

                // Anything but the send choice, or an empty text, is a no.
                if (!send || string.IsNullOrWhiteSpace(complaint))
                    return;

                // The shots captured by this Open are used, not _draftShots, which was just
                // cleared.
                Submit(complaint.Trim(), includeProject, sendScreens ? shots : null);
            }, () => _draftShots = null, QuizKind.Complain, "complain");
        }

        static void Submit(string text, bool includeProject, List<ScreenRing.Shot> shots)
        {
            string zip = null;
            if (includeProject)
            {
                // A failed project copy does not stop the send; the user is told why it was left
                // out.
                zip = BuildProjectAttachment(out string why);
                if (zip == null)
                    ZipShareToast.ShowInfo(
                        Loc.T("Your feedback was sent without the project copy.") + " " + why);
            }

            var payload = new ComplaintPayload
            {
                text = text,
                project = ProjectFolderManager.CurrentProjectName ?? "",
                version = Application.version ?? "",
                os = SystemInfo.operatingSystem ?? "",
                install_uuid = GetInstallId(),
                log = BuildLogAttachment(),
                project_zip = zip ?? "",
            };

            // The screens get whatever room the text, the log and the project copy leave under the
            // request cap; if none fit, the feedback goes without them and says so.
            if (shots != null)
            {
                // The cap counts characters, and base64 turns every 3 bytes into 4 characters,
                // hence room * 3 / 4 bytes; e.g. 4,000,000 characters of room allows 3,000,000
                // bytes, under the 4,000,000 byte screens cap.
                int room = MaxRequestChars - payload.log.Length - payload.project_zip.Length - text.Length;
                // If room is negative the budget is negative too, no shot fits and the attachment
                // is empty.
                payload.screens_zip = BuildScreensAttachment(shots, Math.Min(MaxScreensBytes, room * 3 / 4)) ?? "";
                if (payload.screens_zip.Length == 0)
                    ZipShareToast.ShowInfo(Loc.T("Your feedback was sent without the pictures."));
            }

            // The Tools snapshot rides inside `log` (DiagnosticReport.Snapshot).
            var req = new UnityEngine.Networking.UnityWebRequest(Endpoint, "POST");
            req.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(
                Encoding.UTF8.GetBytes(JsonUtility.ToJson(payload)));
            req.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            // The send is not awaited; the request disposes itself when it finishes, and a failure
            // is only logged.
            req.SendWebRequest().completed += _ =>
            {
                if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                    Debug.LogWarning("[ComplaintBox] send failed: " + req.error);
                else
                    Debug.Log("[ComplaintBox] complaint sent");
                req.Dispose();
            };
        }

        /// <summary>
        /// Everything the box knows about the session: the header, the Tools snapshot, the
        /// breadcrumb trail, the recent errors, the project tables, the Play trail and the tails
        /// of the current and previous run logs, each read tail-first with a size cap and scrubbed.
        /// </summary>
        static string BuildLogAttachment()
        {
            var sb = new StringBuilder();
            // Section order is the order a reader sees; the header comes first so the report
            // identifies itself.
            sb.Append(DiagnosticReport.Header("feedback")).Append('\n');
            sb.Append(DiagnosticReport.Snapshot()).Append('\n');
            sb.Append("===== breadcrumbs (oldest first) =====\n")
              .Append(PulseLedger.Trail());
            sb.Append("\n===== recent errors (black box) =====\n")
              .Append(BlackBox.Recent());
            sb.Append('\n').Append(DiagnosticReport.ProjectTables());
            // Each source has its own tail cap, so one huge log cannot crowd out the others; a
            // missing file just leaves its section out.
            string trail = ReadLogTail(TheaterServer.TrailPath, 40000);
            if (trail != null)
                sb.Append("\n===== Play trail (ids only, oldest first) =====\n")
                  .Append(DiagnosticReport.ScrubQuoted(trail));
            string console = Application.consoleLogPath;
            string now = ReadLogTail(console, 200000);
            if (now != null)
                sb.Append("\n===== current run log (tail) =====\n")
                  .Append(DiagnosticReport.ScrubQuoted(DiagnosticReport.Dedupe(now)));
            if (!string.IsNullOrEmpty(console))
            {
                string prev = ReadLogTail(
                    Path.Combine(Path.GetDirectoryName(console) ?? "", "Player-prev.log"), 100000);
                if (prev != null)
                    sb.Append("\n===== previous run log (tail) =====\n")
                      .Append(DiagnosticReport.ScrubQuoted(DiagnosticReport.Dedupe(prev)));
            }
            // The whole text is scrubbed once more after the per-section scrubbing.
            return BlackBox.Scrub(sb.ToString());
        }

        /// <summary>
        /// The text files of the current project folder, zipped for the attachment. Returns null,
        /// with the reason in <paramref name="why"/>, when no project is open, there is nothing to
        /// copy, the copy is too big or it could not be made.
        /// </summary>
        static string BuildProjectAttachment(out string why)
        {
            why = null;
            string folder = ProjectFolderManager.CurrentProjectPath;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                why = "No project is open.";
                return null;
            }

            try
            {
                using (var stream = new MemoryStream())
                {
                    int files = 0;
                    // leaveOpen is true so the stream can still be measured and read after the
                    // archive is disposed, which writes the central directory.
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                    {
                        foreach (string file in ProjectTextFiles(folder))
                        {
                            string entry = Path.GetRelativePath(folder, file).Replace('\\', '/');
                            ZipArchiveEntry z = archive.CreateEntry(entry, CompressionLevel.Optimal);
                            using (FileStream source = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (Stream dest = z.Open())
                                source.CopyTo(dest);
                            files++;
                        }
                    }
                    // Both checks need the finished zip, so they come after the archive is closed.
                    if (files == 0)
                    {
                        why = "The project folder holds no text banks.";
                        return null;
                    }
                    if (stream.Length > MaxProjectZipBytes)
                    {
                        // Whole megabytes, rounded down; e.g. 4,600,000 bytes reads as 4 MB.
                        why = string.Format("The copy would be {0} MB, more than a report can carry.", stream.Length / 1000000);
                        return null;
                    }
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ComplaintBox] project copy failed: " + e.Message);
                why = "The copy could not be made.";
                return null;
            }
        }

        /// <summary>
        /// The recent screens as JPEGs in one zip, taken up to the budget chosen from the newest back
        /// — what the people reading it need most is what just happened. Stored, not deflated: a JPEG
        /// is already as small as it gets.
        /// </summary>
        static string BuildScreensAttachment(List<ScreenRing.Shot> shots, int budget)
        {
            // Newest first until the next one would not fit, so there is never a broken picture.
            var kept = new List<ScreenRing.Shot>();
            long used = 0;
            for (int i = shots.Count - 1; i >= 0; i--)
            {
                // 512 bytes per entry is allowed for zip headers on top of the picture itself.
                if (used + shots[i].Jpeg.Length + 512 > budget)
                    break;
                used += shots[i].Jpeg.Length + 512;
                // Inserting at the front keeps the kept shots oldest first, so 01.jpg is the
                // earliest of them.
                kept.Insert(0, shots[i]);
            }
            // Null, not an empty zip, when even the newest shot does not fit, so the caller can
            // say the pictures were left out.
            if (kept.Count == 0)
                return null;

            using (var stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    var index = new StringBuilder();
                    for (int i = 0; i < kept.Count; i++)
                    {
                        string name = string.Format("{0:00}.jpg", i + 1);
                        using (Stream e = archive.CreateEntry(name, CompressionLevel.NoCompression).Open())
                            e.Write(kept[i].Jpeg, 0, kept[i].Jpeg.Length);
                        index.Append(name).Append("  taken just after: ").Append(kept[i].After).Append('\n');
                    }
                    // UTF-8 without a byte order mark, so the index opens as plain text.
                    using (var e = new StreamWriter(archive.CreateEntry("index.txt").Open(), new UTF8Encoding(false)))
                        e.Write(index.ToString());
                }
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>Every text file under the project folder worth copying, skipping the heavy folders and the hidden ones.</summary>
        static IEnumerable<string> ProjectTextFiles(string root)
        {
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                string folder = stack.Pop();
                string[] dirs, files;
                // A folder that cannot be listed is skipped, not fatal.
                try { dirs = Directory.GetDirectories(folder); files = Directory.GetFiles(folder); }
                catch { continue; }

                foreach (string dir in dirs)
                {
                    string name = Path.GetFileName(dir);
                    if (name.StartsWith(".", StringComparison.Ordinal))
                        continue;
                    // Folder names are matched case-insensitively, so "Images" is skipped as well.
                    if (Array.Exists(SkipFolders, s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    stack.Push(dir);
                }

                foreach (string file in files)
                {
                    // Extensions are lowered first so ".JSON" counts as text.
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (Array.IndexOf(TextExtensions, ext) < 0)
                        continue;
                    if (Path.GetFileName(file).StartsWith(".", StringComparison.Ordinal))
                        continue;
                    yield return file;
                }
            }
        }

        /// <summary>What the report will carry for the project, entry by entry, to the Console.</summary>
        public static void DriveDescribeProjectAttachment()
        {
            // Builds the same attachment a send would and lists it, so the size and contents can
            // be checked without sending.
            string zip = BuildProjectAttachment(out string why);
            if (zip == null)
            {
                Debug.Log("[ComplaintBox] project copy: none — " + why);
                return;
            }
            byte[] bytes = Convert.FromBase64String(zip);
            using (var stream = new MemoryStream(bytes))
            using (var read = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                Debug.Log("[ComplaintBox] project copy: " + read.Entries.Count + " entries, "
                          + bytes.Length + " bytes zipped");
                foreach (ZipArchiveEntry entry in read.Entries)
                    Debug.Log("[ComplaintBox]   " + entry.FullName + " (" + entry.Length + " bytes)");
            }
        }

        static string ReadLogTail(string path, int maxBytes)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return null;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Starts maxBytes from the end, or at the start for a shorter file; the cut
                    // can fall inside a multi-byte character, whose leftover bytes decode as
                    // replacement characters.
                    stream.Seek(Math.Max(0L, stream.Length - maxBytes), SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
            }
            catch { return null; }
        }

        static string GetInstallId()
        {
            // The id is made once per install and kept in PlayerPrefs, so reports from the same
            // install can be linked.
            string id = PlayerPrefs.GetString(InstallIdKey, "");
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                PlayerPrefs.SetString(InstallIdKey, id);
                PlayerPrefs.Save();
            }
            return id;
        }
    }
}
