/// <summary>
/// What GetThumbnailOrIcon produced: a shell thumbnail (encoded in the thumbnail format), an icon
/// (encoded in the icon format) or nothing.
/// </summary>
public enum OutputFormat
{
    None,
    Thumbnail,
    Icon
}

/// <summary>
/// The encoded image and which kind of image it is.
/// </summary>
public sealed class ThumbnailResult
{
    private OutputFormat outputFormat;
    private byte[] data;

    internal OutputFormat GetImageFormat()
    {
        return outputFormat;
    }

    internal void SetOutputFormat(OutputFormat value)
    {
        outputFormat = value;
    }

    internal byte[] GetBytes()
    {
        return data;
    }

    internal void SetData(byte[] value)
    {
        data = value;
    }
}
