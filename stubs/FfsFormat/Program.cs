// Stand-in for the device, which formats its SD card: writes a blank .ffs image for a block size
// and a block count. Block 0 holds the header, the entry definitions and the tag; blocks 1, 2
// and 3 hold the busy list, the file entries and the EOF marks. Numbers are stored big-endian.
using System;
using System.IO;
using System.Text;

namespace FfsFormat
{
    public static class Program
    {
        const ushort LAST = 0x3FFF, FREE = 0x7FFF;
        const int RESERVED_BLOCKS = 4;

        public static int Main(string[] args)
        {
            uint blockSize, blockCount;
            if (args.Length != 3 || !uint.TryParse(args[1], out blockSize) || !uint.TryParse(args[2], out blockCount))
            {
                Console.Error.WriteLine("usage: FfsFormat IMAGE.ffs BLOCKSIZE BLOCKCOUNT");
                return 2;
            }
            try
            {
                Format(args[0], blockSize, blockCount);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }

        public static void Format(string path, uint blockSize, uint blockCount)
        {
            // Header (88 bytes), two entry definitions (10 bytes each) and the tag fill block 0;
            // the busy list (2 bytes a block) fills block 1.
            if (blockSize < 112 || blockCount <= RESERVED_BLOCKS || blockCount * 2 > blockSize || blockCount >= LAST)
                throw new ArgumentException("The block size must be at least 112 and twice the block count, which must be over 4");

            var image = new byte[blockSize * blockCount];
            for (int i = 0; i < image.Length; i++)
                image[i] = 0xFF;
            using (var bw = new BinaryWriter(new MemoryStream(image)))
            {
                Put(bw, 0xBB3333BB);
                Put(bw, blockSize * blockCount);    // flash size
                Put(bw, blockSize);                 // sector size
                Put(bw, blockCount);                // sectors
                Put(bw, blockCount);
                Put(bw, blockSize);
                bw.Write(Encoding.ASCII.GetBytes("Blank SD card file system".PadRight(64)));

                bw.Write((byte)0x01);               // valid
                bw.Write((byte)0x02);               // busy list
                Put(bw, blockSize);
                Put(bw, 0xFFFFFFFF);
                bw.Write((byte)0x01);               // valid
                bw.Write((byte)0x01);               // file names and EOF marks
                Put(bw, 2 * blockSize);
                Put(bw, 3 * blockSize);

                bw.Seek((int)blockSize - 4, SeekOrigin.Begin);
                Put(bw, 0x33BBBB33);

                for (uint block = 0; block < blockCount; block++)
                {
                    ushort status = block < RESERVED_BLOCKS ? LAST : FREE;
                    bw.Write((byte)(status >> 8));
                    bw.Write((byte)status);
                }
            }
            File.WriteAllBytes(path, image);
        }

        static void Put(BinaryWriter bw, uint value)
        {
            bw.Write((byte)(value >> 24));
            bw.Write((byte)(value >> 16));
            bw.Write((byte)(value >> 8));
            bw.Write((byte)value);
        }
    }
}
