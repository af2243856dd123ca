/*
 * Stand-in for: the Windows session state behind user32/kernel32/shell32 (window manager,
 * window messages, named kernel objects), for running this project's [DllImport]s under Mono.
 *
 * One native library, libwin32stub.so, built from the *.c files in this folder:
 *   registry.c  the state shared by all processes (window table, registered messages, named maps)
 *   user32.c    windows, titles, visibility, enabled state, SendMessage/SendMessageTimeout/PostMessage
 *   kernel32.c  named file mappings as POSIX shared memory, CloseHandle, Sleep
 *   shell32.c   IsUserAnAdmin, SHChangeNotify
 *   x11.c       the same user32 queries for X11 windows (Mono's Windows Forms handles)
 *
 * How an assembly maps its imports to it (Mono reads <assembly file>.config beside the assembly):
 *   <configuration>
 *     <dllmap dll="i:user32.dll" target="libwin32stub.so" os="!windows"/>
 *     <dllmap dll="i:kernel32.dll" target="libwin32stub.so" os="!windows"/>
 *     <dllmap dll="i:shell32.dll" target="libwin32stub.so" os="!windows"/>
 *   </configuration>
 * and libwin32stub.so lies in the same folder as the assembly (Mono looks there first).
 * stubs/win32/Win32Stub.targets does both for a project that imports it:
 *   <Import Project="../stubs/win32/Win32Stub.targets" />
 * (builds the .so with gcc into obj/, copies it to the output, writes <TargetFileName>.config;
 * an exe with its own App.config adds the three dllmap lines to it instead).
 *
 * Cross-process design: a table in POSIX shared memory (/dev/shm/win32stub.<session>.state,
 * locked with flock; the session is $WIN32STUB_SESSION or "default", so independent runs can
 * keep apart) holds every window (handle, owner pid, listener id, style, class, title),
 * registered message names and the holders of each named mapping. A process that creates a window starts
 * one listener thread on an abstract unix socket "\0win32stub.<pid>.<listener id>"; messages for
 * its windows (sent from any process or thread) are handled one at a time on one dispatcher
 * thread, much like a window's own thread on Windows. A message sent from the dispatcher to a
 * window of its own process is handled directly, and while it waits for a reply from another
 * process it handles the messages that arrive meanwhile. Windows of dead processes are dropped; a named mapping disappears when no live
 * process holds a handle to it. WM_COPYDATA payloads are copied across. Handles are 32-bit values.
 * Errors are returned through errno, which Mono hands to Marshal.GetLastWin32Error when the
 * import says SetLastError = true (5 access denied, 1400 invalid window, 1460 timeout, 2 not found,
 * 183 already exists).
 * A handle that is not in the table is looked up as an X11 window of $DISPLAY (x11.c): Mono's
 * Windows Forms handles answer IsWindow/IsWindowVisible/IsIconic/ShowWindow/SetForegroundWindow/
 * WindowFromPoint/GetFocus there, in any process on that display, but take no messages.
 */
#ifndef WIN32STUB_H
#define WIN32STUB_H

#include <stdint.h>
#include <stddef.h>
#include <sys/types.h>

#define EXPORT __attribute__((visibility("default")))

#define WS_MAX_WINDOWS 512
#define WS_MAX_MESSAGES 256
#define WS_MAX_MAPS 128
#define WS_MAX_HOLDERS 16
#define WS_TITLE_LEN 256
#define WS_CLASS_LEN 64
#define WS_NAME_LEN 128

#define WS_VISIBLE 0x10000000u
#define WS_DISABLED 0x08000000u
#define WS_MINIMIZE 0x20000000u

typedef uint16_t wchar16;

typedef struct {
    uint32_t hwnd;          /* 0 = free slot */
    int32_t pid;            /* owner process */
    uint32_t listener;      /* owner's listener id */
    uint32_t style;
    uint32_t parent;
    wchar16 cls[WS_CLASS_LEN];
    wchar16 title[WS_TITLE_LEN];
} ws_window;

typedef struct {
    char name[WS_NAME_LEN]; /* "" = free */
} ws_message;

typedef struct {
    char name[WS_NAME_LEN]; /* shm object name, "" = free */
    int32_t holders[WS_MAX_HOLDERS];
} ws_map;

typedef struct {
    uint32_t magic;
    uint32_t next_hwnd;
    uint32_t foreground;
    uint32_t reserved;
    ws_window windows[WS_MAX_WINDOWS];
    ws_message messages[WS_MAX_MESSAGES];
    ws_map maps[WS_MAX_MAPS];
} ws_state;

/* registry.c */
ws_state *ws_lock(void);      /* opens the shared state on first use; returns it locked */
void ws_unlock(void);
int ws_pid_alive(int32_t pid);
ws_window *ws_find_locked(ws_state *s, uint32_t hwnd); /* live window or NULL (drops dead ones) */
uint32_t ws_hwnd_of(const void *h);                   /* 0 when not a 32-bit handle */
size_t ws_wlen(const wchar16 *s);
void ws_wcopy(wchar16 *dst, size_t cap, const wchar16 *src);
void ws_utf8_to_w(wchar16 *dst, size_t cap, const char *src);
void ws_w_to_utf8(char *dst, size_t cap, const wchar16 *src);
int ws_trace(void);
const char *ws_session(void);

/* x11.c: windows of the X server ($DISPLAY), such as Mono's Windows Forms handles */
int ws_x_exists(uint32_t w);
int ws_x_visible(uint32_t w);
int ws_x_iconic(uint32_t w);
int32_t ws_x_pid(uint32_t w);
int ws_x_show(uint32_t w, int cmd);
int ws_x_activate(uint32_t w);
uint32_t ws_x_window_from_point(int x, int y);
uint32_t ws_x_focus(void);


#endif
