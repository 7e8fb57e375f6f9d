/*
 * Stand-in for the screens: the parts of Windows' dxva2.dll (DDC/CI) and user32.dll (display
 * enumeration and names) that src/Monitors.cs calls, for Mono on Linux, where it is loaded as
 * libdxva2.so and libuser32.so. It is not a monitor driver.
 *
 * The screens come from the text file named by GARRADEX_SCREENS, one screen a line, tab-separated:
 * name, how it answers, min, max, current. How it answers: ddc (GetMonitorBrightness and
 * SetMonitorBrightness work), vcp (only VCP code 0x10 works), ro (reading works, every write fails),
 * off (nothing answers). An empty name is a built-in panel. Each line is its own display
 * (\\.\DISPLAY1, 2, ...) with one physical monitor, and a write that succeeds stores the new current
 * value back in the file.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;

#define MAX_SCREENS 16
#define PHYS_BASE 0x1000
#define TARGET_BASE 0x100
#define VCP_BRIGHTNESS 0x10
#define TECH_DISPLAYPORT 10
#define TECH_INTERNAL 0x80000000u
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

typedef struct { char name[512]; char mode[8]; unsigned min, max, cur; } Screen;

typedef struct { int32_t l, t, r, b; } RECT;
typedef struct { int32_t cb; RECT mon, work; uint32_t flags; WCHAR dev[32]; } MONITORINFOEXW;
typedef struct { void *h; WCHAR desc[128]; } PHYSICAL_MONITOR;
typedef struct { uint32_t lo; int32_t hi; } LUID;
typedef struct { LUID adapter; uint32_t id, modeIdx, status; } PATH_SOURCE;
typedef struct {
    LUID adapter;
    uint32_t id, modeIdx, tech, rot, scale, refreshN, refreshD, scan;
    BOOL avail;
    uint32_t status;
} PATH_TARGET;
typedef struct { PATH_SOURCE src; PATH_TARGET tgt; uint32_t flags; } PATH_INFO;
typedef struct { uint32_t type, id; LUID adapter; uint8_t data[48]; } MODE_INFO;
typedef struct { uint32_t type, size; LUID adapter; uint32_t id; } HEADER;
typedef struct { HEADER h; WCHAR gdi[32]; } SOURCE_NAME;
typedef struct {
    HEADER h;
    uint32_t flags, tech;
    uint16_t mfg, prod;
    uint32_t conn;
    WCHAR friendly[64];
    WCHAR path[128];
} TARGET_NAME;

_Static_assert(sizeof(MONITORINFOEXW) == 104, "MONITORINFOEX");
_Static_assert(sizeof(PATH_INFO) == 72, "PATH_INFO");
_Static_assert(sizeof(MODE_INFO) == 64, "MODE_INFO");
_Static_assert(sizeof(SOURCE_NAME) == 84, "SOURCE_NAME");
_Static_assert(sizeof(TARGET_NAME) == 420, "TARGET_NAME");

static const LUID ADAPTER = { 0x4744, 0 };

/* Reads the screens file; returns how many screens it holds (0 without the file). */
static int load(Screen *s) {
    const char *path = getenv("GARRADEX_SCREENS");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[512];
    int n = 0;
    if (!f) return 0;
    while (n < MAX_SCREENS && fgets(line, sizeof line, f)) {
        char *tab = strchr(line, '\t');
        if (!tab) continue;
        *tab = 0;
        snprintf(s[n].name, sizeof s[n].name, "%s", line);
        if (sscanf(tab + 1, "%7s %u %u %u", s[n].mode, &s[n].min, &s[n].max, &s[n].cur) == 4) n++;
    }
    fclose(f);
    return n;
}

/* Writes the screens back through a temporary file, so another process never reads half a file. */
static BOOL save(const Screen *s, int n) {
    const char *path = getenv("GARRADEX_SCREENS");
    char tmp[4096];
    FILE *f;
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    if (!(f = fopen(tmp, "w"))) return 0;
    for (int i = 0; i < n; i++) fprintf(f, "%s\t%s\t%u\t%u\t%u\n", s[i].name, s[i].mode, s[i].min, s[i].max, s[i].cur);
    return fclose(f) == 0 && rename(tmp, path) == 0;
}

/* UTF-8 to NUL-terminated UTF-16, cut to cap units. */
static void wcopy(WCHAR *d, int cap, const char *s) {
    const unsigned char *p = (const unsigned char *)s;
    int i = 0;
    while (*p && i < cap - 2) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            d[i++] = (WCHAR)(0xD800 | c >> 10);
            d[i++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        } else {
            d[i++] = (WCHAR)c;
        }
    }
    d[i] = 0;
}

static void display_name(WCHAR *d, int i) {
    char name[32];
    snprintf(name, sizeof name, "\\\\.\\DISPLAY%d", i + 1);
    wcopy(d, 32, name);
}

static int is(const Screen *s, const char *mode) { return strcmp(s->mode, mode) == 0; }

/* The screens stand side by side, 1920x1080 each. */
static RECT bounds(int i) { return (RECT) { i * 1920, 0, i * 1920 + 1920, 1080 }; }

static uint32_t tech(const Screen *s) { return s->name[0] ? TECH_DISPLAYPORT : TECH_INTERNAL; }

/* Index of the screen behind a handle that counts from base, or -1. */
static int screen_of(void *h, intptr_t base, Screen *s, int *n) {
    intptr_t i = (intptr_t)h - base - 1;
    *n = load(s);
    return i >= 0 && i < *n ? (int)i : -1;
}

/* ---- user32 ---- */

typedef BOOL (*MonitorEnumProc)(void *hmon, void *hdc, RECT *rc, intptr_t data);

