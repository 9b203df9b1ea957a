using System;
using System.Management;

/// <summary>
/// Asks the Windows Security Center which firewall products are installed.
/// </summary>
internal static class FirewallHelper
{
    /// <summary>
    /// True when the Security Center lists a firewall product; false when it lists none or
    /// cannot be asked.
    /// </summary>
    internal static bool IsThirdPartyFirewallPresent()
    {
        return GetThirdPartyFirewallName().Length > 0;
    }

    /// <summary>
    /// The display name of the first firewall product listed, or empty.
    /// </summary>
    internal static string GetThirdPartyFirewallName()
    {
        try
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT * FROM FirewallProduct"))
            {
                using (ManagementObjectCollection products = searcher.Get())
                {
                    foreach (ManagementBaseObject product in products)
                    {
                        string name = product["displayName"] as string;
                        if (!string.IsNullOrEmpty(name))
                        {
                            return name;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        return string.Empty;
    }
}
