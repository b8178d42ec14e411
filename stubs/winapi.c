/*
 * Stand-in for the Windows DLLs that CoreShield calls (user32, kernel32, ntdll, shell32, shlwapi,
 * wintrust, iphlpapi), for running the program under Mono on Linux. CoreShield.exe.config maps
 * each of those DLLs to this library with a Mono <dllmap>. It is not part of the Windows program.
 *
 * Process calls work on Linux's /proc and signals (a "handle" is the pid); the rest answer as a
 * Windows PC without that feature would: no cue banner, an empty recycle bin, no signature, no
 * packaged app strings and empty connection tables.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <signal.h>
#include <unistd.h>

typedef uint16_t wchar16;

/* user32 */
intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t w, const wchar16 *l) { return 0; }

/* kernel32: the handle is the pid itself, while the process exists. */
intptr_t OpenProcess(int rights, int inherit, int pid)
{
    char p[64];
    snprintf(p, sizeof p, "/proc/%d", pid);
    return pid > 0 && access(p, F_OK) == 0 ? pid : 0;
}

int CloseHandle(intptr_t h) { return 1; }

int QueryFullProcessImageName(intptr_t h, int flags, wchar16 *name, int *size)
{
    char p[64], target[4096];
    snprintf(p, sizeof p, "/proc/%d/exe", (int)h);
    ssize_t n = readlink(p, target, sizeof target - 1);
    if (n <= 0 || n >= *size) return 0;
    for (ssize_t i = 0; i < n; i++) name[i] = (unsigned char)target[i];
    name[n] = 0;
    *size = (int)n;
    return 1;
}

typedef struct { uint64_t read_ops, write_ops, other_ops, read_bytes, write_bytes, other_bytes; } IoCounters;

int GetProcessIoCounters(intptr_t h, IoCounters *c)
{
    char p[64], key[64];
    unsigned long long v;
    snprintf(p, sizeof p, "/proc/%d/io", (int)h);
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    memset(c, 0, sizeof *c);
    while (fscanf(f, "%63[^:]: %llu\n", key, &v) == 2) {
        if (!strcmp(key, "rchar")) c->read_bytes = v;
        else if (!strcmp(key, "wchar")) c->write_bytes = v;
        else if (!strcmp(key, "syscr")) c->read_ops = v;
        else if (!strcmp(key, "syscw")) c->write_ops = v;
    }
    fclose(f);
    return 1;
}

/* ntdll: suspend and resume are SIGSTOP and SIGCONT. */
int NtSuspendProcess(intptr_t h) { return kill((pid_t)h, SIGSTOP) == 0 ? 0 : -1; }
int NtResumeProcess(intptr_t h) { return kill((pid_t)h, SIGCONT) == 0 ? 0 : -1; }

/* shell32: no recycle bin here, so it is empty. */
int SHQueryRecycleBin(const wchar16 *root, void *info) { return 0; }
int SHEmptyRecycleBin(intptr_t hwnd, const wchar16 *root, int flags) { return 0; }
void SHChangeNotify(int event, int flags, void *a, void *b) { }

/* shlwapi: no packaged apps, so no indirect strings (E_FAIL). */
int SHLoadIndirectString(const wchar16 *source, wchar16 *out, int size, void *reserved) { return (int)0x80004005; }

/* wintrust: TRUST_E_NOSIGNATURE, the file carries no Authenticode signature. */
int WinVerifyTrust(intptr_t hwnd, void *action, void *data) { return (int)0x800B0100; }

/* iphlpapi: a table with no rows (the first field of every table is its row count). */
int GetExtendedTcpTable(void *table, int *size, int sort, int af, int cls, int reserved)
{
    if (table == NULL || *size < 4) { *size = 4; return 122; }   /* ERROR_INSUFFICIENT_BUFFER */
    *(uint32_t *)table = 0;
    return 0;
}

int GetExtendedUdpTable(void *table, int *size, int sort, int af, int cls, int reserved)
{
    return GetExtendedTcpTable(table, size, sort, af, cls, reserved);
}
