// Stand-in for the launcher's servers: `dotnet run --project stubs/Server -- <folder> [port]`.
using EvnoRex.StandIn;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: <folder> [port]");
    return 2;
}

using var server = new StandInServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
server.Posted += post => Console.WriteLine($"POST {post.Path} {post.Body}");
Console.WriteLine($"Stand-in server on {server.BaseUrl}; config at {server.BaseUrl}/config.json");
Console.WriteLine("Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
