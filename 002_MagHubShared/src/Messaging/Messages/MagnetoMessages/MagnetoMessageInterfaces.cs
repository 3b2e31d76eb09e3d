/*
 * Interfaces through which Magneto messages carry the 64-bit ID of a Sentinel or of a session.
 */
using System;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    [Obfuscation(ApplyToMembers = true)]
    public interface IMagnetoMessageForSentinel
    {
        Int64 SentinelID { get; set; }
    }

    [Obfuscation(ApplyToMembers = true)]
    public interface IMagnetoMessageForSession
    {
        Int64 SessionID { get; set; }
    }
}
