/*
 * Stand-in for the Windows calls that Security.exe makes through DllImport, for Mono on Linux:
 * shell32's SHCreateItemFromParsingName with an image factory whose GetImage makes a real
 * thumbnail of the file through libgdiplus, gdi32's DeleteObject for that thumbnail, and
 * kernel32's SetThreadExecutionState. Security.exe.config maps the three DLLs to this library.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int w, h; } Size;
typedef struct Item Item;
typedef struct
{
    int (*query)(Item *self, const void *iid, void **out);
    unsigned (*addref)(Item *self);
    unsigned (*release)(Item *self);
    int (*image)(Item *self, Size size, unsigned flags, void **bmp);
} Table;
struct Item { const Table *vt; unsigned refs; uint16_t *path; };

/* libgdiplus, which takes UTF-16 paths and gives GpImage pointers that its FromHbitmap accepts. */
int GdipLoadImageFromFile(const uint16_t *path, void **img);
int GdipGetImageWidth(void *img, unsigned *w);
int GdipGetImageHeight(void *img, unsigned *h);
int GdipGetImageThumbnail(void *img, unsigned w, unsigned h, void **thumb, void *cb, void *data);
int GdipDisposeImage(void *img);

/* IUnknown and IShellItemImageFactory: {bcc18b79-ba16-442f-80c4-8a59c30c463b}. */
static const unsigned char unknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xc0, 0, 0, 0, 0, 0, 0, 0x46 };
static const unsigned char factory[16] = { 0x79, 0x8b, 0xc1, 0xbc, 0x16, 0xba, 0x2f, 0x44, 0x80, 0xc4, 0x8a, 0x59, 0xc3, 0x0c, 0x46, 0x3b };

static unsigned addref(Item *self) { return ++self->refs; }

static unsigned release(Item *self)
{
    unsigned n = --self->refs;
    if (n == 0) { free(self->path); free(self); }
    return n;
}

static int query(Item *self, const void *iid, void **out)
{
    if (memcmp(iid, unknown, 16) && memcmp(iid, factory, 16)) { *out = 0; return 0x80004002; }
    addref(self); *out = self; return 0;
}

/* Fits the picture within the asked size, keeping its aspect ratio. */
static int image(Item *self, Size size, unsigned flags, void **bmp)
{
    void *img; unsigned w, h;
    *bmp = 0;
    if (GdipLoadImageFromFile(self->path, &img)) return 0x80004005;
    GdipGetImageWidth(img, &w); GdipGetImageHeight(img, &h);
    double z = (double)size.w / w < (double)size.h / h ? (double)size.w / w : (double)size.h / h;
    if (z > 1) z = 1;
    int r = GdipGetImageThumbnail(img, w * z > 1 ? w * z : 1, h * z > 1 ? h * z : 1, bmp, 0, 0);
    GdipDisposeImage(img);
    return r ? 0x80004005 : 0;
}

static const Table table = { query, addref, release, image };

int SHCreateItemFromParsingName(const uint16_t *path, void *ctx, const void *iid, void **out)
{
    size_t n = 0;
    while (path[n]) n++;
    Item *item = calloc(1, sizeof(Item));
    item->vt = &table; item->refs = 1;
    item->path = malloc((n + 1) * 2); memcpy(item->path, path, (n + 1) * 2);
    int r = query(item, iid, out);
    release(item);
    return r;
}

int DeleteObject(void *h) { return GdipDisposeImage(h) == 0; }

static unsigned state;

unsigned SetThreadExecutionState(unsigned flags)
{
    unsigned old = state;
    state = flags;
    return old;
}
