// Stand-in for the 770 USB FF interface served as an HSE host and for the H1 devices behind it;
// it is not the real thing. This file: the console entry point.
//   mono stubs/HseServer/bin/Debug/net48/HseServer.exe [pdTag] [--seconds N]
using System;
using System.Globalization;
using System.Threading;

namespace Velledex.FoundationFieldbus.Stubs
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            string pdTag = null;
            double seconds = -1;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--seconds" && i + 1 < args.Length) seconds = double.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (pdTag == null) pdTag = args[i];
                else
                {
                    Console.Error.WriteLine("usage: HseServer.exe [pdTag] [--seconds N]");
                    return 2;
                }
            }

            using (var server = pdTag == null ? new HseServer() : new HseServer(pdTag))
            using (var done = new ManualResetEvent(false))
            {
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; done.Set(); };
                server.Start();
                Console.WriteLine("HseServer: stand-in for the 770/HSE host and its H1 devices (not the real thing), PD tag '{0}': " +
                    "SM on UDP 127.0.0.1:1091, FDA sessions on TCP 127.0.0.1:1090, annunciations to UDP 127.0.0.1:1089.",
                    pdTag ?? System.Net.Dns.GetHostName());
                if (seconds >= 0) done.WaitOne(TimeSpan.FromSeconds(seconds));
                else done.WaitOne();
                server.Stop();
            }
            return 0;
        }
    }
}
