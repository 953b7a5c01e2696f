using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

namespace cymeDex.RawDisk
{
	/// <summary>
	/// Presents a disk handle as a stream whose position maps to (CurrentSector * SectorSize +
	/// offset in the one-sector buffer); changed sectors are held in memory until flushed.
	/// </summary>
	public class RawDiskStream : FileStream
	{
		private MemoryStream ms;
		private byte[] data;
		private int SectorSize_;
		private long CurrentSector;
		private bool nowrite = false;
		/// <summary>
		/// Keyed by sector number; holds a private copy of each changed sector, and reads of a
		/// pending sector come from here rather than the disk.
		/// </summary>
		private Dictionary<long,byte[]> SectorsToWrite=new Dictionary<long,byte[]>(1000);

		public RawDiskStream(Microsoft.Win32.SafeHandles.SafeFileHandle handle, FileAccess access, int sectorSize)
			: base(handle,access,sectorSize,false)
		{
			SectorSize_ = sectorSize;
			data = new byte[SectorSize_];
			ms = new MemoryStream(data);
			// Loads sector 0 so the buffer is valid before any read or write.
			ReadFromSector(true);
		}

		public int SectorSize
		{
			get
			{
				return SectorSize_;
			}
		}

		public override int ReadByte()
		{
			if (nowrite)
			{
				ReadFromSector(false);
			}
			if (ms.Position == SectorSize_)
			{
				if (CanWrite)
					WriteToSector();
				CurrentSector++;
				ReadFromSector(true);
			}
			return ms.ReadByte();
		}

		public override void WriteByte(byte value)
		{
			if (nowrite)
			{
				ReadFromSector(false);
			}
			if (ms.Position == SectorSize_)//come to the end of sector
			{
				if (CanWrite)
					WriteToSector();
				CurrentSector++;
				ReadFromSector(true);
			}
			ms.WriteByte(value);
		}

		public override int Read(byte[] array, int offset, int count)
		{
			if (nowrite)
			{
				ReadFromSector(false);
			}
			int readed = 0;
			if (count < SectorSize_ - ms.Position)//is not overflow
			{
				readed = ms.Read(array, offset, count);
			}
			else
			{
				readed = ms.Read(array, offset, (int)(SectorSize_ - ms.Position));//now ms is at the end of array
			}
			while (readed < count)
			{
				if (CanWrite)
					WriteToSector();
				CurrentSector++;
				ReadFromSector(true);
				if (readed + SectorSize_ > count)//we will oveflow again
				{
					readed += ms.Read(array, offset + readed, count - readed);
				}
				else
				{
					readed += ms.Read(array, offset + readed, SectorSize_);
				}
			}
			return readed;
		}

		/// <summary>
		/// Writes directly to the disk, bypassing the sector buffer. Pending sectors are flushed first; the buffer is reloaded on the next Read/Write.
		/// </summary>
		/// <param name="array">Array of bytes with data to write.</param>
		/// <param name="index">Position of start writing in array.</param>
		/// <param name="count">Count of bytes to write.</param>
		/// <param name="sector">Sector to start writing (512-byte sectors).</param>
		public void FastWrite(byte[] array,int index,int count,ulong sector)
		{
			if (!nowrite)
			{
				// The buffer's own changes are queued first, so the flush saves them too.
				WriteToSector();
				Flush();
				nowrite = true;
			}
			// Always uses 512-byte units here, regardless of SectorSize, and moves the base
			// position so the buffer must be reloaded.
			base.Seek((long)sector * 512, SeekOrigin.Begin);
			base.Write(array, index, count);
		}

