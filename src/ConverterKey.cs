using System.Globalization;

/// <summary>
/// Called with the converter that has ended.
/// </summary>
public delegate void ConverterCallback(Converter converter);

/// <summary>
/// Names one converter: its unique id and bitrate, joined by GetKey as the key of the streamer's
/// maps.
/// </summary>
sealed class ConverterKey
{
    private string uniqueId;
    private int bitRate;

    internal string GetUniqueID()
    {
        return uniqueId;
    }

    internal void SetUniqueID(string value)
    {
        uniqueId = value;
    }

    internal void SetBitRate(int value)
    {
        bitRate = value;
    }

    /// <summary>
    /// "uniqueId-bitrate", the same form the streamer builds from a request.
    /// </summary>
    internal string GetKey()
    {
        return string.Format(CultureInfo.InvariantCulture, "{0}-{1}", uniqueId, bitRate);
    }
}

/// <summary>
/// A pending converter stop: the converter's key, the delay in seconds and the client key.
/// </summary>
sealed class EntryRecord
{
    private ConverterKey converterKey;
    private int delay;
    private string clientKey;

    internal ConverterKey GetConverterKey()
    {
        return converterKey;
    }

    internal void SetConverterKey(ConverterKey value)
    {
        converterKey = value;
    }

    internal int GetDelay()
    {
        return delay;
    }

    internal void SetDelay(int value)
    {
        delay = value;
    }

    internal string GetClientKey()
    {
        return clientKey;
    }

    internal void SetClientKey(string value)
    {
        clientKey = value;
    }
}
