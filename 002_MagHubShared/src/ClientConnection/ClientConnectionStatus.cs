/*
 * States of a client connection; MagnetoConnection.Connect accepts only PendingConnection.
 */
namespace MagHubShared.ClientConnection
{
    public enum ClientConnectionStatus
    {
        PendingConnection,
        Syncing,
        Connected,
        Closed
    }
}
