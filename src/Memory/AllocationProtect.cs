/*
 * Windows page protection constants with the PAGE_* values; the scanner compares
 * MemoryBasicInformation.AllocationProtect against two of them.
 */
namespace MHWTransmog.Memory
{
    public enum AllocationProtect : uint
    {
        PageExecute = 0x00000010,
        PageExecuteRead = 0x00000020,
        PageExecuteReadWrite = 0x00000040,
        PageExecuteWriteCopy = 0x00000080,
        PageNoAccess = 0x00000001,
        PageReadOnly = 0x00000002,
        PageReadWrite = 0x00000004,
        PageWriteCopy = 0x00000008,
        PageGuard = 0x00000100,
        PageNoCache = 0x00000200,
        PageWriteCombine = 0x00000400,
    }
}
