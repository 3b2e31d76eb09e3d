/*
 * Byte-backed trace state: Running 0, Paused 1, AdminPause 2, in the same order as
 * TraceStatusEnum.
 */
namespace MagHubShared.Data_Transfer_Objects
{
    public enum TraceStatusEnumDTO : byte
    {
        Running,
        Paused,
        AdminPause,
    }
}
