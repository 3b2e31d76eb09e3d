/*
 * Byte codes for Sentinel message kinds, plus the reasons a session can be refused, from None 0 to
 * DNSResolution 7.
 */
using System;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    [Obfuscation(ApplyToMembers = true)]
    public enum SentinelMessageType : Byte
    {
        /// <summary>
        /// Numbering starts at 7, so CreateNewSessionResult is 8, LndRequestAccepted 9 and LndData
        /// 10.
        /// </summary>
        BatchUpdate = 7,
        CreateNewSessionResult,
        LndRequestAccepted,
        LndData
    }

    [Obfuscation(ApplyToMembers = true)]
    public enum SessionRefusedReason : byte
    {
        None,
        SessionLimitReached,
        NoCloudConnectAccount,
        LicenseNotEntitled,
        LicenseEntitlementError,
        AgentOffline,
        AgentError,
        DNSResolution
    }
}
