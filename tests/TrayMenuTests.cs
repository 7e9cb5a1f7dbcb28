/*
 * Exercises the tray application through a TestBench harness. Each test builds a bench from an
 * optional options file and a device-tree text, starts it, and then checks one of three things:
 * the options written, the menu text, or the effect of clicking a menu item.
 */
using System.IO;
using System.Windows.Forms;
using TrayIconApp;
using Xunit;
using static SpeedBoostMonitorTests.TestBench;

namespace SpeedBoostMonitorTests
{
    public class TrayMenuTests
    {
        [Fact]
        public void FirstStartWritesTheDefaultOptions()
        {
            // With no options file and an empty tree, Start has to create the options file itself.
            using (TestBench bench = new TestBench(null, ""))
            {
                bench.Start();

                Assert.Equal(new[] { "Automatic", "DriverFix", "NoAutomoaticConfirm", "DontRunAtStartup", "USB\\VID_0451&PID_9260", "USB\\VID_0451&PID_9261" }, File.ReadAllLines(Program.OptionsFile));
                Assert.True(Program.AutomaticInstall && Program.EnableDriverFix);
            }
        }

        [Fact]
        public void MenuListsMonitoredDisksWithTheirVolumesAndChecksThoseWithBothFilters()
        {
            // Only Disk One's entry has both tilfilter (on its bridge) and tiufilter (on the
            // disk), so it alone is expected checked. Its volume shows indented beneath it, and
            // the last two disks are expected absent.
            string tree = Bridge(Bridge1, "tilfilter") + Disk(Disk1, Bridge1, "Disk One", 1, "PartMgr,tiufilter")
                + "[STORAGE\\VOLUME\\ONE]\nClass=volume\nParent=" + Disk1 + "\nDisks=1\nMountPoint=/\n"
                + Bridge(Bridge2, "tilfilter") + Disk(Disk2, Bridge2, "Disk Two", 2)
                + Bridge("USB\\VID_0781&PID_5567\\B1") + Disk("USBSTOR\\DISK&VEN_OTHER\\B1&0", "USB\\VID_0781&PID_5567\\B1", "Other Disk", 3)
                + Bridge("USB\\VID_0451&PID_9260\\C1") + "[USBSTOR\\DISK&VEN_TI&PROD_BRIDGE\\C1&0]\nClass=disk\nParent=USB\\VID_0451&PID_9260\\C1\nFriendlyName=Bridge Disk\nHardwareID=USBSTOR\\DiskATA_____TUSB9260________1000\nDiskNumber=4\n";

            using (TestBench bench = new TestBench(Options("Manual", "NoDriverFix"), tree))
            {
                bench.Start();

                Assert.Equal(new[] { "[x] Disk One", "   - / [/]", "-", "Disk Two", "-", "Settings...", "-", "Close" }, bench.Menu());
            }
        }

        [Fact]
        public void CloseHidesTheTrayIconAndDisposesTheForm()
        {
            using (TestBench bench = new TestBench(Options("Manual", "NoDriverFix"), ""))
            {
                bench.Start();
                NotifyIcon icon = bench.Get<NotifyIcon>("notifyIcon1");

                // PerformClick runs the Close handler before the assertions below.
                bench.MenuItem("Close").PerformClick();

                Assert.False(icon.Visible);
                Assert.True(bench.Form.IsDisposed);
            }
        }
    }
}
