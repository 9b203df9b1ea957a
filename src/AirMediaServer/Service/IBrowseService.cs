using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using AirMediaServer.Model;

namespace AirMediaServer.Service
{
  /// <summary>
  /// The browse service at /AMS/Browse; the listing templates match MediaFormats.BuildBrowseUrl
  /// (id is the item id, m the device model, c the "using cell" flag).
  /// </summary>
  [ServiceContract]
  public interface IBrowseService
  {
    [OperationContract]
    [WebGet(UriTemplate = "GetItemsXml?id={id}&m={model}&c={usingCell}")]
    ItemResponse GetItemsXml(String id, String model, Int32 usingCell);

    [OperationContract]
    [WebGet(UriTemplate = "GetItemsHtml?id={id}&m={model}&c={usingCell}")]
    Stream GetItemsHtml(String id, String model, Int32 usingCell);

    [OperationContract]
    [XmlSerializerFormat]
    [WebGet(UriTemplate = "TestConnection")]
    TestConnectionData TestConnection();
  }
}
