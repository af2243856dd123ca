/*
 * Stand-in for: user32's view of windows that other toolkits create. Under Mono, a Windows Forms
 * handle is an X11 window id; user32 calls on a handle that is not in the shared table
 * (registry.c) are answered from the X server of $DISPLAY through libxcb, loaded at run time:
 * IsWindow, IsWindowVisible, IsWindowEnabled, IsIconic, ShowWindow, SetForegroundWindow,
 * GetWindowThreadProcessId (from _NET_WM_PID), WindowFromPoint and GetFocus.
 * Messages cannot be sent to such windows.
 */
#define _GNU_SOURCE
#include "win32stub.h"
#include <dlfcn.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct xcb_connection_t xcb_connection_t;
typedef struct { unsigned int sequence; } cookie_t;
typedef struct { uint8_t response_type, error_code; uint16_t sequence; uint32_t resource_id; uint16_t minor_code; uint8_t major_code, pad0; uint32_t pad[5]; uint32_t full_sequence; } error_t_;
typedef struct { uint8_t response_type, backing_store; uint16_t sequence; uint32_t length, visual; uint16_t klass; uint8_t bit_gravity, win_gravity; uint32_t backing_planes, backing_pixel; uint8_t save_under, map_is_installed, map_state, override_redirect; uint32_t colormap, all_event_masks, your_event_mask; uint16_t do_not_propagate_mask; uint8_t pad0[2]; } attributes_reply;
typedef struct { uint8_t response_type, pad0; uint16_t sequence; uint32_t length, root, parent; uint16_t children_len; uint8_t pad1[14]; } tree_reply;
typedef struct { uint8_t response_type, format; uint16_t sequence; uint32_t length, type, bytes_after, value_len; uint8_t pad0[12]; } property_reply;
typedef struct { uint8_t response_type, pad0; uint16_t sequence; uint32_t length, atom; } atom_reply;
typedef struct { uint8_t response_type, same_screen; uint16_t sequence; uint32_t length, child; int16_t dst_x, dst_y; } translate_reply;
typedef struct { uint8_t response_type, revert_to; uint16_t sequence; uint32_t length, focus; } focus_reply;
typedef struct { uint32_t root; } screen_t;
typedef struct { screen_t *data; int rem; int index; } screen_iterator;
typedef struct { uint8_t response_type, format; uint16_t sequence; uint32_t window, type; uint32_t data[5]; } client_message;

static struct {
    xcb_connection_t *(*connect)(const char *, int *);
    int (*has_error)(xcb_connection_t *);
    const void *(*get_setup)(xcb_connection_t *);
    screen_iterator (*roots)(const void *);
    int (*flush)(xcb_connection_t *);
    error_t_ *(*request_check)(xcb_connection_t *, cookie_t);
    cookie_t (*get_attributes)(xcb_connection_t *, uint32_t);
    attributes_reply *(*get_attributes_reply)(xcb_connection_t *, cookie_t, error_t_ **);
    cookie_t (*query_tree)(xcb_connection_t *, uint32_t);
    tree_reply *(*query_tree_reply)(xcb_connection_t *, cookie_t, error_t_ **);
    cookie_t (*get_property)(xcb_connection_t *, uint8_t, uint32_t, uint32_t, uint32_t, uint32_t, uint32_t);
    property_reply *(*get_property_reply)(xcb_connection_t *, cookie_t, error_t_ **);
    void *(*get_property_value)(const property_reply *);
    cookie_t (*intern_atom)(xcb_connection_t *, uint8_t, uint16_t, const char *);
    atom_reply *(*intern_atom_reply)(xcb_connection_t *, cookie_t, error_t_ **);
    cookie_t (*translate)(xcb_connection_t *, uint32_t, uint32_t, int16_t, int16_t);
    translate_reply *(*translate_reply)(xcb_connection_t *, cookie_t, error_t_ **);
    cookie_t (*get_focus)(xcb_connection_t *);
    focus_reply *(*get_focus_reply)(xcb_connection_t *, cookie_t, error_t_ **);
    cookie_t (*map)(xcb_connection_t *, uint32_t);
    cookie_t (*unmap)(xcb_connection_t *, uint32_t);
    cookie_t (*configure)(xcb_connection_t *, uint32_t, uint16_t, const uint32_t *);
    cookie_t (*set_focus)(xcb_connection_t *, uint8_t, uint32_t, uint32_t);
    cookie_t (*send_event)(xcb_connection_t *, uint8_t, uint32_t, uint32_t, const char *);
} x;

