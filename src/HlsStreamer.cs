using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.ServiceModel.Web;
using System.Diagnostics;
using System.IO;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.Threading;
using AirMediaServer;
using AirMediaServer.Model;

// handle conversion from 1 URL to another URLs
internal sealed class HlsStreamer {

	/// <summary>
	/// Possible stream bitrates, each a multiple of 640.
	/// </summary>
	private static int[] SUPPORTED_BITRATE = { 640, 1280, 2560, 3840, 5120, 6400, 7680, 8960 };

	private string clientIPAddress;
	private string uniqueId;
	private int usingCell;
	private string clientUserAgent;
	private string deviceModel;
	/// <summary>
	/// Shared across all requests and keyed as "uniqueId-bitrate", so one converter runs per stream
	/// and bitrate; access is guarded by locking the dictionary itself.
	/// </summary>
	private static Dictionary<string, Converter> userConverters = new Dictionary<string, Converter>();
	/// <summary>
	/// Maps a client IP address, or its fallback key, to that client's current converter key.
	/// </summary>
	private static Dictionary<string, ConverterKey> userConvertersKeyMaps = new Dictionary<string, ConverterKey>();

	internal HlsStreamer(string uid, string model, int usingCell) {
		uniqueId = uid;
		deviceModel = model;
		this.usingCell = usingCell;
		try {
			clientIPAddress = ClientIPAddress();
			clientUserAgent = WebOperationContext.Current.IncomingRequest.UserAgent;
		}
		catch {
			// Outside a WCF request context, a fresh GUID stands in for both values, so the
			// converter is tied to no other client.
			clientUserAgent = clientIPAddress = Guid.NewGuid().ToString();
		}
	}

