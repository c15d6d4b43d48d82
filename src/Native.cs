/*
 * Declares the Win32 window, region and DWM functions used elsewhere, plus the COM shell
 * interfaces behind a folder picker. PickFolder creates the shell file dialog, puts it in folder
 * mode, opens it at an existing folder if one is given, and shows it modally. It returns the
 * chosen path, or null for one particular HRESULT from Show. Its finally block frees the returned
 * string and releases each COM object it obtained, whatever the outcome. The structs at the end
 * mirror native layouts field for field.
 */
using System;
using System.Runtime.InteropServices;

internal static partial class Native
{
    /// <summary>
    /// The W entry points take and return pointer-sized values, so window data keeps its full width
    /// in 64-bit processes.
    /// </summary>
    [DllImport("user32.dll", EntryPoint="GetWindowLongPtrW")]
    internal static extern IntPtr GetWindowLongPtr(IntPtr window, int index);
    [DllImport("user32.dll", EntryPoint="SetWindowLongPtrW")]
    internal static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);
    [DllImport("user32.dll", EntryPoint="SetWindowPos")]
    internal static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y,
                                             int width, int height, uint flags);
    [DllImport("user32.dll", EntryPoint="SetForegroundWindow")]
    internal static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll", EntryPoint="AllowSetForegroundWindow")]
    internal static extern bool AllowSetForegroundWindow(uint processId);
    [DllImport("user32.dll", EntryPoint="FindWindow", CharSet=CharSet.Unicode)]
    internal static extern IntPtr FindWindow(string className, string title);
    [DllImport("user32.dll", EntryPoint="GetForegroundWindow")]
    internal static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", EntryPoint="GetWindowThreadProcessId")]
    internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll", EntryPoint="IsIconic")]
    internal static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll", EntryPoint="GetWindowRect")]
    internal static extern bool GetWindowRect(IntPtr window, out Rect rect);
    [DllImport("gdi32.dll", EntryPoint="PtInRegion")]
    internal static extern bool PtInRegion(IntPtr region, int x, int y);
    /// <summary>
    /// Margins fields follow the native order left, right, top, bottom, which differs from Rect's
    /// left, top, right, bottom.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint="DwmExtendFrameIntoClientArea")]
    internal static extern int DwmExtendFrameIntoClientArea(IntPtr window,
                                                            ref Margins margins);
    [DllImport("user32.dll", EntryPoint="SetWindowRgn")]
    internal static extern int SetWindowRgn(IntPtr window, IntPtr region, bool redraw);
    [DllImport("gdi32.dll", EntryPoint="CreateRoundRectRgn")]
    internal static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom,
                                                     int width, int height);
    [DllImport("gdi32.dll", EntryPoint="DeleteObject")]
    internal static extern bool DeleteObject(IntPtr obj);
    [DllImport("user32.dll", EntryPoint="GetWindowRgn")]
    internal static extern int GetWindowRgn(IntPtr window, IntPtr region);
    [DllImport("gdi32.dll", EntryPoint="GetRgnBox")]
    internal static extern int GetRgnBox(IntPtr region, out Rect bounds);
    /// <summary>
    /// size is the byte count of value, which is a 4-byte int.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint="DwmSetWindowAttribute")]
    internal static extern int DwmSetWindowAttribute(IntPtr window, int attribute,
                                                     ref int value, int size);
    [DllImport("dwmapi.dll", EntryPoint="DwmGetWindowAttribute")]
    internal static extern int DwmGetWindowAttribute(IntPtr window, int attribute,
                                                     out int value, int size);
    [DllImport("user32.dll", EntryPoint="SetWindowCompositionAttribute")]
    internal static extern int SetWindowCompositionAttribute(IntPtr window,
                                                             ref Composition data);
    /// <summary>
    /// Methods are declared in native vtable order, starting with Show. COM calls go by slot
    /// position, so reordering or removing any entry would call the wrong native method.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("D57C7288-D4AD-4768-BE02-9D969532D960")]
    private interface IFileOpenDialog
    {
        /// <summary>
        /// PreserveSig returns Show's HRESULT instead of throwing, so its codes can be checked. The
        /// other methods throw a COMException on a failure HRESULT.
        /// </summary>
        [PreserveSig] int Show(IntPtr owner);
        void SetFileTypes(uint count, IntPtr types);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IntPtr events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        void GetFolder(out IShellItem item);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName(out IntPtr name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, int alignment);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
        void Close(int result);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(IntPtr filter);
        void GetResults(out IntPtr results);
        void GetSelectedItems(out IntPtr results);
    }
    /// <summary>
    /// The shell's file dialog class (CLSID_FileOpenDialog), created through COM and used through
    /// IFileOpenDialog.
    /// </summary>
    [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    private class FileOpenDialog { }
    /// <summary>
    /// Declared in native vtable order, like IFileOpenDialog, for the same reason.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    private interface IShellItem
    {
        void BindToHandler(IntPtr context, ref Guid handler, ref Guid iid, out IntPtr result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint kind, out IntPtr name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }
    /// <summary>
    /// PreserveSig=false turns a failed HRESULT, such as a path the shell cannot parse, into an
    /// exception.
    /// </summary>
    [DllImport("shell32.dll", CharSet=CharSet.Unicode, PreserveSig=false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr context,
                                                            ref Guid iid, out IShellItem item);
    /// <summary>
    /// initial may be null or a folder that does not exist; then the dialog opens at its default
    /// location.
    /// </summary>
    internal static string PickFolder(IntPtr owner, string initial, string title,
                                      string selectLabel)
    {
        var dialog = (IFileOpenDialog)new FileOpenDialog();
        IShellItem initialItem = null, result = null;
        IntPtr name = IntPtr.Zero;
        try {
            uint options;
            // The existing flags are read first so the new ones are ORed in rather than replacing
            // the defaults.
            dialog.GetOptions(out options);
            // Folders only, file system only, path must exist, not added to recent items.
            dialog.SetOptions(options | 0x20 | 0x40 | 0x800 | 0x2000000);
            dialog.SetTitle(title);
            dialog.SetOkButtonLabel(selectLabel);
            if (System.IO.Directory.Exists(initial)) {
                // The interface GUID is copied to a local because the native call takes it by
                // reference.
                var guid = typeof(IShellItem).GUID;
                SHCreateItemFromParsingName(initial, IntPtr.Zero, ref guid, out initialItem);
                dialog.SetFolder(initialItem);
            }
            int hr = dialog.Show(owner);
            // This HRESULT gives null instead of an exception. Any other negative HRESULT is
            // thrown.
            if (hr == unchecked((int)0x800704C7)) return null;
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
            dialog.GetResult(out result);
            // GetDisplayName allocates the string in COM task memory. The finally block frees it
            // after it has been copied into a managed string.
            result.GetDisplayName(0x80058000, out name);
            return Marshal.PtrToStringUni(name);
        } finally {
            if (name != IntPtr.Zero) Marshal.FreeCoTaskMem(name);
            if (result != null) Marshal.ReleaseComObject(result);
            if (initialItem != null) Marshal.ReleaseComObject(initialItem);
            // Releasing the dialog drops the wrapper's COM reference right away instead of waiting
            // for finalisation.
            Marshal.ReleaseComObject(dialog);
        }
    }
    [StructLayout(LayoutKind.Sequential)] internal struct Accent
    { internal int State, Flags, Color, Animation; }
    /// <summary>
    /// Data points at the attribute's payload and Size gives its byte count. That memory has to
    /// stay valid for the duration of the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct Composition
    { internal int Attribute; internal IntPtr Data; internal int Size; }
    [StructLayout(LayoutKind.Sequential)] internal struct Margins
    { internal int Left, Right, Top, Bottom; }
    /// <summary>
    /// Matches the native RECT filled by GetWindowRect and GetRgnBox.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct Rect
    { internal int Left, Top, Right, Bottom; }
}
