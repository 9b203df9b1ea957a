/*
 * Classifies media files by extension, maps share-relative ids to disk paths, and builds the
 * links, frame sizes and bitrate limits that the service gives each client. A lazily created
 * singleton merges the static video, audio and image extension sets. While it is being built it
 * reads the processor clock and sets the static isSlowCPU flag, which the size and bitrate tables
 * read; until GetInstance has run once, that flag stays false. Path resolution splits an id into a
 * share GUID and a relative path, finds the share in the registry settings and keeps the result
 * inside the share folder. Client handling tries a model string such as "iPhone3,1" first and
 * falls back to user-agent substrings; IsVideoFile, BuildBrowseUrl and BuildContentUrl read the
 * current web or operation context, so they must run inside a request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Caching;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

using System.Collections;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Xml;

using AirMediaServer;
using AirMediaServer.Model;

/// <summary>
/// Has a private constructor, so instances come only from GetInstance. Most helpers are static and
/// work without an instance, except that the isSlowCPU flag they read is set by the constructor.
/// </summary>
public sealed class MediaFormats
{
    /// <summary>
    /// Null until GetInstance creates the instance; after that GetInstance returns this same
    /// object.
    /// </summary>
    private static MediaFormats m_instance = null;

    /// <summary>
    /// Union of the video, audio and image sets, built once in the constructor; only
    /// IsSupportedExtension and GetSupportedFiles consult it. Entries are lowercase with a leading
    /// dot, which matches Path.GetExtension output after ToLowerInvariant.
    /// </summary>
    private HashSet<string> m_supportedExtensions;

    /// <summary>
    /// Static and shared by every caller. The constructor may remove three entries from it, and
    /// that change then also shows in GetMediaType, GetMediaTypeForClient and GetMimeType. These
    /// extensions classify as Photo before any audio or video test runs.
    /// </summary>
    private static HashSet<string> m_imageExtensions = new HashSet<string>
                                                           {
                                                               ".jpg",
                                                               ".jpeg",
                                                               ".tiff",
                                                               ".png",
                                                               ".gif",
                                                               ".bmp",
                                                               ".nef",
                                                               ".cr2",
                                                               ".pdf"
                                                           };

    /// <summary>
    /// .ogg is also in the audio set, and the audio set is tested first, so .ogg classifies as
    /// audio. Any extension in neither the image nor the audio set ends up as one of the two video
    /// types.
    /// </summary>
    private static HashSet<string> m_videoExtensions = new HashSet<string>
                                                           {
                                                               ".mp4",
                                                               ".m4v",
                                                               ".mov",
                                                               ".avi",
                                                               ".wmv",
                                                               ".asf",
                                                               ".mpg",
                                                               ".mpeg",
                                                               ".mkv",
                                                               ".3gp",
                                                               ".3gpp",
                                                               ".3g2",
                                                               ".dmf",
                                                               ".divx",
                                                               ".dvr-ms",
                                                               ".m2ts",
                                                               ".m2t",
                                                               ".mts",
                                                               ".ts",
                                                               ".flv",
                                                               ".rmvb",
                                                               ".rm",
                                                               ".tp",
                                                               ".m2p",
                                                               ".wtv",
                                                               ".vdr",
                                                               ".dv",
                                                               ".trp",
                                                               ".ogm",
                                                               ".ogg",
                                                               ".f4v",
                                                               ".vob",
                                                               ".iso",
                                                               ".cdr",
                                                               ".dvrms",
                                                               ".pmp"
                                                           };

    /// <summary>
    /// Audio extensions that are also in m_iosAudioExt become Music and the rest become LiveMusic.
    /// For example, .flac is here but not in that subset, so GetMediaType returns LiveMusic for it.
    /// </summary>
    private static HashSet<string> m_audioExtensions = new HashSet<string>
                                                           {
                                                               ".mp3",
                                                               ".aac",
                                                               ".wma",
                                                               ".wav",
                                                               ".m4a",
                                                               ".mp4a",
                                                               ".alac",
                                                               ".flac",
                                                               ".ogg",
                                                               ".shn",
                                                               ".caf",
                                                               ".aiff"
                                                           };

    /// <summary>
    /// Video extensions returned as Video to agents without "Bada". Any other video extension, such
    /// as .mkv, is LiveVideo for those agents.
    /// </summary>
    private static HashSet<string> m_iosSupportExt = new HashSet<string>
                                                         {
                                                             ".mp4",
                                                             ".m4v",
                                                             ".mov"
                                                         };

    /// <summary>
    /// The subset of audio extensions treated as Music; every other audio extension becomes
    /// LiveMusic.
    /// </summary>
    private static HashSet<string> m_iosAudioExt = new HashSet<string>
                                                       {
                                                           ".mp3",
                                                           ".aac",
                                                           ".wav",
                                                           ".caf",
                                                           ".aiff"
                                                       };

    /// <summary>
    /// Video extensions that count as Video for "Bada" agents taken as HVGA.
    /// </summary>
    private static HashSet<string> m_badaHvgaSupportExt = new HashSet<string>
                                                          {
                                                              ".3gp",
                                                              ".mp4",
                                                              ".m4v",
                                                              ".wmv",
                                                              ".asf",
                                                              ".mov"
                                                          };

    /// <summary>
    /// Adds .avi, .divx and .mkv to the HVGA set, so those three are Video for WVGA agents and
    /// LiveVideo for HVGA ones.
    /// </summary>
    private static HashSet<string> m_badaWvgaSupportExt = new HashSet<string>
                                                           {
                                                               ".3gp",
                                                               ".mp4",
                                                               ".m4v",
                                                               ".wmv",
                                                               ".asf",
                                                               ".mov",
                                                               ".avi",
                                                               ".divx",
                                                               ".mkv"
                                                           };

    /// <summary>
    /// Set only by the constructor, from the processor count and clock. It is static, so
    /// GetScreenSize and GetMaxVideoBitrate read it without an instance. It stays false if no
    /// instance exists yet or if the registry read failed.
    /// </summary>
    private static bool isSlowCPU = false;

    #region FileAccess

    /// <summary>
    /// Sequential layout keeps the fields in declaration order, so the struct matches the Win32
    /// BY_HANDLE_FILE_INFORMATION record that GetFileInformationByHandle fills. Reordering or
    /// retyping a field would misalign every value after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileInformation
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        /// <summary>
        /// VolumeSerialNumber, FileIndexHigh and FileIndexLow together identify one file on a
        /// volume; BuildContentUrl joins these three into the transcode session id.
        /// </summary>
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    };

    /// <summary>
    /// Returns false when the call fails, and BuildContentUrl then falls back to a random session
    /// id.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out FileInformation lpFileInformation);
    
    private MediaFormats()
    {
        List<string> supportedExtensions = new List<string>(m_videoExtensions);
        // When the reported OS major version is below 6, .nef, .cr2 and .pdf are removed from the
        // static image set before it is merged. They are then neither supported nor classed as
        // Photo. The removal has to happen before the AddRange below, or the merged set would
        // still hold them.
        if (Environment.OSVersion.Version.Major < 6)
        {
            m_imageExtensions.Remove(".nef");
            m_imageExtensions.Remove(".cr2");
            m_imageExtensions.Remove(".pdf");
        }

        supportedExtensions.AddRange(m_audioExtensions);
        supportedExtensions.AddRange(m_imageExtensions);
        // Building the set from the list collapses extensions that appear in more than one source
        // set, such as .ogg, into a single entry.
        m_supportedExtensions = new HashSet<string>(supportedExtensions);

        try
        {
            // Reads the clock of the first processor from the registry. Any failure, such as a
            // missing key making OpenSubKey return null or a value that is not an int, is
            // swallowed and leaves isSlowCPU false.
            using (RegistryKey envKey = Microsoft.Win32.Registry.LocalMachine)
            {
                var subKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
                using (RegistryKey mhzKey = envKey.OpenSubKey(subKey))
                {
                    int mhz = (int)mhzKey.GetValue("~MHz");
                    // Slow means fewer than 4 cores under 1900 MHz, or fewer than 8 cores under
                    // 1700 MHz. Examples: 2 cores at 1800 is slow by the first test, and 6 cores
                    // at 1600 by the second. 4 cores at 1800 passes both, because 4 is not below 4
                    // and 1800 is not below 1700.
                    isSlowCPU = (Environment.ProcessorCount < 4 && mhz < 1900) || (Environment.ProcessorCount < 8 && mhz < 1700);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The first call runs the constructor, which also sets isSlowCPU. Static size and bitrate
    /// helpers called before that see the flag as false.
    /// </summary>
    internal static MediaFormats GetInstance()
    {
        if (m_instance == null)
        {
            m_instance = new MediaFormats();
        }

        return m_instance;
    }

    /// <summary>
    /// True only when the id resolves through a known share to a path inside it, and that path
    /// exists as a directory or a file. Null, empty or unresolvable ids give false.
    /// </summary>
    public bool Exists(string item)
    {
        if (String.IsNullOrEmpty(item))
        {
            return false;
        }

        MediaEntry si;
        string realPath = ResolvePath(item, out si);
        if (realPath == null)
        {
            return false;
        }

        return Directory.Exists(realPath) || File.Exists(realPath);
    }

    /// <summary>
    /// Exact, case-sensitive GUID match over the shares in the order the settings return them. The
    /// first match wins, and null means no share has that GUID.
    /// </summary>
    internal static MediaEntry FindShareByGuid(string guid)
    {
        foreach (var si in RegistrySettings.GetInstance().GetShares())
        {
            if (si.GUID.Equals(guid))
            {
                return si;
            }
        }

        return null;
    }

    /// <summary>
    /// Maps an id of the form "guid/relative/path" to a full path. For "abc/Movies/a.mp4" the guid
    /// is "abc" and the path is "Movies/a.mp4"; an id with no slash, such as "abc", names the share
    /// root with an empty path. share is reset to null first, so failure before a match leaves it
    /// null. It is set as soon as a GUID matches, even when the path is then rejected.
    /// </summary>
    internal static string ResolvePath(string item, out MediaEntry share)
    {
        share = null;

        if (string.IsNullOrEmpty(item))
        {
            return null;
        }

        // Rewrites "..\" to "\" and "../" to "/" before the split, so "abc/../x" becomes "abc//x".
        // IsWithinFolder still checks the combined result after full normalization.
        item = item.Replace("..\\", "\\");
        item = item.Replace("../", "/");

        string guid;
        string path;
        // Only the first slash separates the GUID; any later slashes stay in the relative path.
        int sep = item.IndexOf("/");
        if (sep != -1)
        {
            guid = item.Substring(0, sep);
            path = item.Substring(sep + 1);
        }
        else
        {
            guid = item;
            path = string.Empty;
        }

        // find the share
        System.Collections.Generic.List<MediaEntry> ss = RegistrySettings.GetInstance().GetShares();
        foreach (var si in ss)
        {
            // GUIDs match case-insensitively here. FindShareByGuid then looks the share up again
            // by exact match on the stored GUID, which returns the first share carrying that GUID.
            if (string.Compare(si.GUID, guid, true) == 0)
            {
                share = FindShareByGuid(si.GUID);
                if (si.ShareType == ShareType.Folder)
                {
                    // The joined path is returned only if it normalizes to the share folder itself
                    // or to something under it; otherwise the result is null.
                    string folderItem = PathResolver.PathCombine(si.FolderPath, path);
                    return IsWithinFolder(si.FolderPath, folderItem) ? folderItem : null;
                }
                else
                {
                    // add subfolder name to itunes share.
                    // otherwise, ignore it.
                    if (!string.IsNullOrEmpty(path))
                    {
                        // For the ITunesLibrary share type the relative path is a track ID, and a
                        // non-empty location found for it is returned as the resolved path. Other
                        // share types get an empty string back and fall through to the folder join
                        // below.
                        path = ResolveItunesPath(si.FolderPath, path, si.ShareType);
                        if (!string.IsNullOrEmpty(path))
                        {
                            return path;
                        }
                    }

                    // Reached for non-folder shares with an empty path or no library location; the
                    // same containment check as for folder shares applies.
                    string shareItem = PathResolver.PathCombine(si.FolderPath, path);
                    return IsWithinFolder(si.FolderPath, shareItem) ? shareItem : null;
                }
            }
        }

        // No share carries the GUID, so the id cannot be resolved.
        return null;
    }

    /// <summary>
    /// Both sides go through Path.GetFullPath, which resolves ".." and relative parts. Trailing
    /// separators are trimmed so that "C:\Media\" and "C:\Media" compare equal. An empty argument
    /// stands for the current directory, and any exception from an invalid path gives false.
    /// </summary>
    private static bool IsWithinFolder(string folderPath, string candidate)
    {
        try
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath)
                              .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(string.IsNullOrEmpty(candidate) ? "." : candidate)
                              .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Appending the separator stops sibling folders with the same prefix from matching.
            // With root "C:\Media", "C:\Media\a.mp4" passes but "C:\MediaX\a.mp4" fails. The
            // comparison ignores case.
            return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses browsePath as a key into the library's Tracks dictionary and turns that track's
    /// Location URI into a local path. A missing track or Location key throws KeyNotFoundException,
    /// and a Location that is not an absolute URI makes the Uri constructor throw; both exceptions
    /// reach the caller. Returns an empty string for any other share type, or when the resulting
    /// path is blank.
    /// </summary>
    internal static string ResolveItunesPath(string sharePath, string browsePath, ShareType shareType)
    {
        switch (shareType)
        {
            case ShareType.ITunesLibrary:
                // get path from itunes library
                var trackID = browsePath;
                var metadata = (Dictionary<string, object>)(((Dictionary<string, object>)App.GetITunesLibrary()["Tracks"])[trackID]);
                var path = (string)metadata["Location"];

                var space = new Uri(path);
                var localPath = space.LocalPath;
                // The prefix is two separators, the URI host and one more separator. With host
                // "nas" and local path "\\nas\music\a.mp3", the prefix "\\nas\" is removed,
                // leaving "music\a.mp3". A local path without that prefix is kept whole.
                var hostStr = string.Format("{0}{1}{2}{3}",
                    Path.DirectorySeparatorChar,
                    Path.DirectorySeparatorChar,
                    space.Host,
                    Path.DirectorySeparatorChar);
                if (localPath.StartsWith(hostStr))
                {
                    // remove prefix
                    localPath = localPath.Remove(0, hostStr.Length);
                }

                if (!string.IsNullOrWhiteSpace(localPath))
                {
                    return localPath;
                }

                break;
        }

        return string.Empty;
    }

    /// <summary>
    /// Looks up a share's type case-insensitively. A blank GUID, or one that no share carries,
    /// defaults to Folder, so callers cannot tell an unknown GUID from a folder share.
    /// </summary>
    internal static ShareType GetShareType(string guid)
    {
        if (string.IsNullOrWhiteSpace(guid))
        {
            return ShareType.Folder;
        }

        var content = RegistrySettings.GetInstance().GetShares();
        foreach (var si in content)
        {
            if (string.Compare(si.GUID, guid, true) == 0)
            {
                return si.ShareType;
            }
        }

        return ShareType.Folder;
    }

    /// <summary>
    /// Keeps entries whose file name does not start with a dot and whose lowercased extension is in
    /// m_supportedExtensions: "Clip.MP4" passes and ".thumb.jpg" does not. Argument, I/O and access
    /// errors from the listing return an empty array instead of throwing, so an unreadable folder
    /// looks empty.
    /// </summary>
    internal string[] GetSupportedFiles(string folderPath)
    {
        List<string> allFilesInDirectory;
        try
        {
            allFilesInDirectory = DirectoryScanner.ListFiles(folderPath);
            return allFilesInDirectory.Where(
                s =>
                !Path.GetFileName(s).StartsWith(".")
                &&
                this.m_supportedExtensions.Contains(Path.GetExtension(s).ToLowerInvariant())).ToArray();
        }
        catch (ArgumentException ex)
        {
            return new string[0];
        }
        catch (IOException ex)
        {
            return new string[0];
        }
        catch (UnauthorizedAccessException ex)
        {
            return new string[0];
        }
    }

    /// <summary>
    /// Decides whether a file is direct-play video for the current request's agent, read from
    /// WebOperationContext.Current, so it needs an active web request. "Bada" is matched in any
    /// case but "WVGA" only in upper case; agents without "WVGA" use the smaller HVGA set. The dot
    /// test looks at the start of the string passed in, so for a full path it tests the path, not
    /// the file name.
    /// </summary>
    internal static bool IsVideoFile(string fileName)
    {
        if (WebOperationContext.Current.IncomingRequest.UserAgent.IndexOf("Bada", StringComparison.InvariantCultureIgnoreCase) != -1) 
        {
            if (WebOperationContext.Current.IncomingRequest.UserAgent.IndexOf("WVGA") != -1) 
            {
                return (!fileName.StartsWith(".")) && m_badaWvgaSupportExt.Contains(Path.GetExtension(fileName).ToLowerInvariant());
            }
            else
            {
                return (!fileName.StartsWith(".")) && m_badaHvgaSupportExt.Contains(Path.GetExtension(fileName).ToLowerInvariant());
            }
        }
        else
        {
            return (!fileName.StartsWith(".")) && m_iosSupportExt.Contains(Path.GetExtension(fileName).ToLowerInvariant());
        }
    }

    /// <summary>
    /// Music means an extension in m_iosAudioExt and a string that does not begin with a dot; the
    /// client's agent is not considered.
    /// </summary>
    internal static bool IsMusicFile(string fileName)
    {
        return (!fileName.StartsWith(".")) && m_iosAudioExt.Contains(Path.GetExtension(fileName).ToLowerInvariant());
    }

    /// <summary>
    /// Tests images, then audio, then video, so an extension found in several sets takes the first
    /// match: .ogg is audio and, being absent from m_iosAudioExt, returns LiveMusic. Anything
    /// unrecognized, such as .txt, ends as LiveVideo. The video branch depends on the current
    /// request through IsVideoFile.
    /// </summary>
    internal static MediaType GetMediaType(string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();

        if (m_imageExtensions.Contains(ext))
        {
            return MediaType.Photo;
        }

        if (m_audioExtensions.Contains(ext))
        {
            if (IsMusicFile(fileName))
            {
                return MediaType.Music;
            }

            return MediaType.LiveMusic;
        }

        if (IsVideoFile(fileName))
        {
            return MediaType.Video;
        }

        return MediaType.LiveVideo;
    }

    /// <summary>
    /// Only the extension counts here; unlike GetSupportedFiles, names beginning with a dot are not
    /// rejected.
    /// </summary>
    public bool IsSupportedExtension(string fileName)
    {
        return this.m_supportedExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());
    }

    /// <summary>
    /// Same test order as GetMediaType, but it takes the agent as an argument, so it works outside
    /// a web context, and it has no leading-dot check. For "Bada" agents, "HVGA" is matched in any
    /// case and its absence selects the WVGA set, whereas IsVideoFile picks WVGA only when "WVGA"
    /// appears. So ".avi" for a "Bada" agent naming neither returns Video here.
    /// </summary>
    public MediaType GetMediaTypeForClient(string fileName, string userAgent)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();

        if (m_imageExtensions.Contains(ext))
        {
            return MediaType.Photo;
        }

        if (m_audioExtensions.Contains(ext))
        {
            if (m_iosAudioExt.Contains(ext))
            {
                return MediaType.Music;
            }

            return MediaType.LiveMusic;
        }

        if (userAgent.IndexOf("Bada", StringComparison.InvariantCultureIgnoreCase) != -1)
        {
            if (userAgent.IndexOf("HVGA", StringComparison.InvariantCultureIgnoreCase) == -1)
            {
                if (m_badaWvgaSupportExt.Contains(ext))
                {
                    return MediaType.Video;
                }
                else
                {
                    return MediaType.LiveVideo;
                }
            }
            else
            {
                if (m_badaHvgaSupportExt.Contains(ext))
                {
                    return MediaType.Video;
                }
                else
                {
                    return MediaType.LiveVideo;
                }
            }
            
        }
        else
        {
            if (m_iosSupportExt.Contains(ext))
            {
                return MediaType.Video;
            }
            else
            {
                return MediaType.LiveVideo;
            }
        }
       
    }

    /// <summary>
    /// Picks a content type from the lowercased extension. The .m3u8 test runs first. The suffix
    /// test on "ts" then gives .ts, .m2ts and .mts alike video/MP2T. Every remaining image
    /// extension, .png included, gets image/jpeg; every audio extension gets audio/mpeg; everything
    /// else gets the final video type.
    /// </summary>
    internal static string GetMimeType(string filePathName)
    {
        var ext = Path.GetExtension(filePathName).ToLowerInvariant();

        if (ext.EndsWith("m3u8", StringComparison.InvariantCultureIgnoreCase))
        {
            return "application/x-mpegURL";
        }

        if (ext.EndsWith("ts", StringComparison.InvariantCultureIgnoreCase))
        {
            return "video/MP2T";
        }

        if (m_imageExtensions.Contains(ext))
        {
            return "image/jpeg";
        }

        if (m_audioExtensions.Contains(ext))
        {
            return "audio/mpeg";
        }

        return "video/MP4V-ES";
    }

    /// <summary>
    /// Builds a relative browse link and needs a current OperationContext. When operation is None
    /// it is taken from the end of the request's To address; if neither suffix matches it stays
    /// None, and "None" appears in the path. The id is percent-escaped, so "a b/c" yields
    /// "/AMS/Browse/GetItemsXml?id=a%20b%2Fc".
    /// </summary>
    internal static string BuildBrowseUrl(
        ServiceOperation operation,
        string id)
    {
        var to = OperationContext.Current.IncomingMessageHeaders.To;
        if (operation == ServiceOperation.None)
        {
            if (to.LocalPath.EndsWith("GetItemsXml"))
            {
                operation = ServiceOperation.GetItemsXml;
            }
            else if (to.LocalPath.EndsWith("GetItemsHtml"))
            {
                operation = ServiceOperation.GetItemsHtml;
            }
        }

        return String.Format(
            CultureInfo.InvariantCulture,
            "/AMS/Browse/{0}?id={1}",
            operation,
            Uri.EscapeDataString(id));
    }

    /// <summary>
    /// Chooses the frame size for a client, from the model string first and then from the agent.
    /// "iPhone3,1" splits into "iPhone" and 3.1, with the comma becoming a decimal point. That is
    /// above 3, so a fast machine gets 960x640, or 624x416 in preview. An unmatched model or series
    /// name falls through to the agent tests, and anything unrecognized there gets 480x320.
    /// </summary>
    internal static Size GetScreenSize(string fullUserAgentString, string deviceInfo, bool previewMode)
    {
        if (deviceInfo != null)
        {
            // The regex ignores case, but the switch compares series names exactly, so "iphone3,1"
            // matches here yet reaches default. The minor number is read as a fraction: "iPad6,11"
            // parses as 6.11.
            var m = Regex.Match(deviceInfo, @"^([^\d]+)(\d+,\d+)$", RegexOptions.IgnoreCase);
            if (m.Success && m.Groups.Count > 2)
            {
                var deviceSeriesString = m.Groups[1].Value;
                double deviceSeries = 0;
                double.TryParse(m.Groups[2].Value.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out deviceSeries);
                switch (deviceSeriesString)
                {
                    case "iPod":
                        // "iPod4,1" parses as 4.1, which is above 4, so it gets the larger size on
                        // a fast CPU; "iPod4" with no minor number never matches the regex.
                        if (deviceSeries > 4 && !isSlowCPU)
                        {
                            return previewMode ? new Size(624, 416) : new Size(960, 640);
                        }
                        else
                        {
                            return new Size(480, 320);
                        }

                    case "iPad":
                        // For "iPad" models the series number is ignored; only the CPU flag and
                        // preview mode choose among the four sizes.
                        if (isSlowCPU)
                        {
                            return previewMode ? new Size(480, 320) : new Size(640, 480);
                        }
                        else
                        {
                            if (!previewMode)
                            {
                                return new Size(1024, 768);
                            }
                            else
                            {
                                return new Size(640, 480);
                            }
                        }

                    case "AppleTV":
                        // Above series 2, for example "AppleTV3,1" at 3.1, a fast CPU allows
                        // 1920x1080; otherwise the result is 1280x720. Preview is 1024x576 either
                        // way.
                        if (deviceSeries > 2 && !isSlowCPU)
                        {
                            return previewMode ? new Size(1024, 576) : new Size(1920, 1080);
                        }
                        else
                        {
                            return previewMode ? new Size(1024, 576) : new Size(1280, 720);
                        }

                    case "iPhone":
                        // "iPhone2,1" is 2.1, not above 3, so it gets 480x320 whatever the CPU.
                        if (deviceSeries > 3 && !isSlowCPU)
                        {
                            return previewMode ? new Size(624, 416) : new Size(960, 640);
                        }
                        else
                        {
                            return new Size(480, 320);
                        }

                    case "WVGA":
                        return previewMode ? new Size(480, 320) : new Size(800, 480);

                    case "HVGA":
                        return new Size(480, 320);

                    default:
                        break;
                }
            }
        }

        // Agent fallback. "OS 4" or "OS 5" anywhere in an "iPhone" or "iPod" agent allows 960x640
        // on a fast CPU. Preview here is 480x320, unlike the 624x416 on the model path.
        if (fullUserAgentString.IndexOf("Bada", StringComparison.InvariantCultureIgnoreCase) != -1)
        {
            if (fullUserAgentString.IndexOf("WVGA") != -1)
            {
                return previewMode ? new Size(480, 320) : new Size(800, 480);
            }
            else
            {
                return new Size(480, 320);
            }
        }
        else if (fullUserAgentString.IndexOf("iPhone") != -1 || fullUserAgentString.IndexOf("iPod") != -1)
        {
            if (fullUserAgentString.IndexOf("OS 4") != -1 || fullUserAgentString.IndexOf("OS 5") != -1)
            {
                if (!isSlowCPU)
                {
                    return previewMode ? new Size(480, 320) : new Size(960, 640);
                }
            }
            return new Size(480, 320);
        }
        else if (fullUserAgentString.IndexOf("iPad") != -1)
        {
            return previewMode ? new Size(512, 384) : new Size(1024, 768);
        }
        else if (fullUserAgentString.IndexOf("Apple\u00A0TV") != -1)
        {
            if (fullUserAgentString.IndexOf("OS 4") != -1 || fullUserAgentString.IndexOf("OS 5") != -1)
            {
                if (!isSlowCPU)
                {
                    return previewMode ? new Size(1024, 576) : new Size(1920, 1080);
                }
            }

            return previewMode ? new Size(1024, 576) : new Size(1280, 720);
        }
        else
        {
            return new Size(480, 320);
        }
    }

    /// <summary>
    /// Returns the video bitrate limit for a client. usingCell 1 returns the configured 3G rate and
    /// 2 the external Wi-Fi rate; any other value goes to the device tables. A model string that
    /// yields a non-zero rate returns at once. An unknown model leaves bandwidth at 0 and falls
    /// through to the agent tests, every branch of which sets a value.
    /// </summary>
    internal static int GetMaxVideoBitrate(string fullUserAgentString, string deviceInfo, int usingCell)
    {
        // over a cell or an external network the configured bitrate applies
        if (usingCell == 1)
        {
            return RegistrySettings.GetInstance().GetBitrateOver3G();
        }
        else if (usingCell == 2)
        {
            return RegistrySettings.GetInstance().GetBitrateOverExternalWiFi();
        }

        int bandwidth = 0;

        // e.g. "iPhone2,1", "iPhone10,2", "iPad2,2", "iPad6,11", "iPod1,1", "iPod10,1", "AppleTV3,2", "AppleTV5,3"
        if (deviceInfo != null)
        {
            var m = Regex.Match(deviceInfo, @"^([^\d]+)(\d+,\d+)$", RegexOptions.IgnoreCase);
            if (m.Success && m.Groups.Count > 2)
            {
                var deviceSeriesString = m.Groups[1].Value;
                double deviceSeries = 0;
                double.TryParse(m.Groups[2].Value.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out deviceSeries);
                switch (deviceSeriesString)
                {
                    case "iPod":
                        // On a fast CPU, above 2.1 gives 1536 and above 3.1 raises it to 1696;
                        // otherwise the result is 1280. "iPod3,1" is 3.1, not above 3.1, so it
                        // gets 1536, while "iPod4,1" gets 1696.
                        bandwidth = deviceSeries > 2.1 && !isSlowCPU ? 
                                    ((deviceSeries > 3.1) ? 1696 : 1536) : 
                                    1280;
                        break;

                    case "iPad":
                        // "iPad1,1" is 1.1, not above 1.1, so it gets 1536; "iPad2,1" on a fast
                        // CPU gets 1696. The AppleTV case below uses the same rule.
                        bandwidth = deviceSeries > 1.1 && !isSlowCPU ? 1696 : 1536;
                        break;

                    case "AppleTV":
                        bandwidth = deviceSeries > 1.1 && !isSlowCPU ? 1696 : 1536;
                        break;

                    case "iPhone":
                        // "iPhone2,1" is 2.1, above 2 but not above 3, so it gets 1536 when fast,
                        // and "iPhone3,1" gets 1696. A slow CPU gives 1280 for every iPhone model.
                        bandwidth = deviceSeries > 2 && !isSlowCPU ? (deviceSeries > 3 && !isSlowCPU ? 1696 : 1536) : 1280;
                        break;

                    case "WVGA":
                        bandwidth = 1536;
                        break;

                    case "HVGA":
                        bandwidth = 1280;
                        break;

                    default:
                        break;
                }

                // Zero means no table entry applied, so the agent tests below decide instead.
                if (bandwidth != 0)
                {
                    return bandwidth;
                }
            }
        }

        // if we still can't determine the bandwidth
        if (fullUserAgentString.IndexOf("Bada", StringComparison.InvariantCultureIgnoreCase) != -1)
        {
            if (fullUserAgentString.IndexOf("WVGA") != -1)
            {
                bandwidth = 1536;
            }
            else
            {
                bandwidth = 1280;
            }
        }
        else if (fullUserAgentString.IndexOf("iPhone") != -1 || fullUserAgentString.IndexOf("iPod") != -1)
        {
            // Fast "iPhone" or "iPod" agents mentioning "OS 4" or "OS 5" get 1920, which is above
            // every model-table value; all other such agents get 1280.
            if (fullUserAgentString.IndexOf("OS 4") != -1 || fullUserAgentString.IndexOf("OS 5") != -1)
            {
                if (!isSlowCPU)
                {
                    bandwidth = 1920;
                }
                else
                {
                    bandwidth = 1280;
                }
            }
            else
            {
                bandwidth = 1280;
            }
        }
        else if (fullUserAgentString.IndexOf("iPad") != -1)
        {
            bandwidth = 1280;
        }
        else if (fullUserAgentString.IndexOf("iPad2") != -1)
        {
            if (!isSlowCPU)
            {
                bandwidth = 1920;
            }
            else
            {
                bandwidth = 1280;
            }
        }
        else if (fullUserAgentString.IndexOf("Apple\u00A0TV") != -1)
        {
            if (fullUserAgentString.IndexOf("OS 4") != -1 || fullUserAgentString.IndexOf("OS 5") != -1)
            {
                if (!isSlowCPU)
                {
                    bandwidth = 1920;
                }
                else
                {
                    bandwidth = 1280;
                }
            }
            else
            {
                bandwidth = 1280;
            }
        }
        else
        {
            bandwidth = 1280;
        }

        return bandwidth;
    }

    /// <summary>
    /// Builds the content link for an item and needs a current OperationContext. When operation is
    /// None it is inferred from a To address ending in BrowseXml or BrowseHtml, which differ from
    /// the suffixes BuildBrowseUrl checks. Transcode links point at a .m3u8 playlist with a session
    /// id. Photo downloads are switched to the Photo operation, and everything else keeps the given
    /// operation. "Bada" agents also get m=HVGA when "HVGA" appears in any case, otherwise m=WVGA.
    /// </summary>
    internal static string BuildContentUrl(
        ServiceOperation operation,
        string id,
        MediaType type,
        string fullUserAgentString,
        string filePathName)
    {
        var to = OperationContext.Current.IncomingMessageHeaders.To;
        if (operation == ServiceOperation.None)
        {
            if (to.LocalPath.EndsWith("BrowseXml"))
            {
                operation = ServiceOperation.GetItemsXml;
            }
            else if (to.LocalPath.EndsWith("BrowseHtml"))
            {
                operation = ServiceOperation.GetItemsHtml;
            }
        }

        string url;
        if (operation == ServiceOperation.Transcode)
        {
            // get file information
            string sessionId = null;

            // get file id 
            // volume + index + fileindex
            FileInfo fileInfo = new FileInfo(filePathName);

            try
            {
                // Opened read-only with ReadWrite sharing, so a file held open for writing
                // elsewhere can still be queried. Any error while opening or in the call leaves
                // sessionId null.
                using (var fs = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    FileInformation fi;
                    if (GetFileInformationByHandle(fs.SafeFileHandle, out fi))
                    {
                        // Volume serial plus high and low file index, for example "1234-0-42".
                        // These values are the same for every request for the same file, so
                        // repeated transcode links for one file carry the same session id.
                        sessionId = string.Format("{0}-{1}-{2}", fi.VolumeSerialNumber, fi.FileIndexHigh, fi.FileIndexLow);
                    }
                }
            }
            catch
            {
            }

            // The fallback is a fresh GUID, so in this case each call produces a different session
            // id.
            if (sessionId == null)
            {
                sessionId = Uri.EscapeDataString(Guid.NewGuid().ToString());
            }

            if (fullUserAgentString.IndexOf("Bada", StringComparison.InvariantCultureIgnoreCase) != -1)
            {
                if (fullUserAgentString.IndexOf("HVGA", StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    url = String.Format(
                                CultureInfo.InvariantCulture,
                                "/AMS/Content/{0}/video.m3u8?id={1}&p={2}&m=HVGA",
                                operation,
                                Uri.EscapeDataString(id),
                                sessionId);
                }
                else
                {
                    url = String.Format(
                                CultureInfo.InvariantCulture,
                                "/AMS/Content/{0}/video.m3u8?id={1}&p={2}&m=WVGA",
                                operation,
                                Uri.EscapeDataString(id),
                                sessionId);
                }
            }
            else
            {
                // For id "abc/a.mkv" and session "1234-0-42", this yields
                // "/AMS/Content/Transcode/video.m3u8?id=abc%2Fa.mkv&p=1234-0-42".
                url = String.Format(
                                CultureInfo.InvariantCulture,
                                "/AMS/Content/{0}/video.m3u8?id={1}&p={2}",
                                operation,
                                Uri.EscapeDataString(id),
                                sessionId);
            }
        }
        else if (operation == ServiceOperation.Download && type == MediaType.Photo)
        {
            // Photo downloads put the Photo operation in the path instead of Download; the id is
            // escaped as in the other branches.
            if (fullUserAgentString.IndexOf("Bada", StringComparison.InvariantCultureIgnoreCase) != -1)
            {
                if (fullUserAgentString.IndexOf("HVGA", StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    url = String.Format(
                                CultureInfo.InvariantCulture,
                                "/AMS/Content/{0}?id={1}&m=HVGA",
                                ServiceOperation.Photo,
                                Uri.EscapeDataString(id));
                }
                else
                {
                    url = String.Format(
                                CultureInfo.InvariantCulture,
                                "/AMS/Content/{0}?id={1}&m=WVGA",
                                ServiceOperation.Photo,
                                Uri.EscapeDataString(id));
                }
            }
            else
            {
                url = String.Format(
                            CultureInfo.InvariantCulture,
                            "/AMS/Content/{0}?id={1}",
                            ServiceOperation.Photo,
                            Uri.EscapeDataString(id));
            }
        }
        else
        {
            // Every other operation, and Download for non-photos, keeps its own name in the path;
            // sessionId and filePathName are not used here.
            if (fullUserAgentString.IndexOf("Bada", StringComparison.InvariantCultureIgnoreCase) != -1)
            {
                if (fullUserAgentString.IndexOf("HVGA", StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    url = String.Format(
                        CultureInfo.InvariantCulture,
                        "/AMS/Content/{0}?id={1}&m=HVGA",
                        operation,
                        Uri.EscapeDataString(id));
                }
                else
                {
                    url = String.Format(
                        CultureInfo.InvariantCulture,
                        "/AMS/Content/{0}?id={1}&m={2}",
                        operation,
                        Uri.EscapeDataString(id),
                        "WVGA");
                }
            }
            else
            {
                url = String.Format(
                    CultureInfo.InvariantCulture,
                    "/AMS/Content/{0}?id={1}",
                    operation,
                    Uri.EscapeDataString(id));
            }
        }

        return url;
    }

    /// <summary>
    /// Builds the URL of one .ts segment. Format slot 3 is the bitrate and slot 1 the segment
    /// index, so bitrate 1536 and segment 7 give "video-1536-7.ts". With subPath "abc/a.mkv",
    /// session "s", model "iPhone3,1" and usingCell 0, a non-"Bada" agent gets
    /// "/AMS/Content/Stream/video-1536-7.ts?id=abc%2Fa.mkv&amp;p=s&amp;m=iPhone3,1&amp;c=0". Only
    /// subPath is escaped; the session id and model are inserted as given.
    /// </summary>
    internal static string BuildStreamUrl(string subPath, 
                                          int segmentIndex, 
                                          int bitrate, 
                                          string sessionId, 
                                          string deviceModel,
                                          int usingCell,
                                          string fullUserAgentString)
    {
        if (deviceModel != null)
        {
            // For "Bada" agents with a model, m appears twice in the query: first the model, then
            // HVGA or WVGA, chosen as in BuildContentUrl.
            if (fullUserAgentString.IndexOf("Bada", StringComparison.InvariantCultureIgnoreCase) != -1)
            {
                return String.Format(
                                    CultureInfo.InvariantCulture,
                                    "/AMS/Content/{0}/video-{3}-{1}.ts?id={2}&p={4}&m={5}&c={6}&m={7}",
                                    ServiceOperation.Stream,
                                    segmentIndex,
                                    Uri.EscapeDataString(subPath),
                                    bitrate,
                                    sessionId,
                                    deviceModel,
                                    usingCell,
                                    fullUserAgentString.IndexOf("HVGA", StringComparison.InvariantCultureIgnoreCase) != -1 ? "HVGA" : "WVGA");
            }
            else
            {
                return String.Format(
                                    CultureInfo.InvariantCulture,
                                    "/AMS/Content/{0}/video-{3}-{1}.ts?id={2}&p={4}&m={5}&c={6}",
                                    ServiceOperation.Stream,
                                    segmentIndex,
                                    Uri.EscapeDataString(subPath),
                                    bitrate,
                                    sessionId,
                                    deviceModel,
                                    usingCell);
            }
        }

        // Without a model, m carries only the HVGA or WVGA choice for "Bada" agents and is absent
        // for all others.
        if (fullUserAgentString.IndexOf("Bada", StringComparison.InvariantCultureIgnoreCase) != -1)
        {
            return String.Format(
                                CultureInfo.InvariantCulture,
                                "/AMS/Content/{0}/video-{3}-{1}.ts?id={2}&p={4}&c={5}&m={6}",
                                ServiceOperation.Stream,
                                segmentIndex,
                                Uri.EscapeDataString(subPath),
                                bitrate,
                                sessionId,
                                usingCell,
                                fullUserAgentString.IndexOf("HVGA", StringComparison.InvariantCultureIgnoreCase) != -1 ? "HVGA" : "WVGA");
        }
        else
        {
            return String.Format(
                                CultureInfo.InvariantCulture,
                                "/AMS/Content/{0}/video-{3}-{1}.ts?id={2}&p={4}&c={5}",
                                ServiceOperation.Stream,
                                segmentIndex,
                                Uri.EscapeDataString(subPath),
                                bitrate,
                                sessionId,
                                usingCell);
        }
    }

    internal static ImageDimensions GetVideoSource(string filePath, string userAgent)
    {
        string key = String.Format(
                     CultureInfo.InvariantCulture,
                     "file://{0}/{1}",
                     filePath,
                     userAgent);
        FileSystemItem si = MemoryCache.Default[key] as FileSystemItem;
        CachedVideo videofile;
        if (si == null)
        {
            videofile = new CachedVideo(filePath);
        }
        else
        {
            videofile = si.VideoFile;
            if (videofile == null)
            {
                videofile = new CachedVideo(filePath);
                si.VideoFile = videofile;
            }
        }

        return videofile.Probe(false);
    }

    /// <summary>
    /// Loads the image through GDI+ and corrects its orientation in place before returning it; the
    /// caller owns the bitmap and is responsible for disposing it.
    /// </summary>
    internal static System.Drawing.Bitmap LoadBitmapFromFile(string filepath)
    {
        System.Drawing.Bitmap targetBmp = new System.Drawing.Bitmap(filepath);
        ApplyExifRotation(targetBmp);
        return targetBmp;

    }
    /// <summary>
    /// Same as LoadBitmapFromFile, but decodes from a stream the caller supplies.
    /// </summary>
    internal static System.Drawing.Bitmap LoadBitmapFromStream(System.IO.Stream imgStream)
    {
        System.Drawing.Bitmap targetBmp = new System.Drawing.Bitmap(imgStream);
        ApplyExifRotation(targetBmp);
        return targetBmp;
    }

    /// <summary>
    /// Turns the bitmap in place according to its EXIF Orientation tag (0x0112). Only the first
    /// byte of the tag value is read. Values 1 to 8 map to the rotate and flip pairs below, and any
    /// other value leaves RotateNoneFlipNone, which changes nothing. A null bitmap does nothing,
    /// and exceptions are swallowed.
    /// </summary>
    internal static void ApplyExifRotation(System.Drawing.Bitmap targetBmp)
    {
        try
        {
            if (targetBmp != null && targetBmp.PropertyItems != null)
            {
                foreach (PropertyItem item in targetBmp.PropertyItems)
                {
                    if (item.Id == 0x0112)   //274
                    {
                        RotateFlipType rotateFlipType = RotateFlipType.RotateNoneFlipNone;
                        // Example: value 6 gives Rotate90FlipNone, a 90-degree clockwise turn, and
                        // value 8 gives Rotate270FlipNone.
                        switch (item.Value[0])
                        {
                        case 1:
                            rotateFlipType = RotateFlipType.RotateNoneFlipNone;
                            break;
                        case 2:
                            rotateFlipType = RotateFlipType.RotateNoneFlipX;
                            break;
                        case 3:
                            rotateFlipType = RotateFlipType.Rotate180FlipNone;
                            break;
                        case 4:
                            rotateFlipType = RotateFlipType.Rotate180FlipX;
                            break;
                        case 5:
                            rotateFlipType = RotateFlipType.Rotate90FlipX;
                            break;
                        case 6:
                            rotateFlipType = RotateFlipType.Rotate90FlipNone;
                            break;
                        case 7:
                            rotateFlipType = RotateFlipType.Rotate270FlipX;
                            break;
                        case 8:
                            rotateFlipType = RotateFlipType.Rotate270FlipNone;
                            break;
                        }
                        targetBmp.RotateFlip(rotateFlipType);
                        // Stops at the first orientation tag, so the turn is applied only once per
                        // call.
                        break;
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Linear search of the installed GDI+ encoders by exact, case-sensitive MIME string; returns
    /// null when none matches.
    /// </summary>
    private static ImageCodecInfo GetEncoderInfo(String mimeType)
    {
        ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();

        for (int j = 0; j < encoders.Length; j++)
        {
            if (encoders[j].MimeType == mimeType)
            {
                return encoders[j];
            }
        }

        return null;
    }

    /// <summary>
    /// Cache for GetJpegEncoder. If no JPEG encoder is found it stays null, and the search runs
    /// again on the next call.
    /// </summary>
    static ImageCodecInfo jpegCodecInfo = null;

    internal static ImageCodecInfo GetJpegEncoder()
    {
        if (jpegCodecInfo == null)
        {
            jpegCodecInfo = GetEncoderInfo("image/jpeg");
        }

        return jpegCodecInfo;
    }

    // Dump HttpListenerRequest
    internal static void AppendRequestInfo(HttpListenerRequest headerInfo, StringBuilder sb)
    {
        // Renders each public instance property of the request as an item of one HTML list
        // appended to sb.
        AppendObject(headerInfo, sb);
    }

    // Customized Object to HTML
    internal static void AppendObject(object o, StringBuilder sb)
    {
        // Always wraps the output in its own <ul>, which is how array and collection elements
        // become nested lists.
        AppendObjectDetails(o, sb, true);
    }

    // Customized Object to HTML
    internal static void AppendObjectDetails(object o, StringBuilder sb, bool asList)
    {
        // With asList true the output is one <ul>. With false, as used for name-value collection
        // values, a plain value is written bare without list tags.
        if (asList)
        {
            sb.Append("<ul>");
        }

        // Strings, ints, longs and doubles are written as HTML-encoded text. This test must come
        // first, or a string would be rendered through its properties such as Length.
        if ((o is string) || (o is int) || (o is long) || (o is double))
        {
            if (asList)
            {
                sb.Append("<li>");
            }

            sb.Append(WebUtility.HtmlEncode(o.ToString()));

            if (asList)
            {
                sb.Append("</li>");
            }
        }
        else
        {
            // Any other value is shown through its public instance properties; o must not be null,
            // because GetType would throw.
            Type t = o.GetType();

            foreach (PropertyInfo pi in t.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Property names are appended without encoding; only the values pass through
                // HtmlEncode.
                sb.Append("<li><b>" + pi.Name + ":</b> ");
                object pv = null;

                try
                {
                    // A getter that throws leaves pv null, so that property shows as null instead
                    // of stopping the dump.
                    pv = pi.GetValue(o, null);
                }
                catch
                {
                }

                if ((pv is string) || (pv is int) || (pv is long) || (pv is double))
                {
                    sb.Append(WebUtility.HtmlEncode(pv.ToString()));
                }
                else if (pv != null)
                {
                    // Arrays are checked first, then NameValueCollection, then any other
                    // IEnumerable. Arrays and enumerables recurse per element through
                    // AppendObject, giving each element its own nested <ul>, while a name-value
                    // collection lists "key = value" lines. Strings never reach here, because they
                    // were handled above.
                    Array arr = pv as Array;
                    if (arr == null)
                    {
                        NameValueCollection col = pv as NameValueCollection;
                        if (col == null)
                        {
                            var e = pv as IEnumerable;
                            if (e == null)
                            {
                                sb.Append(WebUtility.HtmlEncode(pv.ToString()));
                            }
                            else 
                            {
                                foreach (var oe in e)
                                {
                                    AppendObject(oe, sb);
                                }
                            }
                        }
                        else
                        {
                            sb.Append("<ul>");
                            foreach (string colval in col.AllKeys)
                            {
                                sb.AppendFormat("<li>{0} = ", WebUtility.HtmlEncode(colval));
                                // Each value is written without list tags; a key with several
                                // values shows them comma-joined, as the NameValueCollection
                                // indexer returns them.
                                AppendObjectDetails(col[colval], sb, false);
                                sb.Append("</li>");
                            }

                            sb.Append("</ul>");
                        }
                    }
                    else
                    {
                        foreach (var arrv in arr)
                        {
                            AppendObject(arrv, sb);
                        }
                    }
                }
                else
                {
                    // A null value, or one whose getter threw, is shown as an italic null.
                    sb.Append("<i>null</i>");
                }

                sb.Append("</li>");
            }
        }

        if (asList)
        {
            sb.Append("</ul>");
        }
    }

    // Customized Object to Json
    public static string SerializeToJson<T>(T t, Encoding encodingCharset)
    {
        // The serializer is created for T, the compile-time type argument, not for t's runtime
        // type.
        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));

        using (var stream = new MemoryStream())
        {
            // The JSON writer encodes in the given charset. Disposing it before reading the stream
            // flushes buffered output, so ToArray sees the whole document.
            using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, encodingCharset))
            {
                ser.WriteObject(writer, t);
            }

            // Decodes the bytes with the same encoding that wrote them, returning the JSON as a
            // string.
            return encodingCharset.GetString(stream.ToArray());
        }
    }
    #endregion
}
