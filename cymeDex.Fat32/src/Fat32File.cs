using System;
using System.IO;
using System.Linq;
using pHM.DVBLib.Common;

namespace cymeDex.Fat32
{
    /// <summary>
    /// Represents a static fat32 file
    /// </summary>
    public static class Fat32File
    {
        #region Public delegates

        /// <summary>
        /// To be used by caller for getting progress reports
        /// </summary>
        /// <returns>To indicate whethehr to cancel or not</returns>
        public delegate bool CopyProgressDelegate(UInt64 bytesRead, UInt64 length);

        #endregion

        #region Public methods
        /// <summary>
        /// Creates a file on file system under the specified path, returns a newly created stream
        /// </summary>
        /// <param name="fileSystem">File system</param>
        /// <param name="path">South bridge formatted path of the file</param>
        /// <returns>Returns newly opened file stream object</returns>
        public static Fat32FileStream Create(Fat32FileSystem fileSystem, string path)
        {
            return new Fat32FileStream(fileSystem, path, FileMode.Create, FileAccess.ReadWrite, false);
        }

        /// <summary>
        /// Creates an empty file entry on file system under the specified path
        /// </summary>
        /// <param name="fileSystem">File system</param>
        /// <param name="path">South bridge formatted path of the file</param>
        /// <param name="isVideo">Flag indicating whether file is video or not</param>
        public static void CreateZero(Fat32FileSystem fileSystem, string path, bool isVideo = false,
            FileAttributes attributes = FileAttributes.Archive, uint startCluster = 0, DirectoryEntry parentDir = null)
        {
            // If no parent is passed, it is found by path; CreateDirectory passes it in because
            // "." and ".." sit under the new directory.
            if (parentDir == null)
                parentDir = fileSystem.GetDirectoryEntry(Path.GetDirectoryName(path));

            DirectoryEntry dirEntry = new DirectoryEntry();
            dirEntry.DIR_FstClusHI = 0;
            dirEntry.DIR_FstClusLO = 0;
            dirEntry.DIR_Name = Path.GetFileNameWithoutExtension(path);
            dirEntry.DIR_Ext = Path.GetExtension(path).Replace(".", string.Empty);
            dirEntry.DIR_FileSize = 0;
            // For example, HI 0x0001 and LO 0x0002 give cluster 0x00010002.
            dirEntry.ParentDirectoryFirstCluster = (uint)(parentDir.DIR_FstClusHI << 16 | parentDir.DIR_FstClusLO);

            ushort[] dt = pHM.DVBLib.Common.Misc.DateTimeToDos(DateTime.Now);
            var fileName = Path.GetFileName(path);
            // Names starting with "." would otherwise split into an empty name and an extension.
            if (fileName.StartsWith("."))
            {
                dirEntry.DIR_Name = fileName;
                dirEntry.DIR_Ext = string.Empty;
            }

            // ERTFS volumes get zero creation stamps, and video files there are marked with the
            // Device bit.
            if (fileSystem.IsERTFS)
            {
                dirEntry.DIR_CrtDate = 0;
                dirEntry.DIR_CrtTime = 0;
                if (isVideo)
                    attributes |= FileAttributes.Device;
            }
            else
            {
                dirEntry.DIR_CrtDate = dt[1];
                dirEntry.DIR_CrtTime = dt[0];
            }
            dirEntry.DIR_Attr = (byte)attributes;
            dirEntry.DIR_WrtDate = dt[1];
            dirEntry.DIR_WrtTime = dt[0];

            // A file with a preallocated cluster records size 1, unlike the size 0 of an empty
            // file.
            if (startCluster != 0)
            {
                dirEntry.DIR_FstClusHI = (ushort)((startCluster & 0xffff0000) >> 16);
                dirEntry.DIR_FstClusLO = (ushort)(startCluster);
                dirEntry.DIR_FileSize = 1;
            }

            fileSystem.SetDirectoryEntry(dirEntry);
        }

        /// <summary>
        /// Creates a file on file system under the specified path with specified mode, returns a newly created stream
        /// </summary>
        /// <param name="fileSystem">File system</param>
        /// <param name="path">South bridge formatted path of the file</param>
        /// <param name="mode">Open mode</param>
        /// <returns>Returns newly opened file stream object</returns>
        public static Fat32FileStream Open(Fat32FileSystem fileSystem, string path, FileMode mode, bool isVideo = false)
        {
            return new Fat32FileStream(fileSystem, path, mode, FileAccess.ReadWrite, isVideo);
        }

        /// <summary>
        /// Creates a file on file system under the specified path with specified mode and file access, returns a newly created stream
        /// </summary>
        /// <param name="fileSystem">File system</param>
        /// <param name="path">South bridge formatted path of the file</param>
        /// <param name="mode">Open mode</param>
        /// <param name="access">File access</param>
        /// <returns>Returns newly opened file stream object</returns>
        public static Fat32FileStream Open(Fat32FileSystem fileSystem, string path, FileMode mode, FileAccess access, bool isVideo = false)
        {
            return new Fat32FileStream(fileSystem, path, mode, access, isVideo);
        }

        /// <summary>
        /// Creates a file on file system under the specified path with read filemode only, returns a newly created stream
        /// </summary>
        /// <param name="fileSystem">File system</param>
        /// <param name="path">South bridge formatted path of the file</param>
        /// <returns>Returns newly opened file stream object with access mode set on FileAccess.Read</returns>
        public static Fat32FileStream OpenRead(Fat32FileSystem fileSystem, string path, bool isVideo = false)
        {
            return new Fat32FileStream(fileSystem, path, FileMode.Open, FileAccess.Read, isVideo);
        }

