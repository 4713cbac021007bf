/*
 * Describe builds one line from two Windows calls, each of which fills a sequential-layout struct
 * whose size field is set before the call. A call that throws, for example because the entry point
 * is missing, sets its flag and is skipped from then on. A call that only returns false gives
 * "n/a" that time and is tried again on the next call.
 */
using System;
using System.Runtime.InteropServices;

namespace PeakMemDiet
{
    // What Windows reports about memory: RAM this machine has left, and the working
    // set and private commit of this process, read with GlobalMemoryStatusEx and
    // K32GetProcessMemoryInfo. A call that fails is not tried again.
    internal static class WinMemory
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_MEMORY_COUNTERS_EX
        {
            public uint cb;
            public uint PageFaultCount;
            /// <summary>
            /// UIntPtr fields are pointer-sized, so the struct layout fits both 32-bit and 64-bit
            /// processes.
            /// </summary>
            public UIntPtr PeakWorkingSetSize;
            public UIntPtr WorkingSetSize;
            public UIntPtr QuotaPeakPagedPoolUsage;
            public UIntPtr QuotaPagedPoolUsage;
            public UIntPtr QuotaPeakNonPagedPoolUsage;
            public UIntPtr QuotaNonPagedPoolUsage;
            public UIntPtr PagefileUsage;
            public UIntPtr PeakPagefileUsage;
            public UIntPtr PrivateUsage;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo", SetLastError = true)]
        static extern bool GetProcessMemoryInfo(IntPtr process, ref PROCESS_MEMORY_COUNTERS_EX counters, uint size);

        /// <summary>
        /// Once set, a flag stays set for the life of the process.
        /// </summary>
        static bool failedSystem, failedProcess;

        // "system free ... of ... MB (load ...%), virtual free ... MB, process private ... MB, ...";
        // a part Windows does not give reads "n/a".
        public static string Describe()
        {
            string sys = "system n/a", prc = "process n/a";
            if (!failedSystem) try
            {
                MEMORYSTATUSEX mem = new MEMORYSTATUSEX();
                // GlobalMemoryStatusEx needs dwLength set to the struct size before the call.
                mem.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
                if (GlobalMemoryStatusEx(ref mem))
                    sys = "system free " + Mb(mem.ullAvailPhys) + " of " + Mb(mem.ullTotalPhys) + " MB (load " + mem.dwMemoryLoad + "%), virtual free " + Mb(mem.ullAvailVirtual) + " MB";
            }
            catch (Exception) { failedSystem = true; }
            if (!failedProcess) try
            {
                PROCESS_MEMORY_COUNTERS_EX pc = new PROCESS_MEMORY_COUNTERS_EX();
                pc.cb = (uint)Marshal.SizeOf(typeof(PROCESS_MEMORY_COUNTERS_EX));
                // The size is passed both in cb and as the size argument.
                if (GetProcessMemoryInfo(GetCurrentProcess(), ref pc, pc.cb))
                    prc = "process private " + Mb(pc.PrivateUsage.ToUInt64()) + " MB, working set " + Mb(pc.WorkingSetSize.ToUInt64()) + " MB (peak " + Mb(pc.PeakWorkingSetSize.ToUInt64()) + ")";
            }
            catch (Exception) { failedProcess = true; }
            return sys + ", " + prc;
        }

        /// <summary>
        /// Integer division rounds down, so 1,572,864 bytes gives 1, and anything under 1 MB gives
        /// 0.
        /// </summary>
        internal static string Mb(ulong bytes) { return (bytes / (1024UL * 1024UL)).ToString(); }
    }
}
