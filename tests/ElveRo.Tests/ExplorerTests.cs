/*
 * Drives MainForm through TestForm, which records each question, answers yes, and turns any error
 * the form would show into a test failure. Each test starts from an image holding directory D with
 * a 100-byte file A, opened by passing its path to the form. It then sets options through
 * MyOptions, calls the form's operations, and checks the questions asked, the ListView items or
 * the host files. MyOptions writes Settings.Default, which all tests share, so each test sets the
 * options it depends on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElveRo.SdFs;
using Xunit;

namespace ElveRo.Tests
{
    /// <summary>
    /// The explorer under Xvfb: its questions are answered yes and an error it shows fails the test.
    /// </summary>
    public class ExplorerTests : TempFolder
    {
        class TestForm : MainForm
        {
            public readonly List<string> Questions = new List<string>();

            public TestForm(params string[] args) : base(args)
            {
            }

            protected override bool Ask(string question)
            {
                // Questions are kept in the order asked, so tests can compare their exact wording.
                Questions.Add(question);
                return true;
            }

            protected override void ShowError(string message)
            {
                // Throwing here fails the test at the point where the form would have shown the
                // message.
                throw new Xunit.Sdk.XunitException(message);
            }
        }

        static string[] Listed(Form form)
        {
            // Single throws unless the form has exactly one ListView among its direct controls;
            // the item texts are the upper-case SD pathnames.
            return form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
        }

        string FilledImage()
        {
            string image = Image();
            var tree = Open(image);
            tree.MkDir("d", "", 3, 1);
            tree.Add(P("d"), "a", HostFile("a", 100), 0, 3, 1);
            // Saved so that a form opening the image path reads D and A from the file.
            tree.Save();
            return image;
        }

        [Fact]
        public void OptionsWriteTheSettingsTopMostAndTheRegistration()
        {
            using (var form = new TestForm())
            {
                // Setting StayOnTop changes form.TopMost at once, and the percent unit is stored
                // as SizeUnit 4.
                var options = new MyOptions(form) { StayOnTop = true, Units = MyOptions.EUnits.Percent };
                Assert.True(form.TopMost);
                Assert.Equal(4, ElveRo.SdFs.Properties.Settings.Default.SizeUnit);
                options.StayOnTop = false;
                Assert.False(ElveRo.SdFs.Properties.Settings.Default.StayOnTop);

                options.Registered_Extension = true;
                Assert.True(MyOptions.isRegistred());
                // The test leaves the registration switched off.
                options.Registered_Extension = false;
                Assert.False(MyOptions.isRegistred());
            }
        }

        [Fact]
        public void ShellDataObjectExtractsFilesOnceAfterTheDragLoop()
        {
            var tree = Open(FilledImage());
            string drop = Path.Combine(Dir, "drop");
            Directory.CreateDirectory(drop);
            var data = new ShellDataObject(tree) { FsFileNames = new[] { P("D"), P("D", "A") } };
            data.SetData(DataFormats.FileDrop, new[] { Path.Combine(drop, "D"), Path.Combine(drop, "A") });

            // While InShellDragLoop is 1, GetData(FileDrop) writes nothing. Once the flag is 0 it
            // extracts, but only A reaches drop. After A is deleted, a third call writes nothing,
            // so extraction happens only once.
            data.SetData("InShellDragLoop", 1);
            data.GetData(DataFormats.FileDrop);
            Assert.Empty(Directory.GetFileSystemEntries(drop));
            data.SetData("InShellDragLoop", 0);
            data.GetData(DataFormats.FileDrop);
            Assert.Equal(new[] { Path.Combine(drop, "A") }, Directory.GetFileSystemEntries(drop));
            File.Delete(Path.Combine(drop, "A"));
            data.GetData(DataFormats.FileDrop);
            Assert.Empty(Directory.GetFileSystemEntries(drop));
        }

        [Fact]
        public void OpensTheImageGivenAsArgument()
        {
            using (var form = new TestForm(FilledImage()))
                Assert.Equal(new[] { P("D"), P("D", "A") }, Listed(form));
        }

        [Fact]
        public void AddsFilesChangingBadNamesAfterAsking()
        {
            using (var form = new TestForm(FilledImage()))
            {
                // The options object is not kept; its setters alone take effect.
                new MyOptions(form) { ConfirmRenaming = true, ConfirmOverwriting = true, AutoFileSaving = false };
                form.AddFiles(P("D"), new[] { HostFile("my file.txt", 10), HostFile("a", 20) });

                // The space in "my file.txt" becomes an underscore after asking, and the existing
                // A prompts a replace question. The replaced A is then listed after the new file.
                Assert.Equal(new[] { string.Format("Add {0} as {1}?", P("D", "my file.txt"), P("D", "my_file.txt")), "Replace " + P("D", "a") + "?" }, form.Questions);
                Assert.Equal(new[] { P("D"), P("D", "MY_FILE.TXT"), P("D", "A") }, Listed(form));
            }
        }

        [Fact]
        public void ExtractsWithAndWithoutTheSdPath()
        {
            string folder = Path.Combine(Dir, "out");
            using (var form = new TestForm(FilledImage()))
            {
                var options = new MyOptions(form) { IncludeSubDiretories = true, ExtractRecurse = true };
                form.ExtractEntries(new[] { P("D", "A") }, folder);
                // With IncludeSubDiretories, the SD directory D is kept under the folder. Without
                // it, D itself lands in the same place, so the folder still holds a single entry.
                Assert.Equal(100, new FileInfo(Path.Combine(folder, "D", "A")).Length);
                options.IncludeSubDiretories = false;
                form.ExtractEntries(new[] { P("D") }, folder);
                Assert.True(File.Exists(Path.Combine(folder, "D", "A")));
                Assert.Single(Directory.GetFileSystemEntries(folder));
            }
        }

        [Fact]
        public void DeletesAfterAskingOnceOrForEach()
        {
            using (var form = new TestForm(FilledImage()))
            {
                new MyOptions(form) { ConfirmDelete = true, ConfirmEachDelete = true, AutoFileSaving = false };
                form.DeleteEntries(new[] { P("D", "A") });
                form.MakeDirectory("", "e");
                form.DeleteEntries(new[] { P("D"), P("E") });

                // Deleting one entry asks one count question, while with ConfirmEachDelete,
                // deleting two entries asks once per entry.
                Assert.Equal(new[] { "Delete 1 entries?", "Delete " + P("D") + "?", "Delete " + P("E") + "?" }, form.Questions);
                Assert.Empty(Listed(form));
            }
        }

        [Fact]
        public void MakesDirectoriesAndRenames()
        {
            using (var form = new TestForm(FilledImage()))
            {
                new MyOptions(form) { AutoFileSaving = false };
                form.MakeDirectory(P("D"), "new");
                form.RenameEntry(P("D", "A"), "b");
                // A renamed entry keeps its place, so B stays before NEW.
                Assert.Equal(new[] { P("D"), P("D", "B"), P("D", "NEW") }, Listed(form));
            }
        }

        [Fact]
        public void SavesSoThatANewFormReadsTheChanges()
        {
            string image = FilledImage();
            using (var form = new TestForm(image))
            {
                var options = new MyOptions(form) { AutoFileSaving = false };
                form.MakeDirectory("", "e");
                // A second form on the image sees only D and A, because the new directory is still
                // unsaved.
                Assert.Equal(2, Listed(new TestForm(image)).Length);
                form.SaveImage();
                options.AutoFileSaving = true;
                // With AutoFileSaving on, the rename is written without calling SaveImage, so the
                // next form lists it together with the saved E.
                form.RenameEntry(P("D", "A"), "b");
            }
            using (var form = new TestForm(image))
                Assert.Equal(new[] { P("D"), P("D", "B"), P("E") }, Listed(form));
        }
    }
}
