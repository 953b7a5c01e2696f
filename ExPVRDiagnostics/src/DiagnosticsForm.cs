using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using cymeDex.RawDisk;
using cymeDex.Fat32;
using ICSharpCode.SharpZipLib.Zip;
using System.Threading;
using ExPVR.Diagnostics.Properties;
using pHM.DVBLib.Common;
using System.Runtime.InteropServices;

namespace ExPVR.Diagnostics
{
  public class DiagnosticsForm : Form
  {
    private const int WM_VSCROLL = 277;

    private const int SB_BOTTOM = 7;

    private FileStream _diskStream;

    private string _zipLocation;

    private bool _isImage;

    private bool _isLittleEndian;

    private string _location;

    private IContainer components;

    private Label label1;

    private TextBox txtLog;

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

    public DiagnosticsForm(string location = null)
    {
      this._location = location;
      this.InitializeComponent();
    }

    private void Start(string location)
    {
      // Paths starting with \\. are raw device paths opened through RawDisk; any other path is
      // treated as an image file and opened read-only, sharing read access.
      if (location.StartsWith("\\\\."))
      {
        this._diskStream = RawDisk.GetFileStream(location, false);
      }
      else
      {
        this._isImage = true;
        this._diskStream = File.Open(location, FileMode.Open, FileAccess.Read, FileShare.Read);
      }
      SaveFileDialog saveFileDialog = new SaveFileDialog();
      saveFileDialog.Filter = "Zip Archives (*.zip) | *.zip";
      saveFileDialog.Title = "Save diagnostics file";
      bool flag = saveFileDialog.ShowDialog() == DialogResult.OK;
      if (flag)
      {
        this._zipLocation = saveFileDialog.FileName;
        this._isImage = true;
        // The dump runs off the UI thread so the log box keeps updating. The thread is foreground
        // by default, so the process stays alive until the dump finishes even after the form
        // closes.
        new Thread(new ThreadStart(this.CreateDump)).Start();
      }
      else
      {
        this._diskStream.Close();
        base.Close();
      }
    }

    private void DiagnosticsForm_Load(object sender, EventArgs e)
    {
      Logger.LogUpdated += (EventHandler)Logger_LogUpdated;
      Logger.LogLevel = (LogLevels)255;
      bool flag = this._location == null;
      if (flag)
      {
        // Holding Shift while the tool starts opens an image file instead of showing the drive
        // list.
        bool flag2 = Control.ModifierKeys == Keys.Shift;
        if (flag2)
        {
          OpenFileDialog openFileDialog = new OpenFileDialog();
          bool flag3 = openFileDialog.ShowDialog() == DialogResult.OK;
          if (flag3)
          {
            this.Start(openFileDialog.FileName);
          }
          else
          {
            base.Close();
          }
        }
        else
        {
          DriveListForm driveListForm = new DriveListForm(true);
          bool flag4 = driveListForm.ShowDialog() == DialogResult.OK;
          if (flag4)
          {
            this.Start(driveListForm.DrivePath);
          }
          else
          {
            base.Close();
          }
        }
      }
      else
      {
        this._isImage = true;
        this.Start(this._location);
      }
    }

    private void Logger_LogUpdated(object sender, EventArgs e)
    {
      // A call that was already on its way when the form closed finds the text box gone and
      // shows nothing.
      if (this.txtLog.IsDisposed)
        return;
      bool invokeRequired = this.txtLog.InvokeRequired;
      if (invokeRequired)
      {
        // Log events can be raised from the dump thread, so the handler re-invokes itself on the
        // UI thread before touching the text box.
        this.txtLog.Invoke(new EventHandler(this.Logger_LogUpdated), new object[]
        {
          sender,
          e
        });
      }
      else
      {
        this.txtLog.AppendText(string.Format("{0}\r\n\r\n", sender));
        // WM_VSCROLL with SB_BOTTOM scrolls the log to its newest entry after each append.
        DiagnosticsForm.SendMessage(this.txtLog.Handle, 277, (IntPtr)7, IntPtr.Zero);
      }
    }

