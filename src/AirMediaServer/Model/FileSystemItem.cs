/*
 * Describes one media entry (a directory, photo, music or video file) for data-contract
 * serialization and for HTML listing. ItemCount, LastModified and SubTitle are filled lazily from
 * FilePath on first read. FilePath, FileType, ShareType and Index should therefore be set before
 * those properties are read or the object is serialized. For directories with Index 7 or more, the
 * item count is worked out on a thread-pool thread, so early reads can return -1. ToHTMLString
 * reads these same properties, so rendering can trigger the file access.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.IO;
using System.Net;
using AirMediaServer.Model;
using System.Threading;

namespace AirMediaServer.Model
{
    [DataContract]
    public class FileSystemItem {
        /// <summary>
        /// -1 means the count is not yet known; ItemCount returns it unchanged while counting is
        /// pending or after a count fails.
        /// </summary>
        internal int itemCount = -1;
        /// <summary>
        /// -1 means the time has not yet been read from the file; any other value is returned as it
        /// is.
        /// </summary>
        internal long lastModified = -1;
        /// <summary>
        /// Set once a background count is queued, so repeated reads don't queue another one.
        /// </summary>
        private bool fetchingItemCountInProgress;
        /// <summary>
        /// Ticks of the Unix epoch, subtracted from UTC write times to get Unix seconds.
        /// </summary>
        private static long unixEpochTicks = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
        private string subtitle;

        public String PlayListIdentifier;

        internal int Index { get; set; }

        [DataMember]
        public string Title { get; set; }

        /// <summary>
        /// Drops one leading "The " in any case, so "The Matrix" sorts as "Matrix".
        /// </summary>
        public string TitleForSort {
            get {
                var title = Title;
                if (title.StartsWith("The ", StringComparison.InvariantCultureIgnoreCase)) {
                    title = title.Substring(4);
                }
                return title;
            }
        }
        
        [DataMember]
        public int FileType { get; set; }
        
        [DataMember]
        public string ContentUrl { get; set; }

        /// <summary>
        /// Only directories on folder shares with an unknown count get counted. Items with Index
        /// 0-6 block on the count so it is returned at once; later items queue the count and return
        /// -1 for this read.
        /// </summary>
        [DataMember]
        public int ItemCount {
            get {
                if ( FileType == (int)MediaType.Directory && ShareType == AirMediaServer.Model.ShareType.Folder && itemCount == -1) {
                    if (Index < 7) {
                        ProcessItemCount(this);
                    } else if (! fetchingItemCountInProgress) {
                        fetchingItemCountInProgress = true;
                        ThreadPool.QueueUserWorkItem(ProcessItemCount, this);
                    }
                }
                return itemCount;
            }
            set {
                itemCount = value;
            }
        }

        /// <summary>
        /// Adds the number of subdirectories to the number of supported media files, so 3
        /// subfolders and 12 supported files give 15. Any exception is swallowed, which leaves the
        /// count at -1.
        /// </summary>
        internal void ProcessItemCount(object state) {
            var item = state as FileSystemItem;
            try {
                item.ItemCount = 0
                    + DirectoryScanner.ListDirectories(item.FilePath).Count
                    + MediaFormats.GetInstance().GetSupportedFiles(item.FilePath).Length;
            } catch {}
        }

        internal string FilePath { get; set; }

        /// <summary>
        /// Seconds since the Unix epoch, computed from FilePath on first read and then cached;
        /// assigning any value other than -1 skips the file lookup.
        /// </summary>
        [DataMember]
        public long LastModified {
            get {
                if (lastModified == -1) {
                    // Both the write time and the epoch ticks are UTC. Example: 1970-01-02 00:00 UTC
                    // gives 864000000000 ticks / 10000000 = 86400.
                    lastModified = (new FileInfo(FilePath).LastWriteTimeUtc.Ticks - unixEpochTicks)
                        / 10000000L;
                }
                return lastModified;
            }
            set {
                lastModified = value;
            }
        }

        [DataMember]
        public string AlternateUrl { get; set; }

        [DataMember]
        public string ThumbnailUrl { get; set; }

        internal CachedVideo VideoFile { get; set; }

        /// <summary>
        /// For iTunes-library items, a non-empty stored subtitle is kept. Otherwise photos and
        /// media files get it from a CachedVideo for FilePath at Index on every read, and
        /// directories keep whatever was set.
        /// </summary>
        [DataMember]
        public string SubTitle {
            get {
                if (String.IsNullOrEmpty(subtitle) || ShareType != ShareType.ITunesLibrary) {
                    switch ((MediaType)FileType) {
                        case MediaType.Directory:
                            break;
                        case MediaType.Photo:
                            // The CachedVideo is created once and reused by later reads.
                            if (VideoFile == null) {
                                VideoFile = new CachedVideo(FilePath);
                            }
                            subtitle = VideoFile.GetPhotoSubtitleForIndex(Index);
                            break;
                        case MediaType.Music:
                        case MediaType.Video:
                        case MediaType.LiveVideo:
                        case MediaType.LiveMusic:
                            if (VideoFile == null) {
                                VideoFile = new CachedVideo(FilePath);
                            }
                            subtitle = VideoFile.GetSubtitleForIndex(Index);
                            break;
                    }
                }
                return subtitle;
            }
            set {
                subtitle = value;
            }
        }

        public ShareType ShareType { get; set; }

        /// <summary>
        /// Renders one list item: directories as a link with the count when it is known, videos and
        /// music as players, and anything else as a thumbnail linking to the content.
        /// </summary>
        public virtual String ToHTMLString()
        {
            var contentUrl = WebUtility.HtmlEncode(ContentUrl);
            var title = WebUtility.HtmlEncode(Title);
            if (FileType == (int)MediaType.Directory) {
                var descr = new StringBuilder();
                // Reading ItemCount here may start counting; a -1 result leaves out the count in
                // parentheses.
                if (ItemCount != -1) {
                    descr.AppendFormat("<li><a href=\"{0}\">{1} ({2})</a></li>\r\n", contentUrl, title, ItemCount);
                } else {
                    descr.AppendFormat("<li><a href=\"{0}\">{1}</a></li>\r\n", contentUrl, title);
                }
                return descr.ToString();
            } else {
                var descr = new StringBuilder();
                switch (FileType) {
                    case (int)MediaType.LiveVideo:
                    case (int)MediaType.Video:
                        if (String.IsNullOrEmpty(SubTitle)) {
                            // The poster asks for a 384x216 thumbnail by appending w and h
                            // parameters to ThumbnailUrl, matching the player size.
                            descr.AppendFormat("<li>{2}<br /><video preload=\"none\" controls=\"controls\" poster=\"{0}&w=384&h=216\" src=\"{1}\" width=\"384\" height=\"216\" title=\"{2}\" /></li>\r\n", WebUtility.HtmlEncode(ThumbnailUrl), contentUrl, title);
                        } else {
                            descr.AppendFormat("<li>{2} ({3})<br /><video preload=\"none\" controls=\"controls\" poster=\"{0}&w=384&h=216\" src=\"{1}\" width=\"384\" height=\"216\" title=\"{2}\" /></li>\r\n", WebUtility.HtmlEncode(ThumbnailUrl), contentUrl, title, WebUtility.HtmlEncode(SubTitle));
                        }
                        break;
                    case (int)MediaType.LiveMusic:
                    case (int)MediaType.Music:
                        descr.AppendFormat("<li>{1}<br /><audio preload=\"none\" controls=\"controls\" src=\"{0}\" title=\"{1}\" /></li>\r\n", contentUrl, title);
                        break;
                    default:
                        descr.AppendFormat("<li><a href=\"{1}\" title=\"{2}\"><img src=\"{0}\" alt=\"{2}\" /></a></li>\r\n", WebUtility.HtmlEncode(ThumbnailUrl), contentUrl, title);
                        break;
                }
                return descr.ToString();
            }
        }
    }
}
