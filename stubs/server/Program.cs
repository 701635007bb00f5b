// Stand-in for the QUAVAVAN.Podpis server, which commands the client and is not part of this project.
// It serves, on 127.0.0.1 only, under any PATH:
//   PATH/room/ROOM (WSS)        STOMP over WebSocket: CONNECT, SUBSCRIBE /topic/room/ROOM, SEND /app/room/ROOM
//   POST PATH/command/ROOM      a command's JSON, sent to the room as the web application would
//   PATH/fallback/subscribe|unsubscribe|poll/ROOM, POST PATH/fallback/post/ROOM   long-polling
//   PATH/update/version|bundle, PATH/update/file/NAME   self-update (PODPIS_LATEST: the latest version, unset: 404)
// Every body sent to a room is printed on the output as "ROOM: BODY", one line a message, and each subscription as
// "ROOM subscribed".
// Settings: PODPIS_PORT (8443), PODPIS_CERT and PODPIS_KEY (PEM files for localhost and podpis.test), PODPIS_LATEST.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

var port = int.Parse(Environment.GetEnvironmentVariable("PODPIS_PORT") ?? "8443");
var certificate = X509Certificate2.CreateFromPemFile(Environment.GetEnvironmentVariable("PODPIS_CERT"), Environment.GetEnvironmentVariable("PODPIS_KEY"));
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
// a Ping every 2 s, as servers send to keep connections open: the client's socket library may keep a frame queued
// (SUBSCRIBE right after CONNECT) until it sends something else, and its Pong sends that frame on
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(2), KeepAliveTimeout = TimeSpan.FromSeconds(30) });

var rooms = new ConcurrentDictionary<string, Room>();
Room room(string id) => rooms.GetOrAdd(id, _ => new Room(id));

app.Run(async context =>
{
    var segments = context.Request.Path.Value.Split('/', StringSplitOptions.RemoveEmptyEntries);
    var last = segments.Length > 0 ? segments[^1] : "";
    var kind = segments.Length > 1 ? segments[^2] : "";
    var area = segments.Length > 2 ? segments[^3] : "";
    if (kind == "room" && context.WebSockets.IsWebSocketRequest)
    {
        await room(last).serve(await context.WebSockets.AcceptWebSocketAsync());
    }
    else if (kind == "command" && context.Request.Method == "POST")
    {
        room(last).publish(await new StreamReader(context.Request.Body).ReadToEndAsync());
    }
    else if (area == "fallback")
    {
        switch (kind)
        {
            case "subscribe": room(last).polling = true; Console.WriteLine(last + " subscribed"); break;
            case "unsubscribe": room(last).polling = false; break;
            case "post": room(last).publish(await new StreamReader(context.Request.Body).ReadToEndAsync()); break;
            case "poll": await context.Response.WriteAsync(await room(last).poll()); break;
            default: context.Response.StatusCode = 404; break;
        }
    }
    else if (kind == "update" && last == "version" && Environment.GetEnvironmentVariable("PODPIS_LATEST") is string latest)
    {
        await context.Response.WriteAsJsonAsync(new { value = latest });
    }
    else if (kind == "update" && last == "bundle")
    {
        var file = "QUAVAVAN.Podpis-" + context.Request.Query["version"] + ".msi";
        var prefix = context.Request.Path.Value[..context.Request.Path.Value.LastIndexOf("/bundle")];
        await context.Response.WriteAsJsonAsync(new { value = "https://" + context.Request.Host + prefix + "/file/" + file });
    }
    else if (kind == "file" && area == "update")
    {
        await context.Response.WriteAsync("stand-in installation package " + last);
    }
    else
    {
        context.Response.StatusCode = 404;
    }
});
await app.StartAsync();
Console.WriteLine("QUAVAVAN.Podpis server stand-in listening on https://127.0.0.1:" + port);
await app.WaitForShutdownAsync();

class Room(string id)
{
    private readonly ConcurrentDictionary<WebSocket, string> subscribers = new();
    private readonly BlockingCollection<string> pollQueue = new();
    private int messageId;
    public bool polling;

    public void publish(string body)
    {
        Console.WriteLine(id + ": " + body.ReplaceLineEndings(" "));
        foreach (var (socket, subscription) in subscribers)
        {
            send(socket, "MESSAGE\ndestination:/topic/room/" + id + "\nsubscription:" + subscription + "\nmessage-id:" + Interlocked.Increment(ref messageId) + "\ncontent-type:application/json\n\n" + body);
        }
        if (polling) pollQueue.Add(body);
    }

    public Task<string> poll() => Task.Run(() => pollQueue.TryTake(out var body, 5000) ? body : "");

    public async Task serve(WebSocket socket)
    {
        var buffer = new byte[1 << 20];
        while (socket.State == WebSocketState.Open)
        {
            var length = 0;
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), CancellationToken.None);
                length += result.Count;
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close) break;
            var frame = Encoding.UTF8.GetString(buffer, 0, length).TrimStart('\r', '\n').Split('\0')[0];
            var split = frame.IndexOf("\n\n");
            var head = (split < 0 ? frame : frame[..split]).Split('\n');
            var headers = head.Skip(1).Where(line => line.Contains(':')).GroupBy(line => line[..line.IndexOf(':')]).ToDictionary(g => g.Key, g => g.First()[(g.Key.Length + 1)..]);
            switch (head[0])
            {
                case "CONNECT":
                case "STOMP":
                    send(socket, "CONNECTED\nversion:1.1\nheart-beat:0,0\n\n");
                    break;
                case "SUBSCRIBE" when headers.GetValueOrDefault("destination") == "/topic/room/" + id:
                    subscribers[socket] = headers.GetValueOrDefault("id", "sub-0");
                    Console.WriteLine(id + " subscribed");
                    break;
                case "SEND" when headers.GetValueOrDefault("destination") == "/app/room/" + id:
                    publish(split < 0 ? "" : frame[(split + 2)..]);
                    break;
            }
        }
        subscribers.TryRemove(socket, out _);
    }

    private static void send(WebSocket socket, string frame)
    {
        lock (socket)
        {
            socket.SendAsync(Encoding.UTF8.GetBytes(frame + "\0"), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }
    }
}
