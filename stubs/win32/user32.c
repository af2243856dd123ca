/*
 * Stand-in for: user32.dll (windows, titles, visibility, enabled state, window messages,
 * RegisterWindowMessage, FindWindow, foreground window, WindowFromPoint/GetFocus/DPI queries).
 * Windows live in the shared table of registry.c; messages for a window are carried to the
 * owner's listener thread over a unix socket, in the same process or from another one. Handles
 * not in the table are asked of the X server (x11.c).
 * See win32stub.h for the design and for how an assembly maps its imports here.
 */
#define _GNU_SOURCE
#include "win32stub.h"
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

typedef intptr_t (*WNDPROC)(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam);
typedef struct { int32_t x, y; } POINT;
typedef struct { uintptr_t dwData; uint32_t cbData; void *lpData; } COPYDATASTRUCT;

#define WM_ACTIVATE 0x0006
#define WM_COPYDATA 0x004A
#define GWL_STYLE (-16)
#define GWLP_WNDPROC (-4)
#define WS_CHILD 0x40000000u
#define KIND_SEND 1
#define KIND_POST 2

typedef struct {
    uint32_t kind, hwnd, msg, datalen;
    int64_t wparam, lparam, dwdata;
} ws_req;

static pthread_mutex_t g_local = PTHREAD_MUTEX_INITIALIZER;
static struct { uint32_t hwnd; WNDPROC proc; } g_procs[WS_MAX_WINDOWS];
static uint32_t g_listener_id;
static int g_listen_fd = -1;
static pthread_t g_listener;

static WNDPROC local_proc(uint32_t hwnd)
{
    WNDPROC p = NULL;
    pthread_mutex_lock(&g_local);
    for (int i = 0; i < WS_MAX_WINDOWS; i++)
        if (g_procs[i].hwnd == hwnd) { p = g_procs[i].proc; break; }
    pthread_mutex_unlock(&g_local);
    return p;
}

static void set_local_proc(uint32_t hwnd, WNDPROC proc, int remove)
{
    pthread_mutex_lock(&g_local);
    int free_slot = -1, i;
    for (i = 0; i < WS_MAX_WINDOWS; i++) {
        if (g_procs[i].hwnd == hwnd) break;
        if (!g_procs[i].hwnd && free_slot < 0) free_slot = i;
    }
    if (i == WS_MAX_WINDOWS) i = free_slot;
    if (i >= 0) {
        g_procs[i].hwnd = remove ? 0 : hwnd;
        g_procs[i].proc = remove ? NULL : proc;
    }
    pthread_mutex_unlock(&g_local);
}

static socklen_t sock_addr(struct sockaddr_un *a, int32_t pid, uint32_t id)
{
    memset(a, 0, sizeof(*a));
    a->sun_family = AF_UNIX;
    int n = snprintf(a->sun_path + 1, sizeof(a->sun_path) - 1, "win32stub.%d.%u", (int)pid, id);
    return (socklen_t)(offsetof(struct sockaddr_un, sun_path) + 1 + n);
}

static int io_full(int fd, void *buf, size_t len, int writing)
{
    char *p = buf;
    while (len) {
        ssize_t n = writing ? send(fd, p, len, MSG_NOSIGNAL) : recv(fd, p, len, 0);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) return 0;
        p += n;
        len -= (size_t)n;
    }
    return 1;
}

