using System;
using System.IO;
using Xunit;

namespace AirMediaServer.Tests
{
    /// <summary>
    /// Runs FirewallRule against the netsh stand-in (stubs/netsh, copied to the output), which writes
    /// each command line to NETSH_LOG, quoting an argument that holds a space. Under Mono on Linux
    /// Environment.OSVersion is the kernel's (major 6 or more), so the "Vista and later"
    /// (advfirewall) branch is the one taken.
    /// </summary>
    public class FirewallRuleTests
    {
        private static string[] RunNetsh(Action action)
        {
            string stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs");
            string log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("NETSH_LOG", log);
            action();
            string[] lines = File.ReadAllLines(log);
            File.Delete(log);
            return lines;
        }

        [Fact]
        public void AddDeletesByNameThenAddsWithQuotesAndSpacesStripped()
        {
            string[] lines = RunNetsh(new FirewallRule("Air \"Media\" Server", "t cp\"", " 80 80", true).Add);

            Assert.Equal(new[] {
                "advfirewall firewall delete rule \"name=Air Media Server\"",
                "advfirewall firewall add rule \"name=Air Media Server\" dir=in action=allow enable=yes protocol=tcp edge=yes localport=8080"
            }, lines);
        }

        [Fact]
        public void AddLeavesOutBlankProtocolAndPortAndEdge()
        {
            string[] lines = RunNetsh(new FirewallRule("Rule", " ", null).Add);

            Assert.Equal("advfirewall firewall add rule name=Rule dir=in action=allow enable=yes", lines[1]);
        }
    }
}
