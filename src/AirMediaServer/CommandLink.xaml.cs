/*
 * Button subclass that loads its own XAML in the constructor and exposes a boolean IsWarning
 * dependency property plus two FrameworkElement properties, MainInstruction and Description. The
 * element properties keep their values in fields and raise PropertyChanged only when a different
 * element is assigned, so bindings on them refresh. Connect runs while the XAML loads and stores
 * the element with id 1 as rootLink.
 */
using System.Windows;

namespace AirMediaServer
{
    ///<summary>
    ///CommandLink
    ///</summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public class CommandLink : global::System.Windows.Controls.Button, global::System.ComponentModel.INotifyPropertyChanged, global::System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Backing field for MainInstruction; descriptionElement serves Description the same way.
        /// </summary>
        internal global::System.Windows.FrameworkElement mainInstructionElement;

        internal global::System.Windows.FrameworkElement descriptionElement;

        private global::System.ComponentModel.PropertyChangedEventHandler propertyChangedHandler;

        /// <summary>
        /// Element with connection id 1 in CommandLink.xaml, assigned by Connect.
        /// </summary>
        internal global::AirMediaServer.CommandLink rootLink;

        private bool _contentLoaded;

        public CommandLink()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registered as a dependency property so XAML can set, style or bind it; defaults to
        /// false.
        /// </summary>
        public static readonly DependencyProperty IsWarningProperty = DependencyProperty.Register(
            "IsWarning",
            typeof(bool),
            typeof(CommandLink),
            new UIPropertyMetadata(false)
        );

        public bool IsWarning
        {
            get { return (bool)GetValue(IsWarningProperty); }
            set { SetValue(IsWarningProperty, value); }
        }

        public FrameworkElement MainInstruction 
        {
            get
            {
                return this.mainInstructionElement;
            }
            set
            {
                // Reference comparison: assigning the same element again raises nothing.
                if (this.mainInstructionElement != value)
                {
                    this.mainInstructionElement = value;
                    OnPropertyChanged("MainInstruction");
                }
            }
        }

        public FrameworkElement Description
        {
            get
            {
                return this.descriptionElement;
            }
            set
            {
                if (this.descriptionElement != value)
                {
                    this.descriptionElement = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        /// <summary>
        /// Lock-free subscription. Each pass combines or removes the handler on a snapshot, and
        /// retries until CompareExchange confirms no other thread replaced the field in the
        /// meantime.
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
        /// Copies the handler to a local, so the null check and the call see the same delegate.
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
            System.Uri resourceLocater = new System.Uri("/AirMediaServer;component/commandlink.xaml", System.UriKind.Relative);

            #line 1 "..\..\CommandLink.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

#line default
#line hidden
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            // Maps XAML connection ids to fields; only id 1 exists here.
            switch (connectionId)
            {
            case 1:
            this.rootLink = ((AirMediaServer.CommandLink)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}
