/*
 * Stand-in for the Windows RAS dialer (rasapi32.dll), for running VPN Desk off Windows. It is no
 * part of the program: stubs/start and .ci/run build it into librasapi32.so, which Mono loads for
 * rasapi32.dll through LD_LIBRARY_PATH. It exports the functions that Ras.cs imports, with the
 * Windows (x64, Unicode) structure layouts. Everything lives in the folder named by
 * VPNDESK_STUB_STATE, shared with the other stand-ins:
 *   accounts       "entry<TAB>user<TAB>password" lines: the only credentials a dial accepts
 *   credentials    "phonebook<TAB>entry<TAB>user<TAB>password" lines saved by RasSetCredentials
 *   ras/<handle>   one connected entry: "entry<TAB>all users<TAB>address<TAB>start ms<TAB>interface"
 * The byte counters of a connection grow with its age and start just below 2^32, so they wrap.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

typedef uint16_t wchar;
typedef uint32_t DWORD;

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

typedef struct {
    DWORD dwSize; void *hrasconn; wchar szEntryName[257]; wchar szDeviceType[17];
    wchar szDeviceName[129]; wchar szPhonebook[260]; DWORD dwSubEntry; GUID guidEntry;
    DWORD dwFlags; DWORD luidLow, luidHigh; GUID guidCorrelationId;
} RASCONNW;

typedef struct {
    DWORD dwSize; wchar szEntryName[257]; wchar szPhoneNumber[129]; wchar szCallbackNumber[129];
    wchar szUserName[257]; wchar szPassword[257]; wchar szDomain[16]; DWORD dwSubEntry;
    uintptr_t dwCallbackId; DWORD dwIfIndex; wchar *szEncPassword;
} RASDIALPARAMSW;

typedef struct {
    DWORD dwSize, dwMask; wchar szUserName[257]; wchar szPassword[257]; wchar szDomain[16];
} RASCREDENTIALSW;

typedef struct {
    DWORD dwSize, dwError; wchar szIpAddress[16]; wchar szServerIpAddress[16]; DWORD dwOptions, dwServerOptions;
} RASPPPIPW;

typedef struct {
    DWORD dwSize, dwBytesXmited, dwBytesRcved, dwFramesXmited, dwFramesRcved, dwCrcErr, dwTimeoutErr,
        dwAlignmentErr, dwHardwareOverrunErr, dwFramingErr, dwBufferOverrunErr, dwCompressionRatioIn,
        dwCompressionRatioOut, dwBps, dwConnectDuration;
} RAS_STATS;

enum { INVALID_HANDLE = 6, INVALID_PARAMETER = 87, BUFFER_TOO_SMALL = 603, INVALID_SIZE = 632,
       ENTRY_NOT_FOUND = 623, AUTHENTICATION_FAILURE = 691, CONNECTION_LIMIT = 668 };

typedef struct { char entry[1024]; int allUsers; char address[32]; long long start; int index; } Connection;

static void narrow(const wchar *from, char *to, size_t size) {
    size_t n = 0;
    for (; from && *from && n + 4 < size; from++) {
        uint32_t c = *from;
        if (c >= 0xd800 && c < 0xdc00 && from[1] >= 0xdc00 && from[1] < 0xe000) c = 0x10000 + ((c - 0xd800) << 10) + (*++from - 0xdc00);
        if (c < 0x80) to[n++] = (char)c;
        else if (c < 0x800) { to[n++] = 0xc0 | c >> 6; to[n++] = 0x80 | (c & 0x3f); }
        else if (c < 0x10000) { to[n++] = 0xe0 | c >> 12; to[n++] = 0x80 | (c >> 6 & 0x3f); to[n++] = 0x80 | (c & 0x3f); }
        else { to[n++] = 0xf0 | c >> 18; to[n++] = 0x80 | (c >> 12 & 0x3f); to[n++] = 0x80 | (c >> 6 & 0x3f); to[n++] = 0x80 | (c & 0x3f); }
    }
    to[n] = 0;
}

static void widen(const char *from, wchar *to, size_t size) {
    const unsigned char *s = (const unsigned char *)from;
    size_t n = 0;
    while (*s && n + 2 < size) {
        uint32_t c = *s++;
        if (c >= 0xf0) { c = (c & 7) << 18 | (s[0] & 0x3f) << 12 | (s[1] & 0x3f) << 6 | (s[2] & 0x3f); s += 3; }
        else if (c >= 0xe0) { c = (c & 15) << 12 | (s[0] & 0x3f) << 6 | (s[1] & 0x3f); s += 2; }
        else if (c >= 0xc0) { c = (c & 31) << 6 | (s[0] & 0x3f); s += 1; }
        if (c >= 0x10000) { to[n++] = 0xd800 + ((c - 0x10000) >> 10); to[n++] = 0xdc00 + (c & 0x3ff); }
        else to[n++] = (wchar)c;
    }
    to[n] = 0;
}

static const char *state(const char *name, char *path) {
    const char *root = getenv("VPNDESK_STUB_STATE");
    snprintf(path, 4096, "%s/%s", root ? root : ".", name);
    return path;
}

static long long now_ms(void) {
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    return (long long)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

/* Splits a tab-separated line in place; returns the number of fields. */
static int fields(char *line, char **out, int max) {
    int n = 0;
    line[strcspn(line, "\r\n")] = 0;
    for (char *p = line; n < max; ) {
        out[n++] = p;
        p = strchr(p, '\t');
        if (!p) break;
        *p++ = 0;
    }
    return n;
}

