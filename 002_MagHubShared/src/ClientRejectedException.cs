using System;

namespace MagHubShared
{
    /// <summary>
    /// The hub refused the client's stream
    /// </summary>
    public class ClientRejectedException : Exception
    {
        public StreamConnectionResult Reason { get; }

        public ClientRejectedException(StreamConnectionResult reason, string message) : base(message)
        {
            Reason = reason;
        }
    }
}
