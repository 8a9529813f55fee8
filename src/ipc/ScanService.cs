/*
 * Base for services whose clients may abort a scan. AbortScan drops a message the authenticator
 * rejects and otherwise logs the request under the service's category. ScanServiceWrapper gives
 * clients a blocking AbortScan that sends a new Message and waits for the task; a faulted task
 * surfaces as an AggregateException.
 */
using System.Threading.Tasks;
using UiPath.CoreIpc;
using Utilizr.IPC;
using Utilizr.Logging;

namespace Engine.Win.ipc
{
    /// <summary>
    /// A service whose scan its clients may abort.
    /// </summary>
    public abstract class ScanService<TCallbacks> : AuthenticatedService<TCallbacks>
    {
        private readonly string _logCat;

        protected ScanService(string logCat) : base(logCat)
        {
            _logCat = logCat;
        }

        public async Task AbortScan(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return;
            Log.Info(_logCat, "AbortScan");
        }
    }

    public interface IScanService : IAuthenticatedService
    {
        Task AbortScan(Message message);
    }

    public class ScanServiceWrapper : AuthenticatedServiceWrapper
    {
        private IScanService _svc;

        public ScanServiceWrapper(IScanService svc) : base(svc)
        {
            _svc = svc;
        }

        public void AbortScan()
        {
            _svc.AbortScan(new Message()).Wait();
        }
    }
}
