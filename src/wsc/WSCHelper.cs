using System;
using Engine.Win.ipc;
using Engine.Win.ipc.ProtectedProcess;
using Utilizr.Logging;

namespace Engine.Win.wsc
{
    /// <summary>
    /// Stops and resumes the protected service's Windows Security Center reports around an engine
    /// update. Each call waits until the protected service has taken it.
    /// </summary>
    public static class WSCHelper
    {
        private const string LOG_CAT = "WSCHelper";

        public static void IpcStopForUpdates()
        {
            Call(p => p.Wrapper().StopForUpdates());
        }

        public static void IpcResumeForUpdates()
        {
            Call(p => p.Wrapper().ResumeForUpdates());
        }

        private static void Call(Action<IProtectedProcessService> action)
        {
            try
            {
                IpcClients.EndInvoke(IpcClients.Invoke(action));
            }
            catch (Exception ex)
            {
                Log.Exception(LOG_CAT, ex);
            }
        }
    }
}
