using UiPath.CoreIpc;
using Utilizr.IPC;

namespace Engine.Win.ipc.JunkShredder
{
    public class IJunkShredderServiceWrapper
    {
        private IJunkShredderService _svc;

        public IJunkShredderServiceWrapper(IJunkShredderService svc)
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

    public static class IJunkShredderServiceWrapperExtensions
    {
        public static IJunkShredderServiceWrapper Wrapper(this IJunkShredderService svc)
        {
            return new IJunkShredderServiceWrapper(svc);
        }
    }
}