/* Handles one incoming connection: one sent or posted message. */
static void serve(int c)
{
    ws_req r;
    if (!io_full(c, &r, sizeof r, 0)) { close(c); return; }
    void *data = NULL;
    if (r.datalen) {
        data = malloc(r.datalen);
        if (!data || !io_full(c, data, r.datalen, 0)) { free(data); close(c); return; }
    }
    intptr_t lparam = (intptr_t)r.lparam;
    COPYDATASTRUCT cds;
    if (r.msg == WM_COPYDATA && r.lparam) {
        cds.dwData = (uintptr_t)r.dwdata;
        cds.cbData = r.datalen;
        cds.lpData = data;
        lparam = (intptr_t)&cds;
    }
    WNDPROC p = local_proc(r.hwnd);
    int64_t res = p ? p((void *)(uintptr_t)r.hwnd, r.msg, (intptr_t)r.wparam, lparam) : 0;
    if (ws_trace())
        fprintf(stderr, "win32stub: %d handled %s 0x%x to 0x%x -> %lld\n", (int)getpid(),
                r.kind == KIND_SEND ? "send" : "post", r.msg, r.hwnd, (long long)res);
    if (r.kind == KIND_SEND)
        io_full(c, &res, sizeof res, 1);
    free(data);
    close(c);
}

/* The listener only accepts connections and queues them (a pipe of socket descriptors); a
 * dispatcher thread handles them one at a time, and ends after 200 ms without messages. A window
 * procedure written in .NET attaches the thread it runs on to the Mono runtime, which at exit
 * waits for such threads: a dispatcher that ends soon lets it exit, where one blocked for good in
 * the kernel would keep it waiting. */
static int g_queue[2] = { -1, -1 };
static pthread_mutex_t g_dispatch_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t g_dispatcher;
static int g_dispatcher_alive;

static int queued(int timeout_ms)
{
    struct pollfd q = { g_queue[0], POLLIN, 0 };
    return poll(&q, 1, timeout_ms) > 0;
}

static void serve_queued(void)
{
    int c;
    if (read(g_queue[0], &c, sizeof c) == (ssize_t)sizeof c)
        serve(c);
}

static void *dispatch_main(void *arg)
{
    (void)arg;
    for (;;) {
        if (!queued(200)) {
            pthread_mutex_lock(&g_dispatch_lock);
            if (!queued(0)) {
                g_dispatcher_alive = 0;
                pthread_mutex_unlock(&g_dispatch_lock);
                return NULL;
            }
            pthread_mutex_unlock(&g_dispatch_lock);
        }
        serve_queued();
    }
}

static void *listener_main(void *arg)
{
    (void)arg;
    for (;;) {
        int c = accept(g_listen_fd, NULL, NULL);
        if (c < 0) {
            if (errno == EINTR || errno == ECONNABORTED) continue;
            break;
        }
        if (write(g_queue[1], &c, sizeof c) != (ssize_t)sizeof c) {
            close(c);
            continue;
        }
        pthread_mutex_lock(&g_dispatch_lock);
        if (!g_dispatcher_alive) {
            pthread_attr_t attr;
            pthread_attr_init(&attr);
            pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
            g_dispatcher_alive = pthread_create(&g_dispatcher, &attr, dispatch_main, NULL) == 0;
            pthread_attr_destroy(&attr);
        }
        pthread_mutex_unlock(&g_dispatch_lock);
    }
    return NULL;
}

static int ensure_listener(void)
{
    static pthread_mutex_t start = PTHREAD_MUTEX_INITIALIZER;
    pthread_mutex_lock(&start);
    if (g_listen_fd < 0) {
        struct timespec ts;
        clock_gettime(CLOCK_MONOTONIC, &ts);
        for (int attempt = 0; attempt < 16 && g_listen_fd < 0; attempt++) {
            uint32_t id = (uint32_t)(ts.tv_nsec ^ (ts.tv_sec << 16) ^ (attempt * 2654435761u)) | 1u;
            int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
            struct sockaddr_un a;
            socklen_t len = sock_addr(&a, getpid(), id);
            if (fd >= 0 && bind(fd, (struct sockaddr *)&a, len) == 0 && listen(fd, 64) == 0) {
                g_listen_fd = fd;
                g_listener_id = id;
            } else if (fd >= 0) {
                close(fd);
            }
        }
        if (g_listen_fd >= 0 && pipe2(g_queue, O_CLOEXEC) != 0) {
            close(g_listen_fd);
            g_listen_fd = -1;
        }
        if (g_listen_fd >= 0 && pthread_create(&g_listener, NULL, listener_main, NULL) != 0) {
            close(g_listen_fd);
            g_listen_fd = -1;
        }
    }
    pthread_mutex_unlock(&start);
    return g_listen_fd >= 0;
}

