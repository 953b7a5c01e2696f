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
    static void Main(string[] args)
    {
      // Visual styles and text rendering defaults must be set before any form or control is
      // created.
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // The first argument, when given, is the drive or image to dump.
      Application.Run(new DiagnosticsForm(args.Length > 0 ? args[0] : null));
    }
  }
}
