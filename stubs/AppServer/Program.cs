// Stand-in application server, not the real one: AppServerStub.exe [port] hosts it until stopped.
using System;
using System.ServiceModel;
using System.Threading;

namespace AppServerStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8523;
            ServiceHost host = AppServerStub.Start(port);
            Console.WriteLine("Stand-in application server on net.tcp://localhost:" + port + "/ (Ctrl+C stops it)");
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            host.Close();
        }
    }
}
