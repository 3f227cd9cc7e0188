using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Flow;
using MiroRo.LayoutMaker;
using UnityEngine;

namespace MiroRo.Export
{
    /// <summary>
    /// Brings in the drawings the artists have prepared in Photoshop, for the story that is
    /// currently open.
    ///
    /// <c>Frames</c> holds one folder per element, and each element's <c>Art</c> group holds one
    /// group per drawing: <c>Base</c> for the element itself, any other name for a variation.
    /// <c>Dialogue</c> holds the speech bubbles, each drawn in a <c>Bubble</c> group, and
    /// <c>Sound</c> holds the sound cues, each drawn in an <c>Art</c> group.
    /// </summary>
    public static class PsdImporter
    {
        private const string FRAMES = "Frames";
        private const string FRAME_LEGACY = "Frame";
        private const string DIALOGUE = "Dialogue";
        private const string SOUND = "Sound";
        private const string ART = "Art";
        private const string BUBBLE = "Bubble";
        private const string BASE = "Base";

        /// <summary>
        /// One line about what the file is, which is the first thing worth knowing when one
        /// is refused: bit depth, channel count and colour mode. A file that doesn't begin
        /// <c>8BPS</c> is not a Photoshop document at all.
        /// </summary>
        private static string DescribeHeader(string path)
        {
            try
            {
                // 26 bytes covers the signature, version, channels, rows, columns, depth and mode
                // read below.
                byte[] head = new byte[26];
                long size;
                using (FileStream f = File.OpenRead(path))
                {
                    size = f.Length;
                    // Fewer bytes than the header needs is reported as a truncated file rather
                    // than parsed.
                    if (f.Read(head, 0, head.Length) < head.Length)
                        return $"only {size} bytes — the file is truncated";
                }

                // Both helpers read big-endian, as the Photoshop header is stored. Be32 turns
                // negative if the top byte is 0x80 or more.
                int Be16(int at) => (head[at] << 8) | head[at + 1];
                int Be32(int at) => (head[at] << 24) | (head[at + 1] << 16) | (head[at + 2] << 8) | head[at + 3];

                string sig = Encoding.ASCII.GetString(head, 0, 4);
                if (sig != "8BPS")
                    return $"{size} bytes, but it does not begin with 8BPS (got '{sig}')";

                // A value of 2 here is reported as PSB, the large-document form. Anything else is
                // reported as PSD.
                int version = Be16(4);
                int channels = Be16(12);
                int rows = Be32(14);
                int cols = Be32(18);
                int bits = Be16(22);
                int mode = Be16(24);
                string modeName = mode switch { 1 => "greyscale", 2 => "indexed", 3 => "RGB", 4 => "CMYK", 9 => "Lab", _ => $"mode {mode}" };

                return $"{(version == 2 ? "PSB" : "PSD")} v{version}, {cols}x{rows}, {channels}ch, {bits}-bit, {modeName}, {size} bytes";
            }
            catch (Exception e)
            {
                // DescribeHeader only feeds the log, so it reports its own failure as text instead
                // of throwing over the original error.
                return "could not even read its header: " + e.Message;
            }
        }

