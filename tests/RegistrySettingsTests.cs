using System;
using System.IO;
using System.Linq;
using AirMediaServer.Model;
using Microsoft.Win32;
using Xunit;

// The settings are one registry key of the current user, shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RegistrySettingsTests
{
    internal const string SettingsKey = @"Software\AldaTra\AirMediaCenter";

    // Under Mono, closing a key closes every open key of the same path, RegistrySettings' own
    // among them, so the keys opened here are left open.
    internal static RegistryKey Open(string path)
    {
        return Registry.CurrentUser.OpenSubKey(path, true);
    }

    [Fact]
    public void ValuesReadBackAndBoolsAreStoredAsOneOrZero()
    {
        RegistrySettings settings = RegistrySettings.GetInstance();
        RegistryKey key = Open(SettingsKey);

        settings.SetMaxCore(3);
        Assert.Equal(3, settings.GetMaxCore());

        settings.SetShortenFileNames(false);
        Assert.Equal(0, key.GetValue("ShortenFileNames"));
        Assert.False(settings.GetShortenFileNames());
        settings.SetShortenFileNames(true);
        Assert.Equal(1, key.GetValue("ShortenFileNames"));
        Assert.True(settings.GetShortenFileNames());

        key.DeleteValue("BitrateOver3G", false);
        key.DeleteValue("EnablePortForwarding", false);
        Assert.Equal(320, settings.GetBitrateOver3G());
        Assert.False(settings.GetEnablePortForwarding());
    }

    [Fact]
    public void SavedSharesLoadBackAndSharesWithoutFolderAreNotWritten()
    {
        RegistrySettings settings = RegistrySettings.GetInstance();
        string folder = Path.Combine(Path.GetTempPath(), "ams-share-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        try
        {
            var share = new MediaEntry();
            share.FolderPath = folder;
            settings.GetShares().Clear();
            settings.GetShares().Add(share);
            settings.GetShares().Add(new MediaEntry());
            settings.SaveShares();

            var loaded = settings.LoadShares();

            var only = Assert.Single(loaded);
            Assert.Equal(share.GUID, only.GUID);
            Assert.Equal(folder, only.FolderPath);
            Assert.Equal(Path.GetFileName(folder), only.Name);
            Assert.Equal(ShareType.Folder, only.ShareType);
        }
        finally
        {
            settings.GetShares().Clear();
            settings.SaveShares();
            Directory.Delete(folder);
        }
    }

    [Fact]
    public void LegacyShareValueIsMigrated()
    {
        RegistrySettings settings = RegistrySettings.GetInstance();
        string guid = Guid.NewGuid().ToString();
        string folder = Path.Combine(Path.GetTempPath(), "ams-legacy");
        settings.GetShares().Clear();
        settings.SaveShares();
        RegistryKey shares = Open(SettingsKey + @"\Shares");
        shares.SetValue(guid, folder);

        var loaded = settings.LoadShares();

        var only = Assert.Single(loaded);
        Assert.Equal(guid, only.GUID);
        Assert.Equal(folder, only.FolderPath);
        Assert.Equal("ams-legacy", only.Name);
        Assert.Empty(shares.GetValueNames());
        settings.GetShares().Clear();
        settings.SaveShares();
    }
}
