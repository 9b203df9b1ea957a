using System;
using System.Runtime.InteropServices;

namespace AppDynamic
{
    /// <summary>
    /// IShellFolder (shobjidl_core.h), declared in vtable order up to GetUIObjectOf, the last method
    /// ThumbnailProvider calls. Failed HRESULTs are thrown as COMException.
    /// </summary>
    [ComImport]
    [Guid("000214E6-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellFolder
    {
        /// <summary>
        /// pchEaten and pdwAttributes are optional pointers; the caller passes 0 (NULL) for both.
        /// </summary>
        void ParseDisplayName(IntPtr hwnd, IntPtr pbc, [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName,
                              uint pchEaten, out IntPtr ppidl, uint pdwAttributes);

        void EnumObjects(IntPtr hwnd, int grfFlags, out IntPtr ppenumIDList);

        void BindToObject(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);

        void BindToStorage(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);

        [PreserveSig]
        int CompareIDs(IntPtr lParam, IntPtr pidl1, IntPtr pidl2);

        void CreateViewObject(IntPtr hwndOwner, ref Guid riid, out IntPtr ppv);

        void GetAttributesOf(uint cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] apidl,
                             ref uint rgfInOut);

        /// <summary>
        /// rgfReserved is a reserved pointer; the caller passes 0 (NULL).
        /// </summary>
        void GetUIObjectOf(IntPtr hwndOwner, uint cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] apidl,
                           ref Guid riid, uint rgfReserved, out IntPtr ppv);
    }

    /// <summary>
    /// IExtractImage (shobjidl_core.h). GetLocation must be called before Extract.
    /// </summary>
    [ComImport]
    [Guid("BB2E617C-0920-11D1-9A0B-00C04FC2D6C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IExtractImage
    {
        /// <summary>
        /// cch is the size of pszPathBuffer in characters (WCHARs).
        /// </summary>
        void GetLocation(IntPtr pszPathBuffer, int cch, ref int pdwPriority, ref NativeSize prgSize,
                         int dwRecClrDepth, ref ExtractImageFlags pdwFlags);

        void Extract(out IntPtr phBmpThumbnail);
    }

    /// <summary>
    /// IShellItem (shobjidl_core.h). ThumbnailProvider calls none of its methods, it only queries
    /// the object for IShellItemImageFactory, so no methods are declared.
    /// </summary>
    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItem
    {
    }

    /// <summary>
    /// IShellItemImageFactory (shobjidl_core.h), Vista and later. GetImage returns its HRESULT.
    /// </summary>
    [ComImport]
    [Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(NativeSize size, ShellItemImageFlags flags, out IntPtr phbm);
    }

    /// <summary>
    /// IImageList (commoncontrols.h), declared in vtable order up to GetIconSize, the last method
    /// ThumbnailProvider calls. An IImageList pointer can be used where an HIMAGELIST is expected.
    /// Failed HRESULTs are thrown as COMException.
    /// </summary>
    [ComImport]
    [Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IImageList
    {
        void Add(IntPtr hbmImage, IntPtr hbmMask, out int pi);

        void ReplaceIcon(int i, IntPtr hicon, out int pi);

        void SetOverlayImage(int iImage, int iOverlay);

        void Replace(int i, IntPtr hbmImage, IntPtr hbmMask);

        void AddMasked(IntPtr hbmImage, int crMask, out int pi);

        /// <summary>
        /// pimldp points to an IMAGELISTDRAWPARAMS structure.
        /// </summary>
        void Draw(IntPtr pimldp);

        void Remove(int i);

        void GetIcon(int i, int flags, ref IntPtr picon);

        void GetImageInfo(int i, ref IMAGEINFO pImageInfo);

        void Copy(int iDst, [MarshalAs(UnmanagedType.IUnknown)] object punkSrc, int iSrc, int uFlags);

        void Merge(int i1, [MarshalAs(UnmanagedType.IUnknown)] object punk2, int i2, int dx, int dy, ref Guid riid, out IntPtr ppv);

        void Clone(ref Guid riid, out IntPtr ppv);

        /// <summary>
        /// prc points to a RECT.
        /// </summary>
        void GetImageRect(int i, IntPtr prc);

        void GetIconSize(ref int cx, ref int cy);
    }

    /// <summary>
    /// Shell32 imports used by ThumbnailProvider.
    /// </summary>
    internal sealed class ShellNativeMethods
    {
        [DllImport("shell32.dll")]
        public static extern int SHGetDesktopFolder([MarshalAs(UnmanagedType.Interface)] ref IShellFolder ppshf);

        /// <summary>
        /// Vista and later. A failed HRESULT is thrown as COMException.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        public static extern void SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string pszPath, IntPtr pbc,
                                                              [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
                                                              [MarshalAs(UnmanagedType.Interface)] out IShellItem ppv);

        /// <summary>
        /// The native return is a DWORD_PTR; callers only test it against zero (failure).
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHGetFileInfo(string pszPath, int dwFileAttributes, ref SHFILEINFO psfi, int cbFileInfo, uint uFlags);

        /// <summary>
        /// Imported by ordinal 727: before Vista SHGetImageList is not exported by name.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "#727")]
        public static extern int SHGetImageList(int iImageList, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IImageList ppv);
    }

    /// <summary>
    /// Interface identifiers. They are fields rather than read-only values because the calls take
    /// them by ref (REFIID).
    /// </summary>
    internal sealed class ShellInterfaceIds
    {
        public static Guid IID_IShellFolder = new Guid("000214E6-0000-0000-C000-000000000046");
        public static Guid IID_IExtractImage = new Guid("BB2E617C-0920-11D1-9A0B-00C04FC2D6C1");
        public static Guid IID_IShellItem = new Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE");
        public static Guid IID_IImageList = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");
    }

    /// <summary>
    /// SIZE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeSize
    {
        public int cx;
        public int cy;

        public NativeSize(int cx, int cy)
        {
            this.cx = cx;
            this.cy = cy;
        }
    }

    /// <summary>
    /// IEIFLAG_* values for IExtractImage.GetLocation.
    /// </summary>
    [Flags]
    internal enum ExtractImageFlags : uint
    {
        Aspect = 0x4,
        OriginalSize = 0x40,
        Quality = 0x200
    }

    /// <summary>
    /// SIIGBF values for IShellItemImageFactory.GetImage.
    /// </summary>
    [Flags]
    internal enum ShellItemImageFlags
    {
        BiggerSizeOk = 0x1,
        ThumbnailOnly = 0x8
    }

    /// <summary>
    /// ICONINFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct IconInfo
    {
        [MarshalAs(UnmanagedType.Bool)]
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }

    /// <summary>
    /// SHFILEINFOW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    /// <summary>
    /// User32 icon imports. Icons from CreateIconIndirect must be freed with DestroyIcon; the
    /// bitmaps GetIconInfo returns must be freed with DeleteObject.
    /// </summary>
    internal sealed class IconNativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr CreateIconIndirect(ref IconInfo iconInfo);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetIconInfo(IntPtr hIcon, out IconInfo iconInfo);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyIcon(IntPtr hIcon);
    }

    /// <summary>
    /// IMAGEINFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct IMAGEINFO
    {
        public IntPtr hbmImage;
        public IntPtr hbmMask;
        public int Unused1;
        public int Unused2;
        public Windows.RECT rcImage;
    }

    /// <summary>
    /// ILD_* drawing styles for ImageList_Draw and ImageList_DrawEx.
    /// </summary>
    [Flags]
    internal enum ImageListDrawFlags : uint
    {
        Transparent = 0x1,
        Mask = 0x10
    }

    /// <summary>
    /// COLORREF values with a special meaning for ImageList_DrawEx (CLR_DEFAULT).
    /// </summary>
    internal enum ImageListColor : uint
    {
        Default = 0xFF000000
    }
}
