/*
 * Exposes a read-only 64-bit ObjectID on Sentinel message data.
 */
using System.Reflection;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    public interface ISentinelMessageIncrementingData
    {
        long ObjectID { get; }
    }
}
