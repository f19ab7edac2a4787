/*
 * Keeps one outgoing telemetry WebSocket running for the life of the process. WebSocketProc loops
 * forever: it waits while telemetry is disabled or has no ApiUrl, and otherwise connects, runs a
 * nested Connection until the socket ends, then starts over. Settings are read through the
 * injected configuration on every access, so a watcher task sees changes to Enabled or ApiUrl and
 * closes the socket to force a reconnect. SendCommand only queues outgoing objects, and the
 * connection's tick callback drains that queue one item per tick. Incoming messages other than
 * keep-alives and machine keys go to the abstract ReceiveMessage.
 */
using Microsoft.Extensions.Primitives;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;

namespace Leader.Services.Abstractions;

public abstract class TelemetryClient : ITelemetryClient
{
	IServiceProvider _service;
	IConfiguration _config;
	protected ILogger _logger;

	public const string ConfigSectionName = "Telemetry";

	[AppSetting(SectionName = ConfigSectionName, Key = nameof(Enabled))]
	[DefaultValue(true)]
	public bool Enabled
	{
		get { return _config.GetValue<bool>(); }
		set { _config.SetValue(value); }
	}
	[AppSetting(SectionName = ConfigSectionName, Key = nameof(ApiUrl))]
	[DefaultValue("https://telemetry.example/")]
	public string? ApiUrl
	{
		get { return _config.GetValue<string?>(); }
		set { _config.SetValue(value); }
	}
	[AppSetting(SectionName = ConfigSectionName, Key = nameof(MachineKey))]
	public string? MachineKey
	{
		get { return _config.GetValue<string?>(); }
		private set { _config.SetValue(value); }
	}
	[AppSetting(SectionName = ConfigSectionName, Key = nameof(MachineSeriall))]
	public string? MachineSeriall
	{
		get { return _config.GetValue<string?>(); }
		private set { _config.SetValue(value); }
	}

	public string? Message { get; set; }

	/// <summary>
	/// Holds the live connection while StartReceive runs so State can report on it; it is null
	/// between connections.
	/// </summary>
	Interlocked<Connection> connection = new();

	public WebSocketState State => connection.Value?.State ?? WebSocketState.None;

	SyncList<object> sendQueue = new(true);

	public TelemetryClient(IServiceProvider service)
	{
		_service = service;
		_config = service.GetService<IConfiguration<TelemetryClient>>();
		_logger = service.GetService<ILogger<TelemetryClient>>();
	}

	/// <summary>
	/// The segment is appended by plain concatenation, so an ApiUrl without a trailing slash glues
	/// ws/Telemetry onto its last path part.
	/// </summary>
	string ws_url() => ApiUrl + "ws/Telemetry";

