/*
 * Keeps a TCP connection to a robot and exchanges framed packets over it. Each frame is a fixed
 * SOT header whose DL byte gives the payload length, then the payload, then an EOT trailer.
 * StartAsync reconnects in a loop and, once connected, runs three loops that share the current
 * client. RecvProc reads frames, copies them raw to relay sessions and queues valid ones.
 * PacketProc hands queued frames to pending WaitingItem entries whose predicate matches, and
 * SendProc drains the outgoing queue. An optional listener accepts relay clients whose frames are
 * injected into the outgoing queue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Leader.Protocol_SS;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Leader.Services
{
    public class RobotSocketService
    {
        IConfiguration _config;
        ILogger _logger;
        /// <summary>
        /// Settings are read from configuration on every access. Changing the address disposes the
        /// current client, so the receive, send and packet loops find no connection and StartAsync
        /// reconnects with the new value. Setting the same value only rewrites the configuration.
        /// </summary>
        [AppSetting(SectionName = "Robot", Key = nameof(IPAddress))]
        [DefaultValue("127.0.0.1")]
        public string IPAddress { get => _config.GetValue<string>(nameof(IPAddress)); set { if (IPAddress != value) using (_client.Value) { }; _config.SetValue(value, nameof(IPAddress)); } }
        [AppSetting(SectionName = "Robot", Key = nameof(Port))]
        [DefaultValue(5000)]
        public int Port { get => _config.GetValue<int>(nameof(Port)); set { if (Port != value) using (_client.Value) { }; _config.SetValue(value, nameof(Port)); } }

        /// <summary>
        /// Read once when StartAsync begins, so changing it later neither starts nor stops the
        /// listener; zero or a negative value means no relay listener.
        /// </summary>
        [AppSetting(SectionName = "Robot", Key = nameof(RelayPort))]
        [DefaultValue(0)]
        public int RelayPort { get => _config.GetValue<int>(nameof(RelayPort)); set => _config.SetValue(value, nameof(RelayPort)); }
        /// <summary>
        /// When true, the connect loop waits until a process named Project1 exists; when false, it
        /// only reports that state and connects anyway.
        /// </summary>
        [AppSetting(SectionName = "Robot", Key = nameof(RequireBCBInstance))]
        [DefaultValue(true)]
        public bool RequireBCBInstance { get => _config.GetValue<bool>(nameof(RequireBCBInstance)); set => _config.SetValue(value, nameof(RequireBCBInstance)); }

        /// <summary>
        /// Accepted relay connections; ProcessRelay iterates the Cache snapshot, and each session
        /// removes itself when disposed.
        /// </summary>
        public SyncList<RelaySession> RelaySessions = new SyncList<RelaySession>(true);
        
        /// <summary>
        /// The connected client, or null between connections. Every loop checks it through
        /// GetClient on each pass, so clearing or disposing it ends them all.
        /// </summary>
        readonly Interlocked<TcpClient> _client = new Interlocked<TcpClient>();
        /// <summary>
        /// Valid received frames waiting to be matched; RecvProc fills it and PacketProc consumes
        /// it.
        /// </summary>
        PacketQueue recvQueue = new PacketQueue();
        /// <summary>
        /// Frames to write to the robot, coming from Send and from relay sessions. Both queues are
        /// cleared on each new connection, so frames queued while disconnected are dropped.
        /// </summary>
        PacketQueue sendQueue = new PacketQueue();
        /// <summary>
        /// SendAsync holds this for a whole request and its reply; Send and ApiVersion do not enter
        /// it.
        /// </summary>
        public BusyState Busy { get; } = new BusyState();

        /// <summary>
        /// Pending waits. RecvProc only queues received frames while this list is non-empty, so a
        /// reply that arrives with no registered wait is discarded.
        /// </summary>
        SyncList<WaitingItem> waitings = new SyncList<WaitingItem>(true);
        public RobotSocketService(IServiceProvider service)
        {
            _config = service.GetService<IConfiguration<RobotSocketService>>();
            _logger = service.GetService<ILogger<RobotSocketService>>();
        }
        public string StateMessage { get; set; }
        /// <summary>
        /// Fire-and-forget: StartAsync never returns, and it restarts the connection whenever one
        /// ends.
        /// </summary>
        public void Start() => Task.Run(StartAsync);
        /// <summary>
        /// After a 3 s startup delay the loop polls every 500 ms. A Port of zero or less pauses it
        /// in the Disabled state until the port is changed.
        /// </summary>
        async Task StartAsync()
        {
            if (RelayPort > 0)
                Task.Run(async () => await StartRelayAsync(RelayPort));
            StateMessage = "Starting...";
            await Task.Delay(3000);
            while (true)
            {
                await Task.Delay(500);
                if (Port <= 0)
                {
                    StateMessage = "Disabled.";
                    await Task.Delay(3000);
                    continue;
                }
                try
                {
                    // An exception from the process lookup is swallowed and the loop goes on to
                    // connect, as if the process were present.
                    if (System.Diagnostics.Process.GetProcessesByName("Project1").Length == 0)
                    {
                        StateMessage = "BCB not open.";
                        if (RequireBCBInstance)
                        {
                            await Task.Delay(3000);
                            continue;
                        }
                    }
                }
                catch { }
                TcpClient client = null;
                try
                {
                    StateMessage = "Connecting...";
                    _logger.LogDebug($"Connecting to {IPAddress}:{Port}...");
                    client = new TcpClient();
                    // On failure the message becomes the state, the loop waits 5 s, and the partly
                    // built client is disposed before retrying.
                    await client.ConnectAsync(IPAddress, Port);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex.Message);
                    StateMessage = ex.Message;
                    await Task.Delay(5000);
                    using (client) { }
                    continue;
                }
                StateMessage = "Connected";
                _logger.LogInformation($"{IPAddress}:{Port} connected.");
                try
                {
                    using (client)
                    {
                        // The client must be published before the loops start, since each exits at
                        // once when GetClient fails. RecvProc is awaited here; when it ends,
                        // clearing and disposing the client makes SendProc and PacketProc stop
                        // too.
                        _client.Value = client;
                        recvQueue.Clear();
                        sendQueue.Clear();
                        Task.Run(SendProc);
                        Task.Run(PacketProc);
                        await RecvProc();
                        _client.Value = null;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                }
                _logger.LogInformation($"{IPAddress}:{Port} disconnected.");
                StateMessage = "Disconnected";
                client = null;
            }
        }
        /// <summary>
        /// Accepts relay sockets until an exception, which is logged and ends relaying for the life
        /// of the process.
        /// </summary>
        async Task StartRelayAsync(int port)
        {
            try
            {
                TcpListener listener = new TcpListener(System.Net.IPAddress.Any, port);
                listener.Start(100);
                _logger.LogInformation($"Socket Relay listen at : {port}");
                while (true)
                {
                    Socket socket = await listener.AcceptSocketAsync();
                    _logger.LogInformation($"Socket Relay : Accept socket from {socket.RemoteEndPoint}");
                    RelaySessions.Add(new RelaySession(this, socket));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
            }
        }
        /// <summary>
        /// Every frame read from the robot goes to each relay session, whether or not it is valid.
        /// A session whose send fails disposes itself inside Send.
        /// </summary>
        private void ProcessRelay(byte[] buffer, int offset, int length)
        {
            foreach (var session in RelaySessions.Cache)
            {
                try
                {
                    session.Send(buffer, offset, length, SocketFlags.None);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true only while a client is set and reports Connected, and hands that client out
        /// for the caller's pass.
        /// </summary>
        bool GetClient(out TcpClient client) => (client = _client.Value)?.Connected ?? false;
        public bool IsConnected => _client.Value?.Connected ?? false;
        /// <summary>
        /// One accepted relay socket. Its receive loop runs on a thread-pool thread and queues each
        /// frame it reads for sending to the robot.
        /// </summary>
        public class RelaySession : IDisposable
        {
            RobotSocketService _robot;
            Socket _socket;
            public string RemoteAddress
            {
                get
                {
                    return (_socket.RemoteEndPoint as IPEndPoint)?.Address.ToString();
                }
            }
            public RelaySession(RobotSocketService robot, Socket socket)
            {
                _robot = robot;
                _socket = socket;
                ThreadPool.QueueUserWorkItem(state =>
                {
                    RecvProc();
                });
            }
            void IDisposable.Dispose()
            {
                using (_socket)
                {
                    _robot._logger.LogInformation($"Socket Relay : disconnected");
                    try { _socket.Close(); } catch { }
                    _robot.RelaySessions.Remove(this);
                }
            }

            /// <summary>
            /// Frames are read the same way as from the robot. It fills SOT_SIZE header bytes,
            /// reads DL, grows the buffer by DL, then reads the rest, which includes the EOT
            /// trailer. Reading zero bytes means the peer closed, and returning disposes the
            /// session.
            /// </summary>
            unsafe void RecvProc()
            {
                using(this)
                using (_socket)
                {
                    try
                    {
                        while (_socket.Connected)
                        {
                            // Sized for a frame with no payload: header plus trailer.
                            var buffer = new byte[Util.SOT_SIZE + Util.EOT_SIZE];

                            int ptr = 0;
                            while (_socket.Connected)
                            {
                                int transLen = Util.SOT_SIZE - ptr;
                                if (transLen <= 0)
                                    break;
                                int len = _socket.Receive(buffer, ptr, transLen, SocketFlags.None);
                                if (len == 0)
                                    return;
                                ptr += len;
                            }

                            byte DL;
                            fixed (void* start = buffer)
                            {
                                var sot = (SOT*)start;
                                DL = sot->DL;
                            }
                            // For example, with DL 6 the buffer becomes SOT_SIZE + EOT_SIZE + 6
                            // bytes, and the loop below reads everything after the header.
                            if (DL != default)
                                Array.Resize(ref buffer, buffer.Length + DL);

                            ptr = Util.SOT_SIZE;
                            while (_socket.Connected)
                            {
                                int transLen = buffer.Length - ptr;
                                if (transLen <= 0)
                                    break;
                                int len = _socket.Receive(buffer, ptr, transLen, SocketFlags.None);
                                if (len == 0)
                                    return;
                                ptr += len;
                            }
                            // Forwarded without validation; the robot connection decides what to
                            // do with it.
                            _robot.sendQueue.Add(buffer);
                        }
                    }
                    catch (Exception ex)
                    {
                        _robot._logger.LogError(ex, ex.Message);
                    }
                }
            }

            /// <summary>
            /// Returns the number of bytes sent, or 0 after disposing the session when the socket
            /// throws.
            /// </summary>
            public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
            {
                try
                {
                    return _socket.Send(buffer, offset, size, socketFlags);
                }
                catch
                {
                    using (this) { }
                    return 0;
                }
            }
        }

        /// <summary>
        /// A list-based FIFO under a lock. TryDequeue uses TryEnter, so under contention it returns
        /// false instead of blocking, and callers retry after a 1 ms delay. Passing remove false
        /// peeks.
        /// </summary>
        class PacketQueue
        {
            List<byte[]> queue = new List<byte[]>();
            public void Add(byte[] data)
            {
                lock (queue)
                    queue.Add(data);
            }
            /// <summary>
            /// Removes every entry that is this same array instance, since list removal compares
            /// arrays by reference.
            /// </summary>
            public void Remove(byte[] data)
            {
                lock (queue)
                    while (queue.Remove(data)) { }
            }
            public void Clear()
            {
                lock (queue)
                    queue.Clear();
            }
            public bool TryDequeue(out byte[] result, bool remove = true)
            {
                if (System.Threading.Monitor.TryEnter(queue))
                    try
                    {
                        if (queue.Count > 0)
                        {
                            result = queue[0];
                            if (remove)
                                queue.RemoveAt(0);
                            return true;
                        }
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(queue);
                    }
                result = null;
                return false;
            }
        }
        /// <summary>
        /// Completing Task.CompletedTask continues synchronously, so the blocking Receive calls run
        /// on the thread executing StartAsync. The method returns when the robot closes the
        /// connection or the client goes away, and socket exceptions propagate to the catch in
        /// StartAsync.
        /// </summary>
        async Task RecvProc()
        {
            await Task.CompletedTask;
            while (true)
            {
                if (!GetClient(out var client))
                    break;
                var buffer = new byte[Util.SOT_SIZE + Util.EOT_SIZE];
                int read = 0;
                while (GetClient(out client))
                {
                    // Header bytes may arrive in several pieces, so reads continue until all
                    // SOT_SIZE bytes are in.
                    int size = client.Client.Receive(buffer, read, Util.SOT_SIZE - read, SocketFlags.None);
                    if (size == 0)
                        return;
                    else if ((read += size) >= Util.SOT_SIZE)
                        break;
                }

                // The header is copied out of the pinned buffer so its fields stay usable after
                // the buffer is resized.
                SOT sot;
                unsafe
                {
                    fixed (byte* ptr = buffer)
                        sot = *(SOT*)ptr;
                }
                if (sot.DL != 0)
                    Array.Resize(ref buffer, buffer.Length + sot.DL);

                int index = Util.SOT_SIZE;
                while (GetClient(out client))
                {
                    int count = buffer.Length - index;
                    if (count <= 0)
                        break;
                    int size = client.Client.Receive(buffer, index, count, SocketFlags.None);
                    if (size == 0)
                        return;
                    index += size;
                }
                // Relaying happens before validation, so relay clients also see frames that fail
                // Util.ValidPacket.
                ProcessRelay(buffer, 0, buffer.Length);
                var crc = Util.CRC(buffer);
                _logger.LogDebug($"[Recv] {buffer.ToHexString()} relay : {RelaySessions.Cache.Length}\r\nMI:{sot.MI}, MP:{sot.MP}, DL:{sot.DL}, CRC:{crc.ToString("x4")}");
                // Only valid frames are kept, and only while some wait is registered; all others
                // are logged and dropped.
                if (Util.ValidPacket(buffer) && waitings.Length > 0)
                    recvQueue.Add(buffer);
            }
        }
        /// <summary>
        /// Sends one queued frame per pass and idles 1 ms when the queue is empty. A send failure
        /// disposes the client, which also ends RecvProc and the reconnect cycle starts over.
        /// </summary>
        async Task SendProc()
        {
            while (true)
            {
                if (!GetClient(out var client))
                    break;
                byte[] data;
                if (sendQueue.TryDequeue(out data))
                {
                    try
                    {
                        await client.Client.SendAsync(data, SocketFlags.None);
                        _logger.LogDebug("[Send] " + data.ToHexString());
                    }
                    catch
                    {
                        using (client) { }
                        break;
                    }
                }
                else
                    await Task.Delay(1);
            }
        }

        /// <summary>
        /// While waits exist, it takes each queued frame and offers it to the waits in a snapshot
        /// of the list. The first wait whose predicate returns true gets the frame. A frame no wait
        /// matches is dropped, because TryDequeue has already removed it, and a predicate that
        /// throws counts as no match.
        /// </summary>
        async Task PacketProc()
        {
            await Task.CompletedTask;
            while (GetClient(out _))
            {
                while (waitings.Length > 0 && GetClient(out _))
                {
                    if (recvQueue.TryDequeue(out var data))
                    {
                        SOT sot;
                        unsafe
                        {
                            fixed (byte* ptr = data)
                                sot = *(SOT*)ptr;
                        }
                        var items = waitings.Cache;
                        foreach (var w in items)
                            try
                            {
                                if (w.cb_Check != null && w.cb_Check.Invoke(w, sot))
                                {
                                    w.TrySetResult(data);
                                    recvQueue.Remove(data);
                                    break;
                                }
                            }
                            catch { }
                    }
                    else
                        await Task.Delay(1);
                }
                await Task.Delay(20);
            }
        }
        /// <summary>
        /// Only queues the frame; it goes out when SendProc next runs while a connection is up.
        /// </summary>
        public void Send(byte[] data) => sendQueue.Add(data);
        /// <summary>
        /// The wait is registered before the frame is queued, so the reply can be matched as soon
        /// as it arrives. The time is in milliseconds. Disposing the wait cancels it and
        /// unregisters it, whether the reply arrived or not.
        /// </summary>
        public async Task<byte[]> SendAsync(byte[] data, Func<WaitingItem, SOT, bool> cb_Check, double time = 10000, bool verifyCRC = false, bool throw_exception = true)
        {
            using (await Busy.EnterAsync())
            using (var w = CreateWait(cb_Check, data))
            {
                Send(data);
                return await w.WaitResultAsync(time, verifyCRC, throw_exception);
            }
        }
        /// <summary>
        /// The caller owns the returned item and must dispose it to unregister it. The request
        /// header is copied into its SOT so the predicate can compare a reply against the request.
        /// </summary>
        public WaitingItem CreateWait(Func<WaitingItem, SOT, bool> cb_Check, byte[] data = null)
        {
            return waitings.Add(new WaitingItem(this, data) { cb_Check = cb_Check });
        }

        public class WaitingItem : TaskCompletionSource<byte[]>, IDisposable
        {
            readonly RobotSocketService _socket;
            public Func<WaitingItem, SOT, bool> cb_Check;
            public SOT SOT { get; set; }
            /// <summary>
            /// Asynchronous continuations keep a caller resumed by TrySetResult from running inline
            /// on the PacketProc loop. The header is only copied when the data is longer than an
            /// SOT.
            /// </summary>
            public unsafe WaitingItem(RobotSocketService socket, byte[] data) : base(TaskCreationOptions.RunContinuationsAsynchronously)
            {
                _socket = socket;
                if (data != null && data.Length > sizeof(SOT))
                    fixed (void* ptr = data)
                        SOT = *(SOT*)ptr;
            }
            /// <summary>
            /// A null result means no reply in time and throws RequestTimeout when throw_exception
            /// is set. With verifyCRC, the CRC in the trailing EOT is compared with Util.CRC of the
            /// buffer. A mismatch throws only when throw_exception is set; otherwise the buffer is
            /// returned as is.
            /// </summary>
            unsafe byte[] ProcessResult(byte[] result, out ushort crc, double time = 10000, bool verifyCRC = false, bool throw_exception = true)
            {
                crc = 0;
                if (result != null)
                {
                    crc = Util.CRC(result);
                    if (verifyCRC)
                    {
                        fixed (byte* start = result)
                        {
                            var eot = (EOT*)(start + result.Length - sizeof(EOT));
                            if (eot->CRC != crc && throw_exception)
                                throw new HttpStatusCodeException(HttpStatusCode.InternalServerError, "CRC Error");
                        }
                    }
                }
                else if (throw_exception)
                    throw new HttpStatusCodeException(HttpStatusCode.RequestTimeout);
                return result;
            }
            public async Task<byte[]> WaitResultAsync(double time = 10000, bool verifyCRC = false, bool throw_exception = true)
            {
                // The timeout is truncated to whole milliseconds before waiting.
                var result = await ((TaskCompletionSource<byte[]>)this).WaitResult((int)time, false);
                return ProcessResult(result, out _, time, verifyCRC, throw_exception);
            }
            public byte[] WaitResult(double time = 10000, bool verifyCRC = false, bool throw_exception = true)
                => WaitResult(out _, time, verifyCRC, throw_exception);
            public byte[] WaitResult(out ushort crc, double time = 10000, bool verifyCRC = false, bool throw_exception = true)
            {
                crc = 0;
                // Blocks the calling thread for up to time milliseconds; an incomplete task
                // afterwards is handled as a timeout.
                Task.Wait((int)time);
                if (Task.IsCompleted)
                    return ProcessResult(Task.Result, out crc, time, verifyCRC, throw_exception);
                return ProcessResult(null, out crc, time, verifyCRC, throw_exception);
            }

            /// <summary>
            /// TrySetCanceled does nothing if a result was already set. Clearing cb_Check makes
            /// PacketProc skip this item if it still holds an older snapshot.
            /// </summary>
            void IDisposable.Dispose()
            {
                try { TrySetCanceled(); } catch { }
                cb_Check = null;
                _socket.waitings.Remove(this);
            }
        }

        /// <summary>
        /// Builds a Version_S request with DL 0 and a CRC over the bytes from offset 1 up to the
        /// trailer. The reply is the first frame with MI 0 and MP 0, and a Version_R is read from
        /// the start of its bytes.
        /// </summary>
        public async Task<Version_R> ApiVersionAsync()
        {
            byte[] data;
            unsafe
            {
                data = new byte[sizeof(Version_S)];
                fixed (byte* pPtr = data)
                {
                    Version_S* ptr = (Version_S*)pPtr;
                    *ptr = new Version_S();
                    ptr->SOT.DL = 0;
                    ptr->EOT.CRC = Util.CRC(pPtr + 1, data.Length - sizeof(EOT) - 1);
                }
            }
            var bytes = await SendAsync(data, (w, sot) => sot.MI == 0 && sot.MP == 0, 10000);
            unsafe
            {
                fixed (byte* pPtr = bytes)
                {
                    Version_R* ptr = (Version_R*)pPtr;
                    return *ptr;
                }
            }
        }
        /// <summary>
        /// Synchronous twin of ApiVersionAsync. It blocks for up to 10 s and does not enter Busy,
        /// so it can overlap a SendAsync exchange.
        /// </summary>
        public unsafe Version_R ApiVersion()
        {
            var data = new byte[sizeof(Version_S)];
            unsafe
            {
                fixed (byte* pPtr = data)
                {
                    Version_S* ptr = (Version_S*)pPtr;
                    *ptr = new Version_S();
                    ptr->SOT.DL = 0;
                    ptr->EOT.CRC = Util.CRC(pPtr + 1, data.Length - sizeof(EOT) - 1);
                }
            }
            using (var w = CreateWait((w, sot) => sot.MI == 0 && sot.MP == 0))
            {
                Send(data);
                var bytes = w.WaitResult(10000, false);
                if (bytes != null)
                {
                    unsafe
                    {
                        fixed (byte* pPtr = bytes)
                        {
                            Version_R* ptr = (Version_R*)pPtr;
                            return *ptr;
                        }
                    }
                }
                else
                    throw new HttpStatusCodeException(HttpStatusCode.Forbidden);
            }
        }
    }
}