        /// <summary>Reads the open story's PSD and writes every workspace into that story's art folders.</summary>
        public static PsdImportReport Import(string psdPath)
        {
            PsdImportReport report = new PsdImportReport();

            BankManager banks = BankManager.Instance;
            if (banks == null || string.IsNullOrEmpty(banks.AssetsPath))
            {
                report.Failure = Loc.T("No story is open, so there is nowhere to put these drawings.");
                return report;
            }
            if (string.IsNullOrEmpty(psdPath) || !File.Exists(psdPath))
            {
                report.Failure = Loc.T("That file could not be found.");
                return report;
            }

            PsdNode root;
            int width;
            int height;
            try
            {
                root = PsdReader.ReadTree(psdPath, out width, out height);
            }
            catch (Exception e)
            {
                // The log keeps the error and what the file's header looks like, because the
                // popup has nowhere to show either.
                Debug.LogError($"[PsdImporter] Could not read {psdPath}: {DescribeHeader(psdPath)}\n{e}");
                report.Failure = Loc.T("That file could not be opened as a Photoshop document.");
                return report;
            }

            // Both the art folder and the replaced folder are per chapter, so a drawing is only
            // ever moved aside within its own chapter.
            int chapterNumber = ChapterNumber();

            string artRoot = Path.Combine(banks.AssetsPath, "images", "art", $"ch_{chapterNumber}");
            string replacedRoot = Path.Combine(banks.AssetsPath, "images", "art that got replaced", $"ch_{chapterNumber}");

            // Two workspaces are never written over one another: the second to ask for a file is held back
            // with a note.
            Dictionary<string, string> claimed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Descendants reaches every depth, so a Frames, Dialogue or Sound group is taken
            // wherever it sits, even nested inside another one. A drawing reached twice that way
            // is stopped by the claimed check, not written twice.
            foreach (PsdNode node in root.Descendants())
            {
                if (!node.IsGroup) continue;
                string gname = (node.Name ?? "").Trim();

                if (Same(gname, FRAMES) || Same(gname, FRAME_LEGACY))
                {
                    foreach (PsdNode frame in node.Children)
                    {
                        if (!frame.IsGroup) continue;
                        TakePicture(frame, artRoot, replacedRoot, width, height, claimed, report);
                    }
                }
                else if (Same(gname, DIALOGUE))
                {
                    foreach (PsdNode bubble in node.Children)
                    {
                        if (!bubble.IsGroup) continue;
                        TakeKeyed(bubble, workspaceName: BUBBLE, subfolder: ElementArt.FolderName(ArtKind.DialogueBubble),
                            artRoot, replacedRoot, width, height, claimed, report, isBubble: true);
                    }
                }
                else if (Same(gname, SOUND))
                {
                    foreach (PsdNode cue in node.Children)
                    {
                        if (!cue.IsGroup) continue;
                        TakeKeyed(cue, workspaceName: ART, subfolder: ElementArt.FolderName(ArtKind.Sound),
                            artRoot, replacedRoot, width, height, claimed, report, isBubble: false);
                    }
                }
            }

            Refresh();

            Debug.Log($"[PsdImporter] {Path.GetFileName(psdPath)}: {report.Summary()} " +
                      $"({report.Places} folder(s) to draw in, {report.Empty.Count} empty)");
            if (report.Empty.Count > 0)
                Debug.Log("[PsdImporter] still empty: " + string.Join(", ", report.Empty));
            // An import that brought nothing in dumps the layer tree, so a misnamed top-level
            // group shows up in the log.
            if (report.Total == 0)
                Debug.LogWarning("[PsdImporter] nothing came in. The layer panel, as read:\n" + Outline(root));
            foreach (string note in report.Notes)
                Debug.LogWarning("[PsdImporter] " + note);

            return report;
        }

        /// <summary><c>Walkthrough / TopCup / Base</c> → <c>walkthrough_topcup.png</c>. A variation is a
        /// drawing of the same thing as the underlying element, so it sits in the same folder under the
        /// element's name followed by its own.</summary>
        private static void TakePicture(PsdNode element, string artRoot, string replacedRoot,
            int width, int height, Dictionary<string, string> claimed, PsdImportReport report)
        {
            // The route letter is stripped before cleaning, so variations of an element on
            // different routes share one file name.
            string name = Clean(ElementArt.StripRouteLetter(element.Name));
            if (string.IsNullOrEmpty(name)) return;

            PsdNode art = FindChild(element, ART);
            if (art == null) return;

            foreach (PsdNode workspace in art.Children)
            {
                if (!workspace.IsGroup) continue;

                string groupName = (workspace.Name ?? "").Trim();
                // A group with no name counts as Base. "Walkthrough" with "Night" gives
                // walkthrough_night, but with "Base" or "" gives walkthrough.
                string fileName = Same(groupName, BASE) || groupName.Length == 0 ? name : name + "_" + groupName;

                // The combined name is cleaned again, because the variation's own name has not
                // been cleaned yet.
                Write(workspace, Path.Combine(artRoot, Clean(fileName) + ".png"), replacedRoot, width, height, claimed, report,
                    () => report.Pictures++);
            }
        }

