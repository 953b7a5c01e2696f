/*
 * Tests video files on the recorder layout. A helper writes a recording: seeded pseudo-random
 * bytes in VIDEO.TS and an extent file built from its start cluster. The tests check read-back and
 * extents under both byte orders, reading a sub-range through a "name:start:end" path, and filling
 * the video area without disturbing a normal file written before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cymeDex.Fat32;
using Xunit;

namespace ExPVRDiagnostics.Tests
{
    /// <summary>
    /// Video files on the recorder layout: video clusters of 64 * 47 sectors (1,540,096 bytes).
    /// </summary>
    public class VideoFileTests
    {
        /// <summary>
        /// 3 * 1,540,096 + 100, so the video fills three video clusters and reaches 100 bytes into
        /// a fourth.
        /// </summary>
        private const int VideoLength = 4620388;

        public static byte[] WriteRecording(Fat32FileSystem fs, string folder)
        {
            var data = new byte[VideoLength];
            // A fixed seed keeps the data the same on every run.
            new Random(3).NextBytes(data);
            Fat32Directory.CreateDirectory(fs, folder);
            using (var video = Fat32File.Open(fs, folder + @"\VIDEO.TS", FileMode.Create, true))
                video.Write(data, 0, data.Length);
            var info = (Fat32FileInfo)fs.GetFileSystemInfo(folder + @"\VIDEO.TS");
            // One range covering the whole video, from byte 0 to VideoLength.
            fs.GenerateExtentFile(info.StartClusterId, folder + @"\VIDEO.EXT", new List<long[]> { new long[] { 0, VideoLength } });
            Fat32File.SetAttributes(fs, folder + @"\VIDEO.EXT", FileAttributes.Archive | FileAttributes.Normal);
            return data;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void VideoFile_WritesReadsBack_AndItsExtentFileGivesItsClusters(bool littleEndian)
        {
            using (var image = new TestImage(true))
            {
                var fs = image.Mount();
                // Set before the recording is written, so writing and reading both use this byte
                // order.
                fs.isLittleEndian = littleEndian;
                var data = WriteRecording(fs, @"\REC1");
                var info = (Fat32FileInfo)fs.GetFileSystemInfo(@"\REC1\VIDEO.TS");
                Assert.True(info.IsVideo);
                Assert.Equal(VideoLength, info.Length);
                Assert.Equal(data, TestImage.ReadFile(fs, @"\REC1\VIDEO.TS"));

                // Four video clusters from the file's first: the closing pair gives the end
                // rounded up to whole video clusters, in sectors, and the LBA after the last.
                long first = fs.GetLBA(info.StartClusterId, true);
                var extents = fs.GetExtents(@"\REC1\VIDEO.TS");
                // The end pair is four clusters of 3008 sectors, 12,032, even though the last
                // cluster is only 100 bytes full.
                Assert.Equal(new[] { 0u, 4u * 3008 }, extents.Select(e => e.FileSector));
                // first + 12,032 is the sector after the last, which holds only if the four
                // clusters are contiguous.
                Assert.Equal(new[] { first, first + 4 * 3008 }, extents.Select(e => (long)e.HardDriveSector));

                fs.isLittleEndian = !littleEndian;
                // Reading the same extents with the other byte order gives a different first
                // sector, so the lookup depends on the flag.
                Assert.NotEqual(first, (long)fs.GetExtents(@"\REC1\VIDEO.TS")[0].HardDriveSector);
            }
        }

        [Fact]
        public void RangePath_ReadsTheVideoFromItsStartOffset()
        {
            using (var image = new TestImage(true))
            {
                var fs = image.Mount();
                var data = WriteRecording(fs, @"\REC1");
                Assert.Equal(VideoLength, ((Fat32FileInfo)fs.GetFileSystemInfo(@"\REC1\VIDEO.TS")).Length);
                // 1,540,100 is 4 bytes past the first video cluster, so the range starts
                // mid-cluster; its length is 3,000,000 - 1,540,100 = 1,459,900.
                using (var range = Fat32File.OpenRead(fs, @"\REC1\VIDEO.TS:1540100:3000000"))
                {
                    Assert.Equal(3000000 - 1540100, range.Length);
                    var head = new byte[1000];
                    Assert.Equal(1000, range.Read(head, 0, 1000));
                    Assert.Equal(data.Skip(1540100).Take(1000), head);
                    // Seeking from End is relative to the range, so the byte read next is
                    // data[2,999,990].
                    Assert.Equal(range.Length - 10, range.Seek(-10, SeekOrigin.End));
                    Assert.Equal(data[3000000 - 10], range.ReadByte());
                }
                // The range stays with its own lookup.
                Assert.Equal(3000000, ((Fat32FileInfo)fs.GetFileSystemInfo(@"\REC1\VIDEO.TS:1540100:3000000")).VFileEndOffset);
                // Opening the plain path afterwards still gives the full length, so the range
                // lookup left the plain entry unchanged.
                using (var whole = Fat32File.OpenRead(fs, @"\REC1\VIDEO.TS"))
                    Assert.Equal(VideoLength, whole.Length);
            }
        }
        [Fact]
        public void VideoArea_FilledToItsLastRun_LeavesTheFileFatAlone()
        {
            // A smaller 100 MiB image, so 63 video clusters reach the end of the video area.
            using (var image = new TestImage(true, size: 100UL * 1024 * 1024))
            {
                var fs = image.Mount();
                // The file area before the video area holds clusters 2 to 64; this file takes 4 to 64.
                var fill = new byte[1990000];
                new Random(4).NextBytes(fill);
                TestImage.WriteFile(fs, @"\FILL.BIN", fill);
                // 63 video clusters take the free run down to four, which is then split.
                var block = new byte[1540096];
                using (var video = Fat32File.Open(fs, @"\VIDEO.TS", FileMode.Create, true))
                    for (int i = 0; i < 63; i++)
                        video.Write(block, 0, block.Length);
                // A fresh mount rereads the FAT from disk, so the normal file must still read back
                // byte for byte after the video writes.
                Assert.Equal(fill, TestImage.ReadFile(image.Mount(), @"\FILL.BIN"));
            }
        }
    }
}
