using System;
using System.IO;
using pHM.DVBLib.Common;


namespace cymeDex.Fat32
{
    /// <summary>
    /// Represents a static fat32 directory
    /// </summary>
    public static class Fat32Directory
    {

        #region Methods
        /// <summary>
        /// Checks whether the directory exists on file system or not 
        /// </summary>
        /// <param name="fileSystem">File system to be accessed</param>
        /// <param name="path">South bridge formatted path of the directory - backward slashes \ for dir level seperation and ':' for mount name</param>
        /// <returns>Flag indicating whether or not directory is exists on media</returns>
        public static bool Exists(Fat32FileSystem fileSystem, string path)
        {
            // A second character of ':' marks a local Windows path, which is handled by System.IO
            // instead of the FAT volume.
            if (path.Length > 1 && path[1] == ':') //local physical path
                return System.IO.Directory.Exists(path);

            DirectoryEntry directoryEntry = fileSystem.GetDirectoryEntry(path);
            // An existing entry without the directory bit counts as not found.
            return directoryEntry != null && (directoryEntry.DIR_Attr & (byte)FileAttributes.Directory) == (byte)FileAttributes.Directory;
        }

        /// <summary>
        /// Creates a directory on given file system under the specified path
        /// </summary>
        /// <param name="fileSystem">File system</param>
        /// <param name="path">South bridge formatted path of the directory</param>
        /// <returns>Returns instance of Fat32DirectoryInfo reprsenting the newly created directory in file system, is has been created, null otherwise</returns>
        public static Fat32DirectoryInfo CreateDirectory(Fat32FileSystem fileSystem, string path)
        {
            // Local paths return null because there is no FAT entry to describe them.
            if (path.Length > 1 && path[1] == ':') //local physical path
            {
                System.IO.Directory.CreateDirectory(path);
                return null;
            }

            // create directory on free cluster
            UInt32 freeCluster = fileSystem.SetNextFat(0, false).nextCluster;
            // The entry is created before the cluster is cleared, so the directory has a start
            // cluster to open a stream on.
            Fat32File.CreateZero(fileSystem, path, false, FileAttributes.Directory | FileAttributes.Archive, freeCluster);
            Fat32DirectoryInfo dirInfo = new Fat32DirectoryInfo(fileSystem, path);
            dirInfo.Refresh();

            ///// Clean the dir contents per cluster size
            using (Fat32FileStream fileStream = new Fat32FileStream(fileSystem, dirInfo.StartClusterId, FileMode.Open, FileAccess.ReadWrite, false))
            {
                // Assumes 512-byte sectors. Zeroing the whole cluster means leftover data cannot
                // be read as directory entries.
                fileStream.Write(new byte[fileSystem.SectorsPerCluster * 512], 0, (int)fileSystem.SectorsPerCluster * 512);
            }

            // Create "." and "..", attribute is same as directory with no archive flag
            DirectoryEntry parent = fileSystem.GetDirectoryEntry(path);
            Fat32File.CreateZero(fileSystem, Path.Combine(path, "."), false, FileAttributes.Directory, dirInfo.StartClusterId, parent);
            // ".." points to the parent's start cluster, so it must be computed after the new
            // entry exists.
            Fat32File.CreateZero(fileSystem, Path.Combine(path, ".."), false, FileAttributes.Directory, dirInfo.Parent.StartClusterId, parent);
            // Refreshed again so the returned object also sees the "." and ".." entries.
            dirInfo.Refresh();

            return dirInfo;
        }

        #endregion

    }
}
