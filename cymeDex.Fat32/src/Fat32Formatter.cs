using System;
using System.IO;
using pHM.DVBLib.Common;

namespace cymeDex.Fat32
{
	/// <summary>
	/// In-memory form of the FSInfo sector. GetFSInfo writes its fields in this order.
	/// </summary>
	public struct FS_Info//512bytes
	{
		public string Signiture1;//"RRaA"
		public byte[] Reserved1;//480bytes
		public string Signiture2;//"rrAa"
		public uint FreeClusters;
		public uint MostRecentCluster;
		public byte[] Reserved2;//14bytes
		public ushort FSInfo_Sig;
	};

	/// <summary>
	/// In-memory form of the boot sector. GetBootSector writes it field by field, in declaration
	/// order, so the field order defines the byte layout.
	/// </summary>
	public struct Fat32BootSector//512bytes exacly
	{
		public byte[] BS_jmpBoot;//3
		public string BS_OEMName;//8
		public ushort BPB_BytsPerSec;//512
		public byte BPB_SecPerClus;
		public ushort BPB_RsvdSecCnt;//32
		public byte BPB_NumFATs;//2
		public ushort BPB_RootEntCnt;//0
		public ushort BPB_TotSec16;//0
		public byte BPB_Media;//0xF8
		public ushort BPB_FATSz16;//0
		public ushort BPB_SecPerTrk;
		public ushort BPB_NumHeads;
		public uint BPB_HiddSec;
		public uint BPB_TotSec32;
		public uint BPB_FATSz32;
		public ushort BPB_ExtFlags;//0
		public ushort BPB_FSVer;//0:0
		public uint BPB_RootClus;
		public ushort BPB_FSInfo;//1
		public ushort BPB_BkBootSec;//6
		public byte[] BPB_Reserved;//12bytes
		public byte BS_DrvNum;//128
		public byte BS_Reserved1;
		public byte BS_BootSig;//0x29
		public uint BS_VolID;
		public string BS_VolLab;//11
		public string BS_FilSysType;//"FAT32"
		public byte[] boot_code;//420bytes
		public ushort boot_sig;//0xAA55
	};

	public enum Attribute : int
	{
		ReadOnly = 0x01,
		Hidden = 0x02,
		System = 0x04,
		VolumeLabel = 0x08,
		Subdirectory = 0x10,
		Archive = 0x20,
		Device = 0x40,
		Unused = 0x80
	}

	public struct ExtentRecord {
		public uint FileSector;
		public uint HardDriveSector;
	}

	public struct FatEntry {
		public bool isBad;
		public bool isLast;
		public bool isFree;
		public uint nextCluster;
		public byte ReservedByte;
	}

	/// <summary>
	/// Writes the FAT32 structures onto a stream. The caller keeps ownership of the stream.
	/// </summary>
	public class Fat32Formatter
	{
		private FileStream _diskStream;
		private BinaryWriter _diskWriter;
		private bool isPartition;
		private bool fullFormat = false;
		private bool isXTV = true;

		/// <summary>
		///	Creates a formatter to format a disk.
		/// </summary>
		/// <param name="diskStream">The stream that will be used to write to the disk (The file stream must have at least read and write access). This class will not close the stream for you.</param>
		/// <param name="isXTV">Whether the recorder specific layout with the extent table is written.</param>
		/// <param name="isPartition">Whether the stream is a partition; otherwise a partition table is written first.</param>
		/// <param name="fullFormat">Whether the stream length is set during the format.</param>
		public Fat32Formatter(FileStream diskStream, bool isXTV = true, bool isPartition = false, bool fullFormat = false)
		{
			_diskStream = diskStream;
			_diskWriter = new BinaryWriter(_diskStream);
			this.isPartition = isPartition;
			this.fullFormat = fullFormat;
			this.isXTV = isXTV;
		}

