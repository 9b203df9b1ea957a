using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Messaging;
using Microsoft.Win32.SafeHandles;

public struct IntPoint2
{
    public int X;
    public int Y;
    public IntPoint2(int x, int y)
    {
        X = x;
        Y = y;
    }
}
/// <summary>
/// Lists the direct subdirectories or files of one folder through FindFirstFile and FindNextFile.
/// Hidden, system and reparse-point entries are skipped, along with "." and "..". Results are full
/// paths sorted with the default string comparer, and an empty list means nothing matched or both
/// searches failed.
/// </summary>
sealed class DirectoryScanner
{
    public DirectoryScanner()
    {
    }

    /// <summary>
    /// directory must not be null, since Trim runs before any check. Returned paths carry the
    /// normalized prefix; for example "C:/Videos " yields entries such as "C:\Videos\Movies".
    /// </summary>
    internal static List<string> ListDirectories(string directory)
    {
        // Initialize our subdirectory list
        List<string> folders = new List<string>();

        // Trim down our path.
        directory = directory.Trim();

        // Make sure our directory ends with a backslash
        string path = directory;
        // The \\?\ prefix below turns off path normalization, so forward slashes must already be
        // backslashes.
        path = path.Replace('/', '\\');
        if (!path.EndsWith("\\"))
        {
            path += "\\";
        }

        // Wildcard to enumerate contents of current directory
        string wildCard = path + "*";
        // Paths with a drive letter use the \\?\ extended-length form, which lifts the MAX_PATH
        // limit.
        if (!string.IsNullOrEmpty(directory) && directory.Length > 1 && directory[1] == ':')
        {
            wildCard = @"\\?\" + path + "*";
        }


        // Enumerate all the files in the directory.
        FileSearchNative.FindData findData;
        bool error = false;
        using (FindHandle hFindFile = FileSearchNative.FindFirstFile(wildCard, out findData))
        {
            error = hFindFile.IsInvalid;

            // Enumerate all the files in the folder
            if (!error)
            {
                do
                {
                    // Junctions and symbolic links are reparse points, so skipping them keeps
                    // callers that walk the tree from descending through links.
                    if ((findData.Attributes & FileAttributeFlags.Directory) == FileAttributeFlags.Directory
                        && (findData.Attributes & FileAttributeFlags.Hidden) != FileAttributeFlags.Hidden
                        && (findData.Attributes & FileAttributeFlags.System) != FileAttributeFlags.System
                        && (findData.Attributes & FileAttributeFlags.ReparsePoint) != FileAttributeFlags.ReparsePoint
                        && findData.FileName != "." && findData.FileName != "..")
                        folders.Add(path + findData.FileName);
                } while (FileSearchNative.FindNextFile(hFindFile, out findData));
            }

        }

        // the API failed trying it another way.
        if (error)
        {

            // This search runs only when the first handle is invalid, and it applies the same
            // filter and the same prefix to returned paths.
            wildCard = path + "*";
            using (FindHandle hFindFile = FileSearchNative.FindFirstFile(wildCard, out findData))
            {
                error = hFindFile.IsInvalid;

                // Enumerate all the files in the folder
                if (!error)
                {
                    do
                    {
                        if ((findData.Attributes & FileAttributeFlags.Directory) == FileAttributeFlags.Directory
                            && (findData.Attributes & FileAttributeFlags.Hidden) != FileAttributeFlags.Hidden
                            && (findData.Attributes & FileAttributeFlags.System) != FileAttributeFlags.System
                            && (findData.Attributes & FileAttributeFlags.ReparsePoint) != FileAttributeFlags.ReparsePoint
                            && findData.FileName != "." && findData.FileName != "..")
                            folders.Add(path + findData.FileName);
                    } while (FileSearchNative.FindNextFile(hFindFile, out findData));
                }
            }
        }
        folders.Sort();
        return folders;
    }

    /// <summary>
    /// Works like ListDirectories but keeps entries without the Directory attribute.
    /// </summary>
    internal static List<string> ListFiles(string directory)
    {
        // Initialize our file list
        List<string> files = new List<string>();

        // Trim down our path.
        directory = directory.Trim();

        // Make sure our directory ends with a backslash
        string path = directory;
        path = path.Replace('/', '\\');
        if (!path.EndsWith("\\"))
        {
            path += "\\";
        }

        // Wildcard to enumerate contents of current directory
        string wildCard = path + "*";
        if (!string.IsNullOrEmpty(directory) && directory.Length > 1 && directory[1] == ':')
        {
            wildCard = @"\\?\" + path + "*";
        }


        // Enumerate all the files in the directory.
        FileSearchNative.FindData findData;
        bool error = false;
        using (FindHandle hFindFile = FileSearchNative.FindFirstFile(wildCard, out findData))
        {
            error = hFindFile.IsInvalid;

            // Enumerate all the files in the folder
            if (!error)
            {
                do
                {
                    if ((findData.Attributes & FileAttributeFlags.Directory) != FileAttributeFlags.Directory
                        && (findData.Attributes & FileAttributeFlags.Hidden) != FileAttributeFlags.Hidden
                        && (findData.Attributes & FileAttributeFlags.System) != FileAttributeFlags.System
                        && (findData.Attributes & FileAttributeFlags.ReparsePoint) != FileAttributeFlags.ReparsePoint
                        && findData.FileName != "." && findData.FileName != "..")
                        files.Add(path + findData.FileName);
                } while (FileSearchNative.FindNextFile(hFindFile, out findData));
            }

        }

        // the API failed trying it another way.
        if (error)
        {
            wildCard = path + "*";
            using (FindHandle hFindFile = FileSearchNative.FindFirstFile(wildCard, out findData))
            {
                error = hFindFile.IsInvalid;

                // Enumerate all the files in the folder
                if (!error)
                {
                    do
                    {
                        if ((findData.Attributes & FileAttributeFlags.Directory) != FileAttributeFlags.Directory
                            && (findData.Attributes & FileAttributeFlags.Hidden) != FileAttributeFlags.Hidden
                            && (findData.Attributes & FileAttributeFlags.System) != FileAttributeFlags.System
                            && (findData.Attributes & FileAttributeFlags.ReparsePoint) != FileAttributeFlags.ReparsePoint
                            && findData.FileName != "." && findData.FileName != "..")
                            files.Add(path + findData.FileName);
                    } while (FileSearchNative.FindNextFile(hFindFile, out findData));
                }
            }
        }
        files.Sort();
        return files;
    }

    /// <summary>
    /// Every file below the folder, its subfolders' files included, found with ListFiles and
    /// ListDirectories.
    /// </summary>
    internal static List<string> GetFilesRecursively(string directory)
    {
        List<string> files = ListFiles(directory);
        foreach (string folder in ListDirectories(directory))
        {
            files.AddRange(GetFilesRecursively(folder));
        }
        return files;
    }
}
