using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using AirMediaServer.Model;

namespace AirMediaServer
{
    /// <summary>
    /// The shares, the settings the services read and the port. Every change is written to the
    /// registry at once.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = this;

            RegistrySettings settings = RegistrySettings.GetInstance();
            sharesList.ItemsSource = settings.GetShares();
            requireAuthenticationBox.IsChecked = settings.GetRequireAuthentication();
            deleteTranscodedFilesBox.IsChecked = settings.GetDeleteTranscodedFiles();
            shortenDirectoryNamesBox.IsChecked = settings.GetShortenDirectoryNames();
            shortenFileNamesBox.IsChecked = settings.GetShortenFileNames();
            portForwardingBox.IsChecked = settings.GetEnablePortForwarding();
            portText.Text = "Port: " + settings.Port;

            // The port mapper calls back on its own threads. Forwarding may already have started
            // before this window existed, so its current state is shown first.
            PortMapper mapper = PortMapper.GetInstance();
            portStatusText.Text = mapper.GetStatusMessage();
            busyIndicator.Visibility = mapper.IsWorking() ? Visibility.Visible : Visibility.Collapsed;
            mapper.SetStatusChangedHandler(text => Dispatcher.BeginInvoke(new Action(() => portStatusText.Text = text)));
            mapper.SetWorkStartedHandler(() => Dispatcher.BeginInvoke(new Action(() => busyIndicator.Visibility = Visibility.Visible)));
            mapper.SetWorkFinishedHandler(() => Dispatcher.BeginInvoke(new Action(() => busyIndicator.Visibility = Visibility.Collapsed)));
        }

        /// <summary>
        /// The folder typed in the path box, once DirectoryValidationRule accepted it.
        /// </summary>
        public string NewFolderPath { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (RegistrySettings.GetInstance().GetFirstRun())
            {
                RunPortWizard(true);
                RegistrySettings.GetInstance().SetFirstRun(false);
                RegistrySettings.GetInstance().FlushKeys();
            }
        }

        /// <summary>
        /// The application runs until an explicit shutdown, so closing the window ends it.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            // Validates an untouched (empty) box too.
            folderPathBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            if (!Validation.GetHasError(folderPathBox))
            {
                AddShare(ShareType.Folder, NewFolderPath);
                folderPathBox.Clear();
            }
        }

        private void AddITunes_Click(object sender, RoutedEventArgs e)
        {
            // The folder App.GetITunesLibrary reads the library from.
            AddShare(ShareType.ITunesLibrary, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic, Environment.SpecialFolderOption.DoNotVerify), "iTunes"));
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            MediaEntry share = sharesList.SelectedItem as MediaEntry;
            if (share != null)
            {
                RegistrySettings.GetInstance().GetShares().Remove(share);
                SaveShares();
            }
        }

        private void AddShare(ShareType shareType, string folderPath)
        {
            MediaEntry share = new MediaEntry();
            share.ShareType = shareType;
            share.FolderPath = folderPath;
            RegistrySettings.GetInstance().GetShares().Add(share);
            SaveShares();
        }

        /// <summary>
        /// The services read the same list, so a change is served at once.
        /// </summary>
        private void SaveShares()
        {
            RegistrySettings.GetInstance().SaveShares();
            RegistrySettings.GetInstance().FlushKeys();
            sharesList.Items.Refresh();
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            RegistrySettings settings = RegistrySettings.GetInstance();
            settings.SetRequireAuthentication(requireAuthenticationBox.IsChecked == true);
            settings.SetDeleteTranscodedFiles(deleteTranscodedFilesBox.IsChecked == true);
            settings.SetShortenDirectoryNames(shortenDirectoryNamesBox.IsChecked == true);
            settings.SetShortenFileNames(shortenFileNamesBox.IsChecked == true);
            settings.FlushKeys();
        }

        private void PortForwarding_Click(object sender, RoutedEventArgs e)
        {
            RegistrySettings settings = RegistrySettings.GetInstance();
            bool enable = portForwardingBox.IsChecked == true;
            settings.SetEnablePortForwarding(enable);
            settings.FlushKeys();
            if (enable)
            {
                PortMapper.GetInstance().EnablePortMapping((ushort)settings.Port);
            }
            else
            {
                PortMapper.GetInstance().DisablePortMapping();
            }
        }

        private void ChangePort_Click(object sender, RoutedEventArgs e)
        {
            RunPortWizard(false);
        }

        /// <summary>
        /// A finished wizard has stored the new port, which the hosts only take on when the
        /// program starts again.
        /// </summary>
        private void RunPortWizard(bool closeAppOnCancel)
        {
            // exitCode starts at 0 and only Cancel and Finish set it to 1, so it is set to 1
            // here: a wizard closed from its title bar has not finished.
            ChangePort wizard = new ChangePort { closeAppOnCancel = closeAppOnCancel, exitCode = 1, Owner = this };
            wizard.ShowDialog();
            if (wizard.exitCode == 0)
            {
                App.SetRestartRequested(true);
                App.SetRestartArguments(CommandLineHandler.RelaunchArgument);
                Application.Current.Shutdown();
            }
        }
    }
}