/* True on the thread that is handling a message for this process's windows. */
static int on_listener_thread(void)
{
    return g_listen_fd >= 0 && g_dispatcher_alive && pthread_equal(pthread_self(), g_dispatcher);
}

/* Delivers a message; returns 1 and the result, or 0 with errno set (Win32 error code). */
static int deliver(uint32_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam, int post,
                   int timeout_ms, intptr_t *result)
{
    ws_state *s = ws_lock();
    ws_window *w = ws_find_locked(s, hwnd);
    int32_t pid = w ? w->pid : 0;
    uint32_t lid = w ? w->listener : 0;
    if (s) ws_unlock();
    if (!w) { errno = 1400; return 0; }

    if (!post && pid == getpid() && lid == g_listener_id && on_listener_thread()) {
        WNDPROC p = local_proc(hwnd);
        intptr_t r = p ? p((void *)(uintptr_t)hwnd, msg, wparam, lparam) : 0;
        if (result) *result = r;
        return 1;
    }

    int c = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    struct sockaddr_un a;
    socklen_t len = sock_addr(&a, pid, lid);
    if (c < 0 || connect(c, (struct sockaddr *)&a, len) != 0) {
        int e = errno;
        if (c >= 0) close(c);
        errno = (e == EACCES || e == EPERM) ? 5 : 1400;
        return 0;
    }
    ws_req r = { post ? KIND_POST : KIND_SEND, hwnd, msg, 0, wparam, lparam, 0 };
    const COPYDATASTRUCT *cds = NULL;
    if (msg == WM_COPYDATA && lparam) {
        cds = (const COPYDATASTRUCT *)lparam;
        r.datalen = cds->lpData ? cds->cbData : 0;
        r.dwdata = (int64_t)cds->dwData;
    }
    if (!io_full(c, &r, sizeof r, 1) || (r.datalen && !io_full(c, cds->lpData, r.datalen, 1))) {
        close(c);
        errno = 1400;
        return 0;
    }
    if (post) { close(c); return 1; }

    /* Wait for the reply; the listener thread keeps serving its own windows meanwhile. */
    struct timespec start, now;
    clock_gettime(CLOCK_MONOTONIC, &start);
    int self = on_listener_thread();
    for (;;) {
        int left = -1;
        if (timeout_ms >= 0) {
            clock_gettime(CLOCK_MONOTONIC, &now);
            long spent = (now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000;
            left = spent >= timeout_ms ? 0 : (int)(timeout_ms - spent);
        }
        struct pollfd fds[2] = { { c, POLLIN, 0 }, { g_queue[0], POLLIN, 0 } };
        int n = poll(fds, self ? 2 : 1, left);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) { close(c); errno = 1460; return 0; }
        if (fds[0].revents) break;
        if (self && fds[1].revents)
            serve_queued();
    }
    int64_t res;
    int ok = io_full(c, &res, sizeof res, 0);
    close(c);
    if (!ok) { errno = 1400; return 0; }
    if (result) *result = (intptr_t)res;
    return 1;
}

/* ---- windows ---- */

