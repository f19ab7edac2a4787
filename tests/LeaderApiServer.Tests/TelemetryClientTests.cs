using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Testing;
using Newtonsoft.Json;

namespace LeaderApiServer.Tests;

/// <summary> A websocket endpoint at /ws/Telemetry on 127.0.0.1 that hands over what it gets. </summary>
sealed class TelemetryEndpoint : IAsyncDisposable
{
    readonly WebApplication _app;
    public readonly Channel<(string Authorization, WebSocket Socket)> Connections = Channel.CreateUnbounded<(string, WebSocket)>();
    public readonly Channel<string> Received = Channel.CreateUnbounded<string>();
    public string Url => _app.Urls.First() + "/";

    TelemetryEndpoint()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Map("/ws/Telemetry", async (HttpContext context) =>
        {
            using var ws = await context.WebSockets.AcceptWebSocketAsync();
            await Connections.Writer.WriteAsync((context.Request.Headers.Authorization.ToString(), ws));
            var buffer = new byte[4096];
            var message = new MemoryStream();
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    Received.Writer.TryWrite("closed");
                    return;
                }
                message.Write(buffer, 0, r.Count);
                if (r.EndOfMessage)
                {
                    Received.Writer.TryWrite(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                }
            }
        });
    }

    public static async Task<TelemetryEndpoint> StartAsync()
    {
        var endpoint = new TelemetryEndpoint();
        await endpoint._app.StartAsync();
        return endpoint;
    }

    public static Task Send(WebSocket ws, string type, object value) => Send(ws, type + "\n" + JsonConvert.SerializeObject(value));

    public static Task Send(WebSocket ws, string text)
        => ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Binary, true, CancellationToken.None);

    public static async Task<T> Next<T>(Channel<T> channel)
        => await channel.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(20));

    /// <summary> "type\nJSON" </summary>
    public static (string Type, JObject Json) Parse(string message)
    {
        var nl = message.IndexOf('\n');
        return (message[..nl].Trim(), JObject.Parse(message[(nl + 1)..]));
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

public class TelemetryClientTests
{
    const string KeepAlive = "Leader.Services.Abstractions.TelemetryWebSocket+KeepAlive";

    static JObject MachineKey(string authorization)
    {
        Assert.StartsWith("MachineKey ", authorization);
        return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(authorization["MachineKey ".Length..])));
    }

    [Fact]
    public async Task Stores_the_machine_key_that_the_server_sends_and_connects_again_with_it()
    {
        await using var server = await TelemetryEndpoint.StartAsync();
        using var app = TestApp.Start("Telemetry:Enabled=true", $"Telemetry:ApiUrl={server.Url}");
        var client = app.Get<Leader.Services.TelemetryClient>();

        var (authorization, ws) = await TelemetryEndpoint.Next(server.Connections);
        Assert.Null((string?)MachineKey(authorization)["Key"]);
        await TelemetryEndpoint.Send(ws, "Leader.Telemetry.Commands.MachineKey", new { Key = "K1", Serial = "S1" });

        (authorization, _) = await TelemetryEndpoint.Next(server.Connections);
        var key = MachineKey(authorization);
        Assert.Equal(("K1", "S1"), ((string?)key["Key"], (string?)key["Serial"]));
        Assert.Equal(("K1", "S1"), (client.MachineKey, client.MachineSeriall));
    }

    [Fact]
    public async Task Echoes_each_keep_alive_of_messages_sent_together_once_passes_over_an_unknown_type_and_logs_one_it_cannot_read()
    {
        await using var server = await TelemetryEndpoint.StartAsync();
        using var app = TestApp.Start(s => s.AddFakeLogging(), "Telemetry:Enabled=true", $"Telemetry:ApiUrl={server.Url}", "Telemetry:MachineKey=K1");
        var (_, ws) = await TelemetryEndpoint.Next(server.Connections);

        var ids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
        await TelemetryEndpoint.Send(ws, "No.Such.Type", new { Id = 1 });
        await TelemetryEndpoint.Send(ws, JsonConvert.SerializeObject(new { jsonrpc = "2.0", method = KeepAlive, @params = new { Id = "no guid" } }));
        await TelemetryEndpoint.Send(ws, JsonConvert.SerializeObject(new { jsonrpc = "2.0", method = KeepAlive, @params = new { Id = ids[0] } }));
        await TelemetryEndpoint.Send(ws, $"Message<{KeepAlive}>", new { Id = 5, Data = new { Id = ids[1] } });
        await TelemetryEndpoint.Send(ws, KeepAlive, new { Id = ids[2] });

        var echoed = new List<Guid>();
        for (var i = 0; i < ids.Length; i++)
        {
            var (type, json) = TelemetryEndpoint.Parse(await TelemetryEndpoint.Next(server.Received));
            Assert.Equal(KeepAlive, type);
            echoed.Add((Guid)json["Id"]!);
        }
        Assert.Equal(ids.Order(), echoed.Order());
        await Task.Delay(2000);
        Assert.False(server.Received.Reader.TryRead(out _));
        Assert.Contains(app.Services.GetFakeLogCollector().GetSnapshot(), l => l.Category!.EndsWith("TelemetryWebSocket") && l.Message.Contains("no guid"));
    }

    [Fact]
    public async Task Sends_a_LINE_notification_and_closes_once_disabled()
    {
        await using var server = await TelemetryEndpoint.StartAsync();
        using var app = TestApp.Start("Telemetry:Enabled=true", $"Telemetry:ApiUrl={server.Url}", "Telemetry:MachineKey=K1");
        var client = app.Get<Leader.Services.TelemetryClient>();
        await TelemetryEndpoint.Next(server.Connections);

        await client.SendLineNotify("token", "text");
        var (type, json) = TelemetryEndpoint.Parse(await TelemetryEndpoint.Next(server.Received));
        Assert.Equal("Leader.Telemetry.Commands.LineMessage", type);
        Assert.Equal(("token", "text"), ((string?)json["Token"], (string?)json["Content"]));

        client.Enabled = false;
        Assert.Equal("closed", await TelemetryEndpoint.Next(server.Received));
        await Task.Delay(4000);
        Assert.False(server.Connections.Reader.TryRead(out _));
    }
}
