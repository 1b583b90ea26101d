/*
 * Defines the fixed-layout records of the image's header and tables, each with its byte size and a
 * reader, and a writer for the records the tables rewrite. Size, read and write must keep the same
 * fields, order and widths, since callers step through the image by GetStructSize.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ElveRo.QuaroLix
{
    // On-disk records of the file system. Each multi-byte field holds the value as it lies on
    // disk (big-endian); the callers swap it with Utils.Swap_2/Swap_4.

    [ComVisible(false)]
    public struct T_FS_FLASH_HEADER_FORMAT
    {
        public UInt32 Valid1;
        public T_FLASH_DEVICE_INFO DeviceInfo;
        public Byte[] Pattern;

        public static int GetStructSize()
        {
            // Valid1, then the five device info fields of four bytes each, then the pattern.
            return 4 + 5 * 4 + (int)E_MISC.PATTERN_SIZE;
        }

        public static T_FS_FLASH_HEADER_FORMAT FromBinaryReaderBlock(BinaryReader br)
        {
            var header = new T_FS_FLASH_HEADER_FORMAT();
            // Fields are read in their on-disk order, which GetStructSize counts.
            header.Valid1 = br.ReadUInt32();
            header.DeviceInfo.FlashSize = br.ReadUInt32();
            header.DeviceInfo.SectorSize = br.ReadUInt32();
            header.DeviceInfo.NbrOfSectors = br.ReadUInt32();
            header.DeviceInfo.NbrOfBlocks = br.ReadUInt32();
            header.DeviceInfo.BlockSize = br.ReadUInt32();
            header.Pattern = br.ReadBytes((int)E_MISC.PATTERN_SIZE);
            return header;
        }
    }

    [ComVisible(false)]
    public struct T_ENTRY_DEFINITION
    {
        public E_VALIDITY Valid;
        public E_ENTRY_TYPE EntryType;
        public U_LISTLOC ListLoc;
        public U_ADDLOC AddLoc;

        public static int GetStructSize()
        {
            // Two one-byte fields, then two four-byte locations.
            return 2 + 4 + 4;
        }

        public static T_ENTRY_DEFINITION FromBinaryReaderBlock(BinaryReader br)
        {
            var entryDef = new T_ENTRY_DEFINITION();
            entryDef.Valid = (E_VALIDITY)br.ReadByte();
            entryDef.EntryType = (E_ENTRY_TYPE)br.ReadByte();
            entryDef.ListLoc.FileEntryListLoc = br.ReadUInt32();
            entryDef.AddLoc.EOFMarkLoc = br.ReadUInt32();
            return entryDef;
        }
    }

    [ComVisible(false)]
    public struct T_FLASH_FILE_ENTRY
    {
        public E_VALIDITY Valid;
        public E_ENTRY_TYPE EntryType;
        public E_FS_FILE_TYPE FileType;
        public E_FS_ACCESS_TYPE FileAccess;
        public E_FS_GROUP_TYPE FileGroup;
        public Byte[] FileName;
        public UInt32 EntryPos;
        public UInt16 FirstDataBlock;

        public static int GetStructSize()
        {
            // Five one-byte fields, the fixed-length name, the four-byte EntryPos and the two-byte
            // FirstDataBlock.
            return 5 + (int)E_MISC.MAX_FILENAME_LEN + 4 + 2;
        }

        public static T_FLASH_FILE_ENTRY FromBinaryReaderBlock(BinaryReader br)
        {
            var entry = new T_FLASH_FILE_ENTRY();
            entry.Valid = (E_VALIDITY)br.ReadByte();
            entry.EntryType = (E_ENTRY_TYPE)br.ReadByte();
            entry.FileType = (E_FS_FILE_TYPE)br.ReadByte();
            entry.FileAccess = (E_FS_ACCESS_TYPE)br.ReadByte();
            entry.FileGroup = (E_FS_GROUP_TYPE)br.ReadByte();
            // The name is always read at full length, NUL padding included.
            entry.FileName = br.ReadBytes((int)E_MISC.MAX_FILENAME_LEN);
            entry.EntryPos = br.ReadUInt32();
            entry.FirstDataBlock = br.ReadUInt16();
            return entry;
        }

        public static void ToBinaryWriterBlock(BinaryWriter bw, T_FLASH_FILE_ENTRY entry)
        {
            bw.Write((byte)entry.Valid);
            bw.Write((byte)entry.EntryType);
            bw.Write((byte)entry.FileType);
            bw.Write((byte)entry.FileAccess);
            bw.Write((byte)entry.FileGroup);
            // The name is brought to MAX_FILENAME_LEN bytes so each record keeps the size that
            // GetStructSize gives.
            bw.Write(Utils.AdjustArraySize(entry.FileName, (int)E_MISC.MAX_FILENAME_LEN));
            // Written as held, with no swap, so a value read back is written back unchanged.
            bw.Write(entry.EntryPos);
            bw.Write(entry.FirstDataBlock);
        }
    }

    [ComVisible(false)]
    public struct T_EOF_MARK
    {
        public E_VALIDITY Valid;
        public E_ENTRY_TYPE EntryType;
        public UInt32 FileEntry;
        public UInt32 EOFMark;

        public static int GetStructSize()
        {
            // Two one-byte fields, the four-byte entry offset and the four-byte EOF mark.
            return 2 + 4 + 4;
        }

        public static T_EOF_MARK FromBinaryReaderBlock(BinaryReader br)
        {
            var eofMark = new T_EOF_MARK();
            eofMark.Valid = (E_VALIDITY)br.ReadByte();
            eofMark.EntryType = (E_ENTRY_TYPE)br.ReadByte();
            eofMark.FileEntry = br.ReadUInt32();
            eofMark.EOFMark = br.ReadUInt32();
            return eofMark;
        }

        /// <summary>
        /// Writes the same fields in the same order that FromBinaryReaderBlock reads.
        /// </summary>
        public static void ToBinaryWriterBlock(BinaryWriter bw, T_EOF_MARK eofMark)
        {
            bw.Write((byte)eofMark.Valid);
            bw.Write((byte)eofMark.EntryType);
            bw.Write(eofMark.FileEntry);
            bw.Write(eofMark.EOFMark);
        }
    }
}
