using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using MagHubShared;
using MagHubShared.ClientConnection;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Serialization;
using Stubs;
using Xunit;

namespace BackEnd.Tests
{
    public class MagHubConnectionTests : IDisposable
    {
        readonly HubStandIn _hub;
        readonly Uri _hubEndPoint;

        public MagHubConnectionTests()
        {
            var port = Loopback.FreePort();
            _hub = new HubStandIn("http://127.0.0.1:" + port + "/");
            _hub.AddClient(ClientType.Sentinel, "sentinel-1", "key-1", "machine-1");
            _hub.AddClient(ClientType.Magneto, "magneto-1", "key-2", "machine-1");
            _hubEndPoint = new Uri("ws://127.0.0.1:" + port + "/");
        }

        public void Dispose() => _hub.Dispose();

        static async Task<WebSocket> Open(Uri uri, CancellationToken token)
        {
            var webSocket = new ClientWebSocket();
            await webSocket.ConnectAsync(uri, token);
            return webSocket;
        }

        [Fact]
        public async Task SentinelConnectsAndCloses()
        {
            var sentinel = new SentinelConnection("sentinel-1", "key-1", "machine-1", "1.0", 0, CancellationToken.None);
            var response = await sentinel.Connect(_hubEndPoint, Open);
            Assert.Equal(1, response.SentinelID);
            Assert.Equal(1, sentinel.ID);
            Assert.True(sentinel.IsConnected);
            sentinel.Close();
            Assert.Equal(ClientConnectionStatus.Closed, sentinel.Status);
        }

        [Fact]
        public async Task SentinelWithWrongKeyIsRejected()
        {
            var sentinel = new SentinelConnection("sentinel-1", "wrong", "machine-1", "1.0", 0, CancellationToken.None);
            var ex = await Assert.ThrowsAsync<ClientRejectedException>(() => sentinel.Connect(_hubEndPoint, Open));
            Assert.Equal(StreamConnectionResult.BadAuthenticationCredentials, ex.Reason);
            Assert.Equal(ClientConnectionStatus.Closed, sentinel.Status);
        }

        [Fact]
        public async Task MagnetoConnectsOnce()
        {
            var magneto = new MagnetoConnection("magneto-1", "key-2", "machine-1", "1.0", 0, CancellationToken.None);
            await magneto.Connect(_hubEndPoint, Open);
            Assert.True(magneto.IsConnected);
            Assert.Equal("Already connected", (await Assert.ThrowsAsync<Exception>(() => magneto.Connect(_hubEndPoint, Open))).Message);
        }

        [Fact]
        public async Task ConnectionClosesWhenTheHubClosesTheStream()
        {
            var magneto = new MagnetoConnection("magneto-1", "key-2", "machine-1", "1.0", 0, CancellationToken.None);
            await magneto.Connect(_hubEndPoint, Open);
            _hub.Dispose();
            Loopback.Eventually(() => magneto.Status == ClientConnectionStatus.Closed);
        }

        [Fact]
        public void SerializerPacksAndUnpacksByTypeGenericAndStream()
        {
            var response = new SentinelConnectionHandshakeResponse { ConnectionResult = StreamConnectionResult.Success, SentinelID = 42 };
            var bytes = Serializer.Instance.Pack(response);
            Assert.Equal(bytes, Serializer.Instance.Pack(typeof(SentinelConnectionHandshakeResponse), response));
            Assert.Equal(42, ((SentinelConnectionHandshakeResponse)Serializer.Instance.Unpack(typeof(SentinelConnectionHandshakeResponse), bytes)).SentinelID);
            Assert.Equal(42, Serializer.Instance.Unpack<SentinelConnectionHandshakeResponse>(bytes).SentinelID);
            Assert.Equal(42, Serializer.Instance.Unpack<SentinelConnectionHandshakeResponse>(new MemoryStream(bytes)).SentinelID);
        }
    }
}
