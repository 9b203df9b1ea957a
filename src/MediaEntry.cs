/*
 * Holds what is known about one shared media folder. Assigning FolderPath looks up the folder's
 * drive to set the drive type and removable flag, then fills in a display name, a new GUID and an
 * empty description wherever these are still unset. SizedNativeHeader stands apart: it only writes
 * its own marshalled size into its first field.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using AirMediaServer.Model;
using AirMediaServer.Service;

public struct SizedNativeHeader
{
    public uint StructSize;
    public int ItemCount;
    public int ItemOffset;
    public ushort Stage;
    public ushort Status;
    public uint FlagsWord;
    public uint HeaderFlags;
    public int MinorVersion;
    public int MajorVersion;
    public uint Reserved;
    public uint Capacity;
    public void InitializeSize()
    {
        // Marshal.SizeOf counts the unmanaged size of every field in this struct, so adding,
        // removing or retyping a field changes the value written here.
        StructSize = (uint)Marshal.SizeOf(this);
    }
}
public sealed class MediaEntry
{
    private string folderPath;
    private string guid;
    private string title;
    private string name;
    private string description;
    private bool isRemovable;
    private DriveType driveType;
    private ShareType shareType;

    /// <summary>
    /// A new entry counts as removable on an unknown drive until FolderPath is set and its drive
    /// lookup succeeds.
    /// </summary>
    public MediaEntry()
    {
        SetRemovableMedia(true);
        SetDriveType(DriveType.Unknown);
    }

    public String GUID
    {
        get { return guid; }
    }

    /// <summary>
    /// GUID has no public setter; FolderPath assigns one only while it is null, so a later path
    /// change keeps the same GUID.
    /// </summary>
    internal void SetGuid(string value)
    {
        guid = value;
    }

    public String Title
    {
        get { return title; }
    }

    internal void SetTitle(string value)
    {
        title = value;
    }

    public String Name
    {
        get { return name; }
        set { name = value; }
    }

    public string GetDescription()
    {
        return description;
    }

    public void SetDescription(string value)
    {
        description = value;
    }

    public bool IsRemovableMedia()
    {
        return isRemovable;
    }

    public void SetRemovableMedia(bool value)
    {
        isRemovable = value;
    }

    public DriveType GetDriveType()
    {
        return driveType;
    }

    public void SetDriveType(DriveType value)
    {
        driveType = value;
    }

    public ShareType ShareType
    {
        get { return shareType; }
        set { shareType = value; }
    }

    public string FolderPath
    {
        get
        {
            return folderPath;
        }
        set
        {
            // The value is stored before any check, null included; a null path skips every default
            // below.
            folderPath = value;
            if (value != null)
            {
                try
                {
                    // For a network path the root is \\server\share, which DriveInfo does not
                    // accept as a drive, so such folders end up in the catch.
                    FileInfo fileInfo = new FileInfo(folderPath);
                    string pathRoot = Path.GetPathRoot(fileInfo.FullName);
                    DriveInfo driveInfo = new DriveInfo(pathRoot);
                    SetDriveType(driveInfo.DriveType);
                    // Only fixed and RAM drives clear the removable flag; any other drive sets it.
                    // If the drive lookup throws, the drive type and flag keep their previous values.
                    SetRemovableMedia(GetDriveType() != DriveType.Fixed && GetDriveType() != DriveType.Ram);
                }
                catch
                {
                }
                // A name already set is never replaced. C:\Media\Movies gives Movies; for a root
                // like D:\ or a path ending in a backslash GetFileName returns an empty string, so
                // the drive name is used instead.
                if (string.IsNullOrWhiteSpace(Name))
                {
                    Name = Path.GetFileName(value);
                    if (string.IsNullOrWhiteSpace(Name))
                    {
                        Name = BrowseService.GetDriveName(value);
                    }
                }
                if (GUID == null)
                {
                    SetGuid(Guid.NewGuid().ToString());
                }
                if (GetDescription() == null)
                {
                    SetDescription(string.Empty);
                }
            }
        }
    }
}
