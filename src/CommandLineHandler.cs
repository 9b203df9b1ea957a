using System;
using System.Diagnostics;
using System.Reflection;

namespace AirMediaServer
{
    /// <summary>
    /// Starts the program again once the copy that asked for it has ended.
    /// </summary>
    internal static class CommandLineHandler
    {
        /// <summary>
        /// First argument of a copy that only relaunches the program; the second, if any, holds the
        /// arguments for the new copy.
        /// </summary>
        internal const string RelaunchArgument = "/relaunch";

        /// <summary>
        /// Waits up to 30 seconds in all for the other processes of this program to end, then
        /// starts the program with arguments.
        /// </summary>
        internal static void RelaunchApplication(string arguments)
        {
            Stopwatch waited = Stopwatch.StartNew();
            using (Process current = Process.GetCurrentProcess())
            {
                foreach (Process other in Process.GetProcessesByName(current.ProcessName))
                {
                    using (other)
                    {
                        int remaining = 30000 - (int)waited.ElapsedMilliseconds;
                        if (other.Id != current.Id && remaining > 0)
                        {
                            other.WaitForExit(remaining);
                        }
                    }
                }
            }

            using (Process.Start(Assembly.GetEntryAssembly().Location, arguments))
            {
            }
        }
    }
}
