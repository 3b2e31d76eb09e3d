/*
 * Frame kind, stored as the first byte of every frame header.
 */
namespace Remoting
{
    public enum TransportDirective : byte
    {
        Unknown = 0,
        Handshake = 1,
        Message = 2
    }
}
