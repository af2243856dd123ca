/*
 * Stand-in for: kernel32.dll named file mappings (CreateFileMapping, OpenFileMapping,
 * MapViewOfFile, UnmapViewOfFile, CloseHandle) and Sleep.
 * A pagefile-backed mapping named N is the POSIX shared memory object /win32stub.map.N
 * (under /dev/shm), so another process can open it; "Local\" is dropped from the name as both
 * name the session namespace. As on Windows, a named mapping exists while some live process
 * holds a handle to it: the holders are kept in the shared state of registry.c.
 */
#define _GNU_SOURCE
#include "win32stub.h"
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define MAX_HANDLES 256
#define MAX_VIEWS 512
#define HANDLE_BASE 0x4000u
#define FILE_MAP_COPY 1
#define FILE_MAP_WRITE 2

typedef struct { int used; int fd; char name[WS_NAME_LEN]; } map_handle;
typedef struct { void *addr; size_t len; } map_view;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static map_handle g_handles[MAX_HANDLES];
static map_view g_views[MAX_VIEWS];

static void shm_name(char *dst, size_t cap, const char *name)
{
    if (strncmp(name, "Local\\", 6) == 0) name += 6;
    int n = snprintf(dst, cap, "/win32stub.%s.map.%s", ws_session(), name);
    for (int i = 1; i < n && dst[i]; i++)
        if (dst[i] == '/' || dst[i] == '\\') dst[i] = '_';
}

/* Finds the entry for name (dropping dead holders); with create, makes one. Registry locked. */
static ws_map *map_entry(ws_state *s, const char *name, int create)
{
    ws_map *free_slot = NULL;
    for (int i = 0; i < WS_MAX_MAPS; i++) {
        ws_map *m = &s->maps[i];
        if (!m->name[0]) { if (!free_slot) free_slot = m; continue; }
        int live = 0;
        for (int k = 0; k < WS_MAX_HOLDERS; k++) {
            if (m->holders[k] && !ws_pid_alive(m->holders[k])) m->holders[k] = 0;
            live |= m->holders[k] != 0;
        }
        if (!live) {
            shm_unlink(m->name);
            memset(m, 0, sizeof(*m));
            if (!free_slot) free_slot = m;
            continue;
        }
        if (strcmp(m->name, name) == 0) return m;
    }
    if (create && free_slot) {
        memset(free_slot, 0, sizeof(*free_slot));
        snprintf(free_slot->name, WS_NAME_LEN, "%s", name);
        shm_unlink(name);
        return free_slot;
    }
    return NULL;
}

static void add_holder(ws_map *m)
{
    int32_t me = getpid();
    for (int k = 0; k < WS_MAX_HOLDERS; k++) if (m->holders[k] == me) return;
    for (int k = 0; k < WS_MAX_HOLDERS; k++) if (!m->holders[k]) { m->holders[k] = me; return; }
}

static void *new_handle(int fd, const char *name)
{
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_HANDLES; i++)
        if (!g_handles[i].used) {
            g_handles[i].used = 1;
            g_handles[i].fd = fd;
            snprintf(g_handles[i].name, WS_NAME_LEN, "%s", name ? name : "");
            pthread_mutex_unlock(&g_lock);
            return (void *)(uintptr_t)(HANDLE_BASE + 4u * i);
        }
    pthread_mutex_unlock(&g_lock);
    return NULL;
}

static map_handle *handle_of(void *h)
{
    uintptr_t v = (uintptr_t)h;
    if (v < HANDLE_BASE || (v - HANDLE_BASE) % 4 || (v - HANDLE_BASE) / 4 >= MAX_HANDLES) return NULL;
    map_handle *m = &g_handles[(v - HANDLE_BASE) / 4];
    return m->used ? m : NULL;
}

static void *create_mapping(void *file, uint32_t hi, uint32_t lo, const char *name)
{
    uint64_t size = ((uint64_t)hi << 32) | lo;
    if ((intptr_t)file != -1) { errno = 6; return NULL; } /* only pagefile-backed mappings */
    if (size == 0) { errno = 87; return NULL; }
    if (!name || !*name) {
        int fd = memfd_create("win32stub", MFD_CLOEXEC);
        if (fd < 0 || ftruncate(fd, (off_t)size) != 0) { if (fd >= 0) close(fd); errno = 8; return NULL; }
        errno = 0;
        return new_handle(fd, NULL);
    }
    char n[WS_NAME_LEN];
    shm_name(n, sizeof n, name);
    ws_state *s = ws_lock();
    if (!s) { errno = 8; return NULL; }
    int existed = map_entry(s, n, 0) != NULL;
    ws_map *m = map_entry(s, n, 1);
    int fd = -1;
    if (m) {
        mode_t old = umask(0);
        fd = shm_open(n, O_RDWR | O_CREAT | O_CLOEXEC, 0666);
        umask(old);
        struct stat st;
        if (fd >= 0 && !existed && fstat(fd, &st) == 0 && (uint64_t)st.st_size < size)
            ftruncate(fd, (off_t)size);
        if (fd >= 0) add_holder(m);
    }
    ws_unlock();
    if (fd < 0) { errno = 8; return NULL; }
    void *h = new_handle(fd, n);
    errno = existed ? 183 : 0;
    return h;
}