static int load(int handle, Connection *c) {
    char path[4096], name[32], line[2048], *f[5];
    snprintf(name, sizeof name, "ras/%d", handle);
    FILE *file = fopen(state(name, path), "r");
    if (!file) return 0;
    int ok = fgets(line, sizeof line, file) && fields(line, f, 5) == 5;
    fclose(file);
    if (!ok) return 0;
    snprintf(c->entry, sizeof c->entry, "%s", f[0]);
    c->allUsers = atoi(f[1]);
    snprintf(c->address, sizeof c->address, "%s", f[2]);
    c->start = atoll(f[3]);
    c->index = atoi(f[4]);
    return 1;
}

/* A phonebook outside the per-user configuration folder is the all-users one. */
static int all_users(const char *phonebook) {
    const char *home = getenv("XDG_CONFIG_HOME");
    return !(home && strncmp(phonebook, home, strlen(home)) == 0);
}

DWORD RasDialW(void *extensions, const wchar *phonebook, RASDIALPARAMSW *params, DWORD notifierType, void *notifier, void **connection) {
    char book[4096], entry[1024], user[1024], password[1024], path[4096], line[4096], *f[3];
    (void)extensions; (void)notifierType; (void)notifier;
    if (!params || !connection) return INVALID_PARAMETER;
    if (params->dwSize != sizeof(RASDIALPARAMSW)) return INVALID_SIZE;
    *connection = NULL;
    narrow(phonebook, book, sizeof book);
    narrow(params->szEntryName, entry, sizeof entry);
    narrow(params->szUserName, user, sizeof user);
    narrow(params->szPassword, password, sizeof password);
    FILE *accounts = fopen(state("accounts", path), "r");
    int known = 0, accepted = 0;
    while (accounts && fgets(line, sizeof line, accounts))
        if (fields(line, f, 3) == 3 && strcasecmp(f[0], entry) == 0) {
            known = 1;
            accepted |= strcmp(f[1], user) == 0 && strcmp(f[2], password) == 0;
        }
    if (accounts) fclose(accounts);
    if (!known) return ENTRY_NOT_FOUND;
    if (!accepted) return AUTHENTICATION_FAILURE;
    mkdir(state("ras", path), 0755);
    Connection existing;
    int handle = 1;
    while (load(handle, &existing)) handle++;
    if (handle > 200) return CONNECTION_LIMIT;
    char name[32];
    snprintf(name, sizeof name, "ras/%d", handle);
    FILE *file = fopen(state(name, path), "w");
    if (!file) return INVALID_PARAMETER;
    fprintf(file, "%s\t%d\t10.201.%d.2\t%lld\t%d\n", entry, all_users(book), handle, now_ms(), 100 + handle);
    fclose(file);
    *connection = (void *)(uintptr_t)handle;
    return 0;
}

DWORD RasHangUpW(void *connection) {
    char path[4096], name[32];
    snprintf(name, sizeof name, "ras/%d", (int)(uintptr_t)connection);
    return remove(state(name, path)) == 0 ? 0 : INVALID_HANDLE;
}

