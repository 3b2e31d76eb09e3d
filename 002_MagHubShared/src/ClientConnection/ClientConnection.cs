using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace MagHubShared.ClientConnection
{
    /// <summary>
    /// A client's WebSocket stream to the hub: its credentials, its status and the socket it reads
    /// </summary>
    public abstract class ClientConnection
    {
        protected readonly CancellationTokenSource _cancelTokenSrc;
        WebSocket _webSocket;

        protected ClientConnection(
            string uniqueID,
            string key,
            string machineID,
            string version,
            long lastMsgReceived,
            CancellationToken cancelToken)
        {
            UniqueID = uniqueID;
            Key = key;
            MachineID = machineID;
            Version = version;
            LastMessageReceived = lastMsgReceived;
            _cancelTokenSrc = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
        }

        public string UniqueID { get; }
        public string Key { get; }
        public string MachineID { get; }
        public string Version { get; }
        public long LastMessageReceived { get; }
        public long ID { get; private set; }
        public ClientConnectionStatus Status { get; private set; } = ClientConnectionStatus.PendingConnection;
        public bool IsConnected => Status == ClientConnectionStatus.Connected;

        protected void StartMessageReaderWriter(long id, WebSocket webSocket)
        {
            ID = id;
            _webSocket = webSocket;
            Status = ClientConnectionStatus.Connected;
            Task.Run(ReadMessages);
        }

        async Task ReadMessages()
        {
            var buffer = new ArraySegment<byte>(new byte[1024 * 10]);
            try
            {
                while ((await _webSocket.ReceiveAsync(buffer, _cancelTokenSrc.Token)).MessageType != WebSocketMessageType.Close)
                {
                }
            }
            catch (Exception)
            {
                // The read failed or was cancelled
            }
            Close();
        }

        public void Close()
        {
            _cancelTokenSrc.Cancel();
            _webSocket?.Abort();
            Status = ClientConnectionStatus.Closed;
        }
    }
}
