using System;
using Mono.Unix;
using Mono.Unix.Native;
using RENRITIA.Library.Services.ServiceModel;

namespace DispatchManager
{
    /// <summary>
    /// Runs the dispatch manager as its config says until Ctrl-C or SIGTERM.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // the files the config names sit beside the program
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var host = new ScriptingManagerHost();
            host.Start();
            Console.WriteLine("DispatchManager running on {0}, Ctrl-C stops it", host.BaseAddress);
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
            host.Stop();
        }
    }
}
