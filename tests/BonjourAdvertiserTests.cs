using System;
using System.Diagnostics;
using System.Threading;
using Bonjour;
using Xunit;

namespace AirMediaServer.Tests
{
    public class BonjourAdvertiserTests
    {
        private static bool IsRegistered(ushort port)
        {
            return DNSSDService.GetRegistrations().Exists(r => r.Name == Environment.MachineName && r.Port == port);
        }

        /// <summary>
        /// Waits at most five seconds for the advertiser's thread.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(5))
            {
                Thread.Sleep(20);
            }
            return condition();
        }

        [Fact]
        public void RegistersThisServerOnItsPortUntilDisposed()
        {
            ushort port = 47123;
            BonjourAdvertiser advertiser = new BonjourAdvertiser(port);
            Assert.True(WaitFor(() => IsRegistered(port)));

            advertiser.Dispose();
            Assert.True(WaitFor(() => !IsRegistered(port)));
        }
    }
}
