// Stand-in for the plug-in framework's system information: installed memory and the largest paging file, in GB.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Maps.Plugins.Interfaces.Services
{
    public static class SystemInfo
    {
        private const double BytesPerGB = 1024d * 1024d * 1024d;

        public static double GetPhysicalMemoryGB()
        {
            return ReadMemory(out ulong physical, out _) ? physical / BytesPerGB : 0;
        }

        public static double GetPagingFileSizeMaxGB()
        {
            return ReadMemory(out _, out ulong paging) ? paging / BytesPerGB : 0;
        }

        private static bool ReadMemory(out ulong physical, out ulong paging)
        {
            physical = paging = 0;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
                if (!GlobalMemoryStatusEx(ref status))
                {
                    return false;
                }
                // The commit limit is the memory plus the paging files.
                physical = status.TotalPhys;
                paging = status.TotalPageFile > status.TotalPhys ? status.TotalPageFile - status.TotalPhys : 0;
                return true;
            }
            if (!File.Exists("/proc/meminfo"))
            {
                return false;
            }
            foreach (string line in File.ReadAllLines("/proc/meminfo"))
            {
                string[] parts = line.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && ulong.TryParse(parts[1], out ulong kilobytes))
                {
                    if (parts[0] == "MemTotal")
                    {
                        physical = kilobytes * 1024;
                    }
                    else if (parts[0] == "SwapTotal")
                    {
                        paging = kilobytes * 1024;
                    }
                }
            }
            return true;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);
    }
}
