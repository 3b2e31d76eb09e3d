/*
 * Opens a Sentinel client's stream to the hub, validates the hub's handshake and returns it to the
 * caller. Connect builds the stream URI from the identity fields and the last received message,
 * gets a WebSocket from the caller's factory, and reads one message deserialized as
 * SentinelConnectionHandshakeResponse through Serializer.Instance. A close frame becomes a
 * ClientRejectedException. A binary, complete, non-null response must report Success, and its
 * SentinelID is then passed to StartMessageReaderWriter. Unlike MagnetoConnection, Status is not
 * checked before connecting.
 */
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Serialization;
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace MagHubShared.ClientConnection
{
    public class SentinelConnection : ClientConnection
    {
        public SentinelConnection(
            string uniqueID,
            string key,
            string machineID,
            string version,
            long lastMsgReceived,
            CancellationToken cancelToken)
            : base(uniqueID, key, machineID, version, lastMsgReceived, cancelToken) { }

        public async Task<SentinelConnectionHandshakeResponse> Connect(
            Uri hubEndPoint,
            Func<Uri, CancellationToken, Task<WebSocket>> webSocketFactory)
        {
            try
            {
                Uri uri = ApiUriBuilder.CreateSentinelStreamUri(
                    hubEndPoint,
                    UniqueID,
                    Key,
                    MachineID,
                    Version,
                    LastMessageReceived);

                WebSocket webSocket = await webSocketFactory(uri, _cancelTokenSrc.Token);

                // The extension returns a tuple of the raw receive result and the deserialized
                // object; 1024 * 10 = 10240 is passed as its size argument.
                var receiveResult =
                    await webSocket.ReceiveAsync<SentinelConnectionHandshakeResponse>(
                        Serializer.Instance,
                        _cancelTokenSrc.Token,
                        1024 * 10);

                var responseObject = receiveResult.Item2;
                var result = receiveResult.Item1;

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Rejection JSON in the close description keeps the hub's own Reason; any
                    // other description yields the generic UnknownFailure rejection.
                    var clientRejection =
                        ClientRejectionMessage.TryDeserializeJson(result.CloseStatusDescription);

                    if (clientRejection != null)
                    {
                        var exceptionNoCredentials =
                            new ClientRejectedException(clientRejection.Reason, clientRejection.Message);
                        AddExtendedExceptionData(exceptionNoCredentials);
                        throw exceptionNoCredentials;
                    }

                    var exception =
                        new ClientRejectedException(
                            StreamConnectionResult.UnknownFailure,
                            string.Format("Unknown rejection {0} {1}",
                                result.CloseStatus ?? WebSocketCloseStatus.Empty,
                                result.CloseStatusDescription ?? string.Empty));
                    AddExtendedExceptionData(exception);
                    throw exception;
                }

                // A null response object, a text frame or a message split over several frames is
                // treated as a malformed handshake.
                if (result.MessageType != WebSocketMessageType.Binary
                    || responseObject == null
                    || !result.EndOfMessage)
                {
                    var exception = new Exception("Unexpected initialize message");
                    AddExtendedExceptionData(exception);
                    throw exception;
                }

                // For example, TempBanned (40) throws here with UnknownFailure as the reason and
                // TempBanned named in the message.
                if (responseObject.ConnectionResult != StreamConnectionResult.Success)
                {
                    var exception =
                        new ClientRejectedException(
                            StreamConnectionResult.UnknownFailure,
                            string.Format("Unexpected connection status result code {0}", responseObject.ConnectionResult));
                    AddExtendedExceptionData(exception);
                    throw exception;
                }

                // StartMessageReaderWriter runs before the return, so the caller gets the response
                // only after the reader and writer have been started.
                StartMessageReaderWriter(responseObject.SentinelID, webSocket);
                return responseObject;
            }
            finally
            {
                // On success or on any exception, a connection whose IsConnected is still false is
                // closed.
                if (!IsConnected)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Also records ID. Each key is added once per new exception, since Data.Add throws on a
        /// duplicate key.
        /// </summary>
        private void AddExtendedExceptionData(Exception exception)
        {
            exception.Data.Add("SentinelUniqueID", UniqueID);
            exception.Data.Add("SentinelID", ID);
            exception.Data.Add("SentinelKey", Key);
            exception.Data.Add("MachineID", MachineID);
        }
    }
}
