using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace DummyInstall
{
    /// <summary>
    /// Stand-in for the WDF 1.9 co-installer package (stubs/), which cannot be had here. It installs
    /// a stand-in KMDF 1.9 where SpeedBoostMonitor's CheckWDFCoinstVersion looks for it: the
    /// Wdf01000 service key, and as wdf01000.sys a copy of this program, whose product version is 1.9.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\services\\Wdf01000").Close();
            File.Copy(Assembly.GetExecutingAssembly().Location, Environment.SystemDirectory + "\\drivers\\wdf01000.sys", true);
        }
    }
}