		/// <summary>
		///	Formats the specified disk using only the default paremeters.
		/// </summary>
		/// <returns>
		///	Returns the file system on the formatted disk.
		/// </returns>
		public Fat32FileSystem Format(ulong size, string volLabel, string oemName = "EBSNET")
		{
			Logger.AddLogItem(String.Format("Format Size : {0}", size / 1024 / 1024 / 1024), "Fat32Formatter.Format", LogLevels.Additional);
			uint partitionStartSector = 0;

			_diskStream.Position = 0;

			// Rounds the size down to whole 512-byte sectors. For example, 1000 becomes 512.
			ulong drivesize = (ulong)(size / 512) * 512;
			if (!isPartition) {
				// make room for the partition table
				drivesize-=32256;
				partitionStartSector = WriteMBR(drivesize);
			}

			var driveSectors = (uint)(drivesize / 512);
			var tmpboot = new Fat32BootSector();
			//default boot
			var boot = new byte[3];
			boot[0] = 0xE9;
			tmpboot.BS_jmpBoot = boot;
			tmpboot.BS_OEMName = oemName;
			/// Start BPB ///
			tmpboot.BPB_BytsPerSec = 512; //Must be one of (512,1024,2048,4096)
			tmpboot.BPB_SecPerClus = 64; //Legal values: 1,2,4,8,16,32,64,128
			tmpboot.BPB_RsvdSecCnt = 32; //Number of  reserved sectors. This field can not be 0! For FAT32 volumes, this field is usually 32 in variables.
			tmpboot.BPB_NumFATs = 2; //Number of FAT data structures on the volume.
			tmpboot.BPB_RootEntCnt = 0; //For FAT32 volumes, this field must be set to 0.
			tmpboot.BPB_TotSec16 = 0; //For FAT32 volumes, this field must be 0. If it is 0, then BPB_TotSec32 must be non-zero.
			tmpboot.BPB_Media = 0xF8; // Media descriptor type. F8 for fixed disk.
			tmpboot.BPB_FATSz16 = 0; //On FAT32 volumes this field must be 0
			tmpboot.BPB_SecPerTrk = 64; //Sectors per track for interrupt 0x13.
			tmpboot.BPB_NumHeads = 240; //Number of heads for interrupt 0x13.
			tmpboot.BPB_HiddSec = 0; //Count of hidden sectors preceding the partition that contains this FAT volume.
			tmpboot.BPB_TotSec32 = driveSectors; //count of sectors on the volume
			/// End BPB ///
			var RootDirSectors = (ulong)(((tmpboot.BPB_RootEntCnt * 32) + (tmpboot.BPB_BytsPerSec - 1)) / tmpboot.BPB_BytsPerSec);
			var DataSec = driveSectors - (tmpboot.BPB_RsvdSecCnt + RootDirSectors);

			// Divisor of the usual FAT-size formula. With 64 sectors per cluster and 2 FATs it is
			// (16384 + 2) / 2 = 8193.
			var RootClusterSize = 256u * tmpboot.BPB_SecPerClus + tmpboot.BPB_NumFATs;

			RootClusterSize = RootClusterSize / 2;
			// The result is rounded up, plus one spare sector. For example, DataSec 8192000 gives
			// ceil(8192000 / 8193) + 1 = 1001 sectors per FAT.
			tmpboot.BPB_FATSz32 = (uint)((DataSec + (RootClusterSize - 1)) / RootClusterSize) + 1;

			/* Start FAT32 Extended BPB */
			tmpboot.BPB_ExtFlags = 0; //Bit 7 	0 means the FAT is mirrored at runtime into all FATs
			tmpboot.BPB_FSVer = 0; //High byte is major revision number. Low byte is minor revision number. Only 0:0 is defined.
			//end variables
			uint badSectCount = 0;
			uint badClusCount = 0;
			// First sector after both FATs. In the recorder layout, the bad-cluster and extent
			// area begins here.
			ulong locationbad = tmpboot.BPB_RsvdSecCnt + (tmpboot.BPB_NumFATs * tmpboot.BPB_FATSz32);
			if (isXTV) {
				var clusterCount = (uint)((tmpboot.BPB_TotSec32 - locationbad) / tmpboot.BPB_SecPerClus);
				decimal fatRatio;
				ulong expectedEnd;
				ulong clusterEnd;

				if (tmpboot.BPB_TotSec32 < 2929687500) {
					fatRatio = 0.02m;
					// Only the low 31 bits are scaled. The retry below adds the masked-off part back
					// when the size is recomputed.
					expectedEnd = (ulong)Math.Round((tmpboot.BPB_TotSec32 & 0x7FFFFFFF) * fatRatio);
					clusterEnd = (ulong)Math.Ceiling((expectedEnd - (decimal)locationbad) / tmpboot.BPB_SecPerClus) * tmpboot.BPB_SecPerClus + locationbad;
				} else {
					fatRatio = 0.0054m;
					expectedEnd = (ulong)Math.Round(tmpboot.BPB_TotSec32 * fatRatio);
					clusterEnd = (ulong)Math.Round((expectedEnd - (decimal)locationbad) / tmpboot.BPB_SecPerClus) * tmpboot.BPB_SecPerClus + locationbad;
				}

				// the layout does not fit the disk, so retry with an adjusted size
				if (expectedEnd < clusterEnd - 4000 || expectedEnd > clusterEnd) {
					// The 32256 is added back because the recursive call subtracts the
					// partition-table room again.
					ulong size2 = (ulong)((clusterEnd - 10) / fatRatio) * 512 + (ulong)(isPartition ? 0 : 32256);
					if (fatRatio == 0.02m && tmpboot.BPB_TotSec32 > 0x7FFFFFFF)
						size2 += tmpboot.BPB_TotSec32 / 0x7FFFFFFFu * 0x7FFFFFFFu * 512UL;
					Logger.AddLogItem(String.Format("Probably to small disk so increase chunk size ({0}),retry.", size2), "Fat32Formatter.Format", LogLevels.Additional);
					// The retry recurses with the new size and always passes "MSDOS5.0" as the OEM
					// name, replacing the caller's value.
					return Format(size2, volLabel, "MSDOS5.0");
				}

				// The division by 64 assumes BPB_SecPerClus is 64, the value set above.
				badClusCount = (uint)((clusterCount - (clusterEnd - locationbad) / 64) / 47);
				// Sectors needed for the bad-cluster table, rounded up. For example, clusterCount
				// 1,000,000 gives ceil((21276.6 + 2) × 8 / 512 / 64) = 6.
				badSectCount = (uint)System.Math.Ceiling((clusterCount / 47.0 + 2.0) * 4 * 2 / 512 / 64);

			}
			// Clusters 0 and 1 do not exist as data clusters. Root therefore sits right after the
			// badSectCount clusters that start at cluster 2, and outside the recorder layout it is
			// cluster 2.
			tmpboot.BPB_RootClus = badSectCount + 2;
			tmpboot.BPB_FSInfo = 1;
			tmpboot.BPB_BkBootSec = 6;
			tmpboot.BPB_Reserved = new byte[12];
			/* End FAT32 Extended BPB */

			/* Start common Boot Record stuff */
			tmpboot.BS_DrvNum = 0x80;
			tmpboot.BS_Reserved1 = 0; //Unused
			tmpboot.BS_BootSig = 0x29; //Meaning the following 3 parameters are present
			tmpboot.BS_VolID = 0x12345678;
			tmpboot.BS_VolLab = "pHM FAT32";
			tmpboot.BS_FilSysType = "FAT32";
			/* End Common Boot record stuff */
			tmpboot.boot_code = new byte[420];
			tmpboot.boot_sig = 0xAA55;
			/* Prepare Partition Header and write to disk */
			_diskWriter.Seek((int)partitionStartSector * 512, SeekOrigin.Begin); //Seek to the start of the partition
			_diskWriter.Write(new byte[(int)tmpboot.BPB_RsvdSecCnt * 512]);
			var buffer = GetBootSector(tmpboot);
			// The boot sector is written after the zero fill above, so the fill cannot overwrite
			// it.
			_diskWriter.Seek((int)partitionStartSector * 512, SeekOrigin.Begin);
			_diskWriter.Write(buffer);
			var fsi = new FS_Info();
			/* Write FSInfo Sector */
			fsi.Signiture1 = "RRaA";
			fsi.Reserved1 = new byte[480];
			fsi.Signiture2 = "rrAa";
			fsi.FreeClusters = 0xFFFFFFFF;
			fsi.MostRecentCluster = 0xFFFFFFFF;
			fsi.Reserved2 = new byte[14];
			fsi.Reserved2[0] = 0xFF;
			fsi.Reserved2[1] = 0xFF;
			fsi.Reserved2[2] = 0xFF;
			fsi.Reserved2[3] = 0xFF;
			fsi.FSInfo_Sig = 0xAA55;
			var fsTmp = GetFSInfo(fsi);
			// FSInfo goes into the sector that BPB_FSInfo names, relative to the partition start.
			_diskWriter.Seek(((int)partitionStartSector + tmpboot.BPB_FSInfo) * 512, SeekOrigin.Begin);
			_diskWriter.Write(fsTmp);
			if (!isXTV) {
				// write boot sectors
				_diskWriter.Seek(((int)partitionStartSector + tmpboot.BPB_BkBootSec) * 512, SeekOrigin.Begin); //this is sector 6
				_diskWriter.Write(buffer);
				// write fs sectors
				_diskWriter.Seek(((int)partitionStartSector + tmpboot.BPB_BkBootSec + 1) * 512, SeekOrigin.Begin);
				_diskWriter.Write(fsTmp);
			} else {
				var backup_record = new byte[512];
				var backup_record1 = new byte[512];
				backup_record[0] = 0x58;
				backup_record1[0] = 0x58;
				backup_record[1] = 0x46;
				backup_record1[1] = 0x46;
				backup_record[2] = 0x53;
				backup_record1[2] = 0x53;
				backup_record[3] = 0x30;
				backup_record1[3] = 0x30;
				backup_record1[5] = 0xEA;
				backup_record1[6] = 0x03;
				backup_record[100] = 0xEA;
				backup_record[101] = 0x03;
				// In the recorder layout, the records start right after FSInfo and are written
				// back to back, one sector each.
				_diskWriter.Seek(((int)partitionStartSector + tmpboot.BPB_FSInfo + 1) * 512, SeekOrigin.Begin);
				_diskWriter.Write(backup_record);
				_diskWriter.Write(backup_record1);
				var mscFsTmp1 = new byte[512];
				Array.Copy(fsTmp, mscFsTmp1, 512);

				// FS_Info record
				mscFsTmp1[0] = 0x00;
				mscFsTmp1[1] = 0x00;
				mscFsTmp1[2] = 0x00;
				mscFsTmp1[3] = 0x00;
				mscFsTmp1[4] = 0x04;
				mscFsTmp1[12] = 0x02;
				// The altered FSInfo copy is written twice, so it fills two consecutive sectors.
				_diskWriter.Write(mscFsTmp1);
				_diskWriter.Write(mscFsTmp1);

				// gap
				_diskWriter.Write(new byte[512]);

				// spare boot
				_diskWriter.Write(fsTmp);
				// The spare FSInfo and boot sector come after the gap. Their positions depend on
				// every sector written before them in this branch.
				_diskWriter.Write(buffer);
			}

			/* Now write FAT area */
			var empty_fat = new byte[tmpboot.BPB_FATSz32 * 512];
			using (var fat = new MemoryStream(empty_fat))
			using (var fatWriter = new BinaryWriter(fat)) {
				// Entry 0 carries the media byte in its low 8 bits. For 0xF8 this gives
				// 0x0FFFFFF8.
				fatWriter.Write(tmpboot.BPB_Media | 0x0FFFFF00);
				fatWriter.Write(0x7FFFFFFF);
				// Entries 2 to badSectCount + 1 are marked 0x0FFFFFF7. This covers exactly the
				// clusters below BPB_RootClus.
				for (int i = 0; (ulong)i < badSectCount; i++)
					fatWriter.Write(0x0FFFFFF7);
				// Each FAT entry is 4 bytes, so the root cluster's entry is at byte 4 ×
				// BPB_RootClus. 0x0FFFFFFF marks it as the end of its chain.
				fatWriter.Seek(4 * (int)tmpboot.BPB_RootClus, SeekOrigin.Begin);
				fatWriter.Write(0x0FFFFFFF);
				_diskWriter.Seek((int)(partitionStartSector + tmpboot.BPB_RsvdSecCnt) * 512, SeekOrigin.Begin); //FAT1 Starts here
				_diskWriter.Write(empty_fat);
				// The second FAT starts immediately after the first, BPB_FATSz32 sectors later.
				_diskWriter.Seek(((int)partitionStartSector + tmpboot.BPB_RsvdSecCnt + (int)tmpboot.BPB_FATSz32) * 512, SeekOrigin.Begin);
				_diskWriter.Write(empty_fat);
			}

			if (isXTV) {
				// setup Extent Table
				using (var ext = new MemoryStream((int)(badSectCount * 64u * 512u) / 2))
				using (var extWriter = new BinaryWriter(ext)) {
					// Header of Extent Table
					extWriter.Write((uint)0x20000002);
					extWriter.Write((uint)0x10000000 | (badClusCount + 1));
					extWriter.Write((uint)0x10000000);
					extWriter.Write((uint)0x30000000 | (badClusCount));
					// The closing header words sit badClusCount entries into the table.
					extWriter.Seek((int)badClusCount * 4, SeekOrigin.Begin);
					extWriter.Write((uint)0x30000000 | (badClusCount));
					extWriter.Write((uint)0x20000001);
					_diskWriter.Seek((int)(partitionStartSector + locationbad) * 512, SeekOrigin.Begin);
					_diskWriter.Write(ext.ToArray());
					// The second copy starts exactly half the area after the first.
					_diskWriter.Seek((int)(partitionStartSector + locationbad) * 512 + (int)(badSectCount * 64u * 512u) / 2, SeekOrigin.Begin);
					_diskWriter.Write(ext.ToArray());
				}
			}

			if (fullFormat) {
				Logger.AddLogItem("Formatting Partition with 0s start!", "Fat32Formatter.Format", LogLevels.Additional);
				
				// The stream length is set to the end of the volume, past the partition start.
				var lastSector = (long)(partitionStartSector * 512UL + drivesize);
				_diskWriter.BaseStream.SetLength(lastSector);
			}

			// all filesystems have a root dir available so write that out
			using (var rootdir = new MemoryStream(64))
			using (var rootDIRwriter = new BinaryWriter(rootdir)) {
				// The volume-label entry takes exactly 11 ASCII bytes, padded or cut to fit, so the
				// attribute byte stays at offset 11.
				rootDIRwriter.Write(System.Text.Encoding.ASCII.GetBytes(volLabel.PadRight(11).Substring(0, 11)));
				rootDIRwriter.Write((byte)Attribute.VolumeLabel);
				rootDIRwriter.Write(new byte[20]);
				rootDIRwriter.Write((byte)0x0);
				rootDIRwriter.Write(new byte[31]);
				// Cluster N starts (N − 2) × SecPerClus sectors into the data area, which begins
				// at locationbad.
				_diskWriter.Seek((int)((partitionStartSector + locationbad + (tmpboot.BPB_RootClus - 2) * tmpboot.BPB_SecPerClus) * 512), SeekOrigin.Begin);
				_diskWriter.Write(rootdir.ToArray());
				// Zero-fills the rest of the root cluster so no stale directory entries remain
				// after the label.
				_diskWriter.Write(new byte[(uint)((tmpboot.BPB_SecPerClus * 512) - rootdir.Length)]);
			}
			
			Logger.AddLogItem("Finishing FAT32 format and return FileSystem", "Fat32Formatter.Format", LogLevels.Additional);
			// The returned file system is given the same start sector used for every write above.
			return new Fat32FileSystem(_diskStream, partitionStartSector);
		}

