// Stand-in for the app's web services, which can't be had here: the command that runs the server.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8765;
            string dataFile = null;
            string caFile = Environment.GetEnvironmentVariable("SSL_CERT_FILE");
            bool usable = true;
            for (int i = 0; i < args.Length && usable; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--port") usable = int.TryParse(value, out port);
                else if (args[i] == "--data") dataFile = value;
                else if (args[i] == "--ca") caFile = value;
                else usable = false;
            }
            if (!usable || string.IsNullOrEmpty(dataFile) || string.IsNullOrEmpty(caFile))
            {
                Console.Error.WriteLine("usage: Server --data FILE [--port N] [--ca FILE]   (--ca defaults to $SSL_CERT_FILE, --port to 8765)");
                return 2;
            }

            using (ManualResetEventSlim stop = new ManualResetEventSlim())
            using (PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
            using (PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); }))
            {
                WebServer server;
                try
                {
                    server = WebServer.Start(port, dataFile, caFile);
                }
                catch (Exception error)
                {
                    Console.Error.WriteLine("Server could not start: " + error.Message);
                    return 1;
                }
                using (server)
                {
                    Console.WriteLine("Server listening on 127.0.0.1:" + server.Port);
                    stop.Wait();
                }
            }
            return 0;
        }
    }
}
