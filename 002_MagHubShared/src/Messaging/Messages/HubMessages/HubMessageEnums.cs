/*
 * Byte-backed enums naming the two client kinds and the reasons a session can be deleted, each
 * numbered from zero in declaration order.
 */
using System;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [Obfuscation(ApplyToMembers = true)]
    public enum ClientType : Byte
    {
        Sentinel,
        Magneto
    }

    [Obfuscation(ApplyToMembers = true)]
    public enum SessionDeleteReason : Byte
    {
        Regular,
        AccountManager,
        ClientDeleted,
        Admin
    }
}
