/*
 * Kinds of transport activity reported through SocketEventOccured.
 */
using System.Net.Sockets;

namespace Remoting
{
    public enum SocketEventType
    {
        Sent = 0,
        Received,
        General,
        SendingMessage
    }
}
