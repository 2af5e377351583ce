// Stand-in for the launcher's servers on 127.0.0.1: it serves the files of a folder, config.json
// with its own address filled in ({base} = http://127.0.0.1:port, {host} = 127.0.0.1:port), the
// server list API and the stats API from files, and the web panel's messages and appeals in
// memory. Posts it only accepts are kept in Posts. Each game server of servers.json on 127.0.0.1
// gets a UDP stand-in that answers any query on its port.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvnoRex.StandIn;

public record Post(string Path, string Body);

public sealed class StandInServer : IDisposable
{
    private static readonly string[] KeptPosts =
        { "/api/launcher/ping", "/api/receive_log", "/api/donation/stats", "/api/notifications/deliver" };

    private readonly string _folder;
    private readonly HttpListener _listener = new();
    private readonly List<UdpClient> _gameServers = new();
    private readonly List<JsonObject> _messages = new();
    private readonly Dictionary<string, JsonObject> _appeals = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _stop = new();

    public StandInServer(string folder, int port = 0)
    {
        _folder = Path.GetFullPath(folder);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Host = $"127.0.0.1:{port}";
        _listener.Prefixes.Add($"http://{Host}/");
        _listener.Start();
        StartGameServers();
        _ = Task.Run(ServeAsync);
    }