        /// <summary>A drawing keyed on a name of its own: a bubble in the Dialogue list, a sound
        /// in the Sound folder. The workspace is written under the group's name.</summary>
        private static void TakeKeyed(PsdNode element, string workspaceName, string subfolder, string artRoot, string replacedRoot,
            int width, int height, Dictionary<string, string> claimed, PsdImportReport report, bool isBubble)
        {
            // Bubbles and sounds take their workspace only from a direct child group named Bubble
            // or Art. The first match wins.
            PsdNode workspace = FindChild(element, workspaceName);
            if (workspace == null) return;

            // A name that cleans down to nothing has no file to become, so the element is skipped
            // without a note.
            string name = Clean(element.Name);
            if (string.IsNullOrEmpty(name)) return;

            string destinationFolder = Path.Combine(artRoot, subfolder);
            string destination = Path.Combine(destinationFolder, name + ".png");

            Write(workspace, destination, replacedRoot, width, height, claimed, report,
                () => { if (isBubble) report.Bubbles++; else report.Sounds++; });
        }

        private static void Write(PsdNode workspace, string destination, string replacedRoot,
            int width, int height, Dictionary<string, string> claimed, PsdImportReport report, Action counted)
        {
            // Places counts every folder that could hold a drawing, empty or not. That is why the
            // log can set it against Empty.Count.
            report.Places++;

            string owner = Owner(workspace);

            // Every workspace is composited onto the full document canvas, width by height. A null
            // result means nothing visible was drawn.
            Color32[] pixels = PsdReader.Composite(workspace, width, height, report.Notes);
            if (pixels == null)
            {
                report.Empty.Add($"{owner} → {workspace.Name}");
                return;
            }

            // A destination is claimed only after its composite proves non-empty, so an empty
            // workspace never blocks a later one. The claim is recorded before the write succeeds,
            // so a failed save still holds the name for this run.
            if (claimed.TryGetValue(destination, out string earlierWriter))
            {
                report.Notes.Add(Loc.F("\"{0}\" and \"{1}\" both want to be {2} — only the first was brought in.",
                    owner, earlierWriter, Path.GetFileName(destination)));
                return;
            }
            claimed[destination] = owner;

            Texture2D tex = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination));

                tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
                tex.SetPixels32(pixels);
                tex.Apply();

                byte[] png = tex.EncodeToPNG();
                if (png == null || png.Length == 0)
                {
                    report.Notes.Add(Loc.F("\"{0}\" could not be written out.", owner));
                    return;
                }

                // The old file is moved aside before the new one is written, and a failed move
                // returns without writing, so an image is never overwritten in place.
                if (File.Exists(destination))
                {
                    if (!MoveAside(destination, replacedRoot, report)) return;
                    // Replaced is counted here, before the write. If WriteAllBytes then throws,
                    // the old drawing has already been moved aside and nothing new takes its
                    // place.
                    report.Replaced++;
                }

