/*
 * Stand-in for the Windows desktop shell and the user32/shell32/kernel32 calls of src/Native.cs,
 * for Mono off Windows (App.config maps those libraries here). It keeps a window tree: Progman,
 * its SHELLDLL_DefView and the WorkerW windows that message 0x052C brings into being, plus the
 * program's own windows, learned when first seen. SSW_SHELL_LAYOUT picks the layout (Modern,
 * the default, Classic or None); a change of it on a later call restarts the shell with new
 * handles. SSW_SHELL_STATE names a key=value file read on each call: foreground, maximized,
 * covers, battery, notification. SPI_SETDESKWALLPAPER appends "wallpaper=<path>" to that file.
 * PrintWindow leaves the capture blank.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>

typedef intptr_t H;
typedef struct { int l, t, r, b; } RECT;
typedef struct { H h, parent; char cls[64]; int style, ex, shell; RECT rc; } Win;

#define FG ((H)0x7F000001)   /* the foreground application window of the state file */
static Win w[512];            /* in z-order, topmost first; siblings share a parent */
static int n;
static char layout[16];
static H next = 0x7E000000;

static int state(const char *key)
{
    const char *p = getenv("SSW_SHELL_STATE");
    char line[1024], k[64];
    int v, r = 0;
    FILE *f = p ? fopen(p, "r") : NULL;
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, " %63[^=]=%d", k, &v) == 2 && !strcmp(k, key)) r = v;
    fclose(f);
    return r;
}

static int indexOf(H h) { for (int i = 0; i < n; i++) if (w[i].h == h) return i; return -1; }
static Win *find(H h) { int i = indexOf(h); return i < 0 ? NULL : &w[i]; }

static void move(int from, int to)
{
    Win x = w[from];
    if (from < to) memmove(&w[from], &w[from + 1], (to - from) * sizeof(Win));
    else memmove(&w[to + 1], &w[to], (from - to) * sizeof(Win));
    w[to] = x;
}

static H add(const char *cls, H parent, int at)
{
    int i = n++, to = at < 0 ? i : at;
    Win *x = &w[i];
    memset(x, 0, sizeof *x);
    x->h = next++; x->parent = parent; x->shell = 1;
    snprintf(x->cls, sizeof x->cls, "%s", cls);
    x->rc = (RECT){ 0, 0, 1920, 1080 };
    move(i, to);
    return w[to].h;
}

static void shell(void)
{
    const char *l = getenv("SSW_SHELL_LAYOUT");
    if (!l || !*l) l = "Modern";
    if (!strcmp(l, layout)) return;
    snprintf(layout, sizeof layout, "%s", l);
    int k = 0;
    for (int i = 0; i < n; i++) if (!w[i].shell) w[k++] = w[i];
    n = k;
    for (int i = 0; i < n; i++) if (w[i].parent && !find(w[i].parent)) w[i].parent = 0;
    if (!strcmp(layout, "Modern")) {
        H progman = add("Progman", 0, -1);
        find(progman)->ex = 0x00200000;
        add("SHELLDLL_DefView", progman, -1);
    } else if (!strcmp(layout, "Classic")) {
        add("SHELLDLL_DefView", add("WorkerW", 0, -1), -1);
        add("Progman", 0, -1);
    }
}

static Win *learn(H h)
{
    shell();
    Win *x = find(h);
    if (x || !h || h == FG) return x;
    x = &w[n++];
    memset(x, 0, sizeof *x);
    x->h = h;
    strcpy(x->cls, "WindowsForms10.Window");
    return x;
}

H FindWindowEx(H parent, H after, const char *cls, const char *name)
{
    shell();
    for (int i = after ? indexOf(after) + 1 : 0; i < n; i++)
        if (w[i].parent == parent && (!cls || !strcmp(w[i].cls, cls))) return w[i].h;
    return 0;
}

H FindWindow(const char *cls, const char *name) { return FindWindowEx(0, 0, cls, name); }

H SendMessageTimeout(H hwnd, unsigned msg, H wp, H lp, unsigned flags, unsigned timeout, H *result)
{
    *result = 0;
    if (!learn(hwnd)) return 0;
    if (msg == 0x052C && !strcmp(layout, "Modern") && !FindWindowEx(hwnd, 0, "WorkerW", NULL))
        add("WorkerW", hwnd, -1);
    if (msg == 0x052C && !strcmp(layout, "Classic")) {
        H icons = FindWindowEx(0, 0, "WorkerW", NULL);
        if (!FindWindowEx(0, icons, "WorkerW", NULL)) add("WorkerW", 0, indexOf(icons) + 1);
    }
    return 1;
}

