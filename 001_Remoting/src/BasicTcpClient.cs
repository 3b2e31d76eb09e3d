using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Remoting
{
    /// <summary>
    /// The client counterpart of BasicTcpServer: carries the messages of Remotable proxies over one TCP connection
    /// </summary>
    public class BasicTcpClient : IClientTransport
    {
        APIInfo _apiInfo;
        string _host;
        int _port;
        TcpClient _tcpClient;
        NetworkStream _stream;
        TaskCompletionSource<bool> _handshake;
        int _negotiatedAPI;
        Dictionary<string, string> _serviceSingletons = new Dictionary<string, string>();
        int _connected;
        readonly object _sendLock = new object();
        ConcurrentDictionary<string, Remotable> _remotables = new ConcurrentDictionary<string, Remotable>();

        public event Action<Message> TraceMessage;
        public event MessageReceivedHandler MessageReceivedEvent;
        public event EventHandler<Exception> ContextExceptionEvent;
        public event ConnectionChangedHandler ConnectionChangedEvent;

        public BasicTcpClient(APIInfo apiInfo)
        {
            _apiInfo = apiInfo;
        }

        public bool IsConnected => _connected == 1;
        public int ClientID { get; private set; }

        /// <summary>
        /// Connects and completes once the server's handshake response has agreed on an API version
        /// </summary>
        public async Task Connect(string host, int port)
        {
            _host = host;
            _port = port;
            _tcpClient = new TcpClient();
            await _tcpClient.ConnectAsync(host, port).ConfigureAwait(false);
            _stream = _tcpClient.GetStream();
            _handshake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var tcpClient = _tcpClient;
            var stream = _stream;
            new Thread(() => ClientReader(tcpClient, stream)) { Name = "Remoting/TcpClient/Reader", IsBackground = true }.Start();
            SendHandshake();
            await _handshake.Task.ConfigureAwait(false);
        }

        void SendHandshake()
        {
            var request = new HandshakeRequest
            {
                RemotingVersion = 1,
                APIVersion = _apiInfo.APIVersion,
                LowestAPIVersion = _apiInfo.LowestAPIVersion
            };
            Send(request.Serialize(), TransportDirective.Handshake);
        }

        void ClientReader(TcpClient tcpClient, NetworkStream stream)
        {
            byte[] headerBytes = new byte[5];
            try
            {
                while (TransportHelper.ReadBytes(stream, headerBytes, headerBytes.Length) != -1)
                {
                    var length = BitConverter.ToInt32(headerBytes, 1);
                    if (length < 0 || length > TransportHelper.MaxFrameLength)
                        break;
                    var bytes = new byte[length];
                    if (TransportHelper.ReadBytes(stream, bytes, bytes.Length) == -1)
                        break;
                    try
                    {
                        if ((TransportDirective)headerBytes[0] == TransportDirective.Handshake)
                            ReceivedHandshake(bytes);
                        else if ((TransportDirective)headerBytes[0] == TransportDirective.Message)
                            ReceivedMessage(bytes);
                    }
                    catch (Exception e)
                    {
                        ContextExceptionEvent?.Invoke(this, e);
                    }
                }
            }
            catch (IOException) { } // Connection reset, or closed by Disconnect
            if (tcpClient != _tcpClient)
                return; // Connect has opened a new connection since
            _handshake.TrySetException(new IOException("Connection to " + GetAddress() + " closed"));
            if (Close())
                ConnectionChangedEvent?.Invoke(this, ConnectionState.ForcefullyDisconnected);
        }

        void ReceivedHandshake(byte[] bytes)
        {
            // The server asks for our handshake again
            if (bytes.Length == 0)
            {
                SendHandshake();
                return;
            }
            var response = HandshakeResponse.Deserialize(bytes);
            if (response == null)
                return;
            if (response.NegotiatedAPI <= 0)
            {
                Close();
                _handshake.TrySetException(new RemoteException(response.Error));
                return;
            }
            _negotiatedAPI = response.NegotiatedAPI;
            ClientID = response.ClientID;
            _serviceSingletons = response.ServiceSingletons ?? _serviceSingletons;
            Interlocked.Exchange(ref _connected, 1);
            _handshake.TrySetResult(true); // Before the handlers, one that throws must not leave Connect waiting
            ConnectionChangedEvent?.Invoke(this, ConnectionState.Connected);
        }

        void ReceivedMessage(byte[] bytes)
        {
            var serializer = ContractHelper.Helpers[ConstructType.Client].GetSerializer(_negotiatedAPI);
            var message = Message.Deserialize(serializer, bytes);
            TraceMessage?.Invoke(message);
            MessageReceivedEvent?.Invoke(message);
            Remotable remotable;
            if (message.Contract != null && _remotables.TryGetValue(message.Contract, out remotable))
                remotable.ReceivedMessage(message);
        }

        public void SendMessageAsync(Message message)
        {
            var serializer = ContractHelper.Helpers[ConstructType.Client].GetSerializer(_negotiatedAPI);
            Send(message.Serialize(serializer), TransportDirective.Message);
        }

        void Send(byte[] bytes, TransportDirective directive)
        {
            lock (_sendLock)
            {
                TransportHelper.WriteFrame(_stream, directive, bytes);
            }
        }

        public void RegisterRemotable(Remotable service)
        {
            _remotables[service.ContractID] = service;
        }

        public void UnregisterRemotable(Remotable service)
        {
            Remotable removed;
            _remotables.TryRemove(service.ContractID, out removed);
        }

        public void DispatchAction(Action action)
        {
            Task.Run(action);
        }

        public string GetSingletonServiceIDByName(string name)
        {
            string contractID;
            _serviceSingletons.TryGetValue(name, out contractID);
            return contractID;
        }

        public string GetAddress()
        {
            return _host + ":" + _port;
        }

        public void Disconnect()
        {
            if (Close())
                ConnectionChangedEvent?.Invoke(this, ConnectionState.GracefullyDisconnected);
        }

        /// <summary>
        /// Closes the connection, returns whether it was connected
        /// </summary>
        bool Close()
        {
            // The state first: the reader that the close wakes must not take it for a forced disconnect
            var wasConnected = Interlocked.Exchange(ref _connected, 0) == 1;
            _tcpClient?.Close();
            return wasConnected;
        }

        public void Dispose() => Disconnect();
    }
}
