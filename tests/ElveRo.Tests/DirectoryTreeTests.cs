/*
 * Checks an SD card image's directory tree from end to end. Each test formats a fresh image, opens
 * a CDirectoryTree on it and changes it through Add, MkDir, Rename, Remove and Extract. It then
 * checks the listed pathnames, sizes, free blocks and host files. Saving is checked by opening a
 * second tree on the same image, which sees only what Save wrote. TempFolder gives each test its
 * own folder: the constructor creates it, and Dispose deletes it after every test, since xUnit
 * builds a new instance per test. The assembly attribute makes all test classes run one after
 * another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElveRo.QuaroLix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElveRo.Tests
{
    /// <summary>
    /// A temporary folder with images made by the device stand-in and host files.
    /// </summary>
    public class TempFolder : IDisposable
    {
        /// <summary>
        /// Rooted SD paths use the host separator, and the tree reports names upper-cased, so
        /// expected paths are written as P("DOCS", "A.TXT").
        /// </summary>
        protected static readonly char S = Path.DirectorySeparatorChar;
        /// <summary>
        /// A random name under the temp path, so each instance works in its own folder.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public TempFolder()
        {
            Directory.CreateDirectory(Dir);
        }

        public void Dispose()
        {
            // The delete is recursive, so images, host files and extracted trees all go with the
            // folder.
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Always writes card.ffs, so a second call in one test formats over the first image. The
        /// block counts asserted below assume the default geometry of 64 blocks of 512 bytes.
        /// </summary>
        protected string Image(uint blockSize = 512, uint blocks = 64)
        {
            string path = Path.Combine(Dir, "card.ffs");
            FfsFormat.Program.Format(path, blockSize, blocks);
            return path;
        }

        protected string HostFile(string name, int size)
        {
            string path = Path.Combine(Dir, name);
            // Byte i is (i * 7 + size) truncated to a byte, so contents differ by size and
            // position; size 3 gives 3, 10, 17. Reusing a name overwrites the host file.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7 + size)).ToArray());
            return path;
        }

        protected static CDirectoryTree Open(string image)
        {
            var tree = new CDirectoryTree();
            tree.Open(image);
            return tree;
        }

        protected static string P(params string[] names)
        {
            // P("docs", "a.txt") gives /docs/a.txt on Unix and \docs\a.txt on Windows; with no
            // names it returns the separator alone.
            return S + string.Join(S.ToString(), names);
        }

        protected static string[] Paths(ICDirectoryTree tree)
        {
            // Keeps the order of tree.Files, which the assertions rely on: entries appear in the
            // order they were added.
            return tree.Files.Select(f => f.Pathname).ToArray();
        }
    }

    public class DirectoryTreeTests : TempFolder
    {
        [Fact]
        public void AddsAndListsFilesWithTheirSizes()
        {
            var tree = Open(Image());
            // The parent may be "" or the separator, as in the MkDir call below; both mean the
            // root, and names are reported upper-cased.
            tree.Add("", "b.bin", HostFile("b.bin", 10), 0, 1, 8);
            tree.MkDir("docs", S.ToString(), 3, 1);
            tree.Add(P("docs"), "a.txt", HostFile("a.txt", 700), 0, 3, 1);

            Assert.Equal(new[] { P("B.BIN"), P("DOCS"), P("DOCS", "A.TXT") }, Paths(tree));
            // A directory reports size 0, and each file reports its host byte count.
            Assert.Equal(new uint[] { 10, 0, 700 }, tree.Files.Select(f => f.FileSize));
            // SD_FILES lists the entries directly inside DOCS, while SD_DIRS on the root lists
            // only the directories.
            Assert.Equal(new[] { P("DOCS", "A.TXT") }, tree.GetSubDirs(P("docs"), SubDirScanType.SD_FILES).Select(f => f.Pathname));
            Assert.Equal(new[] { P("DOCS") }, tree.GetSubDirs("", SubDirScanType.SD_DIRS).Select(f => f.Pathname));
        }

        [Fact]
        public void FindsEntriesByPathInAnyCase()
        {
            var tree = Open(Image());
            tree.MkDir("docs", "", 3, 1);
            tree.Add(P("DOCS"), "a.txt", HostFile("a.txt", 5), 0, 3, 1);

            // Lookup ignores case and returns the stored upper-case pathname. A name looked up at
            // the wrong level gives null, and adding into a missing directory throws SdSfError.
            Assert.Equal(P("DOCS", "A.TXT"), tree.Find(P("docs", "A.txt")).Pathname);
            Assert.Null(tree.Find(P("a.txt")));
            Assert.True(tree.IsFile(P("docs", "a.txt")));
            Assert.False(tree.IsFile(P("docs")));
            Assert.Throws<SdSfError>(() => tree.Add(P("nodir"), "a.txt", HostFile("a.txt", 5), 0, 3, 1));
        }

        [Fact]
        public void ExtractsFilesAndDirectories()
        {
            var tree = Open(Image());
            tree.MkDir("d", "", 3, 1);
            tree.MkDir("sub", P("d"), 3, 1);
            string a = HostFile("a", 1300), b = HostFile("b", 3);
            tree.Add(P("d"), "a", a, 0, 3, 1);
            tree.Add(P("d", "sub"), "b", b, 0, 3, 1);

            // Extracting a file writes it directly into the target folder under its upper-case
            // name.
            tree.Extract(P("d"), "a", Dir, false);
            Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(Path.Combine(Dir, "A")));

            // Without recursion, a directory comes out with its own files only and SUB is skipped.
            // With recursion, the whole subtree is written.
            tree.Extract("", "d", Path.Combine(Dir, "flat"), false);
            Assert.True(File.Exists(Path.Combine(Dir, "flat", "D", "A")));
            Assert.False(Directory.Exists(Path.Combine(Dir, "flat", "D", "SUB")));

            tree.Extract("", "d", Path.Combine(Dir, "deep"), true);
            Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(Dir, "deep", "D", "SUB", "B")));

            // ICFileInfo.Extract takes the target folder plus a new host name, and returns true on
            // success.
            Assert.True(tree.Find(P("d", "sub", "b")).Extract(Dir, "b.copy"));
            Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(Dir, "b.copy")));
        }

        [Fact]
        public void MakesDirectoriesOnceByName()
        {
            var tree = Open(Image());
            tree.MkDir("d", "", 3, 1);
            tree.MkDir("e", P("d"), 3, 1);

            Assert.Equal(new[] { P("D"), P("D", "E") }, Paths(tree));
            // Names compare without case, so E clashes with the existing e inside d, and MkDir
            // throws instead of adding a second entry.
            Assert.Throws<SdSfError>(() => tree.MkDir("E", P("d"), 3, 1));
        }

        [Fact]
        public void RemovesADirectoryWithItsSubtreeAndFreesItsBlocks()
        {
            var tree = Open(Image());
            uint total, used, free;
            tree.SpaceInfo(out total, out used, out free);
            tree.MkDir("d", "", 3, 1);
            tree.MkDir("e", P("d"), 3, 1);
            tree.Add(P("d", "e"), "f", HostFile("f", 2000), 0, 3, 1);
            tree.Add("", "g", HostFile("g", 1), 0, 3, 1);

            tree.Remove(P("d"));
            Assert.Equal(new[] { P("G") }, Paths(tree));
            uint after;
            tree.SpaceInfo(out total, out used, out after);
            // Removing d frees the blocks of d, e and the 2000-byte f. Against the count taken
            // before any change, free is therefore short only by g's single data block.
            Assert.Equal(free - 1, after);
            // ICFileInfo.Remove returns true, while Remove on the tree for a path that is already
            // gone throws SdSfError.
            Assert.True(tree.Find(P("g")).Remove());
            Assert.Empty(Paths(tree));
            Assert.Throws<SdSfError>(() => tree.Remove(P("g")));
        }

        [Fact]
        public void RenamesWithAccessAndGroup()
        {
            var tree = Open(Image());
            tree.Add("", "old", HostFile("old", 20), 0, 1, 1);
            tree.Add("", "other", HostFile("other", 20), 0, 1, 1);

            // Rename takes full old and new paths and sets the access and group bytes, here 3 and
            // 8; the size stays 20.
            tree.Rename(P("old"), P("new"), 3, 8);
            Assert.Null(tree.Find(P("old")));
            ICFileInfo file = tree.Find(P("NEW"));
            Assert.Equal(new byte[] { 3, 8 }, new[] { file.FileAccess, file.FileGroup });
            Assert.Equal(20u, file.FileSize);
            // Renaming onto a name that already exists returns false rather than throwing.
            Assert.False(file.Rename(P("other"), 3, 8));
        }

        [Fact]
        public void SavesAndReadsBack()
        {
            string image = Image();
            var tree = Open(image);
            string a = HostFile("a", 900);
            tree.MkDir("d", "", 3, 1);
            tree.Add(P("d"), "a", a, 0, 3, 1);
            tree.Add("", "b", HostFile("b", 40), 0, 3, 1);
            // Changes after this Save live only in memory until the next Save. The tree opened on
            // the image below therefore still sees d and the 40-byte b.
            tree.Save();
            // Adding a name that exists replaces that entry, after the host file b has been
            // rewritten with 50 bytes.
            tree.Add("", "b", HostFile("b", 50), 0, 3, 1);
            tree.Remove(P("d"));

            var back = Open(image);
            Assert.Equal(new[] { P("D"), P("D", "A"), P("B") }, Paths(back));
            Assert.Equal(40u, back.Find(P("b")).FileSize);
            back.Extract(P("d"), "a", Dir, false);
            Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(Path.Combine(Dir, "A")));

            // The second Save writes both the removal of d and the replaced b, which a fresh open
            // then shows.
            tree.Save();
            back = Open(image);
            Assert.Equal(new[] { P("B") }, Paths(back));
            Assert.Equal(50u, back.Find(P("b")).FileSize);
        }

        [Fact]
        public void GivesSpaceInBlocks()
        {
            var tree = Open(Image(512, 64));
            tree.Add("", "a", HostFile("a", 1000), 0, 3, 1);
            tree.MkDir("d", "", 3, 1);

            uint total, used, free;
            tree.SpaceInfo(out total, out used, out free);
            // The 1000-byte file needs ceil(1000 / 512) = 2 blocks, and a freshly formatted image
            // already uses 4, as AFileThatFillsWholeBlocksTakesOneMore shows. That gives 6 used
            // and 64 - 6 = 58 free; the directory adds no block.
            Assert.Equal(new uint[] { 64, 6, 58 }, new[] { total, used, free });
        }

        [Fact]
        public void DumpsTheTables()
        {
            var tree = Open(Image());
            tree.Add("", "dumped", HostFile("a", 10), 0, 3, 1);
            var text = new StringWriter();
            tree.Dump(text);

            // Dump writes readable text with a heading, each entry under its upper-case name, and
            // a CBusyList section.
            Assert.Contains("Blank SD card file system", text.ToString());
            Assert.Contains("DUMPED", text.ToString());
            Assert.Contains("CBusyList", text.ToString());
        }

        [Fact]
        public void RaisesProgressForEachEntryAndStopsWhenTold()
        {
            var tree = Open(Image());
            tree.MkDir("d", "", 3, 1);
            tree.Add(P("d"), "a", HostFile("a", 10), 0, 3, 1);
            tree.Add(P("d"), "b", HostFile("b", 10), 0, 3, 1);
            var seen = new List<string>();
            // Returning false stops the running operation: seen.Count < 3 is true for the first
            // two events and false on the third.
            tree.OnProgress += (sender, e) => { seen.Add(e.Op + " " + e.Pathname); return seen.Count < 3; };

            tree.Remove(P("d"));
            // Remove reports d before its files. Once the handler returns false on the third
            // event, d still holds both files, as the next check shows.
            Assert.Equal(new[] { "E_DELETE " + P("D"), "E_DELETE " + P("D", "A"), "E_DELETE " + P("D", "B") }, seen);
            seen.Clear();
            Assert.Equal(2, tree.GetSubDirs(P("d"), SubDirScanType.SD_FILES).Count);
            tree.Extract("", "d", Dir, true);
            // Recursive extraction lists the files first and then reports the directory. The false
            // returned for E_EXTRACT stops it before B is written.
            Assert.Equal(new[] { "E_LIST " + P("D", "A"), "E_LIST " + P("D", "B"), "E_EXTRACT " + P("D") }, seen);
            Assert.False(File.Exists(Path.Combine(Dir, "D", "B")));
        }

        [Fact]
        public void AFileThatFillsWholeBlocksTakesOneMore()
        {
            string image = Image(512, 64);
            var tree = Open(image);
            string a = HostFile("a", 1024);
            tree.Add("", "a", a, 0, 3, 1);
            tree.Save();

            uint total, used, free;
            var back = Open(image);
            back.SpaceInfo(out total, out used, out free);
            // 1024 bytes fill exactly two 512-byte blocks yet take three, on top of the 4 blocks
            // the formatted image uses.
            Assert.Equal(4u + 3, used);
            Assert.Equal(1024u, back.Find(P("a")).FileSize);
            back.Extract("", "a", Dir, false);
            Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(Path.Combine(Dir, "A")));
        }

        [Fact]
        public void TablesGrowIntoNewBlocksAndReadBack()
        {
            // 128-byte blocks hold 2 file entries and 11 EOF marks before their link.
            string image = Image(128, 64);
            var tree = Open(image);
            // Twelve entries outgrow one 128-byte entry block, so the table must span linked
            // blocks. File i gets i * 20 bytes, so f0 is empty.
            for (int i = 0; i < 12; i++)
                tree.Add("", "f" + i, HostFile("f" + i, i * 20), 0, 3, 1);
            tree.Save();

            var back = Open(image);
            Assert.Equal(Enumerable.Range(0, 12).Select(i => P("F" + i)), Paths(back));
            Assert.Equal(Enumerable.Range(0, 12).Select(i => (uint)i * 20), back.Files.Select(f => f.FileSize));
            back.Remove(P("f0"));
            back.MkDir("d", "", 3, 1);
            back.MkDir("e", "", 3, 1);
            back.Remove(P("d"));
            back.Save();
            back = Open(image);
            back.MkDir("g", "", 3, 1);
            back.Save();
            // 12 files, minus f0, plus e (d is made and removed before the save), plus g, gives 13
            // after two more rounds of save and reopen.
            Assert.Equal(13, Open(image).Files.Count);
        }

        [Fact]
        public void AFullImageRefusesAnAdd()
        {
            var tree = Open(Image(128, 8));
            // On an image of 8 blocks of 128 bytes, 3 * 128 bytes would take four blocks, so the
            // Add is refused and leaves no entry. The later 2 * 128 bytes takes three blocks and
            // fits.
            Assert.Throws<SdSfError>(() => tree.Add("", "big", HostFile("big", 3 * 128), 0, 3, 1));
            Assert.Empty(Paths(tree));
            tree.Add("", "small", HostFile("small", 2 * 128), 0, 3, 1);
            Assert.Equal(new[] { P("SMALL") }, Paths(tree));
        }

        [Fact]
        public void ABlankImageIsSavedAndReopened()
        {
            string image = Image();
            // An unchanged blank image must still save, then reopen empty. The later rounds check
            // that removing the only file and saving, then saving with no changes, also end empty.
            Open(image).Save();
            var tree = Open(image);
            Assert.Empty(Paths(tree));

            tree.Add("", "a", HostFile("a", 10), 0, 3, 1);
            tree.Save();
            tree = Open(image);
            tree.Remove(P("a"));
            tree.Save();
            tree = Open(image);
            tree.Save();
            Assert.Empty(Paths(Open(image)));
        }

        [Fact]
        public void AnImageWithoutHeaderIsRefused()
        {
            string image = Path.Combine(Dir, "zero.ffs");
            File.WriteAllBytes(image, new byte[4096]);
            // A header-less image is refused with this message, and a missing image file also
            // fails with SdSfError itself rather than an IO exception.
            var e = Assert.Throws<SdSfError>(() => Open(image));
            Assert.Contains("Cannot find a valid header", e.Message);
            Assert.Throws<SdSfError>(() => Open(Path.Combine(Dir, "missing.ffs")));
        }

        [Fact]
        public void ACircularEntryChainIsRefused()
        {
            string image = Image(128, 64);
            var tree = Open(image);
            for (int i = 0; i < 3; i++)
                tree.MkDir("d" + i, "", 3, 1);
            tree.Save();

            // The link sits in the third slot of the first entry block (256); its EntryPos, 29
            // bytes into the entry, is pointed back at that block.
            byte[] bytes = File.ReadAllBytes(image);
            // The offset is 256 + 2 * 35 + 29 = 355: the block start, past two 35-byte entries, to
            // the EntryPos field of the link.
            Array.Copy(new byte[] { 0, 0, 1, 0 }, 0, bytes, 256 + 2 * 35 + 29, 4);
            File.WriteAllBytes(image, bytes);
            var e = Assert.Throws<SdSfError>(() => Open(image));
            // Open has to detect the loop while it reads the chain, and refuse the image instead
            // of following the chain forever.
            Assert.Contains("Circular", e.Message);
        }
    }
}
