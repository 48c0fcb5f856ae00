/*
 * Declares the kernel32 calls used to read, write and query another process's memory, plus a
 * helper that finds the game process by name. Callers pass Process.Handle as hProcess, so the
 * Process object supplies the handle for every call.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace MHWTransmog.Memory
{
    public static class Imports
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress,
            byte[] lpBuffer, int nSize, out int lpNumberOfBytesRead);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress,
            byte[] lpBuffer, int dwSize, out int lpNumberOfBytesWritten);

        [DllImport("kernel32.dll", SetLastError = false)]
        public static extern int VirtualQueryEx(IntPtr hProcess, IntPtr lpAddress, out MemoryBasicInformation lpBuffer,
            uint dwLength);

        /// <summary>
        /// Returns the first process that GetProcessesByName gives for the name, without the .exe
        /// extension. It returns false for a blank name or when no such process runs, and opens no
        /// handle itself.
        /// </summary>
        public static bool OpenProcess(string processName, out Process process)
        {
            process = null;

            if (string.IsNullOrEmpty(processName)) return false;
            if (string.IsNullOrWhiteSpace(processName)) return false;

            var procs = Process.GetProcessesByName(processName);
            if (procs.Length == 0) return false;

            process = procs.First();
            return true;
        }

    }
}