static void *create_window(uint32_t style, const wchar16 *cls, const wchar16 *title, void *parent)
{
    if (!ensure_listener()) { errno = 8; return NULL; }
    ws_state *s = ws_lock();
    if (!s) { errno = 8; return NULL; }
    ws_window *w = NULL;
    for (int i = 0; i < WS_MAX_WINDOWS && !w; i++) {
        ws_window *c = &s->windows[i];
        if (c->hwnd && !ws_pid_alive(c->pid))
            memset(c, 0, sizeof(*c));
        if (!c->hwnd) w = c;
    }
    uint32_t h = 0;
    if (w) {
        do {
            h = s->next_hwnd;
            s->next_hwnd = (s->next_hwnd >= 0x7FFFFFF0u) ? 0x10000 : s->next_hwnd + 4;
        } while (ws_find_locked(s, h));
        w->hwnd = h;
        w->pid = getpid();
        w->listener = g_listener_id;
        w->style = style;
        w->parent = ws_hwnd_of(parent);
        w->cls[0] = 0;
        if ((uintptr_t)cls >= 0x10000)
            ws_wcopy(w->cls, WS_CLASS_LEN, cls);
        ws_wcopy(w->title, WS_TITLE_LEN, title);
    }
    ws_unlock();
    if (!w) { errno = 1406; return NULL; }
    return (void *)(uintptr_t)h;
}

EXPORT void *CreateWindowExW(uint32_t exStyle, const wchar16 *cls, const wchar16 *title, uint32_t style,
                             int x, int y, int cx, int cy, void *parent, void *menu, void *inst, void *param)
{
    (void)exStyle; (void)x; (void)y; (void)cx; (void)cy; (void)menu; (void)inst; (void)param;
    return create_window(style, cls, title, parent);
}

EXPORT void *CreateWindowExA(uint32_t exStyle, const char *cls, const char *title, uint32_t style,
                             int x, int y, int cx, int cy, void *parent, void *menu, void *inst, void *param)
{
    wchar16 wc[WS_CLASS_LEN], wt[WS_TITLE_LEN];
    ws_utf8_to_w(wc, WS_CLASS_LEN, (uintptr_t)cls >= 0x10000 ? cls : "");
    ws_utf8_to_w(wt, WS_TITLE_LEN, title);
    return CreateWindowExW(exStyle, wc, wt, style, x, y, cx, cy, parent, menu, inst, param);
}

EXPORT int DestroyWindow(void *hwnd)
{
    uint32_t h = ws_hwnd_of(hwnd);
    ws_state *s = ws_lock();
    ws_window *w = ws_find_locked(s, h);
    int ok = 0;
    if (w && w->pid == getpid()) {
        memset(w, 0, sizeof(*w));
        ok = 1;
    }
    if (s) ws_unlock();
    if (ok) set_local_proc(h, NULL, 1);
    else errno = w ? 5 : 1400;
    return ok;
}

/* 1: a window of the table, 0: none (then *h is the handle to ask the X server about). */
static int known(void *hwnd, uint32_t *h)
{
    *h = ws_hwnd_of(hwnd);
    ws_state *s = ws_lock();
    int ok = ws_find_locked(s, *h) != NULL;
    if (s) ws_unlock();
    return ok;
}

EXPORT int IsWindow(void *hwnd)
{
    uint32_t h;
    return known(hwnd, &h) || ws_x_exists(h);
}

EXPORT int IsWindowVisible(void *hwnd)
{
    ws_state *s = ws_lock();
    ws_window *w = ws_find_locked(s, ws_hwnd_of(hwnd));
    int found = w != NULL, visible = found;
    for (int depth = 0; w && depth < 32; depth++) {
        if (!(w->style & WS_VISIBLE)) { visible = 0; break; }
        w = w->parent ? ws_find_locked(s, w->parent) : NULL;
    }
    if (s) ws_unlock();
    return found ? visible : ws_x_visible(ws_hwnd_of(hwnd));
}

EXPORT int IsWindowEnabled(void *hwnd)
{
    ws_state *s = ws_lock();
    ws_window *w = ws_find_locked(s, ws_hwnd_of(hwnd));
    int found = w != NULL, enabled = w && !(w->style & WS_DISABLED);
    if (s) ws_unlock();
    /* The X server keeps no enabled state: an X window counts as enabled. */
    return found ? enabled : ws_x_exists(ws_hwnd_of(hwnd));
}

