// STAND-IN for the BelriLia backend: starts the stand-in server from the command line.
//   mono StandInServer.exe [port] [appId]
using System;
using System.Threading;

namespace BelriLia.StandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var settings = new StandInSettings();
            if (args.Length > 1) settings.AppId = args[1];
            using (var server = new StandInServer(settings).Start(args.Length > 0 ? int.Parse(args[0]) : 5080))
            {
                Console.WriteLine("[stand-in] BelriLia stand-in backend listening on " + server.Url + " (app " + settings.AppId + ")");
                Console.WriteLine("[stand-in] developer login: " + settings.DevEmail + " / " + settings.DevPassword + "; Ctrl+C stops it");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
        }
    }
}
