using System;
using System.Collections.Generic;
using System.Linq;
using cymeDex.RawDisk;
using pHM.DVBLib.Common;
using System.Threading;
using System.IO;

namespace cymeDex.Fat32
{
    /// <summary>
    /// This class can be used to copy files and directories from source drive to dest drive asynchronously.
    /// When instatiated with source and destination lists, it recursively goes through all source entries 
    /// and creates 2 lists, of source entries and destination entries.
    /// Later when <code>StartCopy</code> is invoked, these lists are used to copy files and directories in 
    /// background.
    /// A progress event is fired whenever some data is copied.
    /// </summary>
    public class AsyncFileCopier
    {
        #region constructor

        private Fat32FileSystem sourceFs;
        private Fat32FileSystem destFs;
        private List<string> sourceFiles;
        private List<string> destFiles;
        private List<string> srcFilePaths;
        private List<string> dstFilePaths;
        private int srcFilePathIndex;
        private string dirHierarchy;
        private bool cancel = false;
        private bool overwrite;
        private Thread thread;
        private EventHandler copyProgress = null;
        private EventHandler copyComplete = null;
        private ulong totalBytesCopied;
        private ulong totalBytes;
        private ulong totalFileBytesCopied;
        private ulong totalFileBytes;
        private long totalFilesCopied;


