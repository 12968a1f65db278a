/*
 * Shows the Windows common file-open dialog through COM interop and returns the chosen file-system
 * path, or null when the user cancels. Pick adds flags to the default options, then sets the
 * title, button label and filters according to its mode. It then shows the dialog and reads the
 * result as a shell item, and any other failing HRESULT throws. Both COM objects are released in a
 * finally block whatever the outcome.
 */
using System;
using System.Runtime.InteropServices;

namespace QUADENIA.MELVERIO.Importing;

/// <summary>Modern Windows file-open dialog.</summary>
internal static partial class NativeFileDialog
{
    internal static string? Pick(bool folder, bool texture = false, bool media = false)
    {
        var dialog = (IFileDialog)new FileOpenDialog();
        IShellItem? item = null;
        try
        {
            dialog.GetOptions(out uint options);
            // Win32 FOS_ flags: force file-system items, keep the working directory, require
            // existing paths, and either pick folders or require an existing file.
            const uint forceFileSystem = 0x40, noChangeDir = 0x8, pathMustExist = 0x800, pickFolders = 0x20, fileMustExist = 0x1000;
            // Reading the current options first keeps the dialog's defaults.
            dialog.SetOptions(options | forceFileSystem | noChangeDir | pathMustExist | (folder ? pickFolders : fileMustExist));
            dialog.SetTitle(media ? "Choose a photo or video" : folder ? "Choose a model package or texture folder" : texture ? "Choose a material texture" : "Import a model");
            dialog.SetOkButtonLabel(media ? "Use media" : folder ? "Use folder" : texture ? "Use texture" : "Choose model");
            // Media takes precedence over texture, and a plain folder pick gets no filter. The
            // count must match the array length, because the marshaller sizes the array from that
            // parameter.
            if (media) dialog.SetFileTypes(1, [new() { Name = "Photos and videos", Pattern = "*.png;*.jpg;*.jpeg;*.mp4;*.m4v;*.mov;*.webm;*.avi;*.wmv" }]);
            else if (texture) dialog.SetFileTypes(1, [new() { Name = "Texture images", Pattern = "*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.tif;*.tiff;*.gif" }]);
            else if (!folder) dialog.SetFileTypes(3, [new() { Name = "3D models (GLB, FBX)", Pattern = "*.glb;*.fbx" }, new() { Name = "glTF binary (.glb)", Pattern = "*.glb" }, new() { Name = "FBX model (.fbx)", Pattern = "*.fbx" }]);

            // HRESULT_FROM_WIN32(ERROR_CANCELLED), which Show returns when the dialog is
            // dismissed.
            const int cancelled = unchecked((int)0x800704c7);
            int result = dialog.Show(IntPtr.Zero);
            if (result == cancelled) return null;
            Marshal.ThrowExceptionForHR(result);
            dialog.GetResult(out item);
            item.GetDisplayName(0x80058000 /* SIGDN_FILESYSPATH */, out IntPtr name);
            // The shell allocates the path with the COM task allocator, so it is copied into a
            // managed string and then freed.
            try { return Marshal.PtrToStringUni(name); }
            finally { Marshal.FreeCoTaskMem(name); }
        }
        finally
        {
            if (item != null) Marshal.FinalReleaseComObject(item);
            Marshal.FinalReleaseComObject(dialog);
        }
    }

    /// <summary>
    /// The shell's file-open dialog coclass (CLSID_FileOpenDialog). Creating it needs Windows COM;
    /// elsewhere the runtime refuses it and Pick fails through the caller's error path.
    /// </summary>
    [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    private class FileOpenDialog { }

    /// <summary>
    /// Mirrors COMDLG_FILTERSPEC: a display name and a semicolon-separated pattern, both as
    /// wide-string pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Filter { [MarshalAs(UnmanagedType.LPWStr)] public string Name; [MarshalAs(UnmanagedType.LPWStr)] public string Pattern; }

    /// <summary>
    /// Methods are called by vtable slot, so every member must stay declared in this order,
    /// starting with Show from IModalWindow, even those never used.
    /// </summary>
    [ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog
    {
        /// <summary>
        /// PreserveSig hands back the raw HRESULT so cancellation can be tested instead of raising
        /// an exception.
        /// </summary>
        [PreserveSig] int Show(IntPtr parent);
        void SetFileTypes(uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Filter[] filters);
        void SetFileTypeIndex(uint index); void GetFileTypeIndex(out uint index);
        void Advise(IntPtr events, out uint cookie); void Unadvise(uint cookie);
        void SetOptions(uint options); void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item); void SetFolder(IShellItem item); void GetFolder(out IShellItem item);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name); void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item); void AddPlace(IShellItem item, uint location);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result); void SetClientGuid(ref Guid id); void ClearClientData(); void SetFilter(IntPtr filter);
    }

    /// <summary>
    /// The same slot-order rule applies; only GetDisplayName is called.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr context, ref Guid handler, ref Guid iid, out IntPtr result);
        void GetParent(out IShellItem parent); void GetDisplayName(uint kind, out IntPtr name);
        void GetAttributes(uint mask, out uint attributes); void Compare(IShellItem other, uint hint, out int order);
    }
}
