using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    /// <summary>
    /// Implemented by the application that is to run as a single instance.
    /// </summary>
    public interface ISingleInstanceApp
    {
        /// <summary>
        /// Receives the command line of a later copy of the program, on the application's thread.
        /// </summary>
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    /// <summary>
    /// Keeps one copy of the program per user: a named mutex marks the first copy, which listens
    /// on a named pipe for the command lines of later copies.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex instanceMutex;

        /// <summary>
        /// True for the first copy, which then starts listening. A later copy sends its command
        /// line to the first one and gets false.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string instanceName = uniqueName + Environment.UserName;
            string pipeName = instanceName + "-args";
            bool firstInstance;
            instanceMutex = new Mutex(true, instanceName, out firstInstance);
            if (firstInstance)
            {
                Thread listener = new Thread(Listen) { IsBackground = true };
                listener.Start(pipeName);
                return true;
            }

            instanceMutex.Close();
            instanceMutex = null;
            SendArguments(pipeName, Environment.GetCommandLineArgs());
            return false;
        }

        /// <summary>
        /// Releases the mutex, so a new copy can become the first one.
        /// </summary>
        public static void Cleanup()
        {
            if (instanceMutex != null)
            {
                instanceMutex.ReleaseMutex();
                instanceMutex.Close();
                instanceMutex = null;
            }
        }

        /// <summary>
        /// One connection per later copy: the argument count, then each argument.
        /// </summary>
        private static void Listen(object pipeName)
        {
            while (true)
            {
                try
                {
                    using (NamedPipeServerStream server = new NamedPipeServerStream((string)pipeName, PipeDirection.In))
                    {
                        server.WaitForConnection();
                        BinaryReader reader = new BinaryReader(server);
                        List<string> args = new List<string>();
                        for (int count = reader.ReadInt32(); count > 0; count--)
                        {
                            args.Add(reader.ReadString());
                        }

                        // Before the application exists there is no one to tell.
                        Application app = Application.Current;
                        if (app != null)
                        {
                            app.Dispatcher.BeginInvoke(new Action(delegate { ((TApplication)app).SignalExternalCommandLineArgs(args); }));
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static void SendArguments(string pipeName, string[] args)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    client.Connect(3000);
                    BinaryWriter writer = new BinaryWriter(client);
                    writer.Write(args.Length);
                    foreach (string arg in args)
                    {
                        writer.Write(arg);
                    }
                    writer.Flush();
                }
            }
            catch (TimeoutException)
            {
            }
            catch (IOException)
            {
            }
        }
    }
}
