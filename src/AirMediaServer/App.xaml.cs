namespace AirMediaServer
{
    using System;
    using System.Net;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Runtime.Caching;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows;
    using AirMediaServer.Service;
    using Microsoft.Shell;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public sealed partial class App : Application, ISingleInstanceApp
    {
        static ServiceHost browseHost;
        static BonjourAdvertiser bonjour = null;
        static ServiceHost contentHost;
        static TraceSource appTracer = new TraceSource("appTracer", RegistrySettings.GetInstance().GetAppTraceFlags());
        static TraceSource transcodingTracer = new TraceSource("transcodingTracer", RegistrySettings.GetInstance().GetTranscodingTraceFlags());
        static TraceSource previewTracer = new TraceSource("previewTracer", RegistrySettings.GetInstance().GetPreviewTraceFlags());
        private string[] startupArgs;
        static bool restart = false;
        static string restartArguments = string.Empty;

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            App.appTracer.TraceEvent(TraceEventType.Critical, 0, "CurrentDomain_UnhandledException: {0}", e.ExceptionObject);
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            App.appTracer.TraceEvent(TraceEventType.Critical, 0, "Application_ThreadException: {0}", e.Exception);
        }

        /// <summary>
        /// Gets the main Trace Source for the application
        /// </summary>
        /// <returns></returns>
        public static TraceSource GetAppTracer()
        {
            return App.appTracer;
        }

        /// <summary>
        /// Gets the transcoding Trace Source for the application
        /// </summary>
        /// <returns></returns>
        public static TraceSource GetTranscodingTracer()
        {
            return App.transcodingTracer;
        }

        /// <summary>
        /// Gets the preview Trace Source for the application
        /// </summary>
        /// <returns></returns>
        public static TraceSource GetPreviewTracer()
        {
            return App.previewTracer;
        }

        /// <summary>
        /// Refresh the application level of tracing
        /// </summary>
        public static void ApplyAppTraceLevel()
        {
            App.appTracer.Switch.Level = RegistrySettings.GetInstance().GetAppTraceFlags();
        }

        /// <summary>
        /// Refresh the level of transcoding tracing
        /// </summary>
        public static void ApplyTranscodingTraceLevel()
        {
            App.transcodingTracer.Switch.Level = RegistrySettings.GetInstance().GetTranscodingTraceFlags();
        }

        /// <summary>
        /// Refresh the level of preview tracing
        /// </summary>
        public static void ApplyPreviewTraceLevel()
        {
            App.previewTracer.Switch.Level = RegistrySettings.GetInstance().GetPreviewTraceFlags();
        }

        /// <summary>
        /// Gets the command line arguments the application was started with
        /// </summary>
        /// <returns></returns>
        public string[] GetStartupArgs()
        {
            return this.startupArgs;
        }

        /// <summary>
        /// Sets the command line arguments the application was started with
        /// </summary>
        /// <param name="args">The args.</param>
        internal void SetStartupArgs(string[] args)
        {
            this.startupArgs = args;
        }

        /// <summary>
        /// Gets whether the application has to be started again on exit
        /// </summary>
        /// <returns></returns>
        public static bool IsRestartRequested()
        {
            return App.restart;
        }

        /// <summary>
        /// Sets whether the application has to be started again on exit
        /// </summary>
        /// <param name="value">The value.</param>
        public static void SetRestartRequested(bool value)
        {
            App.restart = value;
        }

        /// <summary>
        /// Gets the arguments used when the application is started again
        /// </summary>
        /// <returns></returns>
        public static string GetRestartArguments()
        {
            return App.restartArguments;
        }

        /// <summary>
        /// Sets the arguments used when the application is started again
        /// </summary>
        /// <param name="arguments">The arguments.</param>
        public static void SetRestartArguments(string arguments)
        {
            App.restartArguments = arguments;
        }

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        public static void Main(string[] args)
        {
            ApplyAppTraceLevel();
            ApplyTranscodingTraceLevel();
            ApplyPreviewTraceLevel();
            // A relaunch call only runs CommandLineHandler.RelaunchApplication. It never starts
            // the services or the window, and never takes the single instance lock.
            if (args.Length > 0 && args[0] == CommandLineHandler.RelaunchArgument)
            {
                string arguments = string.Empty;
                if (args.Length > 1)
                {
                    arguments = args[1];
                }
                CommandLineHandler.RelaunchApplication(arguments);
            }
            else
            {
                ContentService.SetThumbnailTracer(GetPreviewTracer());
                // A second copy skips everything below and exits. SignalExternalCommandLineArgs in
                // the first copy ignores its arguments.
                if (Microsoft.Shell.SingleInstance<App>.InitializeAsFirstInstance("AirMediaServer"))
                {
                    System.Windows.Forms.Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
                    AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                    // The hosts are opened before the WPF App exists, so the error box in
                    // StartupServices uses DefaultDesktopOnly, and its rethrow ends Main before
                    // any window is created.
                    StartupServices();
                    App app = new App();
                    app.SetStartupArgs(args);
                    // The app stays alive until Shutdown is called explicitly, not when the last
                    // window closes.
                    app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                    app.Exit += new ExitEventHandler(app_Exit);
                    app.Startup += new System.Windows.StartupEventHandler(app_Startup);
                    app.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
                    app.InitializeComponent();
                    app.Run();

                    // Allow single instance code to perform cleanup operations
                    SingleInstance<App>.Cleanup();
                }
            }

            // The restart runs after app.Run has returned and the single instance cleanup has
            // finished. The new process then starts once this one has released its hosts, its port
            // mapping and its instance lock.
            if (App.IsRestartRequested())
            {
                using (Process.Start(Application.ResourceAssembly.Location, App.GetRestartArguments()))
                {
                }
            }
        }

        /// <summary>Handles the application startup.</summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.StartupEventArgs" /> instance containing the event data.</param>
        private static void app_Startup(object sender, StartupEventArgs e)
        {
            // Last minute cleaning app tmp dir
            try
            {
                if (RegistrySettings.GetInstance().GetDeleteTranscodedFiles())
                {
                    // The AMS temp folder is deleted and recreated at startup and again at exit; a
                    // missing folder makes Directory.Delete throw, and the catch then skips the
                    // CreateDirectory.
                    string ams = Path.Combine(Path.GetTempPath(), "AMS");
                    Directory.Delete(ams, true);
                    Directory.CreateDirectory(ams);
                }
            }
            catch (Exception ex)
            {

            }

            // Forward the port where we listen
            try
            {
                if (RegistrySettings.GetInstance().GetEnablePortForwarding())
                {
                    PortMapper.GetInstance().EnablePortMapping((ushort)RegistrySettings.GetInstance().Port);
                }
            }
            catch (Exception ex)
            {

            }

            try
            {
                // Bonjour announces the browse host's port, so this must run after StartupServices
                // has created browseHost; a failure only costs discovery and is traced as a
                // warning.
                bonjour = new BonjourAdvertiser(((ushort)(App.browseHost.BaseAddresses[0].Port)));
            }
            catch (Exception ex)
            {
                App.appTracer.TraceEvent(TraceEventType.Warning, 0, "Error registering Air Media Server on Bonjour: {0}", ex);
            }

            // Rename randomly generated segment file names to predictable names
            if (RegistrySettings.GetInstance().GetLibraryVersion() == 0)
            {
                var ams = Path.Combine(Path.GetTempPath(), "AMS");
                try
                {
                    var dirs = DirectoryScanner.ListDirectories(ams);
                    foreach (var dir in dirs)
                    {
                        var files = DirectoryScanner.ListFiles(dir);
                        foreach (var origName in files)
                        {
                            var fileName = Path.GetFileName(origName);
                            if (fileName.EndsWith(".ts", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Keeps the two numbers before ".ts", so "abc-3-17.ts" becomes
                                // "video-3-17.ts" in the same directory.
                                var match = Regex.Match(fileName, "-(\\d+)-(\\d+)\\.ts$", RegexOptions.IgnoreCase);
                                // A successful match is at least "-0-0.ts", so the length check
                                // never rejects a match.
                                if (match.Success && match.Length > 2)
                                {
                                    var newName = string.Format(CultureInfo.InvariantCulture, "{0}\\video-{1}-{2}.ts", dir, match.Groups[1].Value, match.Groups[2].Value);
                                    // File.Move throws if the target already exists, and the catch
                                    // below then ends the whole scan, leaving the remaining files
                                    // with their old names.
                                    File.Move(origName, newName);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

                // Written after the scan so the rename is not attempted again on the next start,
                // whatever its outcome.
                RegistrySettings.GetInstance().SetLibraryVersion(2);
                RegistrySettings.GetInstance().FlushKeys();
            }
        }

        /// <summary>Starts the services.</summary>
        private static void StartupServices()
        {
            try
            {
                // Tell the application we started
                App.appTracer.TraceEvent(TraceEventType.Start, 0, "AirMediaServer started");

                // The services read the shares from this list, so it is filled before the hosts open.
                RegistrySettings.GetInstance().LoadShares();

                // Create ServiceHosts
                // Both hosts listen on the configured port and are told apart only by their
                // /AMS/Browse and /AMS/Content paths.
                browseHost = new ServiceHost(typeof(Service.BrowseService), new Uri[1] { new Uri(string.Format(CultureInfo.InvariantCulture, "http://localhost:{0}/AMS/Browse", RegistrySettings.GetInstance().Port)) });
                contentHost = new ServiceHost(typeof(Service.ContentService), new Uri[1] { new Uri(string.Format(CultureInfo.InvariantCulture, "http://localhost:{0}/AMS/Content", RegistrySettings.GetInstance().Port)) });

                // Create the Transfer Modes
                WebHttpBinding webHttp = new WebHttpBinding();
                // Both bindings must get the same security settings. Otherwise one service would
                // accept requests without a password while the other asks for one.
                if (RegistrySettings.GetInstance().GetRequireAuthentication())
                {
                    webHttp.Security.Mode = WebHttpSecurityMode.TransportCredentialOnly;
                    webHttp.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                    // The machine name is the realm shown to clients in the Basic login prompt.
                    webHttp.Security.Transport.Realm = Dns.GetHostName();
                }

                WebHttpBinding webHttpStreaming = new WebHttpBinding();
                // Only responses are streamed, so media can be sent without buffering the whole
                // body; requests stay buffered.
                webHttpStreaming.TransferMode = TransferMode.StreamedResponse;
                webHttpStreaming.WriteEncoding = Encoding.UTF8;
                if (RegistrySettings.GetInstance().GetRequireAuthentication())
                {
                    webHttpStreaming.Security.Mode = WebHttpSecurityMode.TransportCredentialOnly;
                    webHttpStreaming.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                    webHttpStreaming.Security.Transport.Realm = Dns.GetHostName();
                }

                // Create the Web service
                contentHost.AddServiceEndpoint(typeof(Service.IContentService), webHttpStreaming, string.Empty).Behaviors.Add(new WebHttpBehavior());
                browseHost.AddServiceEndpoint(typeof(Service.IBrowseService), webHttp, string.Empty).Behaviors.Add(new WebHttpBehavior());

                // Start the ServiceHost
                browseHost.Open();
                // If contentHost fails to open, browseHost is already open; the catch rethrows
                // without closing it.
                contentHost.Open();

                // Tell the application we finished
                App.appTracer.TraceEvent(TraceEventType.Start, 0, "AirMediaServer startup completed");
            }
            catch (Exception ex)
            {
                // Tell the user
                MessageBox.Show(ex.Message, "Error starting Air Media Center", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                // Tell the administrator
                App.appTracer.TraceEvent(TraceEventType.Critical, 0, "Error starting AirMediaServer: {0}", ex);

                // Throw the exception
                throw;
            }
        }

        /// <summary>
        /// This is called when application is closing.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event parameters.</param>
        private static void app_Exit(object sender, ExitEventArgs e)
        {
            // Each shutdown step has its own try so that a failure in one still lets the others
            // run. The content host is closed before the HLS streamers and encoder parameters are
            // released.
            try
            {
                contentHost.Close();
            }
            catch (Exception ex)
            {
            }

            try
            {
                HlsStreamer.DisposeAll();
            }
            catch (Exception ex)
            {
            }

            try
            {
                ContentService.ReleaseEncoderParameters();
            }
            catch (Exception ex)
            {
            }

            try
            {
                browseHost.Close();
            }
            catch (Exception ex)
            {
            }

            try
            {
                // bonjour stays null when advertising failed at startup.
                if (bonjour != null)
                {
                    bonjour.Dispose();
                }
            }
            catch (Exception ex)
            {
            }

            try
            {
                // Always called, even when forwarding was disabled or failed; any error is
                // swallowed.
                PortMapper.GetInstance().DisablePortMapping();
            }
            catch (Exception ex)
            {
            }


            // Last minute cleaning app tmp dir
            try
            {
                // This runs after the streamers are disposed, so their segment files are no longer
                // open when the folder is deleted.
                if (RegistrySettings.GetInstance().GetDeleteTranscodedFiles())
                {
                    var ams = Path.Combine(Path.GetTempPath(), "AMS");
                    Directory.Delete(ams, true);
                    Directory.CreateDirectory(ams);
                }
            }
            catch (Exception ex)
            {
            }
        }

        // ISingleInstanceApp implementation:
        #region ISingleInstanceApp Members.
		/// <summary>Signals the external command line args.</summary>
		/// <param name="args">The args.</param>
		/// <returns><c>true</c> if everything worked fine.</returns>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            return true;
        }
        #endregion

        /// <summary>Get iTunes library</summary>
        /// <returns>iTunes library if any - empty if there is not</returns>
        internal static Dictionary<string,object> GetITunesLibrary()
        {
            var cacheId = "iTunesLibrary";
            // A hit returns the cached dictionary itself, so callers share one instance.
            Dictionary<string, object> lib = MemoryCache.Default[cacheId] as Dictionary<string, object>;
            if (lib == null)
            {
                // Look for the default iTunes library
                var iTunesPath = String.Format("{0}\\iTunes\\iTunes Library.xml", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic, Environment.SpecialFolderOption.DoNotVerify));
                var watchedPaths = new List<string>();

                if (File.Exists(iTunesPath))
                {
                    lib = PlistReader.LoadPlist(iTunesPath);
                }
                else
                {
                    // The missing first path is watched too, so a library created there later is read.
                    watchedPaths.Add(iTunesPath);
                    iTunesPath = String.Format("{0}\\iTunes\\iTunes Music Library.xml", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic, Environment.SpecialFolderOption.DoNotVerify));
                    if (File.Exists(iTunesPath))
                    {
                        lib = PlistReader.LoadPlist(iTunesPath);
                    }
                    // Still not found
                    else
                    {
                        // With no library file, an empty dictionary is returned and cached until
                        // a file appears at either path.
                        lib = new Dictionary<string, object>();	
                    }
                }
                // Cache it until the library file changes
                try
                {
                    CacheItemPolicy cachePolicy = new CacheItemPolicy();
                    // HostFileChangeMonitor drops the cache entry when the file changes; if the
                    // monitor cannot be created, the library is still returned but is not cached,
                    // and is read again on the next call.
                    watchedPaths.Add(iTunesPath);
                    cachePolicy.ChangeMonitors.Add(new HostFileChangeMonitor(watchedPaths));
                    MemoryCache.Default.Set(cacheId, lib, cachePolicy);
                }
                catch (ArgumentException)
                {
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return lib;
        }

    }
}
