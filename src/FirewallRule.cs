/*
 * Builds netsh command lines that open or remove an inbound firewall rule, and runs netsh with no
 * window while reading its output to the end. The constructor records the executing assembly's
 * path and the rule settings. Add first calls Delete and ignores any failure from it. Both methods
 * use the older "firewall portopening" syntax when the OS major version is below 6, and the
 * "advfirewall" syntax otherwise. Every value goes through Sanitize before it is placed in the
 * argument string.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;

internal sealed class FirewallRule
{
    private string _name;
    private string _assemblyPath;
    private bool _edgeTraversal;
    private string _protocol;
    private string _localPort;

    public FirewallRule(string name, string protocol = "any", string localPort = null, bool edgeTraversal = false)
    {
        Name = name;
        // CodeBase is a URI string, so UriBuilder is used to take out its path part.
        UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
        SetAssemblyPath(uri.Path);
        SetEdgeTraversal(edgeTraversal);
        SetProtocol(protocol);
        SetLocalPort(localPort);
    }

    public string Name
    {
        get
        {
            return _name;
        }
        set
        {
            _name = value;
        }
    }

    public string GetAssemblyPath()
    {
        return _assemblyPath;
    }

    public void SetAssemblyPath(string assemblyPath)
    {
        _assemblyPath = assemblyPath;
    }

    public bool GetEdgeTraversal()
    {
        return _edgeTraversal;
    }

    public void SetEdgeTraversal(bool edgeTraversal)
    {
        _edgeTraversal = edgeTraversal;
    }

    public string GetProtocol()
    {
        return _protocol;
    }

    public void SetProtocol(string protocol)
    {
        _protocol = protocol;
    }

    public string GetLocalPort()
    {
        return _localPort;
    }

    public void SetLocalPort(string localPort)
    {
        _localPort = localPort;
    }

    public void Add()
    {
        try
        {
            // Removing the matching rule first keeps repeated Add calls from piling up duplicate
            // rules, and an exception from this step is swallowed so the add still runs.
            Delete();
        }
        catch (Exception)
        {
        }

        string arguments;
        if (Environment.OSVersion.Version.Major < 6)
        {
            // On this path GetProtocol must not be null, because ToUpper is called on it. For
            // example, protocol "tcp" and port "80" give "protocol = TCP port = 80".
            arguments = string.Format("firewall add portopening protocol = {0} port = {1} name = \"{2}\"",
                                      Sanitize(GetProtocol().ToUpper(), false), Sanitize(GetLocalPort(), false), Sanitize(Name, true));
        }
        else
        {
            arguments = string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow enable=yes", Sanitize(Name, true));
            // Protocol and local port are appended only when they are not blank, so the default
            // null localPort produces a rule with no localport clause.
            if (!string.IsNullOrWhiteSpace(GetProtocol()))
            {
                arguments = arguments + " protocol=" + Sanitize(GetProtocol(), false);
            }
            if (GetEdgeTraversal())
            {
                arguments += " edge=yes";
            }
            if (!string.IsNullOrWhiteSpace(GetLocalPort()))
            {
                arguments = arguments + " localport=" + Sanitize(GetLocalPort(), false);
            }
        }
        RunNetsh(arguments);
    }

    public void Delete()
    {
        string arguments;
        if (Environment.OSVersion.Version.Major < 6)
        {
            arguments = string.Format("firewall delete portopening protocol = {0} port = {1}",
                                      Sanitize(GetProtocol().ToUpper(), false), Sanitize(GetLocalPort(), false));
        }
        else
        {
            arguments = string.Format("advfirewall firewall delete rule name=\"{0}\"", Sanitize(Name, true));
        }
        RunNetsh(arguments);
    }

    private static string Sanitize(string value, bool keepSpaces)
    {
        if (value == null)
        {
            return null;
        }

        StringBuilder builder = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            // Double quotes are always dropped so a value cannot end the quoted name early.
            // Whitespace is also dropped unless keepSpaces is set, which only the rule name uses,
            // so "my app" with keepSpaces false becomes "myapp".
            if (c != '"' && (keepSpaces || !char.IsWhiteSpace(c)))
            {
                builder.Append(c);
            }
        }
        return builder.ToString();
    }

    private void RunNetsh(string arguments)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo("netsh", arguments);
        startInfo.RedirectStandardOutput = true;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;

        using (Process process = new Process())
        {
            process.StartInfo = startInfo;
            process.Start();
            process.StandardOutput.ReadToEnd();
        }
    }
}
