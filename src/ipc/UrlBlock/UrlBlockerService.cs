/*
 * Server side of the URL-blocker contract; it only sets its log category.
 */
namespace Engine.Win.ipc.UrlBlock
{
    public class UrlBlockerService : AuthenticatedService<IUrlBlockerServiceCallbacks>, IUrlBlockerService
    {
        public UrlBlockerService() : base("UrlBlockerService")
        {
        }
    }
}
