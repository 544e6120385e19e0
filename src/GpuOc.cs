/*
 * Reads GPU state through two external tools: nvidia-smi for the GPU count and each GPU's clocks,
 * temperature and name, and gpuoccontrol.exe for the overclock ranges. InitOc must run first, then
 * RunReadOCinfo, which sizes its table by that count. SwitchGpu then picks the row that the four
 * Get_ range getters read. Before RunReadOCinfo the getters throw, and they also throw for an
 * index not below the count.
 */
using System;
using System.Diagnostics;

namespace Bt_Wpf
{
    public class GpuOc
    {
        int _GpuCount;
        int _GpuIndex;
        string[][] _OcRange;

        public int GetGPUCount
        {
            get { return _GpuCount; }
        }

        public string Get_Core_Max
        {
            get { return _OcRange[_GpuIndex][0]; }
        }

        public string Get_Core_Min
        {
            get { return _OcRange[_GpuIndex][1]; }
        }

        public string Get_Memory_Max
        {
            get { return _OcRange[_GpuIndex][2]; }
        }

        public string Get_Memory_Min
        {
            get { return _OcRange[_GpuIndex][3]; }
        }

        public void InitOc()
        {
            _GpuCount = 0;
            try
            {
                // Two names, each ending in a newline, split into three pieces with the last one
                // empty, so only 2 are counted.
                foreach (string line in RunTool("nvidia-smi", "--query-gpu=name --format=csv,noheader").Split('\n'))
                {
                    if (line.Trim() != "")
                    {
                        _GpuCount++;
                    }
                }
            }
            catch
            {
                // the tool can't be run: no GPU counted
            }
        }

        public GPUInfo GetGpuInfo(int gpuIndex)
        {
            GPUInfo info = new GPUInfo();
            info.gpu_name = "";
            try
            {
                // e.g. "1189, 2505, 61, GeForce GTX 980M"; a sleeping GPU answers [N/A], which stays 0
                string[] values = RunTool("nvidia-smi", "-i " + gpuIndex + " --query-gpu=clocks.gr,clocks.mem,temperature.gpu,name --format=csv,noheader,nounits").Trim().Split(new char[] { ',' }, 4);
                // int.TryParse skips the space after each comma. Splitting into at most four parts
                // keeps a name that contains commas whole. A short reply throws inside the try, so
                // the fields not yet read stay 0 and the name stays empty.
                int.TryParse(values[0], out info.freq_new);
                int.TryParse(values[1], out info.freq_M_new);
                int.TryParse(values[2], out info.Temp_new);
                info.gpu_name = values[3].Trim();
            }
            catch
            {
            }
            return info;
        }

        public void RunReadOCinfo()
        {
            string[][] range = new string[_GpuCount][];
            for (int i = 0; i < _GpuCount; i++)
            {
                // <core max>^<core min>^<memory max>^<memory min>
                range[i] = RunTool("gpuoccontrol.exe", i + "_r").Trim().Split('^');
            }
            _OcRange = range;
        }

        public void SwitchGpu(int gpuIndex)
        {
            _GpuIndex = gpuIndex;
        }

        // Runs a tool by name, waits for it and returns what it printed; throws when it can't be started or fails.
        public static string RunTool(string file, string argu)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(file, argu);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.CreateNoWindow = true;

            using (Process process = Process.Start(startInfo))
            {
                // Output is read to the end before waiting, so a child that fills the pipe cannot
                // stall both processes.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(file + " " + argu + " exited with " + process.ExitCode);
                }
                return output;
            }
        }
    }
}
