// Tests for the series jobs: create, load, back up, share as a zip and import it, rename and bin,
// auto-save and an outside CSV edit, and undo/redo, each in a series under a temporary persistentDataPath.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Flow;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Data
{
    [Collection("Engine")]
    public class SeriesJobsTests : EngineTest
    {
        /// <summary>
        /// The HOME value the process had, put back in Dispose because the zip test points HOME at
        /// the test folder.
        /// </summary>
        private readonly string _oldHome;

        public SeriesJobsTests() : base("data")
        {
            // Cleared for each test so a value left in the process environment cannot carry into
            // these tests.
            Environment.SetEnvironmentVariable("PT_DRIVE_PROJECT", null);
            _oldHome = Environment.GetEnvironmentVariable("HOME");
        }

        public override void Dispose()
        {
            base.Dispose();
            Environment.SetEnvironmentVariable("HOME", _oldHome);
        }

        [Fact]
        public void CreateSeries_WritesFoldersChapterAndStarterGlobals()
        {
            CreateTale();

            string project = ProjectFolderManager.CurrentProjectPath;
            Assert.True(Directory.Exists(Path.Combine(project, "Chapters", "Chapter 1")));
            Assert.True(Directory.Exists(Path.Combine(project, "Orphaned")));
            Assert.True(File.Exists(Path.Combine(project, "Banks", "chapters", "language_bank_english.csv")));
            string chapters = File.ReadAllText(Banks("chapter_config.csv"));
            Assert.Contains("ch_1,true,Chapter 1,", chapters);
            string[] globals = File.ReadAllLines(Banks("globals.csv"));
            // Five lines on disk; the load test below expects four active globals once the banks
            // are read back.
            Assert.Equal(5, globals.Length);
            Assert.Contains("gm_3,true,in a relationship,Switch,false,0", globals);
            // Skip(1) drops the header row, so exactly one credits row must follow it.
            Assert.Single(File.ReadAllLines(Banks("project_credits.csv")).Skip(1));
        }

        [Fact]
        public void LoadSeries_ReadsBanksBackWithElementTypesAndLanguages()
        {
            StoryRegistry registry = CreateTale();
            string dialogue = registry.CreateElementAt(ElementType.Dialogue, new Vector2(2, 3)).id;
            string frame = registry.CreateElementAt(ElementType.Frame, new Vector2(4, 5)).id;
            registry.SaveAll();
            BankManager.Instance.Dispose();
            // An older story spells its language file in capitals; a case-sensitive disk must still find it.
            string texts = Banks(Path.Combine("chapters", "language_bank_english.csv"));
            File.Move(texts, texts.Replace("_english", "_English"));

            Assert.True(ProjectFolderManager.LoadProject("Tale", ProjectFolderManager.ProjectRoot.Yours));

            BankManager bm = BankManager.Instance;
            Assert.True(bm.IsInitialized);
            Assert.Equal("English", bm.SupportedLanguages[0]);
            // Language banks are found whatever the case: english and ENGLISH give the same bank,
            // the file renamed with a capital included, and the code en also reaches one with
            // rows.
            Assert.Same(bm.GetLanguageBank("english"), bm.GetLanguageBank("ENGLISH"));
            Assert.True(bm.GetLanguageBank("en").Count > 0);
            Assert.Equal(4, bm.Globals.GetActive().Count());
            Assert.Equal(ElementType.Dialogue, registry.GetElement(dialogue).elementType);
            Assert.Equal(new Vector2(4, 5), registry.GetElement(frame).position);
            // A series folder that does not exist makes LoadProject return false.
            Assert.False(ProjectFolderManager.LoadProject("Nowhere", ProjectFolderManager.ProjectRoot.Yours));
        }

        [Fact]
        public void BackupOnLoad_ZipsBanksOnceWhileUnchanged()
        {
            CreateTale();

            // Two calls with nothing edited between; the backup folder must then hold exactly one
            // zip, with Banks at the top of its entries.
            ProjectBackup.CreateOnLoad("Tale", ProjectFolderManager.ProjectRoot.Yours);
            ProjectBackup.CreateOnLoad("Tale", ProjectFolderManager.ProjectRoot.Yours);

            string dir = Path.Combine(_root, "Backups", "Your Stories", "Tale");
            string zip = Assert.Single(Directory.GetFiles(dir, "*.zip"));
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                Assert.NotNull(archive.GetEntry("Banks/globals.csv"));
                Assert.NotNull(archive.GetEntry("Banks/chapters/language_bank_english.csv"));
            }
        }

        [Fact]
        public void ZipAndShare_ThenImport_InstallsTheSameStoryAndBumpsTheVersion()
        {
            // HOME points at the test folder, so the export lands in a Desktop folder inside it,
            // created first.
            Environment.SetEnvironmentVariable("HOME", _root);
            Directory.CreateDirectory(Path.Combine(_root, "Desktop"));
            CreateTale();

            Assert.True(ProjectZipExporter.RunInteractive(out string zip, out string error), error);
            Assert.Equal(Path.Combine(_root, "Desktop", "Tale.zip"), zip);
            Assert.Equal(1, BankManager.Instance.ProjectCredits.GetActive().Single().version_number);

            // The import installs under Other People's Stories by the series name with identical
            // globals, and must leave no .staging- folder behind.
            Assert.True(Import(zip, out string imported, out error), error);
            Assert.Equal(Path.Combine(ProjectFolderManager.OtherPeoplesStoriesPath, "Tale"), imported);
            Assert.Equal(File.ReadAllText(Banks("globals.csv")), File.ReadAllText(Path.Combine(imported, "Banks", "globals.csv")));
            Assert.Empty(Directory.GetDirectories(ProjectFolderManager.OtherPeoplesStoriesPath, ".staging-*"));
        }

        [Fact]
        public void Import_SkipsEntriesThatEscapeAndRefusesZipWithoutBanks()
        {
            // Two archives: one with a Banks entry plus an entry whose ../ parts climb above the
            // extraction folder, and one with no Banks entry at all.
            string zip = Path.Combine(_root, "Evil_v2.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(archive.CreateEntry("Evil/Banks/globals.csv").Open())) w.Write("id,active\n");
                using (var w = new StreamWriter(archive.CreateEntry("Evil/../../../escaped.txt").Open())) w.Write("x");
            }
            string bare = Path.Combine(_root, "bare.zip");
            using (ZipArchive archive = ZipFile.Open(bare, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(archive.CreateEntry("notes.txt").Open())) w.Write("x");
            }

            Assert.True(Import(zip, out string imported, out _));
            Assert.Equal("Evil", Path.GetFileName(imported));
            // Searched through every folder of the test root, so the climbing entry was written
            // nowhere inside it, while the rest of the zip still installed.
            Assert.Empty(Directory.GetFiles(_root, "escaped.txt", SearchOption.AllDirectories));
            Assert.False(Import(bare, out _, out string error));
            Assert.Contains("doesn't look like a MiriRo story", error);
        }

        private static bool Import(string path, out string imported, out string error)
        {
            // ImportFromPath is private, so it is reached by reflection; its out parameters come
            // back through the argument array, read after Invoke. If the method is renamed,
            // GetMethod gives null and Invoke throws.
            MethodInfo m = typeof(ProjectZipImporter).GetMethod("ImportFromPath", BindingFlags.NonPublic | BindingFlags.Static);
            object[] args = { path, null, null };
            bool ok = (bool)m.Invoke(null, args);
            imported = (string)args[1];
            error = (string)args[2];
            return ok;
        }

        [Fact]
        public void RenameAndBin_MoveTheSeriesWithItsBackups()
        {
            CreateTale();
            BankManager.Instance.Dispose();
            // A backup exists before the rename, so the move of its Backups folder can be checked.
            ProjectBackup.CreateOnLoad("Tale", ProjectFolderManager.ProjectRoot.Yours);
            Directory.CreateDirectory(Path.Combine(ProjectFolderManager.YourStoriesPath, "Other"));
            var yours = ProjectFolderManager.ProjectRoot.Yours;

            // WhyNotAllowed gives a non-null reason for a name another series already has and for
            // one with a slash.
            Assert.NotNull(SeriesFiles.WhyNotAllowed("Other", yours, "Tale"));
            Assert.NotNull(SeriesFiles.WhyNotAllowed("a/b", yours, "Tale"));
            // The new name " Saga. " is stored as Saga: outer spaces and the trailing dot are
            // dropped before the folder is moved.
            Assert.True(SeriesFiles.Rename("Tale", yours, " Saga. ", out string error), error);
            Assert.True(Directory.Exists(Path.Combine(ProjectFolderManager.YourStoriesPath, "Saga", "Banks")));
            Assert.False(Directory.Exists(Path.Combine(ProjectFolderManager.YourStoriesPath, "Tale")));
            Assert.True(Directory.Exists(Path.Combine(_root, "Backups", "Your Stories", "Saga")));

            // The bin is the freedesktop trash of the shell32 stand-in, kept inside this test's folder.
            MiroRo.Tests.Hosts.HostEnv.Set("XDG_DATA_HOME", _root);
            try
            {
                Assert.True(SeriesFiles.SendToBin("Saga", yours, out error), error);
            }
            finally
            {
                // Reset in finally so a failed send to the bin does not leave later tests with
                // this test's folder as their data home.
                MiroRo.Tests.Hosts.HostEnv.Set("XDG_DATA_HOME", null);
            }
            Assert.False(Directory.Exists(Path.Combine(ProjectFolderManager.YourStoriesPath, "Saga")));
            // The freedesktop trash layout puts a binned folder under Trash/files in the data
            // home.
            Assert.True(Directory.Exists(Path.Combine(_root, "Trash", "files", "Saga")));
        }

        [Fact]
        public void AutoSave_WritesEditsAndAnOutsideCsvEditReachesTheRegistry()
        {
            // The host's bank behaviour runs the auto-save and picks up outside edits as frames
            // pass; the first frame writes the series' pending save.
            var host = new GameObject("Story");
            host.AddComponent<BankManagerBehaviour>();
            StoryRegistry registry = CreateTale(host);
            EngineLoop.RunFrame();

            string id = registry.CreateElementAt(ElementType.Sound, new Vector2(1, 1)).id;
            // Frames run until the new Sound row is on disk, rather than a fixed count.
            RunFramesUntil(() => File.ReadAllText(Banks("element_positions.csv")).Contains(id + ",true,Sound,"));

            int changes = 0;
            // Counts change events so the outside edit must be announced, not only applied.
            registry.OnRegistryChanged += () => changes++;
            // The author edits two CSVs in another program: a new frame appears on the page. A
            // write within 100 ms of the editor's own save would pass for that save.
            System.Threading.Thread.Sleep(200);
            // Both files are needed: frames.csv declares f_90 in ch_1 and element_positions.csv
            // places it as a Frame at (7, 8).
            File.AppendAllText(Banks("frames.csv"), "f_90,true,ch_1\n");
            File.AppendAllText(Banks("element_positions.csv"), "f_90,true,Frame,,7,8\n");
            RunFramesUntil(() => registry.GetElement("f_90") != null);

            Assert.True(changes > 0);
            Assert.Equal(new Vector2(7, 8), registry.GetElement("f_90").position);
            // The element made in the editor survives the merge of the outside edit.
            Assert.NotNull(registry.GetElement(id));
        }

        [Fact]
        public void UndoRedo_SnapshotsPutBankEditsBackAndSaveThem()
        {
            // UndoSystem drives these calls; it needs the writer views, so the banks' part is
            // checked here through the same snapshot and blob store.
            CreateTale();
            BankManager bm = BankManager.Instance;
            // Both snapshots are captured into, and restored from, this one BlobStore.
            var blobs = new BlobStore();
            int changed = 0, external = 0;
            bm.OnBanksChanged += () => changed++;
            bm.OnExternalCsvEdit += _ => external++;

            var before = bm.CaptureSnapshot(blobs);
            GlobalVariableData money = bm.Globals.Get("gm_1");
            // gm_1 starts at 0 in a new series and is 50 only between the two snapshots.
            money.value = "50";
            bm.Globals.Update(money);
            var after = bm.CaptureSnapshot(blobs);

            bm.RestoreSnapshot(before, blobs);
            Assert.Equal("0", bm.Globals.Get("gm_1").value);
            // Restoring also writes: the bank is clean and globals.csv already holds the 0 on
            // disk.
            Assert.False(bm.Globals.IsDirty);
            Assert.Contains("gm_1,true,money,Number,0,", File.ReadAllText(Banks("globals.csv")));
            bm.RestoreSnapshot(after, blobs);
            Assert.Equal("50", bm.Globals.Get("gm_1").value);
            // The restore's own writes reach the watcher too, and must not count as outside edits.
            System.Threading.Thread.Sleep(700);
            bm.ProcessFileChanges();
            Assert.Equal((2, 0), (changed, external));
        }

        [Fact]
        public void SecondChapter_KeepsItsStartAndItsNewElementsAcrossAReload()
        {
            StoryRegistry registry = CreateTale();
            registry.CreateElementAt(ElementType.Beginning, Vector2.zero);
            string second = Chapter("Chapter 2");

            registry.SetCurrentChapter(second);
            string start = registry.CreateElementAt(ElementType.Beginning, new Vector2(10, 0)).id;
            // The second chapter's Beginning is made the start; after saving and reloading it must
            // still belong to that chapter and still be the start, not the first chapter's
            // Beginning.
            registry.SetStartElement(start);
            registry.SaveAll();
            registry.LoadStory(ProjectFolderManager.BanksPath);

            Assert.Equal(second, registry.ChapterOf(start));
            Assert.Equal(start, registry.StartElementId);
        }

        [Fact]
        public void ChaptersNamedAlike_GetFoldersOfTheirOwn()
        {
            CreateTale();
            // With chapter 2 of three deleted, the board names the next chapter "Chapter 3" again.
            string third = ChapterFolderManager.CreateChapterFolder("ch_3", "Chapter 3");
            // Same name, different ids: the second folder must differ from the first, and after
            // the cache refresh ch_3 still maps to its own.
            string fourth = ChapterFolderManager.CreateChapterFolder("ch_4", "Chapter 3");

            ChapterFolderManager.RefreshCache();
            Assert.NotEqual(third, fourth);
            Assert.Equal(third, ChapterFolderManager.GetChapterFolderPath("ch_3"));
        }

        [Fact]
        public void ChapterLoop_SeversTheLinkThatClosesIt_NotTheOneLeadingIn()
        {
            StoryRegistry registry = CreateTale();
            string[] chapters = { "ch_1", Chapter("Chapter 2"), Chapter("Chapter 3") };
            // Make puts an element of the given type in chapters[chapter], an index into the ids:
            // 0 for ch_1, 1 for Chapter 2, 2 for Chapter 3.
            string Make(ElementType type, int chapter) => registry.CreateElementAt(type, Vector2.zero, null, chapters[chapter]).id;
            string two = Make(ElementType.Beginning, 1), three = Make(ElementType.Beginning, 2);
            string back = Make(ElementType.EndOfChapter, 2);

            // 2 → 3 and 3 → 2 close the loop; 1 → 2, linked last, only leads into it.
            BankManager.Instance.SetChapterLink(Make(ElementType.EndOfChapter, 1), three);
            BankManager.Instance.SetChapterLink(back, two);
            BankManager.Instance.SetChapterLink(Make(ElementType.EndOfChapter, 0), two);

            // Just back, the ending in chapter 3, is returned, though the link from chapter 1 was
            // set after it.
            Assert.Equal(new[] { back }, ChapterLoops.SeveredEndings());
        }

        /// <summary>
        /// Create gives a new chapter row, the name is set on it and Update stores it; the new id
        /// is returned for the test to use.
        /// </summary>
        private static string Chapter(string name)
        {
            ChapterConfigData chapter = BankManager.Instance.ChapterConfig.Create();
            chapter.name = name;
            BankManager.Instance.ChapterConfig.Update(chapter);
            return chapter.Id;
        }
    }
}
