/* A sample explorer command, standing in for a third-party one: IExplorerCommand's GetTitle, which
 * names the count of the items that it is given, and GetIcon, which answers only without items. */
#include "com.h"

static const GUID IID_IExplorerCommand = {0xa08ce4d0, 0xfa25, 0x44ab, {0xb5, 0x7c, 0xc7, 0xb1, 0xc3, 0x23, 0xe0, 0xb9}};

static HRESULT get_title(Object *command, void *items, WCHAR **name) {
    char title[64] = "Sample command without a selection";
    uint32_t count;
    if (items && METHOD(items, 7, HRESULT (*)(void *, uint32_t *))(items, &count) == S_OK) { snprintf(title, sizeof title, "Sample command for %u item(s)", count); }
    *name = wide_copy(title);
    return S_OK;
}

static HRESULT get_icon(Object *command, void *items, WCHAR **icon) {
    *icon = items ? NULL : wide_copy("libsamplecommand.so,0");
    return items ? E_NOTIMPL : S_OK;
}

static void *command_vtbl[] = { object_query, object_add_ref, object_release, get_title, get_icon };

static HRESULT create_instance(Object *factory, void *outer, const GUID *riid, void **ppv) {
    return object_hand_out(object_new(sizeof(Object), command_vtbl, &IID_IExplorerCommand), riid, ppv);
}

HRESULT DllGetClassObject(const GUID *clsid, const GUID *riid, void **ppv) { return class_object(create_instance, riid, ppv); }
