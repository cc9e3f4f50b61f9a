using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Murmur
{
    internal static class Program
    {
        public static Icon AppIcon;

        [STAThread]
        private static void Main()
        {
            // One copy only. A second launch just lets go, rather than confusing
            // the tray with two icons.
            using (var mutex = new Mutex(true, @"Local\MurmurDictation", out bool first))
            {
                if (!first) return;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // A crash in the tray shouldn't vanish without a trace.
                Application.ThreadException += (s, e) => Log.Write("error: " + e.Exception);
                // These handlers only log. A UI-thread exception caught by ThreadException leaves
                // the tray running. UnhandledException cannot stop the process from ending.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Write("fatal: " + e.ExceptionObject);

                try { AppIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch { AppIcon = SystemIcons.Application; }

                Log.Write("Murmur for Windows " + Application.ProductVersion + " started");
                // This blocks until the context calls ExitThread, and the mutex stays held for
                // that whole time.
                Application.Run(new TrayApp());
            }
        }
    }
}