static pthread_once_t g_once = PTHREAD_ONCE_INIT;
static xcb_connection_t *g_conn;
static uint32_t g_root;

static void open_display(void)
{
    if (!getenv("DISPLAY")) return;
    void *lib = dlopen("libxcb.so.1", RTLD_NOW | RTLD_LOCAL);
    if (!lib) return;
#define SYM(field, name) if (!(*(void **)&x.field = dlsym(lib, name))) return;
    SYM(connect, "xcb_connect") SYM(has_error, "xcb_connection_has_error") SYM(get_setup, "xcb_get_setup")
    SYM(roots, "xcb_setup_roots_iterator") SYM(flush, "xcb_flush") SYM(request_check, "xcb_request_check")
    SYM(get_attributes, "xcb_get_window_attributes") SYM(get_attributes_reply, "xcb_get_window_attributes_reply")
    SYM(query_tree, "xcb_query_tree") SYM(query_tree_reply, "xcb_query_tree_reply")
    SYM(get_property, "xcb_get_property") SYM(get_property_reply, "xcb_get_property_reply")
    SYM(get_property_value, "xcb_get_property_value") SYM(intern_atom, "xcb_intern_atom")
    SYM(intern_atom_reply, "xcb_intern_atom_reply") SYM(translate, "xcb_translate_coordinates")
    SYM(translate_reply, "xcb_translate_coordinates_reply") SYM(get_focus, "xcb_get_input_focus")
    SYM(get_focus_reply, "xcb_get_input_focus_reply") SYM(map, "xcb_map_window") SYM(unmap, "xcb_unmap_window")
    SYM(configure, "xcb_configure_window") SYM(set_focus, "xcb_set_input_focus") SYM(send_event, "xcb_send_event")
#undef SYM
    xcb_connection_t *c = x.connect(NULL, NULL);
    if (!c || x.has_error(c)) return;
    screen_iterator it = x.roots(x.get_setup(c));
    if (!it.data) return;
    g_root = it.data->root;
    g_conn = c;
}

static xcb_connection_t *conn(void)
{
    pthread_once(&g_once, open_display);
    return g_conn;
}

static attributes_reply *attributes(uint32_t w)
{
    xcb_connection_t *c = conn();
    if (!c || !w) return NULL;
    error_t_ *e = NULL;
    attributes_reply *r = x.get_attributes_reply(c, x.get_attributes(c, w), &e);
    free(e);
    return r;
}

static uint32_t atom(const char *name)
{
    error_t_ *e = NULL;
    atom_reply *r = x.intern_atom_reply(g_conn, x.intern_atom(g_conn, 0, (uint16_t)strlen(name), name), &e);
    uint32_t a = r ? r->atom : 0;
    free(r);
    free(e);
    return a;
}

/* The window's ancestor that is a child of the root: the one a window manager handles. */
static uint32_t top_level(uint32_t w)
{
    for (int depth = 0; depth < 64; depth++) {
        error_t_ *e = NULL;
        tree_reply *r = x.query_tree_reply(g_conn, x.query_tree(g_conn, w), &e);
        free(e);
        if (!r) return 0;
        uint32_t parent = r->parent;
        free(r);
        if (parent == g_root || parent == 0) return w;
        w = parent;
    }
    return w;
}

/* Up to max 32-bit values of a property; returns how many were read. */
static int property32(uint32_t w, const char *name, uint32_t *values, int max)
{
    uint32_t a = atom(name);
    if (!a) return 0;
    error_t_ *e = NULL;
    property_reply *r = x.get_property_reply(g_conn, x.get_property(g_conn, 0, w, a, 0, 0, (uint32_t)max), &e);
    free(e);
    int n = 0;
    if (r && r->format == 32) {
        n = (int)(r->value_len < (uint32_t)max ? r->value_len : (uint32_t)max);
        memcpy(values, x.get_property_value(r), (size_t)n * 4);
    }
    free(r);
    return n;
}

