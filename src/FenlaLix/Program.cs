using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FenlaLix.Services;

namespace FenlaLix;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using var proxy = new DnsProxy
        {
            OnDomesticIp = ip => Console.WriteLine($"direct {ip}"),
            OnTunnelIp = ip => Console.WriteLine($"vpn {ip}"),
        };

        // --domestic-upstreams / --public-upstreams IP:PORT[,IP:PORT]
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            // Each comma-separated IP:PORT entry becomes one endpoint. IPEndPoint.Parse throws on
            // a malformed entry, so startup stops before binding. The value of an unknown flag,
            // and a trailing unpaired argument, are ignored.
            IPEndPoint[] endpoints = args[i + 1].Split(',').Select(IPEndPoint.Parse).ToArray();
            if (args[i] == "--domestic-upstreams") proxy.DomesticUpstreams = endpoints;
            else if (args[i] == "--public-upstreams") proxy.PublicUpstreams = endpoints;
        }

        if (!proxy.Start())
        {
            Console.Error.WriteLine("could not bind 127.0.0.1:53 (in use, or not root?)");
            return 1;
        }
        Console.WriteLine("listening on 127.0.0.1:53");

        // Run until Ctrl+C or SIGTERM
        var stop = new TaskCompletionSource();
        // Setting Cancel suppresses the signal's default termination, so Main returns 0 normally
        // and the disposals run.
        Action<PosixSignalContext> onSignal = c => { c.Cancel = true; stop.TrySetResult(); };
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal);
        await stop.Task;
        return 0;
    }
}
