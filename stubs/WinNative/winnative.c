/* Stand-in for the Windows DLLs the plug-ins P/Invoke (kernel32, Wtsapi32, user32), built with gcc
 * into libwinnative.so and mapped with a Mono <dllmap> in the calling assembly's .dll.config:
 *   kernel32: GetTickCount64, WTSGetActiveConsoleSessionId, LoadLibraryExW/LoadLibraryEx,
 *             GetProcAddress, FreeLibrary (over dlopen, dlsym, dlclose)
 *   Wtsapi32: WTSQuerySessionInformationW (WTSSessionInfoEx), WTSFreeMemory
 *   user32:   SetProcessDpiAwarenessContext
 * WINNATIVE_SESSION_LOCKED=1 in the environment reports the console session locked. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

#define ERROR_INVALID_PARAMETER 87
#define ERROR_ACCESS_DENIED 5
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127

/* Milliseconds since the system started, sleep included (as Windows counts). */
uint64_t GetTickCount64(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_BOOTTIME, &ts);
    return (uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u;
}

/* The session of the calling process stands for the console session. */
DWORD WTSGetActiveConsoleSessionId(void)
{
    pid_t sid = getsid(0);
    return sid < 0 ? 0xFFFFFFFFu : (DWORD)sid;
}

/* WTSINFOEXW with its level-1 data, laid out as the Windows headers declare it. */
typedef struct {
    DWORD SessionId;
    int32_t SessionState;          /* WTS_CONNECTSTATE_CLASS */
    int32_t SessionFlags;          /* WTS_SESSIONSTATE_LOCK 0, _UNLOCK 1 */
    WCHAR WinStationName[33];
    WCHAR UserName[21];
    WCHAR DomainName[18];
    int64_t LogonTime, ConnectTime, DisconnectTime, LastInputTime, CurrentTime;
    DWORD IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames;
    DWORD IncomingCompressedBytes, OutgoingCompressedBytes;
} WTSINFOEX_LEVEL1_W;

typedef struct {
    DWORD Level;
    DWORD Reserved;
    union { WTSINFOEX_LEVEL1_W WTSInfoExLevel1; } Data;
} WTSINFOEXW;

#define WTSSessionInfoEx 25
#define WTSActive 0

static void to_wide(WCHAR *dest, size_t size, const char *text)
{
    size_t i = 0;
    for (; text && text[i] && i + 1 < size; i++) dest[i] = (unsigned char)text[i];
    dest[i] = 0;
}

/* 100-ns intervals since 1601-01-01, as FILETIME counts. */
static int64_t filetime_now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return ((int64_t)ts.tv_sec + 11644473600LL) * 10000000LL + ts.tv_nsec / 100;
}

BOOL WTSQuerySessionInformationW(void *server, DWORD sessionId, int32_t infoClass, void **buffer, DWORD *bytesReturned)
{
    if (infoClass != WTSSessionInfoEx || buffer == NULL || bytesReturned == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    WTSINFOEXW *info = calloc(1, sizeof(WTSINFOEXW));
    if (info == NULL) {
        errno = ENOMEM;
        return 0;
    }
    const char *locked = getenv("WINNATIVE_SESSION_LOCKED");
    struct passwd *user = getpwuid(getuid());
    char host[64] = "";
    gethostname(host, sizeof host - 1);

    info->Level = 1;
    info->Data.WTSInfoExLevel1.SessionId = sessionId;
    info->Data.WTSInfoExLevel1.SessionState = WTSActive;
    info->Data.WTSInfoExLevel1.SessionFlags = (locked && strcmp(locked, "1") == 0) ? 0 : 1;
    to_wide(info->Data.WTSInfoExLevel1.WinStationName, 33, "Console");
    to_wide(info->Data.WTSInfoExLevel1.UserName, 21, user ? user->pw_name : "");
    to_wide(info->Data.WTSInfoExLevel1.DomainName, 18, host);
    info->Data.WTSInfoExLevel1.CurrentTime = filetime_now();
    info->Data.WTSInfoExLevel1.LogonTime = info->Data.WTSInfoExLevel1.CurrentTime
        - (int64_t)GetTickCount64() * 10000LL;
    info->Data.WTSInfoExLevel1.ConnectTime = info->Data.WTSInfoExLevel1.LogonTime;
    *buffer = info;
    *bytesReturned = sizeof(WTSINFOEXW);
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

/* UTF-16 file name (CharSet.Unicode) to UTF-8 for dlopen. */
static char *utf16_to_utf8(const WCHAR *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    if (out == NULL) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* The search flags have no meaning here: the name is handed to dlopen as it is. */
void *LoadLibraryExW(const WCHAR *fileName, void *file, DWORD flags)
{
    if (fileName == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    char *name = utf16_to_utf8(fileName);
    void *module = name ? dlopen(name, RTLD_NOW | RTLD_LOCAL) : NULL;
    free(name);
    if (module == NULL) errno = ERROR_MOD_NOT_FOUND;
    return module;
}

/* Mono looks up the bare name first, so LoadLibraryEx with CharSet.Unicode lands here. */
void *LoadLibraryEx(const WCHAR *fileName, void *file, DWORD flags)
{
    return LoadLibraryExW(fileName, file, flags);
}

void *GetProcAddress(void *module, const char *procName)
{
    void *proc = (module && procName) ? dlsym(module, procName) : NULL;
    if (proc == NULL) errno = ERROR_PROC_NOT_FOUND;
    return proc;
}

BOOL FreeLibrary(void *module)
{
    if (module == NULL || dlclose(module) != 0) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    return 1;
}

/* DPI_AWARENESS_CONTEXT values are the handles -1 (unaware) to -5 (unaware, GDI scaled). The
 * process's awareness can be set once; a second call fails with ERROR_ACCESS_DENIED. */
static intptr_t process_dpi_context = 0;

BOOL SetProcessDpiAwarenessContext(intptr_t value)
{
    if (value > -1 || value < -5) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (!__sync_bool_compare_and_swap(&process_dpi_context, 0, value)) {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    return 1;
}
