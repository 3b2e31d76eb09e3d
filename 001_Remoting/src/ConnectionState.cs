/*
 * Names whether a client connection stands or how it ended.
 */
using System.Net.Sockets;

namespace Remoting
{
    public enum ConnectionState
    {
        Connected = 0,
        GracefullyDisconnected,
        ForcefullyDisconnected
    }
}
