/*
 * Lets any IVpnService be wrapped in a blocking IVpnServiceWrapper through svc.Wrapper().
 */
namespace Engine.Win.ipc.VPN
{
    public static class IVpnServiceExtensions
    {
        public static IVpnServiceWrapper Wrapper(this IVpnService svc)
        {
            return new IVpnServiceWrapper(svc);
        }
    }
}
