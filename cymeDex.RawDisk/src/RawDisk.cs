/*
 * Opens a device or volume path with Win32 CreateFile and wraps the handle in a RawDiskStream that
 * works in 512-byte sectors. DeviceIoControl and its control-code enum are exposed for sending
 * requests to such a handle.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace cymeDex.RawDisk
{
	/// <summary>
	/// Opens physical drives and volumes (for example \\.\E:) through kernel32, which is there on
	/// Windows only.
	/// </summary>
	public static class RawDisk
	{
		public enum EIOControlCode : uint
		{
			IOCTL_DISK_UPDATE_PROPERTIES = 0x00070140
		}

		private const uint GENERIC_READ = 0x80000000;
		private const uint GENERIC_WRITE = 0x40000000;
		/// <summary>
		/// Read and write sharing together, so other open handles on the same device are not
		/// refused.
		/// </summary>
		private const uint FILE_SHARE_READ_WRITE = 3;
		private const uint OPEN_EXISTING = 3;

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool DeviceIoControl(SafeFileHandle device, EIOControlCode ioControlCode, IntPtr inBuffer, int inBufferSize, IntPtr outBuffer, int outBufferSize, ref int bytesReturned, ref NativeOverlapped overlapped);

		/// <summary>
		/// Opens a device path as a stream of 512-byte sectors.
		/// </summary>
		public static RawDiskStream GetFileStream(string path, bool writable)
		{
			// Read access is always requested and write access is added only when writable is
			// true; OPEN_EXISTING makes a path that names no device fail rather than create
			// anything.
			SafeFileHandle handle = CreateFile(path, GENERIC_READ | (writable ? GENERIC_WRITE : 0), FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
			// SetLastError on the import is what lets GetLastWin32Error report why the open
			// failed.
			if (handle.IsInvalid)
				throw new Win32Exception(Marshal.GetLastWin32Error());
			// The stream's FileAccess matches the rights requested from CreateFile.
			return new RawDiskStream(handle, writable ? FileAccess.ReadWrite : FileAccess.Read, 512);
		}
	}
}