EXPORT void *CreateFileMappingA(void *file, void *attributes, uint32_t protect, uint32_t hi, uint32_t lo, const char *name)
{
    (void)attributes; (void)protect;
    return create_mapping(file, hi, lo, name);
}

EXPORT void *CreateFileMappingW(void *file, void *attributes, uint32_t protect, uint32_t hi, uint32_t lo, const wchar16 *name)
{
    char n[WS_NAME_LEN];
    if (name) ws_w_to_utf8(n, sizeof n, name);
    return CreateFileMappingA(file, attributes, protect, hi, lo, name ? n : NULL);
}

EXPORT void *OpenFileMappingA(uint32_t access, int inherit, const char *name)
{
    (void)access; (void)inherit;
    if (!name || !*name) { errno = 87; return NULL; }
    char n[WS_NAME_LEN];
    shm_name(n, sizeof n, name);
    ws_state *s = ws_lock();
    if (!s) { errno = 2; return NULL; }
    ws_map *m = map_entry(s, n, 0);
    int fd = m ? shm_open(n, O_RDWR | O_CLOEXEC, 0) : -1;
    if (fd >= 0) add_holder(m);
    ws_unlock();
    if (fd < 0) { errno = 2; return NULL; }
    return new_handle(fd, n);
}

EXPORT void *OpenFileMappingW(uint32_t access, int inherit, const wchar16 *name)
{
    char n[WS_NAME_LEN];
    if (!name) { errno = 87; return NULL; }
    ws_w_to_utf8(n, sizeof n, name);
    return OpenFileMappingA(access, inherit, n);
}

/* bytes 0 maps to the end of the mapping; a view past its end fails as on Windows. The size is
 * taken as 32 bits, since callers declare it as int or as a pointer-sized value. */
EXPORT void *MapViewOfFile(void *h, uint32_t access, uint32_t off_hi, uint32_t off_lo, uint32_t bytes32)
{
    size_t bytes = bytes32;
    pthread_mutex_lock(&g_lock);
    map_handle *m = handle_of(h);
    int fd = m ? m->fd : -1;
    pthread_mutex_unlock(&g_lock);
    if (fd < 0) { errno = 6; return NULL; }
    uint64_t off = ((uint64_t)off_hi << 32) | off_lo;
    struct stat st;
    if (fstat(fd, &st) != 0 || off > (uint64_t)st.st_size) { errno = 87; return NULL; }
    if (bytes == 0) bytes = (size_t)((uint64_t)st.st_size - off);
    if (bytes == 0 || off + bytes > (uint64_t)st.st_size || off % (uint64_t)sysconf(_SC_PAGESIZE)) {
        errno = 8;
        return NULL;
    }
    int prot = (access & (FILE_MAP_WRITE | FILE_MAP_COPY)) ? PROT_READ | PROT_WRITE : PROT_READ;
    void *p = mmap(NULL, bytes, prot, (access & FILE_MAP_COPY) && !(access & FILE_MAP_WRITE) ? MAP_PRIVATE : MAP_SHARED, fd, (off_t)off);
    if (p == MAP_FAILED) { errno = 5; return NULL; }
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_VIEWS; i++)
        if (!g_views[i].addr) { g_views[i].addr = p; g_views[i].len = bytes; break; }
    pthread_mutex_unlock(&g_lock);
    return p;
}

EXPORT int UnmapViewOfFile(void *addr)
{
    size_t len = 0;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_VIEWS; i++)
        if (addr && g_views[i].addr == addr) { len = g_views[i].len; g_views[i].addr = NULL; break; }
    pthread_mutex_unlock(&g_lock);
    if (!len) { errno = 487; return 0; }
    munmap(addr, len);
    return 1;
}

EXPORT int CloseHandle(void *h)
{
    char name[WS_NAME_LEN] = "";
    int fd = -1, others = 0;
    pthread_mutex_lock(&g_lock);
    map_handle *m = handle_of(h);
    if (m) {
        fd = m->fd;
        snprintf(name, sizeof name, "%s", m->name);
        memset(m, 0, sizeof(*m));
        for (int i = 0; name[0] && i < MAX_HANDLES; i++)
            others |= g_handles[i].used && strcmp(g_handles[i].name, name) == 0;
    }
    pthread_mutex_unlock(&g_lock);
    if (fd < 0) { errno = 6; return 0; }
    close(fd);
    if (name[0] && !others) {
        ws_state *s = ws_lock();
        ws_map *e = s ? map_entry(s, name, 0) : NULL;
        if (e) {
            int live = 0;
            for (int k = 0; k < WS_MAX_HOLDERS; k++) {
                if (e->holders[k] == getpid()) e->holders[k] = 0;
                live |= e->holders[k] != 0;
            }
            if (!live) { shm_unlink(e->name); memset(e, 0, sizeof(*e)); }
        }
        if (s) ws_unlock();
    }
    return 1;
}

EXPORT void Sleep(uint32_t ms)
{
    struct timespec ts = { ms / 1000, (long)(ms % 1000) * 1000000L };
    while (nanosleep(&ts, &ts) != 0 && errno == EINTR) {}
}