	private static string ClientIPAddress() {
		try {
			return ((RemoteEndpointMessageProperty)
				(OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name])).Address;
		}
		catch {
			try {
				return WebOperationContext.Current.IncomingRequest.UserAgent;
			}
			catch {
				return Guid.NewGuid().ToString();
			}
		}
	}

	/// <summary>
	/// Blocks the request until the segment file appears, polling every 300 ms and giving up after
	/// about 200 polls (roughly 60 seconds), unless the converter is at most 6 segments behind and
	/// was active in the last 30 seconds, then answers 404 if the file is still missing.
	/// </summary>
	internal Stream OpenSegment(string itemId, string filePath, int index, int httpBitrate) {
		string targetFilePath = RequestSegment(itemId, filePath, index, true, httpBitrate);
		try {
			// wait for file
			int count = 0;
			while (!File.Exists(targetFilePath)) {
				Thread.Sleep(300);
				if (count++ > 200) {
					// not ok - check if global transcode still ongoing
					if (this.ConverterExists(httpBitrate)) {
						Converter converter = this.GetConverter(httpBitrate);
						int diff = index - converter.GetFirstSegmentIndex();
						if (diff >= 0 && diff <= 6) {
							// ok, normal delay in transcoding, allow a grace period here
							DateTime now = DateTime.Now;
							TimeSpan timeDiff = now.Subtract(converter.GetLastActivity());
							if (timeDiff.TotalSeconds > 30) {
								break;
							}
							continue;
						}
					}
					break;
				}
			}
		}
		catch {
		}
		if (File.Exists(targetFilePath)) {
			WebOperationContext.Current.OutgoingResponse.ContentType = "video/MP4V-ES";
			return new FileStream(targetFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
		}
		App.GetAppTracer().TraceEvent(TraceEventType.Error, 0, "Transcoding segment not ready: {0}, {1}@{2}", itemId, index, httpBitrate);
		throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
	}

	private string RequestSegment(string itemId, string filePath, int index, bool trackRequested, int httpBitrate) {

		string fileName = "video-" + httpBitrate;
		// Each stream and bitrate gets its own folder under %TEMP%\AMS, and segments are named
		// video-<bitrate>-<index>.ts.
		string outputPath = Path.Combine(Path.GetTempPath(), "AMS", uniqueId + "-" + httpBitrate);

		string targetFileSegment = Path.Combine(outputPath, String.Format(CultureInfo.InvariantCulture, "{0}-{1}.ts", fileName, index)); ;
		// target file possibly broken - since don't know the next file is ready as it could be in the middle of transcoding
		string nextTargetFileSegment = Path.Combine(outputPath, String.Format(CultureInfo.InvariantCulture, "{0}-{1}.ts", fileName, (index + 1))); ;

		// is there a segment after this one?
		ImageDimensions media = ImageDimensions.ProbeFile(filePath);
		// Segments are 5 seconds long and numbered from 1. Example: a 23 s source has segments 1 to
		// 5, so indexes up to 4 have a next one, since 4 < 23/5 = 4.6 but 5 is not.
		bool hasNextSegment = (index < media.TotalDuration().TotalSeconds / 5);

		if (File.Exists(targetFileSegment)) {
			if (ConverterExists(httpBitrate)) {
				Converter converter = this.GetConverter(httpBitrate);
				// update last segment index
				if (index > converter.LastSegmentIndex())
					converter.LastSegmentIndex( index );
			}

			// need to test next file before giving back
			if (hasNextSegment)
				WaitForFileToBeReady(nextTargetFileSegment, httpBitrate);
			return targetFileSegment;
		}

		bool restartTranscode = false;
		lock (userConverters) {
			// start a converter, if it isn't already running
			if (ConverterExists(httpBitrate)) {
				Converter converter = this.GetConverter(httpBitrate);
				int diff = index - converter.GetFirstSegmentIndex();
				// The running converter is reused only if the request is not behind its start and
				// at most 6 segments past the last served one; otherwise it restarts at the
				// requested position.
				if (diff >= 0
					&& index - converter.LastSegmentIndex() <= 6) {
					DateTime now = DateTime.Now;
					TimeSpan timeDiff = now.Subtract(converter.GetLastActivity());
					if (timeDiff.TotalSeconds <= 30) {
						App.GetAppTracer().TraceEvent(TraceEventType.Information, 0, "Converter exists for user. {0}, index: {1}@{2}, wait: {3}", itemId, index, httpBitrate, trackRequested);
						restartTranscode = false;
					}
					else {
						restartTranscode = true;
					}
				}
				else {
					restartTranscode = true;
				}
			}
			else {
				restartTranscode = true;
			}

			// Still under the lock, so two requests that both decide to restart start one converter.
			if (restartTranscode) {
				if (ConverterExists(httpBitrate)) {
					App.GetAppTracer().TraceEvent(TraceEventType.Information, 0, "Restarting transcoding for {0}, index: {1}@{2}, wait: {3}", itemId, index, httpBitrate, trackRequested);
					DeleteConverter(uniqueId + "-" + httpBitrate, false);
				}
				// this is intended only to reset the GCed temp dir.
				GC.Collect();
				// Starts encoding at (index - 1) * 5 seconds, so index 1 begins at 0 s, and produces
				// segments numbered from index onward.
				Converter converter = new Converter(filePath, clientUserAgent, deviceModel, usingCell, fileName, outputPath, (index - 1) * 5, index, 5, httpBitrate, uniqueId, clientIPAddress);
				converter.AddDisposeHandler(new ConverterCallback(this.ConversionEndedHandler));
				this.AddConverter(converter);
			}
		}
		if (trackRequested) {
			WaitForFileToBeReady(targetFileSegment, httpBitrate);
			if (hasNextSegment)
				WaitForFileToBeReady(nextTargetFileSegment, httpBitrate);
		}
		return targetFileSegment;
	}

	private void ConversionEndedHandler(Converter converter) {
		ConverterKey info = new ConverterKey();
		info.SetUniqueID(converter.GetUniqueID());
		info.SetBitRate(converter.GetTotalBitrate());
		lock (userConverters) {
			// A restart may already have put a new converter under the same key; that one stays.
			if (GetConverter(converter.GetTotalBitrate()) == converter)
				RemoveConverters(info, null, false);
		}
	}

	internal Stream OpenPlaylist(string itemId, string filePath) {
		int httpBitrate = MediaFormats.GetMaxVideoBitrate(clientUserAgent, deviceModel, usingCell);
		// Starts transcoding segment 1 before the playlist is returned, so the first segment fetch
		// finds the work already under way.
		RequestSegment(itemId, filePath, 1, false, httpBitrate);
		double duration = MediaFormats.GetVideoSource(filePath, clientUserAgent).TotalDuration().TotalSeconds;
		return BuildPlaylist(itemId, duration, httpBitrate, uniqueId, deviceModel, usingCell, clientUserAgent);
	}

	private static Stream BuildPlaylist(string itemId, double duration, int httpBitrate, string uid, string model, int usingCell, string requestUserAgent) {
		// Example: 23 s gives 4 full 5 s entries and a last entry of 3 s at index 5.
		int segmentCount = (int)(duration / 5);
		StringBuilder playlist = new StringBuilder(String.Format(CultureInfo.InvariantCulture, "#EXTM3U\r\n#EXT-X-TARGETDURATION:{0}\r\n", 5));
		int index = 1;
		for (; index < segmentCount + 1; index++) {
			playlist.AppendFormat("#EXTINF:{0},\r\n{1}\r\n", 5, MediaFormats.BuildStreamUrl(itemId, index, httpBitrate, uid, model, usingCell, requestUserAgent));
		}
		// the last segment holds what is left over
		if (duration % 5 > 0) {
			playlist.AppendFormat("#EXTINF:{0},\r\n{1}\r\n", (int)(duration % 5), MediaFormats.BuildStreamUrl(itemId, index, httpBitrate, uid, model, usingCell, requestUserAgent));
		}
		playlist.Append("#EXT-X-ENDLIST\r\n");
		WebOperationContext.Current.OutgoingResponse.ContentType = "application/x-mpegURL";
		byte[] data = Encoding.UTF8.GetBytes(playlist.ToString());
		return new MemoryStream(data);
	}

	/// <summary>
	/// Waits at most about 7 seconds (29 polls of 250 ms), and stops early if the converter for
	/// this bitrate goes away.
	/// </summary>
	private void WaitForFileToBeReady(string filePath, int httpBitrate) {
		int count = 0;
		while (++count < 30 && !File.Exists(filePath)) {
			if (!ConverterExists(httpBitrate)) {
				// break if global transcoder termines processing (due to deleting a file say half way)
				break;
			}
			Thread.Sleep(250);
		}
		if (count != 30) {
			App.GetAppTracer().TraceEvent(TraceEventType.Verbose, 0, "File ready to stream: {0}", Path.GetFileName(filePath));
		} else {
			// didn't come in time
			App.GetAppTracer().TraceEvent(TraceEventType.Error, 0, "Giving up waiting for file... {0}", Path.GetFileName(filePath));
		}
	}

	internal bool ConverterExists(int httpBitrate) {
		string mapKey = uniqueId + "-" + httpBitrate;
		lock (userConverters) {
			return userConverters.ContainsKey(mapKey);
		}
	}

	internal Converter GetConverter(int httpBitrate) {
		string mapKey = uniqueId + "-" + httpBitrate;
		Converter converter;
		lock (userConverters) {
			if (userConverters.ContainsKey(mapKey)) {
				converter = userConverters[mapKey];
				return converter;
			}
		}
		return null;
	}

	internal void AddConverter(Converter converter) {
		ConverterKey info = new ConverterKey();
		info.SetBitRate(converter.GetTotalBitrate());
		info.SetUniqueID(converter.GetUniqueID());
		lock (userConverters) {
			userConverters[info.GetKey()] = converter;
		}
		lock (userConvertersKeyMaps) {
			userConvertersKeyMaps[converter.GetClientIPAddress()] = info;
		}
	}

	/// <summary>
	/// Removes the converter from the map under the lock, then does further cleanup on a new thread
	/// so the caller is not blocked; asynchronous also deletes the output folder when the setting
	/// allows.
	/// </summary>
	private static void DeleteConverter(string mapKey, bool asynchronous) {
		App.GetAppTracer().TraceEvent(TraceEventType.Verbose, 0, "----- deleting converter {0}---", mapKey);
		Converter converter = null;

		lock (userConverters) {
			if (userConverters.ContainsKey(mapKey)) {
				converter = userConverters[mapKey];
				converter.Dispose();
				userConverters.Remove(mapKey);
			}
		}

		if (converter != null) {
			if (asynchronous) {
				Thread deletionThread = new Thread(new ParameterizedThreadStart(DeleteConverterAndFiles));
				deletionThread.Start(converter);
			}
			else {
				Thread deletionThread = new Thread(new ParameterizedThreadStart(DisposeConverter));
				deletionThread.Start(converter);
			}
		}
	}

	private static void DeleteConverterAndFiles(object state)

	{
		Converter converter = state as Converter;
		string path = converter.GetOutputDirectory();
		try {
			if (RegistrySettings.GetInstance().GetDeleteTranscodedFiles()) {
				// delete all temporary files
				List<string> tmpFiles = DirectoryScanner.GetFilesRecursively(path);
				App.GetAppTracer().TraceEvent(TraceEventType.Verbose, 0, "----- deleting {1} tmp files {0}---", path, tmpFiles.Count);
				Directory.Delete(path, true);
			}
		}
		catch {
		}
		try {
			converter.Dispose();
		}
		catch {
		}
		try {
			if (RegistrySettings.GetInstance().GetDeleteTranscodedFiles()) {
				// delete all temporary files
				List<string> tmpFiles = DirectoryScanner.GetFilesRecursively(path);
				App.GetAppTracer().TraceEvent(TraceEventType.Verbose, 0, "----- deleting {1} tmp files {0}---", path, tmpFiles.Count);
				Directory.Delete(path, true);
			}
		}
		catch {
		}

	}

	private static void DisposeConverter(object state)

	{
		Converter converter = state as Converter;
		try {
			converter.Dispose();
		}
		catch {
		}
	}

	private static void CleanUpByClient(object state)

	{
		IList pack = (IList)state;
		int delay = (int)pack[0];
		string clientKey = (string)pack[1];

		try {
			Thread.Sleep(3000);
		}
		catch {
		}
		// go clean up and others from here...
		GC.Collect();
		ConverterKey info = null;
		lock (userConvertersKeyMaps) {
			if (userConvertersKeyMaps.ContainsKey(clientKey)) {
				info = userConvertersKeyMaps[clientKey];
			}
		}
		if (info != null) {
			
			// A delay of 0 stops the converter on this thread; any other value delays that many
			// seconds on a new thread.
			if (delay == 0) {
				EntryRecord record = new EntryRecord();
				record.SetConverterKey(info);
				record.SetDelay(delay);
				record.SetClientKey(clientKey);
				StopAfterDelay(record);
				return;
			}
			Thread t = new Thread(new ParameterizedThreadStart(StopAfterDelay));
			EntryRecord pending = new EntryRecord();
			pending.SetConverterKey(info);
			pending.SetDelay(delay);
			pending.SetClientKey(clientKey);
			t.Start(pending);
		}
	}

	private static void CleanUp(object state)

	{
		IList pack = (IList)state;
		int delay = (int)pack[0];
		string clientKey = (string)pack[1];
		ConverterKey info = (ConverterKey)pack[2];

		try {
			Thread.Sleep(3000);
		}
		catch {
		}
		// go clean up and others from here...
		GC.Collect();
		if (info != null) {
			if (delay == 0) {
				EntryRecord record = new EntryRecord();
				record.SetConverterKey(info);
				record.SetDelay(delay);
				record.SetClientKey(clientKey);
				StopAfterDelay(record);
				return;
			}
			Thread t = new Thread(new ParameterizedThreadStart(StopAfterDelay));
			EntryRecord pending = new EntryRecord();
			pending.SetConverterKey(info);
			pending.SetDelay(delay);
			pending.SetClientKey(clientKey);
			t.Start(pending);
		}
	}

	/// <summary>
	/// Matches converter keys by prefix; if no key matches, info stays null and CleanUp does
	/// nothing.
	/// </summary>
	internal static void StopByPrefix(int delay, string uniqueIdPrefix) {
		ConverterKey info = null;
		lock (userConverters) {
			foreach (string key in userConverters.Keys) {
				if (key.StartsWith(uniqueIdPrefix)) {
					Converter converter = userConverters[key];
					info = new ConverterKey();
					info.SetBitRate(converter.GetTotalBitrate());
					info.SetUniqueID(converter.GetUniqueID());
					break;
				}
			}
		}
		Thread t = new Thread(new ParameterizedThreadStart(CleanUp));
		ArrayList pack = new ArrayList();
		pack.Add(delay);
		pack.Add(ClientIPAddress());
		pack.Add(info);
		t.Start(pack);
	}

	internal static void StopByClient(int delay) {
		Thread t = new Thread(new ParameterizedThreadStart(CleanUpByClient));
		ArrayList pack = new ArrayList();
		pack.Add(delay);
		pack.Add(ClientIPAddress());
		t.Start(pack);
	}

	// this will continue on with the new thread for a specific bitrate
	private static void StopAfterDelay(object pack) {
		EntryRecord typedPack = pack as EntryRecord;

		// wait a small delay first
		if (typedPack.GetDelay() != 0) {
			Thread.Sleep(typedPack.GetDelay() * 1000);
		}

		// found it, time to kill the connection
		RemoveConverters(typedPack.GetConverterKey(), typedPack.GetClientKey(), true);
	}

	/// <summary>
	/// With async false and a client key, all of that client's converters are deleted by unique-ID
	/// prefix, and without one only the converter for info leaves the map, its files kept; with
	/// async true, only the single converter for info is deleted.
	/// </summary>
	internal static void RemoveConverters(ConverterKey info, string clientKey, bool async) {
		string mapKey = info.GetKey();
		if (!async) {
			if (clientKey != null) {
				string key = null;
				lock (userConvertersKeyMaps) {
					if (userConvertersKeyMaps.ContainsKey(clientKey)) {
						key = userConvertersKeyMaps[clientKey].GetUniqueID();
						// clean up done
						userConvertersKeyMaps.Remove(clientKey);
					}
				}
				if (key != null) {
					List<string> killList = new List<string>();
					lock (userConverters) {
						foreach (string _key in userConverters.Keys) {
							if (_key.StartsWith(key))
								killList.Add(_key);
						}
					}
					foreach (string _key in killList) {
						DeleteConverter(_key, true);
					}
				}
			}
			else {
				DeleteConverter(mapKey, false);
			}
		}
		else {
			DeleteConverter(mapKey, true);
		}
	}

	internal static void DisposeAll() {
		List<Converter> converters;
		lock (userConverters) {
			converters = new List<Converter>(userConverters.Values);
		}
		foreach (Converter converter in converters) {
			try {
				converter.Dispose();
			}
			catch {
			}
		}
	}
}
