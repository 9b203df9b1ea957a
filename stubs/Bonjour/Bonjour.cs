// Stand-in for the Bonjour service's COM interop (namespace Bonjour), with only the members
// BonjourAdvertiser uses. It sends nothing over the network: registrations and browses are kept in
// this process, and the events are raised at once on the calling thread.
using System.Collections.Generic;

namespace Bonjour
{
    public delegate void ServiceRegisteredEventHandler(DNSSDService service, RegistrationArgs args);

    public delegate void ServiceFoundEventHandler(DNSSDService browser, BrowseArgs args, uint ifIndex, string serviceName);

    /// <summary>
    /// Receives the events of the operations it is passed to.
    /// </summary>
    public class DNSSDEventManager
    {
        public event ServiceRegisteredEventHandler ServiceRegistered;

        public event ServiceFoundEventHandler ServiceFound;

        internal void RaiseServiceRegistered(DNSSDService service, RegistrationArgs args)
        {
            ServiceRegistered?.Invoke(service, args);
        }

        internal void RaiseServiceFound(DNSSDService browser, uint ifIndex, string serviceName)
        {
            ServiceFound?.Invoke(browser, new BrowseArgs(), ifIndex, serviceName);
        }
    }

    /// <summary>
    /// What was registered: the service's name, type and port.
    /// </summary>
    public class RegistrationArgs
    {
        internal RegistrationArgs(string name, string regType, ushort port)
        {
            Name = name;
            RegType = regType;
            Port = port;
        }

        public string Name { get; private set; }

        public string RegType { get; private set; }

        public ushort Port { get; private set; }
    }

    /// <summary>
    /// Passed with a found service; the callers read nothing from it.
    /// </summary>
    public class BrowseArgs
    {
        internal BrowseArgs()
        {
        }
    }

    /// <summary>
    /// A new instance starts operations; Register and Browse return the running operation, which
    /// Stop ends.
    /// </summary>
    public class DNSSDService
    {
        private static readonly List<DNSSDService> registrations = new List<DNSSDService>();
        private static readonly List<DNSSDService> browsers = new List<DNSSDService>();

        private string regType;
        private uint ifIndex;
        private RegistrationArgs registration;
        private DNSSDEventManager eventManager;

        /// <summary>
        /// Raises ServiceRegistered on eventManager, and ServiceFound to every browser of the same
        /// type. The domain, host and TXT record are ignored.
        /// </summary>
        public DNSSDService Register(uint flags, uint ifIndex, string serviceName, string regType, string domain, string host, ushort port, object txtRecord, DNSSDEventManager eventManager)
        {
            DNSSDService service = new DNSSDService();
            service.regType = regType;
            service.ifIndex = ifIndex;
            service.registration = new RegistrationArgs(serviceName, regType, port);
            service.eventManager = eventManager;

            List<DNSSDService> listeners;
            lock (registrations)
            {
                registrations.Add(service);
                listeners = browsers.FindAll(browser => browser.regType == regType);
            }

            eventManager.RaiseServiceRegistered(service, service.registration);
            foreach (DNSSDService browser in listeners)
            {
                browser.eventManager.RaiseServiceFound(browser, ifIndex, serviceName);
            }
            return service;
        }

        /// <summary>
        /// Raises ServiceFound on eventManager for every registration of this type, now and until
        /// the browse is stopped. The domain is ignored.
        /// </summary>
        public DNSSDService Browse(uint flags, uint ifIndex, string regType, string domain, DNSSDEventManager eventManager)
        {
            DNSSDService browser = new DNSSDService();
            browser.regType = regType;
            browser.eventManager = eventManager;

            List<DNSSDService> found;
            lock (registrations)
            {
                browsers.Add(browser);
                found = registrations.FindAll(service => service.regType == regType);
            }

            foreach (DNSSDService service in found)
            {
                eventManager.RaiseServiceFound(browser, service.ifIndex, service.registration.Name);
            }
            return browser;
        }

        /// <summary>
        /// Forgets this registration or browse.
        /// </summary>
        public void Stop()
        {
            lock (registrations)
            {
                registrations.Remove(this);
                browsers.Remove(this);
            }
        }

        /// <summary>
        /// The registrations currently held, so a test can see what was announced.
        /// </summary>
        public static List<RegistrationArgs> GetRegistrations()
        {
            lock (registrations)
            {
                return registrations.ConvertAll(service => service.registration);
            }
        }
    }
}
