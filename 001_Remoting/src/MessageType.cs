/*
 * Kinds of remoting message, from calls and events to responses.
 */
namespace Remoting
{
    public enum MessageType
    {
        InvokeFunction = 0,
        EventSubscribe,
        EventUnscubscribe,
        InvokeEvent,
        Response,
        ServerNotification
    }
}
