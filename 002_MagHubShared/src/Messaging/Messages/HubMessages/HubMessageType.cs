/*
 * Byte codes for hub message kinds, plus the client platforms numbered from zero.
 */
using System;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    [Obfuscation(ApplyToMembers = true)]
    public enum HubMessageType : Byte
    {
        /// <summary>
        /// The count starts at 1 and each following member counts up: SessionDeleted is 2,
        /// ClientDetails 10 and DeactivateClient 14, so zero names no message.
        /// </summary>
        OnlineStatusChange = 1,
        SessionDeleted,
        SentinelDeleted,
        NotificationAboutOfflineSentinel,
        CreateNewSession,
        SessionSyncCompleted,
        AdminSessionAppropriation,
        BetaEnded,
        UpdateClientVersion,
        ClientDetails,
        ClientVersionInstaller,
        ClientDetailsRequest,
        Heartbeat,
        DeactivateClient
    }

    [Obfuscation(ApplyToMembers = true)]
    public enum ClientPlatform : byte
    {
        None,
        Windows,
        macOS,
        iOS
    }
}
