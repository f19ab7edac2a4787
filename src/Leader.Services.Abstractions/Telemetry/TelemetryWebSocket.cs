/*
 * Exchanges typed objects over a WebSocket as UTF-8 text. Each outgoing object is serialized
 * either as one JSON-RPC object or as a header line naming its .NET type, wrapped as Message<Type>
 * when it carries an id, followed by its JSON. It is then sent as a single binary frame under a
 * send lock. StartReceive reassembles incoming fragments into whole messages and queues each for
 * RecvQueueProc, while running a tick loop driven by OnTick. RecvQueueProc resolves the type name,
 * deserializes, unwraps ids and calls the abstract ReceiveMessage that subclasses implement.
 */
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Newtonsoft.Json.Linq;
using System.Net.WebSockets;
using System.Text;
using static System.Collections.Specialized.BitVector32;

namespace Leader.Services.Abstractions;

public abstract class TelemetryWebSocket : IDisposable
{
	IServiceProvider service;
	ILogger _logger;
	protected readonly WebSocket ws;
	/// <summary>
	/// A WebSocket allows only one send in flight, and the tick loop and receive handlers can send
	/// concurrently, so every SendAsync waits here.
	/// </summary>
	readonly SemaphoreSlim sendLock = new(1, 1);

	/// <summary>
	/// Receive chunk size: longer messages arrive over several reads and are stitched together in a
	/// MemoryStream.
	/// </summary>
	const int BufferSize = 256;

	protected virtual bool ShowSendRecv { get; set; } = true;

	protected TelemetryWebSocket(IServiceProvider service, WebSocket ws)
	{
		this.service = service;
		this.ws = ws;
		_logger = service.GetService<ILogger<TelemetryWebSocket>>();
	}

	public WebSocketState State
	{
		get { try { return ws.State; } catch { return WebSocketState.None; } }
	}

	const string MSGID = "Message<";

	/// <summary>
	/// Static, so every connection shares it; it is only used under lock(jsonSerializer), and null
	/// members are left out of the JSON.
	/// </summary>
	static JsonSerializer jsonSerializer = new()
	{
		NullValueHandling = NullValueHandling.Ignore
	};

	public virtual async Task<int> SendCommand<T>(T data, int? id)
	{
		return await SendCommand(data, id, false);
	}

