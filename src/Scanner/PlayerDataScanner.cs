/*
 * Walks the target process's address space region by region with VirtualQueryEx, reads each committed
 * region allocated as read-write or execute-read-write, and searches it for a fixed four-byte signature.
 * One overload collects every match for debug output. The other returns the first match whose
 * address ends in 0x6A8. Program moves the result back by 0x1C to get the armour base.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MHWTransmog.Memory;

namespace MHWTransmog.Scanner
{
    public static class PlayerDataScanner
    {
        /// <summary>
        /// MEM_COMMIT: the State of a region whose pages are backed and can be read.
        /// </summary>
        private const int MemCommit = 0x1000;

        public static bool FindAddress(Process proc, out List<IntPtr> ptrs)
        {
            ptrs = new List<IntPtr>();
            long address = 0x0;
            // The walk stops once the queried address reaches this bound.
            long end = 0x7ffffffffffb;

            while (address < end)
            {
                // Get Memory Chunks
                var ptr = new IntPtr(address);
                // A failed query means the address lies past the last region, so the walk ends.
                if (Imports.VirtualQueryEx(proc.Handle, ptr, out var meminfo, (uint) Marshal.SizeOf(typeof(MemoryBasicInformation))) == 0)
                {
                    break;
                }

                address = (long) meminfo.BaseAddress + (long) meminfo.RegionSize;

                // Reserved and free regions have no pages to read
                if (meminfo.State != MemCommit) continue;
                // Check for correct memory protection bits
                if (meminfo.AllocationProtect != (uint) AllocationProtect.PageExecuteReadWrite
                    && meminfo.AllocationProtect != (uint)AllocationProtect.PageReadWrite) continue;

                // The read starts at BaseAddress, so each match address is BaseAddress plus the
                // buffer index.
                var buffer = new byte[meminfo.RegionSize];
                if (!Imports.ReadProcessMemory(proc.Handle, (IntPtr)meminfo.BaseAddress, buffer, 
                    Convert.ToInt32(meminfo.RegionSize), out _))
                {
                    continue;
                }

                // Scan read buffer for set of signature bytes
                for (int i = 0; i <= buffer.Length - 4; i++)
                {
                    if (buffer[i] != 0xd0 || buffer[i + 1] != 0x60 || buffer[i + 2] != 0xc3)
                        continue;

                    if (buffer[i + 3] != 0x42) continue;
                    ptrs.Add(new IntPtr((long)meminfo.BaseAddress + i));
                }
            }

            if (ptrs.Count == 0) Console.WriteLine("No possible values found.");
            return ptrs.Count != 0;
        }

        public static bool FindAddress(Process proc, out IntPtr ptr)
        {
            long address = 0x0;
            long end = 0x7ffffffffffb;

            while (address < end)
            {
                // Get Memory Chunks
                ptr = new IntPtr(address);
                if (Imports.VirtualQueryEx(proc.Handle, ptr, out var meminfo, (uint)Marshal.SizeOf(typeof(MemoryBasicInformation))) == 0)
                {
                    break;
                }

                address = (long)meminfo.BaseAddress + (long)meminfo.RegionSize;

                if (meminfo.State != MemCommit) continue;
                if (meminfo.AllocationProtect != (uint)AllocationProtect.PageExecuteReadWrite
                    && meminfo.AllocationProtect != (uint)AllocationProtect.PageReadWrite) continue;
                var buffer = new byte[meminfo.RegionSize];
                if (!Imports.ReadProcessMemory(proc.Handle, (IntPtr)meminfo.BaseAddress,
                    buffer, Convert.ToInt32(meminfo.RegionSize), out _))
                {
                    continue;
                }

                for (var i = 0; i <= buffer.Length - 4; i++)
                {
                    if (buffer[i] != 0xd0 || buffer[i + 1] != 0x60 || buffer[i + 2] != 0xc3)
                        continue;

                    if (buffer[i + 3] != 0x42) continue;

                    var p = meminfo.BaseAddress + (ulong) i;
                    // The low 12 bits are the offset within a 4 KiB page: 0x1A2B36A8 passes and
                    // 0x1A2B36AC does not.
                    if ((p & 0xfff) != 0x6a8) continue;

                    ptr = new IntPtr((long)p);
                    return true;
                }
            }

            // Reaching the bound without a match returns Zero and false, and Program then repeats
            // the search.
            ptr = IntPtr.Zero;
            return false;
        }
    }
}
