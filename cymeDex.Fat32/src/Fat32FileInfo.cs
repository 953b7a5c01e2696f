using System;
using System.IO;
using pHM.DVBLib.Common;

namespace cymeDex.Fat32
{
    /// <summary>
    /// Represents a fat32 file object with API for taking action on the file like create, delete, move,
    /// copy, rename etc
    /// </summary>
    /// 
    public class Fat32FileInfo : Fat32FileSystemInfo
    {
        private Fat32DirectoryInfo parentDir;
        private long length;
        private long vFileStartOffset;
        private long vFileEndOffset;


        #region constructor

        /// <summary>
        /// Initialize the Fat32FileInfo object representing a copy of the fat32 file object
        /// </summary>
        /// <param name="fileInfo">The instance of Fat32FileInfo</param>
        public Fat32FileInfo(Fat32FileInfo fileInfo)
            : base(fileInfo)
        {

        }

        /// <summary>
        /// Initialize the Fat32FileInfo object representing the file specified by the path parameter
        /// </summary>
        /// <param name="fileSystem">FAT32 file system object designated the relevant file system</param>
        /// <param name="path">SouthBridge path of the file, backward slash (\) is used to indicate level of hierrachy and colon (:) is used for designating mount drive name. for example (D:\vdr\control.vdr)</param>
        public Fat32FileInfo(Fat32FileSystem fileSystem, string path)
            : base(fileSystem, path)
        {

        }
        #endregion

        #region public property

        /// <summary>
        /// Gets the directory object which contains the current file object
        /// </summary>
        public Fat32DirectoryInfo Directory
        {
            get
            {
                // Cached after the first lookup and never cleared, so a rename or move leaves it
                // stale.
                if (parentDir == null)
                    parentDir = FileSystem.GetDirectoryInfo(DirectoryName);
                return parentDir;
            }
        }

        /// <summary>
        /// Gets the full path of the folder that holds the current file
        /// </summary>
        public String DirectoryName
        {
            get
            {
                return Path.GetDirectoryName(FullName);
            }
        }

        /// <summary>
        /// Gets the size of the file in bytes
        /// </summary>
        public long Length
        {
            get
            {
                return length;
            }
        }

        /// <summary>
        /// Sets the size of the file in bytes
        /// </summary>
        internal void SetFileLength(long value)
        {
            length = value;
        }

        /// <summary>
        /// Checks if the file is a video file or not
        /// </summary>
        public Boolean IsVideo
        {
            get
            {
                // Video files are marked by Archive together with Device, the same bits CreateZero
                // sets on ERTFS.
                return (this.Attributes & FileAttributes.Archive) == FileAttributes.Archive && (this.Attributes & FileAttributes.Device) == FileAttributes.Device;
            }
        }

        public Boolean isExtentFile
        {
            get
            {
                // Extent files are marked by Archive together with Normal.
                return (this.Attributes & FileAttributes.Archive) == FileAttributes.Archive && (this.Attributes & FileAttributes.Normal) == FileAttributes.Normal;
            }
        }

        /// <summary>
        /// Gives the start offset of the file in true media 
        /// </summary>
        public Int64 VFileStartOffset
        {
            get
            {
                return vFileStartOffset;
            }
        }

        /// <summary>
        /// Sets the start offset of the file in true media 
        /// </summary>
        internal void SetVFileStartOffset(long value)
        {
            vFileStartOffset = value;
        }

        /// <summary>
        /// Gives the end offset of the file in true media 
        /// </summary>
        public Int64 VFileEndOffset
        {
            get
            {
                return vFileEndOffset;
            }
        }

        /// <summary>
        /// Sets the end offset of the file in true media 
        /// </summary>
        internal void SetVFileEndOffset(long value)
        {
            vFileEndOffset = value;
        }

        #endregion


        /// <summary>
        /// Internal function to refresh the state of the object
        /// </summary>
        protected override void SubRefresh()
        {
            // With no entry loaded, the previous length and offsets stay as they were.
            if (base.DirectoryEntry != null)
            {
                SetFileLength((Int64)base.DirectoryEntry.DIR_FileSize);
                SetVFileEndOffset(base.DirectoryEntry.VFileEndOffset);
                SetVFileStartOffset(base.DirectoryEntry.VFileStartOffset);
            }
        }

        /// <summary>
        /// Copies the state of the given file system object into the current object
        /// </summary>
        /// <param name="fsInfo">FileSystemInfo object to be copied to current object</param>
        protected override void CopyFrom(Fat32FileSystemInfo fsInfo)
        {
            if (fsInfo != null)
            {
                // Assumes the source is a file object; a directory info here throws an
                // InvalidCastException.
                Fat32FileInfo fileInfo = (Fat32FileInfo)fsInfo;
                SetFileLength(fileInfo.Length);
                SetVFileEndOffset(fileInfo.VFileEndOffset);
                SetVFileStartOffset(fileInfo.VFileStartOffset);
            }
            base.CopyFrom(fsInfo);
        }


        /// <summary>
        /// Opens a view of the file on current media, including all clusters, the mode and access can be specified differently
        /// </summary>
        /// <param name="mode">File open mode</param>
        /// <param name="access">File access mode</param>
        /// <returns>Fat32FileStream object representing the view of the file in current media</returns>
        public Fat32FileStream Open(FileMode mode, FileAccess access)
        {
            return new Fat32FileStream(FileSystem, FullName, mode, access, false);
        }

        /// <summary>
        /// Opens a view of the file on current media, including all clusters in read and write mode
        /// </summary>
        /// <returns>Fat32FileStream object representing the view of the file in current media</returns>
        public Fat32FileStream Create()
        {
            return this.Open(FileMode.Create, FileAccess.ReadWrite);
        }

        internal void UpdateFileLength(long length)
        {
            // Refreshes once before failing, so a file created after this object was built is
            // still found.
            if (!Exists)
            {
                Refresh();
                if (!Exists)
                    throw new FileNotFoundException("File doesnot exists at specified path", sourcePath);
            }
            SetFileLength(length);
            if (IsVideo)
            {
                // Video sizes above 32 bits are split: the number of whole 0xffffffff blocks goes
                // into DIR_CrtDate, and the remainder into DIR_FileSize. For example, 0x100000000
                // stores 1 and 1.
                DirectoryEntry.DIR_CrtDate = (UInt16)(this.Length / 0xffffffff);
                DirectoryEntry.DIR_FileSize = (UInt32)(this.Length % 0xffffffff);            
            }
            else
                DirectoryEntry.DIR_FileSize = (UInt32)this.Length;
            FileSystem.SetDirectoryEntry(this.DirectoryEntry);
        }
    }
}
