/* A sample context-menu handler, standing in for a third-party shell extension: IShellExtInit and
 * IContextMenu. Its items name the folder that Initialize is given, and differ between a selection
 * (a data object given) and a folder background (none given). */
#include "com.h"

int SHGetPathFromIDListW(const void *pidl, WCHAR *path);
int InsertMenuW(void *menu, uint32_t position, uint32_t flags, uintptr_t id, const WCHAR *text);

/* Per mode, background then selection: each item's caption (none for the owner-drawn last one,
 * which only its help text names) and help text. A separator follows the first item. */
static const char *captions[2][4] = {
    { "New file in %s", "Paste\tCtrl+V", "New file in %s", NULL },
    { "Copy to %s", "Properties\tAlt+Enter", "Copy to %s", NULL },
};
static const char *help[2][4] = {
    { "Makes a file in %s", "Pastes into %s", "Makes a file in %s", "Refresh %s" },
    { "Copies the selection to %s", "Shows the selection's properties", "Copies the selection to %s", "Check against %s" },
};

/* Two interfaces: the IContextMenu vtable comes first, the IShellExtInit one second. */
typedef struct { void **menu_vtbl; void **init_vtbl; int refs; void *data; char folder[4096]; } Handler;

#define FROM_INIT(pointer) ((Handler *)((void ***)(pointer) - 1))

static uint32_t add_ref(Handler *handler) { return ++handler->refs; }

static uint32_t release(Handler *handler) {
    int left = --handler->refs;
    if (left == 0) {
        if (handler->data) { METHOD(handler->data, 2, uint32_t (*)(void *))(handler->data); }
        free(handler);
    }
    return left;
}

static HRESULT query(Handler *handler, const GUID *riid, void **ppv) {
    if (same_guid(riid, &IID_IUnknown) || same_guid(riid, &IID_IContextMenu)) { *ppv = &handler->menu_vtbl; }
    else if (same_guid(riid, &IID_IShellExtInit)) { *ppv = &handler->init_vtbl; }
    else { *ppv = NULL; return E_NOINTERFACE; }
    add_ref(handler);
    return S_OK;
}

static HRESULT query_context_menu(Handler *handler, void *menu, uint32_t index, uint32_t first, uint32_t last, uint32_t flags) {
    int selection = handler->data != NULL;
    char text[8192];
    WCHAR wide[8192];
    for (uint32_t offset = 0; offset < 4; offset++) {
        if (offset == 1) { InsertMenuW(menu, index++, MF_BYPOSITION | MF_SEPARATOR, 0, NULL); }
        const char *caption = captions[selection][offset];
        snprintf(text, sizeof text, caption ? caption : "", handler->folder);
        to_wide(text, wide, 8192);
        InsertMenuW(menu, index++, MF_BYPOSITION | (caption ? 0 : MF_OWNERDRAW), first + offset, wide);
    }
    return 4;
}

static HRESULT get_command_string(Handler *handler, uintptr_t offset, uint32_t type, uint32_t *reserved, WCHAR *name, uint32_t count) {
    if (type != GCS_HELPTEXTW || offset >= 4) { return E_INVALIDARG; }
    char text[8192];
    snprintf(text, sizeof text, help[handler->data != NULL][offset], handler->folder);
    to_wide(text, name, count);
    return S_OK;
}

static HRESULT init_query(void *init, const GUID *riid, void **ppv) { return query(FROM_INIT(init), riid, ppv); }
static uint32_t init_add_ref(void *init) { return add_ref(FROM_INIT(init)); }
static uint32_t init_release(void *init) { return release(FROM_INIT(init)); }

static HRESULT initialize(void *init, const void *folder, void *data, void *key) {
    Handler *handler = FROM_INIT(init);
    WCHAR path[260];
    if (folder && SHGetPathFromIDListW(folder, path)) { to_utf8(path, handler->folder, sizeof handler->folder); }
    if (data) { METHOD(data, 1, uint32_t (*)(void *))(data); handler->data = data; }
    return S_OK;
}

static void *menu_vtbl[] = { query, add_ref, release, query_context_menu, not_implemented, get_command_string };
static void *init_vtbl[] = { init_query, init_add_ref, init_release, initialize };

static HRESULT create_instance(Object *factory, void *outer, const GUID *riid, void **ppv) {
    Handler *handler = calloc(1, sizeof(Handler));
    handler->menu_vtbl = menu_vtbl; handler->init_vtbl = init_vtbl; handler->refs = 1;
    HRESULT result = query(handler, riid, ppv);
    release(handler);
    return result;
}

HRESULT DllGetClassObject(const GUID *clsid, const GUID *riid, void **ppv) { return class_object(create_instance, riid, ppv); }