        /// <summary>
        /// Instantiate the asynchronous file copy and resolve the source and destination list
        /// by recursion.
        /// </summary>
        /// <param name="fileSystem">FAT32 filesystem object representing the filesystem</param>
        /// <param name="sourceFilePaths">Source file|dir path list, folder moun path is ignored</param>
        /// <param name="destFilePaths">Destination file|dir path list, folder moun path is ignored</param>
        /// <param name="overwrite">Flag indicating whether to overwrite dest file or not</param>
        /// <exception cref="System.ArgumentException">if source and dest lists are not of same length</exception>
        public AsyncFileCopier(Fat32FileSystem fileSystem, List<string> sourceFilePaths, List<string> destFilePaths, bool overwrite, Fat32FileSystem destFileSystem = null)
        {
            // Each source path pairs with the destination path at the same index, so the two lists
            // must line up one to one.
            if (sourceFilePaths.Count != destFilePaths.Count)
                throw new ArgumentException("Source path and destination path list must have same number of elements");

            // When this stays null, Copy uses the single-volume overload, which can also write to
            // local disk paths.
            destFs = destFileSystem;

            this.sourceFs = fileSystem;
            this.srcFilePaths = sourceFilePaths;
            this.dstFilePaths = destFilePaths;
            this.overwrite = overwrite;
            sourceFiles = new List<string>();
            destFiles = new List<string>();
            srcFilePathIndex = 0;

            // go through source list and create two other list containing source and 
            // destination path for each file
            Fat32FileSystemInfo fsInfo;
            foreach (string srcPath in this.srcFilePaths)
            {
                // Reset per source entry so each top-level directory builds its relative paths
                // from its own root.
                dirHierarchy = string.Empty;
                try
                {
                    fsInfo = sourceFs.GetFileSystemInfo(srcPath);
                    if ((fsInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        Fat32DirectoryInfo info = (Fat32DirectoryInfo)fsInfo;
                        // Refresh loads the entry before its children are enumerated.
                        info.Refresh();
                        GetDirectoryData(info);
                    }
                    else
                    {
                        sourceFiles.Add(srcPath);
                        destFiles.Add(dstFilePaths[srcFilePathIndex]);
                        // The total counts only files that were resolved; entries that throw are
                        // logged and left out of both lists.
                        TotalBytes += (ulong)((Fat32FileInfo)fsInfo).Length;
                    }
                }
                catch (FileNotFoundException ex)
                {
                    // A missing source is only logged, so one bad path does not abort resolving
                    // the rest.
                    Logger.AddLogItem("Exception occured while adding file", "Async Copy", LogLevels.Warning, ex);
                }
                catch (Exception ex)
                {
                    Logger.AddLogItem(string.Format("Exception occured while adding {0}", srcPath),
                        "Async Copy", LogLevels.Warning, ex);
                }
                // The index advances even after a failure, keeping dstFilePaths aligned with the
                // current source path.
                srcFilePathIndex++;
            }
        }

        #endregion

        #region public property

        /// <summary>
        /// returns the total size of bytes copied so far
        /// </summary>
        public ulong TotalBytesCopied
        {
            get
            {
                return totalBytesCopied;
            }
            private set
            {
                totalBytesCopied = value;
            }
        }

        /// <summary>
        /// returns the total size in bytes of all files to be copied
        /// </summary>
        public ulong TotalBytes
        {
            get
            {
                return totalBytes;
            }
            private set
            {
                totalBytes = value;
            }
        }

        /// <summary>
        /// returns the total size of bytes copied so far for the current file being copied
        /// </summary>
        public ulong TotalFileBytesCopied
        {
            get
            {
                return totalFileBytesCopied;
            }
            private set
            {
                totalFileBytesCopied = value;
            }
        }

        /// <summary>
        /// returns the total size in bytes of the file being copied
        /// </summary>
        public ulong TotalFileBytes
        {
            get
            {
                return totalFileBytes;
            }
            private set
            {
                totalFileBytes = value;
            }
        }

        /// <summary>
        /// returns the total number of files to be copied
        /// </summary>
        public long TotalFiles
        {
            get
            {
                // Counts resolved files only, not the number of paths passed in.
                return sourceFiles.Count;
            }
        }

        /// <summary>
        /// returns the total number of files copied succesfully
        /// </summary>
        public long TotalFilesCopied
        {
            get
            {
                return totalFilesCopied;
            }
            private set
            {
                totalFilesCopied = value;
            }
        }

        #endregion

        #region public event

        /// <summary>
        /// event fired when some progress is made while copying in background thread
        /// </summary>
        public event EventHandler CopyProgress
        {
            add
            {
                EventHandler handler = copyProgress;
                EventHandler prev;

                // Lock-free add: retry until no other thread swapped the delegate between the read
                // and the exchange.
                do
                {
                    prev = handler;
                    EventHandler newVal = (EventHandler)Delegate.Combine(prev, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref copyProgress, newVal, prev);
                } while (handler != prev);
            }
            remove
            {
                EventHandler handler = copyProgress;
                EventHandler prev;

                // Same compare-and-swap loop as add, so concurrent removal never drops a handler.
                do
                {
                    prev = handler;
                    EventHandler newVal = (EventHandler)Delegate.Remove(prev, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref copyProgress, newVal, prev);
                } while (handler != prev);
            }
        }

        /// <summary>
        /// fires the progress event
        /// </summary>
        protected void OnCopyProgress()
        {
            // Runs on the copy thread when the copy is asynchronous, so handlers must marshal to
            // the UI themselves.
            if (copyProgress != null)
                copyProgress(this, new EventArgs());
        }

        /// <summary>
        /// event fired when copy operation is complete
        /// </summary>
        public event EventHandler CopyComplete
        {
            add
            {
                EventHandler handler = copyComplete;
                EventHandler prev;

                do
                {
                    prev = handler;
                    EventHandler newVal = (EventHandler)Delegate.Combine(prev, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref copyComplete, newVal, prev);
                } while (handler != prev);
            }
            remove
            {
                EventHandler handler = copyComplete;
                EventHandler prev;

                do
                {
                    prev = handler;
                    EventHandler newVal = (EventHandler)Delegate.Remove(prev, value);
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref copyComplete, newVal, prev);
                } while (handler != prev);
            }
        }

        /// <summary>
        /// fires the complete event
        /// </summary>
        protected void OnCopyComplete()
        {
            if (copyComplete != null)
                copyComplete(this, new EventArgs());
        }


        #endregion

        #region public method

        /// <summary>
        /// Start copying files from source to dest, the source and dest list which is evalutaed while 
        /// constructing the object, will be used for copying
        /// </summary>
        /// <exception cref="System.InvalidOperationException">if copy operation is already in progress and thread has been created</exception>
        public void StartCopy(bool block = false)
        {
            // A copier runs once; the thread field is never cleared, so a second start is always
            // refused.
            if (thread != null)
                throw new InvalidOperationException("A copy thread is already in progress, can't start another thread");

            // A blocking copy runs on the caller's thread and leaves thread null.
            if (block)
            {
                Copy();
            }
            else
            {
                thread = new Thread(this.Copy);
                thread.Start();
            }
        }

