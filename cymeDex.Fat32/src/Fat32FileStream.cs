/*
 * Presents a file on a FAT32 volume as a seekable Stream that keeps one cluster of data in memory
 * at a time. On opening, the stream builds the file's list of clusters, either by following FAT
 * entries from its start cluster or, for a video whose data lies elsewhere, from disk extents. It
 * then loads the cluster under the current position. Reads and writes copy between the caller's
 * array and that buffer; crossing a cluster boundary writes the buffer back for writers, loads the
 * next cluster, and grows the chain through the file system when a writer runs past its end. Video
 * files use clusters 47 times larger and may expose only a window of the file that begins at a
 * virtual offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using pHM.DVBLib.Common;

namespace cymeDex.Fat32
{
    public class Fat32FileStream : Stream
    {
        /// <summary>
        /// One cluster of file data, allocated on the first load and reused for every later
        /// cluster.
        /// </summary>
        private byte[] dataBuffer;
        /// <summary>
        /// Count of valid bytes in dataBuffer: a full cluster after a load, zero before the first
        /// load or when the chain is empty. Reads and writes stop at this bound before loading the
        /// next cluster.
        /// </summary>
        private int dataReadBytes;
        /// <summary>
        /// Byte position counted from the start of the first cluster in clusterChain, so it
        /// includes virtualStartPosition; Position subtracts that back out.
        /// </summary>
        private long dataPosition;
        /// <summary>
        /// Index into clusterChain of the cluster now held in dataBuffer (dataPosition /
        /// clusterSize at load time), not a disk sector number. Flush writes back to the cluster at
        /// this index.
        /// </summary>
        private uint currentSector;
        private uint currentCluster;
        /// <summary>
        /// Bytes per cluster: sectors per cluster times 512, times 47 for video files. For example,
        /// 8 sectors per cluster give 4096 bytes for a normal file and 192512 for a video.
        /// </summary>
        private int clusterSize;
        /// <summary>
        /// Offset of a video's virtual start inside the first cluster of the chain; zero for other
        /// files.
        /// </summary>
        private int virtualStartPosition;

        private bool isVideo;
        private bool isLastCluster;
        private FileMode mode;
        private FileAccess access;
        private Fat32FileSystem fileSystem;
        private long lengthSet;
        private List<uint> clusterChain;
        private Fat32FileInfo fat32FileInfo;
        private List<ExtentRecord> extents;
        /// <summary>
        /// Difference between where a video's first extent lies on disk and the LBA of its start
        /// cluster. A nonzero value switches InitInternal to the cluster list built from extents,
        /// which is read-only.
        /// </summary>
        private long offset;

        private bool hasLength;
        private string path;

        /// <summary>
        /// The lock is taken before the directory is touched, so the catch below can give it back
        /// if the open fails. Readers only call CheckLock and fail when it returns false. After the
        /// file is found, the length and start cluster are fixed from the directory entry and any
        /// virtual offsets, and InitInternal builds the chain and loads the first cluster.
        /// </summary>
        public Fat32FileStream(Fat32FileSystem fileSystem, string path, FileMode mode, FileAccess access, bool isVideo = false)
        {
            SetPath(path);
            this.fileSystem = fileSystem;
            this.mode = mode;
            this.access = access;
            this.isVideo = isVideo;
            if (this.access == FileAccess.Read)
            {
                if (!this.fileSystem.CheckLock(this.Path))
                    throw new IOException("File in use");
            }
            else if (!this.fileSystem.RequestLock(this.Path))
                throw new IOException("File in use");

            try
            {
                switch (mode)
                {
                    case FileMode.CreateNew:
                    case FileMode.Create:
                        // CreateNew fails on an existing path, while Create passes straight to
                        // CreateZero either way. The existence check after CreateZero confirms the
                        // entry is there before it is read.
                        if (mode == FileMode.CreateNew && Fat32File.Exists(this.fileSystem, path))
                            throw new IOException(String.Format("Unable to create file {0} because it already exists.", path));
                        Fat32File.CreateZero(this.fileSystem, path, isVideo, FileAttributes.Archive, 0, null);
                        if (!Fat32File.Exists(this.fileSystem, path))
                            throw new FileNotFoundException("File not found", path);
                        this.fat32FileInfo = new Fat32FileInfo(this.fileSystem, path);
                        this.fat32FileInfo.Refresh();
                        break;
                    case FileMode.Open:
                    case FileMode.Truncate:
                        if (!Fat32File.Exists(this.fileSystem, path))
                            throw new FileNotFoundException("File not found", path);
                        this.fat32FileInfo = new Fat32FileInfo(this.fileSystem, path);
                        this.fat32FileInfo.Refresh();
                        break;
                    case FileMode.Append:
                    case FileMode.OpenOrCreate:
                        throw new NotSupportedException();
                }
            }
            catch
            {
                // The lock taken above is given back when the file cannot be opened.
                if (this.access != FileAccess.Read)
                    this.fileSystem.RemoveLock(this.Path);
                throw;
            }

            // If the extents cannot be read, the failure is only logged. offset stays zero, so
            // InitInternal follows the FAT chain instead.
            if (this.fat32FileInfo.IsVideo && this.mode != FileMode.Create && this.mode != FileMode.CreateNew)
                try
                {
                    this.extents = this.fileSystem.GetExtents(this.fat32FileInfo.FullName);
                    //if there is an extent
                    //and its above the standard eof for this file
                    //then translate it to zero
                    //use it, because chances are the file is still being downloaded
                    //and as we play it, the file grows, so we need to read the new data from the new start
                    this.offset = this.extents[0].HardDriveSector - this.fileSystem.GetLBA(this.fat32FileInfo.StartClusterId, true, 0);
                    if (this.offset != 0)
                        Logger.AddLogItem(
                            String.Format("Video {0} starts at {1}; translating",
                                    this.fat32FileInfo.FullName,
                                    this.offset),
                            "Fat32FileStream",
                            LogLevels.Info);
                }
                catch (Exception er)
                {
                    Logger.AddLogItem(
                        "Unable to get file extents to find video",
                        "Fat32FileStream",
                        LogLevels.Info,
                        er);
                }

            // Virtual offsets are only accepted on videos. When VFileEndOffset is set, the length
            // is the window between the two offsets: a start of 1000 and an end of 5000 give 4000
            // bytes. Otherwise the length is the directory length, even when only a start offset
            // is set.
            if ((this.fat32FileInfo.VFileEndOffset > 0 || this.fat32FileInfo.VFileStartOffset > 0) && !this.fat32FileInfo.IsVideo)
                throw new ArgumentException(String.Format("File {0} is not a video but has a virtual start position specified", this.fat32FileInfo.FullName));
            //calculate length of virtual file
            if (this.fat32FileInfo.VFileEndOffset > 0)
                this.lengthSet = this.fat32FileInfo.VFileEndOffset - this.fat32FileInfo.VFileStartOffset;
            else
                this.lengthSet = this.fat32FileInfo.Length;

            if (this.fat32FileInfo.VFileStartOffset > 0)
            {
                //look for cluster containing this address
                //if we find it, set the starting cluster of the playback to be it
                //if we dont find it, throw an exception
                List<ExtentRecord> startExtents = this.fileSystem.GetExtents(this.fat32FileInfo.FullName);
                // Picks the extent with the greatest FileSector at or below the start sector;
                // LINQ's Last throws if every extent begins later. Example: a VFileStartOffset of
                // 5,000,000 is sector 9765. With the extent at FileSector 0, 9765 / 64 / 47 = 3,
                // so the start cluster lies three clusters past that extent's own cluster.
                ExtentRecord er = startExtents.OrderBy(x => x.FileSector).Last(x =>
                    x.FileSector <= (this.fat32FileInfo.VFileStartOffset / 512));
                //find the nearest cluster before the virtual file start offset, so we can get our start cluster
                //and so we have our current fileposition, regardless if we failed to find the exact start sector
                this.currentCluster = this.fileSystem.GetClusterFromLBA(er.HardDriveSector,
                    true, (long)this.fileSystem.VideoClusterBeginLBA) +
                    (uint)(((this.fat32FileInfo.VFileStartOffset / 512) - er.FileSector) / 64 / 47);
                // The chain later built from currentCluster begins at that cluster, so the
                // remainder marks where Position 0 falls inside it. For example, 5,000,000 %
                // 1540096 = 379712, and dataPosition starts there.
                this.virtualStartPosition = (int)(this.fat32FileInfo.VFileStartOffset % 1540096);
                this.dataPosition = this.virtualStartPosition;
            }
            else
            {
                this.currentCluster = this.fat32FileInfo.StartClusterId;
            }

            // Only this constructor sets HasLength, so lengthSet keeps the value computed above
            // instead of InitInternal's one-cluster default.
            SetHasLength(true);
            InitInternal(this.fileSystem, this.currentCluster, mode, access, this.fat32FileInfo.IsVideo);
        }

        /// <summary>
        /// Opens a bare cluster chain with no directory entry, path or lock. HasLength stays false,
        /// so Length throws, lengthSet is one cluster, and SetLength leaves every directory entry
        /// alone.
        /// </summary>
        public Fat32FileStream(Fat32FileSystem fileSystem, uint startCluster, FileMode mode, FileAccess access, bool isVideo = false)
        {
            InitInternal(fileSystem, startCluster, mode, access, isVideo);
        }

        /// <summary>
        /// Offset of dataPosition inside the loaded cluster. With 4096-byte clusters, position
        /// 10000 and cluster index 2 loaded, it is 10000 - 8192 = 1808.
        /// </summary>
        private int dataPositionPos
        {
            get
            {
                return (int)(this.dataPosition - (this.currentSector * (long)this.clusterSize));
            }
        }

        public bool HasLength
        {
            get
            {
                return this.hasLength;
            }
        }

        private void SetHasLength(bool value)
        {
            this.hasLength = value;
        }

        /// <summary>
        /// Throws for streams opened by start cluster, which never set HasLength.
        /// </summary>
        public override long Length
        {
            get
            {
                if (HasLength)
                    return lengthSet;
                else
                    throw new NotSupportedException("This filesystem cannot provide the length of the file like this ;(");
            }
        }

        public override bool CanWrite
        {
            get
            {
                return (this.access != FileAccess.Read);
            }
        }

        /// <summary>
        /// Reported relative to the virtual start, so a video window begins at 0. Setting it is a
        /// Seek from Begin, which adds the virtual start back.
        /// </summary>
        public override long Position
        {
            get
            {
                return this.dataPosition - this.virtualStartPosition;
            }
            set
            {
                Seek(value, SeekOrigin.Begin);
            }
        }

        public override bool CanSeek
        {
            get
            {
                return true;
            }
        }

        public override bool CanRead
        {
            get
            {
                return (this.access != FileAccess.Write);
            }
        }

        public string Path
        {
            get
            {
                return this.path;
            }
        }

        private void SetPath(string value)
        {
            this.path = value;
        }

        /// <summary>
        /// Shared tail of both constructors. clusterSize must be set before the chain is built and
        /// before LoadNextSector sizes its buffer. Writers are refused before the extent-built list
        /// is made, because that list is read-only. Truncate and Append act on the finished chain,
        /// and the final load fills the buffer for the current position.
        /// </summary>
        private void InitInternal(Fat32FileSystem fileSystem, uint startCluster, FileMode mode, FileAccess access, bool isVideo)
        {
            this.fileSystem = fileSystem;
            this.currentCluster = startCluster;
            this.isVideo = isVideo;
            this.mode = mode;
            this.access = access;
            this.clusterSize = this.fileSystem.BootSector.BPB_SecPerClus * 512 * (this.isVideo ? 47 : 1);
            if (!HasLength)
                this.lengthSet = this.clusterSize;
            if (this.offset != 0)
            {
                if (access == FileAccess.ReadWrite ||
                    access == FileAccess.Write)
                {
                    throw new InvalidOperationException("File is fragmented, cannot write to it");
                }
                //build cluster list from extents
                GetClustersFromExtents();
            }
            else
                GetClusterChain();
            switch (mode)
            {
                case FileMode.Truncate:
                    this.SetLength(0);
                    break;
                case FileMode.Append:
                    this.Seek(0, SeekOrigin.End);
                    break;
                default:
                    break;
            }
            LoadNextSector();
        }

        /// <summary>
        /// Walks FAT entries from currentCluster and adds each cluster before checking its entry,
        /// so the cluster whose entry is marked last is still part of the chain. A repeated
        /// cluster, a free or bad entry, or a nonzero reserved byte on a video entry aborts with
        /// IOException, so a damaged FAT cannot make this loop run forever.
        /// </summary>
        private void GetClusterChain()
        {
            uint cluster = this.currentCluster;
            this.clusterChain = new List<uint>();
            HashSet<uint> visitedClusters = new HashSet<uint>();
            while (true)
            {
                // Tests the field, which the loop never changes, so this returns at once only for
                // a chain that starts at cluster 0, giving an empty list.
                if (this.currentCluster == 0)
                    return;

                if (!visitedClusters.Add(cluster))
                    throw new IOException("Invalid FAT chain; encountered loop");
                FatEntry entry = fileSystem.GetFAT(cluster, this.isVideo);
                this.clusterChain.Add(cluster);
                if (entry.isLast)
                    return;
                if (entry.isFree)
                    throw new IOException("Invalid FAT chain; encountered free");
                if (entry.isBad)
                    throw new IOException("Invalid FAT chain; encountered bad");
                if (this.isVideo && entry.ReservedByte != 0)
                    throw new IOException("Unexpected reserved byte in FAT entry");
                cluster = entry.nextCluster;
            }
        }

        /// <summary>
        /// Treats each extent as a contiguous run of clusters: for each pair of neighbouring
        /// extents, it adds every cluster number from the first one's cluster up to, but not
        /// including, the next one's. For extents at clusters 100 and 104, it adds 100 to 103.
        /// currentCluster becomes the first extent's cluster.
        /// </summary>
        private void GetClustersFromExtents()
        {
            this.currentCluster = this.fileSystem.GetClusterFromLBA(this.extents.First().HardDriveSector,
                         true);
            this.clusterChain = new List<uint>();
            for (int e=0;e<this.extents.Count-1;e++)
            {
                ExtentRecord er = this.extents[e];
                ExtentRecord er_next = this.extents[e + 1];
                for (uint cluster = this.fileSystem.GetClusterFromLBA(er.HardDriveSector,
                             true); cluster < this.fileSystem.GetClusterFromLBA(
                             er_next.HardDriveSector,
                             true); cluster++)
                {
                    this.clusterChain.Add(cluster);
                }
            }
        }

        /// <summary>
        /// Loads the cluster that holds dataPosition, after a writer's current buffer has been
        /// written back. The index is dataPosition / clusterSize, so callers move dataPosition
        /// first and then call this.
        /// </summary>
        private void LoadNextSector()
        {
            if (this.dataBuffer == null)
                this.dataBuffer = new byte[this.clusterSize];
            // Writes the buffer to clusterChain[currentSector] before currentSector moves on. This
            // is skipped while dataReadBytes is zero, as nothing has been loaded yet.
            if (this.access != FileAccess.Read && this.dataReadBytes > 0)
                Flush();
            // When a writer's position sits exactly one cluster past the chain's end, one more
            // cluster is linked after the last one; LastOrDefault gives 0 for an empty chain.
            // Example: 2 clusters of 4096 bytes and position 8192 give index 2, so a third cluster
            // is added.
            if (this.access != FileAccess.Read &&
                this.clusterChain.Count == (this.dataPosition / this.clusterSize)
                )
                this.clusterChain.Add(this.fileSystem.SetNextFat(this.clusterChain.LastOrDefault(), this.isVideo).nextCluster);
            if (this.clusterChain.Count > 0)
            {
                int f_index = (int)(this.dataPosition / this.clusterSize);
                // A position further past the end, or any position past the end for a reader,
                // throws here.
                if (this.clusterChain.Count <= f_index)
                    throw new EndOfStreamException("Unexpected end of cluster chain");
                // Write-only streams skip the disk read and treat the whole buffer as valid. Bytes
                // left from the previous cluster stay in it and are written back unless they are
                // overwritten.
                if (this.access == FileAccess.Write)
                {
                    this.dataReadBytes = this.dataBuffer.Length;
                }
                else
                    this.dataReadBytes = this.fileSystem.GetClusters(this.dataBuffer, 0, 1,
                        this.clusterChain[f_index], this.isVideo);
                // A short read means the disk ended inside the chain.
                if (this.dataReadBytes < this.clusterSize)
                    throw new EndOfStreamException("Unexpected end of disk");
                this.currentSector = (uint)(this.dataPosition / this.clusterSize);
                // True when the loaded cluster is the last one in the chain.
                this.isLastCluster = (this.clusterChain.Count - 1 == (this.dataPosition / this.clusterSize));
            }
            else
            {
                this.dataReadBytes = 0;
                this.currentSector = 0;
                this.isLastCluster = true;
            }
        }

        public override void Close()
        {
            // The final flush writes the buffered cluster while the lock is still held; only a
            // writer took the lock, so only a writer releases it.
            if (this.access != FileAccess.Read)
            {
                Flush();
                if (this.Path != null)
                    this.fileSystem.RemoveLock(this.Path);
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // A writer's length first grows to cover the data written so far, which the flush on
            // loading the next cluster would no longer see once the position has moved back.
            if (this.access != FileAccess.Read && this.dataPosition > this.lengthSet)
                SetLength(this.dataPosition);
            // No target is checked against the chain here. A position past the end throws in
            // LoadNextSector, except that a writer exactly one cluster past the end gets a new
            // cluster.
            long position = this.dataPosition;

            if (origin == SeekOrigin.Begin)
                position = offset + this.virtualStartPosition;
            else if (origin == SeekOrigin.Current)
                position = this.dataPosition + offset;
            else if (origin == SeekOrigin.End)
            {
                // A Length of 0 counts as unknown, so an empty file cannot be sought from its end.
                // Example: Length 4000, offset -100 and virtual start 379712 give 383612, which
                // Position reports back as 3900.
                if (this.Length != 0)
                {
                    //from back
                    position = this.Length + offset + this.virtualStartPosition;
                }
                else
                    throw new NotSupportedException("Unable to seek from end; no length known?");
            }
            this.dataPosition = position;
            // Loading here also writes back a writer's buffer, so a seek commits buffered data.
            LoadNextSector();

            return this.Position;
        }

        /// <summary>
        /// Count is clamped to the logical length and, on the last cluster, to the bytes left in
        /// the buffer. When more is wanted than the buffer holds, the rest of the buffer is copied,
        /// and then whole clusters follow until the request is met. Example with 4096-byte
        /// clusters: position 4000 and count 500 copy 96 bytes, load cluster 1, and copy the other
        /// 404.
        /// </summary>
        public override int Read(byte[] array, int offset, int count)
        {
            if (this.access == FileAccess.Write)
                throw new NotSupportedException();
            if (HasLength && ((this.Position + count) > this.Length))
                count = (int)(this.Length - this.Position);

            //if we are on the last cluster in the chain
            //we dont want to read above the length of the hexdata
            //otherwise we will read quite a bit of zeros and
            //choke the decryption
            if (this.isLastCluster && count > (this.dataReadBytes - this.dataPositionPos))
                count = this.dataReadBytes - this.dataPositionPos;

            if (count > (this.dataReadBytes - this.dataPositionPos))
            {
                long count_read = 0;

                Array.Copy(this.dataBuffer, this.dataPositionPos,
                    array, offset, this.dataReadBytes - this.dataPositionPos);
                count_read += (this.dataReadBytes - this.dataPositionPos);
                this.dataPosition += (this.dataReadBytes - this.dataPositionPos);
                // Each pass starts at a cluster boundary, so dataPositionPos is 0 after the load.
                while (count_read < count)
                {
                    LoadNextSector();
                    // The test is strict: a remainder of exactly one cluster takes the else
                    // branch. That branch copies the whole buffer and ends the loop with
                    // dataPosition on the next boundary.
                    if ((count - count_read) < this.dataReadBytes)
                    {
                        Array.Copy(this.dataBuffer, this.dataPositionPos,
                            array, offset + count_read,
                            count - count_read);
                        this.dataPosition += (count - count_read);
                        count_read += (count - count_read);
                        return (int)count_read;
                    }
                    else
                    {
                        Array.Copy(this.dataBuffer, this.dataPositionPos,
                            array, offset + count_read, this.dataReadBytes);
                        count_read += this.dataReadBytes;
                        this.dataPosition += this.dataReadBytes;
                    }
                }
                return (int)count_read;
            }
            else
            {
                Array.Copy(this.dataBuffer, this.dataPositionPos, array, offset, count);
                this.dataPosition += count;
                return count;
            }
        }

        public override int ReadByte()
        {
            if (this.access == FileAccess.Write)
                throw new NotSupportedException();
            // Past the logical length there is no byte, even where the cluster holds more.
            if (HasLength && this.Position >= this.Length)
                return -1;
            // The byte under the position is returned after the increment, so dataPositionPos
            // already points one past it, hence the -1.
            if (this.dataPositionPos < this.dataReadBytes)
            {
                this.dataPosition++;
                return this.dataBuffer[this.dataPositionPos - 1];
            }
            else
            {
                // The buffer is used up, so the cluster starting at the current position is loaded
                // before the byte is taken.
                LoadNextSector();
                if (this.isLastCluster && 1 > (this.dataReadBytes - this.dataPositionPos))
                    throw new EndOfStreamException("Unexpected end of file when trying to read a byte");
                if (this.dataReadBytes == 0)
                    return -1;
                this.dataPosition++;
                return this.dataBuffer[this.dataPositionPos - 1];
            }
        }

        /// <summary>
        /// A count that fits in the buffer is only copied; it stays buffered until Flush, Seek, a
        /// cluster change or Close writes it. Larger writes fill the rest of the buffer, flush it,
        /// and then fill cluster after cluster. Example with 4096-byte clusters: position 4000 and
        /// 500 bytes fill 96, write cluster 0, and put 404 at the start of cluster 1.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (this.access == FileAccess.Read)
                throw new NotSupportedException();
            // An empty chain leaves dataReadBytes at zero; treating the buffer as one full cluster
            // lets the first write land in it.
            if (this.dataReadBytes == 0)
                this.dataReadBytes = this.clusterSize;

            int writeCount = 0;

            if (count > (this.dataReadBytes - this.dataPositionPos))
            {
                Array.Copy(buffer, offset, this.dataBuffer, this.dataPositionPos,
                    this.dataReadBytes - this.dataPositionPos);
                writeCount += this.dataReadBytes - this.dataPositionPos;
                this.dataPosition += this.dataReadBytes - this.dataPositionPos;
            }
            else
            {
                Array.Copy(buffer, offset, this.dataBuffer, this.dataPositionPos, count);
                this.dataPosition += count;
                writeCount += count;
                return;
            }

            //write granularity is cluster size, so we need
            //to force clusters out to disk before being
            //able to continue any sort of writing.
            Flush();
            while (writeCount < count)
            {
                // On the last cluster, a new cluster is linked after clusterChain[currentSector]
                // before moving on. Otherwise LoadNextSector moves to the existing next cluster,
                // reading it from disk for ReadWrite streams.
                if (this.isLastCluster)
                {
                    this.clusterChain.Add(this.fileSystem.SetNextFat(this.clusterChain[(int)this.currentSector], this.isVideo).nextCluster);
                    this.isLastCluster = false;
                    LoadNextSector();
                }
                else
                    LoadNextSector();
                if ((count - writeCount) < this.dataReadBytes)
                {
                    Array.Copy(buffer, offset + writeCount,
                        this.dataBuffer, this.dataPositionPos,
                        count - writeCount);
                    this.dataPosition += (count - writeCount);
                    writeCount += (count - writeCount);
                    return;
                }
                else
                {
                    Array.Copy(buffer, offset + writeCount, this.dataBuffer, this.dataPositionPos, this.dataReadBytes);
                    writeCount += this.dataReadBytes;
                    this.dataPosition += this.dataReadBytes;
                }
            }
        }

        /// <summary>
        /// Applies Write's cluster-extension rule only when the position has reached the end of the
        /// buffer; the byte itself is only buffered.
        /// </summary>
        public override void WriteByte(byte value)
        {
            if (this.access == FileAccess.Read)
                throw new NotSupportedException();
            if (this.dataPositionPos >= this.dataReadBytes)
            {
                if (this.isLastCluster)
                {
                    this.clusterChain.Add(this.fileSystem.SetNextFat(this.clusterChain[(int)this.currentSector], this.isVideo).nextCluster);
                    this.isLastCluster = false;
                    LoadNextSector();
                }
                else
                    LoadNextSector();
            }
            this.dataBuffer[this.dataPositionPos] = value;
            this.dataPosition++;
        }

        /// <summary>
        /// Reshapes the cluster chain, then sets lengthSet and currentCluster from the result. For
        /// streams with a directory entry, it also records the first cluster, the modification time
        /// and the length. Growing links clusters until the chain covers the value: 2 clusters of
        /// 4096 bytes and a value of 10000 add one, giving 12288. Shrinking to 5000 out of 5
        /// clusters keeps clusters 0 and 1.
        /// </summary>
        public override void SetLength(long value)
        {
            // Zero keeps only the first cluster, as the end of the chain, and frees the rest; an
            // empty chain stays empty.
            if (value == 0)
            {
                //delete all clusters in chain except the first and set eof
                this.fileSystem.DeleteClusters(this.clusterChain, false, this.isVideo);
                this.clusterChain = this.clusterChain.Take(1).ToList();
                this.currentCluster = 0;
                this.currentSector = 0;
            }
            else if (value > this.lengthSet)
            {
                //allocate more clusters
                long length = ((long)this.clusterChain.Count) * this.clusterSize;
                while (value > length)
                {
                    this.clusterChain.Add(this.fileSystem.SetNextFat(this.clusterChain.LastOrDefault(), this.isVideo).nextCluster);
                    length += this.clusterSize;
                }
                this.isLastCluster = false;
            }
            else if (value != this.Length)
            {
                //trim off as many clusters as required
                this.fileSystem.DeleteClusters(this.clusterChain.GetRange((int)(value / this.clusterSize), this.clusterChain.Count - (int)(value / this.clusterSize)), false, this.isVideo);
                // The first cluster of that range is kept as the end of the chain; the freed ones
                // leave the list too.
                this.clusterChain.RemoveRange((int)(value / this.clusterSize) + 1, this.clusterChain.Count - (int)(value / this.clusterSize) - 1);
            }
            this.lengthSet = value;
            if (this.clusterChain.Count > 0)
                this.currentCluster = this.clusterChain[0];
            else
                this.currentCluster = 0;
            if (HasLength)
            {
                ushort[] dt = Misc.DateTimeToDos(DateTime.Now);
                this.fat32FileInfo.DirectoryEntry.DIR_WrtDate = dt[1];
                this.fat32FileInfo.DirectoryEntry.DIR_WrtTime = dt[0];
                // The 32-bit first cluster is split between the entry's high and low halves; for
                // example, 0x00012345 becomes 0x0001 and 0x2345.
                this.fat32FileInfo.DirectoryEntry.DIR_FstClusHI = (ushort)((this.currentCluster & 0xFFFF0000) >> 16);
                this.fat32FileInfo.DirectoryEntry.DIR_FstClusLO = (ushort)this.currentCluster;
                this.fat32FileInfo.UpdateFileLength(this.lengthSet);
            }
        }

        /// <summary>
        /// Each pair holds a start and an end file sector. For each sector, the extent beginning at
        /// or before it is mapped to a cluster, and every chain cluster numbered between the two
        /// results is collected. The collected clusters are then dropped from clusterChain. This
        /// relies on extents, which only the video path of the path constructor fills.
        /// </summary>
        public void GarbageCollect(List<long[]> vfileOffsets)
        {
            //find history of clusters to delete
            List<uint> deleteClusters = new List<uint>();
            foreach (long[] offsetPair in vfileOffsets)
            {
                deleteClusters.AddRange(this.clusterChain.Where(x =>
                    (x >= this.fileSystem.GetClusterFromLBA(this.extents.Where(y => y.FileSector <= offsetPair[0]).
                        OrderBy(y=>y.FileSector).LastOrDefault().HardDriveSector)) &&
                    (x <= this.fileSystem.GetClusterFromLBA(this.extents.Where(y => y.FileSector <= offsetPair[1]).
                        OrderBy(y=>y.FileSector).LastOrDefault().HardDriveSector))));
            }

            // The stream closes first, so its final flush still writes to the chain as loaded.
            Close();

            // Only the in-memory list changes here; the directory entry and FAT are not updated by
            // this call.
            this.clusterChain.RemoveAll(x => deleteClusters.Contains(x));
        }

        /// <summary>
        /// Always writes the whole buffer as one cluster to clusterChain[currentSector], so the
        /// smallest write to disk is a cluster. The length grows first so that it covers the
        /// position: with position 5000 and lengthSet 4096, the length becomes 5000.
        /// </summary>
        public override void Flush()
        {
            if (this.dataPosition > this.lengthSet)
                SetLength(this.dataPosition);
            if (this.clusterChain.Count > 0)
                this.fileSystem.WriteClusters(this.dataBuffer, 0, 1, this.clusterChain[(int)this.currentSector], this.isVideo);
        }

        /// <summary>
        /// The flag is ignored; both overloads do the same.
        /// </summary>
        public void Flush(bool flushToDisk)
        {
            Flush();
        }

        /// <summary>
        /// Disposing only closes, so a writer's last flush and lock release also happen through
        /// using blocks.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Close();
        }

        /// <summary>
        /// The begin and end methods for asynchronous reads and writes all throw; only the
        /// synchronous calls are supported.
        /// </summary>
        public override IAsyncResult  BeginRead(byte[] array, int offset, int numBytes, AsyncCallback userCallback, object stateObject)
        {
            throw new NotSupportedException();
        }

        public override IAsyncResult BeginWrite(byte[] array, int offset, int numBytes, AsyncCallback userCallback, object stateObject)
        {
            throw new NotSupportedException();
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }
    }

}
