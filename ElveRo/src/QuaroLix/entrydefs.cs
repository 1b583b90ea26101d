/*
 * Holds the in-memory form of the file entries of the entry definitions table: each CEntryDef
 * pairs a raw T_FLASH_FILE_ENTRY with the image offset it was read from and is written back to,
 * and each CEntryDefsList groups the entries of one table block under that block's offset. Getters
 * turn the raw name and the swapped numeric fields into host values. Rename changes only the held
 * record, which reaches the image when Write is called with a writer on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElveRo.STracer;
using System.Runtime.InteropServices;

namespace ElveRo.QuaroLix
{
    /// <summary>
    /// One file entry of the entry definitions table, at its own offset in the image.
    /// </summary>
    [ComVisible(false)]
    public class CEntryDef
    {
        private readonly uint m_offset;
        /// <summary>
        /// Kept as read, with multi-byte fields in disk order; the getters swap them.
        /// </summary>
        private T_FLASH_FILE_ENTRY m_fileEntry;

        public CEntryDef(uint offset, T_FLASH_FILE_ENTRY fileEntry)
        {
            m_offset = offset;
            m_fileEntry = fileEntry;
        }

        /// <summary>
        /// Creates the end marker of a table: an entry not written.
        /// </summary>
        public static CEntryDef Empty(uint offset)
        {
            // The end marker holds all-ones position and first block, with the not-written
            // validity.
            var fileEntry = new T_FLASH_FILE_ENTRY
                                {
                                    Valid = E_VALIDITY.ENTRY_NOT_WRITTEN,
                                    EntryType = E_ENTRY_TYPE.EMPTY,
                                    EntryPos = UInt32.MaxValue,
                                    FirstDataBlock = UInt16.MaxValue
                                };
            return new CEntryDef(offset, fileEntry);
        }

        /// <summary>
        /// NO_GROUP and DOWNG can never be selected.
        /// </summary>
        public static bool IsValidGroup(E_FS_GROUP_TYPE group)
        {
            // DOWNG is tested as a bit, so any group with that bit set is refused as well as
            // NO_GROUP.
            return (group != E_FS_GROUP_TYPE.NO_GROUP) && ((group & E_FS_GROUP_TYPE.DOWNG) == 0);
        }

        public uint FileEntryOffset
        {
            get { return m_offset; }
        }

        public uint NextFileEntryOffset
        {
            // Entries lie back to back, so the next one starts one record size further on.
            get { return m_offset + (uint)T_FLASH_FILE_ENTRY.GetStructSize(); }
        }

        public E_VALIDITY Valid
        {
            get { return m_fileEntry.Valid; }
            set { m_fileEntry.Valid = value; }
        }

        public E_ENTRY_TYPE EntryType
        {
            get { return m_fileEntry.EntryType; }
        }

        public E_FS_FILE_TYPE FileType
        {
            get { return m_fileEntry.FileType; }
        }

        public E_FS_ACCESS_TYPE FileAccess
        {
            get { return m_fileEntry.FileAccess; }
        }

        public E_FS_GROUP_TYPE FileGroup
        {
            get { return m_fileEntry.FileGroup; }
        }

        public string FileName
        {
            // Unused bytes of the fixed-length name are NUL and are trimmed; a missing name array
            // reads as "".
            get { return System.Text.Encoding.ASCII.GetString(m_fileEntry.FileName ?? new byte[0]).TrimEnd('\0'); }
        }

        public uint EntryPos
        {
            // Swapped from disk order to host order on every read.
            get { return Utils.Swap_4(m_fileEntry.EntryPos); }
        }

        public ushort FirstDataBlock
        {
            get { return Utils.Swap_2(m_fileEntry.FirstDataBlock); }
        }

        public void Rename(string newName, E_FS_ACCESS_TYPE newAccess, E_FS_GROUP_TYPE newGroup)
        {
            // Names are stored upper case, converted to an ASCII array of MAX_FILENAME_LEN.
            m_fileEntry.FileName = Utils.StringToAsciiByteArray(newName.ToUpper(), (int)E_MISC.MAX_FILENAME_LEN);
            m_fileEntry.FileAccess = newAccess;
            m_fileEntry.FileGroup = newGroup;
        }

        public bool Write(BinaryWriter bw)
        {
            try
            {
                // The writer is placed at the entry's own offset, so each entry can be written
                // alone, in any order.
                bw.Seek((int)m_offset, SeekOrigin.Begin);
                T_FLASH_FILE_ENTRY.ToBinaryWriterBlock(bw, m_fileEntry);
            }
            catch (Exception)
            {
                CSTracer.Instance.TraceError(string.Format("CEntryDef:Write error writing entry at {0:X8}\n", m_offset));
                return false;
            }
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0:X8} {1} {2} {3} {4} EP:{5:X8} FB:{6:X4} {7}", m_offset, Valid, EntryType, FileType,
                                 FileName, EntryPos, FirstDataBlock, FileAccess);
        }
    }

    /// <summary>
    /// The entries of one disk block of the entry definitions table.
    /// </summary>
    [ComVisible(false)]
    public class CEntryDefsList
    {
        private readonly uint m_fileEntryListOffset;
        /// <summary>
        /// Filled by the caller; the list is handed out as it is, not copied.
        /// </summary>
        private readonly List<CEntryDef> m_fileEntryList = new List<CEntryDef>();

        public CEntryDefsList(uint offset)
        {
            m_fileEntryListOffset = offset;
        }

        public uint FileEntryListOffset
        {
            get { return m_fileEntryListOffset; }
        }

        public List<CEntryDef> FileEntryList
        {
            get { return m_fileEntryList; }
        }

        public void Dump(TextWriter tw)
        {
            tw.WriteLine(string.Format("\nCEntryDefsList at offset {0:X}", m_fileEntryListOffset));
            // Only valid entries are dumped.
            foreach (CEntryDef entryDef in m_fileEntryList)
                if (entryDef.Valid == E_VALIDITY.ENTRY_VALID)
                    tw.WriteLine("Entry " + entryDef.ToString());
        }
    }
}