                File.WriteAllBytes(destination, png);
                counted();
            }
            catch (Exception e)
            {
                Debug.LogError($"[PsdImporter] Writing {destination} failed: {e}");
                report.Notes.Add(Loc.F("\"{0}\" couldn't be saved, so it kept the drawing it already had.", owner));
            }
            finally
            {
                // Texture2D holds native memory the garbage collector does not free. Every path
                // out, including the early returns, destroys it here.
                if (tex != null) UnityEngine.Object.DestroyImmediate(tex);
            }
        }

        /// <summary>Moves the file it would overwrite to a folder of its own, with the date and time in the name.</summary>
        private static bool MoveAside(string destination, string replacedRoot, PsdImportReport report)
        {
            string moved = null;
            try
            {
                Directory.CreateDirectory(replacedRoot);
                string stem = Path.GetFileNameWithoutExtension(destination);
                string ext = Path.GetExtension(destination);
                string when = Stamp(DateTime.Now);
                string name = Clean($"{stem} (replaced {when})");
                moved = Path.Combine(replacedRoot, name + ext);

                // Two replacements inside the same minute would otherwise collide, and the second would
                // throw rather than leave its own mark.
                int copy = 1;
                // The stamp only goes down to the minute, so a clash gets suffixes: "x (replaced
                // …)", then "x (replaced …)_1", then "_2".
                while (File.Exists(moved))
                    moved = Path.Combine(replacedRoot, $"{name}_{copy++}{ext}");

                File.Move(destination, moved);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"[PsdImporter] Could not set aside {destination} as {moved ?? "(no name yet)"}: {e}");
                report.Notes.Add(Loc.F("{0} kept the drawing it already had.", Path.GetFileName(destination)));
                return false;
            }
        }

        /// <summary>Everything that shows the pictures has to be told they changed, or the screen keeps the drawings it loaded.</summary>
        public static void Refresh()
        {
            BankManager.Instance?.RefreshArtSet();
            ImageCache.InvalidateAll();
            LayoutMakerViewMode.Instance?.ArtChanged();
            // Unmatched art is checked after the art set is refreshed, so the list reflects the
            // files just written.
            ReportUnmatchedArt();
        }

        /// <summary>Every card names the art it wants; a name missing from the art set is one that
        /// will not draw, and saying so is cheaper than the card quietly showing its stencil.</summary>
        private static void ReportUnmatchedArt()
        {
            BankManager banks = BankManager.Instance;
            StoryRegistry registry = StoryRegistry.Instance;
            if (banks == null || registry == null)
                return;

            List<string> missing = new List<string>();
            foreach (Element element in registry.GetAllElements())
            {
                // Only frames are checked; bubbles and sounds are never reported here.
                if (element == null || element.elementType != ElementType.Frame) continue;
                string key = FrameSketchCanvas.ArtKeyFor(element.id);
                if (!banks.HasArtOverride(key))
                    missing.Add($"{element.id} looked for \"{key}\"");
            }
            if (missing.Count > 0)
                Debug.Log("[PsdImporter] still on their stencils: " + string.Join(", ", missing));
        }

        private static string Outline(PsdNode root)
        {
            StringBuilder sb = new StringBuilder();
            Describe(root, 0, sb);
            return sb.Length > 0 ? sb.ToString() : "  (no layers at all)";
        }

        private static void Describe(PsdNode node, int depth, StringBuilder sb)
        {
            // The outline stops four levels down and after twelve children per group, which keeps
            // a large document's log readable.
            if (depth >= 4) return;
            int shown = 0;
            foreach (PsdNode child in node.Children)
            {
                if (++shown > 12)
                {
                    sb.Append(' ', (depth + 1) * 2).AppendLine("…");
                    break;
                }
                sb.Append(' ', (depth + 1) * 2).AppendLine(child.IsGroup ? $"[{child.Name}]" : child.Name);
                if (child.IsGroup) Describe(child, depth + 1, sb);
            }
        }

        private static PsdNode FindChild(PsdNode parent, string name)
        {
            foreach (PsdNode c in parent.Children)
                if (c.IsGroup && Same(c.Name, name)) return c;
            return null;
        }

        /// <summary>Who wrote this drawing, named the way the artist's own folders name it: the
        /// workspace sits inside Art, inside the element, so the name a collision points at is
        /// "TopCup", not "Art".</summary>
        private static string Owner(PsdNode workspace)
        {
            // Inside Art the owner is the element above Art. Elsewhere it is the direct parent,
            // falling back to the workspace's own name.
            PsdNode owner = workspace?.Parent;
            if (owner != null && Same(owner.Name, ART)) owner = owner.Parent;
            return owner?.Name ?? workspace?.Name ?? "a folder";
        }

        /// <summary>
        /// The comparison is trimmed and case-insensitive, so " frames" matches Frames.
        /// </summary>
        private static bool Same(string a, string b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        private static string Clean(string name) => VariationFilename.ToFileName(name);

        private static int ChapterNumber()
        {
            string chapterId = StoryRegistry.Instance?.CurrentChapterId;
            // A chapter id of "ch_3" gives 3. No id, no underscore or a non-numeric tail all fall
            // back to chapter 1.
            if (string.IsNullOrEmpty(chapterId)) return 1;
            int underscore = chapterId.IndexOf('_');
            if (underscore < 0) return 1;
            return int.TryParse(chapterId.Substring(underscore + 1), out int n) ? n : 1;
        }

        private static string Stamp(DateTime when)
        {
            // This is a 12-hour clock, with hour 0 and hour 12 both shown as 12. 13:05 reads
            // "1.05pm".
            int hour = when.Hour % 12;
            if (hour == 0) hour = 12;
            // 11, 12 and 13 take "th"; otherwise the last digit decides, so 1 gives "1st", 22
            // gives "22nd" and 12 gives "12th".
            string day = when.Day switch { int d when d % 100 is 11 or 12 or 13 => "th", _ => (when.Day % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" } };
            // The stamp carries no seconds. Replacements made in the same minute are separated by
            // the copy suffix in MoveAside.
            return $"{when:MMMM} {when.Day}{day} {when.Year} at {hour}.{when.Minute:D2}{(when.Hour < 12 ? "am" : "pm")}";
        }
    }
}
