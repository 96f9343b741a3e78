/*
 * Stand-in for the Win32 functions PureCleaner takes from kernel32.dll, user32.dll and
 * shell32.dll, for running under Mono on a machine that is not Windows. PureCleaner.exe.config
 * sends those DLLs here with <dllmap os="!windows"/>; on Windows nothing changes.
 *   GlobalMemoryStatusEx   physical memory from /proc/meminfo, page file from swap
 *   GetSystemTimes         idle, kernel (idle included, as Windows counts it) and user time
 *                          from /proc/stat, in 100-ns units
 *   SHQueryRecycleBin,     the freedesktop trash ($XDG_DATA_HOME/Trash, else
 *   SHEmptyRecycleBin      $HOME/.local/share/Trash) is this machine's recycle bin
 *   FindWindow, IsIconic, ShowWindow, BringWindowToTop, SetForegroundWindow
 *                          plain stand-ins that find no window
 */
#define _XOPEN_SOURCE 700
#include <dirent.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct {
    uint32_t dwLength;
    uint32_t dwMemoryLoad;
    uint64_t ullTotalPhys;
    uint64_t ullAvailPhys;
    uint64_t ullTotalPageFile;
    uint64_t ullAvailPageFile;
    uint64_t ullTotalVirtual;
    uint64_t ullAvailVirtual;
    uint64_t ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

typedef struct {
    uint32_t dwLowDateTime;
    uint32_t dwHighDateTime;
} FILETIME;

typedef struct {
    int32_t cbSize;
    int64_t i64Size;
    int64_t i64NumItems;
} SHQUERYRBINFO;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *ms)
{
    FILE *f = fopen("/proc/meminfo", "r");
    char key[64];
    unsigned long long kb, total = 0, avail = 0, swapTotal = 0, swapFree = 0;
    if (f == NULL || ms == NULL) { if (f) fclose(f); return 0; }
    while (fscanf(f, "%63s %llu kB\n", key, &kb) == 2) {
        if (strcmp(key, "MemTotal:") == 0) total = kb * 1024;
        else if (strcmp(key, "MemAvailable:") == 0) avail = kb * 1024;
        else if (strcmp(key, "SwapTotal:") == 0) swapTotal = kb * 1024;
        else if (strcmp(key, "SwapFree:") == 0) swapFree = kb * 1024;
    }
    fclose(f);
    if (total == 0) return 0;
    ms->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    ms->ullTotalPhys = total;
    ms->ullAvailPhys = avail;
    /* Windows' page file figures are the commit limit: physical memory plus swap. */
    ms->ullTotalPageFile = total + swapTotal;
    ms->ullAvailPageFile = avail + swapFree;
    ms->ullTotalVirtual = 1ULL << 47;
    ms->ullAvailVirtual = 1ULL << 47;
    ms->ullAvailExtendedVirtual = 0;
    return 1;
}

static void SetFileTime(FILETIME *ft, unsigned long long ticks, long hz)
{
    unsigned long long t = ticks * (10000000ULL / (unsigned long long)hz);
    ft->dwLowDateTime = (uint32_t)t;
    ft->dwHighDateTime = (uint32_t)(t >> 32);
}

int GetSystemTimes(FILETIME *idle, FILETIME *kernel, FILETIME *user)
{
    unsigned long long u = 0, n = 0, s = 0, i = 0, w = 0, irq = 0, sirq = 0, st = 0;
    long hz = sysconf(_SC_CLK_TCK);
    FILE *f = fopen("/proc/stat", "r");
    if (f == NULL) return 0;
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &irq, &sirq, &st);
    fclose(f);
    if (got < 4 || hz <= 0) return 0;
    SetFileTime(idle, i + w, hz);
    SetFileTime(kernel, s + irq + sirq + st + i + w, hz);
    SetFileTime(user, u + n, hz);
    return 1;
}

/* The trash folder, or its files/ or info/ part when sub is given. */
static void TrashPath(char *buf, size_t len, const char *sub)
{
    const char *data = getenv("XDG_DATA_HOME");
    if (data != NULL && data[0] != '\0') snprintf(buf, len, "%s/Trash/%s", data, sub);
    else snprintf(buf, len, "%s/.local/share/Trash/%s", getenv("HOME") ? getenv("HOME") : "", sub);
}

static int64_t treeSize;

static int AddSize(const char *path, const struct stat *sb, int type, struct FTW *ftw)
{
    (void)path; (void)ftw;
    if (type == FTW_F) treeSize += sb->st_size;
    return 0;
}

static int failures;

static int RemoveEntry(const char *path, const struct stat *sb, int type, struct FTW *ftw)
{
    (void)sb; (void)type;
    /* Level 0 is files/ or info/ itself, which stays. */
    if (ftw->level > 0 && remove(path) != 0) failures++;
    return 0;
}

int SHQueryRecycleBin(const char *root, SHQUERYRBINFO *info)
{
    char dir[4096], entry[8192];
    (void)root;
    info->i64Size = 0;
    info->i64NumItems = 0;
    TrashPath(dir, sizeof dir, "files");
    DIR *d = opendir(dir);
    if (d == NULL) return 0; /* no trash yet: an empty bin */
    struct dirent *e;
    while ((e = readdir(d)) != NULL) {
        if (strcmp(e->d_name, ".") == 0 || strcmp(e->d_name, "..") == 0) continue;
        snprintf(entry, sizeof entry, "%s/%s", dir, e->d_name);
        treeSize = 0;
        nftw(entry, AddSize, 16, FTW_PHYS);
        info->i64Size += treeSize;
        info->i64NumItems++;
    }
    closedir(d);
    return 0;
}

int SHEmptyRecycleBin(void *hwnd, const void *root, unsigned int flags)
{
    char dir[4096];
    (void)hwnd; (void)root; (void)flags;
    failures = 0;
    TrashPath(dir, sizeof dir, "files");
    nftw(dir, RemoveEntry, 16, FTW_DEPTH | FTW_PHYS);
    TrashPath(dir, sizeof dir, "info");
    nftw(dir, RemoveEntry, 16, FTW_DEPTH | FTW_PHYS);
    return failures == 0 ? 0 : (int)0x80004005; /* E_FAIL */
}

void *FindWindow(const void *className, const void *windowName) { (void)className; (void)windowName; return NULL; }
int IsIconic(void *hWnd) { (void)hWnd; return 0; }
int ShowWindow(void *hWnd, int nCmdShow) { (void)hWnd; (void)nCmdShow; return 0; }
int BringWindowToTop(void *hWnd) { (void)hWnd; return 0; }
int SetForegroundWindow(void *hWnd) { (void)hWnd; return 0; }
