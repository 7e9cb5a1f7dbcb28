using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static SpeedBoostMonitorTests.TestBench;

namespace SpeedBoostMonitorTests
{
    public class FilterDriverTests
    {
        private const string Services = "SYSTEM\\CurrentControlSet\\services\\";

        private static void RemovePrerequisites()
        {
            foreach (string service in new[] { "tiufilter", "tilfilter" })
            {
                Registry.LocalMachine.DeleteSubKeyTree(Services + service, false);
                File.Delete(DriversFolder + "\\" + service + ".sys");
            }
        }

        [Fact]
        public void ClickOnAnUncheckedDiskInstallsThePrerequisitesAndBothFilters()
        {
            RemovePrerequisites();
            using (TestBench bench = new TestBench(Options("Manual", "NoDriverFix"), Bridge(Bridge1) + Disk(Disk1, Bridge1, "Disk One", 1)))
            {
                bench.Start();
                bench.MenuItem("Disk One").PerformClick();

                Assert.Equal("PartMgr,tiufilter", bench.Value(Disk1, "UpperFilters"));
                Assert.Equal("tilfilter", bench.Value(Bridge1, "LowerFilters"));
                Assert.Equal("1", bench.Value(Disk1, "Enabled"));
                Assert.Equal("1", bench.Value(Bridge1, "Enabled"));
                Assert.Equal("Disk Upper Filter Driver", Registry.LocalMachine.OpenSubKey(Services + "tiufilter").GetValue("DisplayName"));
                Assert.Equal("1.9", Registry.LocalMachine.OpenSubKey(Services + "tilfilter\\Parameters\\Wdf").GetValue("KmdfLibraryVersion"));
                Assert.True(File.Exists(DriversFolder + "\\tiufilter.sys") && File.Exists(DriversFolder + "\\tilfilter.sys"));
                Assert.Equal("[x] Disk One", bench.Menu()[0]);
            }
        }

        [Fact]
        public void ClickOnACheckedDiskRemovesBothFiltersAndKeepsTheOthers()
        {
            using (TestBench bench = new TestBench(Options("Manual", "NoDriverFix"), Bridge(Bridge1, "tilfilter,usbfilt") + Disk(Disk1, Bridge1, "Disk One", 1, "PartMgr,tiufilter")))
            {
                bench.Start();
                bench.MenuItem("Disk One").PerformClick();

                Assert.Equal("PartMgr", bench.Value(Disk1, "UpperFilters"));
                Assert.Equal("usbfilt", bench.Value(Bridge1, "LowerFilters"));
                Assert.Equal("1", bench.Value(Disk1, "Enabled"));
                Assert.Equal("Disk One", bench.Menu()[0]);
            }
        }

        [Fact]
        public void PrerequisitesAreInstalledOncePerRun()
        {
            using (TestBench bench = new TestBench(Options("Manual", "NoDriverFix"), Bridge(Bridge1) + Disk(Disk1, Bridge1, "Disk One", 1)))
            {
                bench.Start();
                bench.MenuItem("Disk One").PerformClick();
                RemovePrerequisites();
                bench.MenuItem("Disk One").PerformClick();
                bench.MenuItem("Disk One").PerformClick();

                Assert.Null(Registry.LocalMachine.OpenSubKey(Services + "tiufilter"));
                Assert.False(File.Exists(DriversFolder + "\\tiufilter.sys"));
                Assert.Equal("[x] Disk One", bench.Menu()[0]);
            }
        }

        [Fact]
        public void AMissingDriverFileFailsThePrerequisitesWithoutInstalling()
        {
            RemovePrerequisites();
            string source = Path.Combine(Application.StartupPath, "tiufilter.sys");
            File.Move(source, source + ".away");
            try
            {
                using (TestBench bench = new TestBench(Options("Manual", "NoDriverFix"), Bridge(Bridge1) + Disk(Disk1, Bridge1, "Disk One", 1)))
                {
                    bench.Start();
                    bench.MenuItem("Disk One").PerformClick();

                    Assert.Equal("PartMgr", bench.Value(Disk1, "UpperFilters"));
                    Assert.Equal("Disk One", bench.Menu()[0]);
                }
            }
            finally
            {
                File.Move(source + ".away", source);
            }
        }

        [Fact]
        public void ANewerKmdfCountsAsInstalled()
        {
            using (TestBench bench = new TestBench(Options("Manual", "NoDriverFix"), ""))
            {
                bench.Start();
                // The test assembly's product version is 1.11 (see its project file).
                File.Copy(typeof(TestBench).Assembly.Location, DriversFolder + "\\wdf01000.sys", true);
                try
                {
                    Assert.True((bool)bench.Call("CheckWDFCoinstVersion"));
                }
                finally
                {
                    DummyInstall.Program.Main();
                }
            }
        }

        [Fact]
        public void AFailedStateChangeThrows()
        {
            using (TestBench bench = new TestBench(Options("Manual", "NoDriverFix"), Bridge(Bridge1) + Disk(Disk1, Bridge1, "Disk One", 1)))
            {
                bench.Start();
                bench.Tree = bench.Tree.Replace("Present=1", "Present=0");

                Exception e = Assert.Throws<Exception>(() => bench.MenuItem("Disk One").PerformClick());
                Assert.Equal("Unable to change device state!", e.Message);
            }
        }
    }
}
