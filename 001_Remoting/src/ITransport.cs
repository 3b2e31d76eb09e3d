/*
 * Contracts for the two ends of a connection. The client side sends messages and reports
 * connection changes. The server side addresses each send by client ID and reports connects and
 * disconnects. Both sides expose the same trace and exception events. ISerializeProcessor receives
 * a version and a phase around each serialization step.
 */
using System;

namespace Remoting
{
    public interface IClientTransport : IDisposable
    {
        event Action<Message> TraceMessage;
        event MessageReceivedHandler MessageReceivedEvent;
        event EventHandler<Exception> ContextExceptionEvent;
        event ConnectionChangedHandler ConnectionChangedEvent;

        void SendMessageAsync(Message message);
        bool IsConnected { get; }
        string GetAddress();
        void Disconnect();
        void RegisterRemotable(Remotable service);
        void UnregisterRemotable(Remotable service);
        void DispatchAction(Action action);
        string GetSingletonServiceIDByName(string name);
    }
    public interface IServerTransport : IDisposable
    {
        event Action<Message> TraceMessage;
        event ClientMessageReceivedHandler MessageReceivedEvent;
        event EventHandler<Exception> ContextExceptionEvent;
        event SocketEventHandler SocketEventOccured;
        event ClientChangedHandler ClientDisconnectedEvent;
        event ClientChangedHandler ClientConnectedEvent;
        event ClientChangedHandler ClientConnectionStartedEvent;

        /// <summary>
        /// BasicTcpServer implements this by queueing the frame and returning at once; unknown
        /// client IDs are ignored.
        /// </summary>
        void SendMessageAsync(int clientID, Message message);
        void RegisterRemotable(RemotableService service);
        void UnregisterRemotable(RemotableService service);
        void RegisterAsServiceSingleton(string serviceName, RemotableService service);
        void Shutdown();
        void StopListeningForClients();
    }
    public interface ISerializeProcessor
    {
        void SerializePhaseChange(int version, SerializePhase phase);
    }
    public enum SerializePhase
    {
        PreSerialize,
        PostSerialize,
        PreDeserialize,
        PostDeserialize,
    }
}
