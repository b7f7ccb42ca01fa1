// Stand-in for the product's relay server: dotnet run --project stubs/Relay -- <port> <secret>
using System.Net;
using System.Net.Sockets;
using System.Text;
using NorvoRio.Remote.Relay;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: Relay <port> <secret>");
    return 2;
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"relay: listening on 127.0.0.1:{port}");
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
try { await new RelayServer(Encoding.UTF8.GetBytes(args[1])).RunAsync(listener, stop.Token); }
catch (OperationCanceledException) { }
return 0;
