/*
 * Stand-in for: the session-wide state Windows keeps for user32/kernel32 (the window list,
 * RegisterWindowMessage names, the named-object namespace of file mappings).
 * Kept in POSIX shared memory so every process using libwin32stub.so sees the same state;
 * see win32stub.h for the design.
 */
#define _GNU_SOURCE
#include "win32stub.h"
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define WS_MAGIC 0x57533031u /* "WS01" */

static pthread_mutex_t g_mutex = PTHREAD_MUTEX_INITIALIZER;
static int g_fd = -1;
static ws_state *g_state;

/* The session name (WIN32STUB_SESSION, default "default") separates independent sets of
 * windows and mappings, like separate Windows logon sessions. */
const char *ws_session(void)
{
    const char *n = getenv("WIN32STUB_SESSION");
    return (n && *n && !strchr(n, '/')) ? n : "default";
}

static const char *state_name(void)
{
    static char name[200];
    snprintf(name, sizeof name, "/win32stub.%s.state", ws_session());
    return name;
}

ws_state *ws_lock(void)
{
    pthread_mutex_lock(&g_mutex);
    if (!g_state) {
        mode_t old = umask(0);
        int fd = shm_open(state_name(), O_RDWR | O_CREAT, 0666);
        umask(old);
        if (fd < 0) {
            pthread_mutex_unlock(&g_mutex);
            return NULL;
        }
        flock(fd, LOCK_EX);
        struct stat st;
        if (fstat(fd, &st) == 0 && (size_t)st.st_size < sizeof(ws_state))
            ftruncate(fd, sizeof(ws_state));
        void *p = mmap(NULL, sizeof(ws_state), PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
        if (p == MAP_FAILED) {
            flock(fd, LOCK_UN);
            close(fd);
            pthread_mutex_unlock(&g_mutex);
            return NULL;
        }
        g_fd = fd;
        g_state = p;
        if (g_state->magic != WS_MAGIC) {
            memset(g_state, 0, sizeof(ws_state));
            g_state->magic = WS_MAGIC;
            g_state->next_hwnd = 0x10000;
        }
        return g_state;
    }
    flock(g_fd, LOCK_EX);
    return g_state;
}

void ws_unlock(void)
{
    flock(g_fd, LOCK_UN);
    pthread_mutex_unlock(&g_mutex);
}

int ws_pid_alive(int32_t pid)
{
    if (pid <= 0)
        return 0;
    if (pid == getpid())
        return 1;
    return kill(pid, 0) == 0 || errno == EPERM;
}

ws_window *ws_find_locked(ws_state *s, uint32_t hwnd)
{
    if (!s || hwnd == 0)
        return NULL;
    for (int i = 0; i < WS_MAX_WINDOWS; i++) {
        ws_window *w = &s->windows[i];
        if (w->hwnd != hwnd)
            continue;
        if (!ws_pid_alive(w->pid)) {
            memset(w, 0, sizeof(*w));
            return NULL;
        }
        return w;
    }
    return NULL;
}

uint32_t ws_hwnd_of(const void *h)
{
    uintptr_t v = (uintptr_t)h;
    return (v >> 32) ? 0 : (uint32_t)v;
}

size_t ws_wlen(const wchar16 *s)
{
    size_t n = 0;
    if (s)
        while (s[n])
            n++;
    return n;
}

void ws_wcopy(wchar16 *dst, size_t cap, const wchar16 *src)
{
    size_t n = ws_wlen(src);
    if (n >= cap)
        n = cap - 1;
    if (n)
        memcpy(dst, src, n * sizeof(wchar16));
    dst[n] = 0;
}

void ws_utf8_to_w(wchar16 *dst, size_t cap, const char *src)
{
    size_t o = 0;
    const unsigned char *p = (const unsigned char *)(src ? src : "");
    while (*p && o + 2 < cap) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra)
            c &= 0x3F >> extra;
        while (extra-- && (*p & 0xC0) == 0x80)
            c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            dst[o++] = (wchar16)(0xD800 + (c >> 10));
            dst[o++] = (wchar16)(0xDC00 + (c & 0x3FF));
        } else {
            dst[o++] = (wchar16)c;
        }
    }
    dst[o] = 0;
}

void ws_w_to_utf8(char *dst, size_t cap, const wchar16 *src)
{
    size_t o = 0;
    for (size_t i = 0; src && src[i]; i++) {
        uint32_t c = src[i];
        if (c >= 0xD800 && c < 0xDC00 && src[i + 1] >= 0xDC00 && src[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (src[++i] - 0xDC00);
        char b[4];
        int n;
        if (c < 0x80) { b[0] = (char)c; n = 1; }
        else if (c < 0x800) { b[0] = (char)(0xC0 | (c >> 6)); b[1] = (char)(0x80 | (c & 0x3F)); n = 2; }
        else if (c < 0x10000) { b[0] = (char)(0xE0 | (c >> 12)); b[1] = (char)(0x80 | ((c >> 6) & 0x3F)); b[2] = (char)(0x80 | (c & 0x3F)); n = 3; }
        else { b[0] = (char)(0xF0 | (c >> 18)); b[1] = (char)(0x80 | ((c >> 12) & 0x3F)); b[2] = (char)(0x80 | ((c >> 6) & 0x3F)); b[3] = (char)(0x80 | (c & 0x3F)); n = 4; }
        if (o + n + 1 > cap)
            break;
        memcpy(dst + o, b, n);
        o += n;
    }
    dst[o] = 0;
}

int ws_trace(void)
{
    const char *t = getenv("WIN32STUB_TRACE");
    return t && *t && *t != '0';
}
