namespace AirMediaServer.Model
{
    /// <summary>
    /// The kind of a share; stored as an int in the registry.
    /// </summary>
    public enum ShareType
    {
        Folder,
        ITunesLibrary
    }

    /// <summary>
    /// The kind of a listed item, sent to clients as FileType.
    /// </summary>
    public enum MediaType
    {
        Directory,
        Photo,
        Music,
        Video,
        LiveVideo,
        LiveMusic
    }

    /// <summary>
    /// What a listing reply reports about the requested id.
    /// </summary>
    public enum ResponseStatus
    {
        Found,
        NotFound
    }
}
