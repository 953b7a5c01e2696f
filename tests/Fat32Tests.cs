/*
 * Checks the formatter's output in four tests. A formatted image mounts again with the expected
 * video area, and a whole-disk format writes an MBR with the volume at sector 63. A configured
 * video location override moves the video area, and a full format sizes its stream and writes the
 * volume label entry. Written files are read back through fresh mounts.
 */
using System.IO;
using System.Linq;
using System.Text;
using cymeDex.Fat32;
using ExPVR.Config;
using Xunit;

namespace ExPVRDiagnostics.Tests
{
    public class Fat32Tests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FormattedImage_MountsAgain_AndReadsBackAWrittenFile(bool ertfs)
        {
            using (var image = new TestImage(ertfs))
            {
                var fs = image.Mount();
                Assert.Equal(ertfs, fs.IsERTFS);
                // The video FAT, a video cluster area after the ordinary clusters and a nonzero
                // video cluster count all exist exactly when the image was formatted as ERTFS.
                Assert.Equal(ertfs, fs.VideoFatSize > 0 && fs.VideoClusterBeginLBA > fs.ClusterBeginLBA && fs.TotalVideoClusters > 0);
                // 40003 bytes span two 32768-byte clusters, so a cluster chain has to be written
                // and followed.
                var data = Encoding.ASCII.GetBytes(new string('x', 40000) + "end");
                TestImage.WriteFile(fs, @"\HELLO.TXT", data);

                var again = image.Mount();
                Assert.Equal(data, TestImage.ReadFile(again, @"\HELLO.TXT"));
            }
        }

        [Fact]
        public void WholeDiskFormat_WritesPartitionTable_AndVolumeAtSector63()
        {
            using (var image = new TestImage(false, isPartition: false))
            {
                var mbr = new byte[512];
                image.Stream.Position = 0;
                image.Stream.Read(mbr, 0, 512);
                // The first partition entry starts at 0x1BE, with its start LBA at offset 8 and
                // its type byte at offset 4; the boot signature fills the sector's last two bytes.
                Assert.Equal(63u, System.BitConverter.ToUInt32(mbr, 0x1BE + 8));
                Assert.Equal(0x0C, mbr[0x1BE + 4]);
                Assert.Equal(0xAA55, System.BitConverter.ToUInt16(mbr, 510));

                // Mount(63) reads the volume from sector 63 instead of sector 0.
                var fs = image.Mount(63);
                Assert.Equal("FAT32", fs.BootSector.BS_FilSysType);
                TestImage.WriteFile(fs, @"\A.BIN", new byte[] { 1, 2, 3 });
                Assert.Equal(new byte[] { 1, 2, 3 }, TestImage.ReadFile(image.Mount(63), @"\A.BIN"));
            }
        }

        [Fact]
        public void VideoLocationOverride_MovesTheVideoArea()
        {
            using (var image = new TestImage(true))
            {
                var computed = image.Mount();
                // The override names this volume by its first cluster sector and total sector
                // count, both read from a mount made without it.
                var ovr = new VLocationOverride
                {
                    FileStartCluster = computed.ClusterBeginLBA,
                    SectorCount = computed.BootSector.BPB_TotSec32,
                    OverrideVideoStartCluster = computed.VideoClusterBeginLBA + 3008
                };
                // VideoLocOverrides is a static list, so the override is removed in finally to
                // keep it from reaching other tests.
                ConfigLoader.VideoLocOverrides.Add(ovr);
                try
                {
                    var moved = image.Mount();
                    Assert.Equal(computed.VideoClusterBeginLBA + 3008, moved.VideoClusterBeginLBA);
                    // Starting the video area later leaves fewer video clusters.
                    Assert.True(moved.TotalVideoClusters < computed.TotalVideoClusters);
                }
                finally
                {
                    ConfigLoader.VideoLocOverrides.Remove(ovr);
                }
            }
        }
        [Fact]
        public void FullFormat_SizesTheStreamToTheVolume_AndTheLabelEntryKeepsItsLayout()
        {
            string path = Path.GetTempFileName();
            try
            {
                using (var stream = new FileStream(path, FileMode.Create))
                {
                    var fs = new Fat32Formatter(stream, false, true, true).Format(TestImage.DefaultSize, "SHORT");
                    // The stream grows to exactly the volume size, total sectors times 512.
                    Assert.Equal((long)fs.BootSector.BPB_TotSec32 * 512, stream.Length);
                    var label = new byte[32];
                    // The volume label is the first entry of the root folder.
                    stream.Position = fs.GetLBA(fs.RootDirCluster) * 512;
                    stream.Read(label, 0, 32);
                    // The 11-byte name field is padded with spaces, and attribute byte 8 at offset
                    // 11 marks a volume label entry.
                    Assert.Equal("SHORT      ", Encoding.ASCII.GetString(label, 0, 11));
                    Assert.Equal(8, label[11]);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
