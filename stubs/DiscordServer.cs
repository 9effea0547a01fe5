// Stand-in for Discord's own servers (REST API and gateway), for running and testing the bot here.
// It holds one direct-message chat between one user and the bot: each line read from standard input
// is a message from the user, and each message the bot sends is printed on standard output.
#:sdk Microsoft.NET.Sdk.Web
#:property PublishAot=false
using System.Net.WebSockets;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
var bot = new { id = "2", username = "Bot", discriminator = "0001", bot = true };
var user = new { id = "1", username = "User", discriminator = "0002" };
long sequence = 0, lastId = 100;
WebSocket? gateway = null;
var sending = new SemaphoreSlim(1);

async Task Send(WebSocket socket, object payload)
{
    await sending.WaitAsync();
    try
    {
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(payload), WebSocketMessageType.Text, true, default);
    }
    finally
    {
        sending.Release();
    }
}

object Dispatch(string type, object data) => new { op = 0, t = type, s = Interlocked.Increment(ref sequence), d = data };
string NewId() => Interlocked.Increment(ref lastId).ToString();

app.MapGet("/api/gateway/bot", (HttpRequest request) => new
{
    url = $"ws://{request.Host}/gateway",
    shards = 1,
    session_start_limit = new { total = 1000, remaining = 1000, reset_after = 0, max_concurrency = 1 }
});

// Unlike Discord, which requires a bot token and rejects unknown channels, this accepts any
// request and any channel id, and reads only the content field.
app.MapPost("/api/channels/{id}/messages", async (string id, HttpRequest request) =>
{
    var content = (await JsonDocument.ParseAsync(request.Body)).RootElement.GetProperty("content").GetString();
    Console.WriteLine(content);
    return new { id = NewId(), channel_id = id, author = bot, content, timestamp = DateTime.UtcNow, type = 0 };
});

app.Map("/gateway", async (HttpContext context) =>
{
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await Send(socket, new { op = 10, d = new { heartbeat_interval = 41250 } });
    var buffer = new byte[1 << 16];
    while (true)
    {
        int length = 0;
        ValueWebSocketReceiveResult received;
        do
        {
            received = await socket.ReceiveAsync(buffer.AsMemory(length), default);
            length += received.Count;
        }
        while (!received.EndOfMessage);
        if (received.MessageType == WebSocketMessageType.Close)
            break;
        var op = JsonDocument.Parse(buffer.AsMemory(0, length)).RootElement.GetProperty("op").GetInt32();
        if (op == 1)
            await Send(socket, new { op = 11 });
        // Identify gets READY with no token check, unlike Discord, which closes the gateway on a
        // bad token; ops other than 1 and 2, such as resume, are ignored.
        if (op == 2)
        {
            await Send(socket, Dispatch("READY", new { v = 10, user = bot, session_id = NewId(), resume_gateway_url = $"ws://{context.Request.Host}/gateway", guilds = Array.Empty<object>(), private_channels = Array.Empty<object>() }));
            gateway = socket;
        }
    }
});

_ = Task.Run(async () =>
{
    string? line;
    while ((line = Console.ReadLine()) != null)
        if (gateway != null)
            await Send(gateway, Dispatch("MESSAGE_CREATE", new { id = NewId(), channel_id = "3", author = user, content = line, timestamp = DateTime.UtcNow, type = 0 }));
});

app.Run();
