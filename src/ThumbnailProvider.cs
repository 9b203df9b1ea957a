/*
 * Produces an encoded image for a file path, preferring the shell's thumbnail and falling back to
 * the file's system icon. GetThumbnailOrIcon uses IShellItemImageFactory when the OS major version
 * is 6 or later, and IExtractImage through IShellFolder before that. If no thumbnail comes back,
 * it draws the icon from the system image list whose icon size best fits the request. The source
 * is scaled onto a 32-bit ARGB canvas of the requested size, either cropped to fill or fitted with
 * bands. It is then saved as JPEG with the stored encoder parameters, or in the given format. The
 * constructor loads the image-list sizes once; native handles and COM objects are freed in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using AppDynamic;

internal sealed class ThumbnailProvider
{
    /// <summary>
    /// The two flags are complements of each other and are computed once, when the type is
    /// initialised, from the OS major version. Major version 6 is Windows Vista.
    /// </summary>
    private static bool IsVistaOrLater = Environment.OSVersion.Version.Major >= 6;
    private static bool IsPreVista = Environment.OSVersion.Version.Major < 6;

    private ImageCodecInfo _jpegCodec;
    /// <summary>
    /// Maps a system image-list id to its icon size in pixels and is filled by LoadImageListSizes.
    /// An id whose size query failed is absent, and GetImageListId searches only the ids that are
    /// present.
    /// </summary>
    private Dictionary<int, Size> _imageListSizes;
    private InterpolationMode _interpolationMode;
    private EncoderParameters _encoderParameters;
    private TraceSource _traceSource;

    public ThumbnailProvider()
    {
        SetInterpolationMode(InterpolationMode.HighQualityBicubic);

        // Quality 70 and color depth 16 apply only when the output format is JPEG, where they are
        // passed to Save together with the codec found below.
        EncoderParameters parameters = new EncoderParameters();
        parameters.Param = new EncoderParameter[]
        {
            new EncoderParameter(Encoder.Quality, 70L),
            new EncoderParameter(Encoder.ColorDepth, 16L)
        };
        SetEncoderParameters(parameters);

        // Stays null when no installed encoder reports the MIME type image/jpeg.
        _jpegCodec = GetEncoder("image/jpeg");
        // This runs inside the constructor, before SetTraceSource can be called, so errors from
        // loading the sizes are not traced. Per-id failures are skipped, and only a failure
        // outside the per-id handler is rethrown.
        LoadImageListSizes();
    }

    public InterpolationMode GetInterpolationMode()
    {
        return _interpolationMode;
    }

    public void SetInterpolationMode(InterpolationMode interpolationMode)
    {
        _interpolationMode = interpolationMode;
    }

    public EncoderParameters GetEncoderParameters()
    {
        return _encoderParameters;
    }

    public void SetEncoderParameters(EncoderParameters encoderParameters)
    {
        _encoderParameters = encoderParameters;
    }

    /// <summary>
    /// Linear search over the installed encoders by exact, case-sensitive MIME type match,
    /// returning null when none matches.
    /// </summary>
    private static ImageCodecInfo GetEncoder(string mimeType)
    {
        foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
        {
            if (codec.MimeType == mimeType)
            {
                return codec;
            }
        }
        return null;
    }

    public TraceSource GetTraceSource()
    {
        return _traceSource;
    }

    public void SetTraceSource(TraceSource traceSource)
    {
        _traceSource = traceSource;
    }

    /// <summary>
    /// Tracing is optional: with no TraceSource set, messages are dropped.
    /// </summary>
    private void WriteTrace(TraceEventType eventType, string message)
    {
        if (GetTraceSource() != null)
        {
            GetTraceSource().TraceEvent(eventType, 0, message);
        }
    }

    /// <summary>
    /// Walks the shell namespace in this order: desktop folder, directory parsed to a PIDL, bind to
    /// that folder, file name parsed to a child PIDL, a request for IExtractImage, then GetLocation
    /// and Extract. Failures up to the wrapping of the parent folder are traced and rethrown. Later
    /// failures are only traced and lead to a null result.
    /// </summary>
    private Bitmap GetShellFolderThumbnail(string path, Size size, int colorDepth)
    {
        Bitmap bitmap = null;
        IShellFolder desktopFolder = null;
        IntPtr folderPidl = IntPtr.Zero;
        IntPtr filePidl = IntPtr.Zero;
        IShellFolder parentFolder = null;
        IntPtr parentFolderPtr = IntPtr.Zero;
        IntPtr extractImagePtr = IntPtr.Zero;
        IExtractImage extractImage = null;
        IntPtr hBitmap = IntPtr.Zero;
        IntPtr locationBuffer = IntPtr.Zero;
        string directoryName = string.Empty;
        string fileName = string.Empty;

        try
        {
            try
            {
                directoryName = Path.GetDirectoryName(path);
            }
            catch (Exception)
            {
                WriteTrace(TraceEventType.Error, string.Format("Failed to GetDirectoryName for '{0}'.", path));
                throw;
            }

            try
            {
                fileName = Path.GetFileName(path);
            }
            catch (Exception)
            {
                WriteTrace(TraceEventType.Error, string.Format("Failed to GetFileName for '{0}'.", path));
                throw;
            }

            // A nonzero HRESULT from SHGetDesktopFolder becomes a bare COMException, which
            // GetThumbnailOrIcon catches and traces.
            if (ShellNativeMethods.SHGetDesktopFolder(ref desktopFolder) != 0)
            {
                throw new COMException();
            }

            try
            {
                desktopFolder.ParseDisplayName(IntPtr.Zero, IntPtr.Zero, directoryName, 0u, out folderPidl, 0u);
            }
            catch (COMException)
            {
                WriteTrace(TraceEventType.Error, string.Format("Failed to Parse Display Name for '{0}'.", directoryName));
                throw;
            }

            try
            {
                // The bound folder comes back as a raw interface pointer. It is wrapped below, and
                // the pointer itself is also released separately in finally.
                desktopFolder.BindToObject(folderPidl, IntPtr.Zero, ref ShellInterfaceIds.IID_IShellFolder, out parentFolderPtr);
            }
            catch (COMException)
            {
                WriteTrace(TraceEventType.Error, string.Format("Failed to BindToObject '{0}'.", directoryName));
                throw;
            }

            try
            {
                parentFolder = (IShellFolder)Marshal.GetTypedObjectForIUnknown(parentFolderPtr, typeof(IShellFolder));
            }
            catch (COMException)
            {
                WriteTrace(TraceEventType.Error, string.Format("Failed to GetTypedObjectForIUnknown for '{0}'.", path));
                throw;
            }

            try
            {
                // Unlike the steps above, a failure here is only traced and not rethrown. filePidl
                // then stays zero and is what the GetUIObjectOf call below receives.
                parentFolder.ParseDisplayName(IntPtr.Zero, IntPtr.Zero, fileName, 0u, out filePidl, 0u);
            }
            catch (COMException)
            {
                WriteTrace(TraceEventType.Error, string.Format("Failed to Parse Display Name for '{0}'.", path));
            }

            try
            {
                // A failure here leaves extractImagePtr at zero, which the check below treats as
                // "no thumbnail", and null is returned.
                parentFolder.GetUIObjectOf(IntPtr.Zero, 1u, new IntPtr[] { filePidl }, ref ShellInterfaceIds.IID_IExtractImage, 0u, out extractImagePtr);
            }
            catch (Exception)
            {
                WriteTrace(TraceEventType.Verbose, string.Format("There is no UI object for the specified file '{0}'.", path));
            }

            if (extractImagePtr == IntPtr.Zero)
            {
                WriteTrace(TraceEventType.Verbose, string.Format("There is no thumbnail for the specified file '{0}'.", path));
            }
            else
            {
                extractImage = (IExtractImage)Marshal.GetTypedObjectForIUnknown(extractImagePtr, typeof(IExtractImage));

                // GetLocation takes the size and flags by reference, so the extractor may change
                // them. The values it writes back are not read afterwards.
                NativeSize thumbnailSize = default(NativeSize);
                thumbnailSize.cx = size.Width;
                thumbnailSize.cy = size.Height;
                ExtractImageFlags flags = ExtractImageFlags.Aspect | ExtractImageFlags.OriginalSize | ExtractImageFlags.Quality;
                // 260 wide characters (520 bytes), the classic MAX_PATH length, for the location
                // string that GetLocation writes.
                locationBuffer = Marshal.AllocHGlobal(260 * sizeof(char));
                int priority = 0;

                try
                {
                    // GetLocation must run before Extract. If either one throws, the outer catch
                    // traces the error and hBitmap is still zero, so bitmap ends up null rather
                    // than the method failing.
                    extractImage.GetLocation(locationBuffer, 260, ref priority, ref thumbnailSize, colorDepth, ref flags);
                    try
                    {
                        extractImage.Extract(out hBitmap);
                    }
                    catch (Exception)
                    {
                        hBitmap = IntPtr.Zero;
                        WriteTrace(TraceEventType.Error, string.Format("There is no thumbnail for the specified folder '{0}'.", path));
                        throw;
                    }
                }
                catch (Exception)
                {
                    WriteTrace(TraceEventType.Verbose, string.Format("Can not locate the specified file '{0}'.", path));
                }

                if (hBitmap != IntPtr.Zero)
                {
                    // FromHbitmap copies the pixels into a managed Bitmap, which is why the GDI
                    // bitmap can still be deleted in finally.
                    bitmap = Image.FromHbitmap(hBitmap);
                }
                else
                {
                    bitmap = null;
                }
            }

            return bitmap;
        }
        finally
        {
            // Each COM wrapper made by GetTypedObjectForIUnknown and the raw pointer it came from
            // are released independently, and each is released only if it was set.
            if (desktopFolder != null)
            {
                Marshal.FinalReleaseComObject(desktopFolder);
                desktopFolder = null;
            }
            if (parentFolder != null)
            {
                Marshal.FinalReleaseComObject(parentFolder);
                parentFolder = null;
            }
            if (extractImage != null)
            {
                Marshal.FinalReleaseComObject(extractImage);
                extractImage = null;
            }
            if (folderPidl != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(folderPidl);
                folderPidl = IntPtr.Zero;
            }
            if (filePidl != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(filePidl);
                filePidl = IntPtr.Zero;
            }
            if (parentFolderPtr != IntPtr.Zero)
            {
                Marshal.Release(parentFolderPtr);
                parentFolderPtr = IntPtr.Zero;
            }
            if (extractImagePtr != IntPtr.Zero)
            {
                Marshal.Release(extractImagePtr);
                extractImagePtr = IntPtr.Zero;
            }
            if (locationBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(locationBuffer);
                locationBuffer = IntPtr.Zero;
            }
            if (hBitmap != IntPtr.Zero && GdiNative.DeleteObject(hBitmap))
            {
                hBitmap = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Creates an IShellItem for the path, wraps it as IShellItemImageFactory and asks for a
    /// thumbnail-only image at the requested size. A COMException from any of these steps is traced
    /// as "no thumbnail" and null is returned, so the caller falls back to the icon. size is passed
    /// by reference but is not changed here.
    /// </summary>
    private Bitmap GetShellItemThumbnail(string path, ref Size size)
    {
        IShellItem shellItem = null;
        IShellItemImageFactory imageFactory = null;
        Bitmap bitmap = null;
        IntPtr hBitmap = IntPtr.Zero;
        IntPtr shellItemPtr = IntPtr.Zero;

        try
        {
            try
            {
                ShellNativeMethods.SHCreateItemFromParsingName(path, IntPtr.Zero, ShellInterfaceIds.IID_IShellItem, out shellItem);

                try
                {
                    // GetIUnknownForObject adds a reference to the pointer it returns, so that
                    // pointer is released separately in finally, apart from the two wrappers.
                    shellItemPtr = Marshal.GetIUnknownForObject(shellItem);
                    imageFactory = (IShellItemImageFactory)Marshal.GetTypedObjectForIUnknown(shellItemPtr, typeof(IShellItemImageFactory));
                }
                catch (COMException)
                {
                    WriteTrace(TraceEventType.Error, string.Format("Failed to GetTypedObjectForIUnknown for '{0}'.", path));
                    throw;
                }

                NativeSize thumbnailSize = new NativeSize(size.Width, size.Height);
                // A failing HRESULT is raised through Marshal.ThrowExceptionForHR; when it maps to
                // a COMException, the catch below traces it and the method returns null.
                Marshal.ThrowExceptionForHR(imageFactory.GetImage(thumbnailSize, ShellItemImageFlags.BiggerSizeOk | ShellItemImageFlags.ThumbnailOnly, out hBitmap));
                // The managed copy outlives hBitmap, which finally deletes whether or not this
                // line ran.
                bitmap = Image.FromHbitmap(hBitmap);
            }
            catch (COMException)
            {
                WriteTrace(TraceEventType.Verbose, string.Format("No thumbnail is available for '{0}'.", path));
            }
        }
        finally
        {
            if (hBitmap != IntPtr.Zero && GdiNative.DeleteObject(hBitmap))
            {
                hBitmap = IntPtr.Zero;
            }
            if (shellItem != null)
            {
                Marshal.FinalReleaseComObject(shellItem);
                shellItem = null;
            }
            if (imageFactory != null)
            {
                Marshal.FinalReleaseComObject(imageFactory);
                imageFactory = null;
            }
            if (shellItemPtr != IntPtr.Zero)
            {
                Marshal.Release(shellItemPtr);
                shellItemPtr = IntPtr.Zero;
            }
        }
        return bitmap;
    }

    /// <summary>
    /// The result starts as None and is set to Thumbnail or Icon before any drawing happens. After
    /// a later failure, the result can therefore report a format while no data has been set.
    /// </summary>
    public ThumbnailResult GetThumbnailOrIcon(string path, Size size, ImageFormat thumbnailFormat, ImageFormat iconFormat, bool crop)
    {
        Bitmap source = null;
        ThumbnailResult result = new ThumbnailResult();
        result.SetOutputFormat(OutputFormat.None);

        try
        {
            try
            {
                ImageFormat format;
                // The thumbnail methods receive size unchanged, so the canvas always has the
                // caller's requested dimensions.
                if (IsVistaOrLater)
                {
                    source = GetShellItemThumbnail(path, ref size);
                }
                else
                {
                    source = GetShellFolderThumbnail(path, size, 32);
                }
                // If GetIcon also returns null, reading source.Size below throws, and the outer
                // catch traces it.
                result.SetOutputFormat(OutputFormat.Thumbnail);
                format = thumbnailFormat;

                if (source == null)
                {
                    source = GetIcon(path, size);
                    result.SetOutputFormat(OutputFormat.Icon);
                    format = iconFormat;
                }

                // 1 MiB is only the stream's starting capacity; it grows as needed, and ToArray
                // later copies only the bytes that were written.
                using (MemoryStream stream = new MemoryStream(1048576))
                using (Bitmap target = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics graphics = Graphics.FromImage(target))
                    {
                        graphics.InterpolationMode = GetInterpolationMode();
                        // The == comparison is by reference, so only the ImageFormat.Jpeg and
                        // ImageFormat.Png instances match and any other format skips the clear.
                        // JPEG gets a black fill because it has no alpha channel, while PNG keeps
                        // transparency.
                        if (format == ImageFormat.Jpeg)
                        {
                            graphics.Clear(Color.Black);
                        }
                        else if (format == ImageFormat.Png)
                        {
                            graphics.Clear(Color.Transparent);
                        }

                        Size sourceSize = source.Size;
                        float scaleX = (float)size.Width / sourceSize.Width;
                        float scaleY = (float)size.Height / sourceSize.Height;

                        if (crop)
                        {
                            RectangleF destination = new RectangleF(0f, 0f, size.Width, size.Height);
                            RectangleF sourceArea;
                            // Crop fills the whole target and trims the source on the axis that
                            // overflows. For a 400x200 source and a 100x100 target, scaleX is 0.25
                            // and scaleY is 0.5, so width = 400 / 0.5 * 0.25 = 200 and left = 100.
                            // The middle 200x200 of the source then fills the target.
                            if (scaleX < scaleY)
                            {
                                float width = sourceSize.Width / scaleY * scaleX;
                                float left = (sourceSize.Width - width) / 2f;
                                sourceArea = new RectangleF(left, 0f, width, sourceSize.Height);
                            }
                            else
                            {
                                // Equal scales also land here. In that case height becomes the
                                // full source height and top is 0, so the whole source is used.
                                float height = sourceSize.Height / scaleX * scaleY;
                                float top = (sourceSize.Height - height) / 2f;
                                sourceArea = new RectangleF(0f, top, sourceSize.Width, height);
                            }

                            try
                            {
                                graphics.DrawImage(source, destination, sourceArea, GraphicsUnit.Pixel);
                            }
                            catch (AccessViolationException ex)
                            {
                                Console.WriteLine(ex.Message);
                            }
                        }
                        else
                        {
                            RectangleF sourceArea = new RectangleF(0f, 0f, source.Width, source.Height);
                            RectangleF destination;
                            // Fit keeps the whole source and leaves bands on the short axis. For a
                            // 400x200 source and a 100x100 target, height = 100 / 0.5 * 0.25 = 50
                            // and top = 25, so the image occupies a centred 100x50 strip.
                            if (scaleX < scaleY)
                            {
                                float height = size.Height / scaleY * scaleX;
                                float top = (size.Height - height) / 2f;
                                destination = new RectangleF(0f, top, size.Width, height);
                            }
                            else
                            {
                                float width = size.Width / scaleX * scaleY;
                                float left = (size.Width - width) / 2f;
                                destination = new RectangleF(left, 0f, width, size.Height);
                            }
                            graphics.DrawImage(source, destination, sourceArea, GraphicsUnit.Pixel);
                        }
                    }

                    // JPEG output goes through the found codec with the quality and color-depth
                    // parameters, while other formats use the format's default encoder.
                    if (format == ImageFormat.Jpeg)
                    {
                        target.Save(stream, _jpegCodec, GetEncoderParameters());
                    }
                    else
                    {
                        target.Save(stream, format);
                    }
                    result.SetData(stream.ToArray());
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the try is traced here and not rethrown, so the caller
                // always receives a result object.
                WriteTrace(TraceEventType.Error, string.Format("Failed to GetThumbnailOrIcon '{0}'.\n\n{1}\n\n{2}", path, ex.Message, ex.StackTrace.ToString()));
            }
        }
        finally
        {
            // The source bitmap, whether a thumbnail or an icon, is owned by this method and
            // disposed on every path.
            if (source != null)
            {
                source.Dispose();
                source = null;
            }
        }
        return result;
    }

    /// <summary>
    /// Draws the file's system icon as a 32-bit ARGB bitmap no larger than 256 pixels on either
    /// side. It returns null when drawing fails inside the Vista branch, or when GetIconInfo fails
    /// in the older branch.
    /// </summary>
    private Bitmap GetIcon(string path, Size size)
    {
        IconInfo iconInfo = default(IconInfo);

        // Caps the larger side at 256 while keeping the aspect ratio; for example, a 512x256
        // request becomes 256x128. size is a copy, so the caller's canvas keeps its full size and
        // scales the icon up to fill it.
        if (size.Width > 256 || size.Height > 256)
        {
            if (size.Width > size.Height)
            {
                size.Height = (int)(256f * ((float)size.Height / size.Width));
                size.Width = 256;
            }
            else
            {
                size.Width = (int)(256f * ((float)size.Width / size.Height));
                size.Height = 256;
            }
        }

        SHFILEINFO fileInfo = default(SHFILEINFO);
        uint sysIconIndexFlag = 16384u;
        uint useFileAttributesFlag = 16u;
        int normalFileAttribute = 128;
        // Combining the use-file-attributes flag with the normal-file attribute makes
        // SHGetFileInfo choose the icon from the path's name instead of opening the file, and it
        // returns the index into the system image list.
        uint flags = sysIconIndexFlag | useFileAttributesFlag;
        IImageList imageList = null;
        IntPtr hIcon = IntPtr.Zero;
        Bitmap bitmap = null;
        iconInfo.hbmColor = IntPtr.Zero;
        iconInfo.hbmMask = IntPtr.Zero;

        try
        {
            // A zero return means no icon index was found, and the FileNotFoundException reaches
            // GetThumbnailOrIcon's trace.
            int found = ShellNativeMethods.SHGetFileInfo(path, normalFileAttribute, ref fileInfo, Marshal.SizeOf(fileInfo), flags);
            if (found == 0)
            {
                throw new FileNotFoundException();
            }

            int iconIndex = fileInfo.iIcon;
            // Picks the image list by the capped size; the ref does not change size here.
            int imageListId = GetImageListId(ref size);
            ShellNativeMethods.SHGetImageList(imageListId, ref ShellInterfaceIds.IID_IImageList, out imageList);

            // The icon is rendered by drawing the image-list entry twice into a memory DC. The
            // first draw puts the mask into a 1-bit bitmap cleared to white; the second puts the
            // image with transparency into a 32-bit bitmap cleared to black. These two bitmaps
            // become the icon's mask and color bitmaps.
            if (IsVistaOrLater)
            {
                try
                {
                    IntPtr hdc = GdiNative.CreateCompatibleDC(IntPtr.Zero);
                    iconInfo.fIcon = true;
                    iconInfo.xHotspot = 0;
                    iconInfo.yHotspot = 0;

                    iconInfo.hbmMask = GdiNative.CreateBitmap(size.Width, size.Height, 1u, 1u, IntPtr.Zero);
                    IntPtr previousObject = GdiNative.SelectObject(hdc, iconInfo.hbmMask);
                    GdiNative.PatBlt(hdc, 0, 0, size.Width, size.Height, RasterOperation.WHITENESS);
                    ComCtlNative.ImageList_DrawEx(imageList, fileInfo.iIcon, hdc, 0, 0, size.Width, size.Height,
                                                  ImageListColor.Default, ImageListColor.Default, ImageListDrawFlags.Mask);

                    iconInfo.hbmColor = GdiNative.CreateBitmap(size.Width, size.Height, 1u, 32u, IntPtr.Zero);
                    GdiNative.SelectObject(hdc, iconInfo.hbmColor);
                    GdiNative.PatBlt(hdc, 0, 0, size.Width, size.Height, RasterOperation.BLACKNESS);
                    ComCtlNative.ImageList_DrawEx(imageList, fileInfo.iIcon, hdc, 0, 0, size.Width, size.Height,
                                                  ImageListColor.Default, ImageListColor.Default, ImageListDrawFlags.Transparent);

                    GdiNative.SelectObject(hdc, previousObject);
                    hIcon = IconNativeMethods.CreateIconIndirect(ref iconInfo);

                    // FromHbitmap does not keep alpha. Wrapping the locked bits as Format32bppArgb
                    // reads the fourth byte of each pixel as alpha, and drawing into a fresh ARGB
                    // bitmap copies the pixels out. argbView points into colorBitmap's locked
                    // buffer, so the copy must finish and argbView must be disposed before
                    // UnlockBits.
                    using (Bitmap colorBitmap = Image.FromHbitmap(iconInfo.hbmColor))
                    {
                        BitmapData data = colorBitmap.LockBits(new Rectangle(0, 0, colorBitmap.Width, colorBitmap.Height), ImageLockMode.ReadOnly, colorBitmap.PixelFormat);
                        using (Bitmap argbView = new Bitmap(data.Width, data.Height, data.Stride, PixelFormat.Format32bppArgb, data.Scan0))
                        {
                            bitmap = new Bitmap(argbView.Width, argbView.Height, PixelFormat.Format32bppArgb);
                            using (Graphics graphics = Graphics.FromImage(bitmap))
                            {
                                graphics.DrawImage(argbView, default(Point));
                            }
                        }
                        colorBitmap.UnlockBits(data);
                    }
                    GdiNative.DeleteDC(hdc);
                }
                catch (Exception ex)
                {
                    // Errors from the Vista drawing are traced and swallowed, and bitmap may stay
                    // null.
                    WriteTrace(TraceEventType.Error, string.Format("{0}\n\n{1}", ex.Message, ex.StackTrace.ToString()));
                }
            }
            else
            {
                int drawStyle = 1;
                // Before Vista, an HICON is taken straight from the image list and its bitmaps are
                // read back through GetIconInfo.
                imageList.GetIcon(iconIndex, drawStyle, ref hIcon);
                // GetIconInfo fills in new color and mask bitmaps that the finally block deletes.
                // If the call fails, bitmap stays null.
                if (IconNativeMethods.GetIconInfo(hIcon, out iconInfo))
                {
                    AppDynamic.Windows.BITMAP bitmapHeader;
                    // The width, height and bit depth of the icon's color bitmap decide the output
                    // size and which conversion below is used.
                    GdiNative.GetObject(iconInfo.hbmColor, Marshal.SizeOf(typeof(AppDynamic.Windows.BITMAP)), out bitmapHeader);
                    bitmap = new Bitmap(bitmapHeader.bmWidth, bitmapHeader.bmHeight, PixelFormat.Format32bppArgb);

                    if (bitmapHeader.bmBitsPixel != 32)
                    {
                        // Icons that are not 32-bit carry no alpha, so FromHicon's own conversion
                        // is used; this replaces the bitmap created just above, which is disposed.
                        bitmap.Dispose();
                        bitmap = Bitmap.FromHicon(hIcon);
                    }
                    else
                    {
                        // A 32-bit icon uses the same locked-bits copy as the Vista branch, so its
                        // alpha is kept. The bitmap created above is disposed and replaced here.
                        using (Bitmap colorBitmap = Image.FromHbitmap(iconInfo.hbmColor))
                        {
                            BitmapData data = colorBitmap.LockBits(new Rectangle(0, 0, colorBitmap.Width, colorBitmap.Height), ImageLockMode.ReadOnly, colorBitmap.PixelFormat);
                            using (Bitmap argbView = new Bitmap(data.Width, data.Height, data.Stride, PixelFormat.Format32bppArgb, data.Scan0))
                            {
                                bitmap.Dispose();
                                bitmap = new Bitmap(argbView.Width, argbView.Height, PixelFormat.Format32bppArgb);
                                using (Graphics graphics = Graphics.FromImage(bitmap))
                                {
                                    graphics.DrawImage(argbView, default(Point));
                                }
                            }
                            colorBitmap.UnlockBits(data);
                        }
                    }
                }
            }
        }
        finally
        {
            // Frees both bitmaps, whether they came from CreateBitmap or from GetIconInfo, then
            // the icon, then the image-list wrapper.
            if (iconInfo.hbmColor != IntPtr.Zero)
            {
                GdiNative.DeleteObject(iconInfo.hbmColor);
                iconInfo.hbmColor = IntPtr.Zero;
            }
            if (iconInfo.hbmMask != IntPtr.Zero)
            {
                GdiNative.DeleteObject(iconInfo.hbmMask);
                iconInfo.hbmMask = IntPtr.Zero;
            }
            if (hIcon != IntPtr.Zero)
            {
                IconNativeMethods.DestroyIcon(hIcon);
                hIcon = IntPtr.Zero;
            }
            if (imageList != null)
            {
                Marshal.FinalReleaseComObject(imageList);
                imageList = null;
            }
        }
        return bitmap;
    }

    /// <summary>
    /// Picks the image list with the smallest icon area that is still at least the requested area.
    /// When none is large enough, it falls back to id 2, or to id 4 on Vista or later. If the
    /// loaded sizes were 16, 32, 48 and 256 square, a 40x40 request (area 1600) would pick the
    /// 48x48 list (area 2304).
    /// </summary>
    private int GetImageListId(ref Size size)
    {
        int bestId = 2;
        int bestArea = int.MaxValue;
        int requestedArea = size.Width * size.Height;

        if (IsVistaOrLater)
        {
            bestId = 4;
        }

        foreach (int id in _imageListSizes.Keys)
        {
            Size listSize = _imageListSizes[id];
            int area = listSize.Width * listSize.Height;
            // Because the comparison is a strict less-than, a list with the same area as the
            // current best never replaces it, so the one enumerated first is kept.
            if (area >= requestedArea && area < bestArea)
            {
                bestId = id;
                bestArea = area;
            }
        }
        return bestId;
    }

    private void LoadImageListSizes()
    {
        _imageListSizes = new Dictionary<int, Size>();
        int[] imageListIds = new int[] { 0, 1, 2, 3, 4 };

        try
        {
            foreach (int id in imageListIds)
            {
                // Ids 0 to 3 are always queried, and id 4 only when the OS is not earlier than
                // Vista. An id whose query fails is traced and left out of the dictionary.
                if (id < 4 || !IsPreVista)
                {
                    try
                    {
                        _imageListSizes[id] = GetImageListSize(id);
                    }
                    catch (Exception ex)
                    {
                        WriteTrace(TraceEventType.Error, string.Format("Unhandled exception getting image list size: '{0}'.", ex.Message));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteTrace(TraceEventType.Error, string.Format("Unhandled exception getting image lists: '{0}'.", ex.Message));
            throw;
        }
    }

    /// <summary>
    /// Asks SHGetImageList for the given id and reads its icon width and height. Errors are traced
    /// and rethrown to LoadImageListSizes, which skips that id, and the image-list wrapper is
    /// released in finally either way.
    /// </summary>
    private Size GetImageListSize(int imageListId)
    {
        IImageList imageList = null;
        try
        {
            try
            {
                ShellNativeMethods.SHGetImageList(imageListId, ref ShellInterfaceIds.IID_IImageList, out imageList);
                int width = 0;
                int height = 0;
                imageList.GetIconSize(ref width, ref height);
                return new Size(width, height);
            }
            catch (Exception ex)
            {
                WriteTrace(TraceEventType.Error, string.Format("Unhandled exception: '{0}'.", ex.Message));
                throw;
            }
        }
        finally
        {
            if (imageList != null)
            {
                Marshal.FinalReleaseComObject(imageList);
                imageList = null;
            }
        }
    }
}
