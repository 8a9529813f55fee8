/*
 * Turns the asynchronous IProtectedProcessService proxy into blocking calls. Each method sends the
 * call with a new Message and waits on its task before returning. The Wrapper extension makes a
 * fresh wrapper every time, so nothing is shared between uses.
 */
using UiPath.CoreIpc;

namespace Engine.Win.ipc.ProtectedProcess
{
    public class IProtectedProcessServiceWrapper : AuthenticatedServiceWrapper
    {
        private IProtectedProcessService _svc;

        public IProtectedProcessServiceWrapper(IProtectedProcessService svc) : base(svc)
        {
            _svc = svc;
        }

        public void UpdateWscState(bool realtime, bool onDemandItemsFound)
        {
            // If the task faults, Wait throws an AggregateException to the caller.
            _svc.UpdateWscState(realtime, onDemandItemsFound, new Message()).Wait();
        }

        public void StopForUpdates()
        {
            _svc.StopForUpdates(new Message()).Wait();
        }

        public void ResumeForUpdates()
        {
            _svc.ResumeForUpdates(new Message()).Wait();
        }
    }

    public static class IProtectedProcessServiceExtensions
    {
        public static IProtectedProcessServiceWrapper Wrapper(this IProtectedProcessService svc)
        {
            return new IProtectedProcessServiceWrapper(svc);
        }
    }
}
