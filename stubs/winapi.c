/* Stand-in for the Windows API that IronArenaLauncher.exe imports (user32, gdi32, kernel32), for
 * runs under Mono on Linux. IronArenaLauncher.exe.config beside the exe maps the three DLL names
 * to this library. Only the imported functions are here:
 * - WritePrivateProfileStringW writes a key into an INI file (section and key names compared
 *   case-insensitively; the section or the file is created when missing).
 * - CreateCompatibleDC, CreateDIBSection, SelectObject, DeleteDC, DeleteObject keep a memory DC
 *   and a top-down 32-bit DIB in plain memory.
 * - UpdateLayeredWindow shows the DIB as the background pixmap of a child X window of its own
 *   over the form's X window (no alpha shaping, moving or resizing); the child selects no input,
 *   so clicks still reach the form.
 * - SetProcessDPIAware, ReleaseCapture, SendMessage give plain answers.
 * Build: gcc -shared -fPIC -o libarenawinapi.so winapi.c -lX11 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef struct { int32_t biSize, biWidth, biHeight; int16_t biPlanes, biBitCount;
                 int32_t biCompression, biSizeImage, biXPels, biYPels, biClrUsed, biClrImportant; } BIH;
typedef struct { int w, h; uint8_t *bits; } Dib;
typedef struct { Dib *secili; } Dc;
typedef struct { int32_t x, y; } Pt;

int SetProcessDPIAware(void) { return 1; }
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *h, int m, void *w, void *l) { return 0; }

void *CreateCompatibleDC(void *hdc) { return calloc(1, sizeof(Dc)); }
void *CreateDIBSection(void *hdc, BIH *bi, unsigned usage, void **bits, void *sec, unsigned off) {
    Dib *d = calloc(1, sizeof(Dib));
    d->w = bi->biWidth; d->h = bi->biHeight < 0 ? -bi->biHeight : bi->biHeight;
    d->bits = calloc((size_t)d->w * d->h, 4);
    *bits = d->bits;
    return d;
}
void *SelectObject(void *hdc, void *h) { Dc *dc = hdc; void *eski = dc->secili; dc->secili = h; return eski; }
int DeleteDC(void *hdc) { free(hdc); return 1; }
int DeleteObject(void *h) { Dib *d = h; free(d->bits); free(d); return 1; }

static Display *ekran;
static Window ana, cocuk;
static Pixmap resim;
static int rw, rh;

int UpdateLayeredWindow(void *hwnd, void *hdcDst, void *pptDst, Pt *psize, void *hdcSrc, Pt *pptSrc,
                        int key, void *blend, int flags) {
    Dc *dc = hdcSrc;
    if (!dc || !dc->secili) return 0;
    if (!ekran && !(ekran = XOpenDisplay(NULL))) return 0;
    int w = psize->x, h = psize->y, scr = DefaultScreen(ekran);
    Window pencere = (Window)(uintptr_t)hwnd;
    if (pencere != ana || w != rw || h != rh) {
        if (cocuk) { XDestroyWindow(ekran, cocuk); XFreePixmap(ekran, resim); }
        resim = XCreatePixmap(ekran, pencere, w, h, DefaultDepth(ekran, scr));
        XSetWindowAttributes at; at.background_pixmap = resim;
        cocuk = XCreateWindow(ekran, pencere, 0, 0, w, h, 0, CopyFromParent, InputOutput, CopyFromParent, CWBackPixmap, &at);
        XMapWindow(ekran, cocuk);
        ana = pencere; rw = w; rh = h;
    }
    XImage *img = XCreateImage(ekran, DefaultVisual(ekran, scr), DefaultDepth(ekran, scr), ZPixmap, 0,
                               (char *)dc->secili->bits, w, h, 32, w * 4);
    XPutImage(ekran, resim, DefaultGC(ekran, scr), img, 0, 0, 0, 0, w, h);
    img->data = NULL; XDestroyImage(img);
    XClearWindow(ekran, cocuk);
    XFlush(ekran);
    return 1;
}

/* UTF-16LE (as Mono passes CharSet.Unicode strings) to UTF-8. */
static char *utf8(const uint16_t *s) {
    size_t n = 0; while (s[n]) n++;
    char *o = malloc(n * 3 + 1), *p = o;
    for (size_t i = 0; i < n; i++) {
        unsigned c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) { c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00); }
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0; return o;
}

/* The text between a and b with blanks trimmed, compared with s ignoring case. */
static int ayni(const char *a, const char *b, const char *s) {
    while (a < b && (*a == ' ' || *a == '\t')) a++;
    while (b > a && (b[-1] == ' ' || b[-1] == '\t' || b[-1] == '\r')) b--;
    return (size_t)(b - a) == strlen(s) && strncasecmp(a, s, b - a) == 0;
}

int WritePrivateProfileStringW(const uint16_t *wsec, const uint16_t *wkey, const uint16_t *wval, const uint16_t *wfile) {
    char *sec = utf8(wsec), *key = utf8(wkey), *val = utf8(wval), *file = utf8(wfile);
    char *eski = NULL; long n = 0;
    FILE *f = fopen(file, "rb");
    if (f) { fseek(f, 0, SEEK_END); n = ftell(f); rewind(f); eski = malloc(n + 1); n = fread(eski, 1, n, f); fclose(f); }
    if (!eski) eski = malloc(1);
    eski[n] = 0;
    /* Walk the lines: find the section, then the key in it, or the end of the section's lines. */
    char *yer = NULL, *son = NULL; long bas = -1, bit = -1; int icinde = 0;
    for (char *p = eski; *p; ) {
        char *e = strchr(p, '\n'); char *sonra = e ? e + 1 : p + strlen(p); if (!e) e = sonra;
        char *t = p; while (t < e && (*t == ' ' || *t == '\t')) t++;
        if (*t == '[') {
            if (icinde) break;
            char *k = memchr(t, ']', e - t);
            if (k && ayni(t + 1, k, sec)) { icinde = 1; son = sonra; }
        } else if (icinde) {
            char *q = memchr(t, '=', e - t);
            if (q && ayni(t, q, key)) { yer = p; bas = p - eski; bit = sonra - eski; break; }
            if (t < e && *t != '\r') son = sonra;
        }
        p = sonra;
    }
    FILE *o = fopen(file, "wb");
    int ok = o != NULL;
    if (o) {
        if (yer) { fwrite(eski, 1, bas, o); fprintf(o, "%s=%s\r\n", key, val); fputs(eski + bit, o); }
        else if (son) { fwrite(eski, 1, son - eski, o); if (son > eski && son[-1] != '\n') fputs("\r\n", o); fprintf(o, "%s=%s\r\n", key, val); fputs(son, o); }
        else { fputs(eski, o); if (n > 0 && eski[n - 1] != '\n') fputs("\r\n", o); fprintf(o, "[%s]\r\n%s=%s\r\n", sec, key, val); }
        ok = fclose(o) == 0;
    }
    free(eski); free(sec); free(key); free(val); free(file);
    return ok;
}
