using System.Threading.Tasks;
using UiPath.CoreIpc;
using Utilizr.IPC;

namespace Engine.Win.ipc.Applications
{
    public interface IApplicationsService : IAuthenticatedService
    {
        Task AbortScan(Message message);
    }

    public interface IApplicationsServiceCallbacks
    {
    }

    public class ApplicationsServiceCallbacks : IApplicationsServiceCallbacks
    {
        public static ApplicationsServiceCallbacks Instance { get; } = new ApplicationsServiceCallbacks();
    }
}