		/// <summary>
		/// The output must be exactly 512 bytes. The strings are padded but not truncated, so an
		/// OEM name over 8 characters or a label over 11 characters lengthens the sector.
		/// </summary>
		private byte[] GetBootSector(Fat32BootSector tmpBoot)
		{
			using (var bootRecord = new MemoryStream(512)) {
				var bootrecordWriter = new BinaryWriter(bootRecord);
				bootrecordWriter.Write(tmpBoot.BS_jmpBoot);                    // jmpBoot - 3 bytes
				/*
				-- Start BPB --
				*/
				bootrecordWriter.Write(System.Text.Encoding.ASCII.GetBytes(tmpBoot.BS_OEMName.PadRight(8))); // (FormatName) 8 bytes
				bootrecordWriter.Write(tmpBoot.BPB_BytsPerSec);                // (SectorSize)
				bootrecordWriter.Write(tmpBoot.BPB_SecPerClus);                // (SectorsPerCluster)
				bootrecordWriter.Write(tmpBoot.BPB_RsvdSecCnt);                // Reserved Sectors Count (between BPB start and FATs)
				bootrecordWriter.Write(tmpBoot.BPB_NumFATs);                   // (TotalFats) should be 2
				bootrecordWriter.Write(tmpBoot.BPB_RootEntCnt);                // Root Entry Count - FAT12/16 only, 0 for FAT32
				bootrecordWriter.Write(tmpBoot.BPB_TotSec16);                  // Total Sectors (FAT12/16 only, 0 for FAT32)
				bootrecordWriter.Write(tmpBoot.BPB_Media);                     // Media Descriptor
				bootrecordWriter.Write(tmpBoot.BPB_FATSz16);                  // FAT Size 16 (in sectors) - FAT32 must have this variable set to 0
				bootrecordWriter.Write(tmpBoot.BPB_SecPerTrk);                    // Sectors per track
				bootrecordWriter.Write(tmpBoot.BPB_NumHeads);                    // Number of heads
				bootrecordWriter.Write(tmpBoot.BPB_HiddSec);                    // Number of Hidden sectors
				bootrecordWriter.Write(tmpBoot.BPB_TotSec32);                    // Number of Total FS Sectors
				bootrecordWriter.Write(tmpBoot.BPB_FATSz32);                // FAT Size
				bootrecordWriter.Write(tmpBoot.BPB_ExtFlags);                  // (ExtFlags)
				bootrecordWriter.Write(tmpBoot.BPB_FSVer);                  // Filesystem version
				bootrecordWriter.Write(tmpBoot.BPB_RootClus);                  // (RootCluster)
				bootrecordWriter.Write(tmpBoot.BPB_FSInfo);                    // Location of FSInfo structure
				bootrecordWriter.Write(tmpBoot.BPB_BkBootSec);                    // Location of backup boot sector
				bootrecordWriter.Write(tmpBoot.BPB_Reserved);             // RESERVED, Zeroed.
				/*
				-- End BPB --
				*/
				/*
				-- Start common boot record stuff --
				*/
				bootrecordWriter.Write(tmpBoot.BS_DrvNum);                    // Drive Num
				bootrecordWriter.Write(tmpBoot.BS_Reserved1);                    // RESERVED, should be 0
				bootrecordWriter.Write(tmpBoot.BS_BootSig);                    // Extended boot record signature - should be 0x29 so following parameters are valid
				bootrecordWriter.Write(tmpBoot.BS_VolID);                      // (Serial) VolumeID = Serial number
				bootrecordWriter.Write(System.Text.Encoding.ASCII.GetBytes(tmpBoot.BS_VolLab.PadRight(11)));     // (Name) - Partition Label (11 bytes)
				bootrecordWriter.Write(System.Text.Encoding.ASCII.GetBytes(tmpBoot.BS_FilSysType.PadRight(8))); // Padded text
				/*
				-- End common boot record stuff --
				*/
				bootrecordWriter.Write(tmpBoot.boot_code);                      // Boot Code
				bootrecordWriter.Write(tmpBoot.boot_sig);               // Boot signature
				return bootRecord.ToArray();
			}
		}
		