		public override void Write(byte[] array, int offset, int count)
		{
			if (nowrite)
			{
				ReadFromSector(false);
			}
			int writed = 0;
			if (count < SectorSize_ - ms.Position)//is not overflow
			{
				ms.Write(array, offset, count);
				writed += count;
			}
			else//will oveflow
			{
				writed += (int)(SectorSize_ - ms.Position);
				ms.Write(array, offset, (int)(SectorSize_ - ms.Position));
			}
			while (writed < count)
			{
				WriteToSector();
				CurrentSector++;
				ReadFromSector(true);
				if (writed + SectorSize_ > count)//we will oveflow again
				{
					ms.Write(array, offset + writed, count - writed);
					writed += count - writed;
				}
				else
				{
					ms.Write(array, offset + writed, SectorSize_);
					writed += SectorSize_;
				}
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			long newpos;
			switch (origin)
			{
				case SeekOrigin.Begin:
					newpos = offset;
					break;
				case SeekOrigin.Current:
					newpos = this.Position+offset;
					break;
				case SeekOrigin.End:
					newpos = this.Length+offset;
					break;
				default:
					newpos = offset;
					break;
			}
			long cursect = newpos / SectorSize_;
			if (cursect != CurrentSector)
			{
				// After FastWrite the buffer may be stale, so it is not queued.
				if (CanWrite&!nowrite)
					WriteToSector();
				CurrentSector = newpos / SectorSize_;
				ReadFromSector(true);
			}
			// Example with 512-byte sectors: position 1300 gives sector 2, offset 276.
			ms.Position = newpos % SectorSize_;
			return Position;
		}

		/// <summary>
		/// Replaces any earlier copy of the same sector so only the latest contents are written.
		/// </summary>
		private void WriteToSector()
		{
			if (SectorsToWrite.ContainsKey(CurrentSector))
			{
				SectorsToWrite.Remove(CurrentSector);
			}
			byte[] td = new byte[SectorSize_];
			// A copy is queued because the buffer is reused for the next sector.
			Array.Copy(data, td, SectorSize_);
			SectorsToWrite.Add(CurrentSector, td);
			//if >1000
			if (SectorsToWrite.Count > 1000)
				Flush();
		}

		public override void Flush()
		{
			// Writes each pending sector at its byte offset; order follows the dictionary, not
			// sector number.
			foreach (KeyValuePair<long, byte[]> writetodisk in SectorsToWrite)
			{
				base.Seek(writetodisk.Key * SectorSize_, SeekOrigin.Begin);
				base.Write(writetodisk.Value, 0, SectorSize_);
			}
			SectorsToWrite.Clear();
		}

		public override void Close()
		{
			try
			{
				if (CanWrite)
				{
					// Queues the current buffer first so its last changes reach the disk; after
					// FastWrite the buffer is stale and is not queued.
					if (!nowrite)
						WriteToSector();
					Flush();
					int bytesReturned = 0;
					NativeOverlapped lpOverlapped = new NativeOverlapped();
					// Asks the system to reread the disk layout after raw writes; failure surfaces
					// as a Win32Exception.
					if (!RawDisk.DeviceIoControl(base.SafeFileHandle, RawDisk.EIOControlCode.IOCTL_DISK_UPDATE_PROPERTIES, IntPtr.Zero,0, IntPtr.Zero,0, ref bytesReturned, ref lpOverlapped))
					{
						throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
					}
				}
			}
			finally
			{
				// The handle is released even when the call above fails.
				base.Close();
			}
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		public override long Position
		{
			get
			{
				return CurrentSector * SectorSize_ + ms.Position;
			}
			set
			{
				Seek(value, SeekOrigin.Begin);
			}
		}

		private void ReadFromSector(bool orig)
		{
			// Pending writes win over disk contents, so unflushed changes are read back.
			if (SectorsToWrite.ContainsKey(CurrentSector))
			{
				Array.Copy(SectorsToWrite[CurrentSector], data, SectorSize_);
			}
			else
			{
				base.Seek(CurrentSector * SectorSize_, SeekOrigin.Begin);
				base.Read(data, 0, SectorSize_);
			}
			// Clears the FastWrite state, since the buffer now matches the queue or disk.
			nowrite = false;
			// When false, the buffer offset is kept, so a reload after FastWrite resumes at the
			// same place.
			if (orig)
				ms.Position = 0;

		}
	}
}
