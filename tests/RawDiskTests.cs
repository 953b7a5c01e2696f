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
                TestImage.WriteFile(image.Mount(), @"\RAW.TXT", new byte[] { 7, 8, 9 });
                var expected = new byte[24];
                image.Stream.Position = 500;
                image.Stream.Read(expected, 0, 24);

                using (var file = new FileStream(image.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var raw = new RawDiskStream(file.SafeFileHandle, FileAccess.Read, 512))
                {
                    var actual = new byte[24];
                    raw.Seek(500, SeekOrigin.Begin);
                    Assert.Equal(24, raw.Read(actual, 0, 24));
                    Assert.Equal(expected, actual);
                    Assert.Equal(524, raw.Position);

                    var fs = new Fat32FileSystem(raw);
                    Assert.Equal(new byte[] { 7, 8, 9 }, TestImage.ReadFile(fs, @"\RAW.TXT"));
                }
            }
        }
    }
}