/* Returns nonzero when the window was disabled before. */
EXPORT int EnableWindow(void *hwnd, int enable)
{
    ws_state *s = ws_lock();
    ws_window *w = ws_find_locked(s, ws_hwnd_of(hwnd));
    int was_disabled = 0;
    if (w) {
        was_disabled = (w->style & WS_DISABLED) != 0;
        if (enable) w->style &= ~WS_DISABLED;
        else w->style |= WS_DISABLED;
    }
    if (s) ws_unlock();
    return was_disabled;
}

/* SW_HIDE (0) hides, every other command shows; the minimize commands (2, 6, 7, 11) minimize,
 * SW_SHOWNORMAL (1) and SW_RESTORE (9) restore. Returns nonzero when it was visible before. */
EXPORT int ShowWindow(void *hwnd, int cmd)
{
    ws_state *s = ws_lock();
    ws_window *w = ws_find_locked(s, ws_hwnd_of(hwnd));
    int was_visible = 0;
    if (w) {
        was_visible = (w->style & WS_VISIBLE) != 0;
        if (cmd == 0) w->style &= ~WS_VISIBLE;
        else w->style |= WS_VISIBLE;
        if (cmd == 2 || cmd == 6 || cmd == 7 || cmd == 11) w->style |= WS_MINIMIZE;
        else if (cmd == 1 || cmd == 9) w->style &= ~WS_MINIMIZE;
    }
    if (s) ws_unlock();
    if (!w) {
        if (ws_x_exists(ws_hwnd_of(hwnd))) return ws_x_show(ws_hwnd_of(hwnd), cmd);
        errno = 1400;
    }
    return was_visible;
}

EXPORT int IsIconic(void *hwnd)
{
    ws_state *s = ws_lock();
    ws_window *w = ws_find_locked(s, ws_hwnd_of(hwnd));
    int found = w != NULL, iconic = w && (w->style & WS_MINIMIZE);
    if (s) ws_unlock();
    return found ? iconic : ws_x_iconic(ws_hwnd_of(hwnd));
}

EXPORT intptr_t SetWindowLongPtrW(void *hwnd, int index, intptr_t value)
{
    uint32_t h = ws_hwnd_of(hwnd);
    ws_state *s = ws_lock();
    ws_window *w = ws_find_locked(s, h);
    intptr_t old = 0;
    int local = w && w->pid == getpid();
    if (local && index == GWL_STYLE) {
        old = (intptr_t)w->style;
        w->style = (uint32_t)value;
    }
    if (s) ws_unlock();
    if (local && index == GWLP_WNDPROC) {
        old = (intptr_t)local_proc(h);
        set_local_proc(h, (WNDPROC)value, 0);
    } else if (!local) {
        errno = w ? 5 : 1400;
    }
    return old;
}

EXPORT intptr_t GetWindowLongPtrW(void *hwnd, int index)
{
    uint32_t h = ws_hwnd_of(hwnd);
    ws_state *s = ws_lock();
    ws_window *w = ws_find_locked(s, h);
    intptr_t v = (w && index == GWL_STYLE) ? (intptr_t)w->style : 0;
    int local = w && w->pid == getpid();
    if (s) ws_unlock();
    if (local && index == GWLP_WNDPROC) v = (intptr_t)local_proc(h);
    if (!w) errno = 1400;
    return v;
}

EXPORT int32_t SetWindowLongW(void *hwnd, int index, int32_t value) { return (int32_t)SetWindowLongPtrW(hwnd, index, (uint32_t)value); }
EXPORT int32_t GetWindowLongW(void *hwnd, int index) { return (int32_t)GetWindowLongPtrW(hwnd, index); }

EXPORT intptr_t DefWindowProcW(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}

