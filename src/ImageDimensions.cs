using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// What "ffmpeg -i" tells about a media file: its running time, the display and coded size of its
/// first video stream and the indexes of its first video and audio streams. A missing stream has
/// index -1; a file ffmpeg cannot read gives zero sizes and duration.
/// </summary>
sealed class ImageDimensions
{
    private static Regex durationPattern = new Regex(@"Duration: (\d+):(\d+):(\d+(?:\.\d+)?)");
    // For example "Stream #0:1[0x2](und): Audio: aac ..." gives index 1 and "Audio".
    private static Regex streamPattern = new Regex(@"Stream #\d+[:.](\d+)[^:]*: (Video|Audio): (.*)");
    // Hex codec tags such as "0x31637661" start with 0, so they are not taken for a size.
    private static Regex sizePattern = new Regex(@"\b([1-9]\d*)x([1-9]\d*)\b(?: \[[SP]AR (\d+):(\d+))?");

    private double width;
    private double height;
    private double nativeWidth;
    private int videoStreamIndex = -1;
    private int audioStreamIndex = -1;
    private TimeSpan duration = TimeSpan.Zero;

    /// <summary>
    /// Display width: the coded width stretched by the sample aspect ratio, e.g. 320x240 with
    /// [SAR 4:3 DAR 16:9] is 427 wide.
    /// </summary>
    internal double GetWidth()
    {
        return width;
    }

    internal void SetWidth(double value)
    {
        width = value;
    }

    internal double GetHeight()
    {
        return height;
    }

    internal void SetHeight(double value)
    {
        height = value;
    }

    /// <summary>
    /// The coded width, as stored in the stream.
    /// </summary>
    internal double GetNativeWidth()
    {
        return nativeWidth;
    }

    internal int GetVideoStreamIndex()
    {
        return videoStreamIndex;
    }

    internal int GetAudioStreamIndex()
    {
        return audioStreamIndex;
    }

    internal TimeSpan TotalDuration()
    {
        return duration;
    }

    /// <summary>
    /// Runs "ffmpeg -i path" and reads the duration and streams from what it prints on stderr.
    /// Cover pictures (attached pic) are not taken for the video stream.
    /// </summary>
    internal static ImageDimensions ProbeFile(string path)
    {
        ImageDimensions result = new ImageDimensions();
        string output;
        try
        {
            using (Process process = CachedVideo.StartFfmpeg(string.Format(CultureInfo.InvariantCulture, "-i \"{0}\"", path)))
            {
                output = process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No ffmpeg to run: the file counts as unreadable.
            return result;
        }

        Match match = durationPattern.Match(output);
        if (match.Success)
        {
            result.duration = new TimeSpan(0, int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), 0)
                + TimeSpan.FromSeconds(double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture));
        }
        foreach (Match stream in streamPattern.Matches(output))
        {
            int index = int.Parse(stream.Groups[1].Value, CultureInfo.InvariantCulture);
            string details = stream.Groups[3].Value;
            if (stream.Groups[2].Value == "Audio")
            {
                if (result.audioStreamIndex == -1)
                {
                    result.audioStreamIndex = index;
                }
            }
            else if (result.videoStreamIndex == -1 && details.IndexOf("(attached pic)", StringComparison.Ordinal) == -1)
            {
                result.videoStreamIndex = index;
                Match size = sizePattern.Match(details);
                if (size.Success)
                {
                    result.nativeWidth = double.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture);
                    result.height = double.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture);
                    result.width = result.nativeWidth;
                    // "SAR 0:1" means unknown, which is taken as square pixels.
                    if (size.Groups[3].Success && size.Groups[3].Value != "0" && size.Groups[4].Value != "0")
                    {
                        result.width = Math.Round(result.nativeWidth * double.Parse(size.Groups[3].Value, CultureInfo.InvariantCulture) / double.Parse(size.Groups[4].Value, CultureInfo.InvariantCulture));
                    }
                }
            }
        }
        return result;
    }
}
