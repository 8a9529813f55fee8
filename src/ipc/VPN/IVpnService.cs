/*
 * Declares the VPN calls a client may make over IPC: starting and stopping openvpn, hanging up
 * active connections, and switching or querying the kill switch. Each call takes a Message for
 * authentication. VpnService answers the two start calls with the new process id, or 0 when the
 * call is refused or fails.
 */
using System.Threading.Tasks;
using UiPath.CoreIpc;
using Utilizr.IPC;
using Utilizr.VPN;

namespace Engine.Win.ipc.VPN
{
    public interface IVpnService : IAuthenticatedService
    {
        Task StopOpenVPN(Message message);
        Task DisconnectActiveConnectionsVPN(Message message);
        Task<int> RunOpenVpn(Message message, string host, string caFile, string mode, int pingTimeout, string upScript, string downScript);
        Task<int> RunOpenVpnWithConfigFile(Message message, string host, string configFile, string mode, int ovpnPort, string managementPwd, string upScript, string downScript);
        Task<VpnIpcResult> EnableKillswitch(Message message, HostEntry[] hostEntries, ADDR_AND_MASK[] remoteAddrs, ADDR_AND_MASK[] localAddrs, bool persistReboot, bool forceNewConfig);
        Task<VpnIpcResult> DisableKillswitch(Message message);
        Task<KillSwitchStatusResult> IsKillswitchEnabled(Message message);
    }

    public interface IVpnServiceCallbacks
    {
    }
}
