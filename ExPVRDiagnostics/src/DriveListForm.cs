/*
 * Fills a fixed dialog with drives so the user can pick one, then turns the selected DriveInfo
 * into a raw volume path for opening the device directly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ExPVR.Diagnostics
{
  /// <summary>
  /// Lets the user choose a drive; DrivePath is its raw volume path, such as \\.\E:.
  /// </summary>
  public class DriveListForm : Form
  {
    private ListBox lstDrives;

    private Button btnOK;

    private Button btnCancel;

    public DriveListForm(bool fat32Only)
    {
      this.InitializeComponent();
      // With fat32Only false every drive is listed, ready or not; IsReady is tested before
      // DriveFormat, which throws on a drive that is not ready.
      foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => !fat32Only || (d.IsReady && d.DriveFormat == "FAT32")))
      {
        this.lstDrives.Items.Add(drive);
      }
      this.btnOK.Enabled = this.lstDrives.Items.Count > 0;
      if (this.btnOK.Enabled)
      {
        this.lstDrives.SelectedIndex = 0;
      }
    }

    public string DrivePath
    {
      get
      {
        // A Name of "E:\" loses its trailing backslash before the prefix is added.
        return "\\\\.\\" + ((DriveInfo)this.lstDrives.SelectedItem).Name.TrimEnd('\\');
      }
    }

    private void InitializeComponent()
    {
      this.lstDrives = new ListBox();
      this.btnOK = new Button();
      this.btnCancel = new Button();
      base.SuspendLayout();
      this.lstDrives.Location = new Point(12, 12);
      this.lstDrives.Size = new Size(260, 134);
      this.lstDrives.TabIndex = 0;
      this.btnOK.DialogResult = DialogResult.OK;
      this.btnOK.Location = new Point(116, 156);
      this.btnOK.Size = new Size(75, 23);
      this.btnOK.TabIndex = 1;
      this.btnOK.Text = "OK";
      this.btnCancel.DialogResult = DialogResult.Cancel;
      this.btnCancel.Location = new Point(197, 156);
      this.btnCancel.Size = new Size(75, 23);
      this.btnCancel.TabIndex = 2;
      this.btnCancel.Text = "Cancel";
      base.AcceptButton = this.btnOK;
      base.CancelButton = this.btnCancel;
      base.ClientSize = new Size(284, 191);
      base.Controls.Add(this.lstDrives);
      base.Controls.Add(this.btnOK);
      base.Controls.Add(this.btnCancel);
      base.FormBorderStyle = FormBorderStyle.FixedDialog;
      base.StartPosition = FormStartPosition.CenterScreen;
      this.Text = "Choose the PVR drive";
      base.ResumeLayout(false);
    }
  }
}
