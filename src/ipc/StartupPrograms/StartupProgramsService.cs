/*
 * Server side of the startup-programs contract; all its behaviour, AbortScan included, comes from
 * ScanService.
 */
namespace Engine.Win.ipc.StartupPrograms
{
    public class StartupProgramsService : ScanService<IStartupProgramServiceCallbacks>, IStartupProgramService
    {
        public StartupProgramsService() : base("StartupProgramsService")
        {
        }
    }
}