        /// <summary>
        /// Copies source file to destination within same drive
        /// </summary>
        /// <param name="fileSystem">File system</param>
        /// <param name="sourceFileName">Absolute path of the source file</param>
        /// <param name="destFileName">Absolute path of the destination path</param>
        /// <param name="overwrite">Flag indicating whether destination file will be overwritten or not</param>
        /// <param name="progressCallback">Delegate to be used by caller to register for progess reports</param>
        public static void Copy(Fat32FileSystem fileSystem, string sourceFileName, string destFileName, bool overwrite, CopyProgressDelegate progressCallback = null, bool isVideo = false)
        {
            // Either side may be a local path ("X:..."), so this overload also copies between the
            // volume and local disk.
            using (Stream inFileStream = sourceFileName.Length > 1 && sourceFileName[1] == ':' ?
                (Stream)System.IO.File.OpenRead(sourceFileName) :
                Fat32File.OpenRead(fileSystem, sourceFileName, isVideo))

            using (Stream outFileStream = destFileName.Length > 1 && destFileName[1] == ':' ?
                (Stream)System.IO.File.Open(destFileName, overwrite ? FileMode.Create : FileMode.CreateNew) :
                Fat32File.Open(fileSystem, destFileName, overwrite ? FileMode.Create : FileMode.CreateNew, isVideo))
            {
                Copy(inFileStream, outFileStream, progressCallback);
            }
        }


        /// <summary>
        /// Copies source file to destination within different drives
        /// </summary>
        /// <param name="inFileSystem">File system</param>
        /// <param name="outFileSystem">File system</param>
        /// <param name="sourceFileName">Absolute path of the source file</param>
        /// <param name="destFileName">Absolute path of the destination path</param>
        /// <param name="overwrite">Flag indicating whether destination file will be overwritten or not</param>
        /// <param name="progressCallback">Delegate to be used by caller to register for progess reports</param>
        public static void Copy(Fat32FileSystem inFileSystem, Fat32FileSystem outFileSystem, string sourceFileName, string destFileName, bool overwrite, CopyProgressDelegate progressCallback = null, bool isVideo = false)
        {
            // isVideo is applied only to the destination; the source is always opened as a plain
            // file.
            using (Stream inFileStream = Fat32File.OpenRead(inFileSystem, sourceFileName))
            using (Stream outFileStream = Fat32File.Open(outFileSystem, destFileName, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, isVideo))
            {
                Copy(inFileStream, outFileStream, progressCallback);
            }
        }

        ///<summary>
        /// Copies a file from input stream to output stream
        /// </summary>
        /// <param name="inFileStream">Input stream</param>
        /// <param name="outFileStream">Output stream</param>
        /// <param name="progressCallback">Delegate to be used by caller to register for progess reports</param>
        public static void Copy(Stream inFileStream, Stream outFileStream, CopyProgressDelegate progressCallback = null)
        {
            // A fixed buffer of about 10 MB per call.
            Byte[] data = new Byte[10780672];
            int bytesRead;
            Int64 bytesCopied = 0;

            // Presizing to the remaining input length lets the destination allocate its space
            // once. A cancelled copy is cut back to what was written.
            outFileStream.SetLength(outFileStream.Position + (inFileStream.Length - inFileStream.Position));
            while ((bytesRead = inFileStream.Read(data, 0, data.Length)) > 0)
            {
                outFileStream.Write(data, 0, bytesRead);
                bytesCopied += bytesRead;

                // The callback gets the running total for this call, not the size of this block;
                // returning true stops after the current write.
                if (progressCallback != null && progressCallback((UInt64)(bytesCopied), (UInt64)inFileStream.Length))
                {
                    outFileStream.SetLength(outFileStream.Position);
                    break;
                }
            }
        }



        /// <summary>
        /// Checks whether the file exists on the path or not 
        /// </summary>
        /// <param name="fileSystem">The file system</param>
        /// <param name="path">South bridge path of the file</param>
        /// <returns>Flag indicating whether the file exists or not</returns>
        public static Boolean Exists(Fat32FileSystem fileSystem, string path)
        {
            DirectoryEntry directoryEntry = fileSystem.GetDirectoryEntry(path);
            // An entry counts as a file only when its directory bit is clear.
            return directoryEntry != null && ((directoryEntry.DIR_Attr & (byte)FileAttributes.Directory) != (byte)FileAttributes.Directory);
        }

        /// <summary>
        /// Gets the file attribute of the file specified in thee path
        /// </summary>
        /// <param name="fileSystem">The file system</param>
        /// <param name="path">South bridge path of the file</param>
        /// <returns>Enum representing file attributes</returns>
        public static FileAttributes GetAttributes(Fat32FileSystem fileSystem, string path)
        {
            DirectoryEntry directoryEntry = fileSystem.GetDirectoryEntry(path);
            // Throws on a missing path, since the entry is used without a null check.
            return (FileAttributes)directoryEntry.DIR_Attr;
        }

        /// <summary>
        /// Sets the file attribute of the file specified in thee path
        /// </summary>
        /// <param name="fileSystem">The file system</param>
        /// <param name="path">South bridge path of the file</param>
        /// <param name="fileAttributes">Enum representing file attributes</param>
        public static void SetAttributes(Fat32FileSystem fileSystem, string path, FileAttributes fileAttributes)
        {
            DirectoryEntry directoryEntry = fileSystem.GetDirectoryEntry(path);
            // The attribute byte is replaced whole, so pass every flag that should stay set.
            directoryEntry.DIR_Attr = (byte)fileAttributes;
            fileSystem.SetDirectoryEntry(directoryEntry);
        }

        #endregion
    }
}