BOOL EnumDisplayMonitors(void *hdc, void *clip, MonitorEnumProc proc, intptr_t data) {
    Screen s[MAX_SCREENS];
    int n = load(s);
    for (int i = 0; i < n; i++) {
        RECT rc = bounds(i);
        if (!proc((void *)(intptr_t)(i + 1), hdc, &rc, data)) break;
    }
    return 1;
}

BOOL GetMonitorInfoW(void *hmon, MONITORINFOEXW *mi) {
    Screen s[MAX_SCREENS];
    int n, i = screen_of(hmon, 0, s, &n);
    if (i < 0 || mi->cb != sizeof *mi) return 0;
    mi->mon = mi->work = bounds(i);
    mi->work.b -= 40;
    mi->flags = i == 0;
    display_name(mi->dev, i);
    return 1;
}

int32_t GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *np, uint32_t *nm) {
    Screen s[MAX_SCREENS];
    int n = load(s);
    *np = n;
    *nm = 2 * n;
    return 0;
}

int32_t QueryDisplayConfig(uint32_t flags, uint32_t *np, PATH_INFO *paths, uint32_t *nm, MODE_INFO *modes, void *topo) {
    Screen s[MAX_SCREENS];
    uint32_t n = load(s);
    if (*np < n || *nm < 2 * n) return ERROR_INSUFFICIENT_BUFFER;
    for (uint32_t i = 0; i < n; i++) {
        memset(&paths[i], 0, sizeof paths[i]);
        paths[i].src = (PATH_SOURCE) { ADAPTER, i, 2 * i, 1 };
        paths[i].tgt.adapter = ADAPTER;
        paths[i].tgt.id = TARGET_BASE + i;
        paths[i].tgt.modeIdx = 2 * i + 1;
        paths[i].tgt.tech = tech(&s[i]);
        paths[i].tgt.avail = 1;
        paths[i].flags = 1;
        modes[2 * i] = (MODE_INFO) { 2, i, ADAPTER, { 0 } };
        modes[2 * i + 1] = (MODE_INFO) { 1, TARGET_BASE + i, ADAPTER, { 0 } };
    }
    *np = n;
    *nm = 2 * n;
    return 0;
}

int32_t DisplayConfigGetDeviceInfo(HEADER *h) {
    Screen s[MAX_SCREENS];
    uint32_t n = load(s);
    if (h->type == 1 && h->size == sizeof(SOURCE_NAME) && h->id < n) {
        display_name(((SOURCE_NAME *)h)->gdi, h->id);
        return 0;
    }
    if (h->type == 2 && h->size == sizeof(TARGET_NAME) && h->id - TARGET_BASE < n) {
        TARGET_NAME *t = (TARGET_NAME *)h;
        uint32_t i = h->id - TARGET_BASE;
        t->flags = s[i].name[0] ? 1 : 0;
        t->tech = tech(&s[i]);
        t->mfg = 0x4744;
        t->prod = (uint16_t)i;
        t->conn = i;
        wcopy(t->friendly, 64, s[i].name);
        wcopy(t->path, 128, "");
        return 0;
    }
    return ERROR_INVALID_PARAMETER;
}

/* ---- dxva2 ---- */

BOOL GetNumberOfPhysicalMonitorsFromHMONITOR(void *hmon, uint32_t *count) {
    Screen s[MAX_SCREENS];
    int n;
    if (screen_of(hmon, 0, s, &n) < 0) return 0;
    *count = 1;
    return 1;
}

BOOL GetPhysicalMonitorsFromHMONITOR(void *hmon, uint32_t count, PHYSICAL_MONITOR *arr) {
    Screen s[MAX_SCREENS];
    int n, i = screen_of(hmon, 0, s, &n);
    if (i < 0 || count < 1) return 0;
    arr[0].h = (void *)(intptr_t)(PHYS_BASE + i + 1);
    wcopy(arr[0].desc, 128, s[i].name);
    return 1;
}

BOOL DestroyPhysicalMonitor(void *h) {
    Screen s[MAX_SCREENS];
    int n;
    return screen_of(h, PHYS_BASE, s, &n) >= 0;
}

BOOL GetMonitorBrightness(void *h, uint32_t *min, uint32_t *cur, uint32_t *max) {
    Screen s[MAX_SCREENS];
    int n, i = screen_of(h, PHYS_BASE, s, &n);
    if (i < 0 || !(is(&s[i], "ddc") || is(&s[i], "ro"))) return 0;
    *min = s[i].min;
    *cur = s[i].cur;
    *max = s[i].max;
    return 1;
}

BOOL SetMonitorBrightness(void *h, uint32_t v) {
    Screen s[MAX_SCREENS];
    int n, i = screen_of(h, PHYS_BASE, s, &n);
    if (i < 0 || !is(&s[i], "ddc") || v < s[i].min || v > s[i].max) return 0;
    s[i].cur = v;
    return save(s, n);
}

BOOL GetVCPFeatureAndVCPFeatureReply(void *h, uint8_t code, uint32_t *type, uint32_t *cur, uint32_t *max) {
    Screen s[MAX_SCREENS];
    int n, i = screen_of(h, PHYS_BASE, s, &n);
    if (i < 0 || code != VCP_BRIGHTNESS || is(&s[i], "off")) return 0;
    if (type) *type = 0;
    *cur = s[i].cur;
    *max = s[i].max;
    return 1;
}

BOOL SetVCPFeature(void *h, uint8_t code, uint32_t v) {
    Screen s[MAX_SCREENS];
    int n, i = screen_of(h, PHYS_BASE, s, &n);
    if (i < 0 || code != VCP_BRIGHTNESS || !(is(&s[i], "ddc") || is(&s[i], "vcp")) || v > s[i].max) return 0;
    s[i].cur = v;
    return save(s, n);
}