    private void CreateDump()
    {
      // This is a random temporary staging folder. Everything is written here, zipped at the end,
      // and then the folder is deleted.
      string text = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(text);
      Fat32FileSystem fat32FileSystem;
      if (!this._isImage)
      {
        Logger.AddLogItem("Copying master boot record.", "DiagnosticsForm", (LogLevels)4, null);
        // The buffer is 63 sectors × 512 bytes = 32256 bytes, which matches the 63-sector offset
        // passed to the file system below.
        byte[] array = new byte[32256];
        this._diskStream.Read(array, 0, 32256);
        using (FileStream fileStream = File.OpenWrite(Path.Combine(text, "MBR.bin")))
        {
          fileStream.Write(array, 0, array.Length);
        }
        fat32FileSystem = new Fat32FileSystem(this._diskStream, 63uL);
      }
      else
      {
        fat32FileSystem = new Fat32FileSystem(this._diskStream, 0uL);
      }
      Fat32DirectoryInfo fat32DirectoryInfo = new Fat32DirectoryInfo(fat32FileSystem, "\\");
      // Each section has its own try block, so a failure in one is logged and the later sections
      // still run.
      try
      {
        Logger.AddLogItem("Copying root directory.", "DiagnosticsForm", (LogLevels)4, null);
        foreach (Fat32FileInfo fat32FileInfo in fat32DirectoryInfo.GetFiles())
        {
          Logger.AddLogItem(string.Format("\tFound: {0}.", fat32FileInfo.FullName), "DiagnosticsForm", (LogLevels)4, null);
          // XSI1.DB is left out of the archive, but it is still listed in the log.
          bool flag = fat32FileInfo.Name != "XSI1.DB";
          if (flag)
          {
            Fat32File.Copy(fat32FileSystem, fat32FileInfo.FullName, Path.Combine(text, fat32FileInfo.Name), true, null, false);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.AddLogItem("An error occured while copying the root directory.", "DiagnosticsForm", (LogLevels)1, ex);
      }
      try
      {
        Logger.AddLogItem("Copying FSN_DATA.", "DiagnosticsForm", (LogLevels)4, null);
        bool flag2 = Fat32Directory.Exists(fat32FileSystem, "\\FSN_DATA");
        if (flag2)
        {
          Directory.CreateDirectory(Path.Combine(text, "FSN_DATA"));
          Fat32DirectoryInfo fat32DirectoryInfo2 = new Fat32DirectoryInfo(fat32FileSystem, "\\FSN_DATA");
          foreach (Fat32FileInfo fat32FileInfo2 in fat32DirectoryInfo2.GetFiles())
          {
            Logger.AddLogItem(string.Format("\tFound: {0}.", fat32FileInfo2.FullName), "DiagnosticsForm", (LogLevels)4, null);
            // FAR.DB is left out of the archive, but it is still listed in the log.
            bool flag3 = fat32FileInfo2.Name != "FAR.DB";
            if (flag3)
            {
              Fat32File.Copy(fat32FileSystem, fat32FileInfo2.FullName, Path.Combine(text, "FSN_DATA", fat32FileInfo2.Name), true, null, false);
            }
          }
        }
      }
      catch (Exception ex2)
      {
        Logger.AddLogItem("An error occured while copying FSN_DATA.", "DiagnosticsForm", (LogLevels)1, ex2);
      }
      try
      {
        Logger.AddLogItem("Copying recording meta data.", "DiagnosticsForm", (LogLevels)4, null);
        bool flag4 = false;
        foreach (Fat32DirectoryInfo fat32DirectoryInfo3 in fat32DirectoryInfo.GetDirectories())
        {
          bool flag5 = fat32DirectoryInfo3.Name != "FSN_DATA";
          if (flag5)
          {
            // The entry file is named "<directory>_<LBA>.ent" and holds the first 32768 bytes read
            // from the directory's start cluster.
            using (FileStream entryStream = File.Create(Path.Combine(text, string.Format("{1}_{0}.ent", fat32FileSystem.GetLBA(fat32DirectoryInfo3.StartClusterId, false, 0uL), fat32DirectoryInfo3.Name))))
            {
              byte[] array2 = new byte[32768];
              fat32FileSystem.GetClusters(array2, 0, 1, fat32DirectoryInfo3.StartClusterId, false, 0uL);
              entryStream.Write(array2, 0, 32768);
            }
            Directory.CreateDirectory(Path.Combine(text, fat32DirectoryInfo3.Name));
            foreach (Fat32FileInfo fat32FileInfo3 in fat32DirectoryInfo3.GetFiles())
            {
              // Video and .STR files are not copied. Only their first extent is checked against
              // the cluster-derived LBA.
              bool flag6 = !fat32FileInfo3.IsVideo && fat32FileInfo3.Extension != "STR";
              if (flag6)
              {
                try
                {
                  Fat32File.Copy(fat32FileSystem, fat32FileInfo3.FullName, Path.Combine(text, fat32DirectoryInfo3.Name, fat32FileInfo3.Name), true, null, false);
                }
                catch (Exception ex3)
                {
                  Logger.AddLogItem(string.Format("An error occured while copying {0}.", fat32FileInfo3.FullName), "DiagnosticsForm", (LogLevels)1, ex3);
                }
                Logger.AddLogItem(string.Format("\tFound: {0}, start cluster: {1}, attributes: {2}, LBA: {3}.", new object[]
                {
                  fat32FileInfo3.FullName,
                  fat32FileInfo3.StartClusterId,
                  fat32FileInfo3.Attributes,
                  fat32FileSystem.GetLBA(fat32FileInfo3.StartClusterId, fat32FileInfo3.IsVideo, 0uL)
                }), "DiagnosticsForm", (LogLevels)4, null);
              }
              else
              {
                List<ExtentRecord> extents = fat32FileSystem.GetExtents(fat32FileInfo3.FullName);
                // If the computed LBA equals the byte-swapped extent sector, the extents were read
                // in the wrong byte order. The file system is switched to little-endian and the
                // extents are read again. The switch stays in effect for every later file.
                bool flag7 = !this._isLittleEndian && fat32FileSystem.GetLBA(fat32FileInfo3.StartClusterId, fat32FileInfo3.IsVideo, 0uL) == EndianSwap.SwapByteOrder(extents[0].HardDriveSector);
                if (flag7)
                {
                  fat32FileSystem.isLittleEndian = true;
                  extents = fat32FileSystem.GetExtents(fat32FileInfo3.FullName);
                }
                Logger.AddLogItem(string.Format("\tFound Video: {0}, start cluster: {1}, attributes: {2}, LBA: 0x{3:X}, ExLBA: 0x{4:X}.", new object[]
                {
                  fat32FileInfo3.FullName,
                  fat32FileInfo3.StartClusterId,
                  fat32FileInfo3.Attributes,
                  fat32FileSystem.GetLBA(fat32FileInfo3.StartClusterId, fat32FileInfo3.IsVideo, 0uL),
                  extents[0].HardDriveSector
                }), "DiagnosticsForm", (LogLevels)4, null);
                // A recording counts as misaligned when its first extent sector differs from the
                // LBA computed from its start cluster.
                bool flag8 = (long)extents[0].HardDriveSector != fat32FileSystem.GetLBA(fat32FileInfo3.StartClusterId, fat32FileInfo3.IsVideo, 0uL);
                if (flag8)
                {
                  flag4 = true;
                  // The offset is the LBA minus the extent sector. For example, an LBA of 1000 and
                  // an extent sector of 992 gives 8. A negative result means the extent lies after
                  // the LBA.
                  Logger.AddLogItem(string.Format("\t\tRecording mis-aligned by {0} sectors", fat32FileSystem.GetLBA(fat32FileInfo3.StartClusterId, fat32FileInfo3.IsVideo, 0uL) - (long)((ulong)extents[0].HardDriveSector)), "DiagnosticsForm", (LogLevels)2, null);
                }
              }
            }
          }
        }
        bool flag9 = flag4;
        if (flag9)
        {
          MessageBox.Show("WARNING: One or more potentialy miss-aligned recordings where found! If this drive was copied with ExPVR or similar, please contact support before trying to use this drive in your PVR.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
        else
        {
          Logger.AddLogItem("No miss-aligned recordings found!", "DiagnosticsForm", (LogLevels)4, null);
        }
      }
      catch (Exception ex4)
      {
        Logger.AddLogItem("An error occured while copying the meta data.", "DiagnosticsForm", (LogLevels)1, ex4);
      }
      try
      {
        Logger.AddLogItem("Dumping reserved sectors.", "DiagnosticsForm", (LogLevels)4, null);
        // The size is the reserved sector count × 512 bytes, so 32 reserved sectors give 16384
        // bytes. These sectors start at sector 0 of the file system.
        byte[] array3 = new byte[(ulong)fat32FileSystem.BootSector.BPB_RsvdSecCnt * 512uL];
        fat32FileSystem.GetSectors(array3, 0, (int)fat32FileSystem.BootSector.BPB_RsvdSecCnt, 0u);
        File.WriteAllBytes(Path.Combine(text, "Resvd.bin"), array3);
      }
      catch (Exception ex5)
      {
        Logger.AddLogItem("An error occured while copying the reserved sectors.", "DiagnosticsForm", (LogLevels)1, ex5);
      }
      try
      {
        Logger.AddLogItem("Dumping File FAT.", "DiagnosticsForm", (LogLevels)4, null);
        // FatSize and FatLBA are both counted in 512-byte sectors. The casts to int and uint
        // assume both values fit.
        byte[] array4 = new byte[fat32FileSystem.FatSize * 512uL];
        fat32FileSystem.GetSectors(array4, 0, (int)fat32FileSystem.FatSize, (uint)fat32FileSystem.FatLBA);
        File.WriteAllBytes(Path.Combine(text, "FAT.bin"), array4);
      }
      catch (Exception ex6)
      {
        Logger.AddLogItem("An error occured while copying the file FAT.", "DiagnosticsForm", (LogLevels)1, ex6);
      }
      try
      {
        Logger.AddLogItem("Dumping Video FAT.", "DiagnosticsForm", (LogLevels)4, null);
        byte[] array5 = new byte[fat32FileSystem.VideoFatSize * 512uL];
        fat32FileSystem.GetSectors(array5, 0, (int)fat32FileSystem.VideoFatSize, (uint)fat32FileSystem.VideoFatLBA);
        File.WriteAllBytes(Path.Combine(text, "VFAT.bin"), array5);
      }
      catch (Exception ex7)
      {
        Logger.AddLogItem("An error occured while copying the file FAT.", "DiagnosticsForm", (LogLevels)1, ex7);
      }
      // The drive or image is not read again, so it is released before the archive is written.
      this._diskStream.Close();
      // A failure to write the log or the zip is reported, and the staging folder goes either way.
      try
      {
        // The log is saved before zipping so that it goes into the archive. Entries added after
        // this point are not included.
        File.WriteAllText(Path.Combine(text, "log.txt"), Logger.GetLogText(true));
        Logger.AddLogItem("Compressing Archive (this may take some time).", "DiagnosticsForm", (LogLevels)4, null);
        FastZip fastZip = new FastZip();
        // Recursion is on and the file filter is empty, so every file and subfolder in the staging
        // folder goes into the zip.
        fastZip.CreateZip(this._zipLocation, text, true, "");
      }
      catch (Exception ex8)
      {
        Logger.AddLogItem("An error occured while saving the archive.", "DiagnosticsForm", (LogLevels)1, ex8);
        MessageBox.Show(string.Format("The diagnostics dump could not be saved to '{0}': {1}", this._zipLocation, ex8.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }
      finally
      {
        Directory.Delete(text, true);
      }
      MessageBox.Show(string.Format("Diagnostics dump saved to '{0}'.", this._zipLocation));
    }

    protected override void Dispose(bool disposing)
    {
      // The log outlives the form, so the form stops listening before its text box goes.
      Logger.LogUpdated -= (EventHandler)Logger_LogUpdated;
      bool flag = disposing && this.components != null;
      if (flag)
      {
        this.components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.label1 = new Label();
      this.txtLog = new TextBox();
      base.SuspendLayout();
      this.label1.AutoSize = true;
      this.label1.Location = new Point(12, 9);
      this.label1.Name = "label1";
      this.label1.Size = new Size(187, 13);
      this.label1.TabIndex = 0;
      this.label1.Text = "Please wait while the dump is created.";
      this.txtLog.Location = new Point(12, 25);
      this.txtLog.Multiline = true;
      this.txtLog.Name = "txtLog";
      this.txtLog.ReadOnly = true;
      this.txtLog.Size = new Size(537, 397);
      this.txtLog.TabIndex = 1;
      base.AutoScaleDimensions = new SizeF(6f, 13f);
      base.AutoScaleMode = AutoScaleMode.Font;
      base.ClientSize = new Size(561, 434);
      base.Controls.Add(this.txtLog);
      base.Controls.Add(this.label1);
      base.FormBorderStyle = FormBorderStyle.FixedSingle;
      base.Name = "DiagnosticsForm";
      base.StartPosition = FormStartPosition.CenterScreen;
      this.Text = "ExPVR Diagnostics Tool";
      base.Load += new EventHandler(this.DiagnosticsForm_Load);
      base.ResumeLayout(false);
      base.PerformLayout();
    }
  }
}
