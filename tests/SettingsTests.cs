using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using TrayIconApp;
using Xunit;
using static SpeedBoostMonitorTests.TestBench;

namespace SpeedBoostMonitorTests
{
    public class SettingsTests
    {
        [Fact]
        public void ApplySavesTheOptionsAndReadsThemBack()
        {
            using (TestBench bench = new TestBench(Options("Automatic", "NoDriverFix"), ""))
            {
                bench.Start();
                bench.Call("OptionsItem_Click", null, EventArgs.Empty);
                Assert.True(bench.Form.Visible);
                Assert.True(bench.Get<CheckBox>("AutomaticallyInstallCheckBox").Checked);

                bench.Get<CheckBox>("AutomaticallyInstallCheckBox").Checked = false;
                bench.Get<CheckBox>("DriverFixCheckBox").Checked = true;
                bench.Get<CheckBox>("AutoConfirmCheckBox").Checked = true;
                bench.Get<CheckBox>("SBStartupCheckBox1").Checked = true;
                bench.Get<Button>("button2").PerformClick();

                Assert.Equal(new[] { "Manual", "DriverFix", "AutomaticConfirm", "RunAtStartup", "USB\\VID_0451&PID_9260", "USB\\VID_0451&PID_9261" }, File.ReadAllLines(Program.OptionsFile));
                Assert.True(!Program.AutomaticInstall && Program.EnableDriverFix && Program.AutoConfirm && Program.RunStartup);

                bench.Get<Button>("button4").PerformClick();
                Assert.False(bench.Form.Visible);
            }
        }

        [Fact]
        public void ApplyRegistersAndUnregistersRunAtStartupWhenTheBoxChanged()
        {
            using (TestBench bench = new TestBench(Options("Manual", "NoDriverFix"), ""))
            {
                bench.Start();
                bench.Set("windowsXP", true);
                bench.Call("OptionsItem_Click", null, EventArgs.Empty);
                bench.Get<CheckBox>("SBStartupCheckBox1").Checked = true;
                bench.Get<Button>("button2").PerformClick();

                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    Assert.Equal(Application.ExecutablePath, run.GetValue("SpeedBoostMonitor"));
                }

                bench.Call("OptionsItem_Click", null, EventArgs.Empty);
                bench.Get<CheckBox>("SBStartupCheckBox1").Checked = false;
                bench.Get<Button>("button2").PerformClick();

                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    Assert.Null(run.GetValue("SpeedBoostMonitor"));
                }
            }
        }

        [Fact]
        public void AddAndRemoveSaveTheMonitoredDevices()
        {
            using (TestBench bench = new TestBench(Options("Manual", "NoDriverFix"), ""))
            {
                bench.Start();
                bench.Call("OptionsItem_Click", null, EventArgs.Empty);
                bench.Call("Form_KeyUp", bench.Form, new KeyEventArgs(Keys.T | Keys.Control | Keys.Shift));
                bench.Call("Form_KeyUp", bench.Form, new KeyEventArgs(Keys.I | Keys.Control | Keys.Shift));
                Assert.True(bench.Get<GroupBox>("groupBox2").Visible);

                bench.Get<TextBox>("VID_TextBox").Text = "1234";
                bench.Get<TextBox>("PID_TextBox").Text = "ABCD";
                bench.Get<Button>("button1").PerformClick();

                Assert.Equal("USB\\VID_1234&PID_ABCD", File.ReadAllLines(Program.OptionsFile)[6]);

                ListBox list = bench.Get<ListBox>("listBox1");
                list.SelectedIndex = 0;
                bench.Get<Button>("button3").PerformClick();

                Assert.Equal(new[] { "USB\\VID_0451&PID_9261", "USB\\VID_1234&PID_ABCD" }, Program.DevicesToMonitor);
                Assert.Equal(Program.DevicesToMonitor, new[] { File.ReadAllLines(Program.OptionsFile)[4], File.ReadAllLines(Program.OptionsFile)[5] });
                Assert.Equal(2, list.Items.Count);
            }
        }

        [Fact]
        public void HexFieldsKeepOnlyHexDigitsOfPastedText()
        {
            using (TestBench bench = new TestBench(Options("Manual", "NoDriverFix"), ""))
            {
                bench.Start();
                TextBox vid = bench.Get<TextBox>("VID_TextBox");

                vid.Text = "1x2y";
                Assert.Equal("12", vid.Text);
                vid.Text = "zz1F";
                Assert.Equal("1F", vid.Text);
            }
        }
    }
}
