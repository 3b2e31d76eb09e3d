/*
 * Three priority levels, with High as 0 and Low as 2.
 */
namespace MagHubShared {
    public enum Priority {
        High,
        Medium,
        Low
    }
}
