using System;
using System.Windows.Forms;

// The tests drive the internal forms and helpers.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace TicketProSetup {
 static class Program {
  /// <summary>
  /// The uninstaller is this same exe copied into the install folder, and the registry's
  /// UninstallString starts it with --uninstall; any other start runs the setup wizard.
  /// </summary>
  [STAThread]
  static void Main(string[] args){
   Application.EnableVisualStyles();
   Application.SetCompatibleTextRenderingDefault(false);
   if(Array.IndexOf(args,"--uninstall")>=0) Application.Run(new UninstallForm());
   else Application.Run(new SetupForm());
  }
 }
}
