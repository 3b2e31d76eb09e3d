/*
 * Byte tag for a message's top-level category: hub, Sentinel or Magneto, numbered 1 to 3, so zero
 * matches no category.
 */
using System.Reflection;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
namespace MagHubShared.Messaging.Messages
{
    [Obfuscation(ApplyToMembers = true)]
    public enum MagHubMessageRootType : byte
    {
        HubMessage = 1,
        SentinelMessage = 2,
        MagnetoMessage = 3,
    }
}
