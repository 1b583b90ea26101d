/*
 * Reads and rewrites a block-structured file-system image. FileSys.Open finds a header in the
 * file, readEntryDef reads the entry definitions after it and builds the busy list, file-entry
 * table and EOF mark table from the locations they give, and ReWrite writes those three back into
 * the same file in place. Multi-byte values in the on-disk structures are stored byte-swapped and
 * go through the Utils.Swap_* helpers whenever they are read or set. The EOF mark table is a chain
 * of fixed-size blocks joined by next-block entries, which CEofMarkTable follows on Read, extends
 * through the shared busy list on Add and pads on Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace ElveRo.QuaroLix
{
    using System.Text.RegularExpressions;
    using ElveRo.STracer;

    /// <summary>
    /// Utils class
    /// </summary>
    [ComVisible(false)]
    public static class Utils
    {
        /// <summary>
        /// Little endian to big endian - uint16.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static UInt16 Swap_2(UInt16 v)
        {
            // Exchanges the two bytes, so 0x1234 becomes 0x3412; the same swap converts in either
            // direction.
            return (UInt16) (((v >> 8) & 0x00ff) | ((v << 8) & 0xff00));
        }

        /// <summary>
        /// Little endian to big endian - uint32.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static UInt32 Swap_4(UInt32 v)
        {
            // Reverses all four bytes, so 0x11223344 becomes 0x44332211; applying it twice gives
            // the original value back, which is why the same call both packs and unpacks on-disk
            // fields.
            return (((v) & 0xff) << 24) | (((v) & 0xff00) << 8) | ((v & 0xff0000) >> 8) | ((v >> 24) & 0xff);
        }

        /// <summary>
        /// Little endian to big endian - uint64.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static UInt64 Swap_8(UInt64 v)
        {
            // Each mask isolates one byte and the shift moves it to the mirrored position, so byte
            // 0 goes to byte 7, byte 1 to byte 6, and so on.
            return (((v) & 0xff) << 56)
                   | (((v) & 0xff00) << 40)
                   | ((v & 0xff0000) << 24)
                   | ((v & 0xff000000) << 8)
                   | ((v & 0xff00000000) >> 8)
                   | ((v & 0xff0000000000) >> 24)
                   | ((v & 0xff000000000000) >> 40)
                   | ((v >> 56) & 0xff);
        }

        /// <summary>
        /// Truncates by characters before encoding, so with maxSize 3 the string "ABCDE" gives the
        /// three bytes of "ABC"; maxSize of zero or less means no limit, and s must not be null
        /// because its Length is read.
        /// </summary>
        public static Byte[] StringToAsciiByteArray(string s, int maxSize)
        {
            // Only a positive maxSize acts as a limit.
            if (maxSize > 0)
            {
                if (s.Length > maxSize)
                    s = s.Substring(0, maxSize);
            }

            // The ASCII encoder gives one byte per character, so the result length equals the
            // possibly shortened string length.
            Byte[] result = System.Text.Encoding.ASCII.GetBytes(s);
            return result;
        }

        /// <summary>
        /// Returns the path root followed by each component, so on Windows "C:\dir\file.txt" gives
        /// "C:\", "dir", "file.txt"; an empty name gives an empty list.
        /// </summary>
        public static List<string> SplitFileName(string fileName)
        {
            var result = new List<string>();
            if (fileName.Length > 0)
            {
                string rootPath = Path.GetPathRoot(fileName);
                result.Add(rootPath);
                // The separators after the root are trimmed first, so the component split does not
                // produce a leading empty element.
                result.AddRange(fileName.Substring(rootPath.Length).TrimStart(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar));
            }
            return result;
        }

        /// <summary>
        /// Always returns a new array of exactly maxSize bytes, truncating or zero-padding the
        /// input: {1,2,3} with maxSize 5 gives {1,2,3,0,0}, and with maxSize 2 gives {1,2}. A null
        /// input gives an all-zero array.
        /// </summary>
        public static Byte[] AdjustArraySize(Byte[] byteArray, int maxSize)
        {
            if (byteArray == null)
            {
                return new Byte[maxSize];
            }

            // Copying only the shorter of the two lengths keeps Array.Copy inside both arrays.
            int copyLength = Math.Min(maxSize, byteArray.Length);
            var workArray = new Byte[maxSize];
            Array.Copy(byteArray, 0, workArray, 0, copyLength);
            return workArray;
        }

        /// <summary>
        /// Rejects a path that is longer than MAX_PATH_LEN, contains any space or tab, or has any
        /// element from CFileInfo.SplitPathname longer than MAX_FILENAME_LEN; MakeValidSdPath
        /// applies the same three limits by changing the path rather than rejecting it.
        /// </summary>
        public static bool IsValidSdPath(string pathName)
        {
            if (pathName.Length > (int)E_MISC.MAX_PATH_LEN)
                return false;
            var regex = new Regex("[ \t]+");
            if (regex.IsMatch(pathName))
                return false;
            List<string> pathElements = CFileInfo.SplitPathname(pathName);
            foreach (var s in pathElements)
            {
                if (s.Length > (int)E_MISC.MAX_FILENAME_LEN)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Each run of spaces or tabs becomes one underscore ("a  b" becomes "a_b"), each element
        /// is cut to MAX_FILENAME_LEN, and the elements are rejoined with the platform separator.
        /// </summary>
        public static string MakeValidSdPath(string pathName)
        {
            var regex = new Regex("[ \t]+");
            string path = regex.Replace(pathName, "_");
            List<string> pathElements = CFileInfo.SplitPathname(path);
            var pe = new string[pathElements.Count];
            int index = 0;
            foreach (var s in pathElements)
            {
                if (s.Length > (int)E_MISC.MAX_FILENAME_LEN)
                    pe[index] = s.Substring(0, (int)E_MISC.MAX_FILENAME_LEN);
                else
                    pe[index] = s;
                ++index;
            }
            path = String.Join(Path.DirectorySeparatorChar.ToString(), pe);
            // The whole-path cut is applied last and may end the path partway through an element.
            if (path.Length > (int)E_MISC.MAX_PATH_LEN)
                path = path.Substring(0, (int)E_MISC.MAX_PATH_LEN);
            return path;
        }
    }

    // EOF Marker

    /// <summary>
    /// Eof class
    /// </summary>
    [ComVisible(false)]
    public class CEofMark
    {
        /// <summary>
        /// The wrapped on-disk record; FileEntry and EOFMark are held in swapped byte order, while
        /// Valid and EntryType are used unswapped.
        /// </summary>
        private T_EOF_MARK m_eofMark;

        public CEofMark(T_EOF_MARK eofMark)
        {
            m_eofMark = eofMark;
        }

        /// <summary>
        /// Creates an empty, not written EOF mark
        /// </summary>
        public static CEofMark Empty()
        {
            // Both numeric fields are all ones and the entry is marked not written;
            // CEofMarkTable.Write pads blocks with this, and CEofMarkTable.Read stops at the first
            // not-written entry it meets.
            var eofMark = new T_EOF_MARK
                              {
                                  EntryType = E_ENTRY_TYPE.EMPTY,
                                  Valid = E_VALIDITY.ENTRY_NOT_WRITTEN,
                                  FileEntry = UInt32.MaxValue,
                                  EOFMark = UInt32.MaxValue
                              };
            return new CEofMark(eofMark);
        }

        public E_VALIDITY Valid
        {
            get { return m_eofMark.Valid; }
            set { m_eofMark.Valid = value; }
        }

        public UInt32 FileEntry
        {
            // Swapped on read so callers compare against the file entry number in native order, as
            // CEofMarkTable.FindValid does.
            get { return Utils.Swap_4(m_eofMark.FileEntry); }
        }

        public UInt16 GetLastBlockSize(UInt32 blockSize)
        {
            // The stored value packs block number and byte count as number*blockSize + size; with
            // blockSize 512 and a value of 2624, this returns 64.
            return (UInt16) (Utils.Swap_4(m_eofMark.EOFMark)%blockSize);
        }

        public UInt16 GetLastBlockNumber(UInt32 blockSize)
        {
            // With the same example of 2624 and blockSize 512, integer division gives block 5.
            return (UInt16) (Utils.Swap_4(m_eofMark.EOFMark)/blockSize);
        }

        public void SetLastBlock(UInt16 lastBlockNumber, UInt16 lastBlockSize, UInt32 blockSize)
        {
            // The inverse of the two getters: block 5, size 64 and blockSize 512 store 5*512+64 =
            // 2624, swapped for disk.
            m_eofMark.EOFMark = Utils.Swap_4(lastBlockSize + lastBlockNumber*blockSize);
        }

        /// <summary>
        /// Any failure from the serializer is caught and logged, and returns false so the table
        /// writer can stop.
        /// </summary>
        public bool Write(BinaryWriter bw)
        {
            try
            {
                T_EOF_MARK.ToBinaryWriterBlock(bw, m_eofMark);
            }
            catch (Exception)
            {
                // Log
                CSTracer.Instance.TraceError("CEofMark:Write error writing EofMark\n");
                return false;
            }

            return true;
        }

        public void Dump(TextWriter tw, UInt32 blockSize)
        {
            tw.WriteLine("EOF Mark " + ToString(blockSize));
        }

        public string ToString(UInt32 blockSize)
        {
            // Shows the file entry and the block number and remainder derived from the packed
            // value, all in hexadecimal.
            return string.Format("FE:{0:X8} EM:{1:X4}:{2:X4}", FileEntry, GetLastBlockNumber(blockSize),
                                 GetLastBlockSize(blockSize));
        }
    }

    // EOF Mark Table (list of EOF Mark). Multiple EOF Mark Tables can exist in the system

    /// <summary>
    /// EofMarkList class
    /// </summary>
    [ComVisible(false)]
    public class CEofMarkList
    {
        /// <summary>
        /// File offset of the block this list was read from or will be written to; CEofMarkTable
        /// also uses it to detect a chain that loops back.
        /// </summary>
        private readonly UInt32 m_eofMarkTableOffset;
        /// <summary>
        /// Entries in their on-disk slot order; a next-block link, when present, is the last
        /// element added.
        /// </summary>
        private List<CEofMark> m_eofMarkList;

        /// <summary>
        /// Constructor
        /// </summary>
        public CEofMarkList(UInt32 offset)
        {
            m_eofMarkTableOffset = offset;
            m_eofMarkList = new List<CEofMark>();
        }

        /// <summary>
        /// Gets the collection of EofMark entries.
        /// </summary>
        public List<CEofMark> EofMarkList
        {
            get { return m_eofMarkList; }
        }

        /// <summary>
        /// Property to get the offset of this EofMarkTable
        /// </summary>
        public UInt32 EofMarkTableOffset
        {
            get { return m_eofMarkTableOffset; }
        }


        /// <summary>
        /// Skips cleaned entries and next-block links, and prints only entries whose validity is
        /// ENTRY_VALID.
        /// </summary>
        public void Dump(TextWriter tw, UInt32 blockSize)
        {
            tw.WriteLine(string.Format("\nCEofMarkList at offset {0:X}", m_eofMarkTableOffset));
            foreach (CEofMark m in m_eofMarkList)
                if (m.Valid == E_VALIDITY.ENTRY_VALID)
                    m.Dump(tw, blockSize);
        }
    }

    /// <summary>
    /// EofMarkTable class
    /// </summary>
    [ComVisible(false)]
    public class CEofMarkTable
    {
        /// <summary>
        /// The EOF table is one or more block-sized lists, the first at m_offset and each later one
        /// reached through a next-block entry in the one before it.
        /// </summary>
        private readonly uint m_offset; // Seek offset to first EOF mark table
        private readonly uint m_blockSize; // size of one FS block
        /// <summary>
        /// Number of records that fit in one block; Add and Write use one less than this as the
        /// limit for ordinary entries, which leaves a slot in each block for a next-block link.
        /// </summary>
        private readonly int m_maxEntries;

        // Collection of EofMark lists

        private List<CEofMarkList>
            m_eofMarkListOfLists = null;

        /// <summary>
        /// Must be assigned before Add has to allocate a new block; readEntryDef does this after
        /// all tables are read.
        /// </summary>
        private CBusyList m_busyList = null;

        public CEofMarkTable(uint offset, uint blockSize)
        {
            m_offset = offset;
            m_blockSize = blockSize;
            m_maxEntries = (int) blockSize/T_EOF_MARK.GetStructSize();
            m_eofMarkListOfLists = new List<CEofMarkList>();
        }

        /// <summary>
        /// Gets the complete collection of EofMark lists.
        /// </summary>
        public List<CEofMarkList> EofMarkListOfLists
        {
            get { return m_eofMarkListOfLists; }
        }

        public CBusyList BusyList
        {
            set { m_busyList = value; }
        }

        /// <summary>
        /// Reads each block in turn, keeps valid ordinary entries, and follows next-block entries
        /// until a not-written entry ends the table. Cleaned entries and unknown types are dropped,
        /// so they are not written back by a later Write.
        /// </summary>
        public void Read(FileStream fp)
        {
            // Create first list

            var eofMarkList = new CEofMarkList(m_offset);
            // The first list is created before any read, so a table that is empty on disk still
            // gives Add a list to fill.
            m_eofMarkListOfLists.Add(eofMarkList);

            fp.Seek(m_offset, SeekOrigin.Begin);
            // Records are read one after another from the current position, so every Seek below
            // changes which block the next record comes from.
            var br = new BinaryReader(fp);

            CSTracer.Instance.TraceTrace(string.Format("CEofMarkTable:Read EofMarks at {0:X4}\n", m_offset));

            for (;;)
            {
                int eof;
                for (eof = 0; eof < m_maxEntries; eof++)
                {
                    T_EOF_MARK eofMark = T_EOF_MARK.FromBinaryReaderBlock(br);

                    // The padding written by Write, and the state of a fresh table, both end the
                    // table here.
                    if (eofMark.Valid == E_VALIDITY.ENTRY_NOT_WRITTEN)
                    {
                        return;
                    }
                    if (eofMark.Valid == E_VALIDITY.ENTRY_VALID)
                    {
                        if (eofMark.EntryType == E_ENTRY_TYPE.NEXT_BLOCK_ENTRY_TYPE)
                        {
                            // Create next mask table and seek there

                            UInt32 nextEOFMarkTableOffset = Utils.Swap_4(eofMark.EOFMark);
                            // Next-block offsets must lie inside the image.
                            if (nextEOFMarkTableOffset >= fp.Length)
                            {
                                throw new SdSfError("T_EOF_MARK next block offset lies outside the file");
                            }
                            // Refusing an offset already in the list stops a chain that points
                            // back to an earlier block from looping forever.
                            foreach (CEofMarkList visited in m_eofMarkListOfLists)
                            {
                                if (visited.EofMarkTableOffset == nextEOFMarkTableOffset)
                                {
                                    throw new SdSfError("T_EOF_MARK next block offset refers to an already read table");
                                }
                            }
                            eofMarkList = new CEofMarkList(nextEOFMarkTableOffset);
                            m_eofMarkListOfLists.Add(eofMarkList);

                            fp.Seek(nextEOFMarkTableOffset, SeekOrigin.Begin);

                            CSTracer.Instance.TraceTrace(
                                string.Format("CEofMarkTable:Read EofMarks at {0:X4}\n", nextEOFMarkTableOffset));

                            // Leaves the inner loop with eof below m_maxEntries, so the outer loop
                            // starts reading the new block from its first slot.
                            break;
                        }
                        if (eofMark.EntryType == E_ENTRY_TYPE.NONE)
                        {
                            var m = new CEofMark(eofMark);
                            eofMarkList.EofMarkList.Add(m);
                        }
                    }
                }
                // Reaching this point means all slots of a block were read with neither a
                // terminator nor a link, which the format does not allow.
                if (eof == m_maxEntries)
                {
                    throw new SdSfError("No valid end marker in T_EOF_MARK");
                }
            }
        }

        /// <summary>
        /// Adds an entry in memory only; nothing reaches the file until Write. The packed value is
        /// lastBlock*blockSize + fileSize mod blockSize, so blockSize 512, fileSize 1300 and
        /// lastBlock 7 give 3584+276 = 3860. A file size that is an exact multiple of the block
        /// size gives a remainder of 0.
        /// </summary>
        public bool Add(UInt32 fileEntry, int fileSize, UInt16 lastBlock)
        {
            T_EOF_MARK eofMark;

            eofMark = new T_EOF_MARK();

            UInt32 eofMarkValue = (UInt32) (lastBlock*m_blockSize + fileSize%m_blockSize);

            eofMark.EOFMark = Utils.Swap_4(eofMarkValue);

            eofMark.FileEntry = Utils.Swap_4(fileEntry);
            eofMark.Valid = E_VALIDITY.ENTRY_VALID;
            eofMark.EntryType = E_ENTRY_TYPE.NONE;

            // Traverse all Eof Mark lists

            UInt32 offset = 0;
            // The first list with a free ordinary slot gets the entry; a list that already ends in
            // a link holds m_maxEntries entries and is never chosen.
            foreach (CEofMarkList eml in m_eofMarkListOfLists)
            {
                // After the loop, offset holds the last list's offset, which is the block that the
                // new block is requested from.
                offset = eml.EofMarkTableOffset;
                // Check if this list has space for an additional entry

                if (eml.EofMarkList.Count < (m_maxEntries - 1))
                {
                    var em = new CEofMark(eofMark);
                    CSTracer.Instance.TraceTrace(string.Format("CEofMarkTable:Add EOF Mark {0}\n", em.ToString(m_blockSize)));

                    eml.EofMarkList.Add(em);
                    return true;
                }
            }

            // Create new list if no spape availible in the existing ones

            var blockNumber = (ushort) (offset/m_blockSize);
            ushort newLastBlock;
            // The result is treated as a block number, and a value equal to UInt16.MaxValue is
            // treated as allocation failure; on failure no list is changed.
            UInt32 newBlockOffset = m_busyList.Expand(blockNumber, 1, out newLastBlock);
            if (newBlockOffset == UInt16.MaxValue)
            {
                CSTracer.Instance.TraceError("CEofMarkTable:Add Cannot allocate disk block\n");
                return false;
            }

            // Create Eof mark pointer entry

            newBlockOffset *= m_blockSize;
            T_EOF_MARK nextBlockMark = new T_EOF_MARK();
            nextBlockMark.EOFMark = Utils.Swap_4(newBlockOffset);
            nextBlockMark.EntryType = E_ENTRY_TYPE.NEXT_BLOCK_ENTRY_TYPE;
            nextBlockMark.Valid = E_VALIDITY.ENTRY_VALID;
            // The link goes into the last list, which filled all its ordinary slots in the loop
            // above, so it takes the one slot that was kept free.
            m_eofMarkListOfLists[m_eofMarkListOfLists.Count - 1].EofMarkList.Add(new CEofMark(nextBlockMark));

            CSTracer.Instance.TraceTrace(string.Format("CEofMarkTable:Add Create new EofMarks block at {0:X4}\n", newBlockOffset));

            var newEml = new CEofMarkList(newBlockOffset);
            var newEm = new CEofMark(eofMark);
            CSTracer.Instance.TraceTrace(string.Format("CEofMarkTable:Add EOF Mark {0}\n", newEm.ToString(m_blockSize)));

            newEml.EofMarkList.Add(newEm);
            // The new list goes at the end, matching the order Read would rebuild by following the
            // link.
            m_eofMarkListOfLists.Add(newEml);
            return true;
        }

        /// <summary>
        /// Returns the first valid entry for the file in list order, and through eofList the list
        /// that holds it; if none is found, both results are null.
        /// </summary>
        public CEofMark FindValid(UInt32 fileEntry, out CEofMarkList eofList)
        {
            eofList = null;
            foreach (CEofMarkList eofml in m_eofMarkListOfLists)
            {
                foreach (CEofMark em in eofml.EofMarkList)
                {
                    // Cleaned and not-written entries never match, so a removed file is not found
                    // again.
                    if (em.FileEntry == fileEntry && em.Valid == E_VALIDITY.ENTRY_VALID)
                    {
                        CSTracer.Instance.TraceTrace(
                            string.Format("CEofMarkTable:FindValid Found EOF Mark {0}\n", em.ToString(m_blockSize)));
                        eofList = eofml;
                        return em;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Marks the entry cleaned but leaves it in its list, so slot positions stay the same;
        /// Write then stores it as cleaned and the next Read drops it.
        /// </summary>
        public bool Remove(UInt32 fileEntry)
        {
            // Set Valid to 'cleaned'

            CEofMarkList eofll;
            CEofMark eofm = FindValid(fileEntry, out eofll);
            if (eofm != null)
            {
                CSTracer.Instance.TraceTrace(string.Format("CEofMarkTable:Remove EOF Mark {0}\n", eofm.ToString(m_blockSize)));
                eofm.Valid = E_VALIDITY.ENTRY_CLEANED;
                return true;
            }
            return false;
        }


        /// <summary>
        /// Writes every list at its own offset, in the order the chain was built. Returns false
        /// without writing if the stream cannot be written, and stops at the first record that
        /// fails.
        /// </summary>
        public bool Write(FileStream wp)
        {
            if (!wp.CanWrite)
                return false;

            var bw = new BinaryWriter(wp);
            foreach (CEofMarkList eofml in m_eofMarkListOfLists)
            {
                CSTracer.Instance.TraceTrace(
                    string.Format("CEofMarkTable:Write eofMarkTable at {0:X8}\n", eofml.EofMarkTableOffset));

                wp.Seek(eofml.EofMarkTableOffset, SeekOrigin.Begin);
                int cnt = 0;
                foreach (CEofMark em in eofml.EofMarkList)
                {
                    if (!em.Write(bw))
                        return false;
                    cnt++;
                }
                // Fill-up with empty entries
                CEofMark eofm = CEofMark.Empty();
                // Pads up to m_maxEntries - 1 records, so a block that is not full ends in
                // not-written entries that stop Read; a block holding a link is already at
                // m_maxEntries and gets no padding.
                for (; cnt < (m_maxEntries - 1); cnt++)
                {
                    if (!eofm.Write(bw))
                        return false;
                }
            }
            return true;
        }


        public void Dump(TextWriter tw)
        {
            tw.WriteLine("\nCEofMarkTable elementSize 0x{0:X}", T_EOF_MARK.GetStructSize());
            foreach (CEofMarkList m in m_eofMarkListOfLists)
                m.Dump(tw, m_blockSize);
        }
    }

    /// <summary>
    /// FileSys class
    /// </summary>
    [ComVisible(false)]
    public class FileSys
    {
        /// <summary>
        /// Offset of the header found by Open, or the last offset probed if none matched; only Dump
        /// reports it.
        /// </summary>
        private UInt32 m_headerOffset = 0;
        private string m_pattern = string.Empty;
        /// <summary>
        /// Raw first signature word from the header, compared without a byte swap.
        /// </summary>
        private UInt32 m_signature = 0;

        private string m_fileName;
        private UInt32 m_nbrOfBlocks;
        private UInt32 m_blockSize;
        /// <summary>
        /// Set by readEntryDef to the number of entry definitions that fit after the header; only
        /// Dump reports it.
        /// </summary>
        private int m_fileEntries;
        /// <summary>
        /// Shared stream: Open leaves it open after the header for readEntryDef to continue from,
        /// and OpenWriteStream reuses the field for ReWrite.
        /// </summary>
        private FileStream m_fp = null;

        // Busy list

        private CBusyList m_busyList = null;

        // Delete and end of file list

        private CEofMarkTable m_eofMarkTable = null;

        // File entry definitions

        private CEntryDefsTable m_entryDefsTable = null;

        /// <summary>
        /// Information about the opened image as given by FileInfo when Open succeeded.
        /// </summary>
        private FileInfo m_fileInfo;

        /// <summary>
        /// Constructor
        /// </summary>
        public FileSys()
        {
        }


        /// <summary>
        /// Gets the FileName of this Filesystem.
        /// </summary>
        public string FileSysName
        {
            get { return m_fileName; }
        }

        /// <summary>
        /// Gets the BlockSize of this Filesystem.
        /// </summary>
        public UInt32 BlockSize
        {
            get { return m_blockSize; }
        }

        /// <summary>
        /// Gets the NbrOfBlocks of this Filesystem.
        /// </summary>
        public UInt32 NbrOfBlocks
        {
            get { return m_nbrOfBlocks; }
        }

        /// <summary>
        /// Gets the BusyList.
        /// </summary>
        public CBusyList BusyList
        {
            get { return m_busyList; }
        }

        /// <summary>
        /// Gets the EofMarkTable .
        /// </summary>
        public CEofMarkTable EofMarkTable
        {
            get { return m_eofMarkTable; }
        }

        /// <summary>
        /// Gets the EntrDefsTable.
        /// </summary>
        public CEntryDefsTable EntryDefsTable
        {
            get { return m_entryDefsTable; }
        }

        public FileInfo Info
        {
            get { return m_fileInfo; }
        }

        public string Pattern
        {
            get { return m_pattern; }
        }


        /// <summary>
        /// Returns a separate read-only stream that the caller owns and must close; null before a
        /// successful Open or if opening fails, because any exception is swallowed.
        /// </summary>
        public FileStream OpenReadStream()
        {
            if (m_fileName == null || m_fileName == "")
                return null;
            try
            {
                return File.OpenRead(m_fileName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Closes any stream still held in m_fp before reopening. File.OpenWrite does not truncate,
        /// so later writes replace bytes in place and leave the rest of the image as it was.
        /// </summary>
        public FileStream OpenWriteStream()
        {
            if (m_fp != null)
            {
                CSTracer.Instance.TraceTrace(string.Format("FileSys:OpenWriteStream Close {0}\n", m_fileName));
                m_fp.Close();
            }
            try
            {
                m_fp = File.OpenWrite(m_fileName);
                CSTracer.Instance.TraceTrace(string.Format("FileSys:OpenWriteStream Open (write) {0}\n", m_fileName));
            }
            catch (Exception)
            {
                m_fp = null;
                CSTracer.Instance.TraceError(string.Format("FileSys:OpenWriteStream Cannot open {0} for writing\n", m_fileName));
                return null;
            }
            return m_fp;
        }

        public void CloseWriteStream()
        {
            if (m_fp != null)
            {
                CSTracer.Instance.TraceTrace(
                    string.Format("FileSys:CloseWriteStream Close (write) {0}\n", m_fileName));
                m_fp.Close();
                m_fp = null;
            }
        }


        /// <summary>
        /// Opens the image for reading and looks for the header; on success the stream stays open,
        /// placed just after the header, and readEntryDef must be called next. On failure the
        /// stream is closed and exept holds the reason.
        /// </summary>
        public bool Open(string fileName, out SdSfError exept)
        {
            // Find filesystem

            BinaryReader rp = null;
            exept = null;
            try
            {
                m_fp = File.OpenRead(fileName);
                rp = new BinaryReader(m_fp);
                CSTracer.Instance.TraceTrace(string.Format("FileSys:Open (read) {0}\n", fileName));
            }
            catch (Exception e)
            {
                // Log

                string s = String.Format("Cannot open {0} : {1}", fileName, e.Message);
                CSTracer.Instance.TraceError(string.Format("FileSys:Open Error: {0}\n", s));
                exept = new SdSfError(s, e);
                return false;
            }
            m_fileInfo = new FileInfo(fileName);
            m_fileName = m_fileInfo.FullName;

            // Look for header in the file
            UInt32 length = (UInt32) (m_fileInfo.Length/4);

            try
            {
                for (UInt32 i = 0; i < 4; i++)
                {
                    m_headerOffset = i*length;
                    m_fp.Seek(m_headerOffset, SeekOrigin.Begin);
                    T_FS_FLASH_HEADER_FORMAT header = T_FS_FLASH_HEADER_FORMAT.FromBinaryReaderBlock(rp);

                    CSTracer.Instance.TraceTrace(string.Format("Locate header at offset {0:x}\n", m_headerOffset));

                    m_signature = header.Valid1;
                    // Only this signature word is checked; the swapped device fields are read only
                    // after it matches.
                    if (m_signature == 0xBB3333BB)
                    {
                        m_blockSize = Utils.Swap_4(header.DeviceInfo.BlockSize);
                        m_nbrOfBlocks = Utils.Swap_4(header.DeviceInfo.NbrOfBlocks);
                        m_pattern =
                            System.Text.Encoding.ASCII.GetString(header.Pattern).TrimEnd('\r', '\n', ' ');

                        CSTracer.Instance.TraceTrace(string.Format("FileSys:Open Found Header at {0:x}, blocksize {1:x} nbrblocks {2:x}\n", m_headerOffset, m_blockSize, m_nbrOfBlocks));
                        CSTracer.Instance.TraceTrace(m_pattern + "\n");
        
                        // Returning here keeps m_fp open, placed right after the header record,
                        // where readEntryDef starts reading.
                        return true;
                    }
                }

                // Log
                string e = String.Format("Cannot find a valid header in {0}", fileName);
                CSTracer.Instance.TraceError(string.Format("FileSys:Open Error: {0}\n", e));

                exept = new SdSfError(e);
            }
            catch (Exception e)
            {
                // Log
                string s = String.Format("Error reading {0} : {1}", fileName, e.Message);
                CSTracer.Instance.TraceError(string.Format("FileSys:Open Error: {0}\n", s));
                exept = new SdSfError(s, e);
            }
            m_fp.Close();
            m_fp = null;
            CSTracer.Instance.TraceTrace(string.Format("FileSys:Open Close (read) {0}\n", fileName));
            return false;
        }

        /// <summary>
        /// Writes the entry definitions, the EOF mark table and the busy list into the file in that
        /// order, through one write stream. A failed write logs the error and returns false, and
        /// the stream is always closed. Requires a completed Open and readEntryDef, since all three
        /// tables must exist.
        /// </summary>
        public bool ReWrite()
        {
            bool rt = false;
            if (OpenWriteStream() == null)
                return false;

            try
            {
                // Write entry definitions and last fill-up bytes upto EOF mark
                if (!m_entryDefsTable.Write(m_fp))
                {
                    throw new SdSfError("Error Writing entryDefTable");
                }

                // Write eof marks from last fill-up bytes upto busylist
                if (!m_eofMarkTable.Write(m_fp))
                {
                    throw new SdSfError("Error Writing eofMarkTable");
                }

                // Write the busy-list
                if (!m_busyList.Write(m_fp))
                {
                    throw new SdSfError("Error Writing busyList");
                }
                rt = true;
            }
            catch (SdSfError e)
            {
                CSTracer.Instance.TraceError(string.Format("FileSys:ReWrite Writing failed : {0}\n", e.Message));
            }
            finally
            {
                m_fp.Close();
                m_fp = null;
                CSTracer.Instance.TraceTrace(string.Format("FileSys:ReWrite Close (write) {0}\n", m_fileName));
            }

            return rt;
        }

        /// <summary>
        /// Requires all three tables to be loaded, because each is dumped without a null check.
        /// </summary>
        public void Dump(TextWriter tw)
        {
            tw.WriteLine("File system dump: " + m_fileName + "\nAll values are in hexadecimal");
            tw.WriteLine(string.Format("Header at   0x{0:X}", m_headerOffset));
            tw.WriteLine(string.Format("BlockSize   0x{0:X}", m_blockSize));
            tw.WriteLine(string.Format("NbrOfBlocks 0x{0:X}", m_nbrOfBlocks));
            tw.WriteLine(string.Format("FileEntries 0x{0:X}", m_fileEntries));
            tw.WriteLine(string.Format("Pattern     {0}", m_pattern));
            tw.WriteLine(string.Format("Signature   0x{0:X}", m_signature));
            m_entryDefsTable.Dump(tw);
            m_eofMarkTable.Dump(tw);
            m_busyList.Dump(tw);
        }

        /// <summary>
        /// Reads the entry definitions that follow the header in the first block, checks the tag
        /// after them, then builds each table they point to. All raw definitions are read before
        /// any table is built, because building a table seeks m_fp elsewhere. Closes the stream on
        /// success.
        /// </summary>
        public bool readEntryDef()
        {
            // Get list with all entry definitions

            Int32 i = (Int32) (this.BlockSize - T_FS_FLASH_HEADER_FORMAT.GetStructSize() - 4);
            m_fileEntries = i/T_ENTRY_DEFINITION.GetStructSize();
            int j = i%T_ENTRY_DEFINITION.GetStructSize();
            var entryDefs = new T_ENTRY_DEFINITION[m_fileEntries];

            var br = new BinaryReader(m_fp);
            int ix;
            for (ix = 0; ix < m_fileEntries; ix++)
            {
                entryDefs[ix] = T_ENTRY_DEFINITION.FromBinaryReaderBlock(br);
            }

            // Skip last fill-up bytes

            if (j > 0)
                br.ReadBytes(j);

            // Check next valid tag
            if (br.ReadInt32() != 0x33BBBB33)
                return false;

            // Traverse EntryDefinitions and create system objects

            foreach (T_ENTRY_DEFINITION entryDef in List(entryDefs))
            {
                // Definitions that are not ENTRY_VALID are skipped without any checks.
                if (entryDef.Valid == E_VALIDITY.ENTRY_VALID)
                {
                    switch (entryDef.EntryType)
                    {
                        case E_ENTRY_TYPE.BUSY_LIST_ENTRY_TYPE:
                            {
                                UInt32 offset = Utils.Swap_4(entryDef.ListLoc.BusyListLoc);
                                if (!ProcessBusyListLoc(offset))
                                    return false;
                            }
                            break;

                        case E_ENTRY_TYPE.FILENAME_AND_EOF_ENTRY_TYPE:
                            {
                                UInt32 offset = Utils.Swap_4(entryDef.ListLoc.FileEntryListLoc);
                                if (!ProcessFileEntryListLoc(offset))
                                    return false;

                                // One definition of this type gives both the file-entry list and
                                // the EOF mark table, and they are read in this order.
                                offset = Utils.Swap_4(entryDef.AddLoc.EOFMarkLoc);
                                if (!ProcessEOFMarkLoc(offset))
                                    return false;
                            }
                            break;

                        case E_ENTRY_TYPE.NEXT_BLOCK_ENTRY_TYPE:
                            {
                                // Ignored - dealt with by eofmarktable
                                UInt32 offset = Utils.Swap_4(entryDef.AddLoc.NextBlockOffset);
                                CSTracer.Instance.TraceWarning(string.Format("FileSys:readEntryDef NextBlockOffset {0}\n", offset));
                            }
                            break;

                        case E_ENTRY_TYPE.COMPRESS_ENTRY_TYPE_1:
                            {
                                // Not yet used
                                UInt32 offset = Utils.Swap_4(entryDef.AddLoc.SectorErased);
                                CSTracer.Instance.TraceWarning(string.Format("FileSys:readEntryDef SectorErased {0}\n", offset));
                            }
                            break;

                        case E_ENTRY_TYPE.COMPRESS_ENTRY_TYPE_2:
                            {
                                // Not yet used
                                UInt32 offset = Utils.Swap_4(entryDef.AddLoc.SectorErased);
                                CSTracer.Instance.TraceWarning(string.Format("FileSys:readEntryDef SectorErased {0}\n", offset));
                            }
                            break;
                    }
                }
            }

            // Links the busy list into the other two tables only after all definitions are
            // processed, so the order of definitions in the block does not matter.
            m_eofMarkTable.BusyList = m_busyList;
            m_entryDefsTable.BusyList = m_busyList;
            m_entryDefsTable.EofMarkTable = m_eofMarkTable;

            m_fp.Close();
            m_fp = null;
            CSTracer.Instance.TraceTrace(string.Format("FileSys:readEntryDef Close (read) {0}\n", m_fileName));
            return true;
        }

        /// <summary>
        /// Lazily yields the array's elements in index order.
        /// </summary>
        public static IEnumerable<T_ENTRY_DEFINITION> List(T_ENTRY_DEFINITION[] entryDefs)
        {
            foreach (T_ENTRY_DEFINITION ed in entryDefs)
                yield return ed;
        }


        private bool ProcessBusyListLoc(UInt32 offset)
        {
            // The busy list is sized by the header's block count, and Read then loads it from m_fp
            // at its own offset.
            m_busyList = new CBusyList(offset, (Int32) this.NbrOfBlocks);

            BusyList.Read(m_fp);
            return true;
        }

        private bool ProcessFileEntryListLoc(UInt32 offset)
        {
            // Each table receives the block size from the header, and Read then loads it from the
            // shared stream.
            m_entryDefsTable = new CEntryDefsTable(offset, BlockSize);

            m_entryDefsTable.Read(m_fp);

            return true;
        }


        private bool ProcessEOFMarkLoc(UInt32 offset)
        {
            // Replaces any EOF mark table built from an earlier definition; Read starts at this
            // offset and follows the block chain.
            m_eofMarkTable = new CEofMarkTable(offset, BlockSize);

            m_eofMarkTable.Read(m_fp);

            return true;
        }
    }
}
