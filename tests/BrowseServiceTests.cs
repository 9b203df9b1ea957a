using System;
using Microsoft.Win32;
using Xunit;

namespace AirMediaServer.Tests
{
    /// <summary>
    /// Under Mono on Linux the drive root is "/": Path.GetFileName gives nothing for it, and its
    /// DriveInfo reports "/" both as the drive and as the volume label, so it is named "/ (/)".
    /// </summary>
    public class BrowseServiceTests
    {
        [Fact]
        public void ShareOnDriveRootIsNamedAfterTheDrive()
        {
            MediaEntry share = new MediaEntry();
            share.FolderPath = "/";
            Assert.Equal("/ (/)", share.Name);
        }

        [Fact]
        public void MigratedLegacyRootShareGetsTheDriveName()
        {
            RegistrySettings settings = RegistrySettings.GetInstance();
            string guid = Guid.NewGuid().ToString();
            RegistryKey shares = RegistrySettingsTests.Open(RegistrySettingsTests.SettingsKey + @"\Shares");
            shares.SetValue(guid, "/");
            try
            {
                settings.MigrateLegacyShares();
                Assert.Equal("/ (/)", shares.OpenSubKey(guid).GetValue("name"));
            }
            finally
            {
                shares.DeleteSubKeyTree(guid, false);
                shares.DeleteValue(guid, false);
            }
        }
    }
}
