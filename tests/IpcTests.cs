using System.Linq;
using Engine.Win;
using Engine.Win.ipc;
using Engine.Win.ipc.Antivirus;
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
            TestEngine.Call<IAntivirusService>(svc => added = svc.Wrapper().AddFoldersOnDemandExclusions("/srv/ipc-reach"));

            Assert.True(added);
        }

        [Fact]
        public void WrongTokenIsRefused()
        {
            TestEngine.EnsureRunning();
            var client = ClientContainer.CreateDuplex<IAntivirusService, IAntivirusServiceCallbacks>(
                ServiceUtil.DUPLEX_URI + ServiceUtil.ANTIVIRUS_SERVICE_URL, new AntivirusServiceCallbacks()).Client;

            Assert.False(client.Wrapper().Authenticate("wrong token").Success);
            Assert.False(client.Wrapper().AddFoldersOnDemandExclusions("/srv/ipc-refused"));
            Assert.Empty(client.Wrapper().GetOnDemandExcludedFolders());
        }

        [Fact]
        public void ClientHubReconnectsAndReauthenticatesAfterTheEngineComesBack()
        {
            TestEngine.Call<IAntivirusService>(svc => svc.Wrapper().GetOnDemandExcludedFolders());
            bool disconnected = false, connected = false;
            IpcClients.AVDisconnected += (s, e) => disconnected = true;
            IpcClients.AVConnected += (s, e) => connected = true;

            TestEngine.Restart();
            Assert.True(TestEngine.WaitFor(() => disconnected));
            bool added = false;
            TestEngine.Call<IAntivirusService>(svc => added = svc.Wrapper().AddFoldersOnDemandExclusions("/srv/ipc-again"));

            Assert.True(connected);
            Assert.True(added);
        }
    }
}