EXPORT int SetWindowTextW(void *hwnd, const wchar16 *text)
{
    ws_state *s = ws_lock();
    ws_window *w = ws_find_locked(s, ws_hwnd_of(hwnd));
    if (w) ws_wcopy(w->title, WS_TITLE_LEN, text);
    if (s) ws_unlock();
    if (!w) errno = 1400;
    return w != NULL;
}

EXPORT int SetWindowTextA(void *hwnd, const char *text)
{
    wchar16 wt[WS_TITLE_LEN];
    ws_utf8_to_w(wt, WS_TITLE_LEN, text);
    return SetWindowTextW(hwnd, wt);
}

EXPORT int GetWindowTextW(void *hwnd, wchar16 *buf, int max)
{
    if (!buf || max <= 0) return 0;
    ws_state *s = ws_lock();
    ws_window *w = ws_find_locked(s, ws_hwnd_of(hwnd));
    buf[0] = 0;
    if (w) ws_wcopy(buf, (size_t)max, w->title);
    if (s) ws_unlock();
    return (int)ws_wlen(buf);
}

EXPORT int GetWindowTextA(void *hwnd, char *buf, int max)
{
    wchar16 wt[WS_TITLE_LEN];
    if (!buf || max <= 0) return 0;
    GetWindowTextW(hwnd, wt, WS_TITLE_LEN);
    ws_w_to_utf8(buf, (size_t)max, wt);
    return (int)strlen(buf);
}

EXPORT int GetWindowTextLengthW(void *hwnd)
{
    wchar16 wt[WS_TITLE_LEN];
    return GetWindowTextW(hwnd, wt, WS_TITLE_LEN);
}

static int wequal_ci(const wchar16 *a, const wchar16 *b)
{
    for (;; a++, b++) {
        wchar16 x = *a, y = *b;
        if (x >= 'A' && x <= 'Z') x += 32;
        if (y >= 'A' && y <= 'Z') y += 32;
        if (x != y) return 0;
        if (!x) return 1;
    }
}

/* Top-level window by class and/or title (NULL matches any), compared without case. */
EXPORT void *FindWindowW(const wchar16 *cls, const wchar16 *title)
{
    uint32_t found = 0;
    ws_state *s = ws_lock();
    for (int i = 0; s && i < WS_MAX_WINDOWS && !found; i++) {
        ws_window *w = &s->windows[i];
        if (!w->hwnd || (w->style & WS_CHILD) || !ws_find_locked(s, w->hwnd)) continue;
        if ((uintptr_t)cls >= 0x10000 && !wequal_ci(cls, w->cls)) continue;
        if (title && !wequal_ci(title, w->title)) continue;
        found = w->hwnd;
    }
    if (s) ws_unlock();
    if (!found) errno = 2;
    return (void *)(uintptr_t)found;
}

EXPORT void *FindWindowA(const char *cls, const char *title)
{
    wchar16 wc[WS_CLASS_LEN], wt[WS_TITLE_LEN];
    if (cls) ws_utf8_to_w(wc, WS_CLASS_LEN, cls);
    if (title) ws_utf8_to_w(wt, WS_TITLE_LEN, title);
    return FindWindowW(cls ? wc : NULL, title ? wt : NULL);
}

EXPORT uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    ws_state *s = ws_lock();
    ws_window *w = ws_find_locked(s, ws_hwnd_of(hwnd));
    uint32_t tid = w ? w->listener : 0;
    int32_t owner = w ? w->pid : 0;
    if (s) ws_unlock();
    if (!w && (owner = ws_x_pid(ws_hwnd_of(hwnd))) != 0)
        tid = (uint32_t)owner;
    if (pid) *pid = (uint32_t)owner;
    return tid;
}

EXPORT void *GetForegroundWindow(void)
{
    ws_state *s = ws_lock();
    uint32_t h = (s && ws_find_locked(s, s->foreground)) ? s->foreground : 0;
    if (s) ws_unlock();
    return (void *)(uintptr_t)h;
}

