/* Shared by the stand-in Windows shell and the sample shell extensions: COM types, interface ids,
 * a reference-counted object, UTF-16 strings and the stand-in registry beside the libraries. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define MF_BYPOSITION 0x400
#define MF_SEPARATOR 0x800
#define MF_OWNERDRAW 0x100
#define GCS_VERBW 4
#define GCS_HELPTEXTW 5

static const GUID IID_IUnknown = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IClassFactory = {0x00000001, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IDataObject = {0x0000010E, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IContextMenu = {0x000214E4, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IShellExtInit = {0x000214E8, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IShellItem = {0x43826d1e, 0xe718, 0x42ee, {0xbc, 0x55, 0xa1, 0xe2, 0x61, 0xc3, 0x7b, 0xfe}};
static const GUID BHID_SFUIObject = {0x3981e225, 0xf559, 0x11d3, {0x8e, 0x3a, 0x00, 0xc0, 0x4f, 0x68, 0x37, 0xd5}};

/* Calls slot n of a COM object's vtable as the given function type. */
#define METHOD(object, n, type) ((type)(*(void ***)(object))[n])

static inline int same_guid(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

/* A COM object with one interface besides IUnknown; objects of this kind start with it. */
typedef struct { void **vtbl; int refs; const GUID *iid; } Object;

static inline void *object_new(size_t size, void **vtbl, const GUID *iid) {
    Object *object = calloc(1, size);
    object->vtbl = vtbl; object->refs = 1; object->iid = iid;
    return object;
}
static inline uint32_t object_add_ref(Object *object) { return ++object->refs; }
static inline uint32_t object_release(Object *object) {
    int left = --object->refs;
    if (left == 0) { free(object); }
    return left;
}
static inline HRESULT object_query(Object *object, const GUID *riid, void **ppv) {
    if (!same_guid(riid, &IID_IUnknown) && !same_guid(riid, object->iid)) { *ppv = NULL; return E_NOINTERFACE; }
    object_add_ref(object);
    *ppv = object;
    return S_OK;
}
/* Hands a new object out as riid, or frees it when it lacks that interface. */
static inline HRESULT object_hand_out(Object *object, const GUID *riid, void **ppv) {
    HRESULT result = object_query(object, riid, ppv);
    object_release(object);
    return result;
}
/* The class object of a sample server, which makes one class: a factory whose CreateInstance is create. */
static inline HRESULT class_object(HRESULT (*create)(Object *, void *, const GUID *, void **), const GUID *riid, void **ppv) {
    static void *vtbl[] = { object_query, object_add_ref, object_release, NULL };
    vtbl[3] = create;
    return object_hand_out(object_new(sizeof(Object), vtbl, &IID_IClassFactory), riid, ppv);
}
/* Fills vtable slots that no caller uses, so that the later slots keep their places. */
static inline HRESULT not_implemented(void) { return E_NOTIMPL; }

/* Converts between UTF-8 and UTF-16 into a buffer of size bytes, always terminating it. */
static inline void convert(const char *to, const char *from, const void *in, size_t length, void *out, size_t size) {
    iconv_t cd = iconv_open(to, from);
    char *input = (char *)in, *output = out;
    size -= 2;
    iconv(cd, &input, &length, &output, &size);
    iconv_close(cd);
    output[0] = output[1] = 0;
}
static inline size_t wide_length(const WCHAR *text) { size_t n = 0; while (text[n]) { n++; } return n; }
static inline void to_utf8(const WCHAR *text, char *out, size_t size) { convert("UTF-8", "UTF-16LE", text, wide_length(text) * 2, out, size); }
static inline void to_wide(const char *text, WCHAR *out, size_t count) { convert("UTF-16LE", "UTF-8", text, strlen(text), out, count * 2); }
/* A UTF-16 copy in memory that .NET frees with Marshal.FreeCoTaskMem, which under Mono is free. */
static inline WCHAR *wide_copy(const char *text) {
    size_t count = strlen(text) + 1;
    WCHAR *copy = malloc(count * 2);
    to_wide(text, copy, count);
    return copy;
}

static inline void guid_text(const GUID *g, char *out) {
    sprintf(out, "{%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X}", g->a, g->b, g->c,
            g->d[0], g->d[1], g->d[2], g->d[3], g->d[4], g->d[5], g->d[6], g->d[7]);
}

/* The path of a file in the folder of the library that holds this code. */
static inline char *beside(const char *name, char *path, size_t size) {
    Dl_info info;
    dladdr((void *)beside, &info);
    snprintf(path, size, "%s", info.dli_fname);
    char *slash = strrchr(path, '/');
    snprintf(slash ? slash + 1 : path, size - (slash ? slash + 1 - path : 0), "%s", name);
    return path;
}

/* The stand-in registry, registry.txt, holds tab-separated lines "kind key value...". This gives
 * the value part of the n-th line of that kind and key (compared without case), or NULL. */
static inline char *registry_lookup(const char *kind, const char *key, int n, char *line, size_t size) {
    char path[4096];
    FILE *file = fopen(beside("registry.txt", path, sizeof path), "r");
    size_t kind_length = strlen(kind), key_length = strlen(key);
    char *value = NULL;
    while (file && !value && fgets(line, size, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (strncmp(line, kind, kind_length) == 0 && line[kind_length] == '\t'
                && strncasecmp(line + kind_length + 1, key, key_length) == 0
                && line[kind_length + 1 + key_length] == '\t' && n-- == 0) {
            value = line + kind_length + key_length + 2;
        }
    }
    if (file) { fclose(file); }
    return value;
}
