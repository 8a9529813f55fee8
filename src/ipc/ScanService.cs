using System.Threading;
using System.Threading.Tasks;
using UiPath.CoreIpc;
using Utilizr.Logging;

namespace Engine.Win.ipc
{
    /// <summary>
    /// A service that runs one scan at a time, which its clients may abort.
    /// </summary>
    public abstract class ScanService<TCallbacks> : AuthenticatedService<TCallbacks>
    {
        private readonly string _logCat;

        /// <summary>
        /// Set by the scan while it runs; no scan is started in this part of the engine.
        /// </summary>
        protected CancellationTokenSource _runningScan;

        protected ScanService(string logCat) : base(logCat)
        {
            _logCat = logCat;
        }

        public async Task AbortScan(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return;
            Log.Info(_logCat, "AbortScan");
            _runningScan?.Cancel();
        }
    }
}
