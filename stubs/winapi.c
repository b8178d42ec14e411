/*
 * Stand-in for the Windows DLLs that CoreShield calls (user32, kernel32, ntdll, shell32, shlwapi,
 * wintrust, iphlpapi), for running the program under Mono on Linux. CoreShield.exe.config maps
 * each of those DLLs to this library with a Mono <dllmap>. It is not part of the Windows program.
 *
 * Process calls and the connection tables work on Linux's /proc and signals (a "handle" is the
 * pid), and the recycle bin is the user's trash; the rest answer as a Windows PC without that
 * feature would: no cue banner, no signature and no packaged app strings.
 */
#define _XOPEN_SOURCE 700
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <signal.h>
#include <unistd.h>
#include <dirent.h>
#include <ftw.h>
#include <sys/stat.h>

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

/* shell32: the recycle bin is the user's freedesktop trash ($XDG_DATA_HOME/Trash, else
 * ~/.local/share/Trash): its files/ hold the deleted items and info/ their .trashinfo records. */
static void trash_dir(char *out, size_t n, const char *sub)
{
    const char *x = getenv("XDG_DATA_HOME"), *h = getenv("HOME");
    if (x && *x) snprintf(out, n, "%s/Trash/%s", x, sub);
    else snprintf(out, n, "%s/.local/share/Trash/%s", h ? h : "", sub);
}

static int64_t trash_size;
static int trash_add(const char *path, const struct stat *st, int type, struct FTW *f)
{
    if (type == FTW_F || type == FTW_SL) trash_size += st->st_size;
    return 0;
}

static int trash_remove(const char *path, const struct stat *st, int type, struct FTW *f)
{
    if (f->level > 0) remove(path);
    return 0;
}

/* SHQUERYRBINFO: cbSize, then the total size and the item count, 64-bit each, at the offset that
 * cbSize tells (24 bytes when they are 8-aligned, 20 when packed after a 4-byte cbSize). */
int SHQueryRecycleBin(const wchar16 *root, void *info)
{
    char dir[4096];
    int64_t items = 0;
    trash_dir(dir, sizeof dir, "files");
    DIR *d = opendir(dir);
    if (d) {
        struct dirent *e;
        while ((e = readdir(d)) != NULL)
            if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..")) items++;
        closedir(d);
    }
    trash_size = 0;
    nftw(dir, trash_add, 16, FTW_PHYS);
    char *p = (char *)info + (*(uint32_t *)info == 20 ? 4 : 8);
    memcpy(p, &trash_size, 8);
    memcpy(p + 8, &items, 8);
    return 0;
}

int SHEmptyRecycleBin(intptr_t hwnd, const wchar16 *root, int flags)
{
    char dir[4096];
    trash_dir(dir, sizeof dir, "files");
    nftw(dir, trash_remove, 16, FTW_DEPTH | FTW_PHYS);
    trash_dir(dir, sizeof dir, "info");
    nftw(dir, trash_remove, 16, FTW_DEPTH | FTW_PHYS);
    return 0;
}

void SHChangeNotify(int event, int flags, void *a, void *b) { }

/* shlwapi: no packaged apps, so no indirect strings (E_FAIL). */
int SHLoadIndirectString(const wchar16 *source, wchar16 *out, int size, void *reserved) { return (int)0x80004005; }

/* wintrust: TRUST_E_NOSIGNATURE, the file carries no Authenticode signature. */
int WinVerifyTrust(intptr_t hwnd, void *action, void *data) { return (int)0x800B0100; }

/* iphlpapi: the owner-pid connection tables, read from Linux's /proc/net/{tcp,tcp6,udp,udp6}.
 * Each table is its row count followed by the rows; addresses are in network byte order and a port
 * is in network byte order in the first two bytes of its 4-byte field. The owner is the process
 * that holds a "socket:[inode]" link in /proc/<pid>/fd, or pid 0 when none is found. */
typedef struct { uint8_t local[16], remote[16]; int lport, rport, state; unsigned long inode; int pid; } Conn;

