/*
 * Accepts TCP clients, reads length-prefixed frames from each on its own async reader, and routes
 * deserialized messages to registered services by contract ID. Start launches an accept loop, one
 * outbox sender thread and up to four dispatcher threads. Readers and callers only enqueue: socket
 * writes run on the sender and service calls run on the dispatchers. A client's messages are
 * ignored until a Handshake frame has set its negotiated API version, which then picks the
 * serializer used in both directions. Shutdown cancels the shared token, completes both queues so
 * their consumers drain and exit, stops the listener and drops every client without raising
 * disconnect events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Remoting
{
    /// <summary>
    /// A queued outgoing frame tied to the client whose stream the outbox sender writes it to.
    /// </summary>
    class ServerOutBoxItem : OutboxItem
    {
        public BasicClientInfo Client;

        public ServerOutBoxItem(BasicClientInfo client, byte[] bytes, TransportDirective directive)
            : base(bytes, directive)
        {
            Client = client;
        }
    }

    class BasicClientInfo : ClientInfo
    {
        TcpClient _tcpClient;
        public TcpClient TcpClient
        {
            get { return _tcpClient; }
            set
            {
                _tcpClient = value;
                // Keeps EndPoint in step with the socket; a null client or socket leaves EndPoint
                // null rather than throwing.
                EndPoint = value?.Client?.RemoteEndPoint;
            }
        }
        public NetworkStream Stream { get; set; }
    }

    public class BasicTcpServer : ServerTransport, IServerTransport
    {
        string _appVersion;
        TcpListener tcpListener;
        ContractHelper _contractHelper;
        /// <summary>
        /// Keyed by ContractID; TryAdd ignores a second registration under the same ID, so the
        /// first service stays.
        /// </summary>
        ConcurrentDictionary<string, RemotableService> _services = new ConcurrentDictionary<string, RemotableService>();
        /// <summary>
        /// Maps a singleton service name to its service's ContractID, and is copied into every
        /// handshake response.
        /// </summary>
        ConcurrentDictionary<string, string> _serviceSingletons = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Set by Shutdown; once set, the accept and dispatcher loops stop checking for more work,
        /// and connect, disconnect and message-received events are no longer raised.
        /// </summary>
        CancellationTokenSource _cancelToken = new CancellationTokenSource();
        /// <summary>
        /// Frames from any thread wait here and only MessageOutboxSender takes them, so whole
        /// frames never interleave on a client's stream.
        /// </summary>
        BlockingCollection<ServerOutBoxItem> _outbox = new BlockingCollection<ServerOutBoxItem>();
        /// <summary>
        /// Service calls queued by readers and run by the dispatcher threads, which keeps service
        /// work off the socket readers.
        /// </summary>
        BlockingCollection<Action> _serviceMessageQueue = new BlockingCollection<Action>();

        /// <summary>
        /// Live clients by ID; an entry exists from the start of its reader until RemoveClient
        /// takes it out.
        /// </summary>
        ConcurrentDictionary<int, BasicClientInfo> _clients = new ConcurrentDictionary<int, BasicClientInfo>();

        public BasicTcpServer(APIInfo apiInfo, string appVersion)
        {
            APIInfo = apiInfo;
            _appVersion = appVersion;
            // The server-side helper hands out the serializer for each negotiated API version.
            _contractHelper = ContractHelper.Helpers[ConstructType.Server];
        }

        public void Start(int port, bool allowExternalConnections = false)
        {
            // Loopback by default, so only local processes can connect unless external connections
            // are asked for.
            var addr = allowExternalConnections ? IPAddress.Any : IPAddress.Loopback;
            tcpListener = new TcpListener(addr, port);
            #pragma warning disable CS4014 // Because this call is not awaited
            Task.Factory.StartNew(ListenForClients, TaskCreationOptions.LongRunning)
                .ContinueWith(t => ContextExceptionEvent?.Invoke(this, t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            Task.Factory.StartNew(MessageOutboxSender, TaskCreationOptions.LongRunning)
                .ContinueWith(t => ContextExceptionEvent?.Invoke(this, t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            // One dispatcher per processor, capped at four; a two-core machine gets two.
            for (int i = 0; i < Math.Min(4, Environment.ProcessorCount); i++)
            {
                // Copied so each closure gets its own number rather than the shared loop
                // variable's final value.
                var currentCount = i;
                Task.Factory.StartNew(() => ServiceMessageDispatcher(currentCount + 1), TaskCreationOptions.LongRunning)
                    .ContinueWith(t => ContextExceptionEvent?.Invoke(this, t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
            #pragma warning restore CS4014
        }
        public void Shutdown()
        {
            _cancelToken.Cancel();
            // Completing the queues lets their consuming loops finish what is already queued and
            // then end; later sends are dropped by the IsAddingCompleted check.
            _outbox.CompleteAdding();
            _serviceMessageQueue.CompleteAdding();
            if (tcpListener != null)
            {
                tcpListener.Stop();
                tcpListener = null;
            }
            // Runs after cancellation, so RemoveClient raises no disconnect events here.
            RemoveAllClients();
		}
        public void Dispose() => Shutdown();
        #region Services
        public void UnregisterRemotable(RemotableService service)
        {
            RemotableService s;
            _services.TryRemove(service.ContractID, out s);
        }
        public void RegisterRemotable(RemotableService service)
        {
            _services.TryAdd(service.ContractID, service);
        }
        public void RegisterAsServiceSingleton(string serviceName, RemotableService service)
        {
            // A name already present keeps its first ContractID.
            _serviceSingletons.TryAdd(serviceName, service.ContractID);
        }
        public void StopListeningForClients()
        {
            // Stops accepting but leaves the field set, so IsOpen stays true and connected clients
            // keep being served.
            tcpListener?.Stop();
        }
        public IReadOnlyDictionary<string, string> GetServiceSingletons()
        {
            // A copy, so later registrations do not show up in what the caller holds.
            return new Dictionary<string, string>(_serviceSingletons);
        }
        #endregion

        void ServiceMessageDispatcher(int threadNum)
        {
            Thread.CurrentThread.Name = "Remoting/TcpServer/ServiceMessageDispatcher/Thread_" + threadNum;
            // The inner loop blocks on the queue and only returns once Shutdown has completed it
            // and it is empty, so this check matters mainly at shutdown.
            while (!_cancelToken.IsCancellationRequested)
            {
                foreach (var action in _serviceMessageQueue.GetConsumingEnumerable())
                {
                    try
                    {
                        action.Invoke();
                    }
                    catch (Exception e)
                    {
                        // A failing service call is reported and the dispatcher moves on to the
                        // next action.
                        ContextExceptionEvent?.Invoke(this, e);
                    }
                }
            }
        }

        #region Client
        public event ClientMessageReceivedHandler MessageReceivedEvent;
        public event Action<Message> TraceMessage;
        public event EventHandler<Exception> ContextExceptionEvent;
        public event SocketEventHandler SocketEventOccured;
        public event ClientChangedHandler ClientDisconnectedEvent;
        public event ClientChangedHandler ClientConnectedEvent;
        public event ClientChangedHandler ClientConnectionStartedEvent;

        async Task ListenForClients()
        {
            Thread.CurrentThread.Name = "Remoting/TcpServer/ClientConnectListener";
            try
            {
                tcpListener.Start();
                // Stopping the listener ends a pending accept with an exception; socket, disposal
                // and cancellation errors just end the loop, and any other error is reported
                // unless shutting down.
                try
                {
                    while (!_cancelToken.IsCancellationRequested)
                    {
                        var client = await tcpListener.AcceptTcpClientAsync();
                        // Raised with a separate ClientInfo that holds only the remote endpoint,
                        // before the reader registers the client.
                        ClientConnectionStartedEvent?.Invoke(new ClientInfo() {EndPoint = client.Client.RemoteEndPoint});
						#pragma warning disable 4014
						// Not awaited, so the loop goes straight back to accepting while this
						// client is read on its own.
						ClientReader(client);
						#pragma warning restore 4014
                    }
                }
                catch (SocketException) { }

            }
            catch (ObjectDisposedException) { }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                if (!_cancelToken.IsCancellationRequested)
                    ContextExceptionEvent?.Invoke(this, e);
            }
            finally
            {
                // Stops the listener on every exit path; the field may already be null after
                // Shutdown.
                tcpListener?.Stop();
            }
        }

        async Task ClientReader(TcpClient tcpClient)
        {
            var clientStream = tcpClient.GetStream();
			BasicClientInfo clientInfo = new BasicClientInfo
			{
			    TcpClient = tcpClient,
			    Stream = clientStream
			};
		    // If a client with this ID is already listed, the reader reports it and ends without
		    // reading.
		    if (!_clients.TryAdd(clientInfo.ID, clientInfo))
		    {
		        ContextExceptionEvent?.Invoke(this, new Exception("Could not add new client to server client dictionary"));
		        return;
		    }

			// Header layout matches WriteFrame: byte 0 is the directive and bytes 1 to 4 are the
			// body length. For example, 02 0A 00 00 00 on a little-endian machine is a Message
			// frame with a 10-byte body.
			byte[] headerBytes = new byte[5];
			while (true)
			{
				try
				{
					var ret = await TransportHelper.ReadBytesAsync(clientStream, headerBytes, headerBytes.Length).ConfigureAwait(false);
				    // ReadBytesAsync returns -1 when the stream ends or is disposed, which ends
				    // this client.
				    if (ret == -1) //Connection closed by the client (_tcpClient casued exception)
                        break;
				    var directive = (TransportDirective) headerBytes[0];
				    var messageSize = BitConverter.ToInt32(headerBytes, 1);
				    // A negative length or one above 16 MiB drops the connection instead of
				    // allocating; zero is allowed and gives an empty body.
				    if (messageSize < 0 || messageSize > TransportHelper.MaxFrameLength)
				        break;
				    var bytes = new byte[messageSize];
				    ret = await TransportHelper.ReadBytesAsync(clientStream, bytes, messageSize).ConfigureAwait(false);
                    if (ret == -1) //Connection closed by the client (_tcpClient casued exception)
                        break;

				    FireSocketEvent(SocketEventType.Received, null, messageSize);
				    if (directive == TransportDirective.Message)
				    {
				        // Until a handshake succeeds the client has no serializer, so the message
				        // is dropped and a handshake is started instead.
				        if (clientInfo.NegotiatedAPI <= 0)
				        {
				            InitHandshake(clientInfo.ID);
				            continue;
                        }

				        var serializer = _contractHelper.GetSerializer(clientInfo.NegotiatedAPI);
				        Message message = Message.Deserialize(serializer, bytes);
				        TraceMessage?.Invoke(message);

				        // TraceMessage has already been raised, so trace handlers can receive
				        // null.
				        if (message == null)
				            continue;

				        RemotableService service;
				        if (_services.TryGetValue(message.Contract, out service))
				        {
				            // A request that arrives carrying an error is answered with that error
				            // and never reaches the service; responses that carry errors still go
				            // to the service.
				            if (message.Error != null && message.Type != MessageType.Response)
				            {
				                var response = Message.CreateResponse(message, message.Error);
				                SendMessageAsync(clientInfo.ID, response);
				            }
				            else
				            {
				                // The service runs on a dispatcher thread, so with several
				                // dispatchers, messages from one client may be handled
				                // concurrently and out of order.
				                _serviceMessageQueue.TryAdd(() => service.OnMessageReceived(clientInfo, message));
				            }
				        }
				        else if (message.Type != MessageType.EventUnscubscribe)
				        {
				            // Unknown contracts get a ServiceNotFoundException response, except
				            // unsubscribe requests, which are dropped silently.
				            var response = Message.CreateResponse(message);
				            var serviceNotFoundEx = new ServiceNotFoundException(message);
				            response.Error = new RemoteError(serviceNotFoundEx);
				            SendMessageAsync(clientInfo.ID, response);
				        }
				        // MessageReceivedEvent is raised for known and unknown contracts alike,
				        // but not once shutdown has begun.
				        if (_cancelToken.IsCancellationRequested)
				            continue;

				        MessageReceivedEvent?.Invoke(clientInfo, message);
				    }
				    else if (directive == TransportDirective.Handshake)
				    {
				        // A body that does not parse is ignored and the client stays unnegotiated.
				        var handshake = HandshakeRequest.Deserialize(bytes);
				        if (handshake != null)
				            DoHandshakeResponse(clientInfo, handshake);
				    }
				}
				catch (IOException)
				{
                    //Do nothing
				}
				catch (Exception e)
				{
				    if (!_cancelToken.IsCancellationRequested)
				        ContextExceptionEvent?.Invoke(this, e);
				    // Any other exception ends this client's reader, and the client is removed
				    // below.
				    break;
				}
            }
            // Reached on every exit from the loop; closes the stream and raises
            // ClientDisconnectedEvent if this call is the one that removed the entry.
            RemoveClient(clientInfo);
        }

        void FireSocketEvent(SocketEventType type, string message, int bytes, int outboxItems = 0)
        {
            if(SocketEventOccured != null)
                SocketEventOccured(type, message, bytes ,outboxItems);
        }

        void MessageOutboxSender()
        {
            Thread.CurrentThread.Name = "Remoting/TcpServer/OutboxSender";
            try
            {
                foreach (var outboxItem in _outbox.GetConsumingEnumerable())
                {
                    SendServerOutboxItem(outboxItem);
                }
            }
            catch (OperationCanceledException) { }
        }
        void SendServerOutboxItem(ServerOutBoxItem item)
        {
            try
            {
                TransportHelper.WriteFrame(item.Client.Stream, item.Directive, item.Bytes);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                return; // The client is gone, its reader removes it
            }
            // The last argument is how many frames are still waiting after this one.
            FireSocketEvent(SocketEventType.Sent, null, item.Bytes?.Length ?? 0, _outbox.Count);
        }
        void RemoveAllClients()
        {
            // Takes clients one at a time until none remain; a reader removing the same entry at
            // once is harmless, because only a successful TryRemove raises the event.
            while (_clients.Count > 0)
            {
                RemoveClient(_clients.Values.FirstOrDefault());
            }
        }
        void RemoveClient(BasicClientInfo client)
        {
            try
            {
                // Errors from an already closed stream are ignored.
                client.Stream.Dispose();
            }catch {}
            BasicClientInfo s;
            // The event fires only for the call that actually removed the entry, so a client is
            // reported gone once, and never during shutdown.
            if (_clients.TryRemove(client.ID, out s) && ClientDisconnectedEvent != null &&
                !_cancelToken.IsCancellationRequested)
                ClientDisconnectedEvent.Invoke(client);
        }

        void DoHandshakeResponse(ClientInfo client, HandshakeRequest handshake)
        {
            // A NegotiatedAPI of zero or less means no version was agreed; the client keeps
            // ignoring messages and the Error text is what gets logged.
            var response = NegotiateHandshake(handshake);
            response.AppVersion = _appVersion;
            if (response.NegotiatedAPI > 0)
            {
                // Storing the version here is what lets later Message frames from this client be
                // deserialized.
                client.NegotiatedAPI = response.NegotiatedAPI;
                response.ClientID = client.ID;
            }
            // Each response carries a snapshot of the singleton names registered so far.
            response.ServiceSingletons = new Dictionary<string, string>(_serviceSingletons);
            if (SocketEventOccured != null)
            {
                var msg = "Handshake: ";
                if (response.NegotiatedAPI > 0)
                    msg += "Negoiated version " + response.NegotiatedAPI;
                else
                    msg += response.Error;
                FireSocketEvent(SocketEventType.General, msg, 0);
            }
            SendMessageAsync(client.ID, response.Serialize(), TransportDirective.Handshake);
            // Raised after the response is queued, whether or not a version was agreed.
            if(ClientConnectedEvent != null && !_cancelToken.IsCancellationRequested)
                ClientConnectedEvent.Invoke(client);
        }

        void InitHandshake(int clientID)
        {
            if(SocketEventOccured != null) 
                SocketEventOccured.Invoke(SocketEventType.General, "Init Handshake", 0, 0);
            // A Handshake frame with no body: only the five header bytes, with length 0.
            SendMessageAsync(clientID, null, TransportDirective.Handshake);
        }

        BasicClientInfo GetClientInfo(int clientID)
        {
            BasicClientInfo client = null;
            _clients.TryGetValue(clientID, out client);
            return client;
        }

        /// <summary>
        /// Serializes with the client's negotiated version, queues the frame and returns at once;
        /// an unknown client ID is ignored.
        /// </summary>
        public void SendMessageAsync(int clientID, Message message)
        {
            var client = GetClientInfo(clientID);
            if (client == null)
                return;

            var serializer = _contractHelper.GetSerializer(client.NegotiatedAPI);
            SendMessageAsync(clientID, message.Serialize(serializer), TransportDirective.Message);
            FireSocketEvent(SocketEventType.SendingMessage, message.FunctionName, 0);
        }

        void SendMessageAsync(int clientID, byte[] bytes, TransportDirective directive)
        {
            var client = GetClientInfo(clientID);
            // Frames for clients already gone, or queued after Shutdown, are dropped silently.
            if (client == null || _outbox.IsAddingCompleted)
                return;
            _outbox.Add(new ServerOutBoxItem(client, bytes, directive));
        }

        /// <summary>
        /// Which client counts as first depends on dictionary order, which is not defined.
        /// </summary>
        public ClientInfo FirstClient => _clients.Count > 0 ? _clients.FirstOrDefault().Value : null;
        public int ClientCount => _clients.Count;
        /// <summary>
        /// True from Start until Shutdown; StopListeningForClients does not change it.
        /// </summary>
        public bool IsOpen => tcpListener != null;



        #endregion
    }
}
