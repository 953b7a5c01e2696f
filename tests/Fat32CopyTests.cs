/*
 * Copies files and folder trees between two FAT32 images and local folders. The first test uses
 * the synchronous Fat32File.Copy overloads; the rest use AsyncFileCopier, whose StartCopy runs in
 * the background and signals CopyComplete, or blocks when passed true. The later tests stop copies
 * through Cancel and through a progress callback, then check what is left on the destination.
 * Destination images are remounted before checking, so the assertions see what reached the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using cymeDex.Fat32;
using Xunit;

namespace ExPVRDiagnostics.Tests
{
    /// <summary>
    /// A relative folder named C: stands for a local Windows drive: the code tells a local path by
    /// its drive letter.
    /// </summary>
    public class Fat32CopyTests
    {
        /// <summary>
        /// At 100000 bytes the file spans four 32768-byte clusters; the fixed seed in the static
        /// constructor gives it the same content on every run.
        /// </summary>
        private static readonly byte[] Big = new byte[100000];
        private static readonly byte[] Two = Encoding.ASCII.GetBytes("two");

        static Fat32CopyTests()
        {
            new Random(5).NextBytes(Big);
        }

        /// <summary>
        /// Leaves \DATA\ONE.BIN and \DATA\SUB\TWO.BIN on the source, so copies cover a nested
        /// folder as well as one large and one tiny file.
        /// </summary>
        private static Fat32FileSystem SourceWithTree(TestImage image)
        {
            var fs = image.Mount();
            Fat32Directory.CreateDirectory(fs, @"\DATA");
            Fat32Directory.CreateDirectory(fs, @"\DATA\SUB");
            TestImage.WriteFile(fs, @"\DATA\ONE.BIN", Big);
            TestImage.WriteFile(fs, @"\DATA\SUB\TWO.BIN", Two);
            return fs;
        }

        private static string LocalFolder()
        {
            // Path.GetRandomFileName gives a fresh name on each call, so tests do not share a
            // folder.
            return "C:/" + Path.GetRandomFileName();
        }

        [Fact]
        public void Copy_WithinAVolume_ToALocalFolder_AndBetweenVolumes()
        {
            using (var a = new TestImage(false))
            using (var b = new TestImage(true))
            {
                var src = SourceWithTree(a);
                var dst = b.Mount();
                string local = LocalFolder();
                Directory.CreateDirectory(local);
                try
                {
                    // The three overloads in turn: within one volume, from a volume to a local
                    // path, and from the source to another volume, which takes both file systems.
                    Fat32File.Copy(src, @"\DATA\ONE.BIN", @"\ONE.BIN", true);
                    Fat32File.Copy(src, @"\DATA\ONE.BIN", local + "/ONE.BIN", true);
                    Fat32File.Copy(src, dst, @"\DATA\ONE.BIN", @"\ONE.BIN", true);

                    Assert.Equal(Big, TestImage.ReadFile(src, @"\ONE.BIN"));
                    Assert.Equal(Big, File.ReadAllBytes(local + "/ONE.BIN"));
                    // b is mounted again so the copy is read from the image.
                    Assert.Equal(Big, TestImage.ReadFile(b.Mount(), @"\ONE.BIN"));
                }
                finally
                {
                    Directory.Delete(local, true);
                }
            }
        }

        [Fact]
        public void AsyncCopier_CopiesAFolderTreeAndAFileBetweenVolumes_WithProgressAndTotals()
        {
            using (var a = new TestImage(false))
            using (var b = new TestImage(false))
            {
                var src = SourceWithTree(a);
                TestImage.WriteFile(src, @"\ROOT.TXT", Two);
                var copier = new AsyncFileCopier(src, new List<string> { @"\DATA", @"\ROOT.TXT" }, new List<string> { @"\COPY", @"\R.TXT" }, true, b.Mount());
                int progress = 0;
                var done = new ManualResetEvent(false);
                copier.CopyProgress += (s, e) => progress++;
                copier.CopyComplete += (s, e) => done.Set();
                // Totals are known before StartCopy. ONE.BIN, SUB\TWO.BIN and ROOT.TXT make 3
                // files and 100000 + 3 + 3 = 100006 bytes.
                Assert.Equal(3, copier.TotalFiles);
                Assert.Equal((ulong)(Big.Length + 2 * Two.Length), copier.TotalBytes);

                copier.StartCopy();
                // StartCopy returns at once, so the test waits on CopyComplete for up to 30
                // seconds.
                Assert.True(done.WaitOne(30000));
                Assert.Equal(3, copier.TotalFilesCopied);
                Assert.Equal(copier.TotalBytes, copier.TotalBytesCopied);
                // This copy raises one progress event per file, three in all.
                Assert.Equal(3, progress);
                var dst = b.Mount();
                Assert.Equal(Big, TestImage.ReadFile(dst, @"\COPY\ONE.BIN"));
                Assert.Equal(Two, TestImage.ReadFile(dst, @"\COPY\SUB\TWO.BIN"));
                Assert.Equal(Two, TestImage.ReadFile(dst, @"\R.TXT"));
            }
        }

        [Fact]
        public void AsyncCopier_WithoutADestinationVolume_CopiesAFolderToALocalFolderAndWithinTheVolume()
        {
            using (var a = new TestImage(false))
            {
                var src = SourceWithTree(a);
                string local = LocalFolder();
                try
                {
                    // StartCopy(true) returns only once the copy is done, so the results can be
                    // checked right away; the first copy lands in the local folder and the second
                    // inside the source volume.
                    new AsyncFileCopier(src, new List<string> { @"\DATA" }, new List<string> { local }, true).StartCopy(true);
                    new AsyncFileCopier(src, new List<string> { @"\DATA" }, new List<string> { @"\DATA2" }, true).StartCopy(true);

                    Assert.Equal(Big, File.ReadAllBytes(local + "/ONE.BIN"));
                    Assert.Equal(Two, File.ReadAllBytes(local + "/SUB/TWO.BIN"));
                    Assert.Equal(Big, TestImage.ReadFile(src, @"\DATA2\ONE.BIN"));
                    Assert.Equal(Two, TestImage.ReadFile(src, @"\DATA2\SUB\TWO.BIN"));
                }
                finally
                {
                    if (Directory.Exists(local))
                        Directory.Delete(local, true);
                }
            }
        }

        [Fact]
        public void AsyncCopier_Cancel_StopsARunningCopy()
        {
            using (var a = new TestImage(false))
            using (var b = new TestImage(false))
            {
                var src = a.Mount();
                // A single 30000000-byte file, so the last assertion can show that fewer bytes
                // than that were copied once Cancel returned.
                TestImage.WriteFile(src, @"\BIG.BIN", new byte[30000000]);
                var copier = new AsyncFileCopier(src, new List<string> { @"\BIG.BIN" }, new List<string> { @"\BIG.BIN" }, true, b.Mount());
                var progressed = new ManualResetEvent(false);
                var release = new ManualResetEvent(false);
                // On its first event the handler blocks the copy thread until release is set.
                copier.CopyProgress += (s, e) => { progressed.Set(); release.WaitOne(); };
                copier.StartCopy();
                Assert.True(progressed.WaitOne(30000));
                // The first block's progress handler is held until Cancel has set its flag.
                ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(300); release.Set(); });
                // Cancel(true) is called while the copy thread is held; the total is read only
                // after Cancel has returned.
                copier.Cancel(true);
                Assert.True(copier.TotalBytesCopied < copier.TotalBytes);
            }
        }
        [Fact]
        public void Cancel_FromTheProgressHandler_CutsTheFileBack_AndStartsNoFurtherFile()
        {
            using (var a = new TestImage(false))
            using (var b = new TestImage(false))
            {
                var src = a.Mount();
                var data = new byte[12000000];
                new Random(9).NextBytes(data);
                TestImage.WriteFile(src, @"\BIG.BIN", data);
                TestImage.WriteFile(src, @"\TWO.BIN", Two);
                var dst = b.Mount();
                // The callback receives the bytes copied and the total length; returning true
                // stops the copy, and the destination keeps the bytes already written.
                Fat32File.Copy(src, dst, @"\BIG.BIN", @"\CUT.BIN", true, (copied, length) => true);
                var cut = TestImage.ReadFile(b.Mount(), @"\CUT.BIN");
                // The cut file must equal the start of the source byte for byte.
                Assert.Equal(10780672, cut.Length);
                Assert.Equal(data.Take(cut.Length), cut);

                var copier = new AsyncFileCopier(src, new List<string> { @"\BIG.BIN", @"\TWO.BIN" }, new List<string> { @"\BIG.BIN", @"\TWO.BIN" }, true, dst);
                var done = new ManualResetEvent(false);
                // Cancelling from the first progress event still counts BIG.BIN as copied, but no
                // further file is started, so \TWO.BIN is never created.
                copier.CopyProgress += (s, e) => copier.Cancel(true);
                copier.CopyComplete += (s, e) => done.Set();
                copier.StartCopy();
                Assert.True(done.WaitOne(30000));
                Assert.Equal(1, copier.TotalFilesCopied);
                Assert.False(Fat32File.Exists(b.Mount(), @"\TWO.BIN"));

                var blocking = new AsyncFileCopier(src, new List<string> { @"\TWO.BIN" }, new List<string> { @"\TWO.BIN" }, true, dst);
                // Cancel after a blocking copy has finished changes nothing: \TWO.BIN keeps its
                // full content.
                blocking.StartCopy(true);
                blocking.Cancel(true);
                Assert.Equal(Two, TestImage.ReadFile(b.Mount(), @"\TWO.BIN"));
            }
        }
    }
}
