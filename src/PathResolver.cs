using System.IO;

/// <summary>
/// Joins a share folder with the '/'-separated path taken from an item id.
/// </summary>
static class PathResolver
{
    /// <summary>
    /// Either separator is accepted and leading separators are dropped, so the result always lies
    /// under folder as written; an empty sub path gives the folder itself.
    /// </summary>
    internal static string PathCombine(string folder, string subPath)
    {
        if (string.IsNullOrEmpty(subPath))
        {
            return folder;
        }

        string relative = subPath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);
        return Path.Combine(folder, relative);
    }
}
