namespace Engine.Win.ipc.VPN
{
    /// <summary>
    /// Holds no state, so one shared Instance is enough.
    /// </summary>
    public class VpnServiceCallbacks : IVpnServiceCallbacks
    {
        public static VpnServiceCallbacks Instance { get; } = new VpnServiceCallbacks();
    }
}
