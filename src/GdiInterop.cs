using System;
using System.Runtime.InteropServices;

namespace AppDynamic.Windows
{
    /// <summary>
    /// BITMAP (wingdi.h), as filled by GetObject.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public IntPtr bmBits;
    }

    /// <summary>
    /// BITMAPINFOHEADER (wingdi.h).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>
    /// RECT (windef.h).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}

/// <summary>
/// Raster operation codes for PatBlt.
/// </summary>
internal enum RasterOperation : uint
{
    BLACKNESS = 0x00000042,
    WHITENESS = 0x00FF0062
}

/// <summary>
/// BITMAPINFO (wingdi.h) with its one-entry colour table (RGBQUAD bmiColors[1]).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct BITMAPINFO
{
    public AppDynamic.Windows.BITMAPINFOHEADER bmiHeader;
    public uint bmiColors;
}
