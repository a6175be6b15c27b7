// Stand-in for clippy's share signaling server, written from what Core/SharingService.cs's sender page
// sends and expects. It keeps each sender's code, serves the receiver page at /d/CODE and relays the
// WebRTC offer, answer and ICE candidates between the two; the clip itself goes peer to peer.
// Start: dotnet run --project stubs/signaling [--urls http://localhost:8765]
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:8765");
var app = builder.Build();
app.UseWebSockets();

var shares = new ConcurrentDictionary<string, Share>();
string receivePage = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "receive.html"));

app.MapGet("/d/{code}", (string code) => Results.Content(receivePage, "text/html; charset=utf-8"));

app.Map("/ws", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    var me = new Peer(await ctx.WebSockets.AcceptWebSocketAsync());
    Share? share = null;
    bool sender = false;
    try
    {
        while (await me.ReceiveAsync() is string text)
        {
            JsonObject? msg;
            try { msg = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { continue; }
            switch ((string?)msg?["type"])
            {
                case "register":
                    // The sender page: its code and the file's info wait for a receiver.
                    share = new Share(me, msg!["info"]?.DeepClone());
                    sender = true;
                    shares[(string?)msg["code"] ?? ""] = share;
                    break;
                case "join":
                    // The receiver page: it gets the info, the sender is told to make its offer.
                    if (!shares.TryGetValue((string?)msg!["code"] ?? "", out share))
                    {
                        await me.SendAsync(new JsonObject { ["type"] = "error", ["msg"] = "unknown or expired share code" });
                        break;
                    }
                    share.Receiver = me;
                    await me.SendAsync(new JsonObject { ["type"] = "info", ["info"] = share.Info?.DeepClone() });
                    await share.Sender.SendAsync(new JsonObject { ["type"] = "peer" });
                    break;
                case "offer" or "answer" or "ice":
                    if ((sender ? share?.Receiver : share?.Sender) is Peer other) await other.SendTextAsync(text);
                    break;
            }
        }
    }
    finally
    {
        // When one side leaves, the other is told; a sender that leaves ends its share.
        if (share != null)
        {
            var other = sender ? share.Receiver : share.Sender;
            if (sender) foreach (var kv in shares.Where(kv => kv.Value == share)) shares.TryRemove(kv);
            else if (share.Receiver == me) share.Receiver = null;
            if (other != null) await other.SendAsync(new JsonObject { ["type"] = "bye" });
        }
    }
});

app.Run();

sealed class Share(Peer sender, JsonNode? info)
{
    public Peer Sender { get; } = sender;
    public JsonNode? Info { get; } = info;
    public Peer? Receiver { get; set; }
}

/// <summary>One WebSocket; sends are serialised, as a WebSocket allows one at a time.</summary>
sealed class Peer(WebSocket ws)
{
    private readonly SemaphoreSlim _send = new(1, 1);

    public async Task<string?> ReceiveAsync()
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
            }
        }
        catch (WebSocketException) { return null; }
    }

    public Task SendAsync(JsonObject msg) => SendTextAsync(msg.ToJsonString());

    public async Task SendTextAsync(string text)
    {
        await _send.WaitAsync();
        try
        {
            if (ws.State == WebSocketState.Open)
                await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { _send.Release(); }
    }
}
