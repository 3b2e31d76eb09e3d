/*
 * Opens a Magneto client's stream to the hub and checks the hub's first reply before handing the
 * socket to the base class. Connect builds the stream URI from the identity fields and the last
 * received message, gets a WebSocket from the caller's factory using the base cancellation source,
 * and reads one frame. A close frame becomes a ClientRejectedException. Otherwise a single
 * complete binary frame must carry a StreamConnectionResult byte equal to Success before
 * StartMessageReaderWriter runs. Connect may only be called while Status is PendingConnection.
 */
using MagHubShared.Messaging.Messages.MagnetoMessages;
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using MagHubShared.Serialization;

namespace MagHubShared.ClientConnection
{
    public class MagnetoConnection : ClientConnection
    {
        #region contructor

        public MagnetoConnection(
            string uniqueID,
            string key,
            string machineID,
            string version,
            long lastMsgReceived,
            CancellationToken cancelToken)
            : base(uniqueID, key, machineID, version, lastMsgReceived, cancelToken) { }

        #endregion contructor

        public async Task Connect(Uri hubEndPoint, Func<Uri, CancellationToken, Task<WebSocket>> webSocketFactory)
        {
            try
            {
                // Only PendingConnection passes; any other status throws before a socket is
                // requested.
                if (Status != ClientConnectionStatus.PendingConnection)
                {
                    var exception = new Exception("Already " + (IsConnected ? "connected" : "closed"));
                    AddExtendedExceptionData(exception);
                    throw exception;
                }

                Uri uri = ApiUriBuilder.CreateMagnetoStreamUri(
                    hubEndPoint,
                    UniqueID,
                    Key,
                    MachineID,
                    Version,
                    LastMessageReceived);

                WebSocket webSocket = await webSocketFactory(uri, _cancelTokenSrc.Token);

                // The first reply must fit in these 50000 bytes; a longer one arrives with
                // EndOfMessage false and fails the check below.
                ArraySegment<byte> buffer = new ArraySegment<byte>(new byte[50000]);

                WebSocketReceiveResult result = await webSocket.ReceiveAsync(
                    buffer,
                    _cancelTokenSrc.Token);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A close description that parses as rejection JSON keeps the hub's own Reason
                    // and Message; anything else falls through to the generic UnknownFailure
                    // rejection.
                    var clientRejection = ClientRejectionMessage.TryDeserializeJson(result.CloseStatusDescription);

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

                // A Count below sizeof(byte) means an empty payload, so at least one byte must be
                // present before the result code is read.
                if (result.MessageType != WebSocketMessageType.Binary
                    || result.Count < sizeof(byte)
                    || !result.EndOfMessage)
                {
                    var exception = new Exception("Unexpected initialize message");
                    AddExtendedExceptionData(exception);
                    throw exception;
                }

                // Only the first byte is read. For example, a frame holding byte 10 gives Success,
                // while 60 gives BadAuthenticationCredentials and throws below with UnknownFailure
                // as the reason and the code named in the message.
                StreamConnectionResult connectionResult =
                    (StreamConnectionResult)buffer.Array[0];

                if (connectionResult != StreamConnectionResult.Success)
                {
                    throw new ClientRejectedException(
                        StreamConnectionResult.UnknownFailure,
                        $"Unexpected connection status result code {connectionResult}");
                }

                // -1 is passed where SentinelConnection passes the SentinelID from its handshake
                // response.
                StartMessageReaderWriter(-1L, webSocket);
            }
            finally
            {
                // Runs on success and on every exception: if IsConnected is still false, Close is
                // called.
                if (!IsConnected)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Exception.Data.Add throws on a key that already exists, so this is called once per
        /// freshly created exception.
        /// </summary>
        private void AddExtendedExceptionData(Exception ex)
        {
            ex.Data.Add("MagnetoUniqueID", UniqueID);
            ex.Data.Add("MagnetoKey", Key);
            ex.Data.Add("MachineID", MachineID);
        }
    }
}
