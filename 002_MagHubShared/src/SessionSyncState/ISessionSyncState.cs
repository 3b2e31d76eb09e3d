/*
 * Holds one settable 64-bit last-ID for each kind of session data: hosts, routes, sample sets,
 * comment updates and exception bundles.
 */
using MessagePack;
using System.Reflection;

namespace MagHubShared.SessionSyncState
{
    [Obfuscation(ApplyToMembers = true)]
    public interface ISessionSyncState
    {
        long LastHostUpdateID { get; set; }
        long LastRouteID { get; set; }
        long LastSampleSetID { get; set; }
        long LastCommentUpdateID { get; set; }
        long LastExceptionBundleID { get; set; }
    }
}