	async Task ITelemetryClient.WebSocketProc()
	{
		try
		{
			Message = "Starting...";
			// Initial pause before the first attempt; any failure inside the loop is logged and
			// retried after three seconds.
			await Task.Delay(3000);
			while (true)
			{
				try
				{
					if (!Enabled || string.IsNullOrEmpty(ApiUrl))
					{
						Message = "Disabled.";
						await Task.Delay(3000);
						continue;
					}

					var url = ws_url();
					var u = new UriBuilder(url);

					// Only http and https are mapped, to ws and wss; any other scheme reaches
					// ConnectAsync unchanged.
					if (u.Scheme.IsEquals("http", true)) u.Scheme = "ws";
					else if (u.Scheme.IsEquals("https", true)) u.Scheme = "wss";

					using (var socket = new ClientWebSocket())
					{

						// Polls once a second while the socket is open and closes it when
						// telemetry is disabled or ApiUrl changes; closing ends StartReceive, so
						// the outer loop reconnects with the current settings.
						async Task CheckClose()
						{
							try
							{
								while (socket.State == WebSocketState.Open)
								{
									var currentUrl = ws_url();
									if (!Enabled)
									{
										_logger.LogInformation("Telemetry disabled !");
										await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "disabled", CancellationToken.None);
										break;
									}
									if (url.IsEquals(currentUrl, true))
									{
										await Task.Delay(1000);
									}
									else
									{
										_logger.LogInformation("Telemetry url changed !");
										await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "url change", CancellationToken.None);
										break;
									}
								}
							}

							catch { }
						}

						// The stored machine key and serial travel in the authorization header, so
						// they have to be set before ConnectAsync.
						new Telemetry.Commands.MachineKey() { Key = MachineKey, Serial = MachineSeriall, App = AppDomain.CurrentDomain.FriendlyName }.SetAuthorizationHeader(socket);
						var t = Message = $"Connecting to {u}...";
						_logger.LogDebug(t);
						await socket.ConnectAsync(u.Uri, CancellationToken.None);
						_logger.LogInformation("Telemetry connected.");
						// Started without awaiting; it stops by itself once the socket leaves the
						// Open state.
						Task.Run(CheckClose);

						Message = "Active";

						try
						{
							using (var ws = new Connection(this, socket))
							{
								connection.Exchange(ws);
								try
								{
									await ws.StartReceive();
								}
								finally
								{
									connection.Exchange(null);
								}
							}

							Message = null;
						}
						catch (Exception err)
						{
							_logger.LogError(err.Message);
						}
					}
				}
				catch (Exception err)
				{
					_logger.LogDebug(err.Message);
					await Task.Delay(3000);
				}
			}
		}
		catch (Exception err) { _logger.LogError(err.Message); }
	}

	class Connection : TelemetryWebSocket
	{
		TelemetryClient telemetryClient;

		public Connection(TelemetryClient telemetryClient, WebSocket ws) : base(telemetryClient._service, ws)
		{
			this.telemetryClient = telemetryClient;
		}

		protected override bool ShowSendRecv { get; set; }

		protected override async Task ReceiveMessage(Message msg, JsonRpcMessage? json_rpc)
		{
			switch (json_rpc?.Params ?? msg.value)
			{
				// Keep-alives are echoed straight back to the server.
				case TelemetryWebSocket.KeepAlive keepAlive: await SendCommand(keepAlive); break;

				// A MachineKey from the server is written to configuration, then the connection is
				// disposed, closing the socket so the next connect authenticates with the new key.
				case Leader.Telemetry.Commands.MachineKey mk:
					using (this)
					{
						telemetryClient.MachineKey = mk.Key;
						telemetryClient.MachineSeriall = mk.Serial;
						break;
					}

				default: await telemetryClient.ReceiveMessage(msg.ReceiveTime, json_rpc?.Id ?? msg.MessageId, json_rpc?.Params ?? msg.value, msg.text); break;
			}
		}

		protected override Task<int> OnTick()
		{
			return telemetryClient.OnTick(this);
		}
	}

	/// <summary>
	/// Sends at most one queued object per tick and asks for a 10 ms delay before the next tick,
	/// which is also the minimum the tick loop allows.
	/// </summary>
	async Task<int> OnTick(Connection connection)
	{
		if (sendQueue.TryGetFirst(out var sendobj, true))
		{
			await connection.SendCommand(sendobj);
			return 10;
		}

		return 10;
	}

    protected abstract Task ReceiveMessage(DateTime time, object? value, string text);

    /// <summary>
    /// Only enqueues: the data goes out later from OnTick on whichever connection is live, and the
    /// returned task completes at once without waiting for delivery.
    /// </summary>
    public Task<T> SendCommand<T>(T data)
    {
        sendQueue.Add(data);
        return Task.FromResult<T>(data);
    }

    /// <summary>
    /// Wraps the data with an id so it is sent under a Message&lt;...&gt; header; a null id draws
    /// the next shared number, and that id is returned.
    /// </summary>
    public async Task<int> SendCommand<T>(T data, int? id = null)
    {
		return (await SendCommand(new TelemetryWebSocket.MessageId<T>(data, id))).Id;
    }

    protected virtual Task ReceiveMessage(DateTime time, int id, object? value, string text)
    {
        return ReceiveMessage(time, value, text);
    }
}
