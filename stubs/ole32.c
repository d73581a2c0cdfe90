/* Stand-in for ole32.dll: COM start and stop, and CoCreateInstance, which finds a class's
 * in-process server in the stand-in registry, loads it and has its class factory make the object. */
#include "com.h"

HRESULT CoInitializeEx(void *reserved, uint32_t flags) { return S_OK; }

void CoUninitialize(void) { }

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *riid, void **ppv) {
    char id[40], line[1024], path[4096];
    void *library, *factory;
    HRESULT (*get_class_object)(const GUID *, const GUID *, void **);
    *ppv = NULL;
    guid_text(clsid, id);
    char *server = registry_lookup("clsid", id, 0, line, sizeof line);
    if (!server || !(library = dlopen(beside(server, path, sizeof path), RTLD_NOW))) { return REGDB_E_CLASSNOTREG; }
    if (!(get_class_object = (HRESULT (*)(const GUID *, const GUID *, void **))dlsym(library, "DllGetClassObject"))) { return REGDB_E_CLASSNOTREG; }
    HRESULT result = get_class_object(clsid, &IID_IClassFactory, &factory);
    if (result < 0) { return result; }
    result = METHOD(factory, 3, HRESULT (*)(void *, void *, const GUID *, void **))(factory, outer, riid, ppv);
    METHOD(factory, 2, uint32_t (*)(void *))(factory);
    return result;
}
