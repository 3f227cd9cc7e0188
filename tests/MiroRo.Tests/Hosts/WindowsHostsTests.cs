// Jobs that end in a Windows call, run against the stand-ins (stubs/win32, stubs/explorer): import a story zip and
// pick a PSD through the open-file dialog, bin a series through the shell's delete, show a folder in Explorer.
using System;
using System.IO;
using System.IO.Compression;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.UI;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Hosts
{
    /// <summary>
    /// xUnit serialises the classes in the "Engine" collection; these tests also change process
    /// environment variables, which all tests share.
    /// </summary>
    [Collection("Engine")]
    public class WindowsHostsTests : EngineTest
    {
        public WindowsHostsTests() : base("hosts", "data")
        {
            // HostEnv sets both the managed and the native environment. XDG_DATA_HOME points under
            // _root, so the bin lands in _root/share/Trash, and clearing PT_PICK_FILE makes each
            // pick a cancel until a test sets it.
            HostEnv.Set("XDG_DATA_HOME", Path.Combine(_root, "share"));
            HostEnv.Set("PT_PICK_FILE", null);
        }

        public override void Dispose()
        {
            // The engine is torn down first; then each variable is unset by passing null, so the
            // next test class sees none of them.
            base.Dispose();
            HostEnv.Set("PT_PICK_FILE", null);
            HostEnv.Set("XDG_DATA_HOME", null);
            HostEnv.Set("PT_EXPLORER_LOG", null);
        }

        /// <summary>
        /// This helper writes a small file under _root and returns its path. Because its name hides
        /// System.IO.File inside this class, the file calls below are fully qualified.
        /// </summary>
        private string File(string name, string text = "x")
        {
            string path = Path.Combine(_root, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ImportFromMenu_InstallsTheZipTheUserPicked_AndACancelImportsNothing()
        {
            // The zip's single entry sits under a top folder "Tale", which is the folder name the
            // import is expected to install.
            string zip = Path.Combine(_root, "Tale.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var w = new StreamWriter(archive.CreateEntry("Tale/Banks/globals.csv").Open()))
                w.Write("id,active\n");

            // With no file picked, the import returns false and leaves both the path and the error
            // null, so a cancel is not reported as an error.
            Assert.False(ProjectZipImporter.RunInteractive(out string none, out string error));
            Assert.Null(none);
            Assert.Null(error);

            HostEnv.Set("PT_PICK_FILE", zip);
            // The error text is passed as the assertion message, so a failed import shows why it
            // failed.
            Assert.True(ProjectZipImporter.RunInteractive(out string imported, out error), error);
            // Imported zips are installed under OtherPeoplesStoriesPath, named after the zip's top
            // folder.
            Assert.Equal(Path.Combine(ProjectFolderManager.OtherPeoplesStoriesPath, "Tale"), imported);
            Assert.True(System.IO.File.Exists(Path.Combine(imported, "Banks", "globals.csv")));
        }

        [Fact]
        public void Pickers_ReturnThePickedPaths_SingleAndMultiple()
        {
            string psd = File("drawing.psd");
            HostEnv.Set("PT_PICK_FILE", psd);
            Assert.Equal(psd, NativeFilePicker.PickPsdFile("Choose the .psd", _root));
            // A successful pick leaves LastFailure null.
            Assert.Null(NativeFilePicker.LastFailure);

            // Several picks come back as the folder plus names, which the picker joins again.
            string a = File("a.png"), b = File("b é.png");
            // Two paths are joined with ':' in the variable; the second name holds a space and "é"
            // to check that such names come back unchanged.
            HostEnv.Set("PT_PICK_FILE", a + ":" + b);
            Assert.Equal(new[] { a, b }, NativeFilePicker.PickMultiplePngs("Choose images"));
            // A single path given to the multiple picker comes back as a one-element array.
            HostEnv.Set("PT_PICK_FILE", a);
            Assert.Equal(new[] { a }, NativeFilePicker.PickMultiplePngs("Choose images"));

            // On a cancel, the single picker returns null and the multiple picker returns an empty
            // array.
            HostEnv.Set("PT_PICK_FILE", null);
            Assert.Null(NativeFilePicker.PickZipFile("Open a MiriRo project"));
            Assert.Empty(NativeFilePicker.PickMultipleAudio("Choose sounds"));
        }

        [Fact]
        public void DeleteSeries_PutsItInTheBin_WithItsTrashInfo()
        {
            CreateTale();
            BankManager.Instance.Dispose();
            string series = Path.Combine(ProjectFolderManager.YourStoriesPath, "Tale");

            // The error text is passed as the assertion message if moving the series to the bin
            // fails.
            Assert.True(SeriesFiles.SendToBin("Tale", ProjectFolderManager.ProjectRoot.Yours, out string error), error);

            // Following the freedesktop trash layout, "files" holds the moved folder and "info"
            // holds its .trashinfo record.
            string trash = Path.Combine(_root, "share", "Trash");
            Assert.False(Directory.Exists(series));
            Assert.True(Directory.Exists(Path.Combine(trash, "files", "Tale", "Banks")));
            string info = System.IO.File.ReadAllText(Path.Combine(trash, "info", "Tale.trashinfo"));
            // The Path= line percent-encodes the original location, and only the space-to-%20 part
            // is checked here: "a b" is written as "a%20b".
            Assert.Contains("Path=" + series.Replace(" ", "%20"), info);
        }

        [Fact]
        public void RevealFolder_StartsExplorerOnThatFolder()
        {
            string log = Path.Combine(_root, "explorer.log");
            // The Explorer process writes the folder it was asked to open into this log file.
            HostEnv.Set("PT_EXPLORER_LOG", log);

            ProjectFolderManager.OpenStoriesFolder(ProjectFolderManager.ProjectRoot.Imported);

            // Explorer runs as a separate process, so the log is polled for up to five seconds of
            // real time.
            DateTime end = DateTime.UtcNow.AddSeconds(5);
            while (!System.IO.File.Exists(log) && DateTime.UtcNow < end) System.Threading.Thread.Sleep(20);
            // The Imported root maps to OtherPeoplesStoriesPath; Trim drops any trailing newline
            // from the log.
            Assert.Equal(ProjectFolderManager.OtherPeoplesStoriesPath, System.IO.File.ReadAllText(log).Trim());
        }
    }
}
