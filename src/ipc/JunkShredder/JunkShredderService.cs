/*
 * Exposes the shared scan service operations unchanged, under the name JunkShredderService.
 */
namespace Engine.Win.ipc.JunkShredder
{
    public class JunkShredderService : ScanService<IJunkShredderServiceCallbacks>, IJunkShredderService
    {
        public JunkShredderService() : base("JunkShredderService")
        {
        }
    }
}
