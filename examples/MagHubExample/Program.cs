using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using MagHubShared;
using MagHubShared.ClientConnection;
using MagHubShared.Messaging.Messages.HubMessages;
using Stubs;

namespace MagHubExample
{
    public static class Program
    {
        // Usage: MagHubExample UNIQUE_ID KEY MACHINE_ID
        // The hub stand-in knows a Sentinel and a Magneto, both "demo-id" with key "demo-key" on machine "demo-machine".
        public static async Task Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using var hub = new HubStandIn("http://127.0.0.1:" + port + "/");
            hub.AddClient(ClientType.Sentinel, "demo-id", "demo-key", "demo-machine");
            hub.AddClient(ClientType.Magneto, "demo-id", "demo-key", "demo-machine");
            var hubEndPoint = new Uri("ws://127.0.0.1:" + port + "/");
            Func<Uri, CancellationToken, Task<WebSocket>> webSocketFactory = async (uri, token) =>
            {
                var webSocket = new ClientWebSocket();
                await webSocket.ConnectAsync(uri, token);
                return webSocket;
            };

            var sentinel = new SentinelConnection(args[0], args[1], args[2], "1.0", 0, CancellationToken.None);
            try
            {
                var response = await sentinel.Connect(hubEndPoint, webSocketFactory);
                Console.WriteLine("Sentinel: connected, SentinelID " + response.SentinelID);
            }
            catch (ClientRejectedException ex)
            {
                Console.WriteLine("Sentinel: rejected, " + ex.Reason + ": " + ex.Message);
            }

            var magneto = new MagnetoConnection(args[0], args[1], args[2], "1.0", 0, CancellationToken.None);
            try
            {
                await magneto.Connect(hubEndPoint, webSocketFactory);
                Console.WriteLine("Magneto: connected");
            }
            catch (ClientRejectedException ex)
            {
                Console.WriteLine("Magneto: rejected, " + ex.Reason + ": " + ex.Message);
            }

            sentinel.Close();
            magneto.Close();
        }
    }
}
