/*
 * Startup-programs clients use the generic ScanServiceWrapper, since the contract adds nothing
 * beyond AbortScan.
 */
namespace Engine.Win.ipc.StartupPrograms
{
    public static class IStartupProgramServiceExtensions
    {
        public static ScanServiceWrapper Wrapper(this IStartupProgramService svc)
        {
            return new ScanServiceWrapper(svc);
        }
    }
}
