using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;
using System.Drawing;
using AirMediaServer;

/// <summary>
/// Runs ffmpeg with its MPEG-TS output on stdout and a segmenter that reads its stdin, and a worker
/// thread copies one into the other. When ffmpeg's output ends, the worker closes the segmenter's
/// input; when the segmenter exits, or either process failed to start, the whole converter is
/// disposed, and the handlers added with AddDisposeHandler are notified.
/// </summary>
public sealed class Converter : IDisposable
{
    private Process segmenterProcess = null;
    private Process ffMpegProcess = null;

    private string ffmpeg;
    private string segmenter;

    private string userAgent;
    private string deviceModel;
    private int usingCell;
    private string segmentPrefix;
    private int startSeconds;
    private int segmentDuration;

    private Thread thread;
    private ConverterCallback conversionEnded;
    private int totalBitrate;
    private string outputDirectory;
    private int firstSegmentIndex;
    private int lastSegmentIndex;
    private DateTime lastActivity;
    private string uniqueId;
    private string clientIPAddress;
    private string inputPath;
    private int encodingQuality;
    private int disposed;

    public Converter(string inMediaPath, string inUserAgent, string inDeviceModel, int inUsingCell, string inSegmentPrefix, string inOutputDirectory, int inStartSeconds, int inFirstSegmentIndex, int inSegmentDuration, int inTotalBitrate, string inUniqueId, string inClientIPAddress)
    {
        SetClientIPAddress(inClientIPAddress);
        SetUniqueID(inUniqueId);
        SetInputPath(inMediaPath);
        userAgent = inUserAgent;
        deviceModel = inDeviceModel;
        usingCell = inUsingCell;
        startSeconds = inStartSeconds;
        SetEncodingQuality(inFirstSegmentIndex);
        segmentPrefix = inSegmentPrefix;
        segmentDuration = inSegmentDuration;
        thread = null;
        SetTotalBitrate(inTotalBitrate);
        ffmpeg = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "lib", "ffmpeg.exe");
        segmenter = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "lib", "segmenter.exe");
        SetLastActivity(DateTime.Now);
        segmenterProcess = null;
        ffMpegProcess = null;
        // inFirstSegmentIndex is used again here. It becomes the segmenter's last argument,
        // so it has to be set before LaunchSegmenter runs.
        SetFirstSegmentIndex(inFirstSegmentIndex);
        LastSegmentIndex(inFirstSegmentIndex);
        SetOutputDirectory(inOutputDirectory);
        // A failure to create the directory is swallowed. Both launches still use it as the
        // working directory, and Process.Start throws when that directory is missing, which leaves
        // the process field null; the worker thread then disposes the converter.
        if (!Directory.Exists(GetOutputDirectory()))
        {
            try
            {
                Directory.CreateDirectory(GetOutputDirectory());
            }
            catch
            {
            }
        }
        // Both processes must be started before the worker thread runs, because its first pass
        // stops as soon as either field is null or has exited.
        LaunchSegmenter();
        LaunchFfMpeg();

        int workerThreads, completionPortThreads;
        ThreadPool.GetAvailableThreads(out workerThreads, out completionPortThreads);
        App.GetAppTracer().TraceInformation("conversion ready to be scheduled: {0}, {1}", workerThreads, completionPortThreads);

        // This is a foreground thread by default, so it keeps the application alive until the loop
        // ends or Dispose aborts it. RunWorker ignores the state argument and works on this
        // instance.
        Thread ourThread = new Thread(new ParameterizedThreadStart(RunWorker));
        ourThread.Start(this);
    }

    internal int GetTotalBitrate()
    {
        return totalBitrate;
    }

    internal void SetTotalBitrate(int value)
    {
        totalBitrate = value;
    }

    public string GetOutputDirectory()
    {
        return outputDirectory;
    }

    internal void SetOutputDirectory(string value)
    {
        outputDirectory = value;
    }

    public int GetFirstSegmentIndex()
    {
        return firstSegmentIndex;
    }

    internal void SetFirstSegmentIndex(int value)
    {
        firstSegmentIndex = value;
    }

    /// <summary>
    /// The highest segment index requested so far; it starts at the first segment index.
    /// </summary>
    internal int LastSegmentIndex()
    {
        return lastSegmentIndex;
    }

    internal void LastSegmentIndex(int value)
    {
        lastSegmentIndex = value;
    }

    public DateTime GetLastActivity()
    {
        return lastActivity;
    }

    internal void SetLastActivity(DateTime value)
    {
        lastActivity = value;
    }

    public string GetUniqueID()
    {
        return uniqueId;
    }

    internal void SetUniqueID(string value)
    {
        uniqueId = value;
    }

    public string GetClientIPAddress()
    {
        return clientIPAddress;
    }

    internal void SetClientIPAddress(string value)
    {
        clientIPAddress = value;
    }

    public string GetInputPath()
    {
        return inputPath;
    }

    internal void SetInputPath(string value)
    {
        inputPath = value;
    }

    /// <summary>
    /// This add is lock-free. If another thread swapped the delegate between the read and
    /// CompareExchange, the loop rereads and tries again, so concurrent adds and removes are not
    /// lost.
    /// </summary>
    public void AddDisposeHandler(ConverterCallback handler)
    {
        ConverterCallback current = conversionEnded;
        ConverterCallback previous;
        do
        {
            previous = current;
            ConverterCallback combined = (ConverterCallback)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref conversionEnded, combined, previous);
        } while (!object.ReferenceEquals(current, previous));
    }

    /// <summary>
    /// This uses the same compare-and-swap retry as AddDisposeHandler. Removing a handler that was
    /// never added leaves the delegate unchanged.
    /// </summary>
    public void RemoveDisposeHandler(ConverterCallback handler)
    {
        ConverterCallback current = conversionEnded;
        ConverterCallback previous;
        do
        {
            previous = current;
            ConverterCallback remaining = (ConverterCallback)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref conversionEnded, remaining, previous);
        } while (!object.ReferenceEquals(current, previous));
    }

    public void RunWorker(object state)
    {
        // The thread is kept so Dispose can abort it.
        this.thread = Thread.CurrentThread;
        _ThreadProc(this);
    }

    void LaunchSegmenter()
    {
        // The arguments are "-", then the segment duration, the quoted segment prefix and the first
        // segment index; for example 5 seconds, prefix video-640 and index 3 give: - 5 "video-640" 3.
        // Stdin is redirected because the worker thread writes ffmpeg's stream into it.
        string arguments = string.Format(CultureInfo.InvariantCulture, "- {0} \"{1}\" {2}", segmentDuration, segmentPrefix, GetFirstSegmentIndex());
        Debug.WriteLine(string.Format(CultureInfo.InvariantCulture, "Launching segmenter with options: {0}", arguments));
        App.GetAppTracer().TraceEvent(TraceEventType.Start, 0, "Launching Segmenter");
        ProcessStartInfo info = new ProcessStartInfo(segmenter, arguments);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.LoadUserProfile = false;
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.WorkingDirectory = GetOutputDirectory();

        try
        {
            if (segmenterProcess != null)
            {
                try
                {
                    App.GetAppTracer().TraceEvent(TraceEventType.Error, 0, "Terminating an older segmenter instace");
                    segmenterProcess.Kill();
                    segmenterProcess.Close();
                    segmenterProcess.Dispose();
                    segmenterProcess = null;
                }
                catch
                {
                }
            }

            // If Start throws, the field keeps its null value, and the worker loop ends on its
            // first check and disposes the converter.
            segmenterProcess = Process.Start(info);
            segmenterProcess.Exited += new EventHandler(SegmenterExited);
            // Lines from both stdout and stderr refresh the last activity time, and progress lines
            // starting with "frame=" are not traced.
            segmenterProcess.ErrorDataReceived += new DataReceivedEventHandler(converterProcess_DataReceived);
            segmenterProcess.OutputDataReceived += new DataReceivedEventHandler(converterProcess_DataReceived);
            segmenterProcess.BeginErrorReadLine();
            segmenterProcess.BeginOutputReadLine();
            segmenterProcess.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            App.GetAppTracer().TraceEvent(TraceEventType.Error, 0, "Segmenter failed to start: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Returns (0, 0) when the source already fits the screen, and LaunchFfMpeg reads that as "no
    /// -s option". For example, a 2000x1000 source with a 960 maximum width gives 960x480. The
    /// aspect ratio is kept, and odd results are rounded up to even.
    /// </summary>
    private Size CalculateDownscaleSize()
    {
        Size dims = MediaFormats.GetScreenSize(userAgent, deviceModel, true);
        ImageDimensions info = MediaFormats.GetVideoSource(GetInputPath(), userAgent);
        int width = (int)info.GetWidth();

        // For user agents containing "Bada", in any case, the native width replaces the reported
        // one.
        if (userAgent.IndexOf("Bada", StringComparison.InvariantCultureIgnoreCase) != -1)
        {
            info.SetWidth(info.GetNativeWidth());
            width = (int)info.GetNativeWidth();
        }
        int height = (int)info.GetHeight();

        // If it doesn't define a width or height, make it maximum.
        if (info.GetWidth() == 0)
        {
            // A zero dimension becomes the maximum, so on its own it never causes scaling.
            info.SetWidth(dims.Width);
        }
        if (info.GetHeight() == 0)
        {
            info.SetHeight(dims.Height);
        }

        // If the input is wider than the maximum, scale to fit it.
        if (info.GetWidth() > dims.Width)
        {
            width = dims.Width;
            height = (int)(width / (info.GetWidth() / info.GetHeight()));

            // Make sure height is even
            if (height % 2 != 0)
            {
                // libx264 needs even frame sizes for 4:2:0 video, so this may add one pixel; for
                // example 359 becomes 360.
                height++;
            }
        }
        else if (info.GetHeight() > dims.Height)
        {
            // Scale to resize vertically
            height = dims.Height;
            // Width fitting takes priority, so this branch runs only when the width already fits.
            width = (int)(height * (info.GetWidth() / info.GetHeight()));

            // Make sure width is even
            if (width % 2 != 0)
            {
                width++;
            }
        }
        else
        {
            // No need to resize.
            return new Size(0, 0);
        }

        return new Size(width, height);
    }

    void LaunchFfMpeg()
    {
        Size dims = CalculateDownscaleSize();

        string scalingOptions;
        if (dims.Width != 0)
        {
            scalingOptions = string.Format(CultureInfo.InvariantCulture, "-s {0}x{1} -qscale 1", dims.Width, dims.Height);
        }
        else
        {
            scalingOptions= string.Empty;
        }

        // Stream maps are added only when both a video and an audio index are known; otherwise
        // ffmpeg's default stream selection applies.
        ImageDimensions info = MediaFormats.GetVideoSource(GetInputPath(), userAgent);
        string streamMaps = string.Empty;
        if (info.GetAudioStreamIndex() != -1 && info.GetVideoStreamIndex() != -1)
        {
            // Valid media has video first, audio 2nd
            streamMaps = string.Format(CultureInfo.InvariantCulture, " -map 0:{0} -map 0:{1}", info.GetVideoStreamIndex(), info.GetAudioStreamIndex());
        }

        // A max core setting of zero means one encoder thread.
        int threadCount = RegistrySettings.GetInstance().GetMaxCore();
        if (threadCount == 0)
        {
            threadCount = 1;
        }
        // 192 kbit/s of the total is reserved for audio. -bt gets the rest and -b gets 80% of it;
        // for example a total of 1192 gives -bt 1000k and -b 800k, and 1193 gives -b 800.8k with
        // an invariant decimal point. The trailing "-" sends the stream to stdout, and -async is 0
        // for audio-only input. usingCell 1 uses 160k for audio-only input and 64k otherwise, 0
        // uses 160k, and any other value uses 100k; with no audio stream, -an is passed.
        string arguments = string.Format(CultureInfo.InvariantCulture, "-analyzeduration 100000000 -async {8} -ss {0} -i \"{1}\" -threads {2} -flags2 +fast -flags +loop -g 30 -keyint_min 1 -bf 0 -b_strategy 0 -cmp +chroma -deblockalpha 0 -deblockbeta 0 -refs 1 -coder 0 -me_range 16 -subq 5 -partitions +parti4x4+parti8x8+partp8x8 -trellis 0 -sc_threshold 40 -i_qfactor 0.71 -qcomp 0.6 -y -f mpegts -vcodec libx264 -bufsize 1024k -bt {3}k -b {4}k {5} {6} -qmax 48 -qmin 2 {7}-",
            startSeconds,
            GetInputPath(),
            threadCount,
            GetTotalBitrate() - 192,
            ((GetTotalBitrate() - 192) * 0.8),
            scalingOptions,
            streamMaps,
            info.GetAudioStreamIndex() == -1 ? "-an " : string.Format(CultureInfo.InvariantCulture, "-acodec aac -strict experimental -ab {0}k -ar 48000 -ac 2 ", (usingCell == 1) ? (info.GetVideoStreamIndex() == -1 ? 160 : 64) : (usingCell == 0) ? 160 : 100),
            info.GetVideoStreamIndex() == -1 ? 0 : 1);

        Debug.WriteLine(string.Format(CultureInfo.InvariantCulture, "Launching FFMpeg with command line: {0}", arguments));

        ProcessStartInfo ffmpegStartInfo = new ProcessStartInfo(ffmpeg, arguments);
        ffmpegStartInfo.UseShellExecute = false;
        ffmpegStartInfo.CreateNoWindow = true;
        ffmpegStartInfo.LoadUserProfile = false;
        // Stdout is not read asynchronously because the worker thread copies it as raw bytes, and
        // mixing BeginOutputReadLine with that stream read throws.
        ffmpegStartInfo.RedirectStandardInput = false;
        ffmpegStartInfo.RedirectStandardOutput = true;
        ffmpegStartInfo.RedirectStandardError = true;
        ffmpegStartInfo.WorkingDirectory = GetOutputDirectory();

        try
        {
            if (ffMpegProcess != null)
            {
                try
                {
                    App.GetAppTracer().TraceEvent(TraceEventType.Error, 0, "Terminating an older ffMpeg instace");
                    ffMpegProcess.Kill();
                    ffMpegProcess.Close();
                    ffMpegProcess.Dispose();
                    ffMpegProcess = null;
                }
                catch
                {
                }
            }

            ffMpegProcess = Process.Start(ffmpegStartInfo);
            ffMpegProcess.Exited += new EventHandler(ffMpegProcess_Exited);
            // Stderr lines refresh the activity time and are traced, except progress lines
            // starting with "frame=".
            ffMpegProcess.ErrorDataReceived += new DataReceivedEventHandler(delegate(object sender, DataReceivedEventArgs e)
            {
                SetLastActivity(DateTime.Now);
                if (e.Data != null && !e.Data.StartsWith("frame="))
                    App.GetTranscodingTracer().TraceEvent(TraceEventType.Information, 0, "ffMPEG: {0}", e.Data);
            });
            ffMpegProcess.BeginErrorReadLine();
            ffMpegProcess.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            App.GetAppTracer().TraceEvent(TraceEventType.Error, 0, "ffMPEG failed to start: {0}", ex.Message);
        }
    }

    /// <summary>
    /// CopyTo returns only when ffmpeg's stdout ends or a read or write fails. Exceptions are
    /// swallowed, and the loop retries every 250 ms until either process is missing or has exited.
    /// Then the segmenter's input is closed, so it writes its last segments and exits; if a process
    /// never started, the converter is disposed here.
    /// </summary>
    void _ThreadProc(object cs)
    {
        Converter cc = (Converter)cs;
        while (true)
        {
            try
            {
                // Check to see if our segmenter has stopped working, stop if so.
                if (cc.segmenterProcess == null || cc.segmenterProcess.HasExited)
                {
                    break;
                }
                // Check to see if our ffmpeg instance has stopped working, stop if so.
                if (cc.ffMpegProcess == null || cc.ffMpegProcess.HasExited)
                {
                    break;
                }

                // Indicate the we've done something.
                cc.SetLastActivity(DateTime.Now);

                // Feed segmenter with ffmpeg
                cc.ffMpegProcess.StandardOutput.BaseStream.CopyTo(cc.segmenterProcess.StandardInput.BaseStream);

                // Check to see if our ffmpeg or segmenter instance has stopped working, stop if so.
                if (cc.ffMpegProcess == null || cc.ffMpegProcess.HasExited || cc.segmenterProcess == null || cc.segmenterProcess.HasExited)
                {
                    break;
                }
            }
            catch
            {
            }
            Thread.Sleep(250);
        }
        try
        {
            if (cc.segmenterProcess == null || cc.ffMpegProcess == null)
            {
                cc.Dispose();
            }
            else
            {
                cc.segmenterProcess.StandardInput.Close();
            }
        }
        catch
        {
        }
    }

    private void converterProcess_DataReceived(object sender, DataReceivedEventArgs e)
    {
        SetLastActivity(DateTime.Now);
        if (e.Data != null && !e.Data.StartsWith("frame="))
            App.GetTranscodingTracer().TraceEvent(TraceEventType.Information, 0, "Converter: {0}", e.Data);
    }

    void SegmenterExited(object sender, EventArgs e)
    {
        // quit if the segmenter quit.
        Dispose();
    }

    void ffMpegProcess_Exited(object sender, EventArgs e)
    {
        // ffmpeg quit: what is left in its output pipe is still copied by the worker thread, which
        // then closes the segmenter's input; the segmenter's exit disposes the converter.
    }

    /// <summary>
    /// Handlers run first, while the process fields are still set. Each Exited handler is detached
    /// before Kill, so killing that process here does not re-enter Dispose through its own event.
    /// Every step has its own try so that one failure does not skip the rest, and WaitForExit is
    /// capped at 5 seconds. Only the first call does this; later or concurrent calls return.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        if (conversionEnded != null)
        {
            conversionEnded(this);
        }
        // Kill ffmpeg
        if (ffMpegProcess != null)
        {
            App.GetAppTracer().TraceEvent(TraceEventType.Stop, 0, "Stopping ffMPEG for {0}", segmentPrefix);
            try { ffMpegProcess.Exited -= new EventHandler(ffMpegProcess_Exited); if (!ffMpegProcess.HasExited) { ffMpegProcess.Kill(); } } catch { }
            try { if (!ffMpegProcess.HasExited) { ffMpegProcess.WaitForExit(5000); } } catch { }
            try {ffMpegProcess.Close(); } catch { }
            try {ffMpegProcess.Dispose(); } catch { }
            ffMpegProcess = null;
        }
        // Kill segmenter
        if (segmenterProcess != null)
        {
            App.GetAppTracer().TraceEvent(TraceEventType.Stop, 0, "Stopping segmenter for {0}", segmentPrefix);
            try { segmenterProcess.Exited -= new EventHandler(SegmenterExited);if (!segmenterProcess.HasExited) { segmenterProcess.Kill(); } } catch { }
            try { if (!segmenterProcess.HasExited) { segmenterProcess.WaitForExit(5000); } } catch { }
            try { segmenterProcess.Close(); } catch { }
            try { segmenterProcess.Dispose(); } catch { }
            segmenterProcess = null;
        }
        //halt this thread
        try { if (thread != null) { thread.Abort(); thread = null; } }
        catch { }

        // Garbage Collect all the process handlers that weren't caught by our proper shutdown code.
        GC.Collect();
    }

    public int GetEncodingQuality()
    {
        return encodingQuality;
    }

    public void SetEncodingQuality(int value)
    {
        encodingQuality = value;
    }
}
