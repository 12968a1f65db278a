/* Stand-in for Windows' kernel32.dll: only GlobalMemoryStatusEx, which the plug-in calls to read free memory
   (VisibilityMemoryProbe). It fills the struct from this machine's /proc/meminfo. Built by gcc as kernel32.dll.so
   with the engine stand-in (stubs/UnityEngine/UnityEngine.csproj), beside the plug-in, where .NET looks for kernel32.dll. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct
{
    uint32_t Length, MemoryLoad;
    uint64_t TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
} MemoryStatus;

int GlobalMemoryStatusEx(MemoryStatus *status)
{
    FILE *file = fopen("/proc/meminfo", "r");
    if (!file) return 0;
    uint64_t total = 0, available = 0, swapTotal = 0, swapFree = 0, kib;
    char name[64];
    while (fscanf(file, "%63s %lu kB", name, &kib) == 2)
    {
        if (!strcmp(name, "MemTotal:")) total = kib * 1024;
        else if (!strcmp(name, "MemAvailable:")) available = kib * 1024;
        else if (!strcmp(name, "SwapTotal:")) swapTotal = kib * 1024;
        else if (!strcmp(name, "SwapFree:")) swapFree = kib * 1024;
    }
    fclose(file);
    if (!total) return 0;
    status->MemoryLoad = (uint32_t)(100 - available * 100 / total);
    status->TotalPhys = total;
    status->AvailPhys = available;
    status->TotalPageFile = total + swapTotal;
    status->AvailPageFile = available + swapFree;
    return 1;
}