		/// <summary>
		/// Writes 4 + 480 + 4 + 4 + 4 + 14 + 2 = 512 bytes when the reserved arrays keep their
		/// sizes.
		/// </summary>
		private byte[] GetFSInfo(FS_Info fs_info)
		{
			using (var fsInfo = new MemoryStream(512)) {
				var fsinfoWriter = new BinaryWriter(fsInfo);
				fsinfoWriter.Write(System.Text.Encoding.ASCII.GetBytes(fs_info.Signiture1));
				fsinfoWriter.Write(fs_info.Reserved1);
				fsinfoWriter.Write(System.Text.Encoding.ASCII.GetBytes(fs_info.Signiture2));
				fsinfoWriter.Write(fs_info.FreeClusters);
				fsinfoWriter.Write(fs_info.MostRecentCluster);
				fsinfoWriter.Write(fs_info.Reserved2);
				fsinfoWriter.Write(fs_info.FSInfo_Sig);
				return fsInfo.ToArray();
			}
		}

		/// <summary>
		/// Writes a single partition entry with a fixed start at sector 63. The entry stores the
		/// size as a 32-bit sector count.
		/// </summary>
		public uint WriteMBR(ulong partitionSize) {
			_diskWriter.Seek(0x1BE, SeekOrigin.Begin); // start partition table at 0x1BE @ disk
			_diskWriter.Write((byte)0); //0x1BE status: inactive
			_diskWriter.Write((byte)0x01); // start head
			_diskWriter.Write((byte)0x01); // start sector
			_diskWriter.Write((byte)0); // start cylinder
			_diskWriter.Write((byte)0x0C); // System ID: FAT32 (LBA)
			_diskWriter.Write((byte)0xFE); // end head
			_diskWriter.Write((byte)0xFF); // end sector
			_diskWriter.Write((byte)0xFF); // end cylinder
			_diskWriter.Write((uint)0x3F); // lba of partition start (at sector 63)
			_diskWriter.Write((uint)(partitionSize/512)); // partition size in sector
			// no more entries in partition table
			for (int i = 0; i < 48; i++) _diskWriter.Write((byte)0);
			// at the end of MBR - must be <55> and <AA>
			_diskWriter.Write((ushort)0xAA55);
			
			return 0x3F;
		}

		/// <summary>
		/// For example, offset 33 with secPerClus 8 gives (33 + 7) &amp; ~7 = 40.
		/// </summary>
		private uint AlignToCluster(uint offset, uint secPerClus)
		{
			// rounds offset up to a multiple of secPerClus, which must be a power of 2
			return ((offset + secPerClus) - 1) & ~(secPerClus - 1);
		}
	}
}
