using System;
using System.Threading;
using Bonjour;

internal sealed partial class BonjourAdvertiser
{
	/// <summary>
	/// The service type this server is announced under, and the type it browses for.
	/// </summary>
	private const string ServiceType = "_ams._tcp";

	/// <summary>
	/// Registers this machine's name with the given port and browses the same type, then waits
	/// until the running flag is cleared and withdraws both. The handlers clear the fields when
	/// their events arrive, so the operations to withdraw are also kept in locals.
	/// </summary>
	private void ThreadEntryPoint(object port) {
		browseManager = new DNSSDEventManager();
		browseManager.ServiceRegistered += new ServiceRegisteredEventHandler(Service_ServiceRegistered);
		browseManager.ServiceFound += new ServiceFoundEventHandler(Service_ServiceFound);

		DNSSDService service = new DNSSDService();
		DNSSDService registration = service.Register(0, 0, Environment.MachineName, ServiceType, null, null, (ushort)port, null, browseManager);
		registrar = registration;
		DNSSDService browse = service.Browse(0, 0, ServiceType, null, browseManager);
		browseService = browse;

		while (IsRunning()) {
			Thread.Sleep(100);
		}

		registration.Stop();
		browse.Stop();
	}
}
