using System.Threading.Tasks;
using UiPath.CoreIpc;
using Utilizr.IPC;

namespace Engine.Win.ipc
{
    /// <summary>
    /// What every engine service shares: the token check and the callback subscribers.
    /// </summary>
    public abstract class AuthenticatedService<TCallbacks> : IAuthenticatedService
    {
        protected readonly Authenticator<TCallbacks> _authenticator;
        protected readonly ServiceCallbackManager<TCallbacks> _callbackManager = new ServiceCallbackManager<TCallbacks>();

        protected AuthenticatedService(string logCat)
        {
            _authenticator = new Authenticator<TCallbacks>(PID.SS_GUID, logCat, true);
        }

        public async Task Ping()
        {
        }

        public async Task<AuthResult> Authenticate(string token, Message message)
        {
            return _authenticator.Authenticate(token, message);
        }

        public async Task RegisterForCallbacks(Message message)
        {
            _callbackManager.AddSubscriber(message);
        }
    }

    /// <summary>
    /// Blocks on an engine service's calls, as its clients make them.
    /// </summary>
    public class AuthenticatedServiceWrapper
    {
        private IAuthenticatedService _svc;

        public AuthenticatedServiceWrapper(IAuthenticatedService svc)
        {
            _svc = svc;
        }

        public AuthResult Authenticate(string s)
        {
            return _svc.Authenticate(s, new Message()).Result;
        }
    }
}
