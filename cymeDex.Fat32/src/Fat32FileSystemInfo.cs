/*
 * Holds cached metadata for one FAT32 file or directory, read from its directory entry. An
 * instance is built from a file system and a path, or copied from another instance. Refresh looks
 * the path up through the file system, decodes the entry's start cluster, name, attributes and DOS
 * timestamps into fields, then calls SubRefresh. Most setters are internal, so outside code can
 * only read these values.
 */
using System;
using System.IO;
using pHM.DVBLib.Common;

namespace cymeDex.Fat32
{
	public abstract class Fat32FileSystemInfo
	{
		/// <summary>
		/// The path that Refresh looks up; FullName is rebuilt from its directory part plus the
		/// name stored on disk.
		/// </summary>
		internal string sourcePath;
		private FileAttributes attributes;
		private DateTime creationTime;
		private bool exists;
		private string extension;
		private string fullName;
		private DateTime lastAccessTime;
		private DateTime lastWriteTime;
		private string name;
		private uint startClusterId;
		private Fat32FileSystem fileSystem;
		private DirectoryEntry directoryEntry;

		/// <summary>
		/// Runs last in Refresh, after every base field is set, so a subclass can rely on them.
		/// </summary>
		protected abstract void SubRefresh();

		protected Fat32FileSystemInfo(Fat32FileSystem fileSystem, string path)
		{
			SetFileSystem(fileSystem);
			sourcePath = path;
		}

		protected Fat32FileSystemInfo(Fat32FileSystemInfo fsInfo)
		{
			CopyFrom(fsInfo);
		}

		public FileAttributes Attributes
		{
			get { return attributes; }
			set { attributes = value; }
		}

		public DateTime CreationTime
		{
			get { return creationTime; }
			set { creationTime = value; }
		}

		public bool Exists
		{
			get { return exists; }
		}

		internal void SetExists(bool value)
		{
			exists = value;
		}

		public string Extension
		{
			get { return extension; }
		}

		internal void SetExtension(string value)
		{
			extension = value;
		}

		public string FullName
		{
			get { return fullName; }
		}

		internal void SetFullName(string value)
		{
			fullName = value;
		}

		public DateTime LastAccessTime
		{
			get { return lastAccessTime; }
			set { lastAccessTime = value; }
		}

		public DateTime LastWriteTime
		{
			get { return lastWriteTime; }
			set { lastWriteTime = value; }
		}

		public string Name
		{
			get { return name; }
		}

		internal void SetName(string value)
		{
			name = value;
		}

		public uint StartClusterId
		{
			get { return startClusterId; }
		}

		internal void SetStartClusterId(uint value)
		{
			startClusterId = value;
		}

		public Fat32FileSystem FileSystem
		{
			get { return fileSystem; }
		}

		internal void SetFileSystem(Fat32FileSystem value)
		{
			fileSystem = value;
		}

		public DirectoryEntry DirectoryEntry
		{
			get { return directoryEntry; }
		}

		internal void SetDirectoryEntry(DirectoryEntry value)
		{
			directoryEntry = value;
		}

		/// <summary>
		/// On a null source only Exists is cleared; every other field keeps its current value.
		/// </summary>
		protected virtual void CopyFrom(Fat32FileSystemInfo fsInfo)
		{
			if (fsInfo == null)
			{
				SetExists(false);
				return;
			}
			Attributes = fsInfo.Attributes;
			CreationTime = fsInfo.CreationTime;
			SetExists(fsInfo.Exists);
			SetExtension(fsInfo.Extension);
			SetFileSystem(fsInfo.FileSystem);
			SetFullName(fsInfo.FullName);
			LastAccessTime = fsInfo.LastAccessTime;
			LastWriteTime = fsInfo.LastWriteTime;
			SetName(fsInfo.Name);
			SetStartClusterId(fsInfo.StartClusterId);
		}

		public virtual void Refresh()
		{
			SetDirectoryEntry(FileSystem.GetDirectoryEntry(sourcePath));

			// A failed lookup leaves the earlier cached values in place and skips SubRefresh.
			if (DirectoryEntry == null)
			{
				SetExists(false);
				return;
			}

			// The cluster number is split into two 16-bit halves, e.g. HI 0x0001 and LO 0x0002
			// give 0x00010002.
			SetStartClusterId((uint)DirectoryEntry.DIR_FstClusHI << 16 | DirectoryEntry.DIR_FstClusLO);
			// Name and extension are stored apart, e.g. "README" and "TXT" give "README.TXT".
			if (DirectoryEntry.DIR_Ext == String.Empty)
				SetName(DirectoryEntry.DIR_Name);
			else
				SetName(String.Format("{0}.{1}", DirectoryEntry.DIR_Name, DirectoryEntry.DIR_Ext));

			// GetDirectoryName returns null for a root path, so the empty fallback makes FullName
			// just Name.
			SetFullName(Path.Combine(Path.GetDirectoryName(sourcePath) ?? String.Empty, Name));
			Attributes = (FileAttributes)DirectoryEntry.DIR_Attr;
			CreationTime = Misc.DosToDateTime(DirectoryEntry.DIR_CrtDate, DirectoryEntry.DIR_CrtTime);
			SetExists(true);
			SetExtension(DirectoryEntry.DIR_Ext);
			// FAT keeps only a date for last access, so a zero time word is passed.
			LastAccessTime = Misc.DosToDateTime(DirectoryEntry.DIR_LstAccDate, (ushort)0);
			LastWriteTime = Misc.DosToDateTime(DirectoryEntry.DIR_WrtDate, DirectoryEntry.DIR_WrtTime);
			SubRefresh();
		}
	}
}
