/*
 * Opens a FAT32 volume from a file stream at a partition offset, parses its boot and FSInfo
 * sectors and works out where the FAT and the cluster area lie. When the OEM name marks the volume
 * as ERTFS, it also sets up a video FAT and a video cluster area whose clusters span 47 times as
 * many sectors. Sector addresses are partition-relative, and setPosition turns them into byte
 * offsets for one reader and one writer that share the stream under readLock. Directory listings
 * and path lookups are cached until SetDirectoryEntry clears them. SetNextFat allocates clusters
 * through GetFAT and WriteFat, and the extent methods map a video chain's file sectors to disk
 * sectors.
 */
using ExPVR.Config;
using pHM.DVBLib.Common;
using cymeDex.RawDisk;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace cymeDex.Fat32
{
    public class Fat32FileSystem
    {
        /// <summary>
        /// Construction either finishes with a complete layout or throws InvalidDataException. It
        /// throws when a header read fails, when the 0xAA55 signature is missing, or when the
        /// geometry is unusable. A writer is created only for a writable stream, and every write
        /// method checks for it and throws NotSupportedException when it is absent.
        /// </summary>
        public Fat32FileSystem(FileStream fat32Stream, ulong partitionStartLBA = 0)
        {
            BaseStream = fat32Stream;
            LockedFiles = new List<string>();
            reader = new BinaryReader(BaseStream);
            if (BaseStream.CanWrite)
                writer = new BinaryWriter(BaseStream);
            PartitionStartLBA = partitionStartLBA;
            // Seeks to the partition's first sector; with partitionStartLBA 2048 that is byte 2048
            // * 512 = 1,048,576.
            setPosition(0, 0);
            try
            {
                Logger.AddLogItem("Reading boot sector.", "Fat32.DataEdit.Constructor", LogLevels.Info, null);
                Fat32BootSector boot = new Fat32BootSector();
                // The fields are read strictly in on-disk order, because each read advances the
                // reader. Their widths add up to 512 bytes, so boot_sig is taken from offset 510.
                // The ReadChars counts match byte counts only while those name bytes decode as
                // single-byte characters.
                boot.BS_jmpBoot = reader.ReadBytes(3);
                boot.BS_OEMName = (new string(reader.ReadChars(8))).TrimEnd(' ');
                boot.BPB_BytsPerSec = reader.ReadUInt16();
                boot.BPB_SecPerClus = reader.ReadByte();
                boot.BPB_RsvdSecCnt = reader.ReadUInt16();
                boot.BPB_NumFATs = reader.ReadByte();
                boot.BPB_RootEntCnt = reader.ReadUInt16();
                boot.BPB_TotSec16 = reader.ReadUInt16();
                boot.BPB_Media = reader.ReadByte();
                boot.BPB_FATSz16 = reader.ReadUInt16();
                boot.BPB_SecPerTrk = reader.ReadUInt16();
                boot.BPB_NumHeads = reader.ReadUInt16();
                boot.BPB_HiddSec = reader.ReadUInt32();
                boot.BPB_TotSec32 = reader.ReadUInt32();
                boot.BPB_FATSz32 = reader.ReadUInt32();
                boot.BPB_ExtFlags = reader.ReadUInt16();
                boot.BPB_FSVer = reader.ReadUInt16();
                boot.BPB_RootClus = reader.ReadUInt32();
                boot.BPB_FSInfo = reader.ReadUInt16();
                boot.BPB_BkBootSec = reader.ReadUInt16();
                boot.BPB_Reserved = reader.ReadBytes(12);
                boot.BS_DrvNum = reader.ReadByte();
                boot.BS_Reserved1 = reader.ReadByte();
                boot.BS_BootSig = reader.ReadByte();
                boot.BS_VolID = reader.ReadUInt32();
                boot.BS_VolLab = (new string(reader.ReadChars(11))).TrimEnd(' ');
                boot.BS_FilSysType = (new string(reader.ReadChars(8))).TrimEnd(' ');
                boot.boot_code = reader.ReadBytes(420);
                boot.boot_sig = reader.ReadUInt16();
                BootSector = boot;
                Logger.AddLogItem("Boot sector read.", "Fat32.DataEdit.Constructor", LogLevels.Info, null);
                Logger.AddLogItem($"Boot Sector Dump:\r\n{Logger.DumpObject(boot, 2)}", "Fat32.DataEdit.Constructor", LogLevels.Debug, null);
            }
            catch (Exception ex)
            {
                Logger.AddLogItem("Error while reading FAT32 boot sector.", "Fat32.DataEdit.Constructor", LogLevels.Error, ex);
                throw new InvalidDataException("Error while reading FAT32 boot sector.", ex);
            }
            // The signature is checked only after the whole sector has been parsed, because a
            // short read already fails inside the try block above.
            if (BootSector.boot_sig != 0xAA55)
            {
                Logger.AddLogItem($"Boot sector signiture 0xAA55 expected but was '{BootSector.boot_sig}'. Exiting.", "Fat32.DataEdit.Constructor", LogLevels.Error, null);
                throw new InvalidDataException($"Boot sector signiture 0xAA55 expected but was '{BootSector.boot_sig}'. Exiting.");
            }
            // IsERTFS is decided by the OEM name alone. It switches on the video layout below and
            // the large-size rule in ReadDirectoryEntry.
            IsERTFS = BootSector.BS_OEMName == "MSDOS5.0";
            FatLBA = BootSector.BPB_RsvdSecCnt;
            // NumFATs is widened to ulong before the multiply so the product is not limited to 32
            // bits. For example, 32 reserved sectors plus 2 FATs of 15,000 sectors gives a cluster
            // area starting at sector 30,032.
            ClusterBeginLBA = BootSector.BPB_RsvdSecCnt + ((ulong)BootSector.BPB_NumFATs * BootSector.BPB_FATSz32);
            SectorsPerCluster = BootSector.BPB_SecPerClus;
            // A zero cluster size would make the division below and GetClusterFromLBA divide by
            // zero. A cluster area at or past the total sector count would make the unsigned
            // subtraction below wrap around.
            if (SectorsPerCluster == 0 || ClusterBeginLBA >= BootSector.BPB_TotSec32)
            {
                Logger.AddLogItem($"Invalid boot sector geometry (sectors per cluster: {SectorsPerCluster}, cluster begin LBA: {ClusterBeginLBA}, total sectors: {BootSector.BPB_TotSec32}). Exiting.", "Fat32.DataEdit.Constructor", LogLevels.Error, null);
                throw new InvalidDataException($"Invalid boot sector geometry (sectors per cluster: {SectorsPerCluster}, cluster begin LBA: {ClusterBeginLBA}, total sectors: {BootSector.BPB_TotSec32}). Exiting.");
            }
            RootDirCluster = BootSector.BPB_RootClus;
            // Integer division drops any partial cluster. With 10,000,000 total sectors, a cluster
            // start of 30,032 and 64 sectors per cluster, this gives 9,969,968 / 64 = 155,780
            // clusters.
            TotalFileClusters = (uint)((BootSector.BPB_TotSec32 - ClusterBeginLBA) / SectorsPerCluster);
            FatSize = BootSector.BPB_FATSz32;
            Logger.AddLogItem($"FatLBA: {FatLBA}, clusterBeginLBA: {ClusterBeginLBA}, rootDirCluster: {RootDirCluster}, fatSize: {BootSector.BPB_FATSz32}, totalFileClusters: {TotalFileClusters}", "Fat32.DataEdit.Constructor", LogLevels.Debug, null);
            if (IsERTFS)
            {
                FatEntry fatEntry = new FatEntry { isBad = true };
                uint i;
                // FatSize is in sectors and each FAT entry is 4 bytes, so a 15,000-sector FAT
                // holds 15,000 * 512 / 4 = 1,920,000 entries.
                ulong fatEntryCount = FatSize * sectorSize / 4;
                // Reads file-FAT entries from cluster 2 upward while they are marked bad and stops
                // after the first entry that is not. The counter ends at the length of the bad run
                // plus one: with bad entries 2 to 101, it reads entry 102 at i = 100 and leaves
                // the loop with i = 101. The loop exits with i at least 1 unless the whole FAT is
                // bad, so the i - 1 below cannot wrap.
                for (i = 0; fatEntry.isBad && i + 2 < fatEntryCount; i++)
                {
                    fatEntry = GetFAT(i + 2);
                }
                // The check also catches a FAT with two or fewer entries, where the loop never
                // runs and the initial isBad value survives.
                if (fatEntry.isBad)
                {
                    Logger.AddLogItem("Video FAT area extends past the end of the FAT. Exiting.", "Fat32.DataEdit.Constructor", LogLevels.Error, null);
                    throw new InvalidDataException("Video FAT area extends past the end of the FAT. Exiting.");
                }
                // The video FAT sits at the start of the cluster area. That area is covered by the
                // leading run of bad-marked file clusters, and its two copies split that run in
                // half. With 100 bad clusters of 64 sectors, VideoFatSize = 100 * 64 / 2 = 3,200
                // sectors per copy, and the second copy starts 3,200 sectors after the first.
                VideoFatLBA = ClusterBeginLBA;
                VideoFatSize = (((i - 1) * SectorsPerCluster) / 2);
                // Both branches turn a fraction of the total sector count into a sector number,
                // then align its distance from ClusterBeginLBA to a whole cluster. The lower
                // branch rounds up and the upper branch rounds to the nearest cluster. For
                // 10,000,000 sectors, a cluster start of 30,032 and 64 sectors per cluster:
                // 200,000 - 30,032 = 169,968; 169,968 / 64 = 2,655.75, which rounds up to 2,656;
                // 2,656 * 64 + 30,032 = 200,016.
                if (BootSector.BPB_TotSec32 < 2929687500u)
                {
                    double realoffset = ((BootSector.BPB_TotSec32 & 0x7fffffff) * 0.02);
                    VideoClusterBeginLBA = (ulong)Math.Ceiling((realoffset - ClusterBeginLBA) / BootSector.BPB_SecPerClus) * BootSector.BPB_SecPerClus + ClusterBeginLBA;
                }
                else
                {
                    double realoffset = (BootSector.BPB_TotSec32 * 0.0054);
                    VideoClusterBeginLBA = (ulong)Math.Round((realoffset - ClusterBeginLBA) / BootSector.BPB_SecPerClus) * BootSector.BPB_SecPerClus + ClusterBeginLBA;
                }
                // An override applies only when both its FileStartCluster and its SectorCount
                // match this volume, as checked in IsMatchingOverride. Its
                // OverrideVideoStartCluster value is then used as is for VideoClusterBeginLBA.
                var ovr = ConfigLoader.VideoLocOverrides.FirstOrDefault(IsMatchingOverride);
                if (ovr != null)
                {
                    VideoClusterBeginLBA = ovr.OverrideVideoStartCluster;
                    Logger.AddLogItem("Override for video file start location found normalized card.", "Fat32.DataEdit", LogLevels.Info, null);
                }
                // Continuing the example: (200,016 - 30,032) / 64 = 2,656, and (155,780 - 2,656) /
                // 47 = 3,257 video clusters. The file cluster count then drops to 152,523, so
                // SetNextFat's file scan stays below the video range.
                TotalVideoClusters = (uint)(((TotalFileClusters - ((VideoClusterBeginLBA - ClusterBeginLBA) / 64)) / 47));
                TotalFileClusters -= TotalVideoClusters;
                Logger.AddLogItem($"VideoFatLBA: {VideoFatLBA}, VideoClusterBeginLBA: {VideoClusterBeginLBA}, VideoFatSize: {VideoFatSize}, totalVideoClusters: {TotalVideoClusters}", "Fat32.DataEdit.Constructor", LogLevels.Debug, null);
            }
            else
            {
                // With these zeroes, GetLBA for video clusters counts from sector 0 unless the
                // caller supplies its own start.
                VideoClusterBeginLBA = 0;
                VideoFatLBA = 0;
                VideoFatSize = 0;
                TotalVideoClusters = 0;
            }
            try
            {
                // The FSInfo sector number is partition-relative. The fields read total 512 bytes.
                // FSInfo is only read here; the allocation methods below leave its free-cluster
                // count and hint unchanged.
                setPosition(BootSector.BPB_FSInfo, 0);
                FS_Info info;
                info.Signiture1 = new string(reader.ReadChars(4));
                info.Reserved1 = reader.ReadBytes(480);
                info.Signiture2 = new string(reader.ReadChars(4));
                info.FreeClusters = reader.ReadUInt32();
                info.MostRecentCluster = reader.ReadUInt32();
                info.Reserved2 = reader.ReadBytes(14);
                info.FSInfo_Sig = reader.ReadUInt16();
                FSInfo = info;
            }
            catch (Exception e)
            {
                Logger.AddLogItem($"Error while reading FAT32 FSInfo structure.", "Fat32.DataEdit.Constructor", LogLevels.Error, e);
                throw new InvalidDataException($"Error while reading FAT32 FSInfo structure.", e);
            }
            Logger.AddLogItem($"FSInfo Dump:", "Fat32.DataEdit.Constructor", LogLevels.Info, null);
            Logger.AddLogItem(Logger.DumpObject(FSInfo, 2), "Fat32.DataEdit.Constructor", LogLevels.Debug, null);
        }

        /// <summary>
        /// Matches a configured override to this volume by the exact cluster-area start and the
        /// exact total sector count.
        /// </summary>
        private bool IsMatchingOverride(VLocationOverride ovr)
        {
            return ovr.FileStartCluster == ClusterBeginLBA && ovr.SectorCount == BootSector.BPB_TotSec32;
        }

        public FileStream BaseStream { get; private set; }
        public Fat32BootSector BootSector { get; private set; }
        public ulong PartitionStartLBA { get; private set; }
        public FS_Info FSInfo { get; private set; }
        public bool IsERTFS { get; private set; }
        /// <summary>
        /// This is a partition-relative sector number. WriteFat writes the second copy of every
        /// entry at FatLBA + FatSize.
        /// </summary>
        public ulong FatLBA { get; private set; }
        public ulong FatSize { get; private set; }
        public ulong VideoFatLBA { get; private set; }
        /// <summary>
        /// This is in sectors per copy, like FatSize, and it offsets the second video FAT copy in
        /// WriteFat.
        /// </summary>
        public ulong VideoFatSize { get; private set; }
        public ulong ClusterBeginLBA { get; private set; }
        /// <summary>
        /// This is publicly settable. GetLBA, GetClusterFromLBA and GetClusters fall back to it
        /// whenever the caller passes 0 as the video start.
        /// </summary>
        public ulong VideoClusterBeginLBA { get; set; }
        public uint RootDirCluster { get; private set; }
        public uint SectorsPerCluster { get; private set; }
        /// <summary>
        /// On ERTFS volumes, the video cluster count has already been subtracted from this value.
        /// </summary>
        public uint TotalFileClusters { get; private set; }
        public uint TotalVideoClusters { get; private set; }
        /// <summary>
        /// Holds lower-cased paths, so locks compare case-insensitively.
        /// </summary>
        public List<string> LockedFiles { get; private set; }
        /// <summary>
        /// This is handed to the endian-aware reader and writer used for extent files, and it is
        /// false until a caller sets it.
        /// </summary>
        public bool isLittleEndian { get; set; }

        /// <summary>
        /// The writer is closed first, when there is one, then the reader and the stream they
        /// share. Any later call on this instance fails on the closed stream.
        /// </summary>
        public void Close()
        {
            if (writer != null)
                writer.Close();
            reader.Close();
            BaseStream.Close();
        }

        /// <summary>
        /// Every seek is followed by a read or write on the one shared stream, so callers that hold
        /// readLock keep a position and its I/O together. WriteClusters and WriteFat take readLock
        /// as well as the readers.
        /// </summary>
        readonly object readLock = new object();
        /// <summary>
        /// Serialises SetDirectoryEntry calls, which rewrite directory slots and clear both caches.
        /// </summary>
        readonly object writeLock = new object();

        private BinaryReader reader;
        private BinaryWriter writer;
        /// <summary>
        /// Positioning always uses 512-byte sectors; BPB_BytsPerSec is read but not consulted.
        /// </summary>
        uint sectorSize = 512;
        uint lastFatEntry = 2;
        /// <summary>
        /// Keys are upper-cased paths. Values are the same DirectoryEntry objects held in the
        /// directory listings, so a change to a cached entry shows in both caches.
        /// </summary>
        Dictionary<string, DirectoryEntry> cacheDictionary = new Dictionary<string, DirectoryEntry>();
        /// <summary>
        /// Keys are directory first clusters. Each list ends with the terminating entry whose first
        /// byte is 0.
        /// </summary>
        Dictionary<uint, List<DirectoryEntry>> cacheDictionaryDir = new Dictionary<uint, List<DirectoryEntry>>();

        /// <summary>
        /// Returns false and changes nothing when the path is already held, so each lower-cased
        /// path appears at most once in the list.
        /// </summary>
        public bool RequestLock(string path)
        {
            if (!CheckLock(path))
                return false;
            LockedFiles.Add(path.ToLower());
            return true;
        }

        public bool CheckLock(string path)
        {
            return (!LockedFiles.Contains(path.ToLower()));
        }

        /// <summary>
        /// RequestLock keeps duplicates out, so removing the first occurrence frees the path
        /// completely.
        /// </summary>
        public void RemoveLock(string path)
        {
            if (LockedFiles.Contains(path.ToLower()))
                LockedFiles.Remove(path.ToLower());
        }

        /// <summary>
        /// The length is counted in clusters. The byte count is length * sectors per cluster * 512,
        /// times 47 for video: 2 video clusters of 64 sectors come to 2 * 64 * 512 * 47 = 3,080,192
        /// bytes. The result is whatever the reader returns, which can be fewer bytes near the end
        /// of the stream.
        /// </summary>
        public int GetClusters(byte[] buffer, int index, int length, uint cluster, bool isVideo = false, ulong videoClusterBeginLBA = 0)
        {
            lock (readLock)
            {
                setPosition(cluster, isVideo, videoClusterBeginLBA);
                return reader.Read(buffer, index, (int)(length * BootSector.BPB_SecPerClus * sectorSize * (isVideo ? 47 : 1)));
            }
        }

        /// <summary>
        /// The LBA is partition-relative, and the length is counted in 512-byte sectors.
        /// </summary>
        public int GetSectors(byte[] buffer, int index, int length, uint lbaAddress)
        {
            lock (readLock)
            {
                setPosition(lbaAddress, 0);
                return reader.Read(buffer, index, (int)(length * sectorSize));
            }
        }

        /// <summary>
        /// Video writes here always start at the VideoClusterBeginLBA property, since no other
        /// start can be passed in.
        /// </summary>
        public void WriteClusters(byte[] buffer, int index, int length, uint cluster, bool isVideo = false)
        {
            if (writer == null)
            {
                throw new NotSupportedException("Stream is not in write mode");
            }
            lock (readLock)
            {
                // The exact-type check means that only a RawDiskStream itself takes the FastWrite
                // path. That call gets an absolute LBA, so PartitionStartLBA is added here rather
                // than by setPosition.
                if (BaseStream.GetType() == typeof(RawDiskStream))
                {
                    RawDiskStream rds = (RawDiskStream)BaseStream;
                    rds.FastWrite(buffer, index, (int)(length * BootSector.BPB_SecPerClus * sectorSize * (isVideo ? 47 : 1)), (ulong)GetLBA(cluster, isVideo) + PartitionStartLBA);
                }
                else
                {
                    setPosition(cluster, isVideo);
                    writer.Write(buffer, index, (int)(length * BootSector.BPB_SecPerClus * sectorSize * (isVideo ? 47 : 1)));
                }
            }
        }

        /// <summary>
        /// Reads the directory entry at a byte offset within a directory, using the cached listing when present
        /// </summary>
        public DirectoryEntry GetDirectoryEntry(uint directoryStartCluster, uint offset)
        {
            // A cached listing is indexed by slot, so offset 96 returns element 3. Only cached
            // entries carry ParentDirectoryFirstCluster and EntryOffset; the entry read from the
            // stream below has neither set.
            if (cacheDictionaryDir.ContainsKey(directoryStartCluster))
            {
                return cacheDictionaryDir[directoryStartCluster][(int)(offset / 32)];
            }
            using (Fat32FileStream stream = new Fat32FileStream(this, directoryStartCluster, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    return ReadDirectoryEntry(reader);
                }
            }
        }

        /// <summary>
        /// Resolves a path from the root one component at a time through the cached directory
        /// listings. It returns null as soon as any component is missing.
        /// </summary>
        public DirectoryEntry GetDirectoryEntry(string path)
        {
            if (cacheDictionary.ContainsKey(path.ToUpper()))
            {
                // A ranged lookup sets its range on this same shared entry, so a plain path
                // clears it, as the uncached lookup below does.
                cacheDictionary[path.ToUpper()].VFileStartOffset = 0;
                cacheDictionary[path.ToUpper()].VFileEndOffset = 0;
                return cacheDictionary[path.ToUpper()];
            }
            // Both separators are accepted and empty parts are dropped. "\" and "" therefore yield
            // no components and get a synthetic root entry built from RootDirCluster.
            string[] entries = path.Split(new string[] { @"\", "/" }, StringSplitOptions.RemoveEmptyEntries);
            List<DirectoryEntry> currEntry = GetDirectoryEntries(RootDirCluster);
            DirectoryEntry entry = null;
            if (entries.Length == 0)
            {
                entry = new DirectoryEntry();
                entry.DIR_Name = @"\";
                entry.DIR_FileSize = 0;
                entry.DIR_Attr = (byte)FileAttributes.Directory;
                entry.DIR_FstClusHI = (ushort)((RootDirCluster & 0xFFFF0000) >> 16);
                entry.DIR_FstClusLO = (ushort)(RootDirCluster & 0x0000FFFF);
                entry.DIR_CrtDate = 0;
                entry.DIR_CrtTime = 0;
                entry.DIR_CrtTimeTenth = 0;
                entry.DIR_Ext = string.Empty;
                entry.DIR_LstAccDate = 0;
                entry.DIR_NTRes = 0;
                entry.DIR_WrtDate = 0;
                entry.DIR_WrtTime = 0;
            }
            int i = 0;
            foreach (string _entry in entries)
            {
                // Only the last component is matched as NAME.EXT, where a name without an extension
                // matches with or without the trailing dot. Earlier components must match a
                // directory by bare name.
                if (i >= entries.Length - 1)
                {
                    //detected multi FileSystem
                    var mtFSearch = _entry.Split(':');
                    // A last component such as "REC.MPG:0:1048576" selects a byte range of a file.
                    // Here the name must equal NAME.EXT exactly, with no trailing-dot tolerance,
                    // and the range is stored on the shared cached entry.
                    if (mtFSearch.Length > 2)
                    {
                        entry = currEntry.FirstOrDefault(x => x.DIR_Name + "." + x.DIR_Ext == mtFSearch[0].ToUpper());
                        if (entry == null)
                        { return null; }
                        long ofst;
                        long end;
                        if (!(long.TryParse(mtFSearch[1], out ofst) && long.TryParse(mtFSearch[2], out end)))
                        {
                            Logger.AddAndThrow($"Invalid multi-filesystem path detected {path}", "Fat32.DataEdit", LogLevels.Error, typeof(ArgumentException));
                            return null;
                        }
                        else
                        {
                            entry.VFileStartOffset = ofst;
                            entry.VFileEndOffset = end;
                        }
                        break;
                    }

                    // For DIR_Name "README" with an empty extension, "README." trims to "README",
                    // so both "readme" and "readme." match. The path is upper-cased, so stored
                    // names must be upper case to match.
                    entry = currEntry.FirstOrDefault(x => (x.DIR_Name + "." + x.DIR_Ext).TrimEnd('.') == _entry.ToUpper().TrimEnd('.'));
                    if (entry == null)
                    { return null; }
                    entry.VFileStartOffset = 0;
                    entry.VFileEndOffset = 0;
                    break;
                }
                // Intermediate components are matched by DIR_Name alone and must carry the
                // Directory attribute.
                entry = currEntry.FirstOrDefault(x => (x.DIR_Name == _entry.ToUpper()) && (x.DIR_Attr & (byte)FileAttributes.Directory) == (byte)FileAttributes.Directory);
                if (entry == null)
                { return null; }
                if ((entry.DIR_Attr & (byte)FileAttributes.Directory) == (byte)FileAttributes.Directory)
                {
                    // The high and low halves combine into the first cluster: HI 0x0001 with LO
                    // 0x0002 gives 0x00010002, which is 65,538.
                    currEntry = GetDirectoryEntries(((uint)entry.DIR_FstClusHI << 16) | entry.DIR_FstClusLO);
                }
                else
                {
                    throw new IOException($"Tried to treat file {entry.DIR_Name} in Path {path} as directory.");
                }
                i++;
            }
            // Ranged lookups are not cached, because their offsets belong to one request. A ranged
            // lookup whose end parses as 0 is stored like a plain one.
            if (entry.VFileEndOffset == 0)
                cacheDictionary.Add(path.ToUpper(), entry);
            return entry;
        }

        /// <summary>
        /// Reads 32-byte entries along the directory's cluster chain until an entry whose first
        /// byte is 0, and keeps that terminator as the last element. Each entry records its parent
        /// cluster and its byte offset. The returned list is the cached instance itself.
        /// </summary>
        public List<DirectoryEntry> GetDirectoryEntries(uint directoryStartCluster)
        {
            if (cacheDictionaryDir.ContainsKey(directoryStartCluster))
            {
                return cacheDictionaryDir[directoryStartCluster];
            }
            using (Fat32FileStream stream = new Fat32FileStream(this, directoryStartCluster, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    List<DirectoryEntry> dirEnts = new List<DirectoryEntry>();
                    DirectoryEntry dE;
                    do
                    {
                        dE = ReadDirectoryEntry(reader);
                        dE.ParentDirectoryFirstCluster = directoryStartCluster;
                        // ReadDirectoryEntry has just advanced the stream by 32 bytes, so the
                        // entry began 32 bytes earlier.
                        dE.EntryOffset = (uint)(stream.Position - 32);
                        dirEnts.Add(dE);
                    }
                    while (dE.FirstByte != 0);
                    cacheDictionaryDir.Add(directoryStartCluster, dirEnts);
                    return dirEnts;
                }
            }
        }

        /// <summary>
        /// Writes one 32-byte entry into its parent directory. An entry read from disk, with a
        /// nonzero first byte, goes back into its own slot. A new entry replaces the slot with the
        /// same name and extension, or else the first free or deleted slot.
        /// </summary>
        public void SetDirectoryEntry(DirectoryEntry entry)
        {
            lock (writeLock)
            {
                // The parent's listing and every cached path are dropped before writing, because
                // the cached objects would no longer match the disk.
                if (cacheDictionaryDir.ContainsKey(entry.ParentDirectoryFirstCluster))
                {
                    cacheDictionaryDir.Remove(entry.ParentDirectoryFirstCluster);
                }
                cacheDictionary.Clear();
                using (Fat32FileStream stream = new Fat32FileStream(this, entry.ParentDirectoryFirstCluster, FileMode.Open, FileAccess.ReadWrite))
                {
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        using (BinaryWriter writer = new BinaryWriter(stream))
                        {
                            DirectoryEntry dE = null;
                            do
                            {
                                dE = ReadDirectoryEntry(reader);
                                if (dE.FirstByte == 0x00)
                                {
                                    // we're writing to the end of the filesystem
                                    dE = null;
                                    break;
                                }
                                // Keep reading sequentially until we find a match: an entry read
                                // from disk (first byte set) by its own slot, so a renamed entry
                                // replaces itself, and a new one by name.
                            }
                            while (dE.FirstByte != 0x00 && (entry.FirstByte != 0x00 ? stream.Position - 32 != entry.EntryOffset : (dE.DIR_Name != entry.DIR_Name.ToUpper() || dE.DIR_Ext != entry.DIR_Ext.ToUpper())));
                            // When no match was found before the terminator, the search restarts
                            // and stops at the first slot whose first byte is 0x00 or 0xE5. For
                            // slots A, 0xE5, B, 0x00, the entry goes to offset 32.
                            if (dE == null)
                            {
                                // We're trying to find an empty spot in the middle of the stream
                                stream.Seek(0, SeekOrigin.Begin);
                                do
                                {
                                    dE = ReadDirectoryEntry(reader);
                                } // keep reading sequentially until we find the 0x00
                                while (dE.FirstByte != 0x00 && dE.FirstByte != 0xE5);
                            }
                            // Both searches stop just after reading the chosen slot, so stepping
                            // back 32 bytes lands on its start.
                            stream.Seek(-32, SeekOrigin.Current);
                            // The name is padded or cut to 8 ASCII bytes and the extension to 3,
                            // so "AB" is written as "AB" followed by six spaces. The fields that
                            // follow add up to the remaining 21 bytes of the slot.
                            writer.Write(System.Text.Encoding.ASCII.GetBytes(entry.DIR_Name.PadRight(8).Substring(0, 8)));
                            writer.Write(System.Text.Encoding.ASCII.GetBytes(entry.DIR_Ext.PadRight(3).Substring(0, 3)));
                            writer.Write(entry.DIR_Attr);
                            writer.Write(entry.DIR_NTRes);
                            writer.Write(entry.DIR_CrtTimeTenth);
                            writer.Write(entry.DIR_CrtTime);
                            writer.Write(entry.DIR_CrtDate);
                            writer.Write(entry.DIR_LstAccDate);
                            writer.Write(entry.DIR_FstClusHI);
                            writer.Write(entry.DIR_WrtTime);
                            writer.Write(entry.DIR_WrtDate);
                            writer.Write(entry.DIR_FstClusLO);
                            // The cast keeps only the low 32 bits of the size for the on-disk
                            // field.
                            writer.Write((uint)entry.DIR_FileSize);
                            writer.Flush();
                        }
                    }
                }
            }
        }

        public Fat32DirectoryInfo GetDirectoryInfo(string path)
        {
            return (Fat32DirectoryInfo)GetFileSystemInfo(path);
        }

        /// <summary>
        /// Directories are tested first, so a name that exists as both resolves to a directory. The
        /// returned object is refreshed before it is handed back.
        /// </summary>
        public Fat32FileSystemInfo GetFileSystemInfo(string path)
        {
            Fat32FileSystemInfo fsi;
            if (Fat32Directory.Exists(this, path))
            {
                fsi = new Fat32DirectoryInfo(this, path);
            }
            else if (Fat32File.Exists(this, path))
            {
                fsi = new Fat32FileInfo(this, path);
            }
            else
            {
                throw new FileNotFoundException("Fat32 file or folder could not be found.", path);
            }
            fsi.Refresh();
            return fsi;
        }

        /// <summary>
        /// Truncates the file by opening it with FileMode.Truncate, then re-reads its entry and
        /// replaces the first character of the name with '~'. That entry came from disk, so
        /// SetDirectoryEntry writes it back into its own slot.
        /// </summary>
        public void DeleteFile(string path)
        {
            Fat32FileStream fs = new Fat32FileStream(this, path, FileMode.Truncate, FileAccess.Write);
            fs.Close();
            var dir = GetDirectoryEntry(path);
            dir.DIR_Name = "~" + dir.DIR_Name.Substring(1);
            SetDirectoryEntry(dir);
        }

        /// <summary>
        /// Returns the file and folder names in a directory
        /// </summary>
        internal Dictionary<string, Fat32FileSystemInfo> getChildEntries(uint directoryStartCluster, string path, bool deleted)
        {
            // Builds keys as "NAME.EXT", so a file without an extension is keyed as "NAME.". It
            // skips the terminator, the "." and ".." entries, and 0xE5 entries unless deleted is
            // set.
            var dirs = GetDirectoryEntries(directoryStartCluster);
            Dictionary<string, Fat32FileSystemInfo> entries = new Dictionary<string, Fat32FileSystemInfo>();
            foreach (DirectoryEntry dir in dirs)
            {
                if (dir.FirstByte != 0x00)
                {
                    if (dir.FirstByte != 0xE5 || deleted)
                    {
                        if (dir.DIR_Name != "." && dir.DIR_Name != "..")
                        {
                            // A lookup that throws, or a key that is already present, is logged
                            // and left out rather than failing the whole listing.
                            try
                            {
                                entries.Add(string.Format("{0}.{1}", dir.DIR_Name, dir.DIR_Ext),
                                    GetFileSystemInfo(Path.Combine(path, string.Format("{0}.{1}", dir.DIR_Name, dir.DIR_Ext))));
                            }
                            catch (Exception e)
                            {
                                Logger.AddLogItem($"Attempted to add non file_system_info to directory dictionary.", "Fat32.DataEdit", LogLevels.Error, e);
                            }
                        }
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Reads at the current position in the filestream
        /// Upon success the stream position is 32 bytes higher
        /// </summary>
        /// <param name="reader"></param>
        private DirectoryEntry ReadDirectoryEntry(BinaryReader reader)
        {
            DirectoryEntry dir = new DirectoryEntry();
            // The first byte is peeked and then re-read as part of the name, so the entry's 32
            // bytes are consumed exactly once. This needs a seekable stream.
            long currPos = reader.BaseStream.Position;
            dir.FirstByte = reader.ReadByte();
            reader.BaseStream.Seek(currPos, SeekOrigin.Begin);
            dir.DIR_Name = (new string(reader.ReadChars(8))).TrimEnd(' ');
            dir.DIR_Ext = (new string(reader.ReadChars(3))).TrimEnd(' ');
            dir.DIR_Attr = reader.ReadByte();
            dir.DIR_NTRes = reader.ReadByte();
            dir.DIR_CrtTimeTenth = reader.ReadByte();
            dir.DIR_CrtTime = reader.ReadUInt16();
            dir.DIR_CrtDate = reader.ReadUInt16();
            dir.DIR_LstAccDate = reader.ReadUInt16();
            dir.DIR_FstClusHI = reader.ReadUInt16();
            dir.DIR_WrtTime = reader.ReadUInt16();
            dir.DIR_WrtDate = reader.ReadUInt16();
            dir.DIR_FstClusLO = reader.ReadUInt16();
            dir.DIR_FileSize = reader.ReadUInt32();
            // On ERTFS, the Device attribute marks a large file whose size continues in the
            // creation date field, scaled by 4294967295.
            if ((dir.DIR_Attr & (byte)FileAttributes.Device) == (byte)FileAttributes.Device && IsERTFS)
            {
                // For example, DIR_CrtDate 1 with DIR_FileSize 100 gives 100 + 4,294,967,295 =
                // 4,294,967,395.
                dir.DIR_FileSize += dir.DIR_CrtDate * 4294967295UL;
            }
            return dir;
        }

        /// <summary>
        /// Reads the given fat entry for a given cluster id
        /// </summary>
        /// <param name="cluster">Unmangled cluster ID</param>
        public FatEntry GetFAT(uint cluster, bool isVideo = false)
        {
            FatEntry result = new FatEntry();
            uint clus;
            lock (readLock)
            {
                if (isVideo)
                {
                    // Entries are 4 bytes each from the start of the chosen FAT. Cluster 1,000 is
                    // read 4,000 bytes past that FAT's first sector.
                    setPosition(VideoFatLBA, 4 * cluster);
                }
                else
                {
                    setPosition(FatLBA, 4 * cluster);
                }
                clus = reader.ReadUInt32();
            }
            // The top 4 bits are kept apart as ReservedByte, from 0 to 15. The video allocator in
            // SetNextFat treats values 1, 2 and 3 as markers. A raw value of 0x10000005 gives
            // ReservedByte 1 and nextCluster 5.
            result.ReservedByte = (byte)((clus & 0xF0000000) >> 28);
            clus &= 0x0FFFFFFF;
            result.isBad = false;
            result.isLast = false;
            result.isFree = false;
            // Values from 0xFFFFFF8 up count as end of chain.
            if (clus >= 0xFFFFFF8)
                result.isLast = true;
            else if (clus == 0xFFFFFF7)
                result.isBad = true;
            else if (clus == 0x00000000)
                result.isFree = true;
            else
                result.nextCluster = clus;
            return result;
        }

        /// <summary>
        /// Writes a FAT entry to both FAT tables
        /// </summary>
        /// <param name="cluster">ID to write at</param>
        /// <param name="entry">Entry to write</param>
        public void WriteFat(uint cluster, FatEntry entry, bool isVideo = false)
        {
            if (writer == null)
            {
                throw new NotSupportedException("Stream is not in write mode");
            }
            // The flags are checked in priority order: last, then bad, then free, then a link. A
            // value written as last reads back through GetFAT as last.
            uint value;
            if (entry.isLast)
                value = 0x0FFFFFFF;
            else if (entry.isBad)
                value = 0x0FFFFFF7;
            else if (entry.isFree)
                value = 0x00000000;
            else
                value = entry.nextCluster & 0x0FFFFFFF;
            // The reserved value goes into the top 4 bits, so ReservedByte 2 with nextCluster
            // 0x1234 is written as 0x20001234.
            value |= (uint)(entry.ReservedByte << 28);
            lock (readLock)
            {
                if (isVideo)
                {
                    setPosition(VideoFatLBA, 4 * cluster);
                }
                else
                {
                    setPosition(FatLBA, 4 * cluster);
                }
                writer.Write(value);
                // Both copies are written under the same lock. The second copy sits one FAT size
                // past the first, using FatSize or VideoFatSize as the case may be.
                if (isVideo)
                {
                    setPosition(VideoFatLBA + VideoFatSize, 4 * cluster);
                }
                else
                {
                    setPosition(FatLBA + FatSize, 4 * cluster);
                }
                writer.Write(value);
            }
        }

        /// <summary>
        /// IsNewEntry is true when SetNextFat allocated and linked a cluster, and false when it
        /// only followed an existing link.
        /// </summary>
        public struct NextFat
        {
            public bool IsNewEntry;
            public uint nextCluster;
        }

        /// <summary>
        /// Find the next FAT entry, creating one if required
        /// </summary>
        /// <param name="lastClusterId">Previous cluster</param>
        /// <param name="isVideo">Get a video cluster</param>
        public NextFat SetNextFat(uint lastClusterId, bool isVideo = false)
        {
            FatEntry fat = GetFAT(lastClusterId, isVideo);
            NextFat next = new NextFat();
            if (lastClusterId == 0 || fat.isLast)
            { // we're looking for a new cluster
                if (isVideo)
                {
                    FatEntry entry;
                    uint candidate = lastClusterId + 1;
                    bool hasretried = false;
                    // A first video allocation, with lastClusterId 0, scans from 0. Reaching
                    // cluster 1 or the video cluster count restarts the scan at 0 once, and a
                    // second restart throws.
                    if (lastClusterId == 0)
                        candidate = 0;
                    while (true)
                    {
                        entry = GetFAT(candidate, true);
                        if (candidate == 1 || candidate >= TotalVideoClusters)
                        {
                            if (hasretried)
                            {
                                throw new IOException("Cluster allocation has failed.");
                            }
                            else
                            {
                                hasretried = true;
                                candidate = 0;
                            }
                        }
                        // A ReservedByte-1 entry's nextCluster names an entry elsewhere. The entry
                        // after it, with marker 2 or 3, decides how the block starting here is
                        // handed out.
                        if (entry.ReservedByte == 1)
                        {
                            FatEntry nextEntry = GetFAT(candidate + 1, true);
                            if (nextEntry.ReservedByte == 2)
                            {
                                // The candidate is taken, its follower is freed, and the entry it
                                // pointed to gets a marker-2 link carrying the follower's value.
                                WriteFat(entry.nextCluster, new FatEntry { nextCluster = nextEntry.nextCluster, ReservedByte = 2 }, true);
                                WriteFat(candidate + 1, new FatEntry { isFree = true }, true);
                                if (lastClusterId != 0)
                                {
                                    WriteFat(lastClusterId, new FatEntry { nextCluster = candidate }, true);
                                }
                                WriteFat(candidate, new FatEntry { isLast = true }, true);
                                return new NextFat { IsNewEntry = true, nextCluster = candidate };
                            }
                            else if (nextEntry.ReservedByte == 3)
                            {
                                // len is the block length. Markers 3 sit at candidate + 1 and
                                // candidate + len - 2. For a block at 100 with len 10, taking 100
                                // moves marker 1 to 101 and writes len 9 at 102 and 108, so the
                                // block is described the same way one cluster shorter.
                                uint len = nextEntry.nextCluster;
                                // With len 4, the block at 100 has markers 3 at 101 and 102.
                                // Cluster 100 is freed, marker 1 moves to 102, and cluster 101 is
                                // the one allocated.
                                if (len == 4)
                                {
                                    WriteFat(candidate, new FatEntry { isFree = true }, true);
                                    WriteFat(candidate + 2, entry, true);
                                    WriteFat(entry.nextCluster, new FatEntry { ReservedByte = 2, nextCluster = candidate + 2 }, true);
                                    if (lastClusterId != 0)
                                    {
                                        WriteFat(lastClusterId, new FatEntry { nextCluster = candidate + 1 }, true);
                                    }
                                    WriteFat(candidate + 1, new FatEntry { isLast = true }, true);
                                    return new NextFat { IsNewEntry = true, nextCluster = candidate + 1 };
                                }

                                WriteFat(candidate + 1, entry, true);
                                WriteFat(entry.nextCluster, new FatEntry { ReservedByte = 2, nextCluster = candidate + 1 }, true);
                                WriteFat(candidate + 2, new FatEntry { ReservedByte = 3, nextCluster = len - 1 }, true);
                                WriteFat(candidate + len - 2, new FatEntry { ReservedByte = 3, nextCluster = len - 1 }, true);
                                if (lastClusterId != 0)
                                {
                                    WriteFat(lastClusterId, new FatEntry { nextCluster = candidate }, true);
                                }
                                WriteFat(candidate, new FatEntry { isLast = true }, true);
                                return new NextFat { IsNewEntry = true, nextCluster = candidate };
                            }
                            else
                            {
                                throw new InvalidDataException("Unknown cluster type encountered.");
                            }
                        }
                        else if (entry.ReservedByte == 2)
                        {
                            // A marker-2 entry redirects the scan to the cluster it names.
                            candidate = entry.nextCluster;
                        }
                        else if (entry.isFree)
                        {
                            WriteFat(lastClusterId, new FatEntry { nextCluster = candidate }, false);
                            WriteFat(candidate, new FatEntry { isLast = true }, false);
                            candidate = candidate + 1;
                        }
                        else
                        {
                            throw new InvalidDataException("Unknown cluster type encountered.");
                        }
                    }
                }
                else
                {
                    FatEntry entry;
                    // Scans at most TotalFileClusters entries starting at the previous cluster. It
                    // wraps to 0 once the candidate passes TotalFileClusters; a candidate of 0
                    // also stays 0, because the unsigned 0 - 1 wraps around. With 1,000 clusters
                    // and last cluster 1,000, entry 1,000 is checked first and 1,001 wraps to 0.
                    uint candidate = lastClusterId;
                    for (uint i = 0; i < TotalFileClusters; i++)
                    {
                        if (candidate - 1 >= TotalFileClusters)
                        {
                            candidate = 0;
                        }
                        entry = GetFAT(candidate, false);
                        if (entry.isFree)
                        {
                            next.IsNewEntry = true;
                            next.nextCluster = candidate;
                            // A first allocation, with lastClusterId 0, has no previous entry to
                            // link, so only the new cluster is marked as the end of the chain.
                            if (lastClusterId != 0)
                                WriteFat(lastClusterId, new FatEntry { nextCluster = candidate }, false);
                            WriteFat(candidate, new FatEntry { isLast = true }, false);
                            this.lastFatEntry = candidate;
                            return next;
                        }
                        candidate += 1;
                    }
                    throw new IOException("Cluster allocation has failed.");
                }
            }
            else
            {
                // Continuing a chain requires a plain link without reserved bits.
                if (fat.isFree || fat.isBad || fat.ReservedByte != 0)
                    throw new ArgumentException("The supplied cluster should be a valid following cluster.");
                next.IsNewEntry = false;
                next.nextCluster = fat.nextCluster;
                return next;
            }
        }

        /// <summary>
        /// Writes a (file sector, disk LBA) pair for each byte range, assuming the ranges sit back
        /// to back in contiguous video clusters from startCluster. Starts are rounded down to
        /// multiples of 64 * 47 = 3,008 sectors: a start of 10,000,000 bytes gives 19,531 sectors,
        /// then 305, then 6, and 6 * 3,008 = 18,048.
        /// </summary>
        public void GenerateExtentFileNoFragments(uint startCluster, string targetExtentFilePath, List<long[]> vFileOffsets)
        {
            using (Fat32FileStream extentWriter = new Fat32FileStream(this, targetExtentFilePath, FileMode.Create, FileAccess.ReadWrite))
            {
                using (BinaryWriterEndian bw = new BinaryWriterEndian(extentWriter, isLittleEndian))
                {
                    var currCluster = startCluster;
                    foreach (var item in vFileOffsets)
                    {
                        bw.Write((uint)(item[0] / 512 / 64 / 47) * 64 * 47);
                        bw.Write((uint)GetLBA(currCluster, true));
                        currCluster += (uint)((item[1] - item[0]) / 512 / 64 / 47);
                    }
                    // A final pair marks the end. It takes the last range's end rounded up to
                    // 3,008 sectors, paired with the LBA one cluster past the last one used.
                    bw.Write(vFileOffsets.Select(i => (uint)Math.Ceiling(i[1] / 512d / 64d / 47d) * 64u * 47u).Last());
                    bw.Write((uint)GetLBA(currCluster + 1, true));
                    bw.Flush();
                }
            }
        }

        public void GenerateExtentFile(uint startCluster, string targetExtentFilePath, List<long[]> vFileOffsets)
        {
            short ErtfsOffset = 0;
            // The .ERTFS offset of 63 added to every value here is subtracted again by GetExtents.
            if (Path.GetExtension(targetExtentFilePath).ToUpper() == ".ERTFS")
            {
                // ertfs stream requires that all targets have +63 added
                ErtfsOffset = 63;
            }
            Logger.AddLogItem($"Generating extents file: {targetExtentFilePath}", "Fat32.DataEdit", LogLevels.Info, null);
            // Ranges are sorted by start with nulls first, so First and Last below refer to the
            // lowest and highest ranges.
            vFileOffsets.Sort((i, j) => i != null ? (j != null ? i[0].CompareTo(j[0]) : 1) : -1);
            using (Fat32FileStream extentWriter = new Fat32FileStream(this, targetExtentFilePath, FileMode.Create, FileAccess.ReadWrite))
            {
                using (BinaryWriterEndian bw = new BinaryWriterEndian(extentWriter, isLittleEndian))
                {
                    uint currCluster = startCluster;
                    uint sectorsStoredSoFar = 0;
                    // The first pair maps the first range's start, rounded down to a 3,008-sector
                    // multiple, to the chain's first cluster.
                    long currFirstSector = vFileOffsets.Select(i => (i[0] / 512 / 64 / 47) * 64 * 47).First();
                    bw.Write((uint)(currFirstSector + ErtfsOffset));
                    bw.Write((uint)(GetLBA(currCluster, true) + ErtfsOffset));
                    Logger.AddLogItem($"Extent - fileSector {currFirstSector}, LBA {(uint)(GetLBA(currCluster, true)) + currFirstSector}", "Fat32.DataEdit", LogLevels.Debug, null);

                    // Walks the video FAT chain from startCluster and advances the file sector by
                    // one video cluster, SectorsPerCluster * 47 sectors, per step. It throws on a
                    // free or bad entry and stops at the chain's end.
                    while (true)
                    {
                        FatEntry entry = GetFAT(currCluster, true);
                        if (entry.isFree)
                        {
                            throw new InvalidDataException("FAT encountered isFree");
                        }
                        if (entry.isBad)
                        {
                            throw new InvalidDataException("FAT encountered isBad");
                        }
                        if (entry.isLast)
                        {
                            break;
                        }

                        // Range bounds are bytes, so they are divided by 512 to compare with the
                        // sector counter.
                        long[] curCluster = vFileOffsets.FirstOrDefault(i => currFirstSector >= i[0] / 512 && currFirstSector <= i[1] / 512);
                        if (curCluster == null)
                        {
                            // Outside every range, the counter is moved forward by the gap between
                            // the next range's rounded start and the rounded end of the last range
                            // at or below it. A new pair is then written for the current cluster.
                            // At sector 6,016, with a range ending at 3,008 and the next starting
                            // at 9,024, the counter grows by 6,016.
                            currFirstSector += vFileOffsets.Select(i => (i[0] / 512 / 47 / 64) * 47 * 64).First(_i => _i > currFirstSector)
                                - vFileOffsets.Select(i => (long)Math.Ceiling(i[1] / 512d / 47d / 64d) * 47 * 64).LastOrDefault(_i => _i <= currFirstSector);
                            bw.Write((uint)(currFirstSector + ErtfsOffset));
                            bw.Write((uint)(GetLBA(currCluster, true) + ErtfsOffset));
                            Logger.AddLogItem($"Extent - fileSector {currFirstSector + ErtfsOffset}, LBA {GetLBA(currCluster, true)}" + ErtfsOffset, "Fat32.DataEdit", LogLevels.Debug, null);
                        }
                        // A pair is written only where the chain jumps. It maps the sector that
                        // starts the next cluster to that cluster's LBA, so readers can treat the
                        // sectors between pairs as contiguous.
                        if (entry.nextCluster != currCluster + 1)
                        {
                            //fragmented file segment
                            bw.Write((uint)(currFirstSector + (SectorsPerCluster * 47) + ErtfsOffset));
                            bw.Write((uint)(GetLBA(entry.nextCluster, true) + ErtfsOffset));
                            Logger.AddLogItem($"Extent - fileSector {currFirstSector + (SectorsPerCluster * 47) + ErtfsOffset}, LBA {GetLBA(entry.nextCluster, true) + ErtfsOffset}", "Fat32.DataEdit", LogLevels.Debug, null);
                        }
                        currCluster = entry.nextCluster;
                        sectorsStoredSoFar += SectorsPerCluster * 47;
                        currFirstSector += SectorsPerCluster * 47;
                    }
                    // The end pair uses the highest range's end rounded up, paired with the LBA
                    // one cluster past the chain's last cluster.
                    bw.Write(vFileOffsets.Select(i => (uint)Math.Ceiling(i[1] / 512d / 64d / 47d) * 64u * 47u).Last() + (uint)ErtfsOffset);
                    bw.Write((uint)(GetLBA(currCluster + 1, true) + ErtfsOffset));
                    Logger.AddLogItem($"Extent - fileSector {vFileOffsets.Select(i => (uint)Math.Ceiling(i[1] / 512d / 64d / 47d) * 64u * 47u).Last() + ErtfsOffset}, LBA {GetLBA(currCluster + 1, true) + ErtfsOffset}", "Fat32.DataEdit", LogLevels.Debug, null);
                }
            }
        }

        /// <summary>
        /// Reads extents form a given .EXTENTS file on the filesystem for a given video file
        /// </summary>
        /// <param name="videoPath"></param>
        public List<ExtentRecord> GetExtents(string videoPath)
        {
            // Only the directory of videoPath is used, so every video in one directory gets the
            // same extents file.
            int ertfsOff = 0;
            List<ExtentRecord> extents = new List<ExtentRecord>();
            string directory = Path.GetDirectoryName(videoPath);
            Fat32DirectoryInfo info = GetDirectoryInfo(directory);
            if (info == null)
            {
                throw new FileNotFoundException("Could not find directory", directory);
            }
            Fat32FileInfo finfo = null;
            // Every match overwrites the previous one, so the last matching file in the listing is
            // used, with its own offset.
            foreach (Fat32FileInfo item in info.GetFiles())
            {
                // The last matching file in the listing wins. Its extension alone sets the offset:
                // a stored 18,111 in a .ERTFS file reads back as 18,048.
                if (item.isExtentFile || item.Extension == ".EXTENTS" || item.Extension == ".ERTFS")
                {
                    finfo = item;
                    if (item.Extension == ".ERTFS")
                    {
                        ertfsOff = -63;
                    }
                    else
                    {
                        ertfsOff = 0;
                    }
                }
            }
            if (finfo == null)
            {
                throw new FileNotFoundException("Could not find extents file", videoPath);
            }
            using (Fat32FileStream stream = finfo.Open(FileMode.Open, FileAccess.Read))
            {
                using (BinaryReaderEndian reader = new BinaryReaderEndian(stream, isLittleEndian))
                {
                    // Reads 8-byte pairs until the end of the stream, using the byte order set in
                    // isLittleEndian.
                    while (stream.Position < stream.Length)
                    {
                        ExtentRecord rec = new ExtentRecord();
                        rec.FileSector = (uint)(reader.ReadUInt32() + ertfsOff);
                        rec.HardDriveSector = (uint)(reader.ReadUInt32() + ertfsOff);
                        extents.Add(rec);
                    }
                    return extents;
                }
            }
        }

        /// <summary>
        /// Releases clusters in the FAT32 Table so they can be removed from a file
        /// </summary>
        /// <param name="clusters">Clusters from <see cref="GetFatChain"/></param>
        /// <param name="deleteAll">Deletes all clusters rather than just resetting the end of the chain</param>
        /// <param name="isVideo">If this is a video file</param>
        public void DeleteClusters(List<uint> clusters, bool deleteAll, bool isVideo = false)
        {
            // For clusters 10, 11 and 12 with deleteAll false, 10 becomes the end of the chain and
            // 11 and 12 are freed. Callers therefore pass the list starting at the cluster that
            // should become the new end. An empty list writes nothing.
            if (isVideo)
                throw new NotSupportedException("This operation is not presently supported for video clusters.");
            uint i = 0;
            foreach (uint item in clusters)
            {
                if (i == 0 && !deleteAll)
                    WriteFat(item, new FatEntry { isLast = true });
                else
                    WriteFat(item, new FatEntry { isFree = true });
                i++;
            }
        }

        /// <summary>
        /// Returns the absolute sector for the first cluster
        /// </summary>
        /// <param name="cluster"></param>
        public long GetLBA(uint cluster, bool isVideo = false, ulong videoClusterBeginLBA = 0)
        {
            // Returns a partition-relative sector. Clusters are numbered from 2, so the cluster
            // must be at least 2. The product is computed in 32-bit unsigned arithmetic before it
            // is widened. File cluster 10 with a start of 30,032 and 64 sectors per cluster gives
            // 30,032 + 8 * 64 = 30,544. Video cluster 5 with a start of 200,016 gives 200,016 + 3
            // * 3,008 = 209,040.
            ulong lba;
            if (isVideo)
            {
                if (videoClusterBeginLBA == 0)
                {
                    lba = VideoClusterBeginLBA + ((cluster - 2) * (SectorsPerCluster * 47));
                }
                else
                {
                    lba = videoClusterBeginLBA + ((cluster - 2) * (SectorsPerCluster * 47));
                }
            }
            else
            {
                lba = ClusterBeginLBA + ((cluster - 2) * SectorsPerCluster);
            }
            return (long)lba;
        }

        /// <summary>
        /// Inverts GetLBA, and integer division maps any sector inside a cluster to that cluster.
        /// With 64 sectors per cluster, LBA 30,544 gives (30,544 - 30,032) / 64 + 2 = 10. The LBA
        /// must not lie before the chosen cluster area.
        /// </summary>
        public uint GetClusterFromLBA(ulong lba, bool isVideo = false, long videoClusterBeginLBA = 0)
        {
            uint cluster;
            if (isVideo)
            {
                if (videoClusterBeginLBA == 0)
                {
                    cluster = (uint)(((lba - VideoClusterBeginLBA) / (SectorsPerCluster * 47)) + 2);
                }
                else
                {
                    cluster = (uint)((((long)lba - videoClusterBeginLBA) / (SectorsPerCluster * 47)) + 2);
                }
            }
            else
            {
                cluster = (uint)(((lba - ClusterBeginLBA) / (SectorsPerCluster)) + 2);
            }
            return cluster;
        }

        /// <summary>
        /// With partition start 2,048, sector 32 and offset 4,000, this seeks to (32 + 2,048) * 512
        /// + 4,000 = 1,068,960.
        /// </summary>
        private void setPosition(ulong sectorAddress, uint offset)
        {
            BaseStream.Seek((long)((sectorAddress + PartitionStartLBA) * sectorSize) + offset, SeekOrigin.Begin);
        }

        /// <summary>
        /// Overload resolution chooses this form only when the second argument is a bool or is
        /// omitted. A numeric second argument, as in setPosition(0, 0), selects the
        /// sector-and-offset form.
        /// </summary>
        private void setPosition(uint cluster, bool isVideo = false, ulong videoClusterBeginLBA = 0)
        {
            setPosition((ulong)GetLBA(cluster, isVideo, videoClusterBeginLBA), 0);
        }
    }
}
