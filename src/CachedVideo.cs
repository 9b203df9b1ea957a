using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

/// <summary>
/// A media file probed with ffmpeg (lib\ffmpeg.exe in the program's folder) once, on first use;
/// the result is kept for later reads.
/// </summary>
sealed class CachedVideo
{
    /// <summary>
    /// As in FileSystemItem.ItemCount: items before this index are probed at once, later ones on
    /// the thread pool.
    /// </summary>
    private const int ImmediateItems = 7;

    private string path;
    private volatile ImageDimensions dimensions;
    private int probeQueued;
    private object probeLock = new object();

    public CachedVideo(string inPath)
    {
        path = inPath;
    }

    /// <summary>
    /// Starts ffmpeg with all three standard streams redirected and no window.
    /// </summary>
    internal static Process StartFfmpeg(string arguments)
    {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib", "ffmpeg.exe"), arguments);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        return Process.Start(info);
    }

    /// <summary>
    /// The probe of the file; with reload set it is probed again.
    /// </summary>
    internal ImageDimensions Probe(bool reload)
    {
        lock (probeLock)
        {
            if (dimensions == null || reload)
            {
                dimensions = ImageDimensions.ProbeFile(path);
            }
            return dimensions;
        }
    }

    /// <summary>
    /// The display size of the video (GetWidth/GetHeight of the result).
    /// </summary>
    internal ImageDimensions GetThumbnailSize(bool reload)
    {
        return Probe(reload);
    }

    /// <summary>
    /// One JPEG frame at the given time, scaled to width x height; an empty stream when ffmpeg
    /// gives no frame (not media, or past the end).
    /// </summary>
    internal Stream GetVideoFrame(int width, int height, double seconds)
    {
        MemoryStream frame = new MemoryStream();
        try
        {
            using (Process process = StartFfmpeg(string.Format(CultureInfo.InvariantCulture, "-ss {0} -i \"{1}\" -frames:v 1 -s {2}x{3} -f image2 -c:v mjpeg pipe:1", seconds, path, width, height)))
            {
                process.BeginErrorReadLine();
                process.StandardOutput.BaseStream.CopyTo(frame);
                process.WaitForExit();
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No ffmpeg to run: no frame.
        }
        frame.Position = 0;
        return frame;
    }

    /// <summary>
    /// Running time as "m:ss", or "h:mm:ss" from an hour on; empty when unknown, null while a
    /// later item is still being probed.
    /// </summary>
    internal string GetSubtitleForIndex(int index)
    {
        if (!IsProbed(index))
        {
            return null;
        }
        TimeSpan duration = dimensions.TotalDuration();
        if (duration == TimeSpan.Zero)
        {
            return String.Empty;
        }
        if (duration.TotalHours >= 1)
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)duration.TotalHours, duration.Minutes, duration.Seconds);
        }
        return String.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", duration.Minutes, duration.Seconds);
    }

    /// <summary>
    /// Pixel size as "640 x 480"; empty when unknown, null while a later item is still being probed.
    /// </summary>
    internal string GetPhotoSubtitleForIndex(int index)
    {
        if (!IsProbed(index))
        {
            return null;
        }
        if (dimensions.GetNativeWidth() == 0)
        {
            return String.Empty;
        }
        return String.Format(CultureInfo.InvariantCulture, "{0} x {1}", dimensions.GetNativeWidth(), dimensions.GetHeight());
    }

    /// <summary>
    /// Probes early items at once; for later ones queues the probe once on the thread pool and
    /// answers false until it has finished.
    /// </summary>
    private bool IsProbed(int index)
    {
        if (dimensions != null)
        {
            return true;
        }
        if (index < ImmediateItems)
        {
            Probe(false);
            return true;
        }
        if (Interlocked.Exchange(ref probeQueued, 1) == 0)
        {
            ThreadPool.QueueUserWorkItem(delegate { Probe(false); });
        }
        return false;
    }
}
