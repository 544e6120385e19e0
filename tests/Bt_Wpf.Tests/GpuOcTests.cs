/*
 * Checks GpuOc against whichever nvidia-smi and gpuoccontrol.exe come first on PATH. The facts
 * cover the GPU count, parsing of one GPU's reading, each GPU's own overclock range, and zero or
 * empty results when no tool can be started.
 */
using System;
using Xunit;

namespace Bt_Wpf.Tests
{
    // Runs against the stand-ins in stubs/, first on PATH (see the README's test command).
    public class GpuOcTests
    {
        [Fact]
        public void InitOcCountsTheGpusAndGetGpuInfoReadsTheSecond()
        {
            GpuOc gpu = new GpuOc();
            gpu.InitOc();

            GPUInfo info = gpu.GetGpuInfo(1);

            // Two GPUs are counted, and index 1's fields come from the reply for the second GPU.
            Assert.Equal(2, gpu.GetGPUCount);
            Assert.Equal(540, info.freq_new);
            Assert.Equal(1253, info.freq_M_new);
            Assert.Equal(48, info.Temp_new);
            Assert.Equal("GeForce GTX 970M", info.gpu_name);
        }

        [Fact]
        public void RunReadOCinfoKeepsEachGpusOwnRange()
        {
            GpuOc gpu = new GpuOc();
            gpu.InitOc();
            gpu.RunReadOCinfo();

            // After a single RunReadOCinfo, switching the index must give a different row.
            gpu.SwitchGpu(0);
            Assert.Equal(new[] { "200", "-200", "500", "-500" }, new[] { gpu.Get_Core_Max, gpu.Get_Core_Min, gpu.Get_Memory_Max, gpu.Get_Memory_Min });
            gpu.SwitchGpu(1);
            Assert.Equal(new[] { "150", "-100", "400", "-300" }, new[] { gpu.Get_Core_Max, gpu.Get_Core_Min, gpu.Get_Memory_Max, gpu.Get_Memory_Min });
        }

        [Fact]
        public void WithoutNvidiaSmiTheCountAndReadingsAreZero()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // An empty PATH leaves nvidia-smi unfound. xUnit runs one class's tests one after
            // another and the finally restores PATH, so the other facts here keep it.
            Environment.SetEnvironmentVariable("PATH", "");
            try
            {
                GpuOc gpu = new GpuOc();
                gpu.InitOc();
                GPUInfo info = gpu.GetGpuInfo(0);

                Assert.Equal(0, gpu.GetGPUCount);
                Assert.Equal(0, info.freq_new + info.freq_M_new + info.Temp_new);
                Assert.Equal("", info.gpu_name);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