/* Makes the window the foreground window, shows it, and posts WM_ACTIVATE(WA_ACTIVE) to it. */
EXPORT int SetForegroundWindow(void *hwnd)
{
    uint32_t h = ws_hwnd_of(hwnd);
    ws_state *s = ws_lock();
    ws_window *w = ws_find_locked(s, h);
    if (w) {
        s->foreground = h;
        w->style |= WS_VISIBLE;
    }
    if (s) ws_unlock();
    if (!w) return ws_x_activate(h);
    deliver(h, WM_ACTIVATE, 1, 0, 1, 0, NULL);
    return 1;
}

EXPORT int BringWindowToTop(void *hwnd) { return SetForegroundWindow(hwnd); }

/* Windows of the table have no place on the screen and take no keyboard focus: these come from
 * the X server. */
EXPORT void *WindowFromPoint(POINT pt) { return (void *)(uintptr_t)ws_x_window_from_point(pt.x, pt.y); }
EXPORT void *GetFocus(void) { return (void *)(uintptr_t)ws_x_focus(); }

static uint32_t dpi(void)
{
    const char *d = getenv("WIN32STUB_DPI");
    int v = d ? atoi(d) : 0;
    return v > 0 ? (uint32_t)v : 96;
}
EXPORT uint32_t GetDpiForWindow(void *hwnd) { return IsWindow(hwnd) ? dpi() : 0; }
EXPORT uint32_t GetDpiForSystem(void) { return dpi(); }

EXPORT uint32_t RegisterWindowMessageW(const wchar16 *name)
{
    char n[WS_NAME_LEN];
    ws_w_to_utf8(n, sizeof n, name);
    if (!n[0]) { errno = 87; return 0; }
    uint32_t id = 0;
    ws_state *s = ws_lock();
    for (int i = 0; s && i < WS_MAX_MESSAGES && !id; i++)
        if (s->messages[i].name[0] && strcasecmp(s->messages[i].name, n) == 0) id = 0xC000 + i;
    for (int i = 0; s && i < WS_MAX_MESSAGES && !id; i++)
        if (!s->messages[i].name[0]) {
            strcpy(s->messages[i].name, n);
            id = 0xC000 + i;
        }
    if (s) ws_unlock();
    return id;
}

EXPORT uint32_t RegisterWindowMessageA(const char *name)
{
    wchar16 w[WS_NAME_LEN];
    ws_utf8_to_w(w, WS_NAME_LEN, name);
    return RegisterWindowMessageW(w);
}

/* ---- messages ---- */

EXPORT intptr_t SendMessageW(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    intptr_t r = 0;
    return deliver(ws_hwnd_of(hwnd), msg, wparam, lparam, 0, -1, &r) ? r : 0;
}
EXPORT intptr_t SendMessageA(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    return SendMessageW(hwnd, msg, wparam, lparam);
}

/* Returns nonzero on success; 0 with error 1460 when the window did not answer in time. */
EXPORT intptr_t SendMessageTimeoutW(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam,
                                    uint32_t flags, uint32_t timeout, intptr_t *result)
{
    (void)flags;
    intptr_t r = 0;
    if (result) *result = 0;
    if (!deliver(ws_hwnd_of(hwnd), msg, wparam, lparam, 0, (int)(timeout > 0x7FFFFFFF ? 0x7FFFFFFF : timeout), &r))
        return 0;
    if (result) *result = r;
    return 1;
}
EXPORT intptr_t SendMessageTimeoutA(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam,
                                    uint32_t flags, uint32_t timeout, intptr_t *result)
{
    return SendMessageTimeoutW(hwnd, msg, wparam, lparam, flags, timeout, result);
}

EXPORT int PostMessageW(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    if (msg == WM_COPYDATA) { errno = 87; return 0; }
    return deliver(ws_hwnd_of(hwnd), msg, wparam, lparam, 1, 0, NULL);
}
EXPORT int PostMessageA(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    return PostMessageW(hwnd, msg, wparam, lparam);
}