        /// <summary>
        /// attempts to cancel a file copy operation in progress
        /// </summary>
        public void Cancel(bool join)
        {
            // Copy reads the flag through UpdateProgress, which the stream copy checks after each
            // block, so the current block finishes first, and starts no further file.
            cancel = true;
            // Waits only when asked, and only for a copy thread other than the caller's; a blocking
            // StartCopy leaves no thread to wait for.
            if (join && thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        #endregion

        #region private method


        #region file resolve
        /// <summary>
        /// The file enumerator for traversal tree
        /// </summary>
        /// <param name="info">Node in the File system dir tree</param>
        private void GetDirectoryData(Fat32DirectoryInfo info)
        {
            // Captured before the loop because dirHierarchy is overwritten when recursing into
            // subdirectories.
            string dirName = dirHierarchy;

            // Destination folders are created while resolving, before any file is copied, so even
            // empty source folders appear at the destination. Without a destination file system
            // they go to the source volume, or to local disk for a local path.
            if (!Fat32Directory.Exists(destFs ?? sourceFs, Path.Combine(dstFilePaths[srcFilePathIndex], dirName)))
                Fat32Directory.CreateDirectory(destFs ?? sourceFs, Path.Combine(dstFilePaths[srcFilePathIndex], dirName));

            foreach (Fat32FileSystemInfo fsInfo in info.GetFileSystemInfos())
            {
                if ((fsInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    // Nested paths build on dirName, the captured value, so sibling directories do
                    // not append onto each other.
                    dirHierarchy = Path.Combine(dirName, ((Fat32DirectoryInfo)fsInfo).Name);
                    GetDirectoryData((Fat32DirectoryInfo)fsInfo);
                }
                else
                {
                    sourceFiles.Add(((Fat32FileInfo)fsInfo).FullName);
                    // For example, dest "D:\out" with hierarchy "a\b" and file "x.ts" gives
                    // "D:\out\a\b\x.ts".
                    destFiles.Add(Path.Combine(dstFilePaths[srcFilePathIndex], dirName, ((Fat32FileInfo)fsInfo).Name));
                    TotalBytes += (ulong)((Fat32FileInfo)fsInfo).Length;
                }
            }
        }
        #endregion

        #region file copy
        /// <summary>
        /// The copy function which copies the file from specified location
        /// </summary>
        private void Copy()
        {
            for (int i = 0; i < sourceFiles.Count && !cancel; i++)
            {
                try
                {
                    // Copying between volumes skips extent files and video files, and no progress
                    // is reported for them.
                    if (destFs != null)
                    {
                        Fat32FileInfo fi = new Fat32FileInfo(sourceFs, sourceFiles[i]);
                        fi.Refresh();
                        if (!fi.isExtentFile && !fi.IsVideo)
                        {
                            Fat32File.Copy(sourceFs, destFs, sourceFiles[i], destFiles[i], overwrite, new Fat32File.CopyProgressDelegate(UpdateProgress));
                            // Attributes are copied after the data, because Open with Create sets
                            // its own attributes on the new entry.
                            Fat32File.SetAttributes(destFs, destFiles[i], Fat32File.GetAttributes(sourceFs, sourceFiles[i]));
                        }
                    }
                    else
                        Fat32File.Copy(sourceFs, sourceFiles[i], destFiles[i], overwrite, new Fat32File.CopyProgressDelegate(UpdateProgress));
                }
                catch (Exception ex)
                {
                    Logger.AddLogItem(string.Format("Exception occured while copying from {0} to {1}", sourceFiles[i], destFiles[i]),
                        "Async Copy", LogLevels.Warning, ex);
                }
                // Counted even when the copy failed or was skipped, so this tracks files processed
                // rather than files that succeeded.
                TotalFilesCopied = TotalFilesCopied + 1;
                // Resets the per-file baseline so UpdateProgress computes a fresh delta for the
                // next file.
                TotalFileBytesCopied = 0;
            }
            OnCopyComplete();
        }

        #endregion




        /// <summary>
        /// this function is called after every block of data is written and causes 
        /// a copy progress event to be fired so that the caller can show
        /// the progress bar
        /// </summary>
        /// <param name="bytesRead">bytes copied so far for current file</param>
        /// <param name="length">total bytes of current file</param>
        /// <returns>cancel flag</returns>
        private bool UpdateProgress(UInt64 bytesRead, UInt64 length)
        {
            TotalFileBytes = length;
            // The callback reports a running total for the file, so only the increase since the
            // last call is added; for example, 20 then 30 adds 10.
            TotalBytesCopied = TotalBytesCopied + (bytesRead - TotalFileBytesCopied);
            TotalFileBytesCopied = bytesRead;
            OnCopyProgress();
            // Returning true tells the stream copy loop to stop.
            return cancel;
        }

        #endregion
    }
}
