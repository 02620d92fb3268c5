/*
 * Lifecycle states a butler can be in, from uninitialised to error.
 */
namespace PriroRia.Services
{
    public enum ButlerState
    {
        Uninitialised,
        Starting,
        Initialized,
        ExecutingJob,
        Running,
        Error
    }
}
