/*
 * Declares the startup-programs IPC contract, which only inherits AbortScan from IScanService, and
 * one shared callbacks instance with no members.
 */
namespace Engine.Win.ipc.StartupPrograms
{
    public interface IStartupProgramService : IScanService
    {
    }

    public interface IStartupProgramServiceCallbacks
    {
    }

    public class StartupProgramsServiceCallbacks : IStartupProgramServiceCallbacks
    {
        public static StartupProgramsServiceCallbacks Instance { get; } = new StartupProgramsServiceCallbacks();
    }
}
