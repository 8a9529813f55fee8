/*
 * Every call first drops a message the authenticator rejects, then works under _lock. Updates,
 * stops and resumes therefore never interleave, and Report only ever runs inside the lock. The
 * methods contain no await, so each finishes before its task is returned. A failed report is
 * logged and swallowed, so callers never see it.
 */
using System;
using System.Threading.Tasks;
using UiPath.CoreIpc;
using Utilizr.Logging;
using WindowsSecurityCenter;

namespace Engine.Win.ipc.ProtectedProcess
{
    /// <summary>
    /// Reports the product's state to Windows Security Center. While stopped for an update it
    /// reports nothing and keeps the latest state for the resume.
    /// </summary>
    public class ProtectedProcessService : AuthenticatedService<IProtectedProcessServiceCallbacks>, IProtectedProcessService
    {
        private const string LOG_CAT = "ProtectedProcessService";

        private readonly object _lock = new object();
        private bool _stopped;
        /// <summary>
        /// Null until the first accepted update. Report reads its Value, so it runs only after this
        /// is set.
        /// </summary>
        private (bool Realtime, bool OnDemandItemsFound)? _state;

        public ProtectedProcessService() : base(LOG_CAT)
        {
        }

        public async Task UpdateWscState(bool realtime, bool onDemandItemsFound, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return;
            lock (_lock)
            {
                // Kept even while stopped: if updates (true, false) and then (false, true) arrive
                // during a stop, the resume reports (false, true).
                _state = (realtime, onDemandItemsFound);
                if (!_stopped)
                {
                    Report();
                }
            }
        }

        public async Task StopForUpdates(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return;
            lock (_lock)
            {
                _stopped = true;
                Log.Info(LOG_CAT, "stopped for updates");
            }
        }

        public async Task ResumeForUpdates(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return;
            lock (_lock)
            {
                _stopped = false;
                Log.Info(LOG_CAT, "resumed after updates");
                // A resume with no update since start has nothing to report.
                if (_state != null)
                {
                    Report();
                }
            }
        }

        private void Report()
        {
            try
            {
                SecurityCenter.Report(_state.Value.Realtime, _state.Value.OnDemandItemsFound);
            }
            catch (Exception ex)
            {
                Log.Exception(LOG_CAT, ex);
            }
        }
    }
}
