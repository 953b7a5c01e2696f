using System;
using cymeDex.RawDisk;
using pHM.DVBLib.Common;


namespace cymeDex.Fat32
{
    /// <summary>
    /// Represents a 32byte directory entry which contains metadata of a file or directory
    /// </summary>
    public class DirectoryEntry
    {
         #region Public properties

        /// <summary>
        /// Gets or Sets, The cluster ID of the dir entry which has the current entry listed
        /// ie Parent cluster of the dir
        /// </summary>
        public UInt32 ParentDirectoryFirstCluster
        {
            // The cluster of the parent directory whose table holds this entry.
            get { return pDirFirstClus; }
            set { pDirFirstClus = value; }
        }

        /// <summary>
        /// Gets or Sets, Offset of this directory entry on media
        /// </summary>
        public UInt32 EntryOffset
        {
            // Byte position of the 32-byte entry on the media, as kept by the file system when the
            // entry is read.
            get { return entryOffset; }
            set { entryOffset = value; }
        }

        /// <summary>
        /// Gets or Sets, First byte of this directory entry on media
        /// </summary>
        public Byte FirstByte
        {
            get { return firstByte; }
            set { firstByte = value; }
        }

        /// <summary>
        /// Gets or Sets, offset of the beginning of virtual file
        /// </summary>
        public Int64 VFileStartOffset
        {
            get
            {
                return vFileStartOffset;
            }
            set
            {
                vFileStartOffset = value;
            }
        }

        /// <summary>
        /// Gets or Sets, offset of the end of virtual file in the directory entry
        /// </summary>
        public Int64 VFileEndOffset
        {
            get
            {
                return vFileEndOffset;
            }
            set
            {
                vFileEndOffset = value;
            }
        }

        /// <summary>
        /// Gets or Sets, DIR_Name property of the directory entry
        /// </summary>
        public String DIR_Name
        {
            // The name part without an extension; "." and ".." are stored whole.
            get { return DirName; }
            set { DirName = value; }
        }

        /// <summary>
        /// Gets or Sets, DIR_Ext property of the directory entry
        /// </summary>
        public String DIR_Ext
        {
            // Stored without the leading dot.
            get { return DirExt; }
            set { DirExt = value; }
        }

        /// <summary>
        /// Gets or Sets, DIR_Attr property of the directory entry
        /// </summary>
        public Byte DIR_Attr
        {
            get { return Dir_Attr; }
            set { Dir_Attr = value; }
        }

        /// <summary>
        /// Gets or Sets, DIR_NTRes property of the directory entry
        /// </summary>
        public Byte DIR_NTRes
        {
            // Reserved byte, carried through unchanged.
            get { return Dir_NTRes; }
            set { Dir_NTRes = value; }
        }

        /// <summary>
        /// Gets or Sets, DIR_CrtTimeTenth property of the directory entry
        /// </summary>
        public Byte DIR_CrtTimeTenth
        {
            get { return Dir_CrtTimeTenth; }
            set { Dir_CrtTimeTenth = value; }
        }

        /// <summary>
        /// Gets or Sets, DIR_CrtTime property of the directory entry
        /// </summary>
        public UInt16 DIR_CrtTime
        {
            // DOS time format. Zeroed for ERTFS volumes.
            get { return Dir_CrtTime; }
            set { Dir_CrtTime = value; }
        }

        /// <summary>
        /// Gets or Sets, DIR_CrtDate property of the directory entry
        /// </summary>
        public UInt16 DIR_CrtDate
        {
            // On video files this holds the count of whole 0xffffffff blocks of the size, not a
            // date.
            get { return Dir_CrtDate; }
            set { Dir_CrtDate = value; }
        }

        /// <summary>
        /// Gets or Sets, DIR_LstAccDate property of the directory entry
        /// </summary>
        public UInt16 DIR_LstAccDate
        {
            get { return Dir_LstAccDate; }
            set { Dir_LstAccDate = value; }
        }

        /// <summary>
        /// Gets or Sets, DIR_FstClusHI property of the directory entry
        /// </summary>
        public UInt16 DIR_FstClusHI
        {
            // The high 16 bits of the first cluster; combined with DIR_FstClusLO as HI << 16 | LO.
            get { return Dir_FstClusHI; }
            set { Dir_FstClusHI = value; }
        }

        /// <summary>
        /// Gets or Sets, DIR_WrtTime property of the directory entry
        /// </summary>
        public UInt16 DIR_WrtTime
        {
            get { return Dir_WrtTime; }
            set { Dir_WrtTime = value; }
        }

        /// <summary>
        /// Gets or Sets, DIR_WrtDate property of the directory entry
        /// </summary>
        public UInt16 DIR_WrtDate
        {
            get { return Dir_WrtDate; }
            set { Dir_WrtDate = value; }
        }

        /// <summary>
        /// Gets or Sets, DIR_FstClusLO property of the directory entry
        /// </summary>
        public UInt16 DIR_FstClusLO
        {
            get { return Dir_FstClusLO; }
            set { Dir_FstClusLO = value; }
        }

        /// <summary>
        /// Gets or Sets, DIR_FileSize property of the directory entry
        /// </summary>
        public UInt64 DIR_FileSize
        {
            // Wider than the 32-bit field on disk; values are truncated to UInt32 when written
            // through UpdateFileLength.
            get { return Dir_FileSize; }
            set { Dir_FileSize = value; }
        }

        #endregion
        #region Public methods

        /// <summary>
        /// Instatiates the object of the class 
        /// </summary>
        public DirectoryEntry() { }

        #endregion   
        #region Private variables
        private UInt32 pDirFirstClus;
        private UInt32 entryOffset;
        private Byte firstByte;
        /// <summary>
        /// Internal offsets of the virtual file, not part of the on-disk 32-byte layout.
        /// </summary>
        private Int64 vFileStartOffset;
        private Int64 vFileEndOffset;
        private String DirName;
        private String DirExt;
        private Byte Dir_Attr;
        private Byte Dir_NTRes;
        private Byte Dir_CrtTimeTenth;
        private UInt16 Dir_CrtTime;
        private UInt16 Dir_CrtDate;
        private UInt16 Dir_LstAccDate;
        private UInt16 Dir_FstClusHI;
        private UInt16 Dir_WrtTime;
        private UInt16 Dir_WrtDate;
        private UInt16 Dir_FstClusLO;
        private UInt64 Dir_FileSize;
        #endregion   
    }
}
