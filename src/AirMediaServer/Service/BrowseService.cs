/*
 * Answers clients' browse requests. It lists the shares, a share's folders and files, or the
 * tracks of an iTunes library as a FileSystemItem reply, sent as XML or rendered as HTML, and it
 * reports host and port for a connection test. GetItemsXml and GetItemsHtml both go through
 * GetItems, which resolves the id with MediaFormats.ResolvePath and builds every item with
 * CreateItem. CreateItem picks each item's content, alternate and thumbnail URLs. GetItems then
 * numbers the items and stores each in MemoryCache.Default, keyed by file path and user agent.
 * GetDriveName and ComputeDisplayName name paths, such as drive roots, that have no file name.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Runtime.Caching;
using AirMediaServer.Model;

namespace AirMediaServer.Service
{
  /// <summary>
  /// Each request gets a new instance, and calls may run at the same time off the UI thread, so the
  /// only state they share is the settings singleton and MemoryCache.Default.
  /// </summary>
  [ServiceBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.PerCall)]
  public class BrowseService : IBrowseService
  {
    public ItemResponse GetItemsXml(String id, String model, Int32 usingCell)
    {
      App.GetAppTracer().TraceInformation("GetItemsXml: {0}", id);
      return GetItems(id);
    }

    public Stream GetItemsHtml(String id, String model, Int32 usingCell)
    {
      App.GetAppTracer().TraceInformation("GetItemsHtml: {0}", id);
      // The HTML goes back as a raw stream, so its content type is set here by hand.
      String html = GetItems(id).ToHTMLString();
      WebOperationContext.Current.OutgoingResponse.ContentType = "text/html";
      return new MemoryStream(Encoding.UTF8.GetBytes(html));
    }

    public TestConnectionData TestConnection()
    {
      App.GetAppTracer().TraceInformation("TestConnection");
      return new TestConnectionData()
      {
        Host = Dns.GetHostName(),
        Port = RegistrySettings.GetInstance().Port,
        Message = "OK",
        ErrorCode = 0
      };
    }

    /// <summary>
    /// Lists the shares for an empty id, otherwise the folder or iTunes library the id names:
    /// subfolders first, then the supported files, each group ordered by TitleForSort. Every item
    /// is cached under the key MediaFormats.GetVideoSource reads.
    /// </summary>
    private static ItemResponse GetItems(String id)
    {
      // The user agent goes into every built URL and into the cache key, so one folder can list
      // differently for different clients.
      String userAgent = WebOperationContext.Current.IncomingRequest.UserAgent;
      RegistrySettings settings = RegistrySettings.GetInstance();
      ItemResponse response = new ItemResponse();
      List<FileSystemItem> items = new List<FileSystemItem>();
      if (String.IsNullOrEmpty(id))
      {
        foreach (MediaEntry share in settings.GetShares())
        {
          // With shortening on, a share shows its Name instead of its full folder path.
          String title = settings.GetShortenDirectoryNames() ? share.Name : share.FolderPath;
          items.Add(CreateItem(share.GUID, share.FolderPath, title, MediaType.Directory, share.ShareType, userAgent));
        }
      }
      else
      {
        MediaEntry entry = null;
        String path = MediaFormats.ResolvePath(id, out entry);
        // An unknown or vanished folder gets NotFound with an empty array rather than null, and
        // nothing is cached.
        if (path == null || !Directory.Exists(path))
        {
          App.GetAppTracer().TraceEvent(TraceEventType.Warning, 0, "PathNotFound for browse: {0}", id);
          response.StatusCode = ResponseStatus.NotFound;
          response.Items = new FileSystemItem[0];
          return response;
        }
        // For an iTunes share, every supported track of the library is listed, whatever the rest
        // of the id names; no subfolders are listed.
        if (entry.ShareType == ShareType.ITunesLibrary)
        {
          items.AddRange(ListTracks(entry, userAgent).OrderBy(item => item.TitleForSort));
        }
        else
        {
          // Child ids append the name to the parent id, e.g. id "guid/Films" and subfolder "Kids"
          // give "guid/Films/Kids".
          items.AddRange(DirectoryScanner.ListDirectories(path)
            .Select(folder => CreateItem(id + "/" + Path.GetFileName(folder), folder, Path.GetFileName(folder), MediaType.Directory, entry.ShareType, userAgent))
            .OrderBy(item => item.TitleForSort));
          items.AddRange(MediaFormats.GetInstance().GetSupportedFiles(path)
            .Select(file => CreateItem(id + "/" + Path.GetFileName(file), file, GetFileTitle(file), MediaFormats.GetInstance().GetMediaTypeForClient(file, userAgent), entry.ShareType, userAgent))
            .OrderBy(item => item.TitleForSort));
        }
      }
      for (Int32 index = 0; index < items.Count; index++)
      {
        items[index].Index = index;
        MemoryCache.Default[String.Format(CultureInfo.InvariantCulture, "file://{0}/{1}", items[index].FilePath, userAgent)] = items[index];
      }
      response.StatusCode = ResponseStatus.Found;
      response.Items = items.ToArray();
      return response;
    }

    /// <summary>
    /// The tracks of the iTunes library whose Location is a supported file, with id "guid/trackID"
    /// (read back by MediaFormats.ResolveItunesPath) and the artist as subtitle.
    /// </summary>
    private static IEnumerable<FileSystemItem> ListTracks(MediaEntry share, String userAgent)
    {
      // This is an iterator, so the library is only read when GetItems enumerates the result
      // through OrderBy.
      Dictionary<string, object> tracks = (Dictionary<string, object>)App.GetITunesLibrary()["Tracks"];
      foreach (KeyValuePair<string, object> track in tracks)
      {
        Dictionary<string, object> metadata = (Dictionary<string, object>)track.Value;
        // A track without a Location has no file to serve and is skipped.
        if (!metadata.ContainsKey("Location")) continue;
        String file = MediaFormats.ResolveItunesPath(share.FolderPath, track.Key, share.ShareType);
        if (!MediaFormats.GetInstance().IsSupportedExtension(file)) continue;
        object name, artist;
        metadata.TryGetValue("Name", out name);
        metadata.TryGetValue("Artist", out artist);
        // A missing or non-string Name falls back to the file title, and a missing Artist leaves
        // the subtitle null.
        FileSystemItem item = CreateItem(share.GUID + "/" + track.Key, file, (name as String) ?? GetFileTitle(file),
          MediaFormats.GetInstance().GetMediaTypeForClient(file, userAgent), share.ShareType, userAgent);
        item.SubTitle = artist as String;
        yield return item;
      }
    }

    private static FileSystemItem CreateItem(String id, String path, String title, MediaType type, ShareType shareType, String userAgent)
    {
      FileSystemItem item = new FileSystemItem();
      item.Title = title;
      item.FileType = (int)type;
      item.FilePath = path;
      item.ShareType = shareType;
      // Folders only get a browse URL; they have no alternate or thumbnail URL.
      if (type == MediaType.Directory)
      {
        item.ContentUrl = MediaFormats.BuildBrowseUrl(ServiceOperation.None, id);
      }
      else
      {
        // Files the client can't play directly are transcoded; the other form is the alternate.
        Boolean live = type == MediaType.LiveVideo || type == MediaType.LiveMusic;
        // E.g. LiveVideo gives content Transcode and alternate Download, while Video gives content
        // Download and alternate Transcode.
        item.ContentUrl = MediaFormats.BuildContentUrl(live ? ServiceOperation.Transcode : ServiceOperation.Download, id, type, userAgent, path);
        item.AlternateUrl = MediaFormats.BuildContentUrl(live ? ServiceOperation.Download : ServiceOperation.Transcode, id, type, userAgent, path);
        item.ThumbnailUrl = MediaFormats.BuildContentUrl(ServiceOperation.Thumbnail, id, type, userAgent, path);
      }
      return item;
    }

    private static String GetFileTitle(String file)
    {
      // E.g. "a.mp4" becomes "a" when shortening is on.
      return RegistrySettings.GetInstance().GetShortenFileNames() ? Path.GetFileNameWithoutExtension(file) : Path.GetFileName(file);
    }

    /// <summary>
    /// A name for a drive root: its volume label and drive, e.g. "Data (D:)", or just the drive,
    /// e.g. "D:", when the drive has no label or is not ready.
    /// </summary>
    internal static String GetDriveName(String path)
    {
      DriveInfo drive = new DriveInfo(path);
      // Name is "D:\" for drive D, trimmed here to "D:". VolumeLabel is read only for a ready
      // drive.
      String name = drive.Name.TrimEnd('\\');
      String label = drive.IsReady ? drive.VolumeLabel : null;
      return String.IsNullOrEmpty(label) ? name : String.Format(CultureInfo.InvariantCulture, "{0} ({1})", label, name);
    }

    /// <summary>
    /// The file or folder name of a path; a path without one, such as "D:\", is named after its
    /// drive.
    /// </summary>
    internal static String ComputeDisplayName(String path)
    {
      // Path.GetFileName gives "" for "D:\" and "Films" for "D:\Films".
      String name = Path.GetFileName(path);
      return String.IsNullOrEmpty(name) ? GetDriveName(path) : name;
    }
  }
}
