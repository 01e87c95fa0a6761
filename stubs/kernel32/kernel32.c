/*
 * STAND-IN: the one kernel32 call the launcher makes (GlobalMemoryStatusEx, for the report's RAM
 * figure), for running under Mono on Linux where kernel32.dll does not exist. It fills the
 * MEMORYSTATUSEX fields from sysconf. Built as libkernel32.so beside QaLauncher.exe.
 */
#include <stdint.h>
#include <unistd.h>

typedef struct {
    uint32_t Length, MemoryLoad;
    uint64_t TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
} MemoryStatusEx;

int GlobalMemoryStatusEx(MemoryStatusEx *status)
{
    if (status == 0 || status->Length != sizeof(MemoryStatusEx)) return 0;
    uint64_t page = (uint64_t)sysconf(_SC_PAGESIZE);
    status->TotalPhys = page * (uint64_t)sysconf(_SC_PHYS_PAGES);
    status->AvailPhys = page * (uint64_t)sysconf(_SC_AVPHYS_PAGES);
    status->MemoryLoad = status->TotalPhys ? (uint32_t)(100 - status->AvailPhys * 100 / status->TotalPhys) : 0;
    status->TotalPageFile = status->TotalVirtual = status->TotalPhys;
    status->AvailPageFile = status->AvailVirtual = status->AvailPhys;
    status->AvailExtendedVirtual = 0;
    return 1;
}
