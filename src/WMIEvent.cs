/*
 * Turns three WMI notifications into events and sends commands back to the hotkey app. The
 * constructor starts watchers for power management events, the system radio state key and the
 * user's hotkey key. A watcher that fails to start is left null, and its events never arrive. Each
 * handler re-reads the state it needs and raises SleepEvent, UpdateEvent or CloseEvent. Commands
 * go out through Outlog.txt, a registry value, or a tool run by GpuOc.RunTool.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Management;
using System.Security.Principal;

namespace Bt_Wpf
{
    // Sleep, airplane mode and the hotkey app's notices through WMI; commands to the hotkey app.
    public class WMIEvent
    {
        public delegate void SleepEventHandler(PCStatus status);
        public event SleepEventHandler SleepEvent;

        public delegate void UpdateEventHandler();
        public event UpdateEventHandler UpdateEvent;

        public delegate void CloseEventHandler();
        public event CloseEventHandler CloseEvent;

        static readonly object _OutlogLock = new object();
        ManagementEventWatcher _PowerWatcher;
        ManagementEventWatcher _AirplaneWatcher;
        ManagementEventWatcher _HotkeyWatcher;

        public WMIEvent()
        {
            _PowerWatcher = StartWatcher(@"root\cimv2", "SELECT * FROM Win32_PowerManagementEvent", PowerEventArrived);
            _AirplaneWatcher = StartWatcher(@"root\default", @"SELECT * FROM RegistryValueChangeEvent WHERE Hive='HKEY_LOCAL_MACHINE' AND KeyPath='SYSTEM\\CurrentControlSet\\Control\\RadioManagement\\SystemRadioState' AND ValueName=''", AirplaneEventArrived);
            // WMI registry events take no HKEY_CURRENT_USER: the same key under the user's SID
            _HotkeyWatcher = StartWatcher(@"root\default", "SELECT * FROM RegistryKeyChangeEvent WHERE Hive='HKEY_USERS' AND KeyPath='" + WindowsIdentity.GetCurrent().User.Value + @"\\Software\\hotkey'", HotkeyEventArrived);
        }

        private static ManagementEventWatcher StartWatcher(string scope, string query, EventArrivedEventHandler handler)
        {
            try
            {
                ManagementEventWatcher watcher = new ManagementEventWatcher(new ManagementScope(scope), new WqlEventQuery(query));
                watcher.EventArrived += handler;
                watcher.Start();
                return watcher;
            }
            catch
            {
                return null;
            }
        }

        private void PowerEventArrived(object sender, EventArrivedEventArgs e)
        {
            int eventType = Convert.ToInt32(e.NewEvent["EventType"]);
            // Only 4 and 7 are mapped, to Suspend and Resume; any other EventType raises nothing.
            if (eventType == 4)
            {
                SleepEvent?.Invoke(PCStatus.Suspend);
            }
            else if (eventType == 7)
            {
                SleepEvent?.Invoke(PCStatus.Resume);
            }
        }

        private void AirplaneEventArrived(object sender, EventArrivedEventArgs e)
        {
            // the key's default value is 1 while airplane mode is on
            if (Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\RadioManagement\SystemRadioState", "", "0")) == "1")
            {
                SleepEvent?.Invoke(PCStatus.AirplaneOn);
            }
            else
            {
                SleepEvent?.Invoke(PCStatus.AirplaneOff);
            }
        }

        private void HotkeyEventArrived(object sender, EventArrivedEventArgs e)
        {
            // MainWindow sets the status to "1" at start and "0" on closing: "0" now means the hotkey app turned this program off
            if (Convert.ToString(Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FlexiAccessStatus", "1")) == "0")
            {
                CloseEvent?.Invoke();
            }
            else
            {
                UpdateEvent?.Invoke();
            }
        }

        // one line to Outlog.txt in the program's folder, where the hotkey app reads its commands
        public void SetCommand2Outlog(string cmd)
        {
            try
            {
                // The lock is static, so appends from every instance in the process happen one at
                // a time. A failed write drops the command.
                lock (_OutlogLock)
                {
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Outlog.txt"), cmd + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        public void UpdateGPUOCIcon(int status)
        {
            // The status is stored as a string value, so 1 becomes "1". Unlike SetCommand2Outlog,
            // failures reach the caller.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Icon", status.ToString());
        }

        public void FileExec(string file, string argu)
        {
            // Waits for the tool and throws when it can't start or exits with a nonzero code. Its
            // output is discarded.
            GpuOc.RunTool(file, argu);
        }
    }
}
