using UiPath.CoreIpc;
using Utilizr.IPC;

namespace Engine.Win.ipc.UrlBlock
{
    public class IUrlBlockerServiceWrapper
    {
        private IUrlBlockerService _svc;

        public IUrlBlockerServiceWrapper(IUrlBlockerService svc)
        {
            _svc = svc;
        }

        public AuthResult Authenticate(string s)
        {
            return _svc.Authenticate(s, new Message()).Result;
        }
    }

    public static class IUrlBlockerServiceExtensions
    {
        public static IUrlBlockerServiceWrapper Wrapper(this IUrlBlockerService svc)
        {
            return new IUrlBlockerServiceWrapper(svc);
        }
    }
}
