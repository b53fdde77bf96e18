// The shortest peer: dotnet run --project example -- SESSION MAX COMMAND... (after ./mono32)
using var peer = new Peer(Environment.GetEnvironmentVariable("PTIC_HLLAPI_DEBUG"));
Console.WriteLine(peer.Hello());
Console.WriteLine($"PSLconnect {args[0]}: {peer.Connect(args[0])}");
foreach (var cmd in args.Skip(2))
{
    var (response, status) = peer.Command(cmd, int.Parse(args[1]));
    Console.WriteLine($"PSLcommand {cmd}: '{response}' {status}");
}
Console.WriteLine($"PSLdisconnect: {peer.Disconnect()}");
Console.Error.Write(peer.Stop());
