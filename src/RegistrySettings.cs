/*
 * Keeps user settings and a list of shares in the registry, falling back to built-in defaults for
 * any value not stored. One instance is created when the type initializes, opening keys under the
 * current user. InitializeForUser reopens them under another user's hive. Typed getters and
 * setters go through ReadValueByKey and WriteValueByKey, which store bools as 0/1 DWORDs. Shares
 * are stored as one subkey each, and older plain values are moved into subkeys before loading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using AirMediaServer.Model;
using AirMediaServer.Service;

// settings class for storing individual user settings
// there should be only one of these for the application
internal sealed class RegistrySettings {
	
	private RegistryKey reg;
	private RegistryKey regshare;
	/// <summary>
	/// Defaults by setting name. ReadValueByKey indexes this directly, so reading a name not set
	/// here throws KeyNotFoundException.
	/// </summary>
	private IDictionary<string, Object> valueMap = new Dictionary<string, Object>();

	/// <summary>
	/// GetShares and LoadShares hand out this same list, so edits made by callers are what
	/// SaveShares writes.
	/// </summary>
	private List<MediaEntry> shares = new List<MediaEntry>();

	/// <summary>
	/// Defaults are set first; CreateSubKey opens each key if present or creates it.
	/// </summary>
	private RegistrySettings() {
		InitializeValueMap();
		
		// create the key if it doesn't exist
		reg = Registry.CurrentUser.CreateSubKey(@"Software\AldaTra\AirMediaCenter", RegistryKeyPermissionCheck.ReadWriteSubTree);
		regshare = Registry.CurrentUser.CreateSubKey(@"Software\AldaTra\AirMediaCenter\Shares", RegistryKeyPermissionCheck.ReadWriteSubTree);
	}

	private static RegistrySettings singleton = new RegistrySettings();

	public static RegistrySettings GetInstance() {
		return singleton;
	}

	internal List<MediaEntry> GetShares() {
		return shares;
	}

	private void InitializeValueMap() {
		valueMap["Port"] = 32711;
		valueMap["IsFirstRun"] = true;  // defaulted to true, but it is temporary in app and saved at the end
		valueMap["SupportAdaptiveBitrates"] = false;
		valueMap["ShortenDirectoryNames"] = true;
		valueMap["ShortenFileNames"] = true;
		valueMap["CheckForUpdates"] = true;
		valueMap["AppTraceFlags"] = (Int32)(SourceLevels.Warning | SourceLevels.ActivityTracing);
		valueMap["TranscodingTraceFlags"] = (int)(SourceLevels.Off);
		valueMap["PreviewTraceFlags"] = (int)(SourceLevels.Off);
		valueMap["RequireAuthentication"] = true;  // set to require user/group to connect to this share
		valueMap["DeleteTranscodedFiles"] = true;
		valueMap["EnablePortForwarding"] = false;
		valueMap["LibraryVersion"] = 0;
		// Example: 8 processors give 4 and 6 give 6; the zero check keeps at least one core.
		int max = Environment.ProcessorCount;
		if (max > 7)
			max /= 2; // ffmpeg doesn't scale linearly at a certain point
		if (max == 0)
			max = 1;
		valueMap["MaxCore"] = max;
		valueMap["BitrateOver3G"] = 320;
		valueMap["BitrateOverExternalWiFi"] = 640;
	}

	/// <summary>
	/// Resets the defaults and closes the current keys, then opens the same paths under the given
	/// SID in HKEY_USERS. Reads and writes after this use that user's values.
	/// </summary>
	public void InitializeForUser(string sid) {
		InitializeValueMap();
		string regpath = String.Format(@"{0}\Software\AldaTra\AirMediaCenter",sid);
		string sharepath = String.Format(@"{0}\Software\AldaTra\AirMediaCenter\Shares",sid);
		reg.Close();
		regshare.Close();
		reg = Registry.Users.CreateSubKey(regpath, RegistryKeyPermissionCheck.ReadWriteSubTree);
		regshare = Registry.Users.CreateSubKey(sharepath, RegistryKeyPermissionCheck.ReadWriteSubTree);
	}

	public void FlushKeys() {
		reg.Flush();
		regshare.Flush();
	}

	private void WriteValueByKey(string key, Object obj) {
		// A null value deletes the stored entry, without error if it is absent, so the next read
		// returns the default.
		if (obj == null) {
			reg.DeleteValue(key, false);
			return;
		}
		if (obj.GetType() == typeof(bool)) {
			// Bools become DWORD 1 or 0, matching the comparison with 1 in ReadValueByKey.
			reg.SetValue(key, (bool)obj == true ? 1:0, RegistryValueKind.DWord);
		}
		else if (obj.GetType() == typeof(System.Int16) ||
			obj.GetType() == typeof(System.Int32)) {
				reg.SetValue(key, obj, RegistryValueKind.DWord);
		}
		else if (obj.GetType() == typeof(System.Int64)) {
			// Longs go to QWORD; any other type is stored as a string value.
			reg.SetValue(key, obj, RegistryValueKind.QWord);
		}
		else {
			reg.SetValue(key, obj, RegistryValueKind.String);
		}
	}

	internal void SaveShares() {
		// Every existing share subkey is removed first, so shares dropped from the list also leave
		// the registry.
		string[] keys = regshare.GetSubKeyNames();
		foreach (string key in keys) {
			regshare.DeleteSubKeyTree(key, false);
		}

		foreach (MediaEntry share in shares) {
			// Entries without a folder path are not saved.
			if (share.FolderPath != null) {
				using (RegistryKey rkey = regshare.CreateSubKey(share.GUID)) {
					rkey.SetValue("path", share.FolderPath, RegistryValueKind.String);
					rkey.SetValue("shareType", (int)share.ShareType, RegistryValueKind.DWord);
					rkey.SetValue("name", share.Name, RegistryValueKind.String);
				}
			}
		}
	}

	/// <summary>
	/// Transition function to convert old style shares into new style
	/// </summary>
	internal void MigrateLegacyShares() {
		// Older shares are plain values under the Shares key, named by their ID with the folder
		// path as data. Each becomes a subkey of the same name typed as Folder. The value is
		// deleted only after its subkey is written, and a failure on one value just skips it.
		string[] valueNames = regshare.GetValueNames();
		foreach (string valueName in valueNames) {
			try {
				string folderpath = (string)regshare.GetValue(valueName);
				string GUID = valueName;
				ShareType shareType = ShareType.Folder;
				using (RegistryKey rkey = regshare.CreateSubKey(GUID)) {
					rkey.SetValue("path", folderpath, RegistryValueKind.String);
					rkey.SetValue("shareType", (int)shareType, RegistryValueKind.DWord);
					string name = Path.GetFileName(folderpath);
					// Example: a drive root such as C:\ has no file name, so a display name is
					// computed from the path instead.
					if (string.IsNullOrWhiteSpace(name))
						name = BrowseService.ComputeDisplayName(folderpath); // fix for roots not having any name
					rkey.SetValue("name", name, RegistryValueKind.String);
				}
				regshare.DeleteValue(valueName);
			}
			catch { }
		}
		regshare.Flush();
	}

	internal List<MediaEntry> LoadShares() {
		MigrateLegacyShares();
		// The same list object is emptied and refilled, so earlier references from GetShares see
		// the reload.
		shares.RemoveRange(0, shares.Count);
		string[] valueNames = regshare.GetSubKeyNames();
		foreach (string valueName in valueNames) {
			using (RegistryKey key = regshare.OpenSubKey(valueName)) {
				MediaEntry share = new MediaEntry();
				share.SetGuid(valueName);
				share.FolderPath = (string) key.GetValue("path");
				// The stored shareType DWORD is unboxed and cast to the enum.
				share.ShareType = (ShareType) key.GetValue("shareType");
				share.Name = (string) key.GetValue("name");
				shares.Add(share);
			}
		}
		return shares;
	}

	/// <summary>
	/// Main read function from registry or defaults
	/// </summary>
	/// <param name="key">Key name</param>
	/// <returns>Value of key</returns>
	private Object ReadValueByKey(string key) {
		// Example: when Port is not stored, GetValue returns the default 32711.
		Object defaultValue = valueMap[key];

		if (reg.GetValue(key, null) != null) {
			if (defaultValue != null) {
				Type defaultType = defaultValue.GetType();
				if (defaultType == typeof(bool))
					return (int)reg.GetValue(key, defaultValue) == 1;
				return reg.GetValue(key, defaultValue);
			}
			else
				return reg.GetValue(key, defaultValue);
		}
		else {
			return reg.GetValue(key, defaultValue);
		}
	}

	public int Port {
		// The cast requires a DWORD; a value stored as another kind fails here.
		get { return (int)ReadValueByKey("Port"); }
		set { WriteValueByKey("Port", value); }
	}

	public bool GetFirstRun() {
		// Reads the default true until SetFirstRun stores a value.
		return (bool)ReadValueByKey("IsFirstRun");
	}
	public void SetFirstRun(bool value) {
		WriteValueByKey("IsFirstRun", value);
	}

	public bool GetSupportAdaptiveBitrates() {
		return (bool)ReadValueByKey("SupportAdaptiveBitrates");
	}
	public void SetSupportAdaptiveBitrates(bool value) {
		WriteValueByKey("SupportAdaptiveBitrates", value);
	}

	public bool GetShortenDirectoryNames() {
		return (bool)ReadValueByKey("ShortenDirectoryNames");
	}

	public void SetShortenDirectoryNames(bool value) {
		WriteValueByKey("ShortenDirectoryNames", value);
	}

	public bool GetShortenFileNames() {
		return (bool)ReadValueByKey("ShortenFileNames");
	}

	public void SetShortenFileNames(bool value) {
		WriteValueByKey("ShortenFileNames", value);
	}

	public bool GetCheckForUpdates() {
		return (bool)ReadValueByKey("CheckForUpdates");
	}

	public void SetCheckForUpdates(bool value) {
		WriteValueByKey("CheckForUpdates", value);
	}

	public SourceLevels GetAppTraceFlags() {
		// The setter stores the flags as an int, and this cast restores them.
		return (SourceLevels)ReadValueByKey("AppTraceFlags");
	}

	public void SetAppTraceFlags(SourceLevels flags) {
		WriteValueByKey("AppTraceFlags", (int)flags);
	}

	public SourceLevels GetTranscodingTraceFlags() {
		return (SourceLevels)ReadValueByKey("TranscodingTraceFlags");
	}
	public void SetTranscodingTraceFlags(SourceLevels flags) {
		WriteValueByKey("TranscodingTraceFlags", (int)flags);
	}

	public SourceLevels GetPreviewTraceFlags() {
		return (SourceLevels)ReadValueByKey("PreviewTraceFlags");
	}

	public void SetPreviewTraceFlags(SourceLevels flags) {
		WriteValueByKey("PreviewTraceFlags", (int)flags);
	}

	public bool GetRequireAuthentication() {
		return (bool)ReadValueByKey("RequireAuthentication");
	}

	public void SetRequireAuthentication(bool required) {
		WriteValueByKey("RequireAuthentication", required);
	}

	public bool GetDeleteTranscodedFiles() {
		return (bool)ReadValueByKey("DeleteTranscodedFiles");
	}

	public void SetDeleteTranscodedFiles(bool deleteFiles) {
		WriteValueByKey("DeleteTranscodedFiles", deleteFiles);
	}

	public bool GetEnablePortForwarding() {
		return (bool)ReadValueByKey("EnablePortForwarding");
	}

	public void SetEnablePortForwarding(bool enable) {
		WriteValueByKey("EnablePortForwarding", enable);
	}

	/// <summary>
	/// How many CPU cores to use at once to transcode
	/// </summary>
	/// <returns></returns>
	public int GetMaxCore() {
		// Returns the core count computed in InitializeValueMap until a value has been stored.
		return (int)ReadValueByKey("MaxCore");
	}

	public void SetMaxCore(int maxCores) {
		WriteValueByKey("MaxCore", maxCores);
	}

	public int GetBitrateOver3G() {
		return (int)ReadValueByKey("BitrateOver3G");
	}

	public void SetBitrateOver3G(int bitrate) {
		WriteValueByKey("BitrateOver3G", bitrate);
	}

	public int GetBitrateOverExternalWiFi() {
		return (int)ReadValueByKey("BitrateOverExternalWiFi");
	}

	public void SetBitrateOverExternalWiFi(int bitrate) {
		WriteValueByKey("BitrateOverExternalWiFi", bitrate);
	}

	public int GetLibraryVersion() {
		return (int)ReadValueByKey("LibraryVersion");
	}

	public void SetLibraryVersion(int libVersion) {
		WriteValueByKey("LibraryVersion", libVersion);
	}
}
