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
                Assert.Equal(new[] { "FSN_DATA", "REC1" }, root.GetDirectories().Select(d => d.Name).OrderBy(n => n));
                Assert.Equal(new[] { "FSN_DATA", "REC1" }, root.GetDirectories("*").Select(d => d.Name).OrderBy(n => n));
                Assert.Equal(new[] { "FSN_DATA" }, root.GetDirectories("fsn*").Select(d => d.Name));
                Assert.Equal("XSI1.DB", root.GetFile("XSI1.DB").Name);

                var folder = root.GetDirectory("FSN_DATA");
                var file = Assert.Single(new Fat32DirectoryInfo(fs, @"\FSN_DATA").GetFiles());
                Assert.Equal("FAR.DB", file.Name);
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
                long size = image.Stream.Length;
                TestImage.WriteFile(fs, @"\ROOT.TXT", Abc);
                Fat32Directory.CreateDirectory(fs, @"\NEW");
                TestImage.WriteFile(fs, @"\NEW\A.TXT", new byte[70000]);
                TestImage.WriteFile(fs, @"\NEW\A.TXT", Encoding.ASCII.GetBytes("xyzw"));
                Assert.Equal(Abc, TestImage.ReadFile(fs, @"\ROOT.TXT"));
                Assert.Equal("xyzw", Encoding.ASCII.GetString(TestImage.ReadFile(image.Mount(), @"\NEW\A.TXT")));

                Fat32File.SetAttributes(fs, @"\NEW\A.TXT", FileAttributes.Archive | FileAttributes.ReadOnly);
                Assert.Equal(FileAttributes.Archive | FileAttributes.ReadOnly, Fat32File.GetAttributes(image.Mount(), @"\NEW\A.TXT"));

                fs.DeleteFile(@"\NEW\A.TXT");
                Assert.False(Fat32File.Exists(fs, @"\NEW\A.TXT"));
                Assert.False(Fat32File.Exists(image.Mount(), @"\NEW\A.TXT"));
                Assert.Equal(size, new FileInfo(image.Path).Length);
            }
        }
    }
}