int GetWindowLong(H h, int index) { Win *x = learn(h); return !x ? 0 : index == -20 ? x->ex : x->style; }

int SetWindowLong(H h, int index, int value)
{
    Win *x = learn(h);
    if (!x) return 0;
    int *p = index == -20 ? &x->ex : &x->style, old = *p;
    *p = value;
    return old;
}

int EnumWindows(int (*proc)(H, H), H lp)
{
    shell();
    H tops[512];
    int k = 0;
    for (int i = 0; i < n; i++) if (!w[i].parent) tops[k++] = w[i].h;
    for (int i = 0; i < k; i++) if (!proc(tops[i], lp)) break;
    return 1;
}

H SetParent(H child, H parent)
{
    Win *x = learn(child);
    if (!x) return 0;
    H old = x->parent;
    x->parent = parent;
    move(indexOf(child), 0);
    return old;
}

H GetParent(H h) { Win *x = learn(h); return x ? x->parent : 0; }

int IsWindow(H h) { shell(); return h == FG || find(h) != NULL; }

static void origin(H h, int *x, int *y)
{
    Win *p = find(h);
    *x = p ? p->rc.l : 0; *y = p ? p->rc.t : 0;
}

int MapWindowPoints(H from, H to, int *pts, int count)
{
    int fx, fy, tx, ty;
    shell();
    origin(from, &fx, &fy); origin(to, &tx, &ty);
    for (int i = 0; i < count; i++) { pts[2 * i] += fx - tx; pts[2 * i + 1] += fy - ty; }
    return 0;
}

int SetWindowPos(H h, H after, int x, int y, int cx, int cy, unsigned flags)
{
    Win *win = learn(h);
    int ox, oy;
    if (!win) return 0;
    origin(win->parent, &ox, &oy);
    win->rc = (RECT){ ox + x, oy + y, ox + x + cx, oy + y + cy };
    if (!(flags & 0x0004)) {
        int i = indexOf(h), a = after ? indexOf(after) : -1;
        move(i, a < 0 ? 0 : a < i ? a + 1 : a);
    }
    return 1;
}

int GetWindowRect(H h, RECT *r)
{
    Win *x = learn(h);
    if (h == FG) *r = state("covers") ? (RECT){ -32000, -32000, 32000, 32000 } : (RECT){ 100, 100, 500, 400 };
    else if (x) *r = x->rc;
    else return 0;
    return 1;
}

int PrintWindow(H h, void *hdc, unsigned flags) { return learn(h) != NULL; }

H GetWindow(H h, unsigned cmd)
{
    shell();
    if (cmd == 5) return FindWindowEx(h, 0, NULL, NULL);
    Win *x = find(h);
    return cmd == 2 && x ? FindWindowEx(x->parent, h, NULL, NULL) : 0;
}

int GetClassName(H h, char *buf, int max)
{
    Win *x = learn(h);
    snprintf(buf, max, "%s", h == FG ? "AppWindow" : x ? x->cls : "");
    return strlen(buf);
}

int SystemParametersInfo(unsigned action, unsigned param, const char *value, unsigned winIni)
{
    const char *p = getenv("SSW_SHELL_STATE");
    FILE *f = p && action == 20 ? fopen(p, "a") : NULL;
    if (f) { fprintf(f, "wallpaper=%s\n", value ? value : ""); fclose(f); }
    return 1;
}

H GetForegroundWindow(void) { return state("foreground") ? FG : 0; }

int IsZoomed(H h) { return h == FG && state("maximized"); }

unsigned GetWindowThreadProcessId(H h, unsigned *pid) { *pid = h == FG ? 1 : (unsigned)getpid(); return 1; }

int SHQueryUserNotificationState(int *q) { *q = state("notification") ? state("notification") : 5; return 0; }

int GetSystemPowerStatus(unsigned char *s)
{
    memset(s, 0, 12);
    s[0] = 1;
    s[3] = (unsigned char)state("battery");
    return 1;
}
