/*
 * Runs a hidden window that serves a remote client through myServer. It sends GPU clocks and
 * temperature every two seconds, reports and applies GPU overclock settings kept under the HKCU
 * hotkey registry key, and forwards power, sleep and close events. Incoming messages are run on
 * the UI dispatcher and split on '^', and the first field chooses the action. _PageIndex holds the
 * page the client last announced, and only page 2 receives AC/DC changes and refreshed overclock
 * settings. P0 starts the timer, and page changes, pause, resume, suspend, airplane mode or a
 * server status other than 1 stop it.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using Windows.ApplicationModel.Core;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.System;

namespace Bt_Wpf
{
    /// <summary>
    /// Values for one GPU as returned by gpu.GetGpuInfo; CallGpuInfo joins the four fields with '^'
    /// in declaration order.
    /// </summary>
    public struct GPUInfo
    {
        public int freq_new;
        public int freq_M_new;
        public int Temp_new;
        public string gpu_name;
    }

    /// <summary>
    /// State changes raised by SetWMI.SleepEvent; SetWMI_SleepEvent sends the name of each one
    /// except AirplaneOff to the client.
    /// </summary>
    public enum PCStatus
    {
        Suspend = 0,
        Resume = 1,
        AirplaneOn = 2,
        AirplaneOff = 3,
    }

    public partial class MainWindow : Window
    {
        BtServer myServer = new BtServer();
        StreamSocketInformation _socket;
        SystemInfo _SystemInfo;
        private DispatcherTimer dispatcherTimer = new DispatcherTimer();
        GpuOc gpu = new GpuOc();

        WMIEvent SetWMI;
        /// <summary>
        /// Page last announced by the client through P0, P1 or P2, starting at 0; only 2 lets power
        /// changes and WMI updates push data.
        /// </summary>
        int _PageIndex;
        /// <summary>
        /// Last power state already reported, so a power-mode event sends AC or DC only when the
        /// state flips; it is resynced off page 2 too, so page 2 compares against the real state.
        /// </summary>
        bool _bNowIsAC;



        /// <summary>
        /// Order matters: PrevInstance may exit before any handler is attached or registry value
        /// written, and the handlers are attached before the server is started so its events reach
        /// this window.
        /// </summary>
        public MainWindow()
        {

            InitializeComponent();
            PrevInstance();

            this.Hide();
            // Seeds the AC flag from the current power line; Unknown counts as AC.
            if (SystemParameters.PowerLineStatus == System.Windows.PowerLineStatus.Offline)  //省電
            {
                _bNowIsAC = false;
            }
            else
            {
                _bNowIsAC = true;
            }


            SetWMI = new WMIEvent();
            gpu.InitOc();

            myServer.ConnectStatusEvent += new BtServer.ConnectStatusHandler(MyServer_ConnectStatusEvent);
            myServer.ReceiveEvent += new BtServer.ReceiveHandler(MyServer_ReceiveEvent);
            myServer.BtSrvEvent += new BtServer.BtSrvHandler(MyServer_BtSrvEvent);

            dispatcherTimer.Tick += new EventHandler(DispatcherTimer_Tick);
            // Period between GPU status pushes; the timer is not started here but by P0 or the
            // system-info button.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 2);


            SetWMI.SleepEvent += new WMIEvent.SleepEventHandler(SetWMI_SleepEvent);
            SetWMI.UpdateEvent += new WMIEvent.UpdateEventHandler(SetWMI_UpdateEvent);
            SetWMI.CloseEvent += new WMIEvent.CloseEventHandler(SetWMI_CloseEvent);

            Microsoft.Win32.SystemEvents.PowerModeChanged +=  new  Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);

            myServer.StartNotify();
            // Listening starts now only if the server reports itself ready; otherwise a later
            // status 1 through BtSrvEvent starts it.
            if (myServer.GetBtStatus())
            {
                myServer.SetListenStart();
            }

            // Marks the app as running; SetWMI_CloseEvent and Window_Closing set it back to "0".
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FlexiAccessStatus", "1");


            SetWMI.SetCommand2Outlog("Arg300^1");
        }
        /// <summary>
        /// On page 2, a drop to battery sends DC, and a return to mains re-reads and sends the
        /// overclock settings before AC. The _bNowIsAC checks skip events that don't change the
        /// source, since this event also fires on suspend and resume. On other pages the flag is
        /// only resynced.
        /// </summary>
        private  void  SystemEvents_PowerModeChanged(object  sender, Microsoft.Win32.PowerModeChangedEventArgs  e)
        {
            if (_PageIndex==2){
                if (SystemParameters.PowerLineStatus == System.Windows.PowerLineStatus.Offline && _bNowIsAC)  //省電
                {
                    SetWMI.SetCommand2Outlog("FA:DC");
                    myServer.SendMessage("DC");
                    _bNowIsAC = false;
                }
                else if (SystemParameters.PowerLineStatus != System.Windows.PowerLineStatus.Offline && !_bNowIsAC)  //插電
                {
                    SetWMI.SetCommand2Outlog("FA:AC");
                    GetOcSetting();
                    myServer.SendMessage("AC");
                    _bNowIsAC = true;
                }
            }
            else
            {
                _bNowIsAC = SystemParameters.PowerLineStatus != System.Windows.PowerLineStatus.Offline;
            }

        }



        /// <summary>
        /// Reads info/version from oem.ini beside the running executable and sends CCVersion^value;
        /// the "null" default doubles as the not-found marker, so a missing file or key sends
        /// nothing, and longer values are cut to the 255-char buffer.
        /// </summary>
        private void SendVersion()
        {
            StringBuilder temp = new StringBuilder(255); string defVal = "null"; int bufferSize = 255;

            string exeFolderName = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

            GetPrivateProfileString("info", "version", defVal, temp, bufferSize, exeFolderName + "\\" + "oem.ini");
            string _Version = temp.ToString();

            if (_Version != "null")
            {
                myServer.SendMessage("CCVersion^" + _Version);
            }

            
        }


        /// <summary>
        /// The registry flag, log entry and CLOSE notice must come first, because Environment.Exit
        /// ends the process and nothing after it runs.
        /// </summary>
        private void SetWMI_CloseEvent()
        {
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FlexiAccessStatus", "0");

            SetWMI.SetCommand2Outlog("Arg300^0");
            myServer.SendMessage("CLOSE");
            System.Environment.Exit(0);

        }
        /// <summary>
        /// Status 1 restarts listening after a 100 ms pause on the calling thread; any other status
        /// only stops the GPU timer.
        /// </summary>
        private void MyServer_BtSrvEvent(int status)
        {

            if (status == 1)
            {
                Thread.Sleep(100);
                myServer.SetListenStart();
            }
            else
            {
                dispatcherTimer.Stop();
            }
        }
        /// <summary>
        /// GetUpperBound(0) &gt; 0 means at least two processes share this name, this one included,
        /// so the later copy exits.
        /// </summary>
        public void PrevInstance()     //建立互斥程序
        {
            if (System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName).GetUpperBound(0) > 0)
            {
                System.Environment.Exit(System.Environment.ExitCode);
            }

        }
        /// <summary>
        /// Refreshes the client's overclock view on a WMI update, but only while page 2 is open.
        /// </summary>
        private void SetWMI_UpdateEvent()
        {
            if (_PageIndex == 2)
            {
                GetOcSetting();
            }
        }

        private void SetWMI_SleepEvent(PCStatus status)
        {
            switch (status)
            {
                // Suspend and AirplaneOn stop the GPU timer; Resume only notifies, so pushes stay
                // off until something such as P0 starts the timer again.
                case PCStatus.Suspend:
                    dispatcherTimer.Stop();
                    myServer.SendMessage("Suspend");
                    break;
                case PCStatus.Resume:
                    myServer.SendMessage("Resume");
                    break;
                case PCStatus.AirplaneOn:
                    dispatcherTimer.Stop();
                    myServer.SendMessage("AirplaneOn");
                    break;
                case PCStatus.AirplaneOff:
                    break;
            }
        }
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            SendGPUMsg();
        }



        /// <summary>
        /// Invoke runs CheckMsg on the window's dispatcher and blocks the caller until it returns,
        /// so timer, registry and gpu calls all come from one thread.
        /// </summary>
        private void MyServer_ReceiveEvent(string msg)
        {
            this.Dispatcher.Invoke(() =>
            {
                CheckMsg(msg);
            });

        }
        /// <summary>
        /// Unknown commands are ignored. S2 hands the whole string to SetOC, which splits it again;
        /// e.g. "S2^1^100^200^10" carries GPU 0 status, core, memory and fan offset.
        /// </summary>
        private void CheckMsg(string msg)
        {
            string[] words = msg.Split('^');

            switch (words[0])
            {
                // P0 captures the socket info, sends the version and starts the periodic GPU
                // pushes.
                case "P0":
                    {
                        _PageIndex = 0;
                        _socket = myServer.GetSocketInformation();
                        SendVersion();
                        dispatcherTimer.Start();
                    }
                    break;
                case "P1":
                    {
                        _PageIndex = 1;
                    }
                    break;
                case "P2":
                    {
                        // Page 2 stops the GPU pushes and waits 100 ms, then sends the overclock
                        // settings on mains power or just DC on battery.
                        _PageIndex = 2;
                        dispatcherTimer.Stop();
                        Thread.Sleep(100);
                        if (SystemParameters.PowerLineStatus != System.Windows.PowerLineStatus.Offline)
                        {
                            GetOcSetting();
                        }
                        else
                        {
                            myServer.SendMessage("DC");
                        }

                    }
                    break;
                // Both lifecycle messages only stop the timer; neither restarts it.
                case "onResume":
                    {
                        dispatcherTimer.Stop();

                    }
                    break;
                case "onPause":
                    {
                        dispatcherTimer.Stop();
                    }
                    break;
                case "S2":
                    {
                        SetOC(msg);
                    }
                    break;
            }



        }

        /// <summary>
        /// Logs connect and disconnect codes through SetWMI and, unless GetDisconnectStatus is
        /// true, starts listening again after any status change.
        /// </summary>
        private void MyServer_ConnectStatusEvent(string status)
        {
            this.Dispatcher.Invoke(() =>
            {
                Console.WriteLine(status);
                if (status.Contains("Client Connected") )
                {
                    SetWMI.SetCommand2Outlog("Arg001^301");
                }
                else if (status.Contains("Disconnected"))
                {
                    SetWMI.SetCommand2Outlog("Arg001^302");
                }

                if (!myServer.GetDisconnectStatus)
                {
                    myServer.SetListenStart();
                }

            });
        }



        private void btn_start_Click(object sender, RoutedEventArgs e)
        {
            myServer.SetListenStart();
        }

        private void btn_send_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Starts the GPU pushes by hand, without a P0 from the client.
        /// </summary>
        private void btn_systemInfo(object sender, RoutedEventArgs e)
        {
            _SystemInfo = new SystemInfo();
            dispatcherTimer.Start();
        }

        private void btn_sendoc_once_Click(object sender, RoutedEventArgs e)
        {
            SendGPUMsg();
        }
        /// <summary>
        /// Two leading "0" fields, then four for GPU 0 and, with two or more GPUs, four for GPU 1;
        /// GPUs past the second are not sent. One GPU example: 0^0^1200^3500^65^name.
        /// </summary>
        private void SendGPUMsg()
        {
            string data = "";
            int gpucnt = gpu.GetGPUCount;
            data = "0" + "^" + "0" + "^" + CallGpuInfo(0);
            if (gpucnt >= 2)
            {
                data = data + "^" + CallGpuInfo(1);
            }


            myServer.SendMessage(data);
        }
        /// <summary>
        /// Zero clocks are replaced by the fallbacks 135 and 405 before sending; names containing
        /// 980M lose their last character, e.g. a 10-char name keeps its first 9.
        /// </summary>
        string CallGpuInfo(int gpuIndex)
        {
            GPUInfo info = gpu.GetGpuInfo(gpuIndex);
            if (info.freq_new == 0)
            {
                info.freq_new = 135;
            }
            if (info.freq_M_new == 0)
            {
                info.freq_M_new = 405;
            }
            if (info.gpu_name.Contains("980M"))
            {
                info.gpu_name = info.gpu_name.Substring(0, info.gpu_name.Length - 1);
            }

            return info.freq_new + "^" + info.freq_M_new + "^" + info.Temp_new + "^" + info.gpu_name;
        }
        /// <summary>
        /// Sends one reply starting with "2" for GPU 0, plus GPU 1 when present. The registry
        /// supplies status, core, memory and fan values, and gpu supplies each GPU's limits after
        /// SwitchGpu selects it. Any exception, including a non-numeric fan value, replaces the
        /// whole reply with ERROR-GetOcSetting.
        /// </summary>
        private void GetOcSetting()
        {
            string data = "";
            string Fan_offset = "0";
            string MOC_freq = "0";
            string OC_freq = "0";
            string OC_status = "0";
            string Core_max = "700";
            string Core_min = "-700";
            string Memory_max = "300";
            string Memory_min = "-300";

            int gpucnt = gpu.GetGPUCount;

            try
            {
                gpu.SwitchGpu(0);
                gpu.RunReadOCinfo();

                Fan_offset = Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUFanOffset", "0").ToString();
                MOC_freq = Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUMOC_Freq", "0").ToString();
                OC_freq = Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Freq", "0").ToString();
                // The registry holds half the offset SetOC received; doubling restores the
                // client's scale, e.g. stored 5 is sent as 10, so an odd client value comes back
                // one lower.
                Fan_offset = Convert.ToString(Convert.ToInt32(Fan_offset) * 2);
                Console.WriteLine( "!!!GetOcSetting:"+Fan_offset);
                OC_status = Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Status", "0").ToString();

                Core_max = gpu.Get_Core_Max;
                Core_min = gpu.Get_Core_Min;
                Memory_max = gpu.Get_Memory_Max;
                Memory_min = gpu.Get_Memory_Min;


                // GPU 0 field order: 2, status, core, memory, fan, core max, core min, memory max,
                // memory min.
                data = "2" + "^" + OC_status + "^" + OC_freq + "^" + MOC_freq + "^" + Fan_offset + "^" + Core_max + "^" + Core_min + "^" + Memory_max + "^" + Memory_min;


                if (gpucnt >= 2)
                {
                    gpu.SwitchGpu(1);
                    MOC_freq = Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUMOC2_Freq", "0").ToString();
                    OC_freq = Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC2_Freq", "0").ToString();
                    OC_status = Registry.GetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC2_Status", "0").ToString();

                    Core_max = gpu.Get_Core_Max;
                    Core_min = gpu.Get_Core_Min;
                    Memory_max = gpu.Get_Memory_Max;
                    Memory_min = gpu.Get_Memory_Min;

                    // GPU 1 adds seven fields in the same order but without a fan value, which
                    // exists only for GPU 0.
                    data = data + "^" + OC_status + "^" + OC_freq + "^" + MOC_freq + "^" + Core_max + "^" + Core_min + "^" + Memory_max + "^" + Memory_min;
                }


                myServer.SendMessage(data);
            }
            catch
            {
                myServer.SendMessage("ERROR-GetOcSetting");
            }

        }




        /// <summary>
        /// Words 1-4 are GPU 0 status, core, memory and fan offset, and words 5-7 are the same for
        /// GPU 1 without a fan value. Changes are written only when power is Online, so Unknown
        /// counts as unplugged. Bad GPU 0 fields throw before any write and the client gets FAIL;
        /// bad GPU 1 fields throw after GPU 0 is already stored and applied.
        /// </summary>
        private void SetOC(string msg)
        {
            int gpucnt = gpu.GetGPUCount;

            try
            {
                string[] words = msg.Split('^');

                string OC_status = words[1];
                string OC_freq = NormalizeFreq(words[2]);
                string MOC_freq = NormalizeFreq(words[3]);
                string Fan_offset = words[4];
                string OC_status2 = "0";

                string OC_freq2 = "0";
                string MOC_freq2 = "0";


                Console.WriteLine(Fan_offset);
                // Halved toward negative infinity before storage, e.g. 7 becomes 3 and -7 becomes
                // -4; GetOcSetting doubles it back.
                int Fan_offset_int = (int)Math.Floor(Convert.ToInt32(Fan_offset) / 2.0);

                if (SystemParameters.PowerLineStatus == System.Windows.PowerLineStatus.Online)
                {

                    gpu.SwitchGpu(0);
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Freq", OC_freq);
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUMOC_Freq", MOC_freq);
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUFanOffset", Fan_offset_int.ToString());
                    if (OC_status == "0")
                    {
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Status", "0");
                    }
                    else
                    {
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC_Status", OC_status);
                    }

                    // The tool runs once per GPU and clock, with arguments such as 0_c_150 or
                    // 0_m_-200: GPU index, a letter, then the normalized value.
                    string argu = "";
                    argu = "0_c_" + OC_freq;
                    SetWMI.FileExec(@"gpuoccontrol.exe", argu);
                    argu = "0_m_" + MOC_freq;
                    SetWMI.FileExec(@"gpuoccontrol.exe", argu);

                    if (gpucnt >= 2)
                    {

                        gpu.SwitchGpu(1);
                        OC_status2 = words[5];
                        OC_freq2 = NormalizeFreq(words[6]);
                        MOC_freq2 = NormalizeFreq(words[7]);
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC2_Freq", OC_freq2);
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUMOC2_Freq", MOC_freq2);
                        if (OC_status2 == "0")
                        {
                            Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC2_Status", "0");
                        }
                        else
                        {
                            Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "GPUOC2_Status", OC_status2);
                        }

                        argu = "1_c_" + OC_freq2;
                        SetWMI.FileExec(@"gpuoccontrol.exe", argu);
                        argu = "1_m_" + MOC_freq2;
                        SetWMI.FileExec(@"gpuoccontrol.exe", argu);
                    }
                    // Compares normalized strings, so "+0" and "00" count as zero, and with one
                    // GPU the second pair stays "0". All zero logs 304 and sets icon state 0;
                    // anything else logs 303 and sets state 1.
                    if (OC_freq == "0" && MOC_freq == "0" && OC_freq2 == "0" && MOC_freq2 == "0")
                    {
                        SetWMI.SetCommand2Outlog("Arg001^304");
                        SetWMI.UpdateGPUOCIcon(0);
                    }
                    else
                    {
                        SetWMI.SetCommand2Outlog("Arg001^303");
                        SetWMI.UpdateGPUOCIcon(1);
                    }



                    myServer.SendMessage("PASS");
                }
                else
                {
                    myServer.SendMessage("Please plug in the power on PC side.");
                }



            }
            catch
            {
                myServer.SendMessage("FAIL");
            }



        }

        /// <summary>
        /// Parses an optionally signed integer independent of culture and reprints it, so " +050 "
        /// becomes "50" and "-0" becomes "0". Decimals, separators, inner spaces and values outside
        /// int range throw, which SetOC reports as FAIL.
        /// </summary>
        private static string NormalizeFreq(string value)
        {
            return int.Parse(value.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Win32 INI reader used by SendVersion; it writes at most bufferSize characters into
        /// retStr and returns def when the key or file is missing.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retStr, int bufferSize, string filePath);


        /// <summary>
        /// Opens the system Bluetooth settings page through the ms-settings URI.
        /// </summary>
        private async void OpenBtSetting()
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:bluetooth"));
        }

        /// <summary>
        /// Same registry reset, log entry and CLOSE notice as SetWMI_CloseEvent, for when the
        /// window itself closes; the close is not cancelled.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\hotkey\", "FlexiAccessStatus", "0");
            SetWMI.SetCommand2Outlog("Arg300^0");
            myServer.SendMessage("CLOSE");
        }
    }
}
