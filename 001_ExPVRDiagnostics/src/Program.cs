using System;
using System.Windows.Forms;

namespace ExPVR.Diagnostics
{
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      // Visual styles and text rendering defaults must be set before any form or control is
      // created.
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new DiagnosticsForm());
    }
  }
}
