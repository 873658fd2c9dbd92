/*
 * A stand-in for three functions of Windows' gdi32.dll: SetEnhMetaFileBits,
 * DeleteEnhMetaFile and EnumEnhMetaFile. Linux has no gdi32, and Mono's own
 * config sends gdi32.dll to libgdiplus, which lacks them; NorvoZo's
 * SvgEmfConverter (and the example and tests) reach this library through a
 * <dllmap dll="gdi32.dll" target="libgdi32.so"/> beside their assemblies.
 *
 * A handle is a copy of the metafile's bytes. Nothing is played onto a device
 * context: EnumEnhMetaFile only walks the records ([MS-EMF] 2.3) and hands each
 * one to the callback, which is all the converter needs.
 *
 * Build: cc -shared -fPIC -O2 -o stubs/gdi32/libgdi32.so stubs/gdi32/gdi32.c
 */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define EMR_HEADER 1
#define EMR_EOF 14
#define EMF_SIGNATURE 0x464D4520u /* " EMF" */
#define HEADER_MIN 88             /* EMR_HEADER without the optional extensions */
#define SLACK 64                  /* zeroed tail: callers marshal fixed-size structs
                                     that may reach a little past a short last record */

typedef int (*enh_enum_proc)(void *hdc, void *handle_table, const void *record,
                             int n_obj, void *data);

typedef struct {
    uint32_t size;
    unsigned char bytes[]; /* size bytes of metafile, then SLACK zero bytes */
} emf_handle;

static uint32_t rd32(const unsigned char *p) {
    return (uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24;
}

static uint16_t rd16(const unsigned char *p) {
    return (uint16_t)(p[0] | p[1] << 8);
}

void *SetEnhMetaFileBits(unsigned int size, const unsigned char *bytes) {
    emf_handle *h;
    if (bytes == NULL || size < HEADER_MIN)
        return NULL;
    if (rd32(bytes) != EMR_HEADER || rd32(bytes + 40) != EMF_SIGNATURE)
        return NULL;
    uint32_t hsize = rd32(bytes + 4);
    if (hsize < HEADER_MIN || hsize > size || hsize % 4 != 0)
        return NULL;
    h = calloc(1, sizeof(emf_handle) + (size_t)size + SLACK);
    if (h == NULL)
        return NULL;
    h->size = size;
    memcpy(h->bytes, bytes, size);
    return h;
}

int DeleteEnhMetaFile(void *hemf) {
    free(hemf);
    return 1;
}

int EnumEnhMetaFile(void *hdc, void *hemf, enh_enum_proc proc, void *data, const void *rect) {
    emf_handle *h = hemf;
    (void)rect;
    if (h == NULL || proc == NULL)
        return 0;

    int n_handles = rd16(h->bytes + 56); /* EMR_HEADER.nHandles */
    void **table = calloc(n_handles > 0 ? (size_t)n_handles : 1, sizeof(void *));
    if (table == NULL)
        return 0;

    int result = 0;
    uint32_t off = 0;
    while (h->size - off >= 8) {
        const unsigned char *rec = h->bytes + off;
        uint32_t type = rd32(rec), rsize = rd32(rec + 4);
        if (rsize < 8 || rsize % 4 != 0 || rsize > h->size - off)
            break; /* malformed: stop without reading further */
        if (proc(hdc, table, rec, n_handles, data) == 0)
            break;
        if (type == EMR_EOF) {
            result = 1;
            break;
        }
        off += rsize;
    }
    free(table);
    return result;
}
