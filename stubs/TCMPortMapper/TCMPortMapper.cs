// Stand-in for the TCMPortMapper library (port forwarding on the router through UPnP), with only the
// members PortMapper uses. It talks to no router: it plays one on this machine, at the loopback
// address, keeps its mapping table in the process and raises the events at once on the calling
// thread.
using System.Collections.Generic;
using System.Net;

namespace TCMPortMapper
{
    public enum PortMappingStatus
    {
        Unmapped,
        Mapped
    }

    /// <summary>
    /// The only protocol the project maps is both TCP and UDP.
    /// </summary>
    public enum PortMappingTransportProtocol
    {
        Both
    }

    /// <summary>
    /// A mapping the program asks for; unmapped until AddPortMapping maps it.
    /// </summary>
    public class PortMapping
    {
        public PortMapping(ushort localPort, ushort externalPort, PortMappingTransportProtocol protocol)
        {
            LocalPort = localPort;
            ExternalPort = externalPort;
        }

        public ushort LocalPort { get; private set; }

        public ushort ExternalPort { get; private set; }

        public PortMappingStatus MappingStatus { get; internal set; }
    }

    /// <summary>
    /// One entry of the router's mapping table.
    /// </summary>
    public class ExistingUPnPPortMapping
    {
        internal ExistingUPnPPortMapping(IPAddress localAddress, ushort localPort, ushort externalPort)
        {
            LocalAddress = localAddress;
            LocalPort = localPort;
            ExternalPort = externalPort;
        }

        public IPAddress LocalAddress { get; private set; }

        public ushort LocalPort { get; private set; }

        public ushort ExternalPort { get; private set; }
    }

    public class PortMapper
    {
        public delegate void PMDidStartWork(PortMapper sender);
        public delegate void PMDidFinishWork(PortMapper sender);
        public delegate void PMDidReceiveUPNPMappingTable(PortMapper sender, List<ExistingUPnPPortMapping> mappingTable);
        public delegate void PMWillStartSearchForRouter(PortMapper sender);
        public delegate void PMDidFinishSearchForRouter(PortMapper sender);
        public delegate void PMDidChangeMappingStatus(PortMapper sender, PortMapping mapping);
        public delegate void PMExternalIPAddressDidChange(PortMapper sender, IPAddress externalIPAddress);

        public event PMDidStartWork DidStartWork;
        public event PMDidFinishWork DidFinishWork;
        public event PMDidReceiveUPNPMappingTable DidReceiveUPNPMappingTable;
        public event PMWillStartSearchForRouter WillStartSearchForRouter;
        public event PMDidFinishSearchForRouter DidFinishSearchForRouter;
        public event PMDidChangeMappingStatus DidChangeMappingStatus;
        public event PMExternalIPAddressDidChange ExternalIPAddressDidChange;

        private static readonly PortMapper sharedInstance = new PortMapper();

        private readonly List<PortMapping> portMappings = new List<PortMapping>();

        public static PortMapper SharedInstance
        {
            get { return sharedInstance; }
        }

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Kept only; the events always come on the calling thread here.
        /// </summary>
        public bool AllowMultithreadedCallbacks { get; set; }

        public List<PortMapping> PortMappings
        {
            get { return portMappings; }
        }

        public IPAddress LocalIPAddress
        {
            get { return IPAddress.Loopback; }
        }

        public IPAddress ExternalIPAddress
        {
            get { return IPAddress.Loopback; }
        }

        public IPAddress RouterIPAddress
        {
            get { return IPAddress.Loopback; }
        }

        public string RouterManufacturer
        {
            get { return "TCMPortMapper stand-in"; }
        }

        /// <summary>
        /// Searches for the router, which is found at once on this machine. Its external address
        /// is loopback and never changes, so ExternalIPAddressDidChange is not raised.
        /// </summary>
        public void Start()
        {
            IsRunning = true;
            DidStartWork?.Invoke(this);
            WillStartSearchForRouter?.Invoke(this);
            DidFinishSearchForRouter?.Invoke(this);
            DidFinishWork?.Invoke(this);
        }

        /// <summary>
        /// Removes every mapping from the router and stops.
        /// </summary>
        public void Stop()
        {
            IsRunning = false;
            portMappings.Clear();
        }

        /// <summary>
        /// Stop has already finished its work here.
        /// </summary>
        public void StopBlocking()
        {
            Stop();
        }

        public void AddPortMapping(PortMapping mapping)
        {
            portMappings.Add(mapping);
            mapping.MappingStatus = PortMappingStatus.Mapped;
            DidChangeMappingStatus?.Invoke(this, mapping);
        }

        /// <summary>
        /// Reports the router's table: every mapping held, forwarded to this machine.
        /// </summary>
        public void RequestUPnPMappingTable()
        {
            List<ExistingUPnPPortMapping> table = portMappings.ConvertAll(mapping => new ExistingUPnPPortMapping(LocalIPAddress, mapping.LocalPort, mapping.ExternalPort));
            DidReceiveUPNPMappingTable?.Invoke(this, table);
        }
    }
}
