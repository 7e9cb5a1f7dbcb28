/*
 * A tray-resident Windows Forms tool that finds disks whose parent device path begins with one of
 * the monitored USB prefixes, lists them with their drive letters in the tray menu, and adds or
 * removes two filter drivers on them. The constructor loads the options file, builds the menu
 * through FillMenu and then runs CheckDriversInstallation; WndProc repeats those two steps when a
 * device arrives or is removed, and a menu click handles a single disk. Before the first install
 * in a run, PreReqsInstallation registers the filter services, copies the driver files and checks
 * the WDF runtime, possibly asking for a reboot. Each install or removal ends with
 * EnableDisableDevice cycling the disk and its parent so the change takes effect. Settings live in
 * static Program fields, persisted by SetOptions and GetOptions. The SpeedBoostDevices list and
 * the re-entrancy flags are shared by all of these handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Security.Permissions;
using System.ComponentModel;
using System.Timers;
using System.Threading;

using DeviceContainer;

namespace TrayIconApp
{
    /// <summary>
    /// The form is used only as the settings window. Designer settings keep it out of the taskbar,
    /// and the Shown handler hides it at once, so at startup only the tray icon and its context
    /// menu are visible.
    /// </summary>
    public class SpeedBoostMonitor : Form
    {
        /// <summary>
        /// Values carried in WParam of a WmDeviceChange message. WndProc acts only on Arrival and
        /// RemoveComplete; every other value falls through to the base handler unchanged.
        /// </summary>
        public enum DeviceEvent : int
        {
            Arrival = 0x8000,
            QueryRemove = 0x8001,
            QueryRemoveFailed = 0x8002,
            RemovePending = 0x8003,
            RemoveComplete = 0x8004,
            Specific = 0x8005,
            Custom = 0x8006
        }
        
        /// <summary>
        /// A value type, so an entry read from the list or from a menu item's Tag is a copy, and
        /// changing its fields does not update SpeedBoostDevices. FillMenu fills LogicalDrives with
        /// display strings and sets FilterInstalled only when both filter checks pass at the moment
        /// the menu is built.
        /// </summary>
        public struct SpeedBoostDevice
        {
            public Device device;
            public List<string> LogicalDrives;
            public string VolumeFriendlyName;
            public Boolean FilterInstalled;
        }

        /// <summary>
        /// Compared with m.Msg in WndProc to pick out device change notifications.
        /// </summary>
        private const int WmDeviceChange = 0x0219;

        /// <summary>
        /// Interface class GUIDs passed to DeviceCollection in FillMenu: volumes are enumerated to
        /// find drive letters, disks to find candidate devices.
        /// </summary>
        private Guid VolumeGuid = new Guid("53f5630d-b6bf-11d0-94f2-00a0c91efb8b");
        private Guid DiskGuid = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");

        private Guid USBDevClassGuid = new Guid("{A5DCBF10-6530-11D2-901F-00C04FB951ED}");

        /// <summary>
        /// Set by a Ctrl+Shift+T key-up and consumed by the next key-up in Form_KeyUp, which is how
        /// the two-key sequence is detected.
        /// </summary>
        private bool waitingForExtendedKeyPress = false;
        private bool waitingForAnotherExtendedKeyPress = false;
        /// <summary>
        /// Set around FillMenu plus CheckDriversInstallation in WndProc and in the Apply handler,
        /// so a device message pumped during DoEvents or a message box is dropped instead of
        /// starting a nested rebuild and install.
        /// </summary>
        private bool ProcessingMessage = false;
        /// <summary>
        /// FillMenuInProcess marks a rebuild in progress; FillMenuFlag records that another rebuild
        /// was requested meanwhile, so FillMenu runs exactly once more when the current pass ends.
        /// </summary>
        private bool FillMenuInProcess = false;
        private bool FillMenuFlag = false;
        /// <summary>
        /// Prerequisites are attempted at most once per process. Later callers start with a local
        /// status of true and skip the attempt, so they proceed even if that first attempt failed.
        /// </summary>
        private bool PreReqInstallFlag = false;
        /// <summary>
        /// Startup checkbox state captured when the settings window opens or Apply finishes; Apply
        /// compares against it to decide whether startup registration changes.
        /// </summary>
        private bool RunStartupCheckBox = false;

        /// <summary>
        /// True when the OS major version is below 6; Apply then uses the per-user Run registry key
        /// instead of the task scheduler batch file.
        /// </summary>
        private bool windowsXP = false;

        /// <summary>
        /// Set by SystemReboot just before the restart command is launched; the install paths test
        /// it to stop handling further devices.
        /// </summary>
        private bool systemRestartFlag = false;
        /// <summary>
        /// Written by the System.Timers.Timer callback and polled by FillMenu's wait loop; FillMenu
        /// resets it after each wait.
        /// </summary>
        private bool TimerExpired = false;

        /// <summary>
        /// Rebuilt from scratch by every FillMenu call, so code holding entries across a FillMenu
        /// call keeps copies from the previous enumeration.
        /// </summary>
        private List<SpeedBoostDevice> SpeedBoostDevices = new List<SpeedBoostDevice>();  
                
        /// <summary>
        /// Changes a device's state through SetupDi: the parameter block and the device info data
        /// are copied into unmanaged memory, SetupDiSetClassInstallParams attaches the block to the
        /// device, and SetupDiCallClassInstaller runs DIF_PROPERTYCHANGE. Enabling runs two such
        /// passes, disabling one. Returns true when the final pass succeeds and throws otherwise;
        /// none of the callers in this class catch, so the exception leaves the install or click
        /// handler.
        /// </summary>
        private bool EnableDisableDevice(IntPtr devInfoSet, DeviceAccess.SP_DEVINFO_DATA devInfoData, bool bEnable)
        {
            try
            {
                // One parameter block is reused for both passes; only its fields change between
                // them.
                DeviceAccess.SP_PROPCHANGE_PARAMS propChangeParams = new DeviceAccess.SP_PROPCHANGE_PARAMS();

                // The enable path first runs a global-scope enable pass whose outcome is not
                // checked, then falls through to the shared config-specific pass below.
                if (bEnable == true)  // For Enabling the Device
                {
                    propChangeParams.ClassInstallHeader.cbSize = Marshal.SizeOf(typeof(DeviceAccess.SP_CLASSINSTALL_HEADER));
                    propChangeParams.ClassInstallHeader.InstallFunction = DeviceAccess.DIF_PROPERTYCHANGE;
                    propChangeParams.StateChange = DeviceAccess.DICS_ENABLE;
                    propChangeParams.Scope = DeviceAccess.DICS_FLAG_GLOBAL;
                    propChangeParams.HwProfile = 0;

                    // Both structures go to unmanaged buffers because the DeviceAccess
                    // declarations take IntPtr for these arguments.
                    int propChangeParamsSize = Marshal.SizeOf(propChangeParams);

                    IntPtr propChangeParamsPtr = Marshal.AllocHGlobal(propChangeParamsSize);

                    Marshal.StructureToPtr(propChangeParams, propChangeParamsPtr, true);

                    int devInfoSize = Marshal.SizeOf(devInfoData);
                    IntPtr unmanagedDevInfoData = Marshal.AllocHGlobal(devInfoSize);
                    Marshal.StructureToPtr(devInfoData, unmanagedDevInfoData, false);

                    // The class installer is called only if the parameters were accepted; a
                    // failure here is silent and the shared pass still runs.
                    if (DeviceAccess.SetupDiSetClassInstallParams(devInfoSet, unmanagedDevInfoData, propChangeParamsPtr, Marshal.SizeOf(typeof(DeviceAccess.SP_PROPCHANGE_PARAMS))) == true)
                    {
                        DeviceAccess.SetupDiCallClassInstaller(DeviceAccess.DIF_PROPERTYCHANGE, devInfoSet, unmanagedDevInfoData);
                    }

                    // Buffers from this first pass are released before the shared pass allocates
                    // its own.
                    Marshal.FreeHGlobal(propChangeParamsPtr);
                    Marshal.FreeHGlobal(unmanagedDevInfoData);

                    // Enable the device again.
                    propChangeParams.ClassInstallHeader.cbSize = Marshal.SizeOf(typeof(DeviceAccess.SP_CLASSINSTALL_HEADER));
                    propChangeParams.ClassInstallHeader.InstallFunction = DeviceAccess.DIF_PROPERTYCHANGE;
                    propChangeParams.StateChange = DeviceAccess.DICS_ENABLE;
                    // The second enable pass differs from the first only in scope, which is now
                    // config-specific like the disable case.
                    propChangeParams.Scope = DeviceAccess.DICS_FLAG_CONFIGSPECIFIC;
                    propChangeParams.HwProfile = 0;
                }
                else  // For Disabling the Device
                {
                    // Disabling uses a single config-specific pass, the shared one below.
                    propChangeParams.ClassInstallHeader.cbSize = Marshal.SizeOf(typeof(DeviceAccess.SP_CLASSINSTALL_HEADER));
                    propChangeParams.ClassInstallHeader.InstallFunction = DeviceAccess.DIF_PROPERTYCHANGE;
                    propChangeParams.StateChange = DeviceAccess.DICS_DISABLE;
                    propChangeParams.Scope = DeviceAccess.DICS_FLAG_CONFIGSPECIFIC;
                    propChangeParams.HwProfile = 0;
                }
                
                // Shared final pass for both branches; its two results decide between returning
                // true and throwing.
                int propChangeParamsSize1 = Marshal.SizeOf(propChangeParams);

                IntPtr propChangeParamsPtr1 = Marshal.AllocHGlobal(propChangeParamsSize1);

                Marshal.StructureToPtr(propChangeParams, propChangeParamsPtr1, true);

                int devInfoSize1 = Marshal.SizeOf(devInfoData);
                IntPtr unmanagedDevInfoData1 = Marshal.AllocHGlobal(devInfoSize1);

                Marshal.StructureToPtr(devInfoData, unmanagedDevInfoData1, true);

                // Both calls always run, and both buffers are freed before the status check, so
                // the throw below happens after cleanup.
                bool status1 = DeviceAccess.SetupDiSetClassInstallParams(devInfoSet, unmanagedDevInfoData1, propChangeParamsPtr1, Marshal.SizeOf(typeof(DeviceAccess.SP_PROPCHANGE_PARAMS)));

                bool status2 = DeviceAccess.SetupDiCallClassInstaller(DeviceAccess.DIF_PROPERTYCHANGE, devInfoSet, unmanagedDevInfoData1);

                Marshal.FreeHGlobal(propChangeParamsPtr1);
                Marshal.FreeHGlobal(unmanagedDevInfoData1);

                if (!(status1 && status2))
                {
                    throw new Exception("Unable to change device state!");
                }
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }

        }
       
        /// <summary>
        /// Runs up to two passes over a snapshot of the device list. The driver-fix pass handles
        /// disks where the lower filter is present but the upper one is missing; the automatic pass
        /// handles disks without the lower filter. For each match it runs the prerequisites once,
        /// optionally asks the user, calls AddTIFilter, and on success cycles the disk and parent
        /// and rebuilds the menu. A failed prerequisite shows one error balloon and ends that pass.
        /// </summary>
        private void CheckDriversInstallation()
        {
            bool PreReqStatus = true;

            // FillMenu rebuilds the form's list after each install, and a restarted disk may not
            // be back yet, so both passes below work on this copy of the list.
            List<SpeedBoostDevice> SpeedBoostDevices = new List<SpeedBoostDevice>(this.SpeedBoostDevices);

            // Driver-fix pass, only when the DriverFix option is on.
            if (Program.EnableDriverFix)
            {
                for (int i = 0; i < SpeedBoostDevices.Count; i++)
                {
                    // Selects disks with the lower filter but no upper filter; disks with both, or
                    // with neither, are left to the other pass or skipped.
                    if (SpeedBoostDevices[i].device.CheckTILFilterInstall() && !SpeedBoostDevices[i].device.CheckTIUFilterInstall())
                    {
                        // First device needing work in this process triggers the prerequisites;
                        // PreReqInstallFlag is set even when they fail.
                        if (!PreReqInstallFlag)
                        {
                            PreReqStatus = PreReqsInstallation();
                            PreReqInstallFlag = true;

                            // A reboot was started, so the loop stops here instead of touching
                            // more devices.
                            if (systemRestartFlag)
                            {
                                break;
                            }
                        }

                        if (PreReqStatus)
                        {
                            bool process = false;

                            // Program.AutoConfirm means "ask": when set, the user must answer Yes;
                            // when clear, the change proceeds without a prompt.
                            if (Program.AutoConfirm)
                            {
                                if (MessageBox.Show(this, "SpeedBoost Monitor has detected a new compatible device. Do you want to Enable the SpeedBoost Driver on " + SpeedBoostDevices[i].device.FriendlyName + " disk?", "New SpeedBoost compatible device Found", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes)
                                {
                                    process = true;
                                }
                            }

                            if ((!Program.AutoConfirm) || process)
                            {
                                // After adding the filters only the upper one is re-checked, since
                                // this pass chose disks that already had the lower one.
                                SpeedBoostDevices[i].device.AddTIFilter();

                                if (SpeedBoostDevices[i].device.CheckTIUFilterInstall())
                                {
                                    notifyIcon1.ShowBalloonTip(14000, "Installing the SpeedBoost Driver", "A new hard drive (" + SpeedBoostDevices[i].device.FriendlyName + ") has been detected on your TUSB9260 device. Please wait for the confirmation messagge while your hardware gets properly configured.", ToolTipIcon.Info);

                                    // Order is disk off, parent off, disk on, parent on, using the
                                    // disk's and parent's separate device info sets.
                                    EnableDisableDevice(SpeedBoostDevices[i].device.DeviceInfoSet, SpeedBoostDevices[i].device._DevInfoData, false);
                                    EnableDisableDevice(SpeedBoostDevices[i].device._deviceInfoSetParent, SpeedBoostDevices[i].device._ParentInfoData, false);
                                    EnableDisableDevice(SpeedBoostDevices[i].device.DeviceInfoSet, SpeedBoostDevices[i].device._DevInfoData, true);
                                    EnableDisableDevice(SpeedBoostDevices[i].device._deviceInfoSetParent, SpeedBoostDevices[i].device._ParentInfoData, true);

                                    // FillMenu refills the form's list, not the copy iterated here.
                                    FillMenu();

                                    // The UI thread is then held for 2.5 s before the next device
                                    // in the snapshot is handled.
                                    notifyIcon1.ShowBalloonTip(2500, "SpeedBoost Driver Installation Succeeded", SpeedBoostDevices[i].device.FriendlyName + " is now ready for use.", ToolTipIcon.Info);
                                    Thread.Sleep(2500);
                                }
                                else
                                {
                                    notifyIcon1.ShowBalloonTip(2000, "SpeedBoost Driver Installation Failed!", "SpeedBoost Driver was not properly installed for " + SpeedBoostDevices[i].device.FriendlyName + ". Please install the SpeedBoost Driver manually.", ToolTipIcon.Error);
                                    Thread.Sleep(2500);
                                }
                            }

                        }
                        else
                        {
                            // The UI thread waits 5 s, shows the error balloon and leaves the
                            // pass; the remaining devices in this pass are not tried.
                            Thread.Sleep(5000);
                            notifyIcon1.ShowBalloonTip(20000, "Problems during SpeedBoost Driver installation", "There were some problems in installing the SpeedBoost Driver to your PC. Please verify that you have Administrator rights and run SpeedBoost Monitor again.", ToolTipIcon.Error);
                            break;
                        }
                    }
                }
            }

            // Automatic pass, only when the Automatic option is on; it runs after the driver-fix
            // pass on the same snapshot.
            if (Program.AutomaticInstall)
            {
                // Reset so a failure reported in the first pass does not by itself block this one.
                PreReqStatus = true;
                
                for (int i = 0; i < SpeedBoostDevices.Count; i++)
                {
                    // Selects disks missing the lower filter, whatever the state of the upper one.
                    if (!SpeedBoostDevices[i].device.CheckTILFilterInstall())
                    {
                        if (!PreReqInstallFlag)
                        {
                            PreReqStatus = PreReqsInstallation();
                            PreReqInstallFlag = true;

                            // Here a started reboot ends the whole method, not just the loop.
                            if (systemRestartFlag)
                            {
                                return;
                            }
                        }

                        if (PreReqStatus)
                        {
                            bool process = false;

                            if (Program.AutoConfirm)
                            {
                                if (MessageBox.Show(this, "SpeedBoost Monitor has detected a new compatible device. Do you want to Enable the Speed Boost Driver on " + SpeedBoostDevices[i].device.FriendlyName + " disk?", "New SpeedBoost compatible device Found", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes)
                                {
                                    process = true;
                                }
                            }

                            if ((!Program.AutoConfirm) || process)
                            {                                 
                                SpeedBoostDevices[i].device.AddTIFilter();
                                
                                // Both filters must report installed before the disk is cycled;
                                // otherwise the failure balloon is shown and nothing is restarted.
                                if (SpeedBoostDevices[i].device.CheckTILFilterInstall() && SpeedBoostDevices[i].device.CheckTIUFilterInstall())
                                {
                                    notifyIcon1.ShowBalloonTip(14000, "Installing the SpeedBoost Driver", "The SpeedBoost driver is being installed for your " + SpeedBoostDevices[i].device.FriendlyName + " disk. Please wait for the confirmation messagge while your hardware gets properly configured.", ToolTipIcon.Info);

                                    EnableDisableDevice(SpeedBoostDevices[i].device.DeviceInfoSet, SpeedBoostDevices[i].device._DevInfoData, false);
                                    EnableDisableDevice(SpeedBoostDevices[i].device._deviceInfoSetParent, SpeedBoostDevices[i].device._ParentInfoData, false);
                                    EnableDisableDevice(SpeedBoostDevices[i].device.DeviceInfoSet, SpeedBoostDevices[i].device._DevInfoData, true);
                                    EnableDisableDevice(SpeedBoostDevices[i].device._deviceInfoSetParent, SpeedBoostDevices[i].device._ParentInfoData, true);

                                    FillMenu();

                                    notifyIcon1.ShowBalloonTip(2500, "SpeedBoost Driver Installation Succeeded", SpeedBoostDevices[i].device.FriendlyName + " is now ready for use.", ToolTipIcon.Info);
                                    Thread.Sleep(2500);
                                }
                                else
                                {
                                    notifyIcon1.ShowBalloonTip(2000, "SpeedBoost Driver Installation Failed!", "SpeedBoost Driver was not properly installed for " + SpeedBoostDevices[i].device.FriendlyName + ". Please install the SpeedBoost Driver manually.", ToolTipIcon.Error);
                                    Thread.Sleep(2500);
                                }
                            }
                        }
                        else
                        {
                            Thread.Sleep(5000);
                            notifyIcon1.ShowBalloonTip(20000, "Problems during SpeedBoost Driver installation", "There were some problems in installing the SpeedBoost Driver to your PC. Please verify that you have Administrator rights and run SpeedBoost Monitor again.", ToolTipIcon.Error);
                            break;
                        }
                    }
                }
            }
        }
        
        //Register the TI Filter service in HKLM if it doesn't already exist
        private bool AddTIFilterService()
        {
            // Creates the tiufilter and tilfilter service keys with the same layout. Only the top
            // key's existence is tested, so once it exists its subkeys and values are not checked
            // or rewritten. Returns false as soon as any key it created cannot be reopened for
            // writing, leaving the keys written so far in place.
            bool result = true;

            // Opened read-only purely as an existence test; the else branch closes it.
            RegistryKey rKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\tiufilter", false);

            if (rKey == null)
            {
                // CreateSubKey makes the key, which is then reopened writable to set the service
                // values.
                Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\services\\tiufilter");
                RegistryKey rKeyTIU = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\tiufilter", true);

                if (rKeyTIU != null)
                {
                    rKeyTIU.SetValue("DisplayName", "Disk Upper Filter Driver", RegistryValueKind.String);
                    // ErrorControl, Start and Type are written as DWORDs, and ImagePath as an
                    // expandable string relative to the system root.
                    rKeyTIU.SetValue("ErrorControl", 0x01, RegistryValueKind.DWord);
                    rKeyTIU.SetValue("ImagePath", @"system32\DRIVERS\tiufilter.sys", RegistryValueKind.ExpandString);
                    rKeyTIU.SetValue("Start", 0x03, RegistryValueKind.DWord);  //Manual execution
                    rKeyTIU.SetValue("Type", 0x01, RegistryValueKind.DWord);
                }
                else
                {
                    result = false;
                    return result;
                }

                rKeyTIU.Close();

                // Enum starts with Count and NextInstance both zero.
                Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\services\\tiufilter\\Enum");
                RegistryKey rKeyEnum = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\tiufilter\\Enum", true);

                if (rKeyEnum != null)
                {
                    rKeyEnum.SetValue("Count", 0x00, RegistryValueKind.DWord);
                    rKeyEnum.SetValue("NextInstance", 0x00, RegistryValueKind.DWord);
                }
                else
                {
                    result = false;
                    return result;
                }

                rKeyEnum.Close();

                Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\services\\tiufilter\\Parameters");
                // Parameters must exist before its Wdf child is created; the Wdf key records the
                // KMDF version string "1.9".
                Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\services\\tiufilter\\Parameters\\Wdf");
                RegistryKey rKeyWdf = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\tiufilter\\Parameters\\Wdf", true);

                if (rKeyWdf != null)
                {
                    rKeyWdf.SetValue("KmdfLibraryVersion", "1.9", RegistryValueKind.String);  
                }
                else
                {
                    result = false;
                    return result;
                }

                rKeyWdf.Close();

                Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\services\\tiufilter\\Security");
                RegistryKey rKeySecurity = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\tiufilter\\Security", true);

                if (rKeySecurity != null)
                {
                    // A fixed binary security descriptor, byte-for-byte the same as the one used
                    // for tilfilter, stored as the Security value.
                    byte[] serviceSecurityDescriptorBinary = {0x01, 0x00, 0x14, 0x80, 0x90, 0x00, 0x00, 0x00, 0x9c, 0x00, 0x00, 0x00, 0x14, 0x00, 0x00, 0x00,
                    0x30, 0x00, 0x00, 0x00, 0x02, 0x00, 0x1c, 0x00, 0x01, 0x00, 0x00, 0x00, 0x02, 0x80, 0x14, 0x00,
                    0xff, 0x01, 0x0f, 0x00, 0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00,
                    0x02, 0x00, 0x60, 0x00, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0x14, 0x00, 0xfd, 0x01, 0x02, 0x00,
                    0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x05, 0x12, 0x00, 0x00, 0x00, 0x00, 0x00, 0x18, 0x00,
                    0xff, 0x01, 0x0f, 0x00, 0x01, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x05, 0x20, 0x00, 0x00, 0x00,
                    0x20, 0x02, 0x00, 0x00, 0x00, 0x00, 0x14, 0x00, 0x8d, 0x01, 0x02, 0x00, 0x01, 0x01, 0x00, 0x00,
                    0x00, 0x00, 0x00, 0x05, 0x0b, 0x00, 0x00, 0x00, 0x00, 0x00, 0x18, 0x00, 0xfd, 0x01, 0x02, 0x00,
                    0x01, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x05, 0x20, 0x00, 0x00, 0x00, 0x23, 0x02, 0x00, 0x00,
                    0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x05, 0x12, 0x00, 0x00, 0x00, 0x01, 0x01, 0x00, 0x00,
                    0x00, 0x00, 0x00, 0x05, 0x12, 0x00, 0x00, 0x00};
                    rKeySecurity.SetValue("Security", serviceSecurityDescriptorBinary, RegistryValueKind.Binary);
                }
                else
                {
                    result = false;
                    return result;
                }

                rKeySecurity.Close();
            }
            else
            {
                rKey.Close();
            }

            // Same sequence for the lower filter service, under its own key name, display name and
            // image path.
            RegistryKey rKeyTIL = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\tilfilter", false);

            if (rKeyTIL == null)
            {
                Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\services\\tilfilter");
                RegistryKey rKeyTIL1 = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\tilfilter", true);

                if (rKeyTIL1 != null)
                {
                    rKeyTIL1.SetValue("DisplayName", "USB Mass Storage Device (TI Filter)", RegistryValueKind.String);
                    rKeyTIL1.SetValue("ErrorControl", 0x01, RegistryValueKind.DWord);
                    rKeyTIL1.SetValue("ImagePath", @"system32\DRIVERS\tilfilter.sys", RegistryValueKind.ExpandString);
                    rKeyTIL1.SetValue("Start", 0x03, RegistryValueKind.DWord);  //Manual execution
                    rKeyTIL1.SetValue("Type", 0x01, RegistryValueKind.DWord);
                }
                else
                {
                    result = false;
                    return result;
                }

                rKeyTIL1.Close();

                Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\services\\tilfilter\\Enum");
                RegistryKey rKeyEnum = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\tilfilter\\Enum", true);

                if (rKeyEnum != null)
                {
                    rKeyEnum.SetValue("Count", 0x00, RegistryValueKind.DWord);
                    rKeyEnum.SetValue("NextInstance", 0x00, RegistryValueKind.DWord);
                    // This branch closes the Enum key inside the success block rather than after
                    // it, unlike the tiufilter branch.
                    rKeyEnum.Close();
                }
                else
                {
                    result = false;
                    return result;
                }

                Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\services\\tilfilter\\Parameters");
                Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\services\\tilfilter\\Parameters\\Wdf");
                RegistryKey rKeyWdf = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\tilfilter\\Parameters\\Wdf", true);

                if (rKeyWdf != null)
                {
                    rKeyWdf.SetValue("KmdfLibraryVersion", "1.9", RegistryValueKind.String);
                }
                else
                {
                    result = false;
                    return result;
                }
                rKeyWdf.Close();

                Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\services\\tilfilter\\Security");
                RegistryKey rKeySecurity = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\tilfilter\\Security", true);

                if (rKeySecurity != null)
                {
                    byte[] serviceSecurityDescriptorBinary = {0x01, 0x00, 0x14, 0x80, 0x90, 0x00, 0x00, 0x00, 0x9c, 0x00, 0x00, 0x00, 0x14, 0x00, 0x00, 0x00,
                    0x30, 0x00, 0x00, 0x00, 0x02, 0x00, 0x1c, 0x00, 0x01, 0x00, 0x00, 0x00, 0x02, 0x80, 0x14, 0x00,
                    0xff, 0x01, 0x0f, 0x00, 0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00,
                    0x02, 0x00, 0x60, 0x00, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0x14, 0x00, 0xfd, 0x01, 0x02, 0x00,
                    0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x05, 0x12, 0x00, 0x00, 0x00, 0x00, 0x00, 0x18, 0x00,
                    0xff, 0x01, 0x0f, 0x00, 0x01, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x05, 0x20, 0x00, 0x00, 0x00,
                    0x20, 0x02, 0x00, 0x00, 0x00, 0x00, 0x14, 0x00, 0x8d, 0x01, 0x02, 0x00, 0x01, 0x01, 0x00, 0x00,
                    0x00, 0x00, 0x00, 0x05, 0x0b, 0x00, 0x00, 0x00, 0x00, 0x00, 0x18, 0x00, 0xfd, 0x01, 0x02, 0x00,
                    0x01, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x05, 0x20, 0x00, 0x00, 0x00, 0x23, 0x02, 0x00, 0x00,
                    0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x05, 0x12, 0x00, 0x00, 0x00, 0x01, 0x01, 0x00, 0x00,
                    0x00, 0x00, 0x00, 0x05, 0x12, 0x00, 0x00, 0x00};
                    rKeySecurity.SetValue("Security", serviceSecurityDescriptorBinary, RegistryValueKind.Binary);
                }
                else
                {
                    result = false;
                    return result;
                }

                rKeySecurity.Close();
            }
            else
            {
                rKeyTIL.Close();
            }

            return result;
        }

        //Copy the TI Filter driver files if they don't exist
        private bool CopyDriverSysFiles()
        {
            // Targets are in the system directory's drivers folder; sources are next to the
            // executable.
            string tilFilterDriver = Environment.SystemDirectory + "\\drivers\\tilfilter.sys";
            string tiuFilterDriver = Environment.SystemDirectory + "\\drivers\\tiufilter.sys";

            string srcTilSysFile = Application.StartupPath + "\\tilfilter.sys";
            string srcTiuSysFile = Application.StartupPath + "\\tiufilter.sys";

            try
            {
                // A file already present is kept whatever its version or contents; only missing
                // files are copied.
                if (!File.Exists(tiuFilterDriver))
                {
                    File.Copy(srcTiuSysFile, tiuFilterDriver);
                }

                if (!File.Exists(tilFilterDriver))
                {
                    File.Copy(srcTilSysFile, tilFilterDriver);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        //Verify if the WDF Coinstaller v1.9, or a newer 1.x, is installed
        private bool CheckWDFCoinstVersion()
        {
            // True only when the Wdf01000 service key exists and wdf01000.sys has product major
            // version exactly 1 with minor at least 9. For example 1.9 or 1.11 pass, 1.7 fails,
            // 2.0 fails because the major must equal 1, and a missing file leaves both parts 0 and
            // fails.
            bool wdfCoinst = false;
            string driverSysFile = Environment.SystemDirectory + "\\drivers\\wdf01000.sys";
            RegistryKey rKeyWdf = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\Wdf01000", false);
            FileVersionInfo fileInfo;
            int majorPart = 0;
            int minorPart = 0;

            if (File.Exists(driverSysFile))
            {
                fileInfo = FileVersionInfo.GetVersionInfo(driverSysFile);
                majorPart = fileInfo.ProductMajorPart;
                minorPart = fileInfo.ProductMinorPart;
            }

            if ((rKeyWdf != null) && (majorPart == 0x01) && (minorPart >= 0x09))
            {
                wdfCoinst = true;
            }

            return wdfCoinst;
        }

        //Install the WDF Coinstaller v1.9 silently
        private void InstallWDFCoinst()
        {
            // Runs the bundled DummyInstall.exe from the startup folder without a window and waits
            // for it; a start failure is written to the console and otherwise ignored.
            Process process = new Process();
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = Application.StartupPath + "\\DummyInstall.exe";
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                notifyIcon1.ShowBalloonTip(20000, "Installation Message", "Installing the WDF Co-Installer v1.9", ToolTipIcon.Info);
                // The method returns only after the installer exits, so the reboot prompt that
                // follows in PreReqsInstallation appears after installation.
                process.WaitForExit();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Asks the user; on No nothing happens and systemRestartFlag stays false, so callers
        /// continue installing.
        /// </summary>
        private void SystemReboot()
        {
            if (MessageBox.Show(this, "You must restart your computer before the new settings take effect. Do you want to restart your computer now?", "System Restart Required", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes)
            {
                Process process = new Process();

                try
                {
                    // Set before the process starts, so callers stop handling devices even if
                    // launching shutdown throws.
                    systemRestartFlag = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.FileName = "shutdown";
                    // shutdown with -r restarts, -f forces applications to close, and -t 0 removes
                    // the delay.
                    process.StartInfo.Arguments = "-r -f -t 0";
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    process.WaitForExit();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        //Run startup actions
        private void TaskScheduler(bool createTask)
        {
            // Launches taskscheduler.bat from the startup folder to add or remove the startup
            // task, without waiting for it and without checking its result.
            Process process = new Process();

            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = Application.StartupPath + "\\taskscheduler.bat";
                if (createTask)
                {
                    // For a startup path of C:\App the arguments become: 1 SpeedBoostMonitor
                    // "'C:\App\SpeedBoostMonitor.exe'", the path wrapped in single quotes inside
                    // double quotes.
                    process.StartInfo.Arguments = "1 SpeedBoostMonitor " + "\"'" + Application.StartupPath + "\\SpeedBoostMonitor.exe'" + "\"";
                }
                else
                {
                    process.StartInfo.Arguments = "0 SpeedBoostMonitor";
                }
                process.StartInfo.CreateNoWindow = true;
                process.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        //Fill the Menu with the list of SpeedBoost-compatible devices
        private void FillMenu()
        {
            // A call made while a rebuild is running does not nest; it only sets FillMenuFlag and
            // returns, and the running call performs one more full rebuild in its finally block.
            if (!FillMenuInProcess)
            {
                FillMenuInProcess = true;

                // The list and the menu are emptied before enumeration, so for the duration of the
                // rebuild both are empty or partial.
                SpeedBoostDevices.Clear();
                contextMenuStrip1.Items.Clear();
                
                // Pumping messages here can run other handlers, including WndProc and menu clicks;
                // the FillMenu and ProcessingMessage flags exist because of such re-entry.
                Application.DoEvents();

                // Both collections are enumerated with parent information, which supplies
                // ParentPath for the prefix match below.
                DeviceCollection Volumes = new DeviceCollection(VolumeGuid, DeviceAccess.ParentLevel.Parent);
                DeviceCollection Disks = new DeviceCollection(DiskGuid, DeviceAccess.ParentLevel.Parent);
                
                try
                {
                    if (Disks.Devices.Count > 0)
                    {
                        for (int l = 0; l < Disks.Devices.Count; l++)
                        {
                            Device dDevice = Disks.Devices[l];

                            // Each monitored prefix is tested separately, so a disk whose
                            // ParentPath starts with two listed prefixes is added twice.
                            foreach (string path in Program.DevicesToMonitor)
                            {
                                if (dDevice.ParentPath.StartsWith(path))
                                {
                                    // A disk whose hardware ID equals this exact literal is never
                                    // listed.
                                    if (dDevice._HwIds != "USBSTOR\\DiskATA_____TUSB9260________1000")
                                    {
                                        SpeedBoostDevice SBDevice = new SpeedBoostDevice();
                                        SBDevice.device = dDevice;

                                        int DiskNumber = 0;
                                        List<string> LogicalDrives = new List<string>();

                                        // When the disk number cannot be read, the disk is still
                                        // listed but with no drive letters.
                                        if (GetDiskNumber(dDevice.Path, ref DiskNumber))  //Disk Number of the device
                                        {
                                            Volume dVolume = null;

                                            // Every volume is checked against the disk number; a
                                            // volume reporting several disk numbers is matched on
                                            // any of them and listed once per matching number.
                                            foreach (Device VolumeDevice in Volumes.Devices)
                                            {
                                                dVolume = new Volume(VolumeDevice);

                                                if (dVolume.DiskNumbers != null && dVolume.DiskNumbers.Length > 0)
                                                {
                                                    foreach (int DN in dVolume.DiskNumbers)
                                                    {
                                                        if (DN == DiskNumber)
                                                        {
                                                            DriveInfo di = new DriveInfo(dVolume.LogicalDrive);

                                                            // Gives each matching volume up to 3 s to become
                                                            // ready; the timer's callback flips TimerExpired on
                                                            // a pool thread.
                                                            var timer = new System.Timers.Timer(3000);
                                                            timer.Elapsed += TimeOut_Elapsed;
                                                            timer.Start();

                                                            // Polls DriveInfo.IsReady on the UI thread until it
                                                            // is true or the timer has fired.
                                                            while (di.IsReady == false)
                                                            {
                                                                if (TimerExpired)
                                                                {
                                                                    break;
                                                                }
                                                            }

                                                            timer.Stop();
                                                            // Cleared for the next volume's wait, since the same
                                                            // field is shared by every wait.
                                                            TimerExpired = false;

                                                            // A volume still not ready after the wait is left
                                                            // out of LogicalDrives.
                                                            if (di.IsReady)
                                                            {
                                                                string volumeLabel = di.VolumeLabel;
                                                                // An empty label is shown as "Local Disk"; a label
                                                                // "Data" on LogicalDrive L produces the string "Data
                                                                // [L]".
                                                                if (volumeLabel == "")
                                                                {
                                                                    volumeLabel = "Local Disk";
                                                                }
                                                                LogicalDrives.Add(volumeLabel + " [" + dVolume.LogicalDrive + "]");
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            dVolume = null;
                                        }

                                        SBDevice.LogicalDrives = LogicalDrives;

                                        SBDevice.FilterInstalled = false;                                        

                                        // Both filter checks must pass for the disk to be shown as
                                        // installed.
                                        if (SBDevice.device.CheckTILFilterInstall() && SBDevice.device.CheckTIUFilterInstall())
                                        {
                                            SBDevice.FilterInstalled = true;                                           
                                        }


                                        SpeedBoostDevices.Add(SBDevice);
                                    }
                                }
                            }
                        }
                    }
                  

                    // Menu layout per disk: its name, one disabled line per drive, and a
                    // separator; then Settings, a separator and Close come last.
                    foreach (SpeedBoostDevice d in SpeedBoostDevices)
                    {
                        ToolStripMenuItem mi = new ToolStripMenuItem();
                        // Tag holds a copy of the entry, but MenuItem_Click finds the device by
                        // matching the item text instead.
                        mi.Tag = d;
                        mi.Text = d.device.FriendlyName;
                        
                        if (d.FilterInstalled)
                        {
                            mi.BackColor = System.Drawing.Color.DarkOliveGreen;
                            mi.ForeColor = System.Drawing.Color.White;                          
                            mi.Font = new System.Drawing.Font(mi.Font, System.Drawing.FontStyle.Bold);
                            // Checked is what MenuItem_Click reads to choose between removal and
                            // install.
                            mi.Checked = true;
                        }

                        mi.Click += MenuItem_Click;
                        contextMenuStrip1.Items.Add(mi);

                        foreach (string drive in d.LogicalDrives)
                        {
                            mi = new ToolStripMenuItem();
                            // Drive lines are disabled, so they cannot be clicked and never reach
                            // MenuItem_Click.
                            mi.Enabled = false;
                            mi.Text = "   - " + drive;                            
                            contextMenuStrip1.Items.Add(mi);
                        }

                        ToolStripSeparator menuSeparator = new ToolStripSeparator();
                        contextMenuStrip1.Items.Add(menuSeparator);
                    }

                    ToolStripMenuItem menuSB = new ToolStripMenuItem();
                    menuSB.Text = "Settings...";
                    // Image indexes 2 and 3 rely on the image list order set in the designer
                    // (Options then close).
                    menuSB.Image = imageList1.Images[2];
                    menuSB.Click += new System.EventHandler(OptionsItem_Click);
                    contextMenuStrip1.Items.Add(menuSB);

                    ToolStripSeparator exitMenuSeparator = new ToolStripSeparator();                        
                    contextMenuStrip1.Items.Add(exitMenuSeparator);

                    ToolStripMenuItem exitSB = new ToolStripMenuItem();
                    exitSB.Text = "Close";
                    exitSB.Image = imageList1.Images[3];                    
                    exitSB.Click += new System.EventHandler(this.closeToolStripMenuItem_Click);
                    contextMenuStrip1.Items.Add(exitSB);

                }
                catch
                {
                }
                finally
                {
                    // Any exception during the rebuild is swallowed by the empty catch above,
                    // leaving whatever items were added before it.
                    Disks = null;
                    Volumes = null;

                    // A rebuild was requested while this one ran; the in-process flag is cleared
                    // first so the recursive call does real work instead of setting the flag
                    // again.
                    if (FillMenuFlag)
                    {
                        FillMenuFlag = false;
                        FillMenuInProcess = false;
                        FillMenu();
                    }

                    FillMenuInProcess = false;
                    FillMenuFlag = false;
                }
            }
            else
            {
                // Reached only when FillMenu is re-entered, which happens through the DoEvents
                // call or a nested message loop in the running call.
                FillMenuFlag = true;
            }

        }

        /// <summary>
        /// Called on a thread pool thread by System.Timers.Timer, not on the UI thread; it only
        /// sets the flag that FillMenu polls.
        /// </summary>
        private void TimeOut_Elapsed(object sender, ElapsedEventArgs e)
        {
            TimerExpired = true;   
        }

        //Disk Access 
        private bool GetDiskNumber(string DiskDevicePath, ref int DiskNumber)
        {
            // Opens the disk's device path with read access and read/write sharing, then asks for
            // its storage device number. Returns false without touching DiskNumber when the handle
            // cannot be opened or the control call fails or returns no bytes.
            bool Success = false;

            SafeFileHandle FileHandle = FilesAccess.CreateFile(DiskDevicePath, FilesAccess.GENERIC_READ, FilesAccess.FILE_SHARE_READ | FilesAccess.FILE_SHARE_WRITE, IntPtr.Zero, FilesAccess.OPEN_EXISTING, 0, IntPtr.Zero);


            if (!FileHandle.IsInvalid)
            {

                // 1024 bytes is simply a buffer larger than the storage device number structure;
                // only the leading structure is read back.
                int OutBufferLength = 1024;
                IntPtr DeviceNumberPtr = Marshal.AllocHGlobal(OutBufferLength);

                int BytesReturned = 0;

                try
                {
                    // Both a true result and a nonzero byte count are required before the buffer
                    // is interpreted.
                    if (FilesAccess.DeviceIoControl(FileHandle, FilesAccess.IOCTL_STORAGE_GET_DEVICE_NUMBER, IntPtr.Zero, 0, DeviceNumberPtr, OutBufferLength, out BytesReturned, IntPtr.Zero) && (BytesReturned > 0))
                    {
                        DeviceAccess.STORAGE_DEVICE_NUMBER DeviceNumberStruct = (DeviceAccess.STORAGE_DEVICE_NUMBER)Marshal.PtrToStructure(DeviceNumberPtr, typeof(DeviceAccess.STORAGE_DEVICE_NUMBER));

                        DiskNumber = DeviceNumberStruct.DeviceNumber;

                        Success = true;
                    }
                }
                finally
                {
                    // The handle is released even if marshaling throws; the unmanaged buffer is
                    // freed afterwards.
                    FileHandle.Dispose();
                }

                Marshal.FreeHGlobal(DeviceNumberPtr);

            }

            return Success;
        }

        /// <summary>
        /// Opens the settings window. The checkbox handlers write to Program as soon as a box
        /// changes, so GetOptions first reloads the file, discarding edits from a previous opening
        /// that were never applied.
        /// </summary>
        private void OptionsItem_Click(Object sender, EventArgs e)
        {
            GetOptions();            
            
            this.Visible = true;
            WindowState = FormWindowState.Normal;
            // Setting TopMost and pumping messages brings the window to the front; it is cleared
            // again so the window does not stay above others.
            TopMost = true;
            Application.DoEvents();
            TopMost = false;            
            this.Enabled = true;        

            // Snapshot used by Apply to detect a change of the startup option.
            RunStartupCheckBox = SBStartupCheckBox1.Checked;
        }      

        //Action to process when choosing a disk from the context menu
        private void MenuItem_Click(object sender, System.EventArgs e)
        {
            // Handles a click on a disk in the tray menu, only in manual mode. A checked item is
            // treated as installed and gets removed; an unchecked one gets installed. Both paths
            // run the prerequisites on first use, optionally confirm, then cycle the disk and its
            // parent and rebuild the menu.
            bool PreReqStatus = true;

            // In automatic mode disk clicks do nothing; installs happen only through
            // CheckDriversInstallation.
            if (!Program.AutomaticInstall)
            {
                ToolStripMenuItem mi = (ToolStripMenuItem)sender;

                SpeedBoostDevice SelectedDevice;
                SelectedDevice = new SpeedBoostDevice();

                // Matches by display name against the current list; with duplicate names the last
                // match wins, and with none the device stays null.
                foreach (SpeedBoostDevice d in SpeedBoostDevices)
                {
                    if (d.device.FriendlyName == mi.Text)
                    {
                        SelectedDevice = d;
                    }
                }

                if (!PreReqInstallFlag)
                {
                    PreReqStatus = PreReqsInstallation();
                    PreReqInstallFlag = true;
                }

                // A reboot started by the prerequisites, or failed prerequisites, skips the
                // change.
                if (PreReqStatus && !systemRestartFlag)
                {
                    // Null when no list entry had the clicked item's name, for example after the
                    // list was rebuilt without that disk.
                    if (SelectedDevice.device != null)
                    {
                        if (mi.Checked)
                        {
                            bool process = false; 
                            
                            if (Program.AutoConfirm)
                            {
                                if (MessageBox.Show(this, "Do you want to Disable the SpeedBoost Driver on " + SelectedDevice.device.FriendlyName + " disk?", "Uninstall SpeedBoost Driver", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes)
                                {
                                    process = true;
                                }
                            }

                            if ((!Program.AutoConfirm) || process)
                            {
                                // Removal is not verified afterwards; the success balloon follows
                                // the restart cycle regardless.
                                SelectedDevice.device.RemoveTIFilter();                            
                                
                                notifyIcon1.ShowBalloonTip(8000, "Uninstalling the SpeedBoost Driver", "Please wait for the confirmation messagge while your hardware gets properly configured, the SpeedBoost driver is being uninstalled from your " + SelectedDevice.device.FriendlyName + " disk.", ToolTipIcon.Info);

                                // Order here is disk off, parent off, parent on, disk on.
                                EnableDisableDevice(SelectedDevice.device._deviceInfoSet, SelectedDevice.device._DevInfoData, false);
                                EnableDisableDevice(SelectedDevice.device._deviceInfoSetParent, SelectedDevice.device._ParentInfoData, false);
                                EnableDisableDevice(SelectedDevice.device._deviceInfoSetParent, SelectedDevice.device._ParentInfoData, true);
                                EnableDisableDevice(SelectedDevice.device._deviceInfoSet, SelectedDevice.device._DevInfoData, true);
                                
                                FillMenu();
                                                               
                                notifyIcon1.ShowBalloonTip(5000, "SpeedBoost Driver Uninstallation Succeeded", SelectedDevice.device.FriendlyName + " is now ready for use.", ToolTipIcon.Info);
                            }
                        }
                        else
                        {
                            bool process = false;
                        
                            if (Program.AutoConfirm)
                            {
                                if (MessageBox.Show(this, "Do you want to Enable the SpeedBoost Driver on " + SelectedDevice.device.FriendlyName + " disk?", "Install SpeedBoost Driver", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes)
                                {
                                    process = true;
                                }
                            }

                            if ((!Program.AutoConfirm) || process)
                            {
                                // The restart cycle and success balloon happen only when both
                                // filters then report installed; otherwise nothing further is
                                // shown.
                                SelectedDevice.device.AddTIFilter();
                                
                                if (SelectedDevice.device.CheckTILFilterInstall() && SelectedDevice.device.CheckTIUFilterInstall())
                                {
                                    notifyIcon1.ShowBalloonTip(8000, "Installing the SpeedBoost Driver", "Please wait for the confirmation messagge while your hardware gets properly configured, the SpeedBoost driver is being installed for your " + SelectedDevice.device.FriendlyName + " disk.", ToolTipIcon.Info);

                                    EnableDisableDevice(SelectedDevice.device._deviceInfoSet, SelectedDevice.device._DevInfoData, false);
                                    EnableDisableDevice(SelectedDevice.device._deviceInfoSetParent, SelectedDevice.device._ParentInfoData, false);
                                    EnableDisableDevice(SelectedDevice.device._deviceInfoSetParent, SelectedDevice.device._ParentInfoData, true);
                                    EnableDisableDevice(SelectedDevice.device._deviceInfoSet, SelectedDevice.device._DevInfoData, true);

                                    FillMenu();

                                    notifyIcon1.ShowBalloonTip(5000, "SpeedBoost Driver Installation Succeeded", SelectedDevice.device.FriendlyName + " is now ready for use.", ToolTipIcon.Info);
                                }
                            }
                        }
                   }
                }

                // Failed prerequisites are reported after a 5 s wait on the UI thread, whichever
                // menu branch was taken.
                if (!PreReqStatus)
                {
                    Thread.Sleep(5000);
                    notifyIcon1.ShowBalloonTip(20000, "Problems during SpeedBoost Driver installation", "There were some problems in installing the SpeedBoost Driver to your PC. Please verify that you have Administrator rights and run SpeedBoost Monitor again.", ToolTipIcon.Error);
                }
            }        
        }

        /// <summary>
        /// Writes the options file: four fixed flag lines followed by one line per monitored device
        /// prefix, then rebuilds the menu so the new prefixes take effect.
        /// </summary>
        private void SetOptions()
        {
            string[] lines = new string[Program.DevicesToMonitor.Count + 4];
            
            if (Program.AutomaticInstall)
            {
                lines[0] = "Automatic";
            }
            else
            {
                lines[0] = "Manual";
            }

            if (Program.EnableDriverFix)
            {
                lines[1] = "DriverFix";
            }
            else
            {
                lines[1] = "NoDriverFix";
            }

            if (Program.AutoConfirm)
            {
                lines[2] = "AutomaticConfirm";
            }
            else
            {
                // GetOptions only tests for "AutomaticConfirm", so any other text on this line,
                // spelling included, reads back as false.
                lines[2] = "NoAutomoaticConfirm";
            }

            if (Program.RunStartup)
            {
                lines[3] = "RunAtStartup";
            }
            else
            {
                lines[3] = "DontRunAtStartup";
            }

            for (int i = 0; i < Program.DevicesToMonitor.Count; i++)
            {
                lines[i + 4] = Program.DevicesToMonitor[i];
            }
                        
            // The whole file is replaced, so device lines removed from the list disappear from
            // disk.
            File.WriteAllLines(Program.OptionsFile, lines);

            FillMenu();
        }

        /// <summary>
        /// Reads the options file into Program's static fields and refreshes the settings controls.
        /// A missing file is first created with defaults: automatic install, driver fix on, no
        /// confirmation, no startup run, and two device prefixes.
        /// </summary>
        private void GetOptions()
        {
            Program.DevicesToMonitor.Clear();
            string[] lines;

            if (!File.Exists(Program.OptionsFile))
            { 
                lines = new string[6];
                lines[0] = "Automatic";
                lines[1] = "DriverFix";
                lines[2] = "NoAutomoaticConfirm";
                lines[3] = "DontRunAtStartup";
                lines[4] = "USB\\VID_0451&PID_9260";
                lines[5] = "USB\\VID_0451&PID_9261";
                File.WriteAllLines(Program.OptionsFile, lines);
            }

            if (File.Exists(Program.OptionsFile))
            {             
                lines = File.ReadAllLines(Program.OptionsFile);

                // With fewer than four lines the flags keep their current values and the device
                // list stays empty, since it was cleared above.
                if (lines.Length >= 4)
                {
                    if (lines[0] == "Automatic")
                    {
                        Program.AutomaticInstall = true;                        
                    }
                    else
                    {
                        Program.AutomaticInstall = false;                        
                    }

                    if (lines[1] == "DriverFix")
                    {
                        Program.EnableDriverFix = true;                        
                    }
                    else
                    {
                        Program.EnableDriverFix = false;                        
                    }

                    if (lines[2] == "AutomaticConfirm")
                    {
                        Program.AutoConfirm = true;                        
                    }
                    else
                    {
                        Program.AutoConfirm = false;                        
                    }

                    if (lines[3] == "RunAtStartup")
                    {
                        Program.RunStartup = true;
                    }
                    else
                    {
                        Program.RunStartup = false;
                    }

                    // Only lines from the fifth on that begin with "USB" become device prefixes;
                    // anything else is dropped silently.
                    for (int i = 4; i < lines.Length; i++)
                    {
                        if (lines[i].StartsWith("USB"))
                        {
                            Program.DevicesToMonitor.Add(lines[i]);
                        }
                    }
                 }
            }
            else
            {
                // Reached only when the file still does not exist after the attempt to write the
                // defaults; this falls back to manual mode with a single device prefix.
                MessageBox.Show("Unable to get your options file");
                Program.AutomaticInstall = false;
                Program.DevicesToMonitor.Add("USB\\VID_0451&PID_9260");
            }

            // Setting Checked fires the CheckedChanged handlers, which write the same values back
            // into Program.
            AutomaticallyInstallCheckBox.Checked = Program.AutomaticInstall;
            DriverFixCheckBox.Checked = Program.EnableDriverFix;
            AutoConfirmCheckBox.Checked = Program.AutoConfirm;
            SBStartupCheckBox1.Checked = Program.RunStartup;           
           
            // The list box is filled in DevicesToMonitor order, which button3_Click relies on when
            // it removes by selected index.
            listBox1.Items.Clear();

            foreach (string device in Program.DevicesToMonitor)
            {
                listBox1.Items.Add(device);
            }
        }

        /// <summary>
        /// This removes characters that are not hex digits as the user types. Removing a character
        /// makes TextChanged fire again, and the nested call rescans the updated text, so this call
        /// stops at its first removal. This lets a pasted string with several bad characters be
        /// cleaned, for example "1x2y" becomes "12".
        /// </summary>
        private void ValidateHexTextBox(TextBox tb)
        {
            if (tb.Text != "")
            {
                char[] chars = tb.Text.ToCharArray();

                for (int i = 0; i < chars.Length; i++)
                {
                    char c = chars[i];

                    if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
                    {
                        tb.Text = tb.Text.Remove(i, 1);
                        // Replacing Text moves the caret to the start, so it is put back where the
                        // removed character was.
                        tb.SelectionStart = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the prerequisite steps in order, stopping at the first failure: service registry
        /// keys, driver file copy, then the WDF version check. An outdated WDF runtime triggers its
        /// installer and a reboot prompt; that branch still returns true, so a declined reboot lets
        /// installation continue.
        /// </summary>
        private bool PreReqsInstallation()
        {
            bool result = true;

            if (!AddTIFilterService())
            {
                notifyIcon1.ShowBalloonTip(20000, "TI Filter Service Creation Failed!", "Unable to create TI Filter Service in the registry. Please verify that you have Administrator rights and run SpeedBoost Monitor again.", ToolTipIcon.Error);
                result = false;
            }
            else if (!CopyDriverSysFiles())
            {
                notifyIcon1.ShowBalloonTip(20000, "SpeedBoost Driver Installation Failed!", "Unable to copy the TI Filter Driver files. Please verify that you have Administrator rights and run SpeedBoost Monitor again.", ToolTipIcon.Error);
                result = false;
            }
            else if (!CheckWDFCoinstVersion())
            {
                InstallWDFCoinst();
                notifyIcon1.ShowBalloonTip(4000, "WDF Co-Installer Installation Succeeded", "WDF Co-Installer v1.9 has been installed in your computer", ToolTipIcon.Info);
                SystemReboot();
            }

            return result;
        }

        /// <summary>
        /// Options must be loaded before FillMenu, because the menu rebuild filters disks by the
        /// device prefixes GetOptions reads.
        /// </summary>
        public SpeedBoostMonitor()
        {
            InitializeComponent();

            VersionLabel.Text = String.Format("Version {0}", Application.ProductVersion);

            OperatingSystem OS = Environment.OSVersion;

            // Major version below 6 selects the registry Run key for startup registration instead
            // of the task scheduler batch file.
            if (OS.Version.Major < 6)
            {
                windowsXP = true;
            }

            GetOptions();            

            FillMenu();
            // Runs even before the form is shown; both passes inside are gated by the loaded
            // options.
            CheckDriversInstallation();           
        }

        /// <summary>
        /// Intercepts device change notifications to refresh the menu and install drivers; every
        /// message, handled or not, is still passed to the base implementation at the end.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WmDeviceChange:
                    // The event code is carried in WParam; values outside the enum simply match no
                    // case.
                    var deviceEvent = (DeviceEvent)(m.WParam.ToInt32());

                    switch (deviceEvent)
                    {
                        case DeviceEvent.Arrival:

                            // A notification arriving while one is being handled is ignored rather
                            // than queued, so the next arrival or removal event is what refreshes
                            // the menu.
                            if (!ProcessingMessage)
                            {
                                ProcessingMessage = true;

                                FillMenu();

                                // Installs are attempted only when at least one monitored disk was
                                // found and one of the two install options is on.
                                if (SpeedBoostDevices.Count != 0)
                                {
                                    if (Program.AutomaticInstall || Program.EnableDriverFix)
                                    {
                                        CheckDriversInstallation();
                                    }
                                }

                                ProcessingMessage = false;
                            }

                            break;

                        // A removal runs the same refresh and install check as an arrival, since
                        // the remaining disks may now need work.
                        case DeviceEvent.RemoveComplete:
                            if (!ProcessingMessage)
                            {
                                ProcessingMessage = true;

                                FillMenu();

                                if (SpeedBoostDevices.Count != 0)
                                {
                                    if (Program.AutomaticInstall || Program.EnableDriverFix)
                                    {
                                        CheckDriversInstallation();
                                    }
                                }

                                ProcessingMessage = false;
                            }

                            break;
                    }
                    break;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Hides and disposes the tray icon when the form closes so it does not remain in the
        /// notification area.
        /// </summary>
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            notifyIcon1.Visible = false;
            notifyIcon1.Dispose();
        }

        /// <summary>
        /// The Close menu entry removes the tray icon and disposes the form instead of closing it.
        /// </summary>
        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            notifyIcon1.Visible = false;
            notifyIcon1.Dispose();
            this.Dispose();
        }

        /// <summary>
        /// Apply: copies the checkboxes into Program, saves and reloads the options, rebuilds the
        /// menu and runs the install check, then registers or unregisters startup. SetOptions
        /// already rebuilds the menu once, so the menu is rebuilt twice here.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            Program.AutoConfirm = AutoConfirmCheckBox.Checked;
            Program.AutomaticInstall = AutomaticallyInstallCheckBox.Checked;
            Program.EnableDriverFix = DriverFixCheckBox.Checked;
            Program.RunStartup = SBStartupCheckBox1.Checked;

            SetOptions();
            GetOptions();            

            // Blocks WndProc from starting its own rebuild and install while this one runs.
            ProcessingMessage = true;

            FillMenu();

            if (SpeedBoostDevices.Count != 0)
            {
                CheckDriversInstallation();
            }

            ProcessingMessage = false;

            //Run startup actions
            if (windowsXP == true)  //Registry Key on Windows XP under current user
            {
                // Startup on this OS is a value under the current user's Run key holding the
                // executable path; a missing key would leave rKey null.
                RegistryKey rKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

                // RunStartupCheckBox holds the checkbox state from when the settings window was
                // opened or Apply was last pressed. Only a change since then registers or
                // unregisters startup, so pressing Apply again with no change does nothing.
                if (SBStartupCheckBox1.Checked && !RunStartupCheckBox)
                {
                    rKey.SetValue("SpeedBoostMonitor", Application.ExecutablePath);            
                }
                else
                {
                    if (!SBStartupCheckBox1.Checked && RunStartupCheckBox)
                    {
                        rKey.DeleteValue("SpeedBoostMonitor", false);
                    }
                }

                rKey.Close();
            }
            else                    //Windows Tasker on other OSs
            {
                // On newer systems startup is handled by the scheduler batch file, created or
                // deleted only on a change since the snapshot.
                if (SBStartupCheckBox1.Checked && !RunStartupCheckBox)
                {
                    TaskScheduler(true);                    
                }
                else
                {
                    if (!SBStartupCheckBox1.Checked && RunStartupCheckBox)
                    {
                        TaskScheduler(false);
                    }
                }
            }            

            // New snapshot, so pressing Apply again without changes does nothing to startup
            // registration.
            RunStartupCheckBox = SBStartupCheckBox1.Checked;
        }

        /// <summary>
        /// Hides the window as soon as it first appears, so the application starts as a tray icon
        /// only.
        /// </summary>
        private void SpeedBoostMonitor_Shown(object sender, EventArgs e)
        {
            this.Visible = false;
        }

        /// <summary>
        /// Adds a VID/PID prefix. Both boxes hold at most four hex characters, so "abcd" and "1234"
        /// give "USB\VID_abcd&amp;PID_1234". The duplicate test is an exact string comparison, so
        /// the same IDs typed in different letter case are added twice.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            // Shorter entries are rejected with a message; longer ones cannot occur because of the
            // boxes' MaxLength.
            if (VID_TextBox.Text.Length == 4 && PID_TextBox.Text.Length == 4)
            {
                string item = "USB\\VID_" + VID_TextBox.Text + "&PID_" + PID_TextBox.Text;

                foreach (string device in Program.DevicesToMonitor)
                {
                    if (device == item)
                    {
                        MessageBox.Show("The selected VID/PID is already being monitored.");
                        return;
                    }
                }

                Program.DevicesToMonitor.Add(item);

                // Saving then reloading refreshes the list box and rebuilds the menu with the new
                // prefix.
                SetOptions();             
                GetOptions();                
            }
            else
            {
                MessageBox.Show("VID/PID must be 4 characters length each.");
            }
        }

        private void VID_TextBox_TextChanged(object sender, EventArgs e)
        {
            ValidateHexTextBox(VID_TextBox);
        }

        private void PID_TextBox_TextChanged(object sender, EventArgs e)
        {
            ValidateHexTextBox(PID_TextBox);
        }

        private void button3_Click(object sender, EventArgs e)
        {
            if (listBox1.SelectedItem != null)
            {
                // The list box index equals the DevicesToMonitor index because GetOptions fills
                // the box in list order.
                Program.DevicesToMonitor.RemoveAt(listBox1.SelectedIndex);

                SetOptions();
                GetOptions();
            }
            else
            {
                MessageBox.Show("Please select an item to remove first");
            }
        }

        /// <summary>
        /// Changes take effect in memory immediately; only Apply writes them to the options file.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            Program.EnableDriverFix = DriverFixCheckBox.Checked;
        }

        private void notifyIcon1_Click(object sender, EventArgs e)
        {
            // Places the menu so its right edge is at the cursor, keeping it to the left of the
            // tray icon.
            contextMenuStrip1.Show(Control.MousePosition.X - contextMenuStrip1.Size.Width, Control.MousePosition.Y);
        }

        private void contextMenuStrip1_MouseLeave(object sender, EventArgs e)
        {
            // The menu closes as soon as the pointer leaves it.
            contextMenuStrip1.Close();
        }

        private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void groupBox2_Enter(object sender, EventArgs e)
        {

        }

        private void SpeedBoostMonitor_Load(object sender, EventArgs e)
        {

        }

        private void groupBox1_Enter(object sender, EventArgs e)
        {

        }

        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {

        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {

        }

        private void checkBox1_CheckedChanged_1(object sender, EventArgs e)
        {

        }

        private void checkBox2_CheckedChanged(object sender, EventArgs e)
        {
            Program.AutoConfirm = AutoConfirmCheckBox.Checked;
        }

        private void Form_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.I:
                    waitingForAnotherExtendedKeyPress = false;
                    // The T must have been the immediately preceding key-up, with Ctrl and Shift
                    // still held for the I.
                    if (e.Control && e.Shift && waitingForExtendedKeyPress)
                    {
                        if (!groupBox2.Visible)
                        {
                            groupBox2.Visible = true;
                            groupBox1.Visible = false;                           
                        }
                        else
                        {
                            groupBox2.Visible = false;
                            groupBox1.Visible = true;                           
                        }
                        e.Handled = true;
                    }
                    waitingForExtendedKeyPress = false;
                    break;
                case Keys.T:
                    waitingForAnotherExtendedKeyPress = false;
                    // Only a T with Ctrl and Shift arms the sequence; a plain T disarms it.
                    if (e.Control && e.Shift)
                    {
                        waitingForExtendedKeyPress = true;
                        e.Handled = true;
                        break;
                    }
                    waitingForExtendedKeyPress = false;
                    break;
                default:
                    waitingForExtendedKeyPress = false;
                    waitingForAnotherExtendedKeyPress = false;
                    break;
            }
        }

        private void checkBox1_CheckedChanged_2(object sender, EventArgs e)
        {
            Program.RunStartup = SBStartupCheckBox1.Checked;
        }

        private void checkBox1_CheckedChanged_3(object sender, EventArgs e)
        {
            Program.AutomaticInstall = AutomaticallyInstallCheckBox.Checked;
        }

        /// <summary>
        /// Hide leaves unapplied checkbox changes in Program; the next Settings opening reloads the
        /// file over them.
        /// </summary>
        private void button4_Click(object sender, EventArgs e)
        {
            this.Visible = false;
        }

        /// <summary>
        /// Opens Help.mht from the startup folder when it exists; nothing happens otherwise.
        /// </summary>
        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string helpFile = Application.StartupPath + "\\Help.mht";

            if (File.Exists(helpFile))
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.CreateNoWindow = true;
                psi.FileName = helpFile;

                Process p = new Process();
                p.StartInfo = psi;
                p.Start();
            }
                      
        }

        /// <summary>
        /// Disposing components also releases the tray icon, context menu, timer and image list
        /// created in InitializeComponent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SpeedBoostMonitor));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.button2 = new System.Windows.Forms.Button();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.AutomaticallyInstallCheckBox = new System.Windows.Forms.CheckBox();
            this.AutoConfirmCheckBox = new System.Windows.Forms.CheckBox();
            this.DriverFixCheckBox = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.button3 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.VID_TextBox = new System.Windows.Forms.TextBox();
            this.PID_TextBox = new System.Windows.Forms.TextBox();
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.SBStartupCheckBox1 = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.VersionLabel = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.button4 = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox5.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "SpeedBoost Monitor";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.Click += new System.EventHandler(this.notifyIcon1_Click);
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(61, 4);
            this.contextMenuStrip1.Tag = "";
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            this.contextMenuStrip1.MouseLeave += new System.EventHandler(this.contextMenuStrip1_MouseLeave);
            // 
            // timer1
            // 
            this.timer1.Interval = 5000;
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(306, 217);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(48, 23);
            this.button2.TabIndex = 2;
            this.button2.Text = "Apply";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "System.ico");
            this.imageList1.Images.SetKeyName(1, "Disk.ico");
            this.imageList1.Images.SetKeyName(2, "Options.ico");
            this.imageList1.Images.SetKeyName(3, "close.ico");
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.AutomaticallyInstallCheckBox);
            this.groupBox1.Controls.Add(this.AutoConfirmCheckBox);
            this.groupBox1.Controls.Add(this.DriverFixCheckBox);
            this.groupBox1.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.groupBox1.Location = new System.Drawing.Point(22, 82);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(333, 125);
            this.groupBox1.TabIndex = 7;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "SpeedBoost Driver Installation";
            this.groupBox1.Enter += new System.EventHandler(this.groupBox1_Enter);
            // 
            // AutomaticallyInstallCheckBox
            // 
            this.AutomaticallyInstallCheckBox.AutoSize = true;
            this.AutomaticallyInstallCheckBox.ForeColor = System.Drawing.SystemColors.ControlText;
            this.AutomaticallyInstallCheckBox.Location = new System.Drawing.Point(25, 31);
            this.AutomaticallyInstallCheckBox.Name = "AutomaticallyInstallCheckBox";
            this.AutomaticallyInstallCheckBox.Size = new System.Drawing.Size(283, 17);
            this.AutomaticallyInstallCheckBox.TabIndex = 12;
            this.AutomaticallyInstallCheckBox.Text = "Automatically install the driver for all monitoring devices";
            this.AutomaticallyInstallCheckBox.UseVisualStyleBackColor = true;
            this.AutomaticallyInstallCheckBox.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged_3);
            // 
            // AutoConfirmCheckBox
            // 
            this.AutoConfirmCheckBox.AutoSize = true;
            this.AutoConfirmCheckBox.ForeColor = System.Drawing.SystemColors.ControlText;
            this.AutoConfirmCheckBox.Location = new System.Drawing.Point(25, 87);
            this.AutoConfirmCheckBox.Name = "AutoConfirmCheckBox";
            this.AutoConfirmCheckBox.Size = new System.Drawing.Size(142, 17);
            this.AutoConfirmCheckBox.TabIndex = 11;
            this.AutoConfirmCheckBox.Text = "Ask for user confirmation";
            this.AutoConfirmCheckBox.UseVisualStyleBackColor = true;
            this.AutoConfirmCheckBox.CheckedChanged += new System.EventHandler(this.checkBox2_CheckedChanged);
            // 
            // DriverFixCheckBox
            // 
            this.DriverFixCheckBox.AutoSize = true;
            this.DriverFixCheckBox.ForeColor = System.Drawing.SystemColors.ControlText;
            this.DriverFixCheckBox.Location = new System.Drawing.Point(25, 59);
            this.DriverFixCheckBox.Name = "DriverFixCheckBox";
            this.DriverFixCheckBox.Size = new System.Drawing.Size(268, 17);
            this.DriverFixCheckBox.TabIndex = 9;
            this.DriverFixCheckBox.Text = "Automatically install the driver on hard drive change";
            this.DriverFixCheckBox.UseVisualStyleBackColor = true;
            this.DriverFixCheckBox.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.button3);
            this.groupBox2.Controls.Add(this.button1);
            this.groupBox2.Controls.Add(this.groupBox5);
            this.groupBox2.Controls.Add(this.listBox1);
            this.groupBox2.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.groupBox2.Location = new System.Drawing.Point(21, 80);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(333, 127);
            this.groupBox2.TabIndex = 8;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Devices to monitor";
            this.groupBox2.Visible = false;
            this.groupBox2.Enter += new System.EventHandler(this.groupBox2_Enter);
            // 
            // button3
            // 
            this.button3.ForeColor = System.Drawing.SystemColors.ControlText;
            this.button3.Location = new System.Drawing.Point(61, 97);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(62, 23);
            this.button3.TabIndex = 16;
            this.button3.Text = "Remove";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button1
            // 
            this.button1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.button1.Location = new System.Drawing.Point(6, 97);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(53, 23);
            this.button1.TabIndex = 15;
            this.button1.Text = "Add >>";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.label3);
            this.groupBox5.Controls.Add(this.label4);
            this.groupBox5.Controls.Add(this.VID_TextBox);
            this.groupBox5.Controls.Add(this.PID_TextBox);
            this.groupBox5.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.groupBox5.Location = new System.Drawing.Point(6, 19);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(117, 74);
            this.groupBox5.TabIndex = 14;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "VID / PID";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label3.Location = new System.Drawing.Point(11, 19);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(48, 17);
            this.label3.TabIndex = 3;
            this.label3.Text = "VID 0x";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label4.Location = new System.Drawing.Point(10, 45);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(48, 17);
            this.label4.TabIndex = 5;
            this.label4.Text = "PID 0x";
            // 
            // VID_TextBox
            // 
            this.VID_TextBox.Location = new System.Drawing.Point(65, 19);
            this.VID_TextBox.MaxLength = 4;
            this.VID_TextBox.Name = "VID_TextBox";
            this.VID_TextBox.Size = new System.Drawing.Size(43, 20);
            this.VID_TextBox.TabIndex = 2;
            this.VID_TextBox.TextChanged += new System.EventHandler(this.VID_TextBox_TextChanged);
            // 
            // PID_TextBox
            // 
            this.PID_TextBox.Location = new System.Drawing.Point(64, 45);
            this.PID_TextBox.MaxLength = 4;
            this.PID_TextBox.Name = "PID_TextBox";
            this.PID_TextBox.Size = new System.Drawing.Size(43, 20);
            this.PID_TextBox.TabIndex = 6;
            this.PID_TextBox.TextChanged += new System.EventHandler(this.PID_TextBox_TextChanged);
            // 
            // listBox1
            // 
            this.listBox1.FormattingEnabled = true;
            this.listBox1.Location = new System.Drawing.Point(139, 19);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new System.Drawing.Size(169, 95);
            this.listBox1.TabIndex = 17;
            this.listBox1.SelectedIndexChanged += new System.EventHandler(this.listBox1_SelectedIndexChanged);
            // 
            // SBStartupCheckBox1
            // 
            this.SBStartupCheckBox1.AutoSize = true;
            this.SBStartupCheckBox1.Location = new System.Drawing.Point(21, 219);
            this.SBStartupCheckBox1.Name = "SBStartupCheckBox1";
            this.SBStartupCheckBox1.Size = new System.Drawing.Size(195, 17);
            this.SBStartupCheckBox1.TabIndex = 12;
            this.SBStartupCheckBox1.Text = "Run Speed Boost Monitor at startup";
            this.SBStartupCheckBox1.UseVisualStyleBackColor = true;
            this.SBStartupCheckBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged_2);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(96, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(234, 29);
            this.label1.TabIndex = 13;
            this.label1.Text = "SpeedBoost Monitor";
            // 
            // VersionLabel
            // 
            this.VersionLabel.AutoSize = true;
            this.VersionLabel.Location = new System.Drawing.Point(166, 54);
            this.VersionLabel.Name = "VersionLabel";
            this.VersionLabel.Size = new System.Drawing.Size(81, 13);
            this.VersionLabel.TabIndex = 15;
            this.VersionLabel.Text = "Version  1.0.0.0";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(32, 16);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(59, 54);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 16;
            this.pictureBox1.TabStop = false;
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new System.Drawing.Point(334, 6);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(29, 13);
            this.linkLabel1.TabIndex = 17;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "Help";
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(252, 217);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(48, 23);
            this.button4.TabIndex = 18;
            this.button4.Text = "Hide";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new System.EventHandler(this.button4_Click);
            // 
            // SpeedBoostMonitor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(367, 254);
            this.ControlBox = false;
            this.Controls.Add(this.button4);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.VersionLabel);
            this.Controls.Add(this.SBStartupCheckBox1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.groupBox2);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SpeedBoostMonitor";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SpeedBoost Monitor";
            this.Load += new System.EventHandler(this.SpeedBoostMonitor_Load);
            this.Shown += new System.EventHandler(this.SpeedBoostMonitor_Shown);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.Form_KeyUp);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox5.ResumeLayout(false);
            this.groupBox5.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Container owning notifyIcon1, contextMenuStrip1, timer1 and imageList1, so Dispose
        /// releases them together.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Button button2;
        /// <summary>
        /// Holds the menu icons; FillMenu uses indexes 2 and 3 for Settings and Close.
        /// </summary>
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox VID_TextBox;
        private System.Windows.Forms.TextBox PID_TextBox;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.CheckBox DriverFixCheckBox;
        private System.Windows.Forms.CheckBox AutoConfirmCheckBox;
        /// <summary>
        /// Its items are built entirely by FillMenu; the designer only attaches it to the tray icon
        /// and wires its events.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        /// <summary>
        /// The tray icon that shows the context menu and every status balloon.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.CheckBox SBStartupCheckBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label VersionLabel;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.LinkLabel linkLabel1;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.CheckBox AutomaticallyInstallCheckBox;
    }
}
