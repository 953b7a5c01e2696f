/*
 * Builds an ERTFS image with root files, an FSN_DATA folder and one recording folder, then
 * remounts it and reads it the way the dump does. The test lists folders, reads a raw directory
 * cluster and locates the video file's first sector. It then pulls the reserved area, the FAT and
 * the video FAT as raw sectors.
 */
using System.IO;
using System.Linq;
using System.Text;
using cymeDex.Fat32;
using Xunit;

namespace ExPVRDiagnostics.Tests
{
    /// <summary>
    /// The library calls that DiagnosticsForm's dump makes, on a partition image laid out like a
    /// recorder's disk.
    /// </summary>
    public class DumpReadingTests
    {
        [Fact]
        public void Dump_ReadsRootFsnDataRecordingsAndFatAreas()
        {
            using (var image = new TestImage(true))
            {
                var fs = image.Mount();
                TestImage.WriteFile(fs, @"\XSI1.DB", Encoding.ASCII.GetBytes("xsi"));
                Fat32Directory.CreateDirectory(fs, @"\FSN_DATA");
                TestImage.WriteFile(fs, @"\FSN_DATA\FAR.DB", Encoding.ASCII.GetBytes("far"));
                VideoFileTests.WriteRecording(fs, @"\REC1");
                TestImage.WriteFile(fs, @"\REC1\META.XML", Encoding.ASCII.GetBytes("<meta/>"));

                // A fresh mount reads everything back from the image rather than from state the
                // writing mount kept.
                var dump = image.Mount();
                var root = new Fat32DirectoryInfo(dump, "\\");
                Assert.Contains("XSI1.DB", root.GetFiles().Select(f => f.Name));
                Assert.True(Fat32Directory.Exists(dump, "\\FSN_DATA"));
                Assert.Equal(new[] { "FAR.DB" }, new Fat32DirectoryInfo(dump, "\\FSN_DATA").GetFiles().Select(f => f.Name));

                var recording = root.GetDirectories().Single(d => d.Name == "REC1");
                var entries = new byte[32768];
                // One cluster is read starting at the folder's first cluster; the value returned
                // is a byte count, 32768, not a cluster count.
                Assert.Equal(32768, dump.GetClusters(entries, 0, 1, recording.StartClusterId, false, 0uL));
                var files = recording.GetFiles();
                var video = files.Single(f => f.IsVideo);
                // The video file is picked out by IsVideo; the other two are ordinary files,
                // sorted so the comparison does not depend on listing order.
                Assert.Equal(new[] { "META.XML", "VIDEO.EXT" }, files.Where(f => !f.IsVideo).Select(f => f.Name).OrderBy(n => n));
                // The video file's first extent must begin at the sector GetLBA gives for its
                // first cluster with the video flag set.
                Assert.Equal(dump.GetLBA(video.StartClusterId, true, 0uL), (long)dump.GetExtents(video.FullName)[0].HardDriveSector);

                var reserved = new byte[dump.BootSector.BPB_RsvdSecCnt * 512];
                // Sector counts become byte counts at 512 bytes each; the reserved area starts at
                // sector 0 of this partition image.
                Assert.Equal(reserved.Length, dump.GetSectors(reserved, 0, dump.BootSector.BPB_RsvdSecCnt, 0u));
                var fat = new byte[dump.FatSize * 512];
                Assert.Equal(fat.Length, dump.GetSectors(fat, 0, (int)dump.FatSize, (uint)dump.FatLBA));
                var videoFat = new byte[dump.VideoFatSize * 512];
                Assert.Equal(videoFat.Length, dump.GetSectors(videoFat, 0, (int)dump.VideoFatSize, (uint)dump.VideoFatLBA));
            }
        }
    }
}
