/*
 * Stand-in for Windows' kernel32.dll on Linux, loaded by Mono through the dllmap in
 * src/App.config: ReadProcessMemory, WriteProcessMemory and VirtualQueryEx as declared in
 * src/Memory/Imports.cs, done with process_vm_readv / process_vm_writev and /proc/<pid>/maps.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <inttypes.h>
#include <stdio.h>
#include <string.h>
#include <sys/types.h>
#include <sys/uio.h>

/* Mono 6.8's record behind Process.Handle; for a process handle (type 4) specific points at
 * data whose first field is the pid. */
struct mono_handle
{
    int type;
    unsigned ref;
    int signalled;
    int in_use;
    pthread_mutex_t mutex;
    pthread_cond_t cond;
    void *specific;
};

/* The 48-byte layout of src/Memory/MemoryBasicInformation.cs. */
struct memory_basic_information
{
    uint64_t base_address;
    uint64_t allocation_base;
    uint32_t allocation_protect;
    uint32_t alignment1;
    uint64_t region_size;
    uint32_t state;
    uint32_t protect;
    uint32_t type;
    uint32_t alignment2;
};

/* The top of x86-64 Linux user space: nothing at or above it is mapped, and a query there fails. */
#define TOP 0x7FFFFFFFF000ULL
#define PAGE 0x1000ULL
#define MEM_COMMIT 0x1000
#define MEM_FREE 0x10000

static pid_t handle_pid(void *handle)
{
    struct mono_handle *h = handle;
    return h && h->type == 4 && h->specific ? *(pid_t *) h->specific : -1;
}

static int move(void *handle, void *address, void *buffer, int size, int *moved, int write)
{
    struct iovec local = { buffer, (size_t) size };
    struct iovec remote = { address, (size_t) size };
    pid_t pid = handle_pid(handle);
    ssize_t n = pid < 0 ? -1
        : write ? process_vm_writev(pid, &local, 1, &remote, 1, 0)
        : process_vm_readv(pid, &local, 1, &remote, 1, 0);
    if (moved) *moved = n < 0 ? 0 : (int) n;
    return n == size;
}

int ReadProcessMemory(void *handle, void *address, void *buffer, int size, int *read)
{
    return move(handle, address, buffer, size, read, 0);
}

int WriteProcessMemory(void *handle, void *address, void *buffer, int size, int *written)
{
    return move(handle, address, buffer, size, written, 1);
}

/* rwx bits to the PAGE_* values of src/Memory/AllocationProtect.cs. */
static uint32_t protection(const char *perms)
{
    int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
    if (x) return w ? 0x40 : r ? 0x20 : 0x10;
    return w ? 0x04 : r ? 0x02 : 0x01;
}

int VirtualQueryEx(void *handle, void *address, struct memory_basic_information *info, unsigned length)
{
    uint64_t a = (uint64_t) (uintptr_t) address, start, end, gap_end = TOP;
    char path[64], line[512], perms[5];
    pid_t pid = handle_pid(handle);
    FILE *maps;

    if (a >= TOP || pid < 0 || length < sizeof *info) return 0;
    snprintf(path, sizeof path, "/proc/%d/maps", (int) pid);
    if (!(maps = fopen(path, "r"))) return 0;

    memset(info, 0, sizeof *info);
    info->base_address = a & ~(PAGE - 1);
    while (fgets(line, sizeof line, maps))
    {
        if (sscanf(line, "%" SCNx64 "-%" SCNx64 " %4s", &start, &end, perms) != 3 || start >= TOP) continue;
        if (a < start)
        {
            /* The first mapping above the address ends the gap that holds it. */
            if (start < gap_end) gap_end = start;
            continue;
        }
        if (a >= end) continue;
        if (end > TOP) end = TOP;
        info->allocation_base = start;
        info->region_size = end - info->base_address;
        info->allocation_protect = info->protect = protection(perms);
        info->state = MEM_COMMIT;
        fclose(maps);
        return sizeof *info;
    }
    fclose(maps);
    info->region_size = gap_end - info->base_address;
    info->protect = 0x01;
    info->state = MEM_FREE;
    return sizeof *info;
}
