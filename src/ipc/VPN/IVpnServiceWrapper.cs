/*
 * Wraps an IVpnService so that each remote call becomes blocking: every method passes a new
 * Message, then waits with Wait() or reads Result. The calling thread is held until the service
 * replies, and the service's value is returned unchanged.
 */
using UiPath.CoreIpc;
using Utilizr.IPC;
using Utilizr.VPN;

namespace Engine.Win.ipc.VPN
{
    public class IVpnServiceWrapper
    {
        private IVpnService _svc;

        public IVpnServiceWrapper(IVpnService svc)
        {
            _svc = svc;
        }

        public void StopOpenVPN()
        {
	        _svc.StopOpenVPN(new Message()).Wait();
        }
        public void DisconnectActiveConnectionsVPN()
        {
            _svc.DisconnectActiveConnectionsVPN(new Message()).Wait();
        }

        public int RunOpenVpn(string host, string caFile, string mode = "udp", int pingTimeout = 30, string upScript = null, string downScript = null)
        {
            // Mode defaults to udp and pingTimeout to 30 when the caller omits them; the service's
            // integer result is returned as is.
            return _svc.RunOpenVpn(new Message(), host, caFile, mode, pingTimeout, upScript, downScript).Result;
        }

        public int RunOpenVpnWithConfigFile(string host, string configFile, string mode, int ovpnPort,
            string managementPwd, string upScript = null, string downScript = null) 
        {
            return _svc.RunOpenVpnWithConfigFile(new Message(), host, configFile, mode, ovpnPort, managementPwd, upScript, downScript).Result;
        }

        public AuthResult Authenticate(string s) 
        {
            // Unlike the other calls, the Message goes after the argument here, matching the
            // service's parameter order.
            return _svc.Authenticate(s, new Message()).Result;
        }

        public VpnIpcResult EnableKillswitch(
            HostEntry[] hostEntries,
            ADDR_AND_MASK[] remoteAddrs,
            ADDR_AND_MASK[] localAddrs,
            bool persistReboot,
            bool forceNewConfig)
        {
            // All four arguments pass straight through; the service decides what persistReboot and
            // forceNewConfig do.
            return _svc.EnableKillswitch(new Message(), hostEntries, remoteAddrs, localAddrs, persistReboot, forceNewConfig).Result;
        }

        public VpnIpcResult DisableKillswitch()
        {
            return _svc.DisableKillswitch(new Message()).Result;
        }

        public KillSwitchStatusResult IsKillswitchEnabled()
        {
            return _svc.IsKillswitchEnabled(new Message()).Result;
        }
    }
}
