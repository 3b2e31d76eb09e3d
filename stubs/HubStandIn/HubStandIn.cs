// Stand-in for the MagHub server, not the hub itself: the hub commands other machines and is not rebuilt here.
// It plays only the hub's part of a client's stream connection: on the two stream paths it checks the query against
// the clients it is told of, closes with a ClientRejectionMessage or writes the handshake, then holds the socket
// until the client closes it or the stand-in is disposed.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using MagHubShared;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Serialization;
using Newtonsoft.Json;

namespace Stubs
{
    public class HubStandIn : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        readonly ConcurrentDictionary<(ClientType, string), (string Key, string MachineID)> _clients = new();
        long _lastSentinelID;

        /// <summary>
        /// Listens on a loopback prefix such as "http://127.0.0.1:5000/"
        /// </summary>
        public HubStandIn(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(AcceptClients);
        }

        public void AddClient(ClientType type, string uniqueID, string key, string machineID)
        {
            _clients[(type, uniqueID)] = (key, machineID);
        }

        async Task AcceptClients()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // Disposed
                }
                _ = Serve(context);
            }
        }

        async Task Serve(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var isSentinel = path.EndsWith("/sentinel/stream");
            if (!context.Request.IsWebSocketRequest || !(isSentinel || path.EndsWith("/magneto/stream")))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            var type = isSentinel ? ClientType.Sentinel : ClientType.Magneto;
            var query = context.Request.QueryString;
            var uniqueID = query[type == ClientType.Sentinel ? ApiQueryParams.SENTINEL_UNIQUE_ID : ApiQueryParams.MAGNETO_UNIQUE_ID];
            var key = query[type == ClientType.Sentinel ? ApiQueryParams.SENTINEL_KEY : ApiQueryParams.MAGNETO_KEY];
            var webSocket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            try
            {
                if (uniqueID == null || !_clients.TryGetValue((type, uniqueID), out var client) || client.Key != key)
                {
                    await Reject(webSocket, StreamConnectionResult.BadAuthenticationCredentials, "Unknown unique ID or wrong key");
                    return;
                }
                if (client.MachineID != query[ApiQueryParams.MACHINE_ID])
                {
                    await Reject(webSocket, StreamConnectionResult.DifferentMachineID, "Registered to another machine");
                    return;
                }
                var handshake = type == ClientType.Sentinel
                    ? Serializer.Instance.Pack(new SentinelConnectionHandshakeResponse
                    {
                        ConnectionResult = StreamConnectionResult.Success,
                        SentinelID = Interlocked.Increment(ref _lastSentinelID)
                    })
                    : new[] { (byte)StreamConnectionResult.Success };
                await webSocket.SendAsync(new ArraySegment<byte>(handshake), WebSocketMessageType.Binary, true, _cancel.Token);

                var buffer = new byte[1024];
                while ((await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), _cancel.Token)).MessageType != WebSocketMessageType.Close)
                {
                }
            }
            catch (Exception)
            {
                // The client went away, or the stand-in was disposed
            }
            finally
            {
                webSocket.Dispose();
            }
        }

        Task Reject(WebSocket webSocket, StreamConnectionResult reason, string message)
        {
            var rejection = JsonConvert.SerializeObject(new ClientRejectionMessage { Reason = reason, Message = message });
            return webSocket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, rejection, _cancel.Token);
        }

        public void Dispose()
        {
            _cancel.Cancel();
            _listener.Close();
        }
    }
}
