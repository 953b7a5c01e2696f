using System;
using System.IO;
using System.Linq;

namespace cymeDex.Fat32
{
    /// <summary>
    /// Represents a fat32 directory object with API for taking action on the dir like create, delete, move,
    /// copy, rename etc and ability to enumerate dir specific entries in dir
    /// </summary>
    public class Fat32DirectoryInfo : Fat32FileSystemInfo
    {
        #region private member
        /// <summary>
        /// Never assigned in this class, so Entries returns null unless something else fills it.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, DirectoryEntry> entries;
        #endregion


        /// <summary>
        /// Initialize the Fat32DirectoryInfo object representing the directory specified by the path parameter
        /// </summary>
        /// <param name="fileSystem">FAT32 file system object designated the relevant file system</param>
        /// <param name="path">SouthBridge path of the directory, backward slash (\) is used to indicate level of hierrachy and colon (:) is used for designating mount drive name. for example (D:\vdr\control) n</param>
        public Fat32DirectoryInfo(Fat32FileSystem fileSystem, string path) :
            base(fileSystem, path)
        {

        }

        #region properties

        /// <summary>
        /// Gets the directory object corresponding to the parent directory of current directory
        /// </summary>
        public Fat32DirectoryInfo Parent
        {
            get
            {
                // The root has no parent; only the exact string "/" is treated as the root.
                if (FullName == "/")
                    return null;
                // Path.GetDirectoryName works on the path text alone, without reading the disk.
                return FileSystem.GetDirectoryInfo(Path.GetDirectoryName(this.FullName));
            }
        }

        /// <summary>
        /// Gets the root directory instance as a Fat32DirectoryInfo object
        /// </summary>
        public Fat32DirectoryInfo Root
        {
            get
            {
                return new Fat32DirectoryInfo(FileSystem, "/");
            }
        }

        /// <summary>
        /// Gets a dictionary containing all file system entries
        /// </summary>
        public System.Collections.Generic.Dictionary<string, DirectoryEntry> Entries
        {
            get
            {
                return entries;
            }
        }
        #endregion


        #region public functions
        /// <summary>
        /// Copies the state of the given file system object into the current object
        /// </summary>
        /// <param name="fsInfo">FileSystemInfo object to be copied to current object</param>
        protected override void CopyFrom(Fat32FileSystemInfo fsInfo)
        {
            base.CopyFrom(fsInfo);
        }


        /// <summary>
        /// Gets the set of fat32 directory objects representing the children directories in this dir 
        /// that matches the given search pattern using DOS filename matching
        /// </summary>
        /// <param name="searchPattern">DOS search pattern for the name</param>
        /// <returns>Array of Fat32DirectoryInfo representing children dir entries</returns>
        public Fat32DirectoryInfo[] GetDirectories(string searchPattern)
        {
            Fat32FileSystemInfo[] infos = FileSystem.getChildEntries(StartClusterId, FullName, false).Values.Where(fsInfo => (fsInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory && SouthBridgeUtil.DosFileNameMatch(fsInfo.Name, searchPattern)).ToArray();

            return Array.ConvertAll(infos, fsInfo => (Fat32DirectoryInfo)fsInfo);
        }

        /// <summary>
        /// Directories keep no size or offsets, so there is nothing extra to load beyond the base
        /// state.
        /// </summary>
        protected override void SubRefresh()
        {
            // nothing to do
        }

        /// <summary>
        /// Gets the set of fat32 directory objects representing the children directories in this dir
        /// </summary>
        public Fat32DirectoryInfo[] GetDirectories()
        {
            Fat32FileSystemInfo[] infos = FileSystem.getChildEntries(StartClusterId, FullName, false).Values.Where(fsInfo => (fsInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory).ToArray();

            return Array.ConvertAll(infos, fsInfo => (Fat32DirectoryInfo)fsInfo);
        }

        /// <summary>
        /// Gets a fat32 directory that matches the specified exact name 
        /// </summary>
        public Fat32DirectoryInfo GetDirectory(string name)
        {
            // Exact, case-sensitive match. The cast throws if the name belongs to a file.
            return (Fat32DirectoryInfo)FileSystem.getChildEntries(StartClusterId, FullName, false).Values.FirstOrDefault(fsInfo => fsInfo.Name == name);
        }

        /// <summary>
        /// Gets a fat32 file that matches the specified exact name 
        /// </summary>
        public Fat32FileInfo GetFile(string name)
        {
            // The cast throws if the name belongs to a directory; returns null when nothing
            // matches.
            return (Fat32FileInfo)FileSystem.getChildEntries(StartClusterId, FullName, false).Values.FirstOrDefault(fsInfo => fsInfo.Name == name);
        }

        /// <summary>
        /// Gets the set of fat32 file objects representing the children files in this dir 
        /// </summary>
        /// <returns>Array of Fat32FileInfo object representing the children files in this dir</returns>
        public Fat32FileInfo[] GetFiles()
        {
            // Refreshing here ensures StartClusterId is loaded before the children are listed.
            if (!Exists)
                Refresh();

            Fat32FileSystemInfo[] infos = FileSystem.getChildEntries(StartClusterId, FullName, false).Values.Where(fsInfo => 0 == (fsInfo.Attributes & FileAttributes.Directory)).ToArray();

            return Array.ConvertAll(infos, fsInfo => (Fat32FileInfo)fsInfo);
        }

        /// <summary>
        /// Gets all the file system object(file or dir) in th current dir
        /// </summary>
        /// <returns>Array of all file system object as an array of Fat32FileSystemInfo object</returns>
        public Fat32FileSystemInfo[] GetFileSystemInfos()
        {
            // Each call rereads the directory from disk, with no caching.
            return FileSystem.getChildEntries(StartClusterId, FullName, false).Values.ToArray();
        }

        /// <summary>
        /// Gets file system object (file or dir) which has the exact name as specified
        /// </summary>
        public Fat32FileSystemInfo GetFileSystemInfo(string name)
        {
            return FileSystem.getChildEntries(StartClusterId, FullName, false).Values.FirstOrDefault(fsInfo => fsInfo.Name == name);
        }
        #endregion
    }
}
