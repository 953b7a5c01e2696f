/*
 * Collects a diagnostics dump of a FAT32 drive or disk image into a zip archive, showing the
 * progress log in a text box. On load, the form picks a source: the constructor argument, a file
 * dialog when Shift is held, or the drive list. Start opens that source into the shared disk
 * stream, asks for the zip path and hands the work to a background thread running CreateDump.
 * CreateDump stages the copied files, metadata and raw sector dumps in a temporary folder, then
 * zips that folder and deletes it. Log updates from the worker reach the text box through
 * Logger_LogUpdated, which switches to the UI thread.
 */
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
    /// <summary>
    /// Passed to SendMessage together with SB_BOTTOM so the log box scrolls to its last line after
    /// each append.
    /// </summary>
    private const int WM_VSCROLL = 277;

    private const int SB_BOTTOM = 7;

    /// <summary>
    /// Opened by Start and read by CreateDump on the worker thread. It is closed either when the
    /// save dialog is cancelled or once all sectors have been read.
    /// </summary>
    private FileStream _diskStream;

    /// <summary>
    /// Set by Start before the worker thread starts, so CreateDump always sees the chosen path.
    /// </summary>
    private string _zipLocation;

    /// <summary>
    /// Chooses the sector offset CreateDump gives the file system: 0 when true, or 63 after the MBR
    /// copy when false.
    /// </summary>
    private bool _isImage;

    private bool _isLittleEndian;

    /// <summary>
    /// Source path from the constructor. When it is null, the load handler asks the user for a
    /// source instead.
    /// </summary>
    private string _location;

    private IContainer components;

    private Label label1;

    private TextBox txtLog;

    /// <summary>
    /// Win32 message call used to scroll the multiline text box to its end.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// A null location makes the form prompt for a source when it loads.
    /// </summary>
    public DiagnosticsForm(string location = null)
    {
      this._location = location;
      this.InitializeComponent();
    }

    /// <summary>
    /// Raw device paths start with the \\. prefix and are opened through RawDisk. Any other path is
    /// treated as an image file and opened read-only with read sharing.
    /// </summary>
    private void Start(string location)
    {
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
      if (saveFileDialog.ShowDialog() == DialogResult.OK)
      {
        this._zipLocation = saveFileDialog.FileName;
        this._isImage = true;
        // The dump runs on its own thread so the form keeps pumping messages and the log can
        // update while sectors are read.
        new Thread(this.CreateDump).Start();
      }
      else
      {
        // A cancelled save releases the source and closes the form without dumping anything.
        this._diskStream.Close();
        base.Close();
      }
    }

    private void DiagnosticsForm_Load(object sender, EventArgs e)
    {
      // The subscription is made before any source is opened, so every log item from Start and
      // CreateDump reaches the text box.
      Logger.LogUpdated += Logger_LogUpdated;
      Logger.LogLevel = (LogLevels)255;
      if (this._location == null)
      {
        // Holding Shift while the form loads switches from the drive list to picking an image
        // file.
        if (Control.ModifierKeys == Keys.Shift)
        {
          OpenFileDialog openFileDialog = new OpenFileDialog();
          if (openFileDialog.ShowDialog() == DialogResult.OK)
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
          if (driveListForm.ShowDialog() == DialogResult.OK)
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
      // CreateDump logs from a worker thread, so the call is re-sent through Invoke to run on the
      // thread that owns the text box.
      if (this.txtLog.InvokeRequired)
      {
        this.txtLog.Invoke(new EventHandler(this.Logger_LogUpdated), sender, e);
      }
      else
      {
        // The sender is the log text, formatted with a blank line after it.
        this.txtLog.AppendText(string.Format("{0}\r\n\r\n", sender));
        SendMessage(this.txtLog.Handle, WM_VSCROLL, (IntPtr)SB_BOTTOM, IntPtr.Zero);
      }
    }

    private void CreateDump()
    {
      // A random name under the temp folder keeps each run's staging files apart. The whole folder
      // becomes the archive's contents.
      string stagingFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(stagingFolder);
      Fat32FileSystem fat32FileSystem;
      if (!this._isImage)
      {
        Logger.AddLogItem("Copying master boot record.", "DiagnosticsForm", LogLevels.Info);
        // 32256 bytes is 63 sectors of 512 bytes, matching the 63-sector offset given to the file
        // system.
        byte[] mbr = new byte[32256];
        this._diskStream.Read(mbr, 0, 32256);
        using (FileStream fileStream = File.OpenWrite(Path.Combine(stagingFolder, "MBR.bin")))
        {
          fileStream.Write(mbr, 0, mbr.Length);
        }
        fat32FileSystem = new Fat32FileSystem(this._diskStream, 63uL);
      }
      else
      {
        fat32FileSystem = new Fat32FileSystem(this._diskStream, 0uL);
      }
      Fat32DirectoryInfo rootDirectory = new Fat32DirectoryInfo(fat32FileSystem, "\\");
      // Each stage has its own try, so a failure is logged and the later stages still run.
      try
      {
        Logger.AddLogItem("Copying root directory.", "DiagnosticsForm", LogLevels.Info);
        foreach (Fat32FileInfo file in rootDirectory.GetFiles())
        {
          Logger.AddLogItem(string.Format("\tFound: {0}.", file.FullName), "DiagnosticsForm", LogLevels.Info);
          // XSI1.DB is skipped here, as FAR.DB is in FSN_DATA below.
          if (file.Name != "XSI1.DB")
          {
            Fat32File.Copy(fat32FileSystem, file.FullName, Path.Combine(stagingFolder, file.Name), true);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.AddLogItem("An error occured while copying the root directory.", "DiagnosticsForm", LogLevels.Error, ex);
      }
      try
      {
        Logger.AddLogItem("Copying FSN_DATA.", "DiagnosticsForm", LogLevels.Info);
        if (Fat32Directory.Exists(fat32FileSystem, "\\FSN_DATA"))
        {
          Directory.CreateDirectory(Path.Combine(stagingFolder, "FSN_DATA"));
          Fat32DirectoryInfo fsnDataDirectory = new Fat32DirectoryInfo(fat32FileSystem, "\\FSN_DATA");
          foreach (Fat32FileInfo file in fsnDataDirectory.GetFiles())
          {
            Logger.AddLogItem(string.Format("\tFound: {0}.", file.FullName), "DiagnosticsForm", LogLevels.Info);
            if (file.Name != "FAR.DB")
            {
              Fat32File.Copy(fat32FileSystem, file.FullName, Path.Combine(stagingFolder, "FSN_DATA", file.Name), true);
            }
          }
        }
      }
      catch (Exception ex)
      {
        Logger.AddLogItem("An error occured while copying FSN_DATA.", "DiagnosticsForm", LogLevels.Error, ex);
      }
      try
      {
        Logger.AddLogItem("Copying recording meta data.", "DiagnosticsForm", LogLevels.Info);
        bool misalignedFound = false;
        // FSN_DATA was dumped above. Every other root directory is treated as a recording folder.
        foreach (Fat32DirectoryInfo recordingDirectory in rootDirectory.GetDirectories())
        {
          if (recordingDirectory.Name != "FSN_DATA")
          {
            // The file is named with the directory name first, then its start LBA. For example,
            // directory REC1 at LBA 1000 gives REC1_1000.ent.
            using (FileStream entryStream = File.Create(Path.Combine(stagingFolder, string.Format("{1}_{0}.ent", fat32FileSystem.GetLBA(recordingDirectory.StartClusterId), recordingDirectory.Name))))
            {
              byte[] entryData = new byte[32768];
              // Reads the directory's first cluster into a 32768-byte buffer and writes the whole
              // buffer out.
              fat32FileSystem.GetClusters(entryData, 0, 1, recordingDirectory.StartClusterId);
              entryStream.Write(entryData, 0, 32768);
            }
            Directory.CreateDirectory(Path.Combine(stagingFolder, recordingDirectory.Name));
            foreach (Fat32FileInfo file in recordingDirectory.GetFiles())
            {
              if (!file.IsVideo && file.Extension != "STR")
              {
                // A failure on one file is logged without leaving the loop, so the remaining files
                // are still copied.
                try
                {
                  Fat32File.Copy(fat32FileSystem, file.FullName, Path.Combine(stagingFolder, recordingDirectory.Name, file.Name), true);
                }
                catch (Exception ex)
                {
                  Logger.AddLogItem(string.Format("An error occured while copying {0}.", file.FullName), "DiagnosticsForm", LogLevels.Error, ex);
                }
                Logger.AddLogItem(string.Format("\tFound: {0}, start cluster: {1}, attributes: {2}, LBA: {3}.",
                  file.FullName,
                  file.StartClusterId,
                  file.Attributes,
                  fat32FileSystem.GetLBA(file.StartClusterId, file.IsVideo)), "DiagnosticsForm", LogLevels.Info);
              }
              else
              {
                // Video and STR files are not copied. Only their first extent is checked against
                // the start-cluster LBA. An empty extent list makes extents[0] throw, which ends
                // this stage through the outer catch.
                List<ExtentRecord> extents = fat32FileSystem.GetExtents(file.FullName);
                // If the LBA matches the byte-swapped first sector, the flag is switched on the
                // file system and the extents are read again. The flag then stays set on that file
                // system for every later file.
                if (!this._isLittleEndian && fat32FileSystem.GetLBA(file.StartClusterId, file.IsVideo) == EndianSwap.SwapByteOrder(extents[0].HardDriveSector))
                {
                  fat32FileSystem.isLittleEndian = true;
                  extents = fat32FileSystem.GetExtents(file.FullName);
                }
                Logger.AddLogItem(string.Format("\tFound Video: {0}, start cluster: {1}, attributes: {2}, LBA: 0x{3:X}, ExLBA: 0x{4:X}.",
                  file.FullName,
                  file.StartClusterId,
                  file.Attributes,
                  fat32FileSystem.GetLBA(file.StartClusterId, file.IsVideo),
                  extents[0].HardDriveSector), "DiagnosticsForm", LogLevels.Info);
                if (extents[0].HardDriveSector != fat32FileSystem.GetLBA(file.StartClusterId, file.IsVideo))
                {
                  misalignedFound = true;
                  // The count is LBA minus the first extent sector. For example, LBA 5000 and
                  // sector 4992 give 8 sectors.
                  Logger.AddLogItem(string.Format("\t\tRecording mis-aligned by {0} sectors", fat32FileSystem.GetLBA(file.StartClusterId, file.IsVideo) - extents[0].HardDriveSector), "DiagnosticsForm", LogLevels.Warning);
                }
              }
            }
          }
        }
        // The user sees a single message after all recordings are checked, however many were
        // misaligned.
        if (misalignedFound)
        {
          MessageBox.Show("WARNING: One or more potentialy miss-aligned recordings where found! If this drive was copied with ExPVR or similar, please contact support before trying to use this drive in your PVR.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
        else
        {
          Logger.AddLogItem("No miss-aligned recordings found!", "DiagnosticsForm", LogLevels.Info);
        }
      }
      catch (Exception ex)
      {
        Logger.AddLogItem("An error occured while copying the meta data.", "DiagnosticsForm", LogLevels.Error, ex);
      }
      try
      {
        Logger.AddLogItem("Dumping reserved sectors.", "DiagnosticsForm", LogLevels.Info);
        // The buffer holds BPB_RsvdSecCnt sectors of 512 bytes read from sector 0. For example, 32
        // reserved sectors give 16384 bytes.
        byte[] reserved = new byte[fat32FileSystem.BootSector.BPB_RsvdSecCnt * 512uL];
        fat32FileSystem.GetSectors(reserved, 0, fat32FileSystem.BootSector.BPB_RsvdSecCnt, 0u);
        File.WriteAllBytes(Path.Combine(stagingFolder, "Resvd.bin"), reserved);
      }
      catch (Exception ex)
      {
        Logger.AddLogItem("An error occured while copying the reserved sectors.", "DiagnosticsForm", LogLevels.Error, ex);
      }
      try
      {
        Logger.AddLogItem("Dumping File FAT.", "DiagnosticsForm", LogLevels.Info);
        // FatSize sectors are read starting at FatLBA, at 512 bytes per sector.
        byte[] fat = new byte[fat32FileSystem.FatSize * 512uL];
        fat32FileSystem.GetSectors(fat, 0, (int)fat32FileSystem.FatSize, (uint)fat32FileSystem.FatLBA);
        File.WriteAllBytes(Path.Combine(stagingFolder, "FAT.bin"), fat);
      }
      catch (Exception ex)
      {
        Logger.AddLogItem("An error occured while copying the file FAT.", "DiagnosticsForm", LogLevels.Error, ex);
      }
      try
      {
        Logger.AddLogItem("Dumping Video FAT.", "DiagnosticsForm", LogLevels.Info);
        // The video FAT is read in the same way from its own start sector and size.
        byte[] videoFat = new byte[fat32FileSystem.VideoFatSize * 512uL];
        fat32FileSystem.GetSectors(videoFat, 0, (int)fat32FileSystem.VideoFatSize, (uint)fat32FileSystem.VideoFatLBA);
        File.WriteAllBytes(Path.Combine(stagingFolder, "VFAT.bin"), videoFat);
      }
      catch (Exception ex)
      {
        Logger.AddLogItem("An error occured while copying the file FAT.", "DiagnosticsForm", LogLevels.Error, ex);
      }
      // The drive or image is not read again, so it is released before the archive is written.
      this._diskStream.Close();
      // A failure to write the log or the zip is reported, and the staging folder goes either way.
      try
      {
        File.WriteAllText(Path.Combine(stagingFolder, "log.txt"), Logger.GetLogText(true));
        Logger.AddLogItem("Compressing Archive (this may take some time).", "DiagnosticsForm", LogLevels.Info);
        FastZip fastZip = new FastZip();
        // The recursive flag pulls the FSN_DATA and recording subfolders into the archive along
        // with the top-level files.
        fastZip.CreateZip(this._zipLocation, stagingFolder, true, "");
      }
      catch (Exception ex)
      {
        Logger.AddLogItem("An error occured while saving the archive.", "DiagnosticsForm", LogLevels.Error, ex);
        MessageBox.Show(string.Format("The diagnostics dump could not be saved to '{0}': {1}", this._zipLocation, ex.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        // Returning here skips the success message, but the finally block still removes the
        // staging folder.
        return;
      }
      finally
      {
        Directory.Delete(stagingFolder, true);
      }
      // Reached only after the zip is written and the staging folder is deleted.
      MessageBox.Show(string.Format("Diagnostics dump saved to '{0}'.", this._zipLocation));
    }

    protected override void Dispose(bool disposing)
    {
      // The log outlives the form, so the form stops listening before its text box goes.
      Logger.LogUpdated -= Logger_LogUpdated;
      if (disposing && this.components != null)
      {
        this.components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the fixed-size window with a caption label and a read-only multiline log box, and
    /// wires the Load handler that starts the whole process.
    /// </summary>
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
