/*
 * Server side of the SSApp contract; it only names its log category.
 */
namespace Engine.Win.ipc.SSApp
{
    public class SSAppService : AuthenticatedService<ISSAppServiceCallbacks>, ISSAppService
    {
        public SSAppService() : base("SSAppService")
        {
        }
    }
}
