using System.Reflection;
using Obfuscation = System.Reflection.ObfuscationAttribute;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    public interface ISentinelMessageIncrementingData
    {
        long ObjectID { get; }
    }
}
