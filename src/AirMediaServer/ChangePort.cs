/*
 * Drives a four-page wizard window (intro, port selection, firewall check, completion) that
 * changes the port the server listens on. The window is its own DataContext. Its property setters
 * raise PropertyChanged and recompute which navigation buttons are enabled, and Next and Back move
 * between pages through a fade-out, page switch and fade-in. Port validation runs through the
 * IDataErrorInfo indexer, which also records whether the chosen port is free. Finish runs on a
 * background worker: it adds any prepared firewall rule, moves the netsh URL reservation from the
 * old port to the new one, and saves the port, setting exitCode to 0 only on success.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace AirMediaServer
{
    ///<summary>
    ///ChangePort
    ///</summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public sealed class ChangePort : global::System.Windows.Window, global::System.ComponentModel.IDataErrorInfo, global::System.ComponentModel.INotifyPropertyChanged, global::System.Windows.Markup.IComponentConnector
    {
        
        
        #line 6 "..\..\ChangePort.xaml"
        /// <summary>
        /// Exit code handed to Application.Current.Shutdown by Cancel and Close. Cancel sets 1, and
        /// Finish sets 1 before its work and 0 only after every step succeeds.
        /// </summary>
        internal int exitCode;

        /// <summary>
        /// When true, Cancel and Close shut down the whole application with exitCode; when false
        /// they only close this window.
        /// </summary>
        internal bool closeAppOnCancel = true;

        /// <summary>
        /// Current wizard page; written through Page so that navigation state is recomputed on each
        /// change.
        /// </summary>
        private PortDataWizardPage _page;

        /// <summary>
        /// Backing delegate for the PropertyChanged event. Add and remove swap it with
        /// compare-and-exchange, and OnPropertyChanged reads a snapshot of it.
        /// </summary>
        private global::System.ComponentModel.PropertyChangedEventHandler propertyChangedHandler;

#line hidden
        
        #line 30 "..\..\ChangePort.xaml"
        /// <summary>
        /// Container whose Opacity switchPage animates out and back in around each page change.
        /// </summary>
        internal global::System.Windows.Controls.StackPanel pageHost;
        
        #line default
        #line hidden
        
        #line 31 "..\..\ChangePort.xaml"
        internal global::System.Windows.Controls.TextBox portTextBox;
        
        #line default
        #line hidden
        
        #line 33 "..\..\ChangePort.xaml"
        internal global::System.Windows.Controls.StackPanel page1;
        
        #line default
        #line hidden
        
        #line 34 "..\..\ChangePort.xaml"
        internal global::System.Windows.Controls.TextBlock selectPortMessage;
        
        #line default
        #line hidden
        
        #line 35 "..\..\ChangePort.xaml"
        internal global::System.Windows.Controls.StackPanel firewallCheckPanel;
        
        #line default
        #line hidden
        
        #line 36 "..\..\ChangePort.xaml"
        internal global::System.Windows.Controls.TextBlock firewallCheckMessage;
        
        #line default
        #line hidden
        
        #line 37 "..\..\ChangePort.xaml"
        internal global::AirMediaServer.CommandLink doItForMeLink;
        
        #line default
        #line hidden
        
        #line 38 "..\..\ChangePort.xaml"
        internal global::AirMediaServer.CommandLink manualFirewallLink;
        
        #line default
        #line hidden
        
        #line 41 "..\..\ChangePort.xaml"
        internal global::AirMediaServer.CommandLink thirdPartyLink;
        
        #line default
        #line hidden
        
        #line 43 "..\..\ChangePort.xaml"
        internal global::System.Windows.Controls.StackPanel completionPanel;
        
        #line default
        #line hidden

        private bool _contentLoaded;

        public ChangePort()
        {
            this.InitializeComponent();
            // Makes the XAML bindings resolve against this window's own properties, such as Page,
            // Port and the button visibility properties.
            this.DataContext = this;
            // Next's field starts true and Back's starts false, so the buttons already match the
            // intro page even if the setter finds no change to report.
            Page = PortDataWizardPage.Intro;
        }

        /// <summary>
        /// Subscribes and unsubscribes without a lock. Each loop reads the handler and builds the
        /// combined or reduced delegate. It retries if another thread swapped the field in between,
        /// which CompareExchange detects by returning a different value.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                System.ComponentModel.PropertyChangedEventHandler oldHandler;
                System.ComponentModel.PropertyChangedEventHandler newHandler;
                oldHandler = this.propertyChangedHandler;
                do
                {
                    newHandler = oldHandler;
                    System.ComponentModel.PropertyChangedEventHandler handler2 = (System.ComponentModel.PropertyChangedEventHandler)System.Delegate.Combine(newHandler, value);
                    oldHandler = System.Threading.Interlocked.CompareExchange<System.ComponentModel.PropertyChangedEventHandler>(ref this.propertyChangedHandler, handler2, newHandler);
                } while (oldHandler != newHandler);
            }
            remove
            {
                System.ComponentModel.PropertyChangedEventHandler oldHandler;
                System.ComponentModel.PropertyChangedEventHandler newHandler;
                oldHandler = this.propertyChangedHandler;
                do
                {
                    newHandler = oldHandler;
                    System.ComponentModel.PropertyChangedEventHandler handler2 = (System.ComponentModel.PropertyChangedEventHandler)System.Delegate.Remove(newHandler, value);
                    oldHandler = System.Threading.Interlocked.CompareExchange<System.ComponentModel.PropertyChangedEventHandler>(ref this.propertyChangedHandler, handler2, newHandler);
                } while (oldHandler != newHandler);
            }
        }

        /// <summary>
        /// Raises PropertyChanged for one property name on the calling thread. The handler is
        /// copied to a local first, so the null check and the call see the same delegate.
        /// </summary>
        private void OnPropertyChanged(string info)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = this.propertyChangedHandler;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// No whole-object error is reported; validation comes only from the per-property indexer.
        /// </summary>
        public string Error
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// IDataErrorInfo lookup by property name. Only Port is checked, and other names return
        /// null, meaning no error. Besides returning the message, the check updates
        /// SelectPortCompleted, which decides whether Next is enabled.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                string msg = null;
 
                if (propertyName == "Port")
                {
                    // Each check starts the port step over and resets the firewall step, so
                    // changing the port after a firewall option was chosen means choosing again.
                    SelectPortCompleted = CompletionStatus.Started;
                    FirewallCheckCompleted = CompletionStatus.NotStarted;

                    // Ports below 1024 are refused with a message. For example, 80 gives
                    // NotStarted and the error text, while 8080 goes on to the listener check.
                    if (this.Port >= 1024)
                    {
                        bool isPortAvailable = true;

                        // Scans the machine's active TCP listeners. If any listens on the chosen
                        // port, the step fails without an error message and Next stays disabled;
                        // with no listener on 8080, the step succeeds.
                        IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                        IPEndPoint[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpListeners();
                        foreach (IPEndPoint tcpi in tcpConnInfoArray)
                        {
                            if (tcpi.Port == this.Port)
                            {
                                isPortAvailable = false;
                                break;
                            }
                        }
                        if (isPortAvailable)
                        {
                            SelectPortCompleted = AirMediaServer.CompletionStatus.Succeeded;
                        }
                        else
                        {
                            SelectPortCompleted = AirMediaServer.CompletionStatus.Failed;
                        }
                    }
                    else
                    {
                        SelectPortCompleted = AirMediaServer.CompletionStatus.NotStarted;
                        msg = "Value is not a valid port.";
                    }
                }
                return msg;
            } 
        }

        /// <summary>
        /// Queried from FirewallHelper on every read rather than cached.
        /// </summary>
        public bool IsThirdPartyFirewallPresent
        {
            get
            {
                return FirewallHelper.IsThirdPartyFirewallPresent();
            }
        }
        public string FirewallProductName
        {
            get
            {
                return FirewallHelper.GetThirdPartyFirewallName();
            }
            set
            {
            }
        }

        /// <summary>
        /// Changing the page notifies only Page and the enabled states; switchPage raises the
        /// button visibility properties separately.
        /// </summary>
        public PortDataWizardPage Page
        {
            get
            {
                return _page;
            }
            set
            {
                if (_page != value)
                {
                    _page = value;
                    OnPropertyChanged("Page");

                    UpdateNavigationState();
                }
            }
        }

        /// <summary>
        /// Recomputes Next and Back from the current page and step status. Intro always allows Next
        /// and blocks Back. The middle pages allow Next only once their step has succeeded.
        /// Completion leaves Next's enabled state unchanged, since Next is hidden there.
        /// </summary>
        public void UpdateNavigationState()
        {
            switch (Page)
            {
                case PortDataWizardPage.Intro:
                    this.NextButtonIsEnabled = true;
                    this.BackButtonIsEnabled = false;
                    break;
                case PortDataWizardPage.SelectPort:
                    this.NextButtonIsEnabled = this.SelectPortCompleted == AirMediaServer.CompletionStatus.Succeeded;
                    this.BackButtonIsEnabled = true;
                    break;
                case PortDataWizardPage.FirewallCheck:
                    this.NextButtonIsEnabled = this.FirewallCheckCompleted == AirMediaServer.CompletionStatus.Succeeded;
                    this.BackButtonIsEnabled = true;
                    break;
                case PortDataWizardPage.Completion:
                default:
                    this.BackButtonIsEnabled = true;
                    break;
            }
        }

        private bool _backButtonIsEnabled;

        public bool BackButtonIsEnabled
        {
            get
            {
                return this._backButtonIsEnabled;
            }
            set
            {
                if (this._backButtonIsEnabled != value)
                {
                    this._backButtonIsEnabled = value;
                    OnPropertyChanged("BackButtonIsEnabled");
                }
            }
        }

        /// <summary>
        /// False until the Finish work ends, whether it succeeded or failed; only then is Close
        /// offered.
        /// </summary>
        private bool showCloseButton = false;

        public Visibility CloseButtonVisibility
        {
            get
            {
                if (showCloseButton)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Cleared by finishClicked, so Cancel cannot be used while Finish is running.
        /// </summary>
        private bool showCancelButton = true;

        public Visibility CancelButtonVisibility
        {
            get
            {
                if (showCancelButton)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Finish shows only on the Completion page and stays hidden once it has been clicked.
        /// </summary>
        private bool showFinishButton = true;
        public Visibility FinshButtonVisibility
        {
            get
            {
                if (Page == PortDataWizardPage.Completion && showFinishButton)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public Visibility NextButtonVisibility
        {
            get
            {
                if (Page == PortDataWizardPage.Completion)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        private bool _nextButtonIsEnabled = true;

        public bool NextButtonIsEnabled
        {
            get
            {
                return this._nextButtonIsEnabled;
            }
            set
            {
                if (this._nextButtonIsEnabled != value)
                {
                    this._nextButtonIsEnabled = value;
                    OnPropertyChanged("NextButtonIsEnabled");
                }
            }
        }

        private CompletionStatus _selectPortCompleted;

        /// <summary>
        /// Status of the port page. Setting it recomputes navigation, so Next turns on as soon as a
        /// free port is entered.
        /// </summary>
        public CompletionStatus SelectPortCompleted
        {
            get
            {
                return this._selectPortCompleted;
            }
            set
            {
                if (this._selectPortCompleted != value)
                {
                    this._selectPortCompleted = value;
                    OnPropertyChanged("SelectPortCompleted");

                    UpdateNavigationState();
                }
            }
        }

        private CompletionStatus _firewallCheckCompleted;

        /// <summary>
        /// Status of the firewall page. The firewall option handlers set Succeeded before moving
        /// on, or Failed when building the rule throws.
        /// </summary>
        public CompletionStatus FirewallCheckCompleted
        {
            get
            {
                return this._firewallCheckCompleted;
            }
            set
            {
                if (this._firewallCheckCompleted != value)
                {
                    this._firewallCheckCompleted = value;
                    OnPropertyChanged("FirewallCheckCompleted");

                    UpdateNavigationState();
                }
            }
        }

        internal PortDataWizardCompletionTasks completionTasks;

        /// <summary>
        /// Step currently being carried out by Finish. The worker sets it through the dispatcher,
        /// so bound progress displays update on the UI thread.
        /// </summary>
        public PortDataWizardCompletionTasks CompletionTaskStatus
        {
            get
            {
                return this.completionTasks;
            }

            set
            {
                if (this.completionTasks != value)
                {
                    this.completionTasks = value;
                    OnPropertyChanged("CompletionTaskStatus");
                }
            }
        }

        /// <summary>
        /// Starts at the stored port. User edits replace it, and Finish writes it back to the
        /// registry settings.
        /// </summary>
        private ushort _port = (ushort)RegistrySettings.GetInstance().Port;
        public ushort Port
        {
            get
            {
                return this._port;
            }
            set
            {
                if (this._port != value)
                {
                    this._port = value;
                    OnPropertyChanged("Port");
                }
            }
        }

        /// <summary>
        /// Port stored when the window was created. It is kept unchanged so Finish can delete the
        /// reservation made for it.
        /// </summary>
        private readonly ushort _oldPort = (ushort)RegistrySettings.GetInstance().Port;
        public ushort OldPort
        {
            get
            {
                return this._oldPort;
            }
        }

        /// <summary>
        /// True when the OS major version is 6 or higher; for example, 6.1 gives true and 5.1 gives
        /// false.
        /// </summary>
        public bool SupportsPortReservations
        {
            get
            {
                return Environment.OSVersion.Version.Major >= 6;
            }
        }

        /// <summary>
        /// Advances one page: Intro to SelectPort to FirewallCheck to Completion. Completion has no
        /// next page and throws. The Next button is hidden there, but the firewall handlers also
        /// call this method directly.
        /// </summary>
        private void Next_Click(object sender, RoutedEventArgs e)
        {
            PortDataWizardPage oldPage = Page;
            PortDataWizardPage newPage = oldPage;

            switch (Page)
            {
                case PortDataWizardPage.Intro:
                    newPage = PortDataWizardPage.SelectPort;
                    break;
                case PortDataWizardPage.SelectPort:
                    newPage = PortDataWizardPage.FirewallCheck;
                    break;
                case PortDataWizardPage.FirewallCheck:
                    newPage = PortDataWizardPage.Completion;
                    break;
                case PortDataWizardPage.Completion:
                default:
                    throw new InvalidOperationException("There is no Next page for the specified page.");
            }

            if (oldPage != newPage)
            {
                switchPage(oldPage, newPage);
            }
        }

        /// <summary>
        /// Mirror of Next_Click: steps one page back and throws on Intro.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            PortDataWizardPage oldPage = Page;
            PortDataWizardPage newPage = oldPage;

            switch (Page)
            {
                case PortDataWizardPage.Completion:
                    newPage = PortDataWizardPage.FirewallCheck;
                    break;
                case PortDataWizardPage.FirewallCheck:
                    newPage = PortDataWizardPage.SelectPort;
                    break;
                case PortDataWizardPage.SelectPort:
                    newPage = PortDataWizardPage.Intro;
                    break;
                case PortDataWizardPage.Intro:
                default:
                    throw new InvalidOperationException("There is no Previous page for the specified page.");
            }

            if (oldPage != newPage)
            {
                switchPage(oldPage, newPage);
            }
        }

        /// <summary>
        /// Fades pageHost out over 100 ms, and only when that finishes does the page change, so new
        /// content never appears at full opacity mid-switch. The fade-in then waits 200 ms and runs
        /// for 400 ms, so a switch takes about 700 ms in all.
        /// </summary>
        private void switchPage(PortDataWizardPage oldPage, PortDataWizardPage newPage)
        {
            Storyboard story1stHalf = new Storyboard();
            DoubleAnimation pageOutAnimation = new DoubleAnimation 
            {
                From = 1.0,
                To = 0.0,
                Duration = new Duration(new TimeSpan(0, 0, 0, 0, 100)),
                BeginTime = new TimeSpan(0,0,0,0,0)
            };
            Storyboard.SetTarget(pageOutAnimation, this.pageHost);
            Storyboard.SetTargetProperty(pageOutAnimation, new PropertyPath(StackPanel.OpacityProperty));
            pageOutAnimation.Completed += delegate(object o, EventArgs p)
            {
                Page = newPage;

                // These visibilities depend on Page, but the Page setter does not announce them,
                // so they are raised here after the switch.
                OnPropertyChanged("CancelButtonVisibility");
                OnPropertyChanged("CloseButtonVisibility");
                OnPropertyChanged("FinshButtonVisibility");
                OnPropertyChanged("NextButtonVisibility");

                Storyboard story2ndHalf = new Storyboard();
                DoubleAnimation pageInAnimation = new DoubleAnimation
                {
                    From = 0.0,
                    To = 1.0,
                    Duration = new Duration(new TimeSpan(0, 0, 0, 0, 400)),
                    BeginTime = new TimeSpan(0, 0, 0, 0, 200)
                };
                Storyboard.SetTarget(pageInAnimation, this.pageHost);
                Storyboard.SetTargetProperty(pageInAnimation, new PropertyPath(StackPanel.OpacityProperty));
                story2ndHalf.Children.Add(pageInAnimation);
                story2ndHalf.Begin(this);
            };

            story1stHalf.Children.Add(pageOutAnimation);
            story1stHalf.Begin(this);
        }

        /// <summary>
        /// Raised when the port box gets a validation error, such as text that is not a number, and
        /// again when it is removed. An added error resets both steps so Next stays disabled until
        /// a valid port is entered.
        /// </summary>
        private void portTextBox_Error(object sender, ValidationErrorEventArgs e)
        {
            if (e.Action == ValidationErrorEventAction.Added)
            {
                SelectPortCompleted = CompletionStatus.NotStarted;
                FirewallCheckCompleted = CompletionStatus.NotStarted;
            }
            // Also runs when an error is removed, recomputing the buttons from the current
            // statuses.
            UpdateNavigationState();
        }

        /// <summary>
        /// Builds a firewall rule for the current Port and this assembly's path but does not add
        /// it; Finish adds it. On success the wizard moves straight to Completion. If building
        /// throws, the step is marked Failed and the page stays put with Next disabled.
        /// </summary>
        private void FirewallCheckDoItForMe_Click(object sender, RoutedEventArgs e)
        {
            FirewallCheckCompleted = CompletionStatus.Started;

            try
            {
                firewallRule = new FirewallRule("Air Media Server", "tcp", Port.ToString(), true);
                firewallRule.SetAssemblyPath(System.Reflection.Assembly.GetExecutingAssembly().Location);

                FirewallCheckCompleted = CompletionStatus.Succeeded;
                Next_Click(sender, e);
            }
            catch (Exception)
            {
                FirewallCheckCompleted = CompletionStatus.Failed;
            }
        }

        /// <summary>
        /// The user handles the firewall, so no rule is created here, and one built earlier by "do
        /// it for me" is dropped.
        /// </summary>
        private void FirewallCheckManual_Click(object sender, RoutedEventArgs e)
        {
            FirewallCheckCompleted = CompletionStatus.Started;
            firewallRule = null;

            FirewallCheckCompleted = CompletionStatus.Succeeded;
            Next_Click(sender, e);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Set inside try, so the finally block always shuts down or closes with the value
                // 1.
                exitCode = 1;
            }
            finally
            {
                if (closeAppOnCancel)
                {
                    Application.Current.Shutdown(exitCode);
                }
                else
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Rule prepared by the firewall page, or null when the user chose to handle the firewall.
        /// Finish adds it only when it is non-null.
        /// </summary>
        internal FirewallRule firewallRule = null;
        /// <summary>
        /// Runs on a worker thread in a fixed order: firewall rule, delete old reservation, add new
        /// reservation, save port. UI changes go through Dispatcher.Invoke. If any step throws, the
        /// later steps are skipped, exitCode stays 1, the error is shown and Close is offered.
        /// </summary>
        private void Finish_Click(object sender, RoutedEventArgs e)
        {
            // Set before any work, so a step that throws leaves the failure code in place.
            exitCode = 1;

            BackgroundWorker worker = new BackgroundWorker();

            // Runs on a worker thread. Each Dispatcher.Invoke blocks until the UI thread has run
            // its delegate.
            worker.DoWork += delegate(object s, DoWorkEventArgs wargs)
            {
                try 
                {
                    // Make sure the GUI has time to update
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate { finishClicked(); }));
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate 
                    { 
                        this.CompletionTaskStatus = PortDataWizardCompletionTasks.UpdatingFirewall; 
                    }));
                    // Each status pause keeps that step on screen for about a second.
                    Thread.Sleep(1000);

                    // Add the firewall rule
                    if (firewallRule != null)
                    {
                        firewallRule.Add();
                    }
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
                    {
                        this.CompletionTaskStatus = PortDataWizardCompletionTasks.RemovingPortReservation;
                    }));
                    Thread.Sleep(1000);

                    // Remove the old reservation
                    string accountName = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null).Translate(typeof(System.Security.Principal.NTAccount)).ToString();

                    string reserveArgs = @"http delete urlacl url=http://+:" + this.OldPort.ToString() + @"/AMS/";

                    // The runas verb needs UseShellExecute and asks for elevation. If elevation is
                    // refused, Process.Start throws and the catch block reports it.
                    ProcessStartInfo reservePort = new ProcessStartInfo
                    (
                        "netsh",
                        reserveArgs
                    )
                    {
                        Verb = "runas",
                        RedirectStandardOutput = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = true
                    };

                    // Waits for netsh to exit before the add starts, so the delete and the add
                    // never overlap.
                    using (Process reservePortProcess = Process.Start(reservePort))
                    {
                        reservePortProcess.WaitForExit();
                    }

                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate 
                    {
                        this.CompletionTaskStatus = PortDataWizardCompletionTasks.AddingPortReservation;
                    }));
                    Thread.Sleep(1000);
                     
                    // Make the new reservation

                    reserveArgs = @"http add urlacl url=http://+:" + this.Port.ToString() + @"/AMS/ user=""\" + accountName.Replace("\"", string.Empty) + @"""";

                    reservePort = new ProcessStartInfo
                    (
                        "netsh",
                        reserveArgs
                    )
                    {
                        Verb = "runas",
                        RedirectStandardOutput = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = true
                    };

                    using (Process reservePortProcess = Process.Start(reservePort))
                    {
                        reservePortProcess.WaitForExit();
                    }
					
					// The port is saved only after both netsh runs have returned, then flushed so
					// that it persists.
					RegistrySettings.GetInstance().Port = this.Port;
                    RegistrySettings.GetInstance().FlushKeys();
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate 
                    { 
                        this.CompletionTaskStatus = PortDataWizardCompletionTasks.Completed; 
                    }));

                    // Reached only when every step above completed without throwing.
                    exitCode = 0;

                    // Cancel and Finish were hidden when the work started, so Close is shown here
                    // and after a failed step.
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
                     {
                         // Show the Close button after we're done
                       this.showCloseButton = true;
                       OnPropertyChanged("CloseButtonVisibility");
                     }));
                }
                catch (Exception ex)
                {
                    // Failure path: offers Close and shows the exception text in a message box
                    // owned by this window.
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
                    {
                        this.showCloseButton = true;
                        OnPropertyChanged("CloseButtonVisibility");
                        MessageBox.Show(this, ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }

            };

            // Returns at once, so the wizard stays responsive while the worker runs.
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Locks the wizard for the Finish run: Back is disabled, and Cancel and Finish are hidden.
        /// Next is already hidden on Completion, but its visibility is raised again anyway.
        /// </summary>
        private void finishClicked()
        {
            this.BackButtonIsEnabled = false;
            this.showCancelButton = false;
            this.showFinishButton = false;
            OnPropertyChanged("CancelButtonVisibility");
            OnPropertyChanged("FinshButtonVisibility");
            OnPropertyChanged("NextButtonVisibility");
        }

        /// <summary>
        /// Same exit path as Cancel but passes the current exitCode, which is 0 after a successful
        /// Finish and 1 after a failed one.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (closeAppOnCancel)
            {
                Application.Current.Shutdown(exitCode);
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/AirMediaServer;component/changeport.xaml", System.UriKind.Relative);

            #line 1 "..\..\ChangePort.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

#line default
#line hidden
        }

        /// <summary>
        /// Builds a delegate of the given type bound to this window's method of the given name.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        internal System.Delegate CreateHandler(System.Type delegateType, string handler)
        {
            return global::System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            // Connection ids match elements in ChangePort.xaml. Named elements are stored in
            // fields, and ids 1, 12, 13, 14 and 15 are the Back, Finish, Close, Next and Cancel
            // buttons, whose clicks are wired here.
            switch (connectionId)
            {
            case 1:
            
            #line 17 "..\..\ChangePort.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Back_Click);
            
            #line default
            #line hidden
            return;
            case 2:
            this.pageHost = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 3:
            this.portTextBox = ((System.Windows.Controls.TextBox)(target));
            
            #line 31 "..\..\ChangePort.xaml"
            // Attached as a routed-event handler, so binding validation errors on the port box
            // reach portTextBox_Error.
            this.portTextBox.AddHandler(System.Windows.Controls.Validation.ErrorEvent, new System.EventHandler<System.Windows.Controls.ValidationErrorEventArgs>(this.portTextBox_Error));
            
            #line default
            #line hidden
            return;
            case 4:
            this.page1 = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 5:
            this.selectPortMessage = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 6:
            this.firewallCheckPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 7:
            this.firewallCheckMessage = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 8:
            this.doItForMeLink = ((AirMediaServer.CommandLink)(target));
            this.doItForMeLink.Click += new System.Windows.RoutedEventHandler(this.FirewallCheckDoItForMe_Click);
            return;
            case 9:
            this.manualFirewallLink = ((AirMediaServer.CommandLink)(target));
            this.manualFirewallLink.Click += new System.Windows.RoutedEventHandler(this.FirewallCheckManual_Click);
            return;
            case 10:
            this.thirdPartyLink = ((AirMediaServer.CommandLink)(target));
            return;
            case 11:
            this.completionPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 12:
            
            #line 57 "..\..\ChangePort.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Finish_Click);
            
            #line default
            #line hidden
            return;
            case 13:
            
            #line 58 "..\..\ChangePort.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Close_Click);
            
            #line default
            #line hidden
            return;
            case 14:
            
            #line 59 "..\..\ChangePort.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Next_Click);
            
            #line default
            #line hidden
            return;
            case 15:
            
            #line 60 "..\..\ChangePort.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Cancel_Click);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}
