/*
 * Declares P/Invoke entry points into ComCtl32.dll for drawing image-list entries and reading
 * their image info. Each function has two overloads bound to the same exported name: one takes a
 * raw image-list handle and the other takes the IImageList COM interface.
 */
using System;
using System.Runtime.InteropServices;
using AppDynamic;

internal sealed class ComCtlNative
{
    [DllImport("ComCtl32.dll", EntryPoint = "ImageList_Draw")]
    public static extern bool ImageList_Draw(IntPtr imageList, int index, IntPtr hdc, int x, int y, ImageListDrawFlags style);

    [DllImport("ComCtl32.dll", EntryPoint = "ImageList_Draw")]
    public static extern bool ImageList_Draw(IImageList imageList, int index, IntPtr hdc, int x, int y, ImageListDrawFlags style);

    /// <summary>
    /// DrawEx scales the entry to width and height and takes background and foreground colors.
    /// GetIcon uses the IImageList overload twice, first with the mask style and then with the
    /// transparent style.
    /// </summary>
    [DllImport("ComCtl32.dll", EntryPoint = "ImageList_DrawEx")]
    public static extern bool ImageList_DrawEx(IntPtr imageList, int index, IntPtr hdc, int x, int y, int width, int height,
                                               ImageListColor background, ImageListColor foreground, ImageListDrawFlags style);

    [DllImport("ComCtl32.dll", EntryPoint = "ImageList_DrawEx")]
    public static extern bool ImageList_DrawEx(IImageList imageList, int index, IntPtr hdc, int x, int y, int width, int height,
                                               ImageListColor background, ImageListColor foreground, ImageListDrawFlags style);

    [DllImport("ComCtl32.dll", EntryPoint = "ImageList_GetImageInfo")]
    public static extern bool ImageList_GetImageInfo(IntPtr imageList, int index, ref IMAGEINFO imageInfo);

    [DllImport("ComCtl32.dll", EntryPoint = "ImageList_GetImageInfo")]
    public static extern bool ImageList_GetImageInfo(IImageList imageList, int index, ref IMAGEINFO imageInfo);
}
