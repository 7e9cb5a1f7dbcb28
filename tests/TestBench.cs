using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using TrayIconApp;

namespace SpeedBoostMonitorTests
{
    /// <summary>
    /// One test's device tree (read by the stand-ins in stubs/) and options file, and the form made
    /// as Program makes it. KMDF 1.9 is put in place first, so that no restart prompt can open, and
    /// the per-user Run key, present on every Windows.
    /// </summary>
    public class TestBench : IDisposable
    {
        public const string Bridge1 = "USB\\VID_0451&PID_9260\\A1";
        public const string Disk1 = "USBSTOR\\DISK&VEN_TI&PROD_ONE\\A1&0";
        public const string Bridge2 = "USB\\VID_0451&PID_9261\\A2";
        public const string Disk2 = "USBSTOR\\DISK&VEN_TI&PROD_TWO\\A2&0";
        public static readonly string DriversFolder = Environment.SystemDirectory + "\\drivers";
        public const string RunKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "sbm-" + Guid.NewGuid().ToString("N"));
        public SpeedBoostMonitor Form;

        static TestBench()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "sbm-registry-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(DriversFolder);
            DummyInstall.Program.Main();

            // Under Mono HKCU stays in the user's home between runs: a value of an earlier run goes.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                run.DeleteValue("SpeedBoostMonitor", false);
            }

            // The program copies the driver files from its application folder, which for the tests
            // is the test host's.
            foreach (string driver in new[] { "tilfilter.sys", "tiufilter.sys" })
            {
                if (!File.Exists(Path.Combine(Application.StartupPath, driver)))
                {
                    File.Copy(Path.Combine(Path.GetDirectoryName(typeof(TestBench).Assembly.Location), driver), Path.Combine(Application.StartupPath, driver));
                }
            }
        }

        public TestBench(string options, string tree)
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("DEVICE_TREE", Path.Combine(Folder, "tree.ini"));
            Program.OptionsFile = Path.Combine(Folder, "Options.txt");
            if (options != null)
            {
                File.WriteAllText(Program.OptionsFile, options);
            }
            Tree = tree;
        }

        public static string Options(string install, string fix, params string[] devices)
        {
            return install + "\n" + fix + "\nNoAutomoaticConfirm\nDontRunAtStartup\n" + string.Join("\n", devices.Length > 0 ? devices : new[] { "USB\\VID_0451&PID_9260", "USB\\VID_0451&PID_9261" });
        }

        public static string Bridge(string id, string lowerFilters = "")
        {
            return "[" + id + "]\nClass=usb\nLowerFilters=" + lowerFilters + "\n";
        }

        public static string Disk(string id, string parent, string name, int number, string upperFilters = "PartMgr", int present = 1)
        {
            return "[" + id + "]\nClass=disk\nParent=" + parent + "\nFriendlyName=" + name + "\nHardwareID=USBSTOR\\Disk" + number + "\nDiskNumber=" + number + "\nUpperFilters=" + upperFilters + "\nPresent=" + present + "\n";
        }

        public string Tree
        {
            get { return File.ReadAllText(Environment.GetEnvironmentVariable("DEVICE_TREE")); }
            set { File.WriteAllText(Environment.GetEnvironmentVariable("DEVICE_TREE"), value); }
        }

        /// <summary>A key of a device in the tree as the stand-ins left it.</summary>
        public string Value(string device, string key)
        {
            string[] lines = Tree.Split('\n');
            int start = Array.IndexOf(lines, "[" + device + "]");
            return lines.Skip(start + 1).TakeWhile(l => !l.StartsWith("[")).First(l => l.StartsWith(key + "=")).Substring(key.Length + 1);
        }

        public SpeedBoostMonitor Start()
        {
            // Application.Run shows the form, and its Shown handler hides it again.
            Form = new SpeedBoostMonitor();
            Form.Show();
            Application.DoEvents();
            return Form;
        }

        public T Get<T>(string field)
        {
            return (T)typeof(SpeedBoostMonitor).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public void Set(string field, object value)
        {
            typeof(SpeedBoostMonitor).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value);
        }

        public object Call(string method, params object[] arguments)
        {
            try
            {
                return typeof(SpeedBoostMonitor).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, arguments);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>The tray menu's lines; a separator is "-", a checked item starts with "[x] ".</summary>
        public List<string> Menu()
        {
            return Get<ContextMenuStrip>("contextMenuStrip1").Items.Cast<ToolStripItem>()
                .Select(i => i is ToolStripSeparator ? "-" : (((ToolStripMenuItem)i).Checked ? "[x] " : "") + i.Text).ToList();
        }

        public ToolStripMenuItem MenuItem(string text)
        {
            return Get<ContextMenuStrip>("contextMenuStrip1").Items.OfType<ToolStripMenuItem>().First(i => i.Text == text);
        }

        public void Dispose()
        {
            if (Form != null)
            {
                Form.Dispose();
            }
            Directory.Delete(Folder, true);
        }
    }
}
