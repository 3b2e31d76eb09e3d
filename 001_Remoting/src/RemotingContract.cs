/*
 * Declares which side of a connection a construct belongs to, and the delegate shapes used for
 * transport events, serialization and event callbacks.
 */
using System;

namespace Remoting
{
    public enum ConstructType
    {
        Unknown = 0,
        Client = 1,
        Server = 2,
        /// <summary>
        /// Combines both flags, giving 3.
        /// </summary>
        All = Client | Server
    }
    public delegate void SocketEventHandler(SocketEventType type, string eventMessage, int bytes, int outboxItems);
    public delegate void MessageReceivedHandler(Message message);
    public delegate void ClientMessageReceivedHandler(ClientInfo info, Message message);
    public delegate byte[] SerializeFunc(object obj);
    public delegate object DeserializeFunc(Type type, byte[] bytes);
    public delegate void EventCallbackHandler(string eventName, object[] args);
    public delegate void ClientChangedHandler(ClientInfo client);
    public delegate void ConnectionChangedHandler(IClientTransport transport, ConnectionState state);

}
