/*
 * URL-blocker clients get the plain authenticated wrapper, since the contract adds no calls.
 */
namespace Engine.Win.ipc.UrlBlock
{
    public static class IUrlBlockerServiceExtensions
    {
        public static AuthenticatedServiceWrapper Wrapper(this IUrlBlockerService svc)
        {
            return new AuthenticatedServiceWrapper(svc);
        }
    }
}
