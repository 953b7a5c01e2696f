/*
 * Tests a sector-aligned raw disk stream over a plain file handle. It checks reads that start and
 * end mid-sector, seeks from the end and past one tebibyte, and writes that mix buffered partial
 * sectors with whole-sector FastWrite calls. Each test builds its own temporary file and deletes
 * it afterwards.
 */
using System.IO;
using cymeDex.Fat32;
using cymeDex.RawDisk;
using Xunit;

namespace ExPVRDiagnostics.Tests
{
    public class RawDiskTests
    {
        [Fact]
        public void RawDiskStream_ReadsAcrossASectorBoundary_AndMountsTheVolume()
        {
            using (var image = new TestImage(false))
            {
                // Writing a file first gives the mount at the end something to find through the
                // raw stream.
                TestImage.WriteFile(image.Mount(), @"\RAW.TXT", new byte[] { 7, 8, 9 });
                var expected = new byte[24];
                // Offset 500 for 24 bytes covers 500 to 523, crossing the 512-byte boundary, so
                // the raw stream must join two sectors; the expected bytes come from the unaligned
                // FileStream over the same image.
                image.Stream.Position = 500;
                image.Stream.Read(expected, 0, 24);

                // FileShare.ReadWrite is required because image.Stream still holds the file open
                // for writing.
                using (var file = new FileStream(image.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var raw = new RawDiskStream(file.SafeFileHandle, FileAccess.Read, 512))
                {
                    var actual = new byte[24];
                    raw.Seek(500, SeekOrigin.Begin);
                    Assert.Equal(24, raw.Read(actual, 0, 24));
                    Assert.Equal(expected, actual);
                    // Position is 500 + 24 = 524, not rounded to a sector edge.
                    Assert.Equal(524, raw.Position);

                    // Mounting over the raw stream drives the FAT32 reader through sector-aligned
                    // reads only.
                    var fs = new Fat32FileSystem(raw);
                    Assert.Equal(new byte[] { 7, 8, 9 }, TestImage.ReadFile(fs, @"\RAW.TXT"));
                }
            }
        }
        [Fact]
        public void RawDiskStream_SeeksBackFromTheEnd_AndPastOneTebibyte()
        {
            string path = Path.GetTempFileName();
            // 700 is 188 bytes into the second sector, so this read is unaligned as well as far
            // out.
            long far = (1L << 40) + 700;
            try
            {
                using (var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // The length ends 4096 bytes past 2^40, so far + 3 lies inside the file.
                    file.SetLength((1L << 40) + 4096);
                    file.Position = far;
                    file.Write(new byte[] { 4, 5, 6 }, 0, 3);
                    // Flush puts the bytes in the file before the raw stream reads through the
                    // same handle.
                    file.Flush();
                    using (var raw = new RawDiskStream(file.SafeFileHandle, FileAccess.Read, 512))
                    {
                        // The assertion requires SeekOrigin.End to resolve against the handle's
                        // file length.
                        Assert.Equal(file.Length - 10, raw.Seek(-10, SeekOrigin.End));
                        var actual = new byte[3];
                        Assert.Equal(far, raw.Seek(far, SeekOrigin.Begin));
                        raw.Read(actual, 0, 3);
                        Assert.Equal(new byte[] { 4, 5, 6 }, actual);
                    }
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RawDiskStream_FastWrite_KeepsBufferedBytes_AndCloseLeavesItsSectors()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, new byte[2048]);
                using (var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // Left outside a using because Close is expected to throw; the enclosing using
                    // still disposes the handle.
                    var raw = new RawDiskStream(file.SafeFileHandle, FileAccess.ReadWrite, 512);
                    raw.Seek(100, SeekOrigin.Begin);
                    raw.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    // With 512-byte sectors the last argument is a sector index, since sector 2
                    // begins at byte 1024, which the check below reads as 9.
                    raw.FastWrite(Filled(9), 0, 512, 2);
                    var back = new byte[3];
                    raw.Seek(100, SeekOrigin.Begin);
                    raw.Read(back, 0, 3);
                    // The three bytes written through the buffer survive a FastWrite to a
                    // different sector.
                    Assert.Equal(new byte[] { 1, 2, 3 }, back);

                    // This overwrites sector 0, the one holding the buffered bytes; disk[100]
                    // later reads 7, so the direct write is what stays on disk.
                    raw.FastWrite(Filled(7), 0, 512, 0);
                    // Close asks the system to reread the disk layout, which a file handle refuses.
                    Assert.ThrowsAny<System.Exception>(() => raw.Close());
                }
                // Read only after the using has released the handle.
                var disk = File.ReadAllBytes(path);
                Assert.Equal(7, disk[100]);
                Assert.Equal(9, disk[1024]);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// One 512-byte sector of a single value, matching the sector size given to the raw stream.
        /// </summary>
        private static byte[] Filled(byte value)
        {
            var sector = new byte[512];
            for (int i = 0; i < sector.Length; i++)
                sector[i] = value;
            return sector;
        }
    }
}
