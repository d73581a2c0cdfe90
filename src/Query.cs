/*
 * Loads a shell handler, either by class id or by binding one to a sample item, and has it fill a
 * fresh popup menu or describe itself, then turns what comes back into text. Run splits one
 * tab-separated argument, starts COM, picks one of three readers by mode and writes the reader's
 * string to the output file, or an error line if anything throws. ReadMenuText and
 * ReadVerbCaptions both call QueryContextMenu with command ids starting at 1, so an item's menu id
 * minus one is the offset handed back to GetCommandString. ReadExplorerCommands instead asks each
 * listed class for a title and an icon. Menus, COM objects and native buffers are released in
 * finally blocks, in reverse order of acquisition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace ShellMenuQuery {
    public static class Query {
        /// <summary>
        /// Makes menu APIs address items by zero-based position, not by command id.
        /// </summary>
        private const uint MF_BYPOSITION = 0x00000400;
        /// <summary>
        /// Asks GetMenuItemInfo to fill only the text fields, dwTypeData and cch.
        /// </summary>
        private const uint MIIM_STRING = 0x00000040;
        /// <summary>
        /// GetCommandString request types for the verb and the help text; the result buffer is read
        /// back as UTF-16.
        /// </summary>
        private const uint GCS_VERBW = 0x00000004;
        private const uint GCS_HELPTEXTW = 0x00000005;

        /// <summary>
        /// Used only by ReadVerbCaptions to turn the sample path into a shell item.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, out IShellItem item);

        [DllImport("ole32.dll")]
        private static extern int CoInitializeEx(IntPtr reserved, uint coInit);

        [DllImport("ole32.dll")]
        private static extern void CoUninitialize();

        /// <summary>
        /// Expects "classIds&lt;TAB&gt;samplePath&lt;TAB&gt;outputPath&lt;TAB&gt;mode". Returns 0
        /// on success, 1 after an exception and 2 when fewer than four fields arrive, in which case
        /// nothing is written.
        /// </summary>
        public static int Run(string argument) {
            string outputPath = null;
            // The result decides in finally whether CoUninitialize is owed; any non-negative
            // value, including "already initialized", counts as success.
            int initResult = CoInitializeEx(IntPtr.Zero, 2);
            try {
                if (argument == null) { argument = ""; }
                string[] parts = argument.Trim(new char[] { ' ', '\r', '\n' }).Split(new char[] { '\t' });
                if (parts.Length < 4) { return 2; }
                // Taken before any reader runs so the catch block can still report into the output
                // file.
                outputPath = parts[2];
                string result;
                // "verbs" uses only the sample path, "commands" uses the class id list, and every
                // other mode goes to ReadMenuText, where only "background" selects the
                // folder-background menu.
                if (parts[3] == "verbs") { result = ReadVerbCaptions(parts[1]); }
                else if (parts[3] == "commands") { result = ReadExplorerCommands(parts[0], parts[1], outputPath); }
                else { result = ReadMenuText(parts[0], parts[1], parts[3] == "background"); }
                // UTF8Encoding(false) writes no byte-order mark; a null result becomes an empty
                // file.
                File.WriteAllText(outputPath, result ?? "", new System.Text.UTF8Encoding(false));
                return 0;
            } catch (Exception exception) {
                try {
                    if (!String.IsNullOrEmpty(outputPath)) {
                        // For example, a missing class gives a line such as
                        // "EX:COMException:<message>"; a failure while writing this is swallowed
                        // so the exit code stays 1.
                        File.WriteAllText(outputPath, "EX:" + exception.GetType().Name + ":" + exception.Message, new System.Text.UTF8Encoding(false));
                    }
                } catch { }
                return 1;
            } finally {
                if (initResult >= 0) { CoUninitialize(); }
            }
        }

        /// <summary>
        /// Returns the distinct visible captions joined with " | ", or an empty string when any
        /// setup step fails.
        /// </summary>
        private static string ReadMenuText(string classId, string samplePath, bool background) {
            IntPtr pidl = IntPtr.Zero;
            IntPtr parentPidl = IntPtr.Zero;
            IntPtr itemPidl = IntPtr.Zero;
            IntPtr pidlArray = IntPtr.Zero;
            IntPtr dataObject = IntPtr.Zero;
            IntPtr menu = IntPtr.Zero;
            object rawHandler = null;
            try {
                uint attributes;
                // The parsed pidl is owned here and freed in finally unless ownership moves to
                // parentPidl.
                if (SHParseDisplayName(samplePath, IntPtr.Zero, out pidl, 0, out attributes) != 0 || pidl == IntPtr.Zero) { return ""; }
                if (background) {
                    // In background mode the folder itself is the context, so its pidl becomes the
                    // parent and pidl is cleared to keep it from being freed twice.
                    parentPidl = pidl;
                    pidl = IntPtr.Zero;
                } else {
                    // Item mode works on a copy: the clone is trimmed to the parent folder, while
                    // the item's last ID is cloned separately because ILFindLastID points into
                    // pidl.
                    parentPidl = ILClone(pidl);
                    if (parentPidl == IntPtr.Zero || !ILRemoveLastID(parentPidl)) { return ""; }
                    itemPidl = ILClone(ILFindLastID(pidl));
                    if (itemPidl == IntPtr.Zero) { return ""; }
                    // A one-element native array holding the child pidl, as SHCreateDataObject
                    // takes an array of relative IDs.
                    pidlArray = Marshal.AllocHGlobal(IntPtr.Size);
                    Marshal.WriteIntPtr(pidlArray, itemPidl);
                    Guid dataObjectId = new Guid("0000010E-0000-0000-C000-000000000046");
                    if (SHCreateDataObject(parentPidl, 1, pidlArray, IntPtr.Zero, ref dataObjectId, out dataObject) != 0 || dataObject == IntPtr.Zero) { return ""; }
                }
                // A malformed class id throws here and is reported by Run as an EX line.
                Type handlerType = Type.GetTypeFromCLSID(new Guid(classId));
                if (handlerType == null) { return ""; }
                rawHandler = Activator.CreateInstance(handlerType);
                // Initialize failures, including a handler without IShellExtInit, are ignored so
                // the menu can still be queried.
                try {
                    ((IShellExtInit)rawHandler).Initialize(parentPidl, dataObject, IntPtr.Zero);
                } catch { }
                // This cast throws for a class that is not a context menu handler, which ends up
                // in Run's catch.
                IContextMenu handler = (IContextMenu)rawHandler;
                menu = CreatePopupMenu();
                if (menu == IntPtr.Zero) { return ""; }
                // Command ids 1 through 32767 are offered; a negative HRESULT means the handler
                // added nothing usable.
                if (handler.QueryContextMenu(menu, 0, 1, 32767, 0x00000104) < 0) { return ""; }
                List<string> values = new List<string>();
                int count = GetMenuItemCount(menu);
                for (int index = 0; index < count; index++) {
                    uint state = GetMenuState(menu, (uint)index, MF_BYPOSITION);
                    // GetMenuState returns uint.MaxValue for a bad position, so bit 0x800 is
                    // tested only on a real state.
                    if (state != uint.MaxValue && (state & 0x00000800) != 0) { continue; }
                    // Three sources are tried in turn, plain menu text, then MENUITEMINFO text,
                    // then the handler's help string, so items without text can still be named.
                    string value = MenuString(menu, index);
                    if (String.IsNullOrEmpty(value)) { value = ItemInfoString(menu, index); }
                    if (String.IsNullOrEmpty(value)) { value = CommandHelp(handler, menu, index); }
                    if (String.IsNullOrEmpty(value)) { continue; }
                    // Duplicates are dropped, keeping the first position's order.
                    if (values.Contains(value)) { continue; }
                    values.Add(value);
                }
                return String.Join(" | ", values.ToArray());
            } finally {
                if (menu != IntPtr.Zero) { DestroyMenu(menu); }
                if (rawHandler != null) { try { Marshal.ReleaseComObject(rawHandler); } catch { } }
                if (dataObject != IntPtr.Zero) { Marshal.Release(dataObject); }
                if (pidlArray != IntPtr.Zero) { Marshal.FreeHGlobal(pidlArray); }
                if (itemPidl != IntPtr.Zero) { ILFree(itemPidl); }
                if (parentPidl != IntPtr.Zero) { ILFree(parentPidl); }
                if (pidl != IntPtr.Zero) { ILFree(pidl); }
            }
        }

        /// <summary>
        /// Produces one "verb&lt;TAB&gt;caption" line per item that has both, e.g. an item with id
        /// 3 and text "Open" yields the verb for offset 2 followed by "Open".
        /// </summary>
        private static string ReadVerbCaptions(string samplePath) {
            IShellItem item = null;
            object rawHandler = null;
            IntPtr menu = IntPtr.Zero;
            try {
                Guid itemId = new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe");
                if (SHCreateItemFromParsingName(samplePath, IntPtr.Zero, ref itemId, out item) != 0 || item == null) { return ""; }
                Guid handlerId = new Guid("3981e225-f559-11d3-8e3a-00c04f6837d5");
                Guid contextMenuId = new Guid("000214E4-0000-0000-C000-000000000046");
                IntPtr unknown;
                // The requested interface id is the same one IContextMenu declares below.
                if (item.BindToHandler(IntPtr.Zero, ref handlerId, ref contextMenuId, out unknown) != 0 || unknown == IntPtr.Zero) { return ""; }
                // The runtime wrapper takes its own reference, so the raw pointer from
                // BindToHandler is released at once.
                try { rawHandler = Marshal.GetObjectForIUnknown(unknown); }
                finally { Marshal.Release(unknown); }
                IContextMenu handler = (IContextMenu)rawHandler;
                menu = CreatePopupMenu();
                if (menu == IntPtr.Zero) { return ""; }
                if (handler.QueryContextMenu(menu, 0, 1, 32767, 0x00000100) < 0) { return ""; }
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                int count = GetMenuItemCount(menu);
                for (int index = 0; index < count; index++) {
                    System.Text.StringBuilder text = new System.Text.StringBuilder(512);
                    if (GetMenuString(menu, (uint)index, text, text.Capacity, MF_BYPOSITION) <= 0) { continue; }
                    uint id = GetMenuItemID(menu, index);
                    // GetMenuItemID gives uint.MaxValue for a submenu item, and 0 lies outside the
                    // 1..32767 range handed out above.
                    if (id == uint.MaxValue || id == 0) { continue; }
                    string verb = CommandString(handler, id - 1, GCS_VERBW);
                    if (String.IsNullOrEmpty(verb)) { continue; }
                    string label = text.ToString();
                    // Text after a tab is accelerator text and is cut off.
                    int tab = label.IndexOf('\t');
                    if (tab >= 0) { label = label.Substring(0, tab); }
                    // Tabs and line breaks in the verb are turned into spaces so each record stays
                    // on one line with exactly one tab.
                    builder.Append(verb.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')).Append('\t').Append(label.Trim()).Append('\n');
                }
                return builder.ToString();
            } finally {
                if (menu != IntPtr.Zero) { DestroyMenu(menu); }
                if (rawHandler != null) { try { Marshal.ReleaseComObject(rawHandler); } catch { } }
                if (item != null) { try { Marshal.ReleaseComObject(item); } catch { } }
            }
        }

        /// <summary>
        /// Every parsable id in the semicolon list yields "{clsid}&lt;TAB&gt;title&lt;TAB&gt;icon"
        /// when either value is non-empty; bad ids and classes that fail to load are skipped
        /// silently.
        /// </summary>
        private static string ReadExplorerCommands(string classIds, string samplePath, string outFile) {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // The output file is emptied first and each line is appended as found, so lines
            // already written stay on disk; Run later overwrites the file with the same text.
            File.WriteAllText(outFile, "", new System.Text.UTF8Encoding(false));
            IntPtr items = IntPtr.Zero;
            IntPtr itemPidl = IntPtr.Zero;
            try {
                uint itemAttributes;
                // The item array is optional: without a usable sample path, or if creation fails,
                // items stays zero and commands are asked without a selection.
                if (!String.IsNullOrEmpty(samplePath) && SHParseDisplayName(samplePath, IntPtr.Zero, out itemPidl, 0, out itemAttributes) == 0 && itemPidl != IntPtr.Zero) { SHCreateShellItemArrayFromIDLists(1, new IntPtr[] { itemPidl }, out items); }
                foreach (string rawId in (classIds ?? "").Split(new char[] { ';' })) {
                    Guid id;
                    if (!TryParseGuid(rawId, out id)) { continue; }
                    string title = "";
                    string icon = "";
                    object raw = null;
                    try {
                        Type type = Type.GetTypeFromCLSID(id);
                        if (type == null) { continue; }
                        raw = Activator.CreateInstance(type);
                        IExplorerCommand command = (IExplorerCommand)raw;
                        title = CommandText(command, items, true);
                        // An empty answer for the selection is retried with no selection, which
                        // some commands need before they return text.
                        if (title == "" && items != IntPtr.Zero) { title = CommandText(command, IntPtr.Zero, true); }
                        icon = CommandText(command, items, false);
                        if (icon == "" && items != IntPtr.Zero) { icon = CommandText(command, IntPtr.Zero, false); }
                    } catch { }
                    finally {
                        if (raw != null) { try { Marshal.ReleaseComObject(raw); } catch { } }
                    }
                    if (title == "" && icon == "") { continue; }
                    string line = id.ToString("B") + "\t" + OneLine(title) + "\t" + OneLine(icon) + "\n";
                    builder.Append(line);
                    File.AppendAllText(outFile, line, new System.Text.UTF8Encoding(false));
                }
                return builder.ToString();
            } finally {
                // The item array is a raw COM pointer, so it is released directly, not through a
                // runtime wrapper.
                if (items != IntPtr.Zero) { Marshal.Release(items); }
                if (itemPidl != IntPtr.Zero) { ILFree(itemPidl); }
            }
        }

        /// <summary>
        /// Returns the trimmed title or icon string, or "" on failure; the callee allocates the
        /// string and this method frees it with FreeCoTaskMem.
        /// </summary>
        private static string CommandText(IExplorerCommand command, IntPtr items, bool title) {
            IntPtr value = IntPtr.Zero;
            try {
                int result = title ? command.GetTitle(items, out value) : command.GetIcon(items, out value);
                if (result < 0 || value == IntPtr.Zero) { return ""; }
                return (Marshal.PtrToStringUni(value) ?? "").Trim();
            } catch {
                return "";
            } finally {
                if (value != IntPtr.Zero) { Marshal.FreeCoTaskMem(value); }
            }
        }

        /// <summary>
        /// Accepts any format the Guid constructor parses; empty or unparsable text yields false
        /// and Guid.Empty.
        /// </summary>
        private static bool TryParseGuid(string text, out Guid value) {
            value = Guid.Empty;
            text = (text ?? "").Trim();
            if (text == "") { return false; }
            try { value = new Guid(text); return true; } catch { return false; }
        }

        /// <summary>
        /// Keeps one value inside a single tab-separated field.
        /// </summary>
        private static string OneLine(string text) {
            return (text ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        /// <summary>
        /// Returns the raw, uncleaned string for the command at offset id, or "" on failure or
        /// exception.
        /// </summary>
        private static string CommandString(IContextMenu handler, uint id, uint type) {
            IntPtr pointer = Marshal.AllocHGlobal(1024);
            try {
                // 1024 bytes hold 512 UTF-16 characters; zeroing them guarantees a terminator even
                // when the handler writes nothing.
                for (int i = 0; i < 512; i++) { Marshal.WriteInt16(pointer, i * 2, 0); }
                if (handler.GetCommandString((UIntPtr)id, type, IntPtr.Zero, pointer, 512) < 0) { return ""; }
                return Marshal.PtrToStringUni(pointer);
            } catch {
                return "";
            } finally {
                Marshal.FreeHGlobal(pointer);
            }
        }

        /// <summary>
        /// Keeps the text before the first tab, trimmed: "Copy\tCtrl+C" becomes "Copy".
        /// </summary>
        private static string Clean(string text) {
            if (String.IsNullOrEmpty(text)) { return ""; }
            int tab = text.IndexOf('\t');
            if (tab >= 0) { text = text.Substring(0, tab); }
            return text.Trim();
        }

        private static string MenuString(IntPtr hmenu, int index) {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(512);
            // GetMenuString returns the copied character count, so zero means no text.
            if (GetMenuString(hmenu, (uint)index, builder, builder.Capacity, MF_BYPOSITION) <= 0) { return ""; }
            return Clean(builder.ToString());
        }

        private static string ItemInfoString(IntPtr hmenu, int index) {
            IntPtr pointer = Marshal.AllocHGlobal(1024);
            try {
                for (int i = 0; i < 512; i++) { Marshal.WriteInt16(pointer, i * 2, 0); }
                MENUITEMINFO info = new MENUITEMINFO();
                // cbSize tells the API which struct layout it was given, so it must match the
                // marshaled size.
                info.cbSize = (uint)Marshal.SizeOf(typeof(MENUITEMINFO));
                info.fMask = MIIM_STRING;
                info.dwTypeData = pointer;
                // cch is the buffer size in characters, matching the 512 zeroed above.
                info.cch = 512;
                if (!GetMenuItemInfo(hmenu, (uint)index, true, ref info)) { return ""; }
                return Clean(Marshal.PtrToStringUni(pointer));
            } finally {
                Marshal.FreeHGlobal(pointer);
            }
        }

        /// <summary>
        /// Last fallback: maps position to command id and asks the handler for help text at offset
        /// id - 1.
        /// </summary>
        private static string CommandHelp(IContextMenu handler, IntPtr hmenu, int index) {
            uint id = GetMenuItemID(hmenu, index);
            if (id == uint.MaxValue || id == 0) { return ""; }
            IntPtr pointer = Marshal.AllocHGlobal(1024);
            try {
                for (int i = 0; i < 512; i++) { Marshal.WriteInt16(pointer, i * 2, 0); }
                if (handler.GetCommandString((UIntPtr)(id - 1), GCS_HELPTEXTW, IntPtr.Zero, pointer, 512) < 0) { return ""; }
                return Clean(Marshal.PtrToStringUni(pointer));
            } finally {
                Marshal.FreeHGlobal(pointer);
            }
        }

        [DllImport("shell32.dll")]
        private static extern int SHCreateShellItemArrayFromIDLists(uint cidl, IntPtr[] rgpidl, out IntPtr ppsiItemArray);

        /// <summary>
        /// Methods bind to vtable slots in declared order after IUnknown, so reordering or
        /// inserting members here breaks every call.
        /// </summary>
        [ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IContextMenu {
            [PreserveSig] int QueryContextMenu(IntPtr hmenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);
            [PreserveSig] int InvokeCommand(IntPtr pici);
            [PreserveSig] int GetCommandString(UIntPtr idCmd, uint uType, IntPtr reserved, IntPtr name, uint cchMax);
        }

        /// <summary>
        /// Only the leading slots are declared, so GetTitle and GetIcon must stay first and in this
        /// order.
        /// </summary>
        [ComImport, Guid("a08ce4d0-fa25-44ab-b57c-c7b1c323e0b9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IExplorerCommand {
            [PreserveSig] int GetTitle(IntPtr psiItemArray, out IntPtr ppszName);
            [PreserveSig] int GetIcon(IntPtr psiItemArray, out IntPtr ppszIcon);
        }

        [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem {
            [PreserveSig] int BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        }

        [ComImport, Guid("000214E8-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellExtInit {
            [PreserveSig] int Initialize(IntPtr pidlFolder, IntPtr pdtobj, IntPtr hkeyProgID);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHParseDisplayName(string name, IntPtr pbc, out IntPtr pidl, uint sfgaoIn, out uint sfgaoOut);
        [DllImport("shell32.dll")]
        private static extern int SHCreateDataObject(IntPtr pidlFolder, uint cidl, IntPtr apidl, IntPtr inner, ref Guid riid, out IntPtr ppv);
        [DllImport("shell32.dll")]
        private static extern IntPtr ILClone(IntPtr pidl);
        [DllImport("shell32.dll")]
        private static extern IntPtr ILFindLastID(IntPtr pidl);
        [DllImport("shell32.dll")]
        private static extern bool ILRemoveLastID(IntPtr pidl);
        [DllImport("shell32.dll")]
        private static extern void ILFree(IntPtr pidl);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreatePopupMenu();
        [DllImport("user32.dll")]
        private static extern bool DestroyMenu(IntPtr hmenu);
        [DllImport("user32.dll")]
        private static extern int GetMenuItemCount(IntPtr hmenu);
        [DllImport("user32.dll")]
        private static extern uint GetMenuState(IntPtr hmenu, uint item, uint flags);
        [DllImport("user32.dll")]
        private static extern uint GetMenuItemID(IntPtr hmenu, int pos);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetMenuString(IntPtr hmenu, uint item, System.Text.StringBuilder sb, int cch, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMenuItemInfo(IntPtr hmenu, uint item, bool byPosition, ref MENUITEMINFO info);

        /// <summary>
        /// Field order and widths must follow the native layout, because the struct is passed by
        /// reference to GetMenuItemInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MENUITEMINFO {
            public uint cbSize; public uint fMask; public uint fType; public uint fState;
            public uint wID; public IntPtr hSubMenu; public IntPtr hbmpChecked; public IntPtr hbmpUnchecked;
            public IntPtr dwItemData; public IntPtr dwTypeData; public uint cch; public IntPtr hbmpItem;
        }
    }
}
