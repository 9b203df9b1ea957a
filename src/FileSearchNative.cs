using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Kernel32 file search imports (the Unicode FindFirstFileW / FindNextFileW) used by DirectoryScanner.
/// A failed FindFirstFile returns an invalid FindHandle rather than throwing.
/// </summary>
internal sealed class FileSearchNative
{
    /// <summary>
    /// WIN32_FIND_DATAW: what FindFirstFile and FindNextFile report for one entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct FindData
    {
        public FileAttributeFlags Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint Reserved0;
        public uint Reserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string FileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string AlternateFileName;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern FindHandle FindFirstFile(string fileName, out FindData findData);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FindNextFile(FindHandle findHandle, out FindData findData);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FindClose(IntPtr findHandle);
}

/// <summary>
/// A search handle from FindFirstFile, closed with FindClose. IsInvalid is true for
/// INVALID_HANDLE_VALUE, which is what a failed search returns.
/// </summary>
internal sealed class FindHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    private FindHandle()
        : base(true)
    {
    }

    protected override bool ReleaseHandle()
    {
        return FileSearchNative.FindClose(handle);
    }
}

/// <summary>
/// The FILE_ATTRIBUTE_* values DirectoryScanner filters on.
/// </summary>
[Flags]
internal enum FileAttributeFlags : uint
{
    Hidden = 0x2,
    System = 0x4,
    Directory = 0x10,
    ReparsePoint = 0x400
}
