/*
 * Exercises folder browsing, file writing, stream seeking and resizing, and open-file locking on
 * formatted FAT32 images. Most checks remount the image so they read what was written to disk. One
 * test edits a FAT entry directly in the image stream to check how a chain's end is recognized.
 */
using System.IO;
using System.Linq;
using System.Text;
using cymeDex.Fat32;
using Xunit;

namespace ExPVRDiagnostics.Tests
{
    public class Fat32FolderTests
    {
        private static readonly byte[] Abc = Encoding.ASCII.GetBytes("abc");

        [Fact]
        public void Browse_ListsAndResolvesFilesAndFolders()
        {
            using (var image = new TestImage(true))
            {
                var fs = image.Mount();
                Fat32Directory.CreateDirectory(fs, @"\FSN_DATA");
                Fat32Directory.CreateDirectory(fs, @"\REC1");
                TestImage.WriteFile(fs, @"\XSI1.DB", Abc);
                TestImage.WriteFile(fs, @"\FSN_DATA\FAR.DB", Abc);

                Assert.True(Fat32Directory.Exists(fs, @"\FSN_DATA"));
                var root = fs.GetDirectoryInfo(@"\");
                Assert.Contains("XSI1.DB", root.GetFiles().Select(f => f.Name));
                // Names are sorted because listing order is not asserted; a pattern of "*" returns
                // the same folders as no pattern.
                Assert.Equal(new[] { "FSN_DATA", "REC1" }, root.GetDirectories().Select(d => d.Name).OrderBy(n => n));
                Assert.Equal(new[] { "FSN_DATA", "REC1" }, root.GetDirectories("*").Select(d => d.Name).OrderBy(n => n));
                // "fsn*" matches FSN_DATA regardless of case.
                Assert.Equal(new[] { "FSN_DATA" }, root.GetDirectories("fsn*").Select(d => d.Name));
                Assert.Equal("XSI1.DB", root.GetFile("XSI1.DB").Name);

                var folder = root.GetDirectory("FSN_DATA");
                var file = Assert.Single(new Fat32DirectoryInfo(fs, @"\FSN_DATA").GetFiles());
                Assert.Equal("FAR.DB", file.Name);
                // Parent links are compared by starting cluster: the file's Directory is FSN_DATA,
                // and FSN_DATA's Parent is the root.
                Assert.Equal(folder.StartClusterId, file.Directory.StartClusterId);
                Assert.Equal(root.StartClusterId, folder.Parent.StartClusterId);
            }
        }

        [Fact]
        public void WriteAndRead_CreateOverwriteAttributesAndDelete()
        {
            using (var image = new TestImage(false))
            {
                var fs = image.Mount();
                // The image length is taken before any write so the end of the test can check that
                // writing and deleting never grew the image file.
                long size = image.Stream.Length;
                TestImage.WriteFile(fs, @"\ROOT.TXT", Abc);
                Fat32Directory.CreateDirectory(fs, @"\NEW");
                TestImage.WriteFile(fs, @"\NEW\A.TXT", new byte[70000]);
                // Overwriting the 70000-byte file with four bytes must leave only those four when
                // read back.
                TestImage.WriteFile(fs, @"\NEW\A.TXT", Encoding.ASCII.GetBytes("xyzw"));
                Assert.Equal(Abc, TestImage.ReadFile(fs, @"\ROOT.TXT"));
                Assert.Equal("xyzw", Encoding.ASCII.GetString(TestImage.ReadFile(image.Mount(), @"\NEW\A.TXT")));

                Fat32File.SetAttributes(fs, @"\NEW\A.TXT", FileAttributes.Archive | FileAttributes.ReadOnly);
                // Read through a fresh mount, so the attributes come from the directory entry on
                // disk.
                Assert.Equal(FileAttributes.Archive | FileAttributes.ReadOnly, Fat32File.GetAttributes(image.Mount(), @"\NEW\A.TXT"));

                fs.DeleteFile(@"\NEW\A.TXT");
                Assert.False(Fat32File.Exists(fs, @"\NEW\A.TXT"));
                // The delete must show both in the mount that made it and in a fresh one.
                Assert.False(Fat32File.Exists(image.Mount(), @"\NEW\A.TXT"));
                Assert.Equal(size, new FileInfo(image.Path).Length);
            }
        }
        [Fact]
        public void FileStream_TruncateSeekBackAndSeekFromTheEnd_KeepTheWrittenBytes()
        {
            using (var image = new TestImage(false))
            {
                var fs = image.Mount();
                TestImage.WriteFile(fs, @"\A.TXT", new byte[70000]);
                // Truncate opens the 70000-byte file at length zero, so after ten bytes are
                // written the file holds exactly those ten.
                using (var truncated = Fat32File.Open(fs, @"\A.TXT", FileMode.Truncate))
                    truncated.Write(Encoding.ASCII.GetBytes("0123456789"), 0, 10);
                Assert.Equal("0123456789", Encoding.ASCII.GetString(TestImage.ReadFile(image.Mount(), @"\A.TXT")));

                using (var file = Fat32File.Create(fs, @"\B.TXT"))
                {
                    file.Write(Encoding.ASCII.GetBytes("abcdefgh"), 0, 8);
                    file.Seek(0, SeekOrigin.Begin);
                    // Writing at position 0 overwrites in place: the file becomes XYcdefgh and
                    // stays 8 bytes long.
                    file.Write(Encoding.ASCII.GetBytes("XY"), 0, 2);
                }
                using (var file = Fat32File.OpenRead(image.Mount(), @"\B.TXT"))
                {
                    Assert.Equal(8, file.Length);
                    // Three back from the end of an 8-byte file is position 5, the 'f'.
                    Assert.Equal(5, file.Seek(-3, SeekOrigin.End));
                    Assert.Equal('f', file.ReadByte());
                    Assert.Equal('g', file.ReadByte());
                    Assert.Equal('h', file.ReadByte());
                    // Past the end ReadByte returns -1 rather than throwing.
                    Assert.Equal(-1, file.ReadByte());
                }
            }
        }

        [Fact]
        public void FileStream_ShrinkThenGrow_KeepsTheChainAndTheKeptBytes()
        {
            using (var image = new TestImage(false))
            {
                var fs = image.Mount();
                // Three full 32768-byte clusters of seeded random data.
                var data = new byte[3 * 32768];
                new System.Random(7).NextBytes(data);
                TestImage.WriteFile(fs, @"\C.BIN", data);
                using (var file = Fat32File.Open(fs, @"\C.BIN", FileMode.Open))
                {
                    // 49152 bytes need two clusters, so the third is dropped; growing to 131072
                    // then needs four, and the first 49152 bytes must survive both steps.
                    file.SetLength(32768 + 16384);
                    file.SetLength(4 * 32768);
                }
                var back = TestImage.ReadFile(image.Mount(), @"\C.BIN");
                Assert.Equal(4 * 32768, back.Length);
                Assert.Equal(data.Take(32768 + 16384), back.Take(32768 + 16384));

                // A chain may end with any value from 0x0FFFFFF8 up.
                uint first = ((Fat32FileInfo)fs.GetFileSystemInfo(@"\C.BIN")).StartClusterId;
                uint last = first;
                // Follows the chain from the first cluster to the entry marked last.
                while (!fs.GetFAT(last).isLast)
                    last = fs.GetFAT(last).nextCluster;
                // FAT32 entries are 4 bytes each, so entry n sits 4 * n bytes into the first FAT.
                image.Stream.Position = (long)fs.FatLBA * 512 + 4 * last;
                image.Stream.Write(System.BitConverter.GetBytes(0x0FFFFFF8), 0, 4);
                image.Stream.Flush();
                // Reading back 131072 bytes shows the rewritten marker still ends the chain at the
                // same cluster.
                Assert.Equal(4 * 32768, TestImage.ReadFile(image.Mount(), @"\C.BIN").Length);
            }
        }

        [Fact]
        public void FileStream_Locks_AReaderKeepsTheWritersLock_AndAFailedOpenGivesItsLockBack()
        {
            using (var image = new TestImage(false))
            {
                var fs = image.Mount();
                TestImage.WriteFile(fs, @"\D.TXT", Abc);
                var reader = Fat32File.OpenRead(fs, @"\D.TXT");
                // A writer can open the file while a reader holds it.
                using (var writer = Fat32File.Open(fs, @"\D.TXT", FileMode.Open))
                {
                    reader.Close();
                    // Closing the reader leaves the writer's lock in place, so a second writer is
                    // refused with IOException.
                    Assert.Throws<IOException>(() => Fat32File.Open(fs, @"\D.TXT", FileMode.Open));
                }

                // After this FileNotFoundException the same path must still be free to create and
                // write.
                Assert.Throws<FileNotFoundException>(() => Fat32File.Open(fs, @"\E.TXT", FileMode.Open));
                TestImage.WriteFile(fs, @"\E.TXT", Abc);
                Assert.Equal(Abc, TestImage.ReadFile(fs, @"\E.TXT"));

                // A stream opened on a cluster reads no further than its chain.
                using (var root = new Fat32FileStream(fs, fs.RootDirCluster, FileMode.Open, FileAccess.Read))
                {
                    // Of the 70000 bytes asked for, only the root folder's single 32768-byte
                    // cluster comes back.
                    Assert.Equal(32768, root.Read(new byte[70000], 0, 70000));
                    // At the end of the chain ReadByte throws EndOfStreamException, unlike the
                    // file stream above, which returned -1.
                    Assert.Throws<EndOfStreamException>(() => root.ReadByte());
                }
            }
        }
    }
}
