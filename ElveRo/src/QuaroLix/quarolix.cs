/*
 * Models a flash file-system image held in a FileStream: a table of fixed-size file entries spread
 * over chained disk blocks, and a busy list that chains data blocks together. CEntryDefsTable.Read
 * loads the entry blocks by following link entries. Add, Remove and Rename then edit the in-memory
 * lists, and Write stores them back. Add calls the busy list to claim a new block when every entry
 * block is full, and Remove frees a file's data chain and its EOF mark. So BusyList and
 * EofMarkTable must be assigned before those paths run. The remaining types are the on-disk enums,
 * overlay structs and COM-facing interfaces the table and image code share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElveRo.STracer;
using System.Runtime.InteropServices;

namespace ElveRo.QuaroLix
{
    [ComVisible(false)]
    public class CEntryDefsTable
    {
        private List<CEntryDefsList> m_fileEntryListOfLists;
        /// <summary>
        /// Byte offset of the first entry block in the image; later blocks are reached only through
        /// link entries.
        /// </summary>
        private readonly uint m_offset;
        private readonly uint m_blockSize;
        /// <summary>
        /// Number of whole entries that fit in one block; the cast to int happens before the
        /// integer division, which drops any leftover bytes.
        /// </summary>
        private readonly int m_maxEntries;
        private CBusyList m_busyList = null;
        private CEofMarkTable m_eofMarkTable = null;

        public CEntryDefsTable(uint offset, uint blockSize)
        {
            m_offset = offset;
            m_blockSize = blockSize;
            m_fileEntryListOfLists = new List<CEntryDefsList>();
            m_maxEntries = (int)blockSize / T_FLASH_FILE_ENTRY.GetStructSize();
        }

        public List<CEntryDefsList> FileEntryListOfLists
        {
            get { return m_fileEntryListOfLists; }
        }

        public CBusyList BusyList
        {
            get { return m_busyList; }
            set { m_busyList = value; }
        }

        public CEofMarkTable EofMarkTable
        {
            get { return m_eofMarkTable; }
            set { m_eofMarkTable = value; }
        }

        /// <summary>
        /// Starts a list at m_offset and reads entries one slot at a time, so the stream must
        /// already hold the image; repeated calls append more lists to the existing ones.
        /// </summary>
        public void Read(FileStream fp)
        {
            CEntryDefsList entryList = new CEntryDefsList(m_offset);
            m_fileEntryListOfLists.Add(entryList);

            CSTracer.Instance.TraceTrace(string.Format("CEntryDefsTable:Read entryDef at {0:X8}\n", m_offset));

            BinaryReader br;

            fp.Seek(m_offset, SeekOrigin.Begin);
            br = new BinaryReader(fp);
            // Each pass of the outer loop scans one block; it ends only by returning at an
            // unwritten slot or by throwing.
            for (;;)
            {
                int count;
                // The count is post-decremented, so a block scanned to its end without a break
                // leaves count at -1, which the check after the loop treats as a missing end
                // marker.
                for (count = (int)m_blockSize / T_FLASH_FILE_ENTRY.GetStructSize(); count-- > 0; )
                {
                    long pos = fp.Seek(0, SeekOrigin.Current);
                    T_FLASH_FILE_ENTRY fileEntry = T_FLASH_FILE_ENTRY.FromBinaryReaderBlock(br);
                    // An unwritten slot ends the whole table, not just the current block.
                    if (fileEntry.Valid == E_VALIDITY.ENTRY_NOT_WRITTEN)
                        return;

                    if (fileEntry.Valid == E_VALIDITY.ENTRY_VALID)
                    {
                        if (fileEntry.EntryType == E_ENTRY_TYPE.NEXT_BLOCK_ENTRY_TYPE)
                        {
                            CEntryDef entryDef = new CEntryDef((uint)pos, fileEntry);
                            entryList.FileEntryList.Add(entryDef);

                            uint newListOffset = Utils.Swap_4(fileEntry.EntryPos);
                            // Refusing an offset already recorded as a list stops a link that
                            // points back into the chain from looping forever.
                            if (m_fileEntryListOfLists.Exists(l => l.FileEntryListOffset == newListOffset))
                                throw new SdSfError("Circular next block chain in T_FLASH_FILE_ENTRY");
                            entryList = new CEntryDefsList(newListOffset);
                            m_fileEntryListOfLists.Add(entryList);

                            CSTracer.Instance.TraceTrace(string.Format("CEntryDefsTable:Read entryDef at {0:X8}\n", newListOffset));

                            //Seek to next disk block
                            fp.Seek(newListOffset, SeekOrigin.Begin);
                            break;
                        }
                        else if (fileEntry.EntryType == E_ENTRY_TYPE.NONE)
                        {
                            CEntryDef entryDef = new CEntryDef((uint)pos, fileEntry);
                            entryList.FileEntryList.Add(entryDef);
                        }
                    }
                    else
                        entryList.FileEntryList.Add(new CEntryDef((uint)pos, fileEntry));
                }
                if (count == -1)
                    throw new SdSfError("No valid end marker in T_FLASH_FILE_ENTRY");
            }
        }

        /// <summary>
        /// Returns the byte offset just past the last recorded entry, so the list must not be
        /// empty; Add checks for an empty list before calling it.
        /// </summary>
        public uint FindNextFree(CEntryDefsList entryList, out bool isLast)
        {
            isLast = true;
            CEntryDef d = entryList.FileEntryList[entryList.FileEntryList.Count - 1];
            uint offset = (uint)(d.FileEntryOffset + T_FLASH_FILE_ENTRY.GetStructSize());
            // The last slot of each block is kept for a link entry, so a block counts as full one
            // entry before m_maxEntries; with 512-byte blocks and 35-byte entries, 14 slots fit
            // and only 13 take file entries.
            if (entryList.FileEntryList.Count < (m_maxEntries - 1))
                isLast = false;
            return offset;
        }

        /// <summary>
        /// Builds the new entry once, then places it in the first list with room; a list with no
        /// entries takes it at the list's own offset. Returns false only when no block can be
        /// claimed, and fileEntry receives the entry's byte offset.
        /// </summary>
        public bool Add(uint parent, bool isFile, string name, ushort firstBlock, byte access, byte group, out uint fileEntry)
        {
            T_FLASH_FILE_ENTRY newFileEntry = new T_FLASH_FILE_ENTRY();

            newFileEntry.FileAccess = (E_FS_ACCESS_TYPE)access;
            newFileEntry.FileType = (isFile) ? E_FS_FILE_TYPE.FS_FILE : E_FS_FILE_TYPE.FS_DIR;
            // Group bits are checked through CEntryDef.IsValidGroup and fall back to NO_GROUP,
            // while access is cast without any check.
            if (CEntryDef.IsValidGroup((E_FS_GROUP_TYPE)group))
                newFileEntry.FileGroup = (E_FS_GROUP_TYPE)group;
            else
                newFileEntry.FileGroup = E_FS_GROUP_TYPE.NO_GROUP;

            // The name is upper-cased first, so lookups by name see only upper-case entries.
            newFileEntry.FileName = Utils.StringToAsciiByteArray(name.ToUpper(), (int)E_MISC.MAX_FILENAME_LEN);

            // The parent's offset goes into EntryPos, which Children compares against a
            // directory's own entry offset.
            newFileEntry.EntryPos = Utils.Swap_4(parent);
            newFileEntry.FirstDataBlock = Utils.Swap_2(firstBlock);
            newFileEntry.EntryType = E_ENTRY_TYPE.NONE;
            newFileEntry.Valid = E_VALIDITY.ENTRY_VALID;

            fileEntry = 0;
            uint entryOffset = 0;

            foreach (CEntryDefsList entryList in m_fileEntryListOfLists)
            {
                //Keep for extending table in later step
                entryOffset = entryList.FileEntryListOffset;

                if (entryList.FileEntryList.Count == 0)
                {
                    CEntryDef entryDef = new CEntryDef(entryList.FileEntryListOffset, newFileEntry);
                    CSTracer.Instance.TraceTrace(string.Format("CEntryDefsTable:Add entrydef {0}\n", entryDef.ToString()));
                    entryList.FileEntryList.Add(entryDef);
                    fileEntry = entryList.FileEntryListOffset;
                    return true;
                }

                bool isLast;
                fileEntry = FindNextFree(entryList, out isLast);

                // When isLast is true, the offset found is the slot kept for a link, so the loop
                // moves on to the next list.
                if (!isLast)
                {
                    CEntryDef entryDef = new CEntryDef(fileEntry, newFileEntry);
                    CSTracer.Instance.TraceTrace(string.Format("CEntryDefsTable:Add entrydef {0}\n", entryDef.ToString()));
                    entryList.FileEntryList.Add(entryDef);
                    return true;
                }
            }

            //Need to extend Entry List
            ushort lastBlock;
            // Turns the last list's byte offset into a block number; for example, with 512-byte
            // blocks, a list at 0x1000 gives block 8, which Expand follows to the end of that
            // chain.
            ushort entryStart = (ushort)(entryOffset / m_blockSize);
            uint newEntryListOffset = m_busyList.Expand(entryStart, 1, out lastBlock);
            // Expand and Insert report failure as ushort.MaxValue.
            if (newEntryListOffset == ushort.MaxValue)
            {
                CSTracer.Instance.TraceError("CEntryDefsTable:Add Cannot allocate disk block\n");
                return false;
            }

            //Add pointer to last file entry in current list
            newEntryListOffset = newEntryListOffset * m_blockSize;
            T_FLASH_FILE_ENTRY nextFileEntry = new T_FLASH_FILE_ENTRY();
            nextFileEntry.EntryType = E_ENTRY_TYPE.NEXT_BLOCK_ENTRY_TYPE;
            nextFileEntry.EntryPos = Utils.Swap_4(newEntryListOffset);
            nextFileEntry.Valid = E_VALIDITY.ENTRY_VALID;
            // fileEntry still holds the reserved last slot that FindNextFree returned for the
            // final list, so the link entry lands there.
            m_fileEntryListOfLists[m_fileEntryListOfLists.Count - 1].FileEntryList.Add(new CEntryDef(fileEntry, nextFileEntry));
            CSTracer.Instance.TraceTrace(string.Format("CEntryDefsTable:Add new entryDef at {0:X8}\n", newEntryListOffset));

            //Add new list linked to previous list
            CEntryDefsList newEntryList = new CEntryDefsList(newEntryListOffset);
            CEntryDef newEntryDef = new CEntryDef(newEntryListOffset, newFileEntry);
            CSTracer.Instance.TraceTrace(string.Format("CEntryDefsTable:Add entry {0}\n", newEntryDef.ToString()));
            newEntryList.FileEntryList.Add(newEntryDef);
            m_fileEntryListOfLists.Add(newEntryList);
            fileEntry = newEntryListOffset;

            return true;
        }

        /// <summary>
        /// Looks up only valid entries, so a cleaned or unknown offset returns false. With
        /// bDeleteChildren, children are removed depth-first before their directory.
        /// </summary>
        public bool Remove(uint fileEntry, bool bDeleteChildren)
        {
            CEntryDef entry = findValidEntry(fileEntry);
            if (entry != null)
            {
                if ((bDeleteChildren) && (entry.FileType == E_FS_FILE_TYPE.FS_DIR))
                {
                    foreach (var sub in Children(fileEntry))
                        Remove(sub.FileEntryOffset, bDeleteChildren);
                }

                // Without recursion, any valid child makes the directory removal fail, and the
                // entry is left unchanged.
                if ((!bDeleteChildren) && (entry.FileType == E_FS_FILE_TYPE.FS_DIR))
                {
                    foreach (var sub in Children(fileEntry))
                    {
                        CSTracer.Instance.TraceWarning("CEntryDefsTable:Remove Directory not empty\n");
                        return false;
                    }
                }

                // Removal only changes the validity byte in memory; the slot stays in its list, so
                // later slot offsets do not shift.
                entry.Valid = E_VALIDITY.ENTRY_CLEANED;
                CSTracer.Instance.TraceTrace(string.Format("CEntryDefsTable:Remove entry {0}\n", entry.ToString()));
                // Only files own a data chain and an EOF mark; directories free no blocks.
                if (entry.FileType == E_FS_FILE_TYPE.FS_FILE)
                {
                    BusyList.Remove(entry.FirstDataBlock);
                    EofMarkTable.Remove(fileEntry);
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns false when no valid entry has that offset; otherwise the change is delegated to
        /// CEntryDef.Rename.
        /// </summary>
        public bool Rename(uint fileEntry, string newName, byte newAccess, byte newGroup)
        {
            CEntryDef entry = findValidEntry(fileEntry);
            if (entry != null)
            {
                entry.Rename(newName, (E_FS_ACCESS_TYPE)newAccess, (E_FS_GROUP_TYPE)newGroup);
            }
            return (entry != null);
        }

        /// <summary>
        /// Writes every list in chain order through each CEntryDef's own Write, and stops at the
        /// first failure. Returns false at once for a stream that cannot be written.
        /// </summary>
        public bool Write(FileStream wp)
        {
            if (!wp.CanWrite) return false;
            BinaryWriter bw = new BinaryWriter(wp);

            uint offset = m_offset;

            foreach (CEntryDefsList entryList in m_fileEntryListOfLists)
            {
                offset = entryList.FileEntryListOffset;
                CSTracer.Instance.TraceTrace(string.Format("CEntryDefsTable:Write entrydefTable at {0:X8}\n", entryList.FileEntryListOffset));
                foreach (CEntryDef entryDef in entryList.FileEntryList)
                {
                    // Tracks the slot after the last entry written, so the trailing empty entry
                    // follows the final entry of the last list.
                    offset = entryDef.NextFileEntryOffset;
                    if (!entryDef.Write(bw))
                        return false;
                }
            }

            //Add empty entryDef
            CEntryDef empty = CEntryDef.Empty(offset);
            return empty.Write(bw);
        }

        public void Dump(TextWriter tw)
        {
            tw.WriteLine("\nCEntryDefsTable elementSize 0x{0:X}", T_FLASH_FILE_ENTRY.GetStructSize());
            foreach (CEntryDefsList entryList in m_fileEntryListOfLists)
            {
                entryList.Dump(tw);
            }
        }

        /// <summary>
        /// Yields only valid entries whose entry position equals parent, searching every list in
        /// order; the links to next blocks are no children.
        /// </summary>
        public IEnumerable<CEntryDef> Children(uint parent)
        {
            CSTracer.Instance.TraceTrace(string.Format("CEntryDefsTable::Children EP 0x{0:X}\n", parent));
            foreach (CEntryDefsList entryList in m_fileEntryListOfLists)
            {
                foreach (CEntryDef entry in entryList.FileEntryList)
                {
                    if (entry.EntryPos == parent)
                    {
                        if (entry.Valid == E_VALIDITY.ENTRY_VALID && entry.EntryType == E_ENTRY_TYPE.NONE)
                        {
                            yield return entry;
                        }
                    }
                }
            }
            yield break;
        }

        /// <summary>
        /// Returns the first valid entry at that byte offset, searching every list; null if none
        /// matches.
        /// </summary>
        private CEntryDef findValidEntry(uint fileEntry)
        {
            foreach (CEntryDefsList entryList in m_fileEntryListOfLists)
            {
                foreach (CEntryDef entry in entryList.FileEntryList)
                {
                    if (entry.FileEntryOffset == fileEntry)
                    {
                        if (entry.Valid == E_VALIDITY.ENTRY_VALID)
                        {
                            return entry;
                        }
                    }
                }
            }
            return null;
        }
    }
}

namespace ElveRo.QuaroLix
{
    [ComVisible(false)]
    public class CBusyList
    {
        uint m_busylistOffset;
        ushort[] m_busylistArray;

        public CBusyList(uint offset, int size)
        {
            m_busylistOffset = offset;
            m_busylistArray = new ushort[size];
        }

        public ushort this[int index]
        {
            set { m_busylistArray[index] = value; }
            get { return m_busylistArray[index]; }
        }

        public ushort[] BusylistArray
        {
            get { return m_busylistArray; }
        }

        public ushort FreeSpace
        {
            // Counts FREE elements; the result is used as the limit in Insert.
            get { ushort count = 0; Array.ForEach<ushort>(m_busylistArray, delegate(ushort i) { if (i == (ushort)E_BUSY_LST_STATUS.FREE) count++; }); return count; }
        }

        /// <summary>
        /// Returns the block numbers of one chain in order, from start to the block marked LAST. An
        /// invalid start or broken chain gives an empty array.
        /// </summary>
        public ushort[] List(ushort start)
        {
            List<ushort> files = new List<ushort>();

            if ((start == (ushort)E_BUSY_LST_STATUS.FREE) || (start == (ushort)E_BUSY_LST_STATUS.LAST))
            {
                CSTracer.Instance.TraceError(string.Format("CBusyList:List Invalid block number {0:X4}\n", start));
                return files.ToArray ();
            }

            if (!isValidChain(start))
            {
                CSTracer.Instance.TraceError(string.Format("CBusyList:List Invalid block chain from {0:X4}\n", start));
                return files.ToArray ();
            }

            do
            {
                files.Add(start);
                start = m_busylistArray[start];
            } while (start != (ushort)E_BUSY_LST_STATUS.LAST);

            return files.ToArray ();
        }

        /// <summary>
        /// Frees every block of the chain, the LAST block included, after the same start and chain
        /// checks as List.
        /// </summary>
        public bool Remove(ushort start)
        {
            if ((start == (ushort)E_BUSY_LST_STATUS.FREE) || (start == (ushort)E_BUSY_LST_STATUS.LAST))
            {
                CSTracer.Instance.TraceError(string.Format("CBusyList:Remove Invalid block number {0:X4}\n", start));
                return false;
            }

            if (!isValidChain(start))
            {
                CSTracer.Instance.TraceError(string.Format("CBusyList:Remove Invalid block chain from {0:X4}\n", start));
                return false;
            }

            CSTracer.Instance.TraceTrace(string.Format("CBusyList:Remove {0:X4} from BusyList\n", start));
            ushort next = start;
            do
            {
                ushort current = next;
                next = m_busylistArray[current];
                m_busylistArray[current] = (ushort)E_BUSY_LST_STATUS.FREE;
            } while (next != (ushort)E_BUSY_LST_STATUS.LAST);

            return true;
        }

        /// <summary>
        /// Links count free blocks in ascending index order into a new chain and returns its first
        /// block, with lastBlock set to the last. Zero, or a count not below FreeSpace, returns
        /// ushort.MaxValue. For example, with [FREE, 5, FREE, FREE] and count 2, element 0 becomes
        /// 2 and element 2 becomes LAST, returning 0.
        /// </summary>
        public ushort Insert(int count, out ushort lastBlock)
        {
            ushort startBlock = ushort.MaxValue;
            lastBlock = ushort.MaxValue;
            int c = count;

            if ((count == 0) || (count >= FreeSpace))
                return startBlock;

            ushort i = 0;
            ushort lastFree = 0;
            // A snapshot taken before any link is written lets a failed allocation restore the
            // array.
            ushort[] back = (ushort[])m_busylistArray.Clone();

            for (; i < m_busylistArray.Length; i++)
            {
                if (m_busylistArray[i] == (ushort)E_BUSY_LST_STATUS.FREE)
                {
                    if (startBlock == ushort.MaxValue)
                    {
                        startBlock = i;
                    }
                    else
                    {
                        // Points the previous free block found at this one, building the chain as
                        // the scan goes.
                        m_busylistArray[lastFree] = i;
                    }
                    if ((count = count - 1) == 0)
                    {
                        m_busylistArray[i] = (ushort)E_BUSY_LST_STATUS.LAST;
                        lastBlock = i;
                        CSTracer.Instance.TraceTrace(string.Format("CBusyList:Insert {0} from {1} to {2}\n", c, startBlock, lastBlock));
                        return startBlock;
                    }
                    lastFree = i;
                }
            }

            if (count > 0)
            {
                CSTracer.Instance.TraceError(string.Format("CBusyList:Insert no free blocks\n"));
                m_busylistArray = back;
                startBlock = ushort.MaxValue;
            }
            return startBlock;
        }

        /// <summary>
        /// Appends count new blocks after the last block of the chain that holds start, and returns
        /// the first added block or ushort.MaxValue.
        /// </summary>
        public ushort Expand(ushort start, int count, out ushort lastBlock)
        {
            if ((start == (ushort)E_BUSY_LST_STATUS.FREE) || (start == (ushort)E_BUSY_LST_STATUS.LAST))
            {
                CSTracer.Instance.TraceError(string.Format("CBusyList:Expand Invalid block number {0:X4}\n", start));
                lastBlock = ushort.MaxValue;
                return ushort.MaxValue;
            }

            if (!isValidChain(start))
            {
                CSTracer.Instance.TraceError(string.Format("CBusyList:Expand Invalid block chain from {0:X4}\n", start));
                lastBlock = ushort.MaxValue;
                return ushort.MaxValue;
            }

            //Go to end of file
            while (m_busylistArray[start] != (ushort)E_BUSY_LST_STATUS.LAST)
                start = m_busylistArray[start];

            ushort additional = Insert(count, out lastBlock);
            if (additional != ushort.MaxValue)
            {
                //Mark previous end of list as NOT LAST
                m_busylistArray[start] = additional;
            }
            return additional;
        }

        /// <summary>
        /// Fills the array from m_busylistOffset, one 16-bit element per block, with each value
        /// passed through Utils.Swap_2; Write stores them back the same way.
        /// </summary>
        public void Read(FileStream fp)
        {
            BinaryReader br;
            fp.Seek(m_busylistOffset, SeekOrigin.Begin);
            br = new BinaryReader(fp);
            for (int i = 0; i < m_busylistArray.Length; i++)
                m_busylistArray[i] = Utils.Swap_2((ushort)br.ReadInt16());

            CSTracer.Instance.TraceTrace(string.Format("CBusyList:Read busyList at {0:X4}\n", m_busylistOffset));
        }

        public bool Write(FileStream fp)
        {
            BinaryWriter bw;
            try
            {
                fp.Seek(m_busylistOffset, SeekOrigin.Begin);
                bw = new BinaryWriter(fp);
                for (int i = 0; i < m_busylistArray.Length; i++)
                    bw.Write(Utils.Swap_2(m_busylistArray[i]));
            }
            catch (Exception)
            {
                CSTracer.Instance.TraceError(string.Format("CBusyList:Write Error writing busyList\n"));
                return false;
            }

            CSTracer.Instance.TraceTrace(string.Format("CBusyList:Write Rewritten busyList at {0:X4}\n", m_busylistOffset));
            return true;
        }

        /// <summary>
        /// Returns the index whose element equals number, i.e. the block linking to it. When no
        /// element matches, FindIndex gives -1, which the mask turns into 0xFFFF.
        /// </summary>
        public ushort GetPrevious(ushort number)
        {
            int index;
            index = Array.FindIndex<ushort>(m_busylistArray, delegate(ushort x) { return number == x; });
            return (ushort)(index & 0xffff);
        }

        public ushort GetNext(ushort number)
        {
            // Rejects the two status values and out-of-range numbers with ushort.MaxValue, so the
            // caller must check for it.
            if ((number == (ushort)E_BUSY_LST_STATUS.FREE) || (number == (ushort)E_BUSY_LST_STATUS.LAST) || (number >= m_busylistArray.Length))
            {
                CSTracer.Instance.TraceError(string.Format("CBusyList:GetNext Invalid block number {0:X4}\n", number));
                return ushort.MaxValue;
            }
            return m_busylistArray[number];
        }

        /// <summary>
        /// Follows links for at most one step per array element, so a loop returns false. A link to
        /// an index at or past the array length, such as FREE in an array shorter than 0x7FFF
        /// elements, also returns false.
        /// </summary>
        private bool isValidChain(ushort start)
        {
            int steps = 0;
            while (start < m_busylistArray.Length && steps++ < m_busylistArray.Length)
            {
                ushort next = m_busylistArray[start];
                if (next == (ushort)E_BUSY_LST_STATUS.LAST)
                    return true;
                start = next;
            }
            return false;
        }

        /// <summary>
        /// number must be a valid index; unlike GetNext, there is no range check.
        /// </summary>
        public bool IsFree(ushort number)
        {
            return m_busylistArray[number] == (ushort)E_BUSY_LST_STATUS.FREE;
        }
        public bool IsLast(ushort number)
        {
            return m_busylistArray[number] == (ushort)E_BUSY_LST_STATUS.LAST;
        }

        public void Dump(TextWriter tw)
        {
            // The size printed is in bytes, two per element.
            tw.Write(string.Format("\nCBusyList at offset {0:X} size {1:X}", m_busylistOffset, m_busylistArray.Length * 2));
            int count = 0;
            foreach (ushort busylistArrayElement in m_busylistArray)
            {
                // Prints 16 elements per row, prefixed with the hex index of the first, with a
                // dash between the two groups of eight.
                if (count % 16 == 0) tw.Write(string.Format("\n{0:X4} :", count));
                else if (count % 8 == 0 && count > 0) tw.Write(" -");
                tw.Write(string.Format(" {0:X4}", busylistArrayElement));
                count++;
            }
            tw.WriteLine("\n");
        }
    }
}

namespace ElveRo.QuaroLix
{
    [StructLayout(LayoutKind.Explicit)]
    [ComVisible(false)]
    public struct U_ADDLOC
    {
        [FieldOffset(0)]
        public UInt32 EOFMarkLoc;

        [FieldOffset(0)]
        public UInt32 NextBlockOffset;

        [FieldOffset(0)]
        public UInt32 SectorErased;
    }

    [StructLayout(LayoutKind.Explicit)]
    [ComVisible(false)]
    public struct U_LISTLOC
    {
        [FieldOffset(0)]
        public UInt32 FileEntryListLoc;

        [FieldOffset(0)]
        public UInt32 BusyListLoc;

        [FieldOffset(0)]
        public UInt32 BlockRestored;
    }

    [Flags]
    [Guid("BA6EF8F5-AAE1-4f28-B6C4-253DA590C63C")]
    [ComVisible(true)]
    public enum E_FS_ACCESS_TYPE : byte
    {
        NO_ACCESS = 0X00,			//!< No access Flags so it cannot be locked
        READ = 0X01,				//!< Read access Flag
        WRITE = 0X02,				//!< Write access Flag
        EXEC = 0X04,				//!< Execute access Flag
    }

    [ComVisible(false)]
    public enum E_FS_FILE_TYPE : byte
    {
        FS_UFT = 0X00,			/*!< Unexisted file type */
        FS_DIR = 0X01,			/*!< Directory type */
        FS_LINK = 0X02,			/*!< Link type */
        FS_FILE = 0X03,			/*!< Normal file type */
        FS_DAFFL = 0X04,		/*!< DAFFL per WEB not used */
        FS_DAF = 0X05,			/*!< DAF file per WEB */
        FS_ALIAS = 0X06,		/*!< Alias under WEBRoot */
        FS_DADIR = 0X07,		/*!< DA directory per WEB */
        FS_BAD_FILE_TYPE = 0X7F,
    }

    [Flags]
    [Guid("79FD33D4-46E7-40b2-8D13-0E52EC61373B")]
    [ComVisible(true)]
    public enum E_FS_GROUP_TYPE : byte
    {
        NO_GROUP = 0X00,		/*!< Can never be selected */
        PLCG = 0X01,			/*!< Required when loading user program */
        CONFG = 0X02,			/*!< Required for modifying HW Configuration via PG IDE */
        DOWNG = 0X04,			/*!< Can never be selected */
        WEBG = 0X08,			/*!< Required for writing files via WEB server */
        USER1G = 0X10,			/*!< User defined for referencing (NOT USED BY COMMON FMS) */
        USER2G = 0X20,			/*!< User defined for referencing (NOT USED BY COMMON FMS) */
        USER3G = 0X40,			/*!< User defined for referencing (NOT USED BY COMMON FMS) */
        USER4G = 0X80,			/*!< User defined for referencing (NOT USED BY COMMON FMS) */
    }

    [ComVisible(false)]
    public enum E_ENTRY_TYPE : byte
    {
        NONE = 0x00,
        FILENAME_AND_EOF_ENTRY_TYPE = 0x01,
        BUSY_LIST_ENTRY_TYPE = 0x02,
        COMPRESS_ENTRY_TYPE_1 = 0x03,
        NEXT_BLOCK_ENTRY_TYPE = 0x04,
        COMPRESS_ENTRY_TYPE_2 = 0x05,
        EMPTY = 0xff,             //"Micro" entry - out of space!
    }

    [ComVisible(false)]
    public struct T_FLASH_DEVICE_INFO
    {
        public uint FlashSize;
        public uint SectorSize;
        public uint NbrOfSectors;
        public uint NbrOfBlocks;
        public uint BlockSize;
    }

    [ComVisible(false)]
    public enum E_MISC : uint
    {
        /// <summary>
        /// Add passes this as the length for the file name bytes.
        /// </summary>
        MAX_FILENAME_LEN = 24,
        MAX_PATH_LEN = 64,
        PATTERN_SIZE = 64,
        RESERVED_SIZE_FOR_FSH_EXT = 64,
        INVALID_ENTRY = 0xffffffff,
    }

    [ComVisible(false)]
    public enum E_VALIDITY : byte
    {
        /// <summary>
        /// Read stops the whole scan at the first slot with this value.
        /// </summary>
        ENTRY_NOT_WRITTEN = 0xff,	/*!< Cannot be used mean it is the end of Milestone file sys */
        ENTRY_VALID = 0x01,			/*!< Means user visible file (cannot be used) */
        /// <summary>
        /// Remove sets this value, and lookups through findValidEntry and Children then skip the
        /// entry.
        /// </summary>
        ENTRY_CLEANED = 0x00,
    }

    [ComVisible(false)]
    public enum E_BUSY_LST_STATUS : ushort
    {
        /// <summary>
        /// Status values stored in busy-list elements in place of a next-block number; List, Remove
        /// and Expand reject them as a starting block.
        /// </summary>
        LAST = 0x3FFF,
        FREE = 0x7FFF,
    }
}

