/*
 * Exposes the shared scan service operations unchanged, under the name ApplicationsService.
 */
namespace Engine.Win.ipc.Applications
{
    public class ApplicationsService : ScanService<IApplicationsServiceCallbacks>, IApplicationsService
    {
        public ApplicationsService() : base("ApplicationsService")
        {
        }
    }
}