DWORD RasEnumConnectionsW(RASCONNW *connections, DWORD *size, DWORD *count) {
    if (!size || !count || (connections && connections->dwSize != sizeof(RASCONNW))) return INVALID_SIZE;
    Connection c;
    DWORD found = 0;
    for (int handle = 1; handle <= 200; handle++) if (load(handle, &c)) found++;
    if (*size < found * sizeof(RASCONNW) || (found && !connections)) {
        *size = found * sizeof(RASCONNW);
        *count = found;
        return BUFFER_TOO_SMALL;
    }
    DWORD n = 0;
    for (int handle = 1; handle <= 200 && n < found; handle++) {
        if (!load(handle, &c)) continue;
        RASCONNW *out = &connections[n++];
        memset(out, 0, sizeof *out);
        out->dwSize = sizeof *out;
        out->hrasconn = (void *)(uintptr_t)handle;
        widen(c.entry, out->szEntryName, 257);
        widen("vpn", out->szDeviceType, 17);
        widen("WAN Miniport (stand-in)", out->szDeviceName, 129);
        out->dwFlags = c.allUsers ? 1 : 0;
    }
    *count = n;
    return 0;
}

DWORD RasGetProjectionInfoW(void *connection, DWORD projection, RASPPPIPW *info, DWORD *size) {
    Connection c;
    if (!load((int)(uintptr_t)connection, &c)) return INVALID_HANDLE;
    if (projection != 0x8021 || !info || !size) return INVALID_PARAMETER;
    if (*size < sizeof *info || info->dwSize != sizeof *info) return INVALID_SIZE;
    char server[32];
    snprintf(server, sizeof server, "10.201.%d.1", (int)(uintptr_t)connection);
    info->dwError = 0;
    widen(c.address, info->szIpAddress, 16);
    widen(server, info->szServerIpAddress, 16);
    return 0;
}

DWORD RasGetCredentialsW(const wchar *phonebook, const wchar *entry, RASCREDENTIALSW *credentials) {
    char book[4096], name[1024], path[4096], line[4096], *f[4];
    if (!credentials || credentials->dwSize != sizeof *credentials) return INVALID_SIZE;
    narrow(phonebook, book, sizeof book);
    narrow(entry, name, sizeof name);
    /* On input the mask names the members asked for; on output, those that were filled. */
    DWORD wanted = credentials->dwMask & 3;
    credentials->dwMask = 0;
    FILE *file = fopen(state("credentials", path), "r");
    while (file && fgets(line, sizeof line, file))
        if (fields(line, f, 4) == 4 && strcmp(f[0], book) == 0 && strcasecmp(f[1], name) == 0) {
            if (wanted & 1) widen(f[2], credentials->szUserName, 257);
            if (wanted & 2) widen(f[3], credentials->szPassword, 257);
            credentials->szDomain[0] = 0;
            credentials->dwMask = wanted;
        }
    if (file) fclose(file);
    return 0;
}

/* Rewrites the credentials file without the entry's line, then appends the new one. */
DWORD RasSetCredentialsW(const wchar *phonebook, const wchar *entry, RASCREDENTIALSW *credentials, int clear) {
    char book[4096], name[1024], user[1024], password[1024], path[4096], temporary[4200], line[4096], copy[4096], *f[4];
    if (!credentials || credentials->dwSize != sizeof *credentials) return INVALID_SIZE;
    narrow(phonebook, book, sizeof book);
    narrow(entry, name, sizeof name);
    narrow(credentials->szUserName, user, sizeof user);
    narrow(credentials->szPassword, password, sizeof password);
    state("credentials", path);
    snprintf(temporary, sizeof temporary, "%s.new", path);
    FILE *in = fopen(path, "r"), *out = fopen(temporary, "w");
    if (!out) return INVALID_PARAMETER;
    while (in && fgets(line, sizeof line, in)) {
        strcpy(copy, line);
        if (!(fields(line, f, 4) == 4 && strcmp(f[0], book) == 0 && strcasecmp(f[1], name) == 0)) fputs(copy, out);
    }
    if (!clear) fprintf(out, "%s\t%s\t%s\t%s\n", book, name, user, password);
    if (in) fclose(in);
    fclose(out);
    return rename(temporary, path) == 0 ? 0 : INVALID_PARAMETER;
}

DWORD RasGetConnectionStatistics(void *connection, RAS_STATS *statistics) {
    Connection c;
    if (!load((int)(uintptr_t)connection, &c)) return INVALID_HANDLE;
    if (!statistics || statistics->dwSize != sizeof *statistics) return INVALID_SIZE;
    long long age = now_ms() - c.start;
    memset(&statistics->dwBytesXmited, 0, sizeof *statistics - sizeof(DWORD));
    statistics->dwBytesRcved = (DWORD)(4294000000u + (uint64_t)age * 150);
    statistics->dwBytesXmited = (DWORD)(4294900000u + (uint64_t)age * 40);
    statistics->dwConnectDuration = (DWORD)age;
    statistics->dwBps = 100000000;
    return 0;
}