namespace ElveRo.QuaroLix
{
    [Guid("65966715-0400-47d3-9F31-53DFA7EDCB42")]
    public interface ICDirectoryTree
    {
        void Open(string filename);
        uint BlockSize { get; }
        uint Count { get; }
        ICFileInfoCollection Files { get; }
        string SdSfFileName { get; }
        ICFileInfo Find(string sfFullPath);
        void Remove(string sfFullPath);
        void Extract(string sfDirectory, string sfFileName, string dstDir, bool bRecurse);
        void Add(string sfDirectory, string sfFileName, string srcPath, int flags, byte access, byte group);
        void Save();
        event ProgressEvent OnProgress;
        ICFileInfoCollection GetSubDirs(string sfFullDir, SubDirScanType scanType);
        void MkDir(string sfDirectory, string sfParent, byte access, byte group);
        void Rename(string sfOldPathName, string sfNewPathName, byte access, byte group);
        void SpaceInfo(out uint total, out uint used, out uint free);
        bool IsFile(string sfPathName);
        void Dump(TextWriter tw);
    }

    [Guid("328D305A-3561-4a65-81CC-ED8F6A15E793")]
    public interface ICFileInfo
    {
        String Pathname { get; }
        bool IsFile { get; }
        bool IsWritable { get; }
        UInt32 FileSize { get; }
        string FileAccessStr { get; }
        string GroupStr { get; }
        byte FileAccess { get; }
        byte FileGroup { get; }
        bool Extract(string path, string dest);
        bool Remove();
        bool Rename(string newPath, byte fileAccess, byte fileGroup);
        List<String> SplitPathname();
        string ToString();
        event ProgressEvent OnProgress;
    }

    [Guid("DD13E508-5E09-4e7e-9923-E19F59557AA7")]
    public interface ICFileInfoCollection : System.Collections.Generic.IEnumerable<ICFileInfo>
    {
        int Count { get; }
    }

    [Guid("2B0304DB-417B-434c-BFCB-F9EFE0EBDEE8")]
    public interface ICFileInfoCollection1 : System.Collections.Generic.IEnumerator<ICFileInfo>
    {
        ICFileInfo Current { get; }
        bool MoveNext();
        void Reset();
    }

    [Guid("08857D66-7CB7-4b88-8CC1-DF9BEBBC102C")]
    public enum ProgressOp
    {
        E_EXTRACT = 1,
        E_ADD,
        E_DELETE,
        E_LIST
    }

    [Guid("8FB34C99-9005-4107-A5A1-CD412DF85935")]
    [Flags]
    public enum SubDirScanType
    {
        SD_DIRS = 0x1,
        SD_FILES = 0x2,
        SD_RECURSE = 0X4
    }

    [Guid("53AD4296-3AC9-475c-9D42-36D8583580ED")]
    public delegate bool ProgressEvent(Object sender, ProgressEventArgs e);
}
