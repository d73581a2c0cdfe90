/* Stand-in for shell32.dll: ID lists over this machine's paths, one item per path component, a
 * data object, shell items whose context-menu handler is the stand-in shell's own menu of the
 * verbs that the stand-in registry lists for a file's extension, and shell item arrays. */
#include "com.h"
#include <limits.h>

int InsertMenuW(void *menu, uint32_t position, uint32_t flags, uintptr_t id, const WCHAR *text);

static unsigned item_size(const uint8_t *pidl) { return pidl[0] | pidl[1] << 8; }

HRESULT SHParseDisplayName(const WCHAR *name, void *bindContext, uint8_t **pidl, uint32_t attributesIn, uint32_t *attributesOut) {
    char path[PATH_MAX], full[PATH_MAX];
    *pidl = NULL;
    if (attributesOut) { *attributesOut = 0; }
    to_utf8(name, path, sizeof path);
    if (!realpath(path, full)) { return (HRESULT)0x80070002; }
    uint8_t *end = *pidl = malloc(strlen(full) * 2 + 2);
    for (char *part = strtok(full, "/"); part; part = strtok(NULL, "/")) {
        size_t length = strlen(part);
        end[0] = (length + 2) & 0xFF; end[1] = (length + 2) >> 8;
        memcpy(end + 2, part, length);
        end += length + 2;
    }
    end[0] = end[1] = 0;
    return S_OK;
}

uint8_t *ILFindLastID(uint8_t *pidl) {
    uint8_t *last = pidl;
    for (; pidl && item_size(pidl); pidl += item_size(pidl)) { last = pidl; }
    return last;
}

uint8_t *ILClone(const uint8_t *pidl) {
    if (!pidl) { return NULL; }
    size_t size = 2;
    while (item_size(pidl + size - 2)) { size += item_size(pidl + size - 2); }
    return memcpy(malloc(size), pidl, size);
}

int ILRemoveLastID(uint8_t *pidl) {
    if (!pidl || !item_size(pidl)) { return 0; }
    uint8_t *last = ILFindLastID(pidl);
    last[0] = last[1] = 0;
    return 1;
}

void ILFree(uint8_t *pidl) { free(pidl); }

int SHGetPathFromIDListW(const uint8_t *pidl, WCHAR *out) {
    char path[PATH_MAX] = "";
    for (; item_size(pidl); pidl += item_size(pidl)) {
        size_t length = strlen(path);
        snprintf(path + length, sizeof path - length, "/%.*s", item_size(pidl) - 2, (const char *)pidl + 2);
    }
    to_wide(path[0] ? path : "/", out, 260);
    return 1;
}

/* The data object only lives as long as the handler that holds it; no caller reads it. */
static void *data_object_vtbl[] = { object_query, object_add_ref, object_release };

HRESULT SHCreateDataObject(const uint8_t *folder, uint32_t count, const uint8_t **items, void *inner, const GUID *riid, void **ppv) {
    return object_hand_out(object_new(sizeof(Object), data_object_vtbl, &IID_IDataObject), riid, ppv);
}

/* The stand-in shell's own context menu for an item: the verbs of its file's extension. */
typedef struct { Object base; char extension[256]; int count; char verbs[64][256]; } ShellMenu;

static HRESULT shell_menu_query_context_menu(ShellMenu *menu, void *hmenu, uint32_t index, uint32_t first, uint32_t last, uint32_t flags) {
    char line[1024];
    WCHAR caption[1024];
    for (char *value; menu->count < 64 && first + menu->count <= last
            && (value = registry_lookup("verb", menu->extension, menu->count, line, sizeof line)); menu->count++) {
        char *tab = strchr(value, '\t');
        if (!tab) { break; }
        *tab = 0;
        snprintf(menu->verbs[menu->count], sizeof menu->verbs[0], "%s", value);
        to_wide(tab + 1, caption, 1024);
        InsertMenuW(hmenu, index + menu->count, MF_BYPOSITION, first + menu->count, caption);
    }
    return menu->count;
}

static HRESULT shell_menu_get_command_string(ShellMenu *menu, uintptr_t offset, uint32_t type, uint32_t *reserved, WCHAR *name, uint32_t count) {
    if (type != GCS_VERBW || offset >= (uintptr_t)menu->count) { return E_INVALIDARG; }
    to_wide(menu->verbs[offset], name, count);
    return S_OK;
}

static void *shell_menu_vtbl[] = { object_query, object_add_ref, object_release, shell_menu_query_context_menu, not_implemented, shell_menu_get_command_string };

typedef struct { Object base; char path[PATH_MAX]; } ShellItem;

static HRESULT bind_to_handler(ShellItem *item, void *bindContext, const GUID *handler, const GUID *riid, void **ppv) {
    if (!same_guid(handler, &BHID_SFUIObject)) { *ppv = NULL; return E_INVALIDARG; }
    ShellMenu *menu = object_new(sizeof(ShellMenu), shell_menu_vtbl, &IID_IContextMenu);
    char *name = strrchr(item->path, '/'), *dot = strrchr(name, '.');
    snprintf(menu->extension, sizeof menu->extension, "%s", dot ? dot : "");
    return object_hand_out(&menu->base, riid, ppv);
}

static void *shell_item_vtbl[] = { object_query, object_add_ref, object_release, bind_to_handler };

HRESULT SHCreateItemFromParsingName(const WCHAR *name, void *bindContext, const GUID *riid, void **ppv) {
    char path[PATH_MAX];
    *ppv = NULL;
    to_utf8(name, path, sizeof path);
    ShellItem *item = object_new(sizeof(ShellItem), shell_item_vtbl, &IID_IShellItem);
    if (realpath(path, item->path)) { return object_hand_out(&item->base, riid, ppv); }
    object_release(&item->base);
    return (HRESULT)0x80070002;
}

/* A shell item array; its callers here only count it. */
static const GUID IID_IShellItemArray = {0xb63ea76d, 0x1f85, 0x456f, {0xa1, 0x9c, 0x48, 0x15, 0x9e, 0xfa, 0x85, 0x8b}};

typedef struct { Object base; uint32_t count; } ItemArray;

static HRESULT get_count(ItemArray *items, uint32_t *count) { *count = items->count; return S_OK; }

static void *item_array_vtbl[] = { object_query, object_add_ref, object_release, not_implemented, not_implemented, not_implemented, not_implemented, get_count };

HRESULT SHCreateShellItemArrayFromIDLists(uint32_t count, const uint8_t **pidls, void **ppv) {
    ItemArray *items = object_new(sizeof(ItemArray), item_array_vtbl, &IID_IShellItemArray);
    items->count = count;
    *ppv = items;
    return S_OK;
}
