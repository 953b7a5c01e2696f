/*
 * Creates a temporary image file, grows it to the requested size and formats it as FAT32, in
 * either the recorder layout or the standard one. It mounts file systems over its single
 * FileStream and gives helpers that write a whole file and read one back. Dispose closes the
 * stream and then deletes the file.
 */
using System;
using System.IO;
using cymeDex.Fat32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExPVRDiagnostics.Tests
{
    /// <summary>
    /// A sparse image file formatted by Fat32Formatter, deleted on Dispose.
    /// </summary>
    public sealed class TestImage : IDisposable
    {
        public const ulong DefaultSize = 200UL * 1024 * 1024;
        /// <summary>
        /// A random name in the temp folder; the file itself is only created by the constructor's
        /// FileMode.Create.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
        public readonly FileStream Stream;

        /// <param name="ertfs">The recorder layout, with OEM name "MSDOS5.0".</param>
        public TestImage(bool ertfs, bool isPartition = true, ulong size = DefaultSize)
        {
            Stream = new FileStream(Path, FileMode.Create);
            // The file is sized before Format runs, and the same size is passed to Format.
            Stream.SetLength((long)size);
            if (ertfs)
                new Fat32Formatter(Stream, true, isPartition).Format(size, "TESTVOLUME ", "MSDOS5.0");
            else
                new Fat32Formatter(Stream, false, isPartition).Format(size, "TESTVOLUME ");
        }

        /// <summary>
        /// Each call builds a new Fat32FileSystem over the shared stream, so a later mount rereads
        /// what earlier ones wrote.
        /// </summary>
        public Fat32FileSystem Mount(ulong partitionStartLBA = 0)
        {
            return new Fat32FileSystem(Stream, partitionStartLBA);
        }

        public static void WriteFile(Fat32FileSystem fs, string path, byte[] data)
        {
            using (Fat32FileStream file = Fat32File.Create(fs, path))
                file.Write(data, 0, data.Length);
        }

        public static byte[] ReadFile(Fat32FileSystem fs, string path)
        {
            using (Fat32FileStream file = Fat32File.OpenRead(fs, path))
            {
                byte[] data = new byte[file.Length];
                // The whole file must come back from a single Read call, or the assertion fails.
                Assert.Equal(data.Length, file.Read(data, 0, data.Length));
                return data;
            }
        }

        public void Dispose()
        {
            // Closed first so the file is no longer held open when it is deleted.
            Stream.Dispose();
            File.Delete(Path);
        }
    }
}
