/* Stand-in for the Windows API calls ZalteVia makes (kernel32, user32, ntdll), built with gcc off
   Windows and mapped for ZalteVia.exe by the Mono dllmap in ZalteVia.exe.config. */
#include <stdint.h>
#include <stdio.h>
#include <time.h>

/* The runtime folder needs no native search path here: the stand-in loads no native code. */
int SetDllDirectoryW(const uint16_t *path) { (void)path; return 1; }

/* Installed memory in kilobytes, read from MemTotal of /proc/meminfo. */
int GetPhysicallyInstalledSystemMemory(int64_t *kilobytes)
{
    char line[256];
    long long kb = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "MemTotal: %lld kB", &kb) == 1) break;
    fclose(f);
    *kilobytes = kb;
    return kb > 0;
}

/* Milliseconds since boot, suspended time included. */
uint64_t GetTickCount64(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_BOOTTIME, &ts);
    return (uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u;
}

/* There is no native window to drag: capture and the caption message do nothing. */
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}

/* Timer resolution in 100 ns units: the requested one while set, the default 15.625 ms after. */
#define DEFAULT_RESOLUTION 156250u
static uint32_t resolution = DEFAULT_RESOLUTION;

int32_t NtSetTimerResolution(uint32_t desired, uint8_t set, uint32_t *current)
{
    resolution = set ? desired : DEFAULT_RESOLUTION;
    *current = resolution;
    return 0;
}
