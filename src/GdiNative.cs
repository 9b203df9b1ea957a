/*
 * Declares P/Invoke signatures for Gdi32.dll functions that create, select, fill, query and free
 * GDI bitmaps and memory device contexts. GetObject has two overloads bound to the same export:
 * one fills a BITMAP structure and the other writes into an IntPtr.
 */
using System;
using System.Runtime.InteropServices;

internal sealed class GdiNative
{
    [DllImport("Gdi32.dll", EntryPoint = "DeleteObject")]
    public static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// GetIcon passes Marshal.SizeOf of the BITMAP type as size, so the call fills in the width,
    /// height and bits-per-pixel fields it reads.
    /// </summary>
    [DllImport("Gdi32.dll", EntryPoint = "GetObject")]
    public static extern int GetObject(IntPtr hObject, int size, out AppDynamic.Windows.BITMAP bitmap);

    [DllImport("Gdi32.dll", EntryPoint = "GetObject")]
    public static extern int GetObject(IntPtr hObject, int size, ref IntPtr buffer);

    [DllImport("Gdi32.dll", EntryPoint = "CreateCompatibleDC")]
    public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("Gdi32.dll", EntryPoint = "DeleteDC")]
    public static extern bool DeleteDC(IntPtr hdc);

    [DllImport("Gdi32.dll", EntryPoint = "CreateBitmap")]
    public static extern IntPtr CreateBitmap(int width, int height, uint planes, uint bitsPerPixel, IntPtr bits);

    /// <summary>
    /// Returns the object that was selected in the device context before. GetIcon keeps this value
    /// and selects it back when it has finished drawing into its two bitmaps.
    /// </summary>
    [DllImport("Gdi32.dll", EntryPoint = "SelectObject")]
    public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hObject);

    [DllImport("Gdi32.dll", EntryPoint = "PatBlt")]
    public static extern bool PatBlt(IntPtr hdc, int x, int y, int width, int height, RasterOperation rop);

    [DllImport("Gdi32.dll", EntryPoint = "GdiFlush")]
    public static extern bool GdiFlush();

    [DllImport("Gdi32.dll", EntryPoint = "CreateDIBSection")]
    public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bitmapInfo, uint usage, out IntPtr bits, IntPtr section, uint offset);

    /// <summary>
    /// bits points at a caller's buffer that holds the requested scan lines, or is zero to fill in
    /// bitmapInfo only.
    /// </summary>
    [DllImport("Gdi32.dll", EntryPoint = "GetDIBits")]
    public static extern int GetDIBits(IntPtr hdc, IntPtr hBitmap, uint start, uint lines, IntPtr bits, ref BITMAPINFO bitmapInfo, uint usage);
}
