using UiPath.CoreIpc;
using Utilizr.IPC;

namespace Engine.Win.ipc.ProtectedProcess
{
    public class IProtectedProcessServiceWrapper
    {
        private IProtectedProcessService _svc;

        public IProtectedProcessServiceWrapper(IProtectedProcessService svc)
        {
            _svc = svc;
        }

        public AuthResult Authenticate(string s)
        {
            return _svc.Authenticate(s, new Message()).Result;
        }

        public void UpdateWscState(bool realtime, bool onDemandItemsFound)
        {
            _svc.UpdateWscState(realtime, onDemandItemsFound, new Message()).Wait();
        }

        public void StopForUpdates()
        {
            _svc.StopForUpdates(new Message()).Wait();
        }

        public void ResumeForUpdates()
        {
            _svc.ResumeForUpdates(new Message()).Wait();
        }
    }

    public static class IProtectedProcessServiceExtensions
    {
        public static IProtectedProcessServiceWrapper Wrapper(this IProtectedProcessService svc)
        {
            return new IProtectedProcessServiceWrapper(svc);
        }
    }
}
