// Stand-in for the product's external VPN driver service: serves the driver's JSON-RPC on a Unix domain socket.
using VpnDriver;

var socketPath = args.FirstOrDefault() ?? "/tmp/vpn-driver.sock";
using var server = new VpnDriverServer(socketPath);
Console.WriteLine($"VPN driver stand-in listening on {socketPath}");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Set();
};
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
