/*
 * Wraps an ISSAppService in the plain authenticated wrapper, since it adds no calls.
 */
namespace Engine.Win.ipc.SSApp
{
    public static class ISSAppServiceExtensions
    {
        public static AuthenticatedServiceWrapper Wrapper(this ISSAppService svc)
        {
            return new AuthenticatedServiceWrapper(svc);
        }
    }
}
