// Stand-in for the product's Controller and its Gateways, written from what the client's callers
// need; it is not a real product component. This file: the command line start.
using System.Runtime.InteropServices;

namespace Collective;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length is < 1 or > 2 || (args.Length == 2 && !int.TryParse(args[1], out _)))
        {
            Console.Error.WriteLine("usage: dotnet run --project stubs/Collective -- <config.json> [port]");
            return 2;
        }

        var config = CollectiveConfig.Load(args[0]);
        var stopped = new TaskCompletionSource();
        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            stopped.TrySetResult();
        }

        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);

        await using var server = await CollectiveServer.StartAsync(config, args.Length == 2 ? int.Parse(args[1]) : 0);
        Console.WriteLine($"Collective (Controller stand-in) listening on {server.ControllerUrl}");
        Console.WriteLine($"CA fingerprint (SHA-256): {server.CaFingerprint}");
        foreach (var gateway in server.ListGateways())
        {
            Console.WriteLine($"Gateway {gateway.SiteName}/{gateway.Name}: {gateway.Host} (TLS, client certificate from the CA)");
        }

        Console.WriteLine($"Uploaded logs: {server.LogsFolder} (removed on exit)");
        Console.WriteLine($"READY controllerUrl={server.ControllerUrl} caFingerprint={server.CaFingerprint}");
        Console.WriteLine("Press Ctrl+C to stop.");
        await stopped.Task;
        Console.WriteLine("Stopping.");
        return 0;
    }
}
