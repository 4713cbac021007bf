/*
 * Stand-in for Windows' kernel32.dll, which these machines lack: the entry points that
 * PeakMemDiet imports, answered from Linux's /proc figures. gcc builds it into libkernel32.so
 * and PeakMemDiet.dll.config maps kernel32.dll to it for mono.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

typedef struct {
    uint32_t cb, PageFaultCount;
    size_t PeakWorkingSetSize, WorkingSetSize, QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage;
    size_t QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage, PagefileUsage, PeakPagefileUsage, PrivateUsage;
} PROCESS_MEMORY_COUNTERS_EX;

typedef struct {
    void *BaseAddress, *AllocationBase;
    uint32_t AllocationProtect;
    size_t RegionSize;
    uint32_t State, Protect, Type;
} MEMORY_BASIC_INFORMATION;

enum { MEM_COMMIT = 0x1000, MEM_RESERVE = 0x2000, MEM_FREE = 0x10000, MEM_PRIVATE = 0x20000, MEM_MAPPED = 0x40000, MEM_IMAGE = 0x1000000 };

/* The user part of the address space, as Windows gives it to a 64-bit process. */
static const uint64_t USER_TOP = sizeof(void *) == 8 ? 0x7FFFFFFF0000ULL : 0x7FFE0000ULL;

/* A "Key:   123 kB" line of a /proc file, in bytes; 0 when it is not there. */
static uint64_t proc_field(const char *file, const char *key)
{
    char line[256];
    uint64_t value = 0;
    size_t n = strlen(key);
    FILE *f = fopen(file, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (!strncmp(line, key, n) && line[n] == ':') { value = strtoull(line + n + 1, NULL, 10) * 1024; break; }
    fclose(f);
    return value;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    uint64_t total = proc_field("/proc/meminfo", "MemTotal"), avail = proc_field("/proc/meminfo", "MemAvailable");
    if (!m || m->dwLength != sizeof *m || total == 0) return 0;
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->dwMemoryLoad = (uint32_t)(100 - avail * 100 / total);
    m->ullTotalPageFile = total + proc_field("/proc/meminfo", "SwapTotal");
    m->ullAvailPageFile = avail + proc_field("/proc/meminfo", "SwapFree");
    m->ullTotalVirtual = USER_TOP;
    m->ullAvailVirtual = USER_TOP - proc_field("/proc/self/status", "VmSize");
    m->ullAvailExtendedVirtual = 0;
    return 1;
}

void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

/* Working set from the resident size, private usage from the anonymous resident and swapped pages. */
int K32GetProcessMemoryInfo(void *process, PROCESS_MEMORY_COUNTERS_EX *c, uint32_t size)
{
    if (process != GetCurrentProcess() || !c || size < sizeof *c) return 0;
    uint64_t priv = proc_field("/proc/self/status", "RssAnon") + proc_field("/proc/self/status", "VmSwap");
    memset(c, 0, sizeof *c);
    c->cb = size;
    c->WorkingSetSize = proc_field("/proc/self/status", "VmRSS");
    c->PeakWorkingSetSize = proc_field("/proc/self/status", "VmHWM");
    c->PagefileUsage = c->PeakPagefileUsage = c->PrivateUsage = priv;
    return 1;
}

typedef struct { uint64_t start, end; uint32_t state, protect, type; } Region;
static Region *regions;
static size_t count, capacity;
static uint64_t last_query;

/* Reads /proc/self/maps into regions: files are images (shared objects and the program) or
 * mapped files, the rest private; a mapping with no access is only reserved. */
static void read_maps(void)
{
    char line[4096], exe[4096] = "", perms[8], path[4096];
    unsigned long long start, end;
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1);
    FILE *f = fopen("/proc/self/maps", "r");
    if (n > 0) exe[n] = 0;
    count = 0;
    if (!f) return;
    while (fgets(line, sizeof line, f))
    {
        path[0] = 0;
        if (sscanf(line, "%llx-%llx %7s %*s %*s %*s %4095[^\n]", &start, &end, perms, path) < 3 || start >= USER_TOP) continue;
        if (count == capacity && !(regions = realloc(regions, (capacity = capacity * 2 + 64) * sizeof *regions))) { count = capacity = 0; break; }
        Region *r = &regions[count++];
        int rd = perms[0] == 'r', wr = perms[1] == 'w', ex = perms[2] == 'x';
        r->start = start;
        r->end = end;
        r->protect = ex ? (wr ? 0x40 : rd ? 0x20 : 0x10) : wr ? 0x04 : rd ? 0x02 : 0x01;
        r->state = rd || wr || ex ? MEM_COMMIT : MEM_RESERVE;
        r->type = path[0] != '/' ? (strcmp(path, "[vdso]") ? MEM_PRIVATE : MEM_IMAGE)
            : strstr(path, ".so") || !strcmp(path, exe) ? MEM_IMAGE : MEM_MAPPED;
    }
    fclose(f);
}

/* The region at address, or the free gap up to the next one; 0 past the last region. The maps
 * are read again whenever a walk starts over (an address not above the last one asked for). */
size_t VirtualQuery(const void *address, MEMORY_BASIC_INFORMATION *info, size_t length)
{
    uint64_t a = (uintptr_t)address & ~(uint64_t)0xFFF;
    if (!info || length < sizeof *info) return 0;
    if (count == 0 || a <= last_query) read_maps();
    last_query = a;
    for (size_t i = 0; i < count; i++)
    {
        if (regions[i].end <= a) continue;
        memset(info, 0, sizeof *info);
        info->BaseAddress = (void *)(uintptr_t)a;
        if (regions[i].start > a)
        {
            info->RegionSize = regions[i].start - a;
            info->State = MEM_FREE;
            info->Protect = 0x01;
            return sizeof *info;
        }
        info->AllocationBase = (void *)(uintptr_t)regions[i].start;
        info->AllocationProtect = info->Protect = regions[i].protect;
        info->RegionSize = regions[i].end - a;
        info->State = regions[i].state;
        info->Type = regions[i].type;
        return sizeof *info;
    }
    return 0;
}
