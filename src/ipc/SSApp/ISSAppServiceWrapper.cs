using UiPath.CoreIpc;
using Utilizr.IPC;

namespace Engine.Win.ipc.SSApp
{
    public class ISSAppServiceWrapper
    {
        private ISSAppService _svc;

        public ISSAppServiceWrapper(ISSAppService svc)
        {
            _svc = svc;
        }

        public AuthResult Authenticate(string s)
        {
            return _svc.Authenticate(s, new Message()).Result;
        }
    }

    public static class ISSAppServiceExtensions
    {
        public static ISSAppServiceWrapper Wrapper(this ISSAppService svc)
        {
            return new ISSAppServiceWrapper(svc);
        }
    }
}
