using System.Threading.Tasks;
using UiPath.CoreIpc;
using Utilizr.IPC;

namespace Engine.Win.ipc.JunkShredder
{
    public interface IJunkShredderService : IAuthenticatedService
    {
        Task AbortScan(Message message);
    }

    public interface IJunkShredderServiceCallbacks
    {
    }

    public class JunkShredderServiceCallbacks : IJunkShredderServiceCallbacks
    {
        public static JunkShredderServiceCallbacks Instance { get; } = new JunkShredderServiceCallbacks();
    }
}
