/// <summary>
/// The operations of the browse and content services; each name is the first path segment of
/// its URL.
/// </summary>
public enum ServiceOperation
{
    None,
    GetItemsXml,
    GetItemsHtml,
    Download,
    Photo,
    Thumbnail,
    Transcode,
    Stream
}
