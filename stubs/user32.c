/* Stand-in for user32.dll: popup menus held in memory. Items are addressed by position, as every
 * caller here does. */
#include "com.h"

#define MIIM_STRING 0x40

typedef struct { uint32_t id, flags; WCHAR *text; } Item;
typedef struct { int count; Item items[256]; } Menu;
typedef struct {
    uint32_t cbSize, fMask, fType, fState, wID;
    void *hSubMenu, *hbmpChecked, *hbmpUnchecked;
    uintptr_t dwItemData;
    WCHAR *dwTypeData;
    uint32_t cch;
    void *hbmpItem;
} MENUITEMINFOW;

static Item *at(Menu *menu, uint32_t position) { return menu && position < (uint32_t)menu->count ? &menu->items[position] : NULL; }

static uint32_t copy_text(const WCHAR *text, WCHAR *buffer, uint32_t count) {
    uint32_t length = text ? wide_length(text) : 0;
    if (length >= count) { length = count - 1; }
    for (uint32_t i = 0; i < length; i++) { buffer[i] = text[i]; }
    buffer[length] = 0;
    return length;
}

Menu *CreatePopupMenu(void) { return calloc(1, sizeof(Menu)); }

int DestroyMenu(Menu *menu) {
    if (!menu) { return 0; }
    for (int i = 0; i < menu->count; i++) { free(menu->items[i].text); }
    free(menu);
    return 1;
}

int GetMenuItemCount(Menu *menu) { return menu ? menu->count : -1; }

uint32_t GetMenuState(Menu *menu, uint32_t position, uint32_t flags) {
    Item *item = at(menu, position);
    return item ? item->flags & MF_SEPARATOR : 0xFFFFFFFF;
}

uint32_t GetMenuItemID(Menu *menu, int position) {
    Item *item = at(menu, (uint32_t)position);
    return item ? item->id : 0xFFFFFFFF;
}

int GetMenuStringW(Menu *menu, uint32_t position, WCHAR *buffer, int count, uint32_t flags) {
    Item *item = at(menu, position);
    return item && count > 0 ? (int)copy_text(item->text, buffer, (uint32_t)count) : 0;
}

int GetMenuItemInfoW(Menu *menu, uint32_t position, int byPosition, MENUITEMINFOW *info) {
    Item *item = at(menu, position);
    if (!item) { return 0; }
    if ((info->fMask & MIIM_STRING) && info->dwTypeData && info->cch > 0) { info->cch = copy_text(item->text, info->dwTypeData, info->cch); }
    return 1;
}

/* An owner-drawn item or a separator keeps no text. */
int InsertMenuW(Menu *menu, uint32_t position, uint32_t flags, uintptr_t id, const WCHAR *text) {
    if (!menu || menu->count == 256) { return 0; }
    if (position > (uint32_t)menu->count) { position = menu->count; }
    memmove(&menu->items[position + 1], &menu->items[position], (menu->count - position) * sizeof(Item));
    Item *item = &menu->items[position];
    item->id = (uint32_t)id;
    item->flags = flags & MF_SEPARATOR;
    item->text = NULL;
    if (text && !(flags & (MF_SEPARATOR | MF_OWNERDRAW))) {
        item->text = malloc((wide_length(text) + 1) * 2);
        copy_text(text, item->text, wide_length(text) + 1);
    }
    menu->count++;
    return 1;
}
