using System.Threading;
using System.Threading.Tasks;
using UiPath.CoreIpc;
using Utilizr.Logging;

namespace Engine.Win.ipc.StartupPrograms
{
    public class StartupProgramsService : AuthenticatedService<IStartupProgramServiceCallbacks>, IStartupProgramService
    {
        private const string LOG_CAT = "StartupProgramsService";

        /// <summary>
        /// Set by the scan while it runs; no scan is started in this part of the engine.
        /// </summary>
        private CancellationTokenSource _runningScan;

        public StartupProgramsService() : base(LOG_CAT)
        {
        }

        public async Task AbortScan(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return;
            Log.Info(LOG_CAT, "AbortScan");
            _runningScan?.Cancel();
        }
    }
}
