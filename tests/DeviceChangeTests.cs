using System;
using System.Windows.Forms;
using Xunit;
using static SpeedBoostMonitorTests.TestBench;

namespace SpeedBoostMonitorTests
{
    public class DeviceChangeTests
    {
        [Fact]
        public void AutomaticInstallGivesEveryListedDiskBothFiltersAtStart()
        {
            using (TestBench bench = new TestBench(Options("Automatic", "NoDriverFix"), Bridge(Bridge1) + Disk(Disk1, Bridge1, "Disk One", 1) + Bridge(Bridge2) + Disk(Disk2, Bridge2, "Disk Two", 2)))
            {
                bench.Start();

                Assert.Equal("tilfilter", bench.Value(Bridge2, "LowerFilters"));
                Assert.Equal("PartMgr,tiufilter", bench.Value(Disk2, "UpperFilters"));
                Assert.Equal(new[] { "[x] Disk One", "-", "[x] Disk Two", "-", "Settings...", "-", "Close" }, bench.Menu());
            }
        }

        [Fact]
        public void AutomaticInstallGoesOnWhenARestartedDiskIsNotBackYet()
        {
            using (TestBench bench = new TestBench(Options("Automatic", "NoDriverFix"), Bridge(Bridge1) + Disk(Disk1, Bridge1, "Disk One", 1) + Bridge(Bridge2) + Disk(Disk2, Bridge2, "Disk Two", 2)))
            using (Timer timer = new Timer { Interval = 1 })
            {
                // Ticks run while FillMenu pumps messages: in the first one after Disk One's restart,
                // Disk One alone is not back yet, even if Disk Two is installed by then.
                timer.Tick += (sender, e) =>
                {
                    if (bench.Value(Disk1, "UpperFilters") == "PartMgr,tiufilter")
                    {
                        timer.Stop();
                        bench.Tree = bench.Tree.Replace("DiskNumber=1\nUpperFilters=PartMgr,tiufilter\nLowerFilters=\nEnabled=1\nPresent=1", "DiskNumber=1\nUpperFilters=PartMgr,tiufilter\nLowerFilters=\nEnabled=1\nPresent=0");
                    }
                };
                timer.Start();
                bench.Start();

                Assert.Equal("PartMgr,tiufilter", bench.Value(Disk2, "UpperFilters"));
                Assert.Equal(new[] { "[x] Disk Two", "-", "Settings...", "-", "Close" }, bench.Menu());
            }
        }

        [Fact]
        public void DriverFixGivesANewDiskOnAFilteredBridgeItsUpperFilter()
        {
            using (TestBench bench = new TestBench(Options("Manual", "DriverFix"), Bridge(Bridge1, "tilfilter") + Disk(Disk1, Bridge1, "Disk One", 1) + Bridge(Bridge2) + Disk(Disk2, Bridge2, "Disk Two", 2)))
            {
                bench.Start();

                Assert.Equal("PartMgr,tiufilter", bench.Value(Disk1, "UpperFilters"));
                Assert.Equal("PartMgr", bench.Value(Disk2, "UpperFilters"));
                Assert.Equal("[x] Disk One", bench.Menu()[0]);
            }
        }

        [Fact]
        public void ArrivalListsAndInstallsTheDiskAndRemovalDropsIt()
        {
            using (TestBench bench = new TestBench(Options("Automatic", "NoDriverFix"), Bridge(Bridge1) + Disk(Disk1, Bridge1, "Disk One", 1, present: 0)))
            {
                bench.Start();
                Assert.Equal("Settings...", bench.Menu()[0]);

                bench.Tree = bench.Tree.Replace("Present=0", "Present=1");
                bench.Call("WndProc", Message.Create(bench.Form.Handle, 0x219, new IntPtr(0x8000), IntPtr.Zero));
                Assert.Equal("[x] Disk One", bench.Menu()[0]);
                Assert.Equal("tilfilter", bench.Value(Bridge1, "LowerFilters"));

                bench.Tree = bench.Tree.Replace("Present=1", "Present=0");
                bench.Call("WndProc", Message.Create(bench.Form.Handle, 0x219, new IntPtr(0x8004), IntPtr.Zero));
                Assert.Equal("Settings...", bench.Menu()[0]);
            }
        }
    }
}