/* Linux's TCP states (1 ESTABLISHED ... 11 CLOSING) as Windows' MIB_TCP_STATE numbers. */
static const int tcp_state[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

/* /proc/net prints an address as 32-bit words in hex, each the network-order bytes read as a
 * native integer, so storing each word back natively gives the bytes in network order. */
static void hex_addr(const char *hex, uint8_t *out, int words)
{
    for (int i = 0; i < words; i++) {
        char w[9];
        memcpy(w, hex + 8 * i, 8);
        w[8] = 0;
        uint32_t v = (uint32_t)strtoul(w, NULL, 16);
        memcpy(out + 4 * i, &v, 4);
    }
}

static int read_conns(int tcp, int v6, Conn **out)
{
    char path[64], line[512], la[40], ra[40];
    unsigned lp, rp, st;
    unsigned long inode;
    int n = 0, cap = 64;
    Conn *c = malloc(cap * sizeof *c);
    snprintf(path, sizeof path, "/proc/net/%s%s", tcp ? "tcp" : "udp", v6 ? "6" : "");
    FILE *f = fopen(path, "r");
    if (f) {
        fgets(line, sizeof line, f);
        while (fgets(line, sizeof line, f)) {
            if (sscanf(line, " %*d: %39[0-9A-Fa-f]:%x %39[0-9A-Fa-f]:%x %x %*s %*s %*s %*s %*s %lu",
                       la, &lp, ra, &rp, &st, &inode) != 6) continue;
            if (n == cap) c = realloc(c, (cap *= 2) * sizeof *c);
            memset(&c[n], 0, sizeof c[n]);
            hex_addr(la, c[n].local, v6 ? 4 : 1);
            hex_addr(ra, c[n].remote, v6 ? 4 : 1);
            c[n].lport = lp;
            c[n].rport = rp;
            c[n].state = st < 12 ? tcp_state[st] : 0;
            c[n].inode = inode;
            n++;
        }
        fclose(f);
    }
    DIR *procs = opendir("/proc");
    struct dirent *p;
    while (n > 0 && procs && (p = readdir(procs)) != NULL) {
        int pid = atoi(p->d_name);
        if (pid <= 0) continue;
        char fdp[64];
        snprintf(fdp, sizeof fdp, "/proc/%d/fd", pid);
        DIR *fds = opendir(fdp);
        struct dirent *fd;
        while (fds && (fd = readdir(fds)) != NULL) {
            char lnk[320], target[64];
            snprintf(lnk, sizeof lnk, "%s/%s", fdp, fd->d_name);
            ssize_t k = readlink(lnk, target, sizeof target - 1);
            if (k <= 0) continue;
            target[k] = 0;
            if (sscanf(target, "socket:[%lu]", &inode) != 1) continue;
            for (int i = 0; i < n; i++)
                if (c[i].inode == inode && c[i].pid == 0) c[i].pid = pid;
        }
        if (fds) closedir(fds);
    }
    if (procs) closedir(procs);
    *out = c;
    return n;
}

static void put_port(uint8_t *at, int port) { at[0] = (uint8_t)(port >> 8); at[1] = (uint8_t)port; }

static int conn_table(void *table, int *size, int af, int tcp)
{
    int v6 = af == 23, row = tcp ? (v6 ? 56 : 24) : (v6 ? 28 : 12);
    Conn *c;
    int n = read_conns(tcp, v6, &c);
    int need = 4 + n * row;
    if (table == NULL || *size < need) { *size = need; free(c); return 122; }   /* ERROR_INSUFFICIENT_BUFFER */
    uint8_t *t = table;
    memset(t, 0, need);
    memcpy(t, &n, 4);
    for (int i = 0; i < n; i++) {
        uint8_t *r = t + 4 + i * row;
        if (!v6 && tcp) {
            memcpy(r, &c[i].state, 4);
            memcpy(r + 4, c[i].local, 4); put_port(r + 8, c[i].lport);
            memcpy(r + 12, c[i].remote, 4); put_port(r + 16, c[i].rport);
            memcpy(r + 20, &c[i].pid, 4);
        } else if (!v6) {
            memcpy(r, c[i].local, 4); put_port(r + 4, c[i].lport);
            memcpy(r + 8, &c[i].pid, 4);
        } else if (tcp) {
            memcpy(r, c[i].local, 16); put_port(r + 20, c[i].lport);
            memcpy(r + 24, c[i].remote, 16); put_port(r + 44, c[i].rport);
            memcpy(r + 48, &c[i].state, 4);
            memcpy(r + 52, &c[i].pid, 4);
        } else {
            memcpy(r, c[i].local, 16); put_port(r + 20, c[i].lport);
            memcpy(r + 24, &c[i].pid, 4);
        }
    }
    free(c);
    return 0;
}

int GetExtendedTcpTable(void *table, int *size, int sort, int af, int cls, int reserved)
{
    return conn_table(table, size, af, 1);
}

int GetExtendedUdpTable(void *table, int *size, int sort, int af, int cls, int reserved)
{
    return conn_table(table, size, af, 0);
}
