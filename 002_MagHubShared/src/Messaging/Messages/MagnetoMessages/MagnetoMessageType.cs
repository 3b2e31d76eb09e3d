/*
 * Byte codes for Magneto message kinds, starting at 1, so zero is unused.
 */
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    [Obfuscation(ApplyToMembers = true)]
    public enum MagnetoMessageType : Byte
    {
        /// <summary>
        /// Each following member counts up from here: SyncSessionRequest is 7, SessionSyncAck 10
        /// and FinalHopOnlyMessage 13.
        /// </summary>
        CreateNewSession = 1,
        Start,
        Pause,
        Close,
        SetTraceInterval,
        SetSettings,
        SyncSessionRequest,
        LndRequest,
        LndStop,
        SessionSyncAck,
        RegisteredSessions,
        SubmitSupportTicket,
        FinalHopOnlyMessage
    }
}
