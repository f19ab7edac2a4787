// Stand-in for the telemetry server, which can't be had here.
// Usage: dotnet run --project stubs/TelemetryServer -- --urls http://127.0.0.1:<port>
// It serves websockets at /ws/Telemetry and prints the Authorization header that it got.
// A client without a machine key gets a MachineKey with a new key and serial; a client with a key gets
// a KeepAlive with a new Id every few seconds, and the echo is printed. A LineMessage is printed as the
// LINE notification it would send. A message is "<type's full name>\n<JSON>".
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

const string MachineKeyType = "Leader.Telemetry.Commands.MachineKey";
const string KeepAliveType = "Leader.Services.Abstractions.TelemetryWebSocket+KeepAlive";
const string LineMessageType = "Leader.Telemetry.Commands.LineMessage";

var app = WebApplication.Create(args);
app.UseWebSockets();
app.Map("/ws/Telemetry", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    var authorization = context.Request.Headers.Authorization.ToString();
    Console.WriteLine($"Authorization: {authorization}");
    JsonNode? machineKey = null;
    if (authorization.StartsWith("MachineKey "))
        machineKey = JsonNode.Parse(Convert.FromBase64String(authorization["MachineKey ".Length..]));
    Console.WriteLine($"  machine key: {machineKey?.ToJsonString() ?? "(none)"}");

    using var ws = await context.WebSockets.AcceptWebSocketAsync();
    using var stop = new CancellationTokenSource();
    if (string.IsNullOrEmpty(machineKey?["Key"]?.GetValue<string>()))
    {
        var key = new { Key = Guid.NewGuid().ToString("N"), Serial = $"SN{Random.Shared.Next(100000, 999999)}" };
        Console.WriteLine($"send new machine key: {key.Key}, serial {key.Serial}");
        await Send(ws, MachineKeyType, key);
    }
    else
        _ = KeepAlive(ws, stop.Token);

    try
    {
        while (await Receive(ws) is string text)
        {
            var nl = text.IndexOf('\n');
            var type = (nl < 0 ? text : text[..nl]).Trim();
            var json = nl < 0 ? null : JsonNode.Parse(text[(nl + 1)..]);
            if (type == KeepAliveType)
                Console.WriteLine($"keep-alive echo: {json?["Id"]}");
            else if (type == LineMessageType)
                Console.WriteLine($"LINE notify (token {json?["Token"]}): {json?["Content"]}");
            else
                Console.WriteLine($"recv {type}: {json?.ToJsonString()}");
        }
    }
    catch (WebSocketException ex)
    {
        Console.WriteLine(ex.Message);
    }
    stop.Cancel();
    Console.WriteLine("disconnected");
});
app.Run();

static async Task KeepAlive(WebSocket ws, CancellationToken stop)
{
    try
    {
        while (!stop.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            await Task.Delay(3000, stop);
            var keepAlive = new { Id = Guid.NewGuid() };
            Console.WriteLine($"send keep-alive: {keepAlive.Id}");
            await Send(ws, KeepAliveType, keepAlive);
        }
    }
    catch (Exception) { }
}

static Task Send(WebSocket ws, string type, object value)
    => ws.SendAsync(Encoding.UTF8.GetBytes(type + "\n" + JsonSerializer.Serialize(value)), WebSocketMessageType.Binary, true, CancellationToken.None);

// one whole message as text; null once the client closes
static async Task<string?> Receive(WebSocket ws)
{
    var buffer = new byte[4096];
    using var message = new MemoryStream();
    while (true)
    {
        var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
        if (r.MessageType == WebSocketMessageType.Close)
        {
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            return null;
        }
        message.Write(buffer, 0, r.Count);
        if (r.EndOfMessage)
            return Encoding.UTF8.GetString(message.ToArray());
    }
}