    public string Host { get; }
    public string BaseUrl => $"http://{Host}";
    public ConcurrentQueue<Post> Posts { get; } = new();
    public event Action<Post>? Posted;

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            string path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
            string body = request.HasEntityBody
                ? await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync()
                : "";
            var (status, content, type) = request.HttpMethod == "POST"
                ? HandlePost(path, body)
                : HandleGet(path, request.QueryString);
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = content.Length;
            await response.OutputStream.WriteAsync(content);
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            Console.Error.WriteLine(ex);
        }
        finally
        {
            response.Close();
        }
    }

    private (int, byte[], string) HandleGet(string path, System.Collections.Specialized.NameValueCollection query)
    {
        if (path == "/config.json")
        {
            string text = File.ReadAllText(Local("config.json")!);
            return Text(200, text.Replace("{base}", BaseUrl).Replace("{host}", Host), "application/json");
        }
        if (path == "/api/events") return FileOr404("events.json", "application/json");
        if (path == "/api/infra/status") return FileOr404("infra_status.json", "application/json");
        if (path == "/api/donation/info") return FileOr404("donation_info.json", "application/json");
        if (path == "/api/launcher/messages")
        {
            lock (_messages)
            {
                string clientId = query["client_id"] ?? "";
                var mine = _messages.Where(m => (string?)m["sender_id"] == clientId || (string?)m["recipient_id"] == clientId);
                return Json(200, new JsonObject { ["messages"] = new JsonArray(mine.Select(m => m.DeepClone()).ToArray()) });
            }
        }
        if (path == "/api/launcher/appeal/status")
        {
            lock (_appeals)
                return _appeals.TryGetValue(query["nickname"] ?? "", out var appeal)
                    ? Json(200, appeal.DeepClone())
                    : Json(404, new JsonObject { ["status"] = "none" });
        }
        if (path.StartsWith("/servers/"))
        {
            string address = path["/servers/".Length..];
            var server = ReadServers().FirstOrDefault(s => $"{s["ip"]}:{s["port"]}" == address);
            return server == null ? Text(404, "{}", "application/json") : Json(200, server.DeepClone());
        }
        if (path.StartsWith("/stats/players/"))
        {
            // /stats/players/{pid}:{nick}/{kind} answers from stats/{pid}/{kind}.txt
            var parts = path["/stats/players/".Length..].Split('/');
            if (parts.Length == 2)
                return FileOr404(Path.Combine("stats", parts[0].Split(':')[0], parts[1] + ".txt"), "text/plain");
        }
        return FileOr404(path.TrimStart('/'), "application/octet-stream");
    }

    private (int, byte[], string) HandlePost(string path, string body)
    {
        if (path == "/api/launcher/messages")
        {
            var posted = JsonNode.Parse(body)!.AsObject();
            lock (_messages)
            {
                var message = new JsonObject
                {
                    ["id"] = _messages.Count + 1,
                    ["sender_id"] = (string?)posted["client_id"] ?? "",
                    ["sender_name"] = (string?)posted["player_nickname"] ?? "",
                    ["recipient_id"] = "admin",
                    ["recipient_name"] = "Administration",
                    ["subject"] = (string?)posted["subject"] ?? "",
                    ["content"] = (string?)posted["content"] ?? "",
                    ["message_type"] = (string?)posted["message_type"] ?? "general",
                    ["sent_at"] = DateTime.UtcNow.ToString("o"),
                    ["read_at"] = null
                };
                _messages.Add(message);
                return Json(201, new JsonObject { ["status"] = "success", ["id"] = message["id"]!.GetValue<int>() });
            }
        }
        if (path.StartsWith("/api/launcher/messages/") && path.EndsWith("/read"))
        {
            string id = path.Split('/')[4];
            lock (_messages)
            {
                var message = _messages.FirstOrDefault(m => m["id"]!.ToString() == id);
                if (message == null) return Json(404, new JsonObject { ["status"] = "error" });
                message["read_at"] = DateTime.UtcNow.ToString("o");
                return Json(200, new JsonObject { ["status"] = "success" });
            }
        }
        if (path == "/api/launcher/appeal")
        {
            var posted = JsonNode.Parse(body)!.AsObject();
            string nickname = (string?)posted["nickname"] ?? "";
            string message = (string?)posted["message"] ?? "";
            if (nickname.Length == 0 || message.Length == 0)
                return Json(400, new JsonObject { ["status"] = "error" });
            var appeal = new JsonObject
            {
                ["nickname"] = nickname,
                ["message"] = message,
                ["status"] = "pending",
                ["submitted_at"] = DateTime.UtcNow.ToString("o")
            };
            lock (_appeals) _appeals[nickname] = appeal;
            return Json(201, appeal.DeepClone());
        }
        if (KeptPosts.Contains(path))
        {
            var post = new Post(path, body);
            Posts.Enqueue(post);
            Posted?.Invoke(post);
            return Json(200, new JsonObject { ["status"] = "success" });
        }
        return Text(404, "", "text/plain");
    }

    private void StartGameServers()
    {
        foreach (var server in ReadServers())
        {
            if ((string?)server["ip"] != "127.0.0.1" || server["port"]?.GetValue<int>() is not int port) continue;
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            _gameServers.Add(udp);
            _ = Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested)
                {
                    try
                    {
                        var query = await udp.ReceiveAsync(_stop.Token);
                        await udp.SendAsync(query.Buffer, query.RemoteEndPoint, _stop.Token);
                    }
                    catch (OperationCanceledException) { return; }
                    catch (SocketException) { }
                }
            });
        }
    }

    private List<JsonObject> ReadServers()
    {
        string file = Local("servers.json")!;
        return File.Exists(file)
            ? JsonNode.Parse(File.ReadAllText(file))!.AsArray().Select(n => n!.AsObject()).ToList()
            : new List<JsonObject>();
    }

    private string? Local(string relative)
    {
        string full = Path.GetFullPath(Path.Combine(_folder, relative));
        return full.StartsWith(_folder + Path.DirectorySeparatorChar) ? full : null;
    }

    private (int, byte[], string) FileOr404(string relative, string type)
    {
        string? file = Local(relative);
        return File.Exists(file) ? (200, File.ReadAllBytes(file), type) : Text(404, "", "text/plain");
    }

    private static (int, byte[], string) Text(int status, string text, string type) => (status, Encoding.UTF8.GetBytes(text), type);

    private static (int, byte[], string) Json(int status, JsonNode node) => Text(status, node.ToJsonString(), "application/json");

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Close();
        foreach (var udp in _gameServers) udp.Dispose();
    }
}
