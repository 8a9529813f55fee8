/*
 * Adds no members to the scan service contract. Its callback contract is empty and has one shared
 * instance.
 */
namespace Engine.Win.ipc.Applications
{
    public interface IApplicationsService : IScanService
    {
    }

    public interface IApplicationsServiceCallbacks
    {
    }

    public class ApplicationsServiceCallbacks : IApplicationsServiceCallbacks
    {
        public static ApplicationsServiceCallbacks Instance { get; } = new ApplicationsServiceCallbacks();
    }
}
