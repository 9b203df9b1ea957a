using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace AirMediaServer.Service
{
  /// <summary>
  /// The content service at /AMS/Content. The templates match the URLs that MediaFormats builds:
  /// id is the item id, m the device model, c the "using cell" flag, p the session id (the
  /// position in seconds for Thumbnail) and w/h the requested size.
  /// </summary>
  [ServiceContract]
  public interface IContentService
  {
    [OperationContract]
    [WebGet(UriTemplate = "Test")]
    String Test();

    [OperationContract]
    [WebGet(UriTemplate = "Version")]
    String Version();

    [OperationContract]
    [WebGet(UriTemplate = "Thumbnail?id={id}&w={width}&h={height}&p={position}&m={model}&c={usingCell}")]
    Stream Thumbnail(String id, Int32 width, Int32 height, Double position, String model, Int32 usingCell);

    [OperationContract]
    [WebGet(UriTemplate = "Photo?id={id}&w={width}&h={height}&m={model}&c={usingCell}")]
    Stream Photo(String id, Int32 width, Int32 height, String model, Int32 usingCell);

    [OperationContract]
    [WebGet(UriTemplate = "Download?id={id}&m={model}&c={usingCell}")]
    Stream Download(String id, String model, Int32 usingCell);

    /// <summary>
    /// One HLS segment; the file name carries the bitrate and the segment index
    /// (MediaFormats.BuildStreamUrl).
    /// </summary>
    [OperationContract]
    [WebGet(UriTemplate = "Stream/video-{strBitrate}-{tsIndex}.ts?id={id}&p={p}&m={model}&c={usingCell}")]
    Stream Stream(String tsIndex, String id, String strBitrate, String p, String model, Int32 usingCell);

    [OperationContract]
    [WebGet(UriTemplate = "Transcode/video.m3u8?id={id}&p={p}&m={model}&c={usingCell}")]
    Stream Transcode(String id, String p, String model, Int32 usingCell);

    [OperationContract]
    [WebGet(UriTemplate = "StopTranscoding?id={id}&p={p}&m={model}&c={usingCell}")]
    String StopTranscoding(String id, String p, String model, Int32 usingCell);

    [OperationContract]
    [WebGet(UriTemplate = "Teardown?id={id}&p={p}&m={model}&c={usingCell}")]
    String Teardown(String id, String p, String model, Int32 usingCell);

    [OperationContract]
    [WebGet(UriTemplate = "DescribeAudio?id={id}&m={model}&c={usingCell}")]
    Stream DescribeAudio(String id, String model, Int32 usingCell);

    [OperationContract]
    [WebGet(UriTemplate = "DescribeVideo?id={id}&p={p}&m={model}&c={usingCell}")]
    Stream DescribeVideo(String id, String p, String model, Int32 usingCell);
  }
}
