using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TrayIconApp
{
    /// <summary>
    /// Starts the tray form and holds the options that GetOptions reads from the options file.
    /// </summary>
    public static class Program
    {
        public static bool AutomaticInstall = false;
        public static bool EnableDriverFix = false;
        public static bool AutoConfirm = false;
        public static bool RunStartup = false;
        public static List<string> DevicesToMonitor = new List<string>();
        public static string OptionsFile = Application.StartupPath + "\\Options.txt";

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SpeedBoostMonitor());
        }
    }
}
