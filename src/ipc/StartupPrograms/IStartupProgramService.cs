using System.Threading.Tasks;
using UiPath.CoreIpc;
using Utilizr.IPC;

namespace Engine.Win.ipc.StartupPrograms
{
    public interface IStartupProgramService : IAuthenticatedService
    {
        Task AbortScan(Message message);
    }

    public interface IStartupProgramServiceCallbacks
    {
    }

    public class StartupProgramsServiceCallbacks : IStartupProgramServiceCallbacks
    {
        public static StartupProgramsServiceCallbacks Instance { get; } = new StartupProgramsServiceCallbacks();
    }
}
