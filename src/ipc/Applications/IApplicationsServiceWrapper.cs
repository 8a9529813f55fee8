/*
 * Wraps the applications service in a new ScanServiceWrapper on each call.
 */
namespace Engine.Win.ipc.Applications
{
    public static class IApplicationsServiceExtensions
    {
        public static ScanServiceWrapper Wrapper(this IApplicationsService svc)
        {
            return new ScanServiceWrapper(svc);
        }
    }
}
