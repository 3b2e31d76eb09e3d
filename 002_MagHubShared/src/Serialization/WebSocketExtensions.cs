using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace MagHubShared.Serialization
{
    public static class WebSocketExtensions
    {
        /// <summary>
        /// Receives one message of at most maxBytes: the receive result, and for a whole binary message its value unpacked
        /// </summary>
        public static async Task<Tuple<WebSocketReceiveResult, T>> ReceiveAsync<T>(
            this WebSocket webSocket,
            ISerializer serializer,
            CancellationToken cancelToken,
            int maxBytes)
        {
            var buffer = new byte[maxBytes];
            var count = 0;
            WebSocketReceiveResult result;
            do
            {
                result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer, count, maxBytes - count), cancelToken);
                count += result.Count;
            }
            while (!result.EndOfMessage && count < maxBytes && result.MessageType != WebSocketMessageType.Close);

            var value = default(T);
            if (result.MessageType == WebSocketMessageType.Binary && result.EndOfMessage)
            {
                value = serializer.Unpack<T>(new MemoryStream(buffer, 0, count));
            }
            return Tuple.Create(result, value);
        }
    }
}
