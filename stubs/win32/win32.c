/* Stand-in for the Win32 API (user32, gdi32, dwmapi, uxtheme, kernel32), which Mono on Linux lacks.
   build.sh makes libuser32.so, libgdi32.so, libdwmapi.so, libuxtheme.so and libkernel32.so from this
   file; Mono looks there for "user32.dll" and the others. Message and drawing work goes to
   Win32Stub.dll beside them through Mono's embedding API; the rest answers with fixed values. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/object.h>

typedef struct { int x, y; } POINT;

/* Win32Stub.Calls.name, loaded once from this library's own folder. */
static MonoMethod *managed(const char *name, int argc)
{
    static MonoClass *cls;
    if (!cls) {
        Dl_info di;
        char path[4096], *slash;
        dladdr((void *)managed, &di);
        snprintf(path, sizeof path - 16, "%s", di.dli_fname);
        slash = strrchr(path, '/');
        strcpy(slash ? slash + 1 : path, "Win32Stub.dll");
        MonoAssembly *a = mono_domain_assembly_open(mono_domain_get(), path);
        if (a) cls = mono_class_from_name(mono_assembly_get_image(a), "Win32Stub", "Calls");
    }
    return cls ? mono_class_get_method_from_name(cls, name, argc) : NULL;
}

/* The unboxed result, or NULL when the call threw. */
static void *invoke(const char *name, int argc, void **args)
{
    MonoObject *exc = NULL, *r;
    MonoMethod *m = managed(name, argc);
    if (!m) return NULL;
    r = mono_runtime_invoke(m, NULL, args, &exc);
    return exc || !r ? NULL : mono_object_unbox(r);
}

intptr_t SendMessage(void *h, int msg, void *w, void *l)
{
    void *args[] = { &h, &msg, &w, &l };
    intptr_t *r = invoke("Send", 4, args);
    return r ? *r : 0;
}

int PostMessage(void *h, int msg, void *w, void *l)
{
    void *args[] = { &h, &msg, &w, &l };
    MonoBoolean *r = invoke("Post", 4, args);
    return r && *r;
}

/* The control that took the pointer at a press lets it go, as the move loop that follows expects. */
int ReleaseCapture(void)
{
    MonoBoolean *r = invoke("Release", 0, NULL);
    return r && *r;
}

int PrintWindow(void *h, void *hdc, unsigned flags)
{
    void *args[] = { &h, &hdc };
    MonoBoolean *r = invoke("Print", 2, args);
    return r && *r;
}

/* Left (1) and right (2) button and Esc (0x1B) on the whole X display, 0x8000 while down. */
short GetAsyncKeyState(int vk)
{
    static Display *d;
    Window root, child;
    int rx, ry, wx, wy;
    unsigned mask = 0;
    char keys[32];
    if (!d && !(d = XOpenDisplay(NULL))) return 0;
    if (vk == 0x1B) {
        KeyCode k = XKeysymToKeycode(d, XK_Escape);
        XQueryKeymap(d, keys);
        return keys[k / 8] & (1 << (k % 8)) ? (short)0x8000 : 0;
    }
    XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &wx, &wy, &mask);
    if (vk == 1) return mask & Button1Mask ? (short)0x8000 : 0;
    if (vk == 2) return mask & Button3Mask ? (short)0x8000 : 0;
    return 0;
}

/* No global hotkeys arrive here, yet registering succeeds so the in-window keys stay the only path. */
int RegisterHotKey(void *h, int id, int mods, int vk) { return 1; }
int UnregisterHotKey(void *h, int id) { return 1; }
/* Refused, so the caller shows its own notice. */
int SetWindowDisplayAffinity(void *h, unsigned affinity) { return 0; }
/* No low-level hook: NULL makes the caller fall back to a solid background. */
void *SetWindowsHookEx(int id, void *proc, void *mod, unsigned tid) { return NULL; }
int UnhookWindowsHookEx(void *hook) { return 1; }
intptr_t CallNextHookEx(void *hook, int code, void *w, void *l) { return 0; }
/* Succeed and change nothing. */
int GetWindowLong(void *h, int index) { return 0; }
int SetWindowLong(void *h, int index, int value) { return 0; }
int SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, unsigned flags) { return 1; }
int SetWindowTheme(void *h, const void *app, const void *ids) { return 0; }
int DwmSetWindowAttribute(void *h, int attr, const void *value, int size) { return 0; }
/* No window tree, device contexts or modules to report. */
void *WindowFromPoint(POINT p) { return NULL; }
void *GetAncestor(void *h, unsigned flags) { return NULL; }
void *GetTopWindow(void *h) { return NULL; }
void *GetWindow(void *h, unsigned cmd) { return NULL; }
unsigned GetWindowThreadProcessId(void *h, unsigned *pid) { if (pid) *pid = 0; return 0; }
void *GetModuleHandle(const void *name) { return NULL; }
void *GetDC(void *h) { return NULL; }
int ReleaseDC(void *h, void *dc) { return 0; }
void *GetCurrentObject(void *dc, unsigned type) { return NULL; }
int GetObject(void *obj, int size, void *buf) { return 0; }
