/*
 * Forwards one local server port on the router through the shared TCMPortMapper instance and
 * reports progress to the UI through three optional callbacks. EnablePortMapping subscribes to the
 * mapper's events, starts it if it is not running and requests a mapping of the same port for both
 * transports. The event handlers then record the external address and port and publish status
 * text. DisablePortMapping unsubscribes, stops the mapper and resets the stored address and ports.
 * All state lives in one lazily created instance, and the local port stored by EnablePortMapping
 * is what every handler matches incoming mappings against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using Microsoft.Win32;
using System.ServiceProcess;
using AirMediaServer;
using TCMPortMapper;

sealed class PortMapper : IDisposable
{
    /// <summary>
    /// Created on the first GetInstance call; the private constructor leaves GetInstance as the
    /// only way to obtain an instance.
    /// </summary>
    private static PortMapper singleton;

    private string statusMessage;
    private string externalIpAddress;
    private int externalPort;
    private int localPort;
    private bool isWorking;
    /// <summary>
    /// Each callback holds a single delegate that its setter replaces rather than combines; a null
    /// callback means nobody is notified.
    /// </summary>
    private StatusChangedHandler statusChanged;
    private WorkStartedHandler workStarted;
    private WorkFinishedHandler workFinished;

    // Declare event handlers so we can signal the UI when we detect the
    // external ip address or when we start using upnp to forward a port.
    public delegate void StatusChangedHandler(string text);
    public delegate void WorkStartedHandler();
    public delegate void WorkFinishedHandler();

    /// <summary>
    /// An empty address and zero ports mean no mapping is known; DisablePortMapping restores
    /// exactly these values.
    /// </summary>
    private PortMapper()
    {
        SetExternalIpAddress("");
        SetExternalPort(0);
        SetLocalPort(0);
    }

    /// <summary>
    /// An explicit static constructor, even an empty one, keeps the type from being marked
    /// beforefieldinit.
    /// </summary>
    static PortMapper()
    {
    }

    internal static PortMapper GetInstance()
    {
        if (singleton == null)
        {
            singleton = new PortMapper();
        }

        return singleton;
    }

    internal string GetStatusMessage()
    {
        return statusMessage;
    }

    internal void SetStatusMessage(string value)
    {
        statusMessage = value;
    }

    internal string GetExternalIpAddress()
    {
        return externalIpAddress;
    }

    internal void SetExternalIpAddress(string value)
    {
        externalIpAddress = value;
    }

    internal int GetExternalPort()
    {
        return externalPort;
    }

    internal void SetExternalPort(int value)
    {
        externalPort = value;
    }

    internal int GetLocalPort()
    {
        return localPort;
    }

    internal void SetLocalPort(int value)
    {
        localPort = value;
    }

    internal bool IsWorking()
    {
        return isWorking;
    }

    internal void SetWorking(bool value)
    {
        isWorking = value;
    }

    internal StatusChangedHandler GetStatusChangedHandler()
    {
        return statusChanged;
    }

    internal void SetStatusChangedHandler(StatusChangedHandler value)
    {
        statusChanged = value;
    }

    internal WorkStartedHandler GetWorkStartedHandler()
    {
        return workStarted;
    }

    internal void SetWorkStartedHandler(WorkStartedHandler value)
    {
        workStarted = value;
    }

    internal WorkFinishedHandler GetWorkFinishedHandler()
    {
        return workFinished;
    }

    internal void SetWorkFinishedHandler(WorkFinishedHandler value)
    {
        workFinished = value;
    }

    internal void EnablePortMapping(ushort port)
    {
        // The port is stored before anything else because the mapping-table and status handlers
        // compare incoming mappings against it.
        SetLocalPort(port);
        TCMPortMapper.PortMapper upnpMapper = TCMPortMapper.PortMapper.SharedInstance;

        // Handlers are attached only when the shared mapper is not running, so calling this again
        // while it runs adds no duplicate subscriptions.
        if (!upnpMapper.IsRunning)
        {
            upnpMapper.AllowMultithreadedCallbacks = true;
            upnpMapper.DidStartWork += new TCMPortMapper.PortMapper.PMDidStartWork(upnpMapper_DidStartWork);
            upnpMapper.DidFinishWork += new TCMPortMapper.PortMapper.PMDidFinishWork(upnpMapper_DidFinishWork);
            upnpMapper.DidReceiveUPNPMappingTable += new TCMPortMapper.PortMapper.PMDidReceiveUPNPMappingTable(upnpMapper_DidReceiveUPNPMappingTable);
            upnpMapper.WillStartSearchForRouter += new TCMPortMapper.PortMapper.PMWillStartSearchForRouter(upnpMapper_WillStartSearchForRouter);
            upnpMapper.DidFinishSearchForRouter += new TCMPortMapper.PortMapper.PMDidFinishSearchForRouter(upnpMapper_DidFinishSearchForRouter);
            upnpMapper.DidChangeMappingStatus += new TCMPortMapper.PortMapper.PMDidChangeMappingStatus(upnpMapper_DidChangeMappingStatus);
            upnpMapper.ExternalIPAddressDidChange += new TCMPortMapper.PortMapper.PMExternalIPAddressDidChange(upnpMapper_ExternalIPAddressDidChange);

            // The working flag is cleared and WorkFinished fired before Start, so the UI begins
            // from an idle state before the mapper's own start and finish events arrive.
            SetWorking(false);
            if (GetWorkFinishedHandler() != null)
            {
                GetWorkFinishedHandler().Invoke();
            }
            upnpMapper.Start();
        }

        SetStatusMessage("Attempting to enable port mapping.");
        if (GetStatusChangedHandler() != null)
        {
            GetStatusChangedHandler().Invoke(GetStatusMessage());
        }

        // This is all we need to do to map the port. The PortMapper will then do 
        // everything else for us, like renewing the mapping.
        if (upnpMapper.PortMappings.Count == 0)
        {
            // Both sides use the same number and both TCP and UDP, so port 8080 asks the router to
            // forward external 8080 to local 8080. Because of the count check, a call with a
            // different port while a mapping already exists adds nothing.
            upnpMapper.AddPortMapping(new PortMapping(port, port, PortMappingTransportProtocol.Both));
        }
    }

    internal void DisablePortMapping()
    {
        // Status is published before and after stopping, so the UI sees the attempt even if Stop
        // or StopBlocking throws.
        SetStatusMessage("Attempting to disable port mapping.");
        if (GetStatusChangedHandler() != null)
        {
            GetStatusChangedHandler().Invoke(GetStatusMessage());
        }

        TCMPortMapper.PortMapper upnpMapper = TCMPortMapper.PortMapper.SharedInstance;
        if (upnpMapper.IsRunning)
        {
            // Removing with new delegate instances works because delegate equality compares the
            // target object and method, and both are this instance's handlers.
            upnpMapper.DidStartWork -= new TCMPortMapper.PortMapper.PMDidStartWork(upnpMapper_DidStartWork);
            upnpMapper.DidFinishWork -= new TCMPortMapper.PortMapper.PMDidFinishWork(upnpMapper_DidFinishWork);
            upnpMapper.DidReceiveUPNPMappingTable -= new TCMPortMapper.PortMapper.PMDidReceiveUPNPMappingTable(upnpMapper_DidReceiveUPNPMappingTable);
            upnpMapper.WillStartSearchForRouter -= new TCMPortMapper.PortMapper.PMWillStartSearchForRouter(upnpMapper_WillStartSearchForRouter);
            upnpMapper.DidFinishSearchForRouter -= new TCMPortMapper.PortMapper.PMDidFinishSearchForRouter(upnpMapper_DidFinishSearchForRouter);
            upnpMapper.DidChangeMappingStatus -= new TCMPortMapper.PortMapper.PMDidChangeMappingStatus(upnpMapper_DidChangeMappingStatus);
            upnpMapper.ExternalIPAddressDidChange -= new TCMPortMapper.PortMapper.PMExternalIPAddressDidChange(upnpMapper_ExternalIPAddressDidChange);
            upnpMapper.Stop();
            upnpMapper.StopBlocking();
        }

        SetStatusMessage("Port mapping disabled.");
        if (GetStatusChangedHandler() != null)
        {
            GetStatusChangedHandler().Invoke(GetStatusMessage());
        }

        SetWorking(false);
        if (GetWorkFinishedHandler() != null)
        {
            GetWorkFinishedHandler().Invoke();
        }
        // These resets come last, after WorkFinished has fired; afterwards GetLocalPort is 0, so
        // any late mapping events no longer match the old port.
        SetExternalIpAddress("");
        SetExternalPort(0);
        SetLocalPort(0);
    }

    void upnpMapper_DidStartWork(TCMPortMapper.PortMapper sender)
    {
        App.GetAppTracer().TraceEvent(TraceEventType.Verbose, 0, "PortMapper_DidStartWork");
        // The flag is set before the callback runs so that a handler reading IsWorking already
        // sees true.
        SetWorking(true);
        if (GetWorkStartedHandler() != null)
        {
            GetWorkStartedHandler().Invoke();
        }
    }

    void upnpMapper_DidFinishWork(TCMPortMapper.PortMapper sender)
    {
        App.GetAppTracer().TraceEvent(TraceEventType.Verbose, 0, "PortMapper_DidFinishWork");
        SetWorking(false);
        if (GetWorkFinishedHandler() != null)
        {
            GetWorkFinishedHandler().Invoke();
        }
    }

    void upnpMapper_DidReceiveUPNPMappingTable(TCMPortMapper.PortMapper sender, List<ExistingUPnPPortMapping> mappingTable)
    {
        App.GetAppTracer().TraceEvent(TraceEventType.Verbose, 0, "PortMapper_DidReceiveUPNPMappingTable");
        bool found = false;
        // The stored port came from the ushort passed to EnablePortMapping, so this cast keeps it
        // within 0 to 65535.
        ushort port = (ushort)GetLocalPort();
        foreach (ExistingUPnPPortMapping mapping in mappingTable)
        {
            // An entry counts only if both the port and this machine's local address match, so
            // another host's mapping of the same port is not taken as ours; object.Equals returns
            // true when both addresses are null. The first matching entry wins.
            if (mapping.LocalPort == port && object.Equals(mapping.LocalAddress, sender.LocalIPAddress))
            {
                SetExternalIpAddress(sender.ExternalIPAddress.ToString());
                SetExternalPort(mapping.ExternalPort);
                found = true;
                SetStatusMessage("Port forwarding successfully enabled.\nUse these settings in Air Media Center:\nIP Address: " + sender.ExternalIPAddress + "\nPort: " + mapping.ExternalPort);
                if (GetStatusChangedHandler() != null)
                {
                    GetStatusChangedHandler().Invoke(GetStatusMessage());
                }
                break;
            }
        }

        // When the router shows no mapping of ours and the mapper holds none, for example after a
        // disable and re-enable, the mapping is requested again.
        if (!found && sender.PortMappings.Count == 0)
        {
            sender.AddPortMapping(new PortMapping(port, port, PortMappingTransportProtocol.Both));
        }
    }

    void upnpMapper_WillStartSearchForRouter(TCMPortMapper.PortMapper sender)
    {
        App.GetAppTracer().TraceEvent(TraceEventType.Verbose, 0, "PortMapper_WillStartSearchForRouter");
        SetStatusMessage("Searching for router...");
        if (GetStatusChangedHandler() != null)
        {
            GetStatusChangedHandler().Invoke(GetStatusMessage());
        }
    }

    void upnpMapper_DidFinishSearchForRouter(TCMPortMapper.PortMapper sender)
    {
        App.GetAppTracer().TraceEvent(TraceEventType.Verbose, 0, "PortMapper_DidFinishSearchForRouter");
        // Example status text: Found router followed by the manufacturer reported by the router
        // and its IP address.
        SetStatusMessage(string.Format("Found router {0} at {1}", sender.RouterManufacturer, sender.RouterIPAddress));
        if (GetStatusChangedHandler() != null)
        {
            GetStatusChangedHandler().Invoke(GetStatusMessage());
        }
    }

    void upnpMapper_DidChangeMappingStatus(TCMPortMapper.PortMapper sender, PortMapping mapping)
    {
        App.GetAppTracer().TraceEvent(TraceEventType.Verbose, 0, "PortMapper_DidChangeMappingStatus");
        ushort port = (ushort)GetLocalPort();
        // Only the mapping for the stored local port matters, and of its statuses only Mapped
        // updates anything; other statuses leave the external address and port at their previous
        // values.
        if (mapping.LocalPort == port)
        {
            switch (mapping.MappingStatus)
            {
                case PortMappingStatus.Mapped:
                    SetExternalIpAddress(sender.ExternalIPAddress.ToString());
                    SetExternalPort(mapping.ExternalPort);
                    SetStatusMessage("Port forwarding successfully enabled.\nUse the following settings in Air Media Center:\nIP Address: " + sender.ExternalIPAddress + "\nPort: " + mapping.ExternalPort);
                    if (GetStatusChangedHandler() != null)
                    {
                        GetStatusChangedHandler().Invoke(GetStatusMessage());
                    }
                    break;
                default:
                    break;
            }
        }
    }

    void upnpMapper_ExternalIPAddressDidChange(TCMPortMapper.PortMapper sender, IPAddress externalIPAddress)
    {
        App.GetAppTracer().TraceEvent(TraceEventType.Verbose, 0, "PortMapper_ExternalIPAddressDidChange");
        // The new address is announced first; RequestUPnPMappingTable then asks the router for its
        // table, whose arrival runs the mapping-table handler above, and only after that request
        // is the address stored here.
        SetStatusMessage(string.Format("Detected external IP address: {0}", externalIPAddress));
        if (GetStatusChangedHandler() != null)
        {
            GetStatusChangedHandler().Invoke(GetStatusMessage());
        }

        sender.RequestUPnPMappingTable();
        SetExternalIpAddress(externalIPAddress.ToString());
    }

    public void Dispose()
    {
        // Any exception from disabling is swallowed. The singleton field is not cleared, so
        // GetInstance keeps returning this object and EnablePortMapping can be called on it again.
        try
        {
            DisablePortMapping();
        }
        catch
        {
        }
    }
}
