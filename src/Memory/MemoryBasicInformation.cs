/*
 * Managed layout of the 64-bit MEMORY_BASIC_INFORMATION record filled by VirtualQueryEx; the two
 * padding ints keep the 8-byte fields at matching offsets and the total size at 48 bytes.
 */
using System;

namespace MHWTransmog.Memory
{
    public struct MemoryBasicInformation
    {
        public readonly ulong BaseAddress;
        public readonly ulong AllocationBase;
        public readonly int AllocationProtect;
        public readonly int __alignment1;
        public readonly ulong RegionSize;
        public readonly int State;
        public readonly int Protect;
        public readonly int Type;
        public readonly int __alignment2;
    }
}