	/// <summary>
	/// Errors are logged and not rethrown, and the result is the given id or 0 whether or not the
	/// send succeeded.
	/// </summary>
	public virtual async Task<int> SendCommand<T>(T data, int? id, bool useJsonRpc)
    {
        try
		{
			if (data != null)
			{
				JsonRpcMessage? jsonRpc = null;
				string? eName = null;
				bool isMessageId = false;

				var type = data.GetType();

				if (useJsonRpc)
				{
					jsonRpc = new JsonRpcMessage()
					{
						Method = type.FullName,
						Params = data,
						Id = id
					};
				}
				else
				{
					// For an id wrapper the header names the wrapped data's type, because the
					// receiver rebuilds the wrapper from MessageId<>.
					if (data is IMessageId msgId)
					{
						isMessageId = true;
						type = msgId.GetData().GetType();
					}

					// Collections are labelled as arrays of their element type so the receiver
					// needs no concrete collection type: a List<int> implements IEnumerable<int>
					// and is headed System.Int32[].
					if (type.IsArray)
					{
						eName = type.FullName;
					}
					else if (type.HasInterface<System.Collections.IEnumerable>())
					{
						var i = typeof(IEnumerable<>);

						foreach (var interfaceType in type.GetInterfaces())
						{
							if (interfaceType.IsGenericType && interfaceType.GenericTypeArguments.Length == 1 && i.MakeGenericType(interfaceType.GenericTypeArguments[0]) == interfaceType)
							{
								eName = interfaceType.GenericTypeArguments[0].MakeArrayType().FullName;
								break;
							}
						}
					}
				}

				var w = new StringBuilder();

				using (var writer = new StringWriter(w))
				{
					if (jsonRpc != null)
					{
						lock (jsonSerializer)
						using (var txt = new JsonTextWriter(writer))
						{
							jsonSerializer.Serialize(txt, jsonRpc);
						}
					}
					else
					{
						if (isMessageId)
						{
							// Example: an id-wrapped List<int> gets Message<System.Int32[]> as its
							// first line, with the wrapper's Id and Data as JSON below it.
							writer.WriteLine(MSGID + (eName ?? type.FullName) + ">");
						}
						else
						{
							writer.WriteLine(eName ?? type.FullName);
						}

						lock (jsonSerializer)
						using (var txt = new JsonTextWriter(writer))
						{
							jsonSerializer.Serialize(txt, data);
						}
					}

					writer.Flush();
				}

				var text = w.ToString();

				var bytes = Encoding.UTF8.GetBytes(text);

				await sendLock.WaitAsync();
				try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, CancellationToken.None); }
				finally { sendLock.Release(); }

				if (ShowSendRecv)
					Console.WriteLine("Send : " + text);
            }
		}
		catch (Exception err)
		{
            _logger.LogError(err, err.Message);
        }
		
		return id ?? 0;
	}

	public virtual async Task<T> SendCommand<T>(T data)
	{
		return await SendCommand(data, false);
	}

	public virtual async Task<T> SendCommand<T>(T data, bool useJsonRpc = false)
	{
		await SendCommand(data, null, useJsonRpc);
		return data;
	}

	public virtual async Task StartReceive()
	{
		try
		{
			try
			{
				await OnConnected();
			}
			catch {}

			// msg is created on the first fragment, so ReceiveTime is when a message began to
			// arrive; both it and the stream are reset after the final fragment.
			Message? msg = null;

			var receiveBuffer = new byte[BufferSize];

			MemoryStream? messageStream = null;

			// The tick loop runs beside the receive loop until the socket leaves Open. Results
			// below 10 ms are raised to 10, and exceptions are logged without stopping the loop.
			Task.Run(async () =>
			{
				while (ws.State == WebSocketState.Open)
				{
					try
					{
						await Task.Delay(Math.Max(await OnTick(), 10));
					}
					catch (Exception err)
					{ _logger.LogError(err, err.Message); }
				}
			});

			while (ws.State == WebSocketState.Open)
			{
				var recvobj = await ws.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), CancellationToken.None);

				// A zero-byte read or a close frame ends receiving, and the finally block still
				// calls OnDisconnected.
				if (recvobj.Count == 0)
					break;

				if (recvobj.CloseStatus != null)
					break;

				if (msg == null)
				{
					msg = new Message() { ReceiveTime = DateTime.Now };
				}

				if (messageStream == null)
				{
					messageStream = new MemoryStream();
				}

				messageStream.Write(receiveBuffer, 0, recvobj.Count);

				if (recvobj.EndOfMessage)
				{
					messageStream.Position = 0;

					using (messageStream)
					using (var sr = new StreamReader(messageStream))
					{
						msg.text = sr.ReadToEnd();
					}

					messageStream = null;

					if (ShowSendRecv)
						Console.WriteLine("Recv : " + msg.text);

					// Whole messages go to the receive queue with RecvQueueProc as handler, so
					// parsing and dispatch happen off the read loop.
					_recvQueue.Add(msg, RecvQueueProc);
					msg = null;
				}
			}
		}
		finally
		{
			try
			{
				await OnDisconnected();
			}
			catch {}
		}
	}

	protected virtual Task OnConnected() => Task.CompletedTask;
	protected virtual Task OnDisconnected() => Task.CompletedTask;

	protected virtual Task<int> OnTick()
	{
		return Task.FromResult(10);
	}

	protected class Message
	{
		public DateTime ReceiveTime;
		public object? value;
		public string? text;
		public int MessageId;
	}

	/// <summary>
	/// Time is never serialized; only Id goes on the wire.
	/// </summary>
	protected class KeepAlive
	{
		[JsonIgnore]
		public DateTime? Time;
		public Guid Id;
	}


	interface IMessageId
	{
		int Id { get; }
		object GetData();
	}

	/// <summary>
	/// Increment runs before the first use, so the first automatically assigned id is 2; the
	/// counter is static and shared by every connection.
	/// </summary>
	static int message_id = 1;

	internal class MessageId<T> : IMessageId
	{
		public int Id { get; set; }
		public T? Data { get; set; }

		public MessageId(T data, int? id)
		{
			if (id != null)
			{
				Id = id.Value;
			}
			else
			{
				Id = Interlocked.Increment(ref message_id);
			}

			Data = data;
		}

		object IMessageId.GetData() => Data!;
	}


	SyncList<Message> _recvQueue = new SyncList<Message>(true);

	/// <summary>
	/// Fallback for names that Type.GetType cannot find without an assembly qualifier. It searches
	/// each assembly registered with the application part manager and returns the first match, or
	/// null.
	/// </summary>
	Type? ResolveType(string typeName)
	{
		foreach (var part in service.GetService<ApplicationPartManager>().ApplicationParts)
		{
			if (part is AssemblyPart assemblyPart)
			{
				var t = assemblyPart.Assembly.GetType(typeName);
				if (t != null)
				{
					return t;
				}
			}
		}

		return null;
	}

	private async Task RecvQueueProc(Message msg)
	{
		try
		{
			using (var reader = new StringReader(msg.text))
			{
				var typeName = reader.ReadLine().Trim(false) ?? "";

				// A first line starting with a brace is treated as JSON-RPC: Method names the
				// parameter type, and the params object is converted to that type before dispatch.
				if (typeName.StartsWith('{'))
				{
					// jsonrpc'
					try
					{
						var jsonrpc = JsonConvert.DeserializeObject<JsonRpcMessage>(msg.text);

						var t = Type.GetType(jsonrpc.Method) ?? ResolveType(jsonrpc.Method);

						if (t != null)
						{
							if (jsonrpc?.Params is JObject jsonParams)
							{
								lock (jsonSerializer)
								{
									jsonrpc.Params = jsonParams.ToObject(t, jsonSerializer);
								}

								await ReceiveMessage(msg, jsonrpc);
								return;
							}
						}
					}
					catch (Exception err)
					{
						_logger.LogError(err, err.Message);
						return;
					}
				}

				var isMessageId = typeName.StartsWith(MSGID);

				if (isMessageId)
				{
					// Strips the Message< prefix and the trailing >, so Message<System.Int32[]>
					// yields System.Int32[], which is then resolved and wrapped back into
					// MessageId<>.
					typeName = typeName.Substring(MSGID.Length, typeName.Length - MSGID.Length - 1);
				}

				// A message whose type cannot be resolved is dropped without being dispatched.
				var messageType = Type.GetType(typeName) ?? ResolveType(typeName);

				if (messageType != null)
				{
					if (isMessageId)
					{
						messageType = typeof(MessageId<>).MakeGenericType(messageType);
					}

					// The reader is already past the header line, so only the JSON body is
					// deserialized.
					lock (jsonSerializer)
					using (var txt = new JsonTextReader(reader))
					{
						msg.value = jsonSerializer.Deserialize(txt, messageType);
					}

					// The id moves into msg.MessageId and value is replaced by the unwrapped data,
					// so handlers see the payload type directly.
					if (msg.value is IMessageId mId)
					{
						msg.MessageId = mId.Id;
						msg.value = mId.GetData();

					}

					await ReceiveMessage(msg);
				}

				return;
			}
		}
		catch (Exception err)
		{
			_logger.LogError(err, err.Message);
		}
	}

	protected virtual Task ReceiveMessage(Message msg) => ReceiveMessage(msg, null);
	protected abstract Task ReceiveMessage(Message msg, JsonRpcMessage? json_rpc);

	/// <summary>
	/// A delay of zero or less disposes at once; otherwise disposal happens on a background task
	/// after the delay, and the call returns immediately.
	/// </summary>
	public void Close(int delay)
	{
		if (delay <= 0)
		{
			using (this)
			{
			}
			return;
		}

		Task.Run(async () =>
		{
			using (this)
			{
				await Task.Delay(delay);
			}
		});
	}
	/// <summary>
	/// Tries to close the output side and then to fully close, ignoring a failure of either, before
	/// the socket itself is disposed.
	/// </summary>
	void IDisposable.Dispose()
	{
		using (ws)
		{
			try { ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(); } catch { }
			try { ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(); } catch { }
		}
	}
}
