using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceModel.Web;
using AirMediaServer.Model;
using AirMediaServer.Service;
using Xunit;

public class MediaFormatsTests
{
    [Fact]
    public void ItemIdResolvesToAFileOfItsFolderShare()
    {
        RegistrySettings settings = RegistrySettings.GetInstance();
        string folder = Path.Combine(Path.GetTempPath(), "ams-resolve");
        var share = new MediaEntry();
        share.FolderPath = folder;
        settings.GetShares().Clear();
        settings.GetShares().Add(share);
        try
        {
            MediaEntry found;
            Assert.Equal(Path.Combine(folder, "sub", "clip.mp4"), MediaFormats.ResolvePath(share.GUID + "/sub/clip.mp4", out found));
            Assert.Same(share, found);
            Assert.Equal(folder, MediaFormats.ResolvePath(share.GUID, out found));
            Assert.Null(MediaFormats.ResolvePath(share.GUID + "/..", out found));
            Assert.Null(MediaFormats.ResolvePath(Guid.NewGuid() + "/clip.mp4", out found));
        }
        finally
        {
            settings.GetShares().Clear();
        }
    }

    [Fact]
    public void DeviceProfilesComeFromTheModelOrTheUserAgent()
    {
        const string iPhoneOs5 = "Mozilla/5.0 (iPhone; CPU iPhone OS 5_0 like Mac OS X)";
        const string iPad = "Mozilla/5.0 (iPad; CPU OS 3_2 like Mac OS X)";

        Assert.Equal(new Size(1024, 768), MediaFormats.GetScreenSize(iPhoneOs5, "iPad2,1", false));
        Assert.Equal(new Size(640, 480), MediaFormats.GetScreenSize(iPhoneOs5, "iPad2,1", true));
        Assert.Equal(new Size(960, 640), MediaFormats.GetScreenSize(iPhoneOs5, null, false));
        Assert.Equal(new Size(512, 384), MediaFormats.GetScreenSize(iPad, "Unknown", true));

        Assert.Equal(1696, MediaFormats.GetMaxVideoBitrate(iPad, "iPhone4,1", 0));
        Assert.Equal(1536, MediaFormats.GetMaxVideoBitrate(iPad, "iPhone2,1", 0));
        Assert.Equal(1920, MediaFormats.GetMaxVideoBitrate(iPhoneOs5, null, 0));
        Assert.Equal(1280, MediaFormats.GetMaxVideoBitrate(iPad, null, 0));
    }

    [Fact]
    public void CellAndExternalFlagsReadTheBitrateSettings()
    {
        RegistrySettings settings = RegistrySettings.GetInstance();
        settings.SetBitrateOver3G(111);
        settings.SetBitrateOverExternalWiFi(222);
        try
        {
            Assert.Equal(111, MediaFormats.GetMaxVideoBitrate("iPad", "iPhone4,1", 1));
            Assert.Equal(222, MediaFormats.GetMaxVideoBitrate("iPad", "iPhone4,1", 2));
        }
        finally
        {
            settings.SetBitrateOver3G(320);
            settings.SetBitrateOverExternalWiFi(640);
        }
    }

    [Fact]
    public void MediaTypesAndMimeTypesFollowTheExtension()
    {
        MediaFormats formats = MediaFormats.GetInstance();
        Assert.Equal(MediaType.Photo, formats.GetMediaTypeForClient("a.JPG", "iPhone"));
        Assert.Equal(MediaType.Music, formats.GetMediaTypeForClient("a.mp3", "iPhone"));
        Assert.Equal(MediaType.LiveMusic, formats.GetMediaTypeForClient("a.flac", "iPhone"));
        Assert.Equal(MediaType.Video, formats.GetMediaTypeForClient("a.mov", "iPhone"));
        Assert.Equal(MediaType.LiveVideo, formats.GetMediaTypeForClient("a.mkv", "iPhone"));
        Assert.Equal(MediaType.Video, formats.GetMediaTypeForClient("a.mkv", "Bada WVGA"));
        Assert.Equal(MediaType.LiveVideo, formats.GetMediaTypeForClient("a.mkv", "Bada HVGA"));
        Assert.True(formats.IsSupportedExtension("Holiday.MP4"));
        Assert.False(formats.IsSupportedExtension("notes.txt"));

        Assert.Equal("application/x-mpegURL", MediaFormats.GetMimeType("video.m3u8"));
        Assert.Equal("video/MP2T", MediaFormats.GetMimeType("video-1-2.ts"));
        Assert.Equal("image/jpeg", MediaFormats.GetMimeType("a.png"));
        Assert.Equal("audio/mpeg", MediaFormats.GetMimeType("a.wav"));
        Assert.Equal("video/MP4V-ES", MediaFormats.GetMimeType("a.mkv"));
    }

    [Fact]
    public void RequestDumpEncodesItsValuesAsHtml()
    {
        var sb = new System.Text.StringBuilder();
        MediaFormats.AppendObject(new { From = "Ann <ann@example.com>" }, sb);

        Assert.Equal("<ul><li><b>From:</b> Ann &lt;ann@example.com&gt;</li></ul>", sb.ToString());
    }

    [Fact]
    public void SegmentUrlIsTheOneTheStreamTemplateBinds()
    {
        // Mono's UriTemplate cannot match compound segments such as video-{a}-{b}.ts, but it binds
        // them, so the bound URL is compared.
        string template = typeof(IContentService).GetMethods()
            .Select(m => m.GetCustomAttributes(typeof(WebGetAttribute), false).OfType<WebGetAttribute>().FirstOrDefault())
            .Where(a => a != null && a.UriTemplate.StartsWith("Stream"))
            .Single().UriTemplate;
        string url = MediaFormats.BuildStreamUrl("g/sub/clip 1.mkv", 7, 1280, "s1", "iPad2,1", 2, "iPad");

        var values = new Dictionary<string, string>
        {
            { "strBitrate", "1280" }, { "tsIndex", "7" }, { "id", "g/sub/clip 1.mkv" },
            { "p", "s1" }, { "model", "iPad2,1" }, { "usingCell", "2" },
        };
        Uri bound = new UriTemplate(template).BindByName(new Uri("http://localhost/AMS/Content"), values);

        Assert.Equal(Uri.UnescapeDataString(bound.PathAndQuery), Uri.UnescapeDataString(url));
    }
}
