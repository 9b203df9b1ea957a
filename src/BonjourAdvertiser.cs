/*
 * Starts a background thread on construction and passes it the port. A shared running flag lets
 * callers stop it: Stop and Dispose clear the flag and check the thread without waiting. The
 * registration and browse callbacks drop the held service references.
 */
using System;
using System.Linq;
using System.ServiceModel.Web;
using System.Threading;
using Bonjour;

internal sealed partial class BonjourAdvertiser:IDisposable
{
	private Bonjour.DNSSDEventManager browseManager;
	private Bonjour.DNSSDService browseService;
	private Bonjour.DNSSDService registrar;
	private Thread advertiserThread;
	private bool isActive;

	public BonjourAdvertiser(ushort port) {
		// A new object always has a null thread here, so this runs once per instance; the flag is
		// set before Start.
		if (advertiserThread == null) {
			SetRunning(true);
			advertiserThread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(ThreadEntryPoint));
			advertiserThread.Start( port );
		}
	}
	internal bool IsRunning() {
		return isActive;
	}
	internal void SetRunning(bool value) {
		isActive = value;
	}

	void Service_ServiceRegistered(DNSSDService service, RegistrationArgs args) {
		if (this.registrar != null) {
			this.registrar = null;
		}
		
		if (browseService != null) {
			browseService = null; 
		}
	}


	private void Service_ServiceFound(DNSSDService service, BrowseArgs args, uint ifIndex, string serviceName) {
		if (this.registrar != null) {
			this.registrar = null;
		}
		if (browseService != null) {
			browseService = null;
		}
	}

	public void Stop() {
		CleanUp( );
	}

	private void CleanUp() {
		SetRunning( false );
		// A zero timeout makes Join return at once instead of waiting for the thread to finish.
		advertiserThread.Join(0);
	}

	public void Dispose() {
		try {
			// Dispose swallows any exception from CleanUp.
			CleanUp();
		}
		catch {
		}
	}
}
