/*
 * Serves library media over HTTP: thumbnails, resized photos, raw file downloads, HLS playlists
 * and segments, and short text descriptions. Each request handler first turns its id into a file
 * path with MediaFormats.ResolvePath, and answers 404 when the id is empty or does not resolve.
 * Image results go into the process-wide MemoryCache under a key built from the id and size. A
 * file change monitor on the source file evicts an entry when that file changes. Images come
 * either from the shared ThumbnailProvider or from GDI+ drawing in ResizeAndCacheThumbnailStream,
 * and most streamed responses pass through ServeByteRange for HTTP Range handling.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Net;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Caching;
using Microsoft.Win32;
using AirMediaServer.Model;

namespace AirMediaServer.Service
{
  /// <summary>
  /// PerCall creates a new instance for every request, and Multiple lets requests run at once. The
  /// static fields below are therefore shared across concurrent calls.
  /// </summary>
  [ServiceBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.PerCall)]
  public class ContentService : IContentService
  {
    /// <summary>
    /// Shared JPEG settings for every GDI+ encode in this class: quality 70 and colour depth 16.
    /// ReleaseEncoderParameters disposes it, so no encoding may run after that call.
    /// </summary>
    private static EncoderParameters OptimalJpegEncoder = new EncoderParameters()
    {
      Param = new EncoderParameter[]{
        new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 70L),
        new EncoderParameter(System.Drawing.Imaging.Encoder.ColorDepth, 16L),
      }
    };
    /// <summary>
    /// One provider shared by all requests. Its tracing is set through SetThumbnailTracer.
    /// </summary>
    private static ThumbnailProvider thumbnails = new ThumbnailProvider();
    /// <summary>
    /// Windows Vista is version 6.0, so this is true on XP and earlier. There the GDI+ paths are
    /// used instead of the thumbnail provider.
    /// </summary>
    private static bool PreVistaOpsys = Environment.OSVersion.Version.Major < 6;

    public String Test()
    {
      // Echoes the address the incoming message was sent to.
      return OperationContext.Current.IncomingMessageHeaders.To.ToString();
    }

    public String Version()
    {
      // Three components: major.minor.build.
      return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
    }

    public static void SetThumbnailTracer(TraceSource traceSource)
    {
      thumbnails.SetTraceSource(traceSource);
    }

    /// <summary>
    /// A width or height of 0 means the client's screen size. A nonzero position selects a frame
    /// inside a video.
    /// </summary>
    public Stream Thumbnail(String id, Int32 width, Int32 height, Double position, String model, Int32 usingCell)
    {
      App.GetAppTracer().TraceInformation("Thumbnail: {0}, {1}x{2} - {3}", id, width, height, position);
      if (String.IsNullOrEmpty(id))
      {
        App.GetAppTracer().TraceEvent(TraceEventType.Warning, 0, "FileNotFound for thumbnail: {0}, {1}x{2}", id, width, height);
        throw new WebFaultException(HttpStatusCode.NotFound);
      }
      MediaEntry entry = null;
      String path = MediaFormats.ResolvePath(id, out entry);
      // Turns '/' into the platform separator, so that FileInfo and the change monitor below see
      // one path form.
      if (path != null) path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
      // An empty file gets a 404, just like an unresolved id.
      if (path == null || new FileInfo(path).Length == 0)
      {
        App.GetAppTracer().TraceEvent(TraceEventType.Warning, 0, "PathNotFound for thumbnail: {0}, {1}x{2}", id, width, height);
        throw new WebFaultException(HttpStatusCode.NotFound);
      }
      if (width == 0 || height == 0)
      {
        // The size is derived from the user agent and the model parameter, so the cache key below
        // always holds the real pixel size.
        Size size = MediaFormats.GetScreenSize(WebOperationContext.Current.IncomingRequest.UserAgent, model, false);
        width = size.Width;
        height = size.Height;
      }
      // The invariant culture keeps the position formatted with '.', so the same request always
      // maps to the same key.
      String key = String.Format(CultureInfo.InvariantCulture, "thumbnail:{0}?w={1}&h={2}&p={3}", id, width, height, position);
      byte[] data = MemoryCache.Default[key] as byte[];
      // A cache hit skips all decoding and returns the stored bytes directly.
      if (data != null)
      {
        return new MemoryStream(data);
      }
      MediaType type = MediaFormats.GetMediaType(path);

      // Before Vista, photos are decoded and scaled here with GDI+ instead of through the
      // thumbnail provider.
      if (type == MediaType.Photo && PreVistaOpsys) 
      {
        Image image = MediaFormats.LoadBitmapFromFile(path);
        try
        {
          // Recode requested thumbnail size.
          return ResizeAndCacheThumbnailStream(width, height, path, key, image, true);
        }
        finally
        {
          // The caller owns the decoded image, so it is disposed even when resizing throws.
          if (image != null) image.Dispose();
        }
      }
      else if ((type == MediaType.Video || type == MediaType.LiveVideo) && position != 0.0 ||
        (type == MediaType.Video || type == MediaType.LiveVideo) && PreVistaOpsys)
      {
        // Video frames are taken here when a position is requested or on pre-Vista systems.
        // Position 0 on later systems falls through to the provider branch.
        CachedVideo attribs = new CachedVideo(path);

        WebOperationContext.Current.OutgoingResponse.ContentType = "image/jpeg";
        
        Stream stream = attribs.GetVideoFrame(width, height, position);
        // An empty frame stream means no frame could be taken. The stream is released before the
        // 404 is raised.
        if (stream.Length == 0)
        {
          stream.Dispose();
          App.GetAppTracer().TraceEvent(TraceEventType.Warning, 0, "ThumbnailNotFound for video: {0}, {1}x{2}", id, width, height);
          throw new WebFaultException(HttpStatusCode.NotFound);
        }

        // Adjust video frame to standard photo thumbnail size.
        Image video = MediaFormats.LoadBitmapFromStream(stream);
        try
        {
          // Discover target thumbnail size.
          ImageDimensions size = attribs.GetThumbnailSize(false);
          // The frame is first stretched to the size GetThumbnailSize reports, then scaled again
          // to the requested size. For example, a frame of 720x480 with a reported size of 853x480
          // is redrawn at 853x480 before resizing.
          if (video.Width != size.GetWidth() || video.Height != size.GetHeight())
          {
            // By the time this block exits, ResizeAndCacheThumbnailStream has already encoded into
            // its own MemoryStream, so disposing full does not affect the response.
            using (Bitmap full = new Bitmap((int)size.GetWidth(), (int)size.GetHeight()))
            {
              using (Graphics context = Graphics.FromImage(full))
              {
                context.InterpolationMode = InterpolationMode.HighQualityBicubic;
                context.DrawImage(video, 0, 0, (int)size.GetWidth(), (int)size.GetHeight());
              }

              // Recode requested thumbnail size.
              return ResizeAndCacheThumbnailStream(width, height, path, key, full, true);
            }
          }
          else
          {
            // Recode requested thumbnail size.
            return ResizeAndCacheThumbnailStream(width, height, path, key, video, true);
          }
        }
        finally
        {
          if (video != null) video.Dispose();
        }
      }
      else
      {
        // Get cached thumbnail for path.
        ThumbnailResult jpegThumbnail = thumbnails.GetThumbnailOrIcon(path, new Size(width, height), ImageFormat.Jpeg, ImageFormat.Png, true);
        // The provider may return a real thumbnail or an icon. The format check below sets the
        // matching content type: JPEG for a thumbnail, PNG otherwise.
        data = jpegThumbnail.GetBytes();
        
        if (jpegThumbnail.GetImageFormat() == OutputFormat.Thumbnail)
        {
          WebOperationContext.Current.OutgoingResponse.ContentType = "image/jpeg";
        }
        else
        {
          WebOperationContext.Current.OutgoingResponse.ContentType = "image/png";
        }

        // Add thumbnail to cache.
        CacheItemPolicy policy = new CacheItemPolicy();
        // The cached bytes stay valid only while the source file is unchanged. Any write to it
        // evicts the entry.
        policy.ChangeMonitors.Add(new HostFileChangeMonitor(new List<String>() { path }));
        MemoryCache.Default.Set(key, data, policy);

        // Write thumbnail data.
        return ServeByteRange(new MemoryStream(data));
      }
    }

    /// <summary>
    /// Returns a photo scaled to the screen or to the requested box, turned to suit its
    /// orientation. Width or height 0 means the screen size derived from the user agent and model.
    /// </summary>
    public Stream Photo(String id, Int32 width, Int32 height, String model, Int32 usingCell)
    {
      App.GetAppTracer().TraceInformation("Photo: {0}, {1}x{2}", id, width, height);
      if (String.IsNullOrEmpty(id))
      {
        App.GetAppTracer().TraceEvent(TraceEventType.Warning, 0, "PhotoNotFound: {0}, {1}x{2}", id, width, height);
        throw new WebFaultException(HttpStatusCode.NotFound);
      }
      MediaEntry entry = null;
      String path = MediaFormats.ResolvePath(id, out entry);
      if (path != null) path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
      if (path == null)
      {
        App.GetAppTracer().TraceEvent(TraceEventType.Warning, 0, "PathNotFound for photo: {0}, {1}x{2}", id, width, height);
        throw new WebFaultException(HttpStatusCode.NotFound);
      }
      if (width == 0 || height == 0)
      {
        Size size = MediaFormats.GetScreenSize(WebOperationContext.Current.IncomingRequest.UserAgent, model, false);
        width = size.Width;
        height = size.Height;
      }
      String key = String.Format(CultureInfo.InvariantCulture, "photo:{0}?w={1}&h={2}", id, width, height);
      byte[] data = MemoryCache.Default[key] as byte[];
      if (data != null)
      {
        return new MemoryStream(data);
      }
      // On Vista and later, the provider output is used. Before Vista, data stays null here and
      // the GDI+ branch below does the work.
      if (!PreVistaOpsys) 
      {
        // Get cached thumbnail for path.
        ThumbnailResult jpegThumbnail = thumbnails.GetThumbnailOrIcon(path, new Size(width, height), ImageFormat.Jpeg, ImageFormat.Png, false);
        data = jpegThumbnail.GetBytes();

        if (jpegThumbnail.GetImageFormat() == OutputFormat.Thumbnail) 
        {
          WebOperationContext.Current.OutgoingResponse.ContentType = "image/jpeg";
        }
        else
        {
          WebOperationContext.Current.OutgoingResponse.ContentType = "image/png";
        }
      }

      // Data is null only before Vista or when the provider returned no bytes.
      if (data != null)
      {
        // Add thumbnail to cache.
        CacheItemPolicy policy = new CacheItemPolicy();
        policy.ChangeMonitors.Add(new HostFileChangeMonitor(new List<String>() { path }));
        MemoryCache.Default.Set(key, data, policy);

        // Write thumbnail data.
        return ServeByteRange(new MemoryStream(data));
      }
      else
      {
        Image image = MediaFormats.LoadBitmapFromFile(path);
        try
        {
          // Discover best orientation.
          if (image.Size.Width < width || image.Size.Height < height) // Extremely small photos need to have their aspects scaled, but preserved.
          {
            // A photo smaller than the box in either dimension is sent at its own size. It then
            // normally takes the exact-size path in ResizeAndCacheThumbnailStream.
            width = image.Size.Width;
            height = image.Size.Height;
          }
          else if ((image.Size.Width > image.Size.Height && width < height) || // Landscape photos should be mounted on a horizontal screen, and...
            (image.Size.Height > image.Size.Width && height < width))          // Portrait photos should be mounted on a vertical screen. 
          {
            // The box is swapped to match the photo's orientation. For example, a 4000x3000 photo
            // with a 768x1024 request is rendered at 1024x768.
            Int32 temp = width;
            width = height;
            height = temp;
          }

          // Recode requested thumbnail size.
          return ResizeAndCacheThumbnailStream(width, height, path, key, image, false);
        }
        finally
        {
          if (image != null) image.Dispose();
        }
      }
    }

    /// <summary>
    /// Streams the original file with a MIME type taken from the registry, falling back to
    /// MediaFormats.
    /// </summary>
    public Stream Download(String id, String model, Int32 usingCell)
    {
      App.GetAppTracer().TraceData(TraceEventType.Verbose, 0, "Content: ", 
        WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri);
      App.GetAppTracer().TraceInformation("Content: {0}", id);
      if (String.IsNullOrEmpty(id))
      {
        App.GetAppTracer().TraceEvent(TraceEventType.Warning, 0, "DownloadNotFound: {0}", id);
        throw new WebFaultException(HttpStatusCode.NotFound);
      }

      MediaEntry entry = null;
      String path = MediaFormats.ResolvePath(id, out entry);
      if (path == null)
      {
        App.GetAppTracer().TraceEvent(TraceEventType.Warning, 0, "PathNotFound for download: {0}", id);
        throw new WebFaultException(HttpStatusCode.NotFound);
      }

      try
      {
        // The response is marked inline, so clients display the file rather than saving it, and it
        // carries the file's own name.
        WebOperationContext.Current.OutgoingResponse.Headers["Content-Disposition"] = 
          String.Format(CultureInfo.InvariantCulture, "inline; filename={0};", Path.GetFileName(path));

        // The type comes from the Windows registry under HKEY_CLASSES_ROOT, keyed by the
        // lower-cased extension.
        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(Path.GetExtension(path).ToLowerInvariant()))
        {
          String mimeType = key.GetValue("Content Type").ToString();
          WebOperationContext.Current.OutgoingResponse.ContentType = mimeType;
        }
      }
      catch
      {
        // Any exception in the block above lands here, for example when the extension has no
        // registry key and key is null. The MediaFormats type is then used instead.
        String mimeType = MediaFormats.GetMimeType(path);
        WebOperationContext.Current.OutgoingResponse.ContentType = mimeType;
      }

      // FileShare.ReadWrite lets other processes keep the file open for reading or writing while
      // it is streamed.
      Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
      return ServeByteRange(stream);
    }

    /// <summary>
    /// Applies the request's Range header to a seekable stream and sets status, length and range
    /// headers. The result is the stream itself or a RangeStream.
    /// </summary>
    private static Stream ServeByteRange(Stream stream)
    {
      // `to` stays -1 unless the header gives an end, which marks an open-ended range.
      Int64 from = 0, to = -1;
      App.GetAppTracer().TraceData(TraceEventType.Verbose, 0, "Range: {0}", 
        WebOperationContext.Current.IncomingRequest.Headers["Range"]);
      if (WebOperationContext.Current.IncomingRequest.Headers["Range"] != null)
      {
        String src = WebOperationContext.Current.IncomingRequest.Headers["Range"];
        // Only the first "bytes=start-end" match is used. A header the pattern does not match,
        // such as "bytes=-500", leaves from at 0 and to at -1.
        MatchCollection captures = Regex.Matches(src, @"bytes=(\d+)-(\d*)", RegexOptions.CultureInvariant);
        if (captures.Count > 0 && captures[0].Groups.Count > 1)
        {
          // TryParse sets its output to 0 on failure, so a start too large for Int64 becomes 0.
          Int64.TryParse(captures[0].Groups[1].Value, out from);
        }
        if (captures.Count > 0 && captures[0].Groups.Count > 2 && captures[0].Groups[2].Value != String.Empty)
        {
          Int64.TryParse(captures[0].Groups[2].Value, out to);
        }
      }

      // The start is clamped into [0, Length], so seeking below never goes past the end.
      if (from > stream.Length) from = stream.Length;
      if (from < 0) from = 0;

      // Open-ended case. With a Range header present, the reply is a 206 for the rest of the
      // stream. For example, "bytes=500-" on 1000 bytes gives Content-Length 500 and "bytes
      // 500-999/1000". Without a header, the whole stream is returned with no partial headers.
      if (to < 1)
      {
        if (WebOperationContext.Current.IncomingRequest.Headers["Range"] != null)
        {
          WebOperationContext.Current.OutgoingResponse.ContentLength = stream.Length - from;
          WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.PartialContent;
          WebOperationContext.Current.OutgoingResponse.Headers["Content-Range"] =
            String.Format(CultureInfo.InvariantCulture, "bytes {0}-{1}/{2}", from, stream.Length - 1, stream.Length);
          WebOperationContext.Current.OutgoingResponse.Headers["Accept-Ranges"] = "bytes";
          WebOperationContext.Current.OutgoingResponse.Headers["Connection"] = "close";
        }
        stream.Seek(from, SeekOrigin.Begin);
        return stream;
      }

      // The inclusive end from the header becomes an exclusive end and is clamped to the length.
      // For example, "bytes=900-5000" on 1000 bytes gives to = 1000.
      to++;
      if (to > stream.Length) to = stream.Length;

      // For "bytes=100-199" on 1000 bytes, this gives Content-Length 100 and "bytes 100-199/1000".
      WebOperationContext.Current.OutgoingResponse.ContentLength = to - from;
      WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.PartialContent;
      WebOperationContext.Current.OutgoingResponse.Headers["Content-Range"] =
        String.Format(CultureInfo.InvariantCulture, "bytes {0}-{1}/{2}", from, to - 1, stream.Length);

      WebOperationContext.Current.OutgoingResponse.Headers["Accept-Ranges"] = "bytes";
      WebOperationContext.Current.OutgoingResponse.Headers["Connection"] = "close";
      // When the range runs to the end of the stream, reading naturally stops at the right byte,
      // so no wrapper is needed.
      if (to == stream.Length)
      {
        stream.Seek(from, SeekOrigin.Begin);
        return stream;
      }

      stream.Seek(from, SeekOrigin.Begin);
      // RangeStream receives the inclusive last byte index, here to - 1.
      return new RangeStream(stream, from, to - 1);
    }

    public Stream Stream(String tsIndex, String id, String strBitrate, String p, String model, Int32 usingCell)
    {
      int bitrate;
      // A missing or unreadable bitrate leaves 0.
      Int32.TryParse(strBitrate, out bitrate);
      App.GetAppTracer().TraceData(TraceEventType.Verbose, 0, "Stream: ", 
        WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri);
      App.GetAppTracer().TraceInformation("Stream: {0}, index: {1} @ {2}", id, tsIndex, bitrate);
      if (String.IsNullOrEmpty(id))
      {
        App.GetAppTracer().TraceEvent(TraceEventType.Warning, 0, "StreamNotFound: {0}, {1}@{2}", id, tsIndex, bitrate);
        throw new WebFaultException(HttpStatusCode.NotFound);
      }

      MediaEntry entry = null;
      String path = MediaFormats.ResolvePath(id, out entry);
      if (path == null)
      {
        App.GetAppTracer().TraceEvent(TraceEventType.Warning, 0, "PathNotFound for stream: {0}, {1}@{2}", id, tsIndex, bitrate);
        throw new WebFaultException(HttpStatusCode.NotFound);
      }

      Int32 index;
      // A missing or unreadable segment index leaves 0.
      Int32.TryParse(tsIndex, out index);
      // A new streamer is built on every call from the p, model and usingCell parameters.
      HlsStreamer streamer = new HlsStreamer(p, model, usingCell);

      Stream stream = streamer.OpenSegment(id, path, index, bitrate);
      return ServeByteRange(stream);
    }

    public Stream Transcode(String id, String p, String model, Int32 usingCell)
    {
      App.GetAppTracer().TraceData(TraceEventType.Verbose, 0, "Transcode: ", 
        WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri);
      App.GetAppTracer().TraceInformation("Transcode: {0} @ {1}", id, p);
      if (String.IsNullOrEmpty(id))
      {
        App.GetAppTracer().TraceEvent(TraceEventType.Warning, 0, "FileNotFound for transcode: {0}", id);
        throw new WebFaultException(HttpStatusCode.NotFound);
      }
      MediaEntry entry = null;
      String path = MediaFormats.ResolvePath(id, out entry);
      if (path == null)
      {
        App.GetAppTracer().TraceEvent(TraceEventType.Warning, 0, "PathNotFound for transcode: {0}", id);
        throw new WebFaultException(HttpStatusCode.NotFound);
      }

      HlsStreamer streamer = new HlsStreamer(p, model, usingCell);
      // Returns the playlist stream for the resolved file and sends it through range handling like
      // any file.
      Stream stream = streamer.OpenPlaylist(id, path);
      return ServeByteRange(stream);
    }

    public String StopTranscoding(String id, String p, String model, Int32 usingCell)
    {
      App.GetAppTracer().TraceInformation("StopTranscoding: {0} @ {1}", id, p);
      // Stops work matching p. The id, model and usingCell parameters are not used, and the reply
      // is always "0".
      HlsStreamer.StopByPrefix(1, p);
      return "0";
    }

    public String Teardown(String id, String p, String model, Int32 usingCell)
    {
      // All parameters are ignored, and the reply is always "0".
      HlsStreamer.StopByClient(1);
      return "0";
    }

    public Stream DescribeAudio(String id, String model, Int32 usingCell)
    {
      App.GetAppTracer().TraceInformation("Describe audio: {0}", id);
      if (String.IsNullOrEmpty(id))
      {
        throw new WebFaultException(HttpStatusCode.NotFound);
      }
      MediaEntry entry = null;
      String path = MediaFormats.ResolvePath(id, out entry);
      if (path == null)
      {
        throw new WebFaultException(HttpStatusCode.NotFound);
      }
      String content = String.Format(CultureInfo.InvariantCulture, "i={0}", Path.GetFileName(path));
      return new MemoryStream(Encoding.UTF8.GetBytes(content));
    }

    public Stream DescribeVideo(String id, String p, String model, Int32 usingCell)
    {
      App.GetAppTracer().TraceInformation("Describe: {0} @ {1}", id, p);
      if (String.IsNullOrEmpty(id))
      {
        throw new WebFaultException(HttpStatusCode.NotFound);
      }
      MediaEntry entry = null;
      String path = MediaFormats.ResolvePath(id, out entry);
      if (path == null)
      {
        throw new WebFaultException(HttpStatusCode.NotFound);
      }
      String content = String.Format(CultureInfo.InvariantCulture, "i={0}", Path.GetFileName(path));
      return new MemoryStream(Encoding.UTF8.GetBytes(content));
    }

    /// <summary>
    /// Draws an image centred into a bitmap of the requested size, keeping its aspect ratio,
    /// caches the encoded bytes (PNG for .png files, otherwise JPEG with the optimized encoder)
    /// and returns them as a response stream.
    /// </summary>
    /// <param name="width">Width of the target bitmap</param>
    /// <param name="height">Height of the target bitmap</param>
    /// <param name="path">The file the image was loaded from.</param>
    /// <param name="key">Key for caching thumbnail data.</param>
    /// <param name="image">The source image.</param>
    /// <param name="fromFile">True for thumbnail rendering, false for larger photo rendering.</param>
    /// <returns>A stream with the encoded image data.</returns>
    private static Stream ResizeAndCacheThumbnailStream(Int32 width, Int32 height, String path, String key, Image image, Boolean fromFile)
    {
      // Average all resolution of bitmaps.
      if (image.VerticalResolution != image.HorizontalResolution)
      {
        // Scaling value.
        float maxResolution = Math.Max(image.VerticalResolution, image.HorizontalResolution);
        // When the horizontal and vertical DPI differ, the axis with the lower DPI is stretched so
        // that pixels become square. For example, a 100x100 image at 150 dpi across and 300 dpi
        // down is redrawn at 200x100.
        float averagedWidth = image.Width; float averagedHeight = image.Height;

        // Populate dimensions.
        if (image.VerticalResolution > image.HorizontalResolution) averagedWidth = (image.Width * maxResolution) / image.HorizontalResolution;
        else averagedHeight = (image.Height * maxResolution) / image.VerticalResolution;

        // Adjust bitmap to preserve shape.
        Bitmap avg = new Bitmap((int)averagedWidth, (int)averagedHeight, image.PixelFormat);
        // The stretched copy replaces image for the rest of the method, so all later size checks
        // use its dimensions.
        using (Graphics context = Graphics.FromImage(avg)) context.DrawImage(image, 0, 0, averagedWidth, averagedHeight);

        // Useful for considering aspect ratio.
        image = avg;
      }

      // An exact size match is encoded unchanged. Files ending in .png stay PNG, and everything
      // else becomes JPEG with the shared quality settings.
      if (width == image.Width && height == image.Height) // Return full sized bitmap if requested.
      {
        MemoryStream fullStream = new MemoryStream();
        if (".png".Equals(Path.GetExtension(path).ToLowerInvariant()))
        {
          image.Save(fullStream, ImageFormat.Png);
        }
        else
        {
          image.Save(fullStream, MediaFormats.GetJpegEncoder(), OptimalJpegEncoder);
        }

        CacheItemPolicy policy = new CacheItemPolicy();
        policy.ChangeMonitors.Add(new HostFileChangeMonitor(new List<String>() { path }));
        MemoryCache.Default.Set(key, fullStream.ToArray(), policy);

        // The cached array is a copy, so the stream is rewound and then sent as the response.
        fullStream.Position = 0;
        WebOperationContext.Current.OutgoingResponse.ContentType = ".png".Equals(Path.GetExtension(path).ToLowerInvariant()) ? "image/png" : "image/jpeg";
        return ServeByteRange(fullStream);
      }
      else if (image.Width > width || image.Height > height) // When the image needs to be cropped...
      {
        // This branch runs when the image is larger than the box in at least one dimension.
        // Integer division truncates every size and offset.
        Int32 x = 0, y = 0, drawHeight = height, drawWidth = width;

        if (fromFile) // Target thumbnail rendering.
        {
          // For thumbnails, a landscape box is filled to its full width, and any excess height is
          // split evenly and cut off. For example, a 400x400 image in a 160x120 box gives
          // drawHeight 160 and y = -20.
          if (width > height) // Landscape
          {
            drawHeight = image.Height * width / image.Width;
            y = (height - drawHeight) / 2;                  
          }
          else // Portrait
          {
            // For a portrait or square box, the full height is filled, and any excess width is
            // split off both sides. For example, a 400x300 image in a 120x160 box gives drawWidth
            // 213 and x = -46.
            drawHeight = height;
            drawWidth = image.Width * height / image.Height;
            x = (width - drawWidth) / 2;
          }
        }
        else // Larger photo rendering.
        {
          // For larger photos, the image is fitted inside the box without cropping, and its width
          // is never raised above its own width.
          if (width > image.Width) drawWidth = image.Width;
          drawHeight = image.Height * drawWidth / image.Width;
          // If the height would overflow, the image is fitted to the height instead. For example,
          // a 3000x1000 image in a 1024x768 box stays 1024x341 and is centred with y = 213.
          if (drawHeight > height)
          {
            drawWidth = image.Width * height / image.Height;
            drawHeight = height;
          }
          x = (width - drawWidth) / 2;
          y = (height - drawHeight) / 2;
        }

        // The canvas always has the requested size. Areas the image does not cover stay
        // transparent, which becomes black in JPEG output.
        using (Bitmap full = new Bitmap(width, height))
        {
          using (Graphics context = Graphics.FromImage(full))
          {
            context.InterpolationMode = InterpolationMode.HighQualityBicubic;
            context.SmoothingMode = SmoothingMode.HighQuality;
            context.PixelOffsetMode = PixelOffsetMode.HighQuality;
            context.CompositingQuality = CompositingQuality.HighQuality;
            context.DrawImage(image, x, y, drawWidth, drawHeight);
          }

          // Save bitmap to cache.
          MemoryStream thumbnailStream = new MemoryStream();
          if (".png".Equals(Path.GetExtension(path).ToLowerInvariant()))
          {
            full.Save(thumbnailStream, ImageFormat.Png);
          }
          else
          {
            full.Save(thumbnailStream, MediaFormats.GetJpegEncoder(), OptimalJpegEncoder);
          }

          CacheItemPolicy policy = new CacheItemPolicy();
          policy.ChangeMonitors.Add(new HostFileChangeMonitor(new List<String>() { path }));
          MemoryCache.Default.Set(key, thumbnailStream.ToArray(), policy);

          // Write thumbnail data.
          thumbnailStream.Position = 0;
          WebOperationContext.Current.OutgoingResponse.ContentType = ".png".Equals(Path.GetExtension(path).ToLowerInvariant()) ? "image/png" : "image/jpeg";
          return ServeByteRange(thumbnailStream);
        }
      }
      else
      {
        // This branch runs when the image is not larger than the box in either dimension but is
        // not an exact match. It is scaled, possibly enlarged, to fit the box while keeping its
        // aspect ratio, and then centred.
        Int32 newWidth = width, newHeight = height, x = 0, y = 0;

        // Determine best fit as photograph, otherwise bounding box.
        if (((Double)width) / ((Double)height) > (image.Width / (Double)image.Height))
        {
          // A box wider than the image's ratio fixes the height. For example, a 150x100 image in a
          // 200x100 box gives newWidth 150 and x = 25.
          newWidth = (image.Width * height) / image.Height;
          x = (width - newWidth) / 2;
        }
        else
        {
          // Otherwise the width is fixed. For example, a 100x50 image in a 200x100 box has an
          // equal ratio and is enlarged to 200x100 with y = 0.
          newHeight = (image.Height * newWidth) / image.Width;
          y = (height - newHeight) / 2;
        }

        // Encoding, caching and content type here follow the same rules as the cropped branch
        // above.
        using (Bitmap full = new Bitmap(width, height))
        {
          using (Graphics context = Graphics.FromImage(full))
          {
            context.InterpolationMode = InterpolationMode.HighQualityBicubic;
            context.SmoothingMode = SmoothingMode.HighQuality;
            context.PixelOffsetMode = PixelOffsetMode.HighQuality;
            context.CompositingQuality = CompositingQuality.HighQuality;
            context.DrawImage(image, x, y, newWidth, newHeight);
          }

          // Save bitmap to cache.
          MemoryStream thumbnailStream = new MemoryStream();
          if (".png".Equals(Path.GetExtension(path).ToLowerInvariant()))
          {
            full.Save(thumbnailStream, ImageFormat.Png);
          }
          else
          {
            full.Save(thumbnailStream, MediaFormats.GetJpegEncoder(), OptimalJpegEncoder);
          }

          CacheItemPolicy policy = new CacheItemPolicy();
          policy.ChangeMonitors.Add(new HostFileChangeMonitor(new List<String>() { path }));
          MemoryCache.Default.Set(key, thumbnailStream.ToArray(), policy);

          // Write thumbnail data.
          thumbnailStream.Position = 0;
          WebOperationContext.Current.OutgoingResponse.ContentType = ".png".Equals(Path.GetExtension(path).ToLowerInvariant()) ? "image/png" : "image/jpeg";
          return ServeByteRange(thumbnailStream);
        }
      }
    }

    /// <summary>
    /// Releases the shared JPEG settings. Every resize path uses them, so this must only run once
    /// no more requests are served.
    /// </summary>
    internal static void ReleaseEncoderParameters()
    {
      OptimalJpegEncoder.Dispose();
    }
  }
}
