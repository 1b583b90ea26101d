/*
 * Presents the tables of an image file as a tree of paths that can be listed, read, extracted,
 * added to, renamed and removed. Open must succeed before any other member is used, because every
 * member reads m_fileSys. A path is put into an upper-case canonical form and then resolved one
 * element at a time from ROOT, each step searching the children of the previous entry's offset.
 * Data of added files stays in m_pending until Save writes it and then rewrites the tables, and
 * read takes pending blocks before the image. Walks over many entries raise a progress callback
 * per path, and a handler returning false stops the walk at once. CFileInfo wraps one found entry
 * and turns tree errors into false, and CFileInfoCollection carries a listing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ElveRo.STracer;

namespace ElveRo.QuaroLix
{
    /// <summary>
    /// The error that the file system and its tables throw.
    /// </summary>
    public class SdSfError : Exception
    {
        public SdSfError(string message) : base(message)
        {
        }

        public SdSfError(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Carries the operation and the SD path of one step to progress handlers; both are set once,
    /// in the constructor.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(ProgressOp op, string pathname)
        {
            Op = op;
            Pathname = pathname;
        }

        public ProgressOp Op { get; private set; }

        public string Pathname { get; private set; }
    }

    /// <summary>
    /// The directory tree of an image file. SD paths are written with Path.DirectorySeparatorChar
    /// and a leading separator; "" and the separator alone name the root.
    /// </summary>
    public class CDirectoryTree : ICDirectoryTree
    {
        // Parent value of the top-level entries: no entry lies at offset 0, where the header is.
        private const uint ROOT = 0;
        /// <summary>
        /// Directories and files at every depth, the scan used for Files, Count and the subtree
        /// pass of remove.
        /// </summary>
        private const SubDirScanType ALL = SubDirScanType.SD_DIRS | SubDirScanType.SD_FILES | SubDirScanType.SD_RECURSE;
        /// <summary>
        /// The separator of SD paths is the host's, so Path.GetFileName and Path.GetDirectoryName
        /// split them too.
        /// </summary>
        private static readonly char SEP = Path.DirectorySeparatorChar;

        /// <summary>
        /// Null until Open succeeds, and replaced only by a later successful Open.
        /// </summary>
        private FileSys m_fileSys;
        // Data of the blocks added since the last save, written by Save.
        private readonly Dictionary<ushort, byte[]> m_pending = new Dictionary<ushort, byte[]>();

        /// <summary>
        /// Handlers return false to stop a listing, extraction, addition or removal at the current
        /// path.
        /// </summary>
        public event ProgressEvent OnProgress;

        /// <summary>
        /// Opens the image and reads its entry definitions before taking it over, so a failed Open
        /// keeps the tree that was open before.
        /// </summary>
        public void Open(string filename)
        {
            var fileSys = new FileSys();
            SdSfError error;
            if (!fileSys.Open(filename, out error))
                throw error;
            try
            {
                // A false result means the entry definitions did not end on a valid tag, which is
                // reported as an SdSfError.
                if (!fileSys.readEntryDef())
                    throw new SdSfError(string.Format("No valid tag after the entry definitions in {0}", filename));
            }
            catch (Exception e)
            {
                // The write stream is closed on every failure before the error leaves; SdSfError
                // is rethrown as it is, and any other exception is wrapped with the file name.
                fileSys.CloseWriteStream();
                if (e is SdSfError)
                    throw;
                throw new SdSfError(string.Format("Error reading {0} : {1}", filename, e.Message), e);
            }
            m_fileSys = fileSys;
            // Blocks pending for the previous image would belong to a different block layout, so
            // they are dropped.
            m_pending.Clear();
        }

        public uint BlockSize
        {
            get { return m_fileSys.BlockSize; }
        }

        public uint Count
        {
            // Builds the whole recursive listing on each call, so the cost grows with the tree.
            get { return (uint)Files.Count; }
        }

        public ICFileInfoCollection Files
        {
            get { return GetSubDirs("", ALL); }
        }

        public string SdSfFileName
        {
            get { return m_fileSys.FileSysName; }
        }

        public ICFileInfo Find(string sfFullPath)
        {
            CEntryDef entry = findEntry(sfFullPath);
            // The CFileInfo gets the canonical path, so "a/b" is reported as the separator
            // followed by "A", the separator and "B".
            return (entry == null) ? null : new CFileInfo(this, entry, canonical(sfFullPath));
        }

        public bool IsFile(string sfPathName)
        {
            CEntryDef entry = findEntry(sfPathName);
            return (entry != null) && (entry.FileType == E_FS_FILE_TYPE.FS_FILE);
        }

        public ICFileInfoCollection GetSubDirs(string sfFullDir, SubDirScanType scanType)
        {
            var files = new List<ICFileInfo>();
            // Lists in depth-first order, each directory before its contents, and raises E_LIST
            // for each entry that is collected.
            collect(directory(sfFullDir), canonical(sfFullDir), scanType, ProgressOp.E_LIST, OnProgress, files);
            return new CFileInfoCollection(files);
        }

        public void Extract(string sfDirectory, string sfFileName, string dstDir, bool bRecurse)
        {
            // The host name is taken from the stored entry, so it is the upper-case name whatever
            // case the caller used.
            string path = join(sfDirectory, sfFileName);
            CEntryDef entry = existing(path);
            extract(entry, canonical(path), Path.Combine(dstDir, entry.FileName), bRecurse, OnProgress);
        }

        public void Add(string sfDirectory, string sfFileName, string srcPath, int flags, byte access, byte group)
        {
            // Fails before any change when the directory is missing or names a file.
            uint parent = directory(sfDirectory);
            string path = join(sfDirectory, sfFileName);
            // A handler that refuses E_ADD makes Add return without reading the source or changing
            // the tree.
            if (!raise(OnProgress, ProgressOp.E_ADD, path))
                return;
            byte[] data;
            try
            {
                data = File.ReadAllBytes(srcPath);
            }
            catch (Exception e)
            {
                throw new SdSfError(string.Format("Cannot read {0} : {1}", srcPath, e.Message), e);
            }

            // An existing file of the same name is replaced; a directory of that name is refused.
            CEntryDef old = child(parent, sfFileName);
            if ((old != null) && (old.FileType == E_FS_FILE_TYPE.FS_DIR))
                throw new SdSfError(string.Format("{0} is a directory", path));

            ushort lastBlock;
            // Asks for Length / BlockSize + 1 blocks: with 512-byte blocks a 1000-byte file gets
            // 2, an empty file 1, and a 1024-byte file 3, since an exact multiple still gets one
            // more block.
            ushort firstBlock = m_fileSys.BusyList.Insert((int)(data.Length / BlockSize) + 1, out lastBlock);
            if (firstBlock == ushort.MaxValue)
                throw new SdSfError(string.Format("No space left for {0}", path));
            // The old entry goes only after the new blocks are found, so a full image leaves the
            // old file listed.
            if (old != null)
                m_fileSys.EntryDefsTable.Remove(old.FileEntryOffset, false);

            uint fileEntry;
            // The new entry points at the first block of the chain that the busy list just built.
            if (!m_fileSys.EntryDefsTable.Add(parent, true, sfFileName, firstBlock, access, group, out fileEntry))
            {
                m_fileSys.BusyList.Remove(firstBlock);
                throw new SdSfError(string.Format("No space left for the entry of {0}", path));
            }
            // The EOF mark links the entry offset to the byte length and last block, and fileSize
            // reads the size back from it.
            if (!m_fileSys.EofMarkTable.Add(fileEntry, data.Length, lastBlock))
            {
                m_fileSys.EntryDefsTable.Remove(fileEntry, false);
                throw new SdSfError(string.Format("No space left for the EOF mark of {0}", path));
            }

            // The chain is read back from the busy list, since its blocks need not be consecutive.
            ushort[] blocks = m_fileSys.BusyList.List(firstBlock);
            for (int i = 0; i < blocks.Length; i++)
            {
                var block = new byte[BlockSize];
                // The last block copies only the remaining bytes; the rest of its buffer stays
                // zero, and a block past the data copies nothing.
                Array.Copy(data, i * BlockSize, block, 0, Math.Min(BlockSize, data.Length - i * BlockSize));
                // Blocks go to m_pending rather than the image, so the data reaches the file only
                // at Save.
                m_pending[blocks[i]] = block;
            }
        }

        public void MkDir(string sfDirectory, string sfParent, byte access, byte group)
        {
            // The parent must exist and be a directory, and the new name must be free in it.
            uint parent = directory(sfParent);
            if (child(parent, sfDirectory) != null)
                throw new SdSfError(string.Format("{0} already exists", join(sfParent, sfDirectory)));
            uint fileEntry;
            // A directory owns no data blocks, so its first block is set to the FREE status value.
            if (!m_fileSys.EntryDefsTable.Add(parent, false, sfDirectory, (ushort)E_BUSY_LST_STATUS.FREE, access, group, out fileEntry))
                throw new SdSfError(string.Format("No space left for {0}", join(sfParent, sfDirectory)));
        }

        public void Remove(string sfFullPath)
        {
            remove(existing(sfFullPath), canonical(sfFullPath), OnProgress);
        }

        public void Rename(string sfOldPathName, string sfNewPathName, byte access, byte group)
        {
            CEntryDef entry = existing(sfOldPathName);
            // Only the last element of the new path is used: trailing separators are dropped, so
            // "/A/NEW/" gives "NEW".
            string name = Path.GetFileName(sfNewPathName.TrimEnd(SEP));
            // The clash check looks among the children of the entry's EntryPos; finding the entry
            // itself is allowed, so access and group can change under the same name.
            CEntryDef other = child(entry.EntryPos, name);
            if ((other != null) && (other != entry))
                throw new SdSfError(string.Format("{0} already exists", sfNewPathName));
            m_fileSys.EntryDefsTable.Rename(entry.FileEntryOffset, name, access, group);
        }

        public void Save()
        {
            FileStream fp = m_fileSys.OpenWriteStream();
            if (fp == null)
                throw new SdSfError(string.Format("Cannot open {0} for writing", SdSfFileName));
            // Data goes first: a table that grew into a freed block is then written over it.
            foreach (KeyValuePair<ushort, byte[]> block in m_pending)
            {
                // A block's byte offset is its number times BlockSize: block 7 with 512-byte
                // blocks starts at byte 3584.
                fp.Seek(block.Key * BlockSize, SeekOrigin.Begin);
                fp.Write(block.Value, 0, block.Value.Length);
            }
            m_fileSys.CloseWriteStream();
            // Pending data is dropped once written, before the tables are rewritten.
            m_pending.Clear();
            // ReWrite writes the tables after the data, which is the order the comment above
            // relies on.
            if (!m_fileSys.ReWrite())
                throw new SdSfError(string.Format("Error writing the tables of {0}", SdSfFileName));
        }

        public void SpaceInfo(out uint total, out uint used, out uint free)
        {
            total = m_fileSys.NbrOfBlocks;
            free = m_fileSys.BusyList.FreeSpace;
            // Used is derived: 1000 blocks with 250 free gives 750 used.
            used = total - free;
        }

        public void Dump(TextWriter tw)
        {
            m_fileSys.Dump(tw);
        }

        internal uint FileSize(CEntryDef entry)
        {
            ushort[] blocks;
            // Directories report size 0 without looking up an EOF mark.
            return (entry.FileType == E_FS_FILE_TYPE.FS_FILE) ? fileSize(entry, out blocks) : 0;
        }

        // The size follows from the length of the file's block chain and its EOF mark.
        private uint fileSize(CEntryDef entry, out ushort[] blocks)
        {
            CEofMarkList eofList;
            // The EOF mark is found by the entry's offset, the key Add stored it under.
            CEofMark eofMark = m_fileSys.EofMarkTable.FindValid(entry.FileEntryOffset, out eofList);
            blocks = m_fileSys.BusyList.List(entry.FirstDataBlock);
            if ((eofMark == null) || (blocks.Length == 0))
                throw new SdSfError(string.Format("No EOF mark or data blocks for entry {0}", entry));
            // All blocks but the last are full: 3 blocks of 512 bytes with 100 bytes in the last
            // give 2 × 512 + 100 = 1124.
            return (uint)(blocks.Length - 1) * BlockSize + eofMark.GetLastBlockSize(BlockSize);
        }

        internal bool extract(CEntryDef entry, string sfPath, string hostPath, bool bRecurse, ProgressEvent progress)
        {
            // The progress check comes before any host change, so a refusal leaves nothing written
            // for this entry.
            if (!raise(progress, ProgressOp.E_EXTRACT, sfPath))
                return false;
            try
            {
                // A file is written whole and ends the call; only a directory goes on to its
                // children.
                if (entry.FileType != E_FS_FILE_TYPE.FS_DIR)
                {
                    File.WriteAllBytes(hostPath, read(entry));
                    return true;
                }
                // An SdSfError passes through the filter below unwrapped; any other host error is
                // wrapped with both paths.
                Directory.CreateDirectory(hostPath);
            }
            catch (Exception e) when (!(e is SdSfError))
            {
                throw new SdSfError(string.Format("Cannot extract {0} to {1} : {2}", sfPath, hostPath, e.Message), e);
            }
            foreach (CEntryDef sub in m_fileSys.EntryDefsTable.Children(entry.FileEntryOffset))
            {
                // Files are always extracted; subdirectories only when bRecurse, and false from
                // any child stops the whole walk.
                if (((sub.FileType != E_FS_FILE_TYPE.FS_DIR) || bRecurse)
                    && !extract(sub, sfPath + SEP + sub.FileName, Path.Combine(hostPath, sub.FileName), bRecurse, progress))
                    return false;
            }
            return true;
        }

        internal bool remove(CEntryDef entry, string sfPath, ProgressEvent progress)
        {
            // Raises E_DELETE for the entry and then for every entry below it before anything
            // changes, so a refusal at any path leaves the table as it was.
            if (!raise(progress, ProgressOp.E_DELETE, sfPath)
                || !collect(entry.FileEntryOffset, sfPath, ALL, ProgressOp.E_DELETE, progress, new List<ICFileInfo>()))
                return false;
            // The walk only gathers the confirmations; the table removes the entry itself, with
            // true passed for its subtree.
            return m_fileSys.EntryDefsTable.Remove(entry.FileEntryOffset, true);
        }

        internal CEntryDef existing(string sfPath)
        {
            CEntryDef entry = findEntry(sfPath);
            if (entry == null)
                throw new SdSfError(string.Format("{0} not found", sfPath));
            return entry;
        }

        private byte[] read(CEntryDef entry)
        {
            ushort[] blocks;
            // The buffer is sized from the EOF mark, so the last block is read only up to the
            // file's end.
            var data = new byte[fileSize(entry, out blocks)];
            using (FileStream fp = m_fileSys.OpenReadStream())
            {
                for (int i = 0; i < blocks.Length; i++)
                {
                    int offset = (int)(i * BlockSize);
                    int length = (int)Math.Min(BlockSize, data.Length - offset);
                    byte[] block;
                    // A block added since the last save is taken from memory, so files added but
                    // not yet saved can already be extracted.
                    if (m_pending.TryGetValue(blocks[i], out block))
                        Array.Copy(block, 0, data, offset, length);
                    else
                    {
                        // Other blocks are read at block number times BlockSize from the image.
                        fp.Seek(blocks[i] * BlockSize, SeekOrigin.Begin);
                        fp.Read(data, offset, length);
                    }
                }
            }
            return data;
        }

        private bool collect(uint parent, string path, SubDirScanType scanType, ProgressOp op, ProgressEvent progress, List<ICFileInfo> files)
        {
            foreach (CEntryDef entry in m_fileSys.EntryDefsTable.Children(parent))
            {
                string pathname = path + SEP + entry.FileName;
                bool isDir = entry.FileType == E_FS_FILE_TYPE.FS_DIR;
                // An entry is collected only when its kind is in the scan: SD_DIRS for
                // directories, SD_FILES for files.
                if ((scanType & (isDir ? SubDirScanType.SD_DIRS : SubDirScanType.SD_FILES)) != 0)
                {
                    if (!raise(progress, op, pathname))
                        return false;
                    files.Add(new CFileInfo(this, entry, pathname));
                }
                // Recursion depends only on SD_RECURSE, so a scan of files only still descends
                // into every directory.
                if (isDir && ((scanType & SubDirScanType.SD_RECURSE) != 0)
                    && !collect(entry.FileEntryOffset, pathname, scanType, op, progress, files))
                    return false;
            }
            return true;
        }

        private bool raise(ProgressEvent progress, ProgressOp op, string pathname)
        {
            CSTracer.Instance.TraceTrace(string.Format("CDirectoryTree:{0} {1}\n", op, pathname));
            // Every step is traced; with no handler attached the walk always goes on.
            return (progress == null) || progress(this, new ProgressEventArgs(op, pathname));
        }

        // Walks the path from the root; null when an element is absent or the path names the root.
        private CEntryDef findEntry(string sfPath)
        {
            CEntryDef entry = null;
            uint parent = ROOT;
            // The canonical path starts with the separator, so the split begins with an empty
            // element, which is skipped; the root splits to one empty element and gives null.
            foreach (string name in CFileInfo.SplitPathname(canonical(sfPath)))
            {
                if (name.Length == 0)
                    continue;
                entry = child(parent, name);
                if (entry == null)
                    return null;
                // The entry's own offset is the parent value of its children.
                parent = entry.FileEntryOffset;
            }
            return entry;
        }

        private uint directory(string sfDirectory)
        {
            // The root has no entry of its own and is given as ROOT, the parent value of the
            // top-level entries.
            if (canonical(sfDirectory).Length == 0)
                return ROOT;
            CEntryDef entry = findEntry(sfDirectory);
            if ((entry == null) || (entry.FileType != E_FS_FILE_TYPE.FS_DIR))
                throw new SdSfError(string.Format("No directory {0}", sfDirectory));
            return entry.FileEntryOffset;
        }

        private CEntryDef child(uint parent, string name)
        {
            // Only the searched name is upper-cased, so a lookup matches a stored upper-case name
            // whatever case the caller used.
            foreach (CEntryDef entry in m_fileSys.EntryDefsTable.Children(parent))
                if (entry.FileName == name.ToUpper())
                    return entry;
            return null;
        }

        // Names are stored upper case: "a/b" and "/A/B/" both give "/A/B", the root gives "".
        private static string canonical(string sfPath)
        {
            string path = (sfPath ?? "").Trim(SEP).ToUpper();
            return (path.Length == 0) ? "" : SEP + path;
        }

        private static string join(string sfDirectory, string sfFileName)
        {
            // The file name is not canonicalized: joining "a" and "f.txt" gives the separator,
            // "A", the separator and "f.txt".
            return canonical(sfDirectory) + SEP + sfFileName;
        }
    }

    /// <summary>
    /// One entry of a directory tree, by its path.
    /// </summary>
    public class CFileInfo : ICFileInfo
    {
        /// <summary>
        /// The tree that found the entry, which does the work of FileSize, Extract, Remove and
        /// Rename.
        /// </summary>
        private readonly CDirectoryTree m_tree;
        /// <summary>
        /// The entry as found; it is not read again, so later renames through the tree do not show
        /// in it.
        /// </summary>
        private readonly CEntryDef m_entry;
        private readonly string m_pathname;

        /// <summary>
        /// Separate from the tree's OnProgress, and used only by this object's Extract and Remove.
        /// </summary>
        public event ProgressEvent OnProgress;

        internal CFileInfo(CDirectoryTree tree, CEntryDef entry, string pathname)
        {
            m_tree = tree;
            m_entry = entry;
            m_pathname = pathname;
        }

        /// <summary>
        /// A path with a leading separator gives an empty first element, as findEntry expects.
        /// </summary>
        public static List<string> SplitPathname(string pathName)
        {
            return new List<string>(pathName.Split(Path.DirectorySeparatorChar));
        }

        public string Pathname
        {
            get { return m_pathname; }
        }

        public bool IsFile
        {
            get { return m_entry.FileType == E_FS_FILE_TYPE.FS_FILE; }
        }

        public bool IsWritable
        {
            get { return (m_entry.FileAccess & E_FS_ACCESS_TYPE.WRITE) != 0; }
        }

        public uint FileSize
        {
            // Throws SdSfError when a file has no EOF mark or blocks; unlike the operations below,
            // the error is not caught here.
            get { return m_tree.FileSize(m_entry); }
        }

        public string FileAccessStr
        {
            get { return m_entry.FileAccess.ToString(); }
        }

        public string GroupStr
        {
            get { return m_entry.FileGroup.ToString(); }
        }

        public byte FileAccess
        {
            get { return (byte)m_entry.FileAccess; }
        }

        public byte FileGroup
        {
            get { return (byte)m_entry.FileGroup; }
        }

        /// <summary>
        /// Extracts this entry, a directory with its whole subtree, into the host directory path
        /// under the name dest.
        /// </summary>
        public bool Extract(string path, string dest)
        {
            // Extraction here always recurses into subdirectories.
            return run(() => m_tree.extract(m_entry, m_pathname, Path.Combine(path, dest), true, OnProgress));
        }

        public bool Remove()
        {
            return run(() => m_tree.remove(m_entry, m_pathname, OnProgress));
        }

        public bool Rename(string newPath, byte fileAccess, byte fileGroup)
        {
            // Goes through the tree by path, so the path is looked up again and the clash check of
            // CDirectoryTree.Rename applies.
            return run(() => { m_tree.Rename(m_pathname, newPath, fileAccess, fileGroup); return true; });
        }

        public List<string> SplitPathname()
        {
            return SplitPathname(m_pathname);
        }

        public override string ToString()
        {
            return m_pathname;
        }

        /// <summary>
        /// An SdSfError is traced and turned into false; any other exception leaves to the caller.
        /// </summary>
        private bool run(Func<bool> operation)
        {
            try
            {
                return operation();
            }
            catch (SdSfError e)
            {
                CSTracer.Instance.TraceError(string.Format("CFileInfo:{0} {1}\n", m_pathname, e.Message));
                return false;
            }
        }
    }

    public class CFileInfoCollection : ICFileInfoCollection
    {
        private readonly List<ICFileInfo> m_files;

        public CFileInfoCollection(List<ICFileInfo> files)
        {
            // The given list is kept as it is, not copied.
            m_files = files;
        }

        public int Count
        {
            get { return m_files.Count; }
        }

        public IEnumerator<ICFileInfo> GetEnumerator()
        {
            return m_files.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
