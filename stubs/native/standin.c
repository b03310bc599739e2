/* Stand-in for the Windows DLLs the app P/Invokes (Microsoft.ui.xaml.dll, winspool.drv, user32.dll, d3d11.dll) on Linux.
 * Printers are folders: $STANDIN_PRINTERS (default <temp>/standin-printers)/<printer name>/; each document
 * is a new job file in that folder holding exactly the bytes written. Displays come from $STANDIN_DISPLAYS. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef struct { FILE *job; char dir[4096]; } printer;
static int job_counter;

static const char *printers_root(void) {
    const char *root = getenv("STANDIN_PRINTERS");
    if (root && *root) return root;
    static char buf[4096];
    const char *tmp = getenv("TMPDIR");
    snprintf(buf, sizeof buf, "%s/standin-printers", tmp && *tmp ? tmp : "/tmp");
    return buf;
}

void XamlCheckProcessRequirements(void) { }

int OpenPrinter(const char *name, printer **handle, void *defaults) {
    struct stat st;
    char dir[4096];
    (void)defaults;
    *handle = NULL;
    if (!name || !*name || strchr(name, '/')) return 0;
    snprintf(dir, sizeof dir, "%s/%s", printers_root(), name);
    if (stat(dir, &st) != 0 || !S_ISDIR(st.st_mode)) return 0;
    *handle = calloc(1, sizeof(printer));
    strcpy((*handle)->dir, dir);
    return 1;
}

int StartDocPrinter(printer *p, int level, void *docinfo) {
    char path[4200];
    (void)level; (void)docinfo;
    if (!p || p->job) return 0;
    snprintf(path, sizeof path, "%s/job-%ld-%d-%d.prn", p->dir, (long)time(NULL), (int)getpid(), ++job_counter);
    p->job = fopen(path, "wb");
    return p->job != NULL;
}

int StartPagePrinter(printer *p) { return p && p->job; }
int EndPagePrinter(printer *p) { return p && p->job; }

int WritePrinter(printer *p, const void *bytes, int count, int *written) {
    *written = 0;
    if (!p || !p->job) return 0;
    *written = (int)fwrite(bytes, 1, (size_t)count, p->job);
    fflush(p->job);
    return *written == count;
}

int EndDocPrinter(printer *p) {
    if (!p || !p->job) return 0;
    fclose(p->job);
    p->job = NULL;
    return 1;
}

int ClosePrinter(printer *p) {
    if (!p) return 0;
    if (p->job) fclose(p->job);
    free(p);
    return 1;
}

/* user32 */
int GetKeyboardType(int type) { return type == 0 ? 4 : 0; } /* an enhanced 101/102-key keyboard is attached */
void *FindWindowA(const char *cls, const char *name) { (void)cls; (void)name; return NULL; }
void *FindWindow(const char *cls, const char *name) { return FindWindowA(cls, name); }
int ShowWindow(void *hwnd, int cmd) { (void)hwnd; (void)cmd; return 0; }

int GetSystemMetrics(int index) {
    if (index != 80) return 0; /* SM_CMONITORS */
    const char *d = getenv("STANDIN_DISPLAYS");
    if (!d || !*d) return 1;
    int n = 1;
    for (; *d; d++) if (*d == ',') n++;
    return n;
}

/* d3d11: asked only whether a hardware device can be made (no device out): S_FALSE, feature level 11_0 */
int D3D11CreateDevice(void *adapter, int driverType, void *software, unsigned flags, void *levels, unsigned nLevels,
                      unsigned sdk, void **device, int *featureLevel, void **context) {
    (void)adapter; (void)driverType; (void)software; (void)flags; (void)levels; (void)nLevels; (void)sdk;
    if (device) *device = NULL;
    if (context) *context = NULL;
    if (featureLevel) *featureLevel = 0xb000;
    return 1;
}
