using UiPath.CoreIpc;
using Utilizr.IPC;

namespace Engine.Win.ipc.StartupPrograms
{
    public class IStartupProgramServiceWrapper
    {
        private IStartupProgramService _svc;

        public IStartupProgramServiceWrapper(IStartupProgramService svc)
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

    public static class IStartupProgramServiceExtensions
    {
        public static IStartupProgramServiceWrapper Wrapper(this IStartupProgramService svc)
        {
            return new IStartupProgramServiceWrapper(svc);
        }
    }
}
