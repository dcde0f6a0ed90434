/*
 * Windows stand-in for Linux/Mono: libkernel32.so, which ClipStock.exe.config maps kernel32.dll
 * to (Mono's own config sends kernel32.dll elsewhere). It is not part of the program on Windows.
 * It implements the kernel32 entry points ClipStock calls:
 *  - named mutexes (CreateMutexW, ReleaseMutex, CloseHandle): the name is a lock file in /tmp,
 *    per user and X display (a name without "Global\" lives in the session's namespace, and
 *    the display stands for the session). Every open handle holds a shared flock on it, so the
 *    mutex exists while any handle is open in any process; a guard lock makes "does it exist,
 *    then open it" one step.
 *    The last error is set through errno, which Mono reads for SetLastError=true;
 *  - GetModuleHandleW (the main program, or a library already loaded) and GetCurrentThreadId.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef int WINBOOL;
typedef uint16_t WCHAR;

#define ERROR_SUCCESS 0
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_ALREADY_EXISTS 183
#define ERROR_NOT_OWNER 288

#define MUTEX_MAGIC 0x4D555458u

struct mutex { unsigned int magic; int fd; int owned; };

static void utf8_of(const WCHAR *w, char *buf, size_t size)
{
    size_t o = 0;
    for (; w && *w && o + 4 < size; w++)
    {
        unsigned int c = *w;
        /* A name may hold '\' ("Local\..."); '/' would be a directory. */
        if (c == '/') c = '_';
        if (c < 0x80) buf[o++] = (char)c;
        else if (c < 0x800) { buf[o++] = (char)(0xC0 | (c >> 6)); buf[o++] = (char)(0x80 | (c & 0x3F)); }
        else { buf[o++] = (char)(0xE0 | (c >> 12)); buf[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); buf[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    buf[o] = 0;
}

void *CreateMutexW(void *attrs, WINBOOL initialOwner, const WCHAR *name)
{
    struct mutex *m;
    char uname[512], disp[64], path[800], guardPath[820];
    const char *d = getenv("DISPLAY");
    char *c;
    int guard, existed = 0;
    (void)attrs;
    m = calloc(1, sizeof *m);
    if (!m) { errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    m->magic = MUTEX_MAGIC;
    m->fd = -1;
    if (name && *name)
    {
        utf8_of(name, uname, sizeof uname);
        snprintf(disp, sizeof disp, "%s", d ? d : "");
        for (c = disp; *c; c++) if (*c == '/') *c = '_';
        snprintf(path, sizeof path, "/tmp/win32-mutex-%u-%s-%s", (unsigned int)getuid(), disp, uname);
        snprintf(guardPath, sizeof guardPath, "%s.guard", path);
        guard = open(guardPath, O_RDWR | O_CREAT | O_CLOEXEC, 0600);
        m->fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0600);
        if (guard < 0 || m->fd < 0)
        {
            if (guard >= 0) close(guard);
            if (m->fd >= 0) close(m->fd);
            free(m);
            errno = ERROR_ACCESS_DENIED;
            return NULL;
        }
        flock(guard, LOCK_EX);
        /* Nobody can take it exclusively while another handle holds it shared. */
        existed = flock(m->fd, LOCK_EX | LOCK_NB) != 0;
        flock(m->fd, LOCK_SH);
        flock(guard, LOCK_UN);
        close(guard);
    }
    m->owned = initialOwner && !existed;
    errno = existed ? ERROR_ALREADY_EXISTS : ERROR_SUCCESS;
    return m;
}

static struct mutex *mutex_of(void *h)
{
    struct mutex *m = h;
    return m && m->magic == MUTEX_MAGIC ? m : NULL;
}

WINBOOL ReleaseMutex(void *h)
{
    struct mutex *m = mutex_of(h);
    if (!m) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (!m->owned) { errno = ERROR_NOT_OWNER; return 0; }
    m->owned = 0;
    errno = ERROR_SUCCESS;
    return 1;
}

WINBOOL CloseHandle(void *h)
{
    struct mutex *m = mutex_of(h);
    if (!m) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (m->fd >= 0) close(m->fd);
    m->magic = 0;
    free(m);
    errno = ERROR_SUCCESS;
    return 1;
}

/* NULL or the program's own name gives the program; another name a library already loaded. */
void *GetModuleHandleW(const WCHAR *name)
{
    char uname[512], exe[512];
    const char *base;
    ssize_t n;
    if (!name) return dlopen(NULL, RTLD_LAZY);
    utf8_of(name, uname, sizeof uname);
    n = readlink("/proc/self/exe", exe, sizeof exe - 1);
    exe[n > 0 ? n : 0] = 0;
    base = strrchr(exe, '/');
    base = base ? base + 1 : exe;
    if (strcasecmp(uname, base) == 0) return dlopen(NULL, RTLD_LAZY);
    return dlopen(uname, RTLD_LAZY | RTLD_NOLOAD);
}

unsigned int GetCurrentThreadId(void)
{
    return (unsigned int)syscall(SYS_gettid);
}
