/*
 * Declares the protected process service's contract: besides authentication, it takes a WSC state
 * update and stop or resume requests for updates, each carrying the caller's Message. Its callback
 * contract is empty.
 */
using System.Threading.Tasks;
using UiPath.CoreIpc;
using Utilizr.IPC;

namespace Engine.Win.ipc.ProtectedProcess
{
    public interface IProtectedProcessService : IAuthenticatedService
    {
        Task UpdateWscState(bool realtime, bool onDemandItemsFound, Message message);
        Task StopForUpdates(Message message);
        Task ResumeForUpdates(Message message);
    }

    public interface IProtectedProcessServiceCallbacks
    {
    }

    public class ProtectedProcessServiceCallbacks : IProtectedProcessServiceCallbacks
    {
        public static ProtectedProcessServiceCallbacks Instance { get; } = new ProtectedProcessServiceCallbacks();
    }
}
