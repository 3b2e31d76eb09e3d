/*
 * SessionDataType numbers data kinds from Route = 2 through ExceptionBundle = 6. TraceStatusEnum
 * lists trace states from Running 0 to AdminPause 2.
 */
using MessagePack;
using System.Reflection;

namespace MagHubShared.SessionSyncState
{
    [Obfuscation(ApplyToMembers = true)]
    public enum SessionDataType : byte
    {
        Route = 2,
        SampleSet,
        Host,
        CommentUpdate,
        ExceptionBundle,
    }

    [Obfuscation(ApplyToMembers = true)]
    public enum TraceStatusEnum : byte
    {
        Running,
        Paused,
        AdminPause,
    }
}