int ws_x_exists(uint32_t w)
{
    attributes_reply *r = attributes(w);
    free(r);
    return r != NULL;
}

int ws_x_visible(uint32_t w)
{
    attributes_reply *r = attributes(w);
    int visible = r && r->map_state == 2; /* viewable: it and its ancestors are mapped */
    free(r);
    return visible;
}

int ws_x_iconic(uint32_t w)
{
    if (!ws_x_exists(w)) return 0;
    uint32_t top = top_level(w), v[16];
    if (property32(top, "WM_STATE", v, 1) == 1 && v[0] == 3) return 1; /* IconicState */
    uint32_t hidden = atom("_NET_WM_STATE_HIDDEN");
    int n = property32(top, "_NET_WM_STATE", v, 16);
    for (int i = 0; i < n; i++)
        if (v[i] == hidden) return 1;
    return 0;
}

int32_t ws_x_pid(uint32_t w)
{
    uint32_t pid;
    if (!ws_x_exists(w)) return 0;
    return property32(top_level(w), "_NET_WM_PID", &pid, 1) == 1 ? (int32_t)pid : 0;
}

/* SW_HIDE unmaps the window; the other commands map it (and so restore an iconified window). */
int ws_x_show(uint32_t w, int cmd)
{
    int was_visible = ws_x_visible(w);
    x.flush(g_conn);
    if (cmd == 0) x.unmap(g_conn, w);
    else x.map(g_conn, w);
    x.flush(g_conn);
    return was_visible;
}

/* Maps and raises the top-level window, asks the window manager to activate it and gives it
 * the keyboard focus. */
int ws_x_activate(uint32_t w)
{
    if (!ws_x_exists(w)) return 0;
    uint32_t top = top_level(w);
    uint32_t above = 0; /* XCB_STACK_MODE_ABOVE */
    x.map(g_conn, top);
    x.configure(g_conn, top, 64 /* XCB_CONFIG_WINDOW_STACK_MODE */, &above);
    client_message m;
    memset(&m, 0, sizeof m);
    m.response_type = 33; /* ClientMessage */
    m.format = 32;
    m.window = top;
    m.type = atom("_NET_ACTIVE_WINDOW");
    m.data[0] = 1; /* from an application */
    char event[32];
    memcpy(event, &m, sizeof event);
    x.send_event(g_conn, 0, g_root, (1u << 19) | (1u << 20), event);
    error_t_ *e = x.request_check(g_conn, x.set_focus(g_conn, 2 /* RevertToParent */, top, 0));
    free(e);
    x.flush(g_conn);
    return 1;
}

uint32_t ws_x_window_from_point(int px, int py)
{
    if (!conn()) return 0;
    uint32_t w = g_root;
    for (int depth = 0; depth < 64; depth++) {
        error_t_ *e = NULL;
        translate_reply *r = x.translate_reply(g_conn, x.translate(g_conn, g_root, w, (int16_t)px, (int16_t)py), &e);
        free(e);
        uint32_t child = r ? r->child : 0;
        free(r);
        if (!child) break;
        w = child;
    }
    return w == g_root ? 0 : w;
}

/* The X keyboard focus, unless its top-level window names another process in _NET_WM_PID (as
 * GetFocus answers for the calling thread's windows only; Mono sets no _NET_WM_PID). */
uint32_t ws_x_focus(void)
{
    if (!conn()) return 0;
    error_t_ *e = NULL;
    focus_reply *r = x.get_focus_reply(g_conn, x.get_focus(g_conn), &e);
    free(e);
    uint32_t f = r ? r->focus : 0;
    free(r);
    if (f <= 1 || f == g_root) return 0; /* None, PointerRoot */
    int32_t pid = ws_x_pid(f);
    return pid == 0 || pid == getpid() ? f : 0;
}
