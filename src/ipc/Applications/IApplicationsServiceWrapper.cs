using UiPath.CoreIpc;
using Utilizr.IPC;

namespace Engine.Win.ipc.Applications
{
    public class IApplicationsServiceWrapper
    {
        private IApplicationsService _svc;

        public IApplicationsServiceWrapper(IApplicationsService svc)
        {
            _svc = svc;
        }

        public AuthResult Authenticate(string s)
        {
            return _svc.Authenticate(s, new Message()).Result;
        }

        public void AbortScan()
        {
            _svc.AbortScan(new Message()).Wait();
        }
    }

    public static class IApplicationsServiceExtensions
    {
        public static IApplicationsServiceWrapper Wrapper(this IApplicationsService svc)
        {
            return new IApplicationsServiceWrapper(svc);
        }
    }
}
