/*
 * Tests the client hub (IpcClients) and the raw duplex clients against the engine hosted in the
 * test process. One test checks that an ordinary hub call reaches the antivirus service. Another
 * sets up state through the hub, then opens clients that authenticate with a wrong token, and
 * checks that each service call is refused and nothing was changed. The last restarts the engine
 * and checks that the hub reports the drop, connects again and completes the call.
 */
using System.IO;
using AviraLib;
using Engine.Win;
using Engine.Win.ipc;
using Engine.Win.ipc.Antivirus;
using Engine.Win.ipc.VPN;
using UiPath.CoreIpc;
using Utilizr.IPC;
using Xunit;

namespace Engine.Tests
{
    public class IpcTests
    {
        [Fact]
        public void ClientHubReachesTheAntivirusServiceAuthenticated()
        {
            bool added = false;
            // TestEngine.Call blocks until the hub finishes the call, so added is already set when
            // it is asserted.
            TestEngine.Call<IAntivirusService>(svc => added = svc.Wrapper().AddFoldersOnDemandExclusions("/srv/ipc-reach"));

            Assert.True(added);
        }

        [Fact]
        public void WrongTokenIsRefused()
        {
            var connection = Path.Combine(VpnServiceTests.RasFolder, "Refused VPN");
            // An entry in the dial-up connections folder lets the refused disconnect call below be
            // shown to leave it in place.
            File.WriteAllText(connection, "");
            // These two calls go through the hub, so they succeed: they add an exclusion and
            // enable the kill switch, and the refused client must not undo either.
            TestEngine.Call<IAntivirusService>(svc => svc.Wrapper().AddFoldersOnDemandExclusions("/srv/ipc-kept"));
            TestEngine.Call<IVpnService>(svc => svc.Wrapper().EnableKillswitch(VpnServiceTests.HOSTS, VpnServiceTests.LOOPBACK, VpnServiceTests.LOOPBACK, false, true));
            try
            {
                // These clients are built straight from the duplex URIs instead of through
                // IpcClients, so the wrong token below is their only authentication attempt.
                var client = ClientContainer.CreateDuplex<IAntivirusService, IAntivirusServiceCallbacks>(
                    ServiceUtil.DUPLEX_URI + ServiceUtil.ANTIVIRUS_SERVICE_URL, new AntivirusServiceCallbacks()).Client.Wrapper();
                var vpn = ClientContainer.CreateDuplex<IVpnService, IVpnServiceCallbacks>(
                    ServiceUtil.DUPLEX_URI + ServiceUtil.VPN_SERVICE_URL, new VpnServiceCallbacks()).Client.Wrapper();

                // Refused calls return a failure value instead of throwing: false, an empty list,
                // the Generic error flag, the Unauthenticated code, null host entries, or a pid of
                // 0.
                Assert.False(client.Authenticate("wrong token").Success);
                Assert.False(client.AddFoldersOnDemandExclusions("/srv/ipc-refused") || client.AddFilesOnAccessExclusions("/srv/ipc-refused/a.exe"));
                Assert.False(client.RemovePathOnDemandExclusions("/srv/ipc-kept", false));
                Assert.Empty(client.GetOnDemandExcludedFolders());
                Assert.False(client.SetDefinitionUpdateInterval(DefinitionUpdateInterval.Never) || client.AddGameAdditionOrExclusion("/srv/ipc-refused", true));
                Assert.Equal(ErrorTypeFlag.Generic, client.EnableRealtimeScanner(false, false, false).ErrorFlags);
                Assert.Equal(VpnIpcResult.Unauthenticated().ErrorCode, vpn.DisableKillswitch().ErrorCode);
                Assert.Null(vpn.IsKillswitchEnabled().HostEntries);
                Assert.Equal(0, vpn.RunOpenVpn("127.0.0.1", "/nonexistent/ca.crt"));
                // This call returns nothing; its refusal is checked by the connection file still
                // existing at the end.
                vpn.DisconnectActiveConnectionsVPN();

                // The exclusion and the kill switch are read back through the hub, which proves
                // the refused client changed neither.
                Assert.Contains("/srv/ipc-kept", AntivirusServiceTests.Ask(w => w.GetOnDemandExcludedFolders()));
                TestEngine.Call<IVpnService>(svc => Assert.True(svc.Wrapper().IsKillswitchEnabled().Enabled));
                Assert.True(File.Exists(connection));
            }
            finally
            {
                // Turns off the kill switch enabled at the start so that later tests do not
                // inherit it.
                TestEngine.Call<IVpnService>(svc => svc.Wrapper().DisableKillswitch());
                File.Delete(connection);
            }
        }

        [Fact]
        public void ClientHubReconnectsAndReauthenticatesAfterTheEngineComesBack()
        {
            // This first call makes sure the hub already holds a connection, so the restart
            // produces a disconnect that can be observed.
            TestEngine.Call<IAntivirusService>(svc => svc.Wrapper().GetOnDemandExcludedFolders());
            bool disconnected = false, connected = false;
            IpcClients.AVDisconnected += (s, e) => disconnected = true;
            IpcClients.AVConnected += (s, e) => connected = true;

            TestEngine.Restart();
            bool added = false;
            // The call is issued after the restart and waited for; added being true means the hub
            // reached the new hosts.
            IpcClients.EndInvoke(IpcClients.Invoke<IAntivirusService>(svc => added = svc.Wrapper().AddFoldersOnDemandExclusions("/srv/ipc-again"), null, false));

            // The disconnect flag is polled because its handler may run on another thread after
            // the call has returned.
            Assert.True(TestEngine.WaitFor(() => disconnected));
            Assert.True(connected);
            Assert.True(added);
        }
    }
}
