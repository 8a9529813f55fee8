/*
 * Tests the VPN service against the engine hosted in the test process. Vpn wraps TestEngine.Call
 * so that a test can return a value from the service wrapper. Two tests start openvpn with a
 * freshly made self-signed CA and read its management interface over a Unix socket or a loopback
 * TCP port. They check its command line in /proc and stop it through StopOpenVPN, killing it
 * directly if it survives. The others check the kill switch rules and that disconnecting deletes
 * every entry in the dial-up connections folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Engine.Win.ipc;
using Engine.Win.ipc.VPN;
using Utilizr.Info;
using Utilizr.VPN;
using Xunit;

namespace Engine.Tests
{
    public class VpnServiceTests
    {
        /// <summary>
        /// These values are internal because IpcTests reuses them to enable the kill switch.
        /// </summary>
        internal static readonly HostEntry[] HOSTS = { new HostEntry { HostName = "vpn.test", Address = "127.0.0.1" } };
        internal static readonly ADDR_AND_MASK[] LOOPBACK = { new ADDR_AND_MASK { Address = "127.0.0.0", Mask = "255.0.0.0" } };

        private static T Vpn<T>(Func<IVpnServiceWrapper, T> call)
        {
            // The lambda assigns result, and Call waits for it to run, so the value is set on
            // return.
            T result = default(T);
            TestEngine.Call<IVpnService>(svc => result = call(svc.Wrapper()));
            return result;
        }

        private static string MakeCa()
        {
            var dir = Directory.CreateDirectory(Path.Combine(AppInfo.DataDirectory, "vpn-" + Guid.NewGuid().ToString("N"))).FullName;
            // The certificate is self-signed, valid for one day, with an unencrypted key (-nodes),
            // in a fresh folder. The test waits for openssl to exit so ca.crt exists before the
            // service is given its path.
            Process.Start("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {dir}/ca.key -out {dir}/ca.crt -days 1 -subj /CN=test-ca").WaitForExit();
            return dir + "/ca.crt";
        }

        /// <summary>
        /// The folder is created on every read, so callers always get a path that exists.
        /// </summary>
        internal static string RasFolder => Directory.CreateDirectory(AppInfo.SettingPath("ENGINE_RAS_CONNECTIONS", "ras-connections")).FullName;

        /// <summary>
        /// /proc cmdline separates arguments with NUL; turning those into spaces lets Contains
        /// match option sequences. The empty result for a vanished process is the signal that
        /// StopAndCheckEnded waits for.
        /// </summary>
        private static string CommandLine(int pid) => File.Exists($"/proc/{pid}/cmdline") ? File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ') : "";

        private static StreamReader Management(EndPoint endPoint, string password = null)
        {
            Socket socket = null;
            // Connecting is retried with a new socket each time until the management listener
            // accepts, within WaitFor's 20-second default.
            Assert.True(TestEngine.WaitFor(() =>
            {
                try
                {
                    socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Unspecified) { ReceiveTimeout = 20000 };
                    socket.Connect(endPoint);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }));
            var stream = new NetworkStream(socket, true);
            // With no password, null + "\n" sends only a newline.
            stream.Write(Encoding.ASCII.GetBytes(password + "\n"));
            return new StreamReader(stream);
        }

        private static void StopAndCheckEnded(int pid)
        {
            try
            {
                TestEngine.Call<IVpnService>(svc => svc.Wrapper().StopOpenVPN());
                // The process counts as ended once its /proc entry is gone.
                Assert.True(TestEngine.WaitFor(() => CommandLine(pid) == ""));
            }
            finally
            {
                // pid is still 0 if starting the process failed, so there is nothing to kill.
                if (pid > 0 && CommandLine(pid) != "")
                {
                    Process.GetProcessById(pid).Kill();
                }
            }
        }

        [Fact]
        public void OpenVpnRunsTowardTheHostWithTheCaAskingForCredentialsAndStopEndsIt()
        {
            var ca = MakeCa();
            int pid = 0;
            try
            {
                // 17 is passed as the ping-restart interval, as the command-line check below
                // expects.
                pid = Vpn(w => w.RunOpenVpn("127.0.0.1", ca, "udp", 17));

                using (var management = Management(new UnixDomainSocketEndPoint(Path.Combine(AppInfo.DataDirectory, "openvpn-management.sock"))))
                {
                    // The first line is skipped; the second must be the request for 'Auth'
                    // credentials, which matches --auth-user-pass.
                    management.ReadLine();
                    Assert.StartsWith(">PASSWORD:Need 'Auth'", management.ReadLine());
                }
                var options = CommandLine(pid);
                Assert.Contains($"--ca {ca} --ping-restart 17 --auth-user-pass", options);
                Assert.Contains("--remote 127.0.0.1 --proto udp", options);
            }
            finally
            {
                StopAndCheckEnded(pid);
            }
        }

        [Fact]
        public void OpenVpnWithConfigFileOpensThePasswordedManagementPortAndRunsTheScripts()
        {
            var ca = MakeCa();
            var config = Path.ChangeExtension(ca, "ovpn");
            File.WriteAllLines(config, new[] { "client", "dev tun", "nobind", "ca " + ca, "auth-user-pass" });
            // Binding to port 0 gets a free port from the system; the port is released at once for
            // the management interface to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            int pid = 0;
            try
            {
                pid = Vpn(w => w.RunOpenVpnWithConfigFile("127.0.0.1", config, "tcp", port, "s3cret", "/bin/true", "/bin/true"));

                using (var management = Management(new IPEndPoint(IPAddress.Loopback, port), "s3cret"))
                {
                    // SUCCESS means the management password was accepted.
                    Assert.Contains("SUCCESS", management.ReadLine());
                }
                var options = CommandLine(pid);
                Assert.Contains($"--config {config} --management 127.0.0.1 {port} ", options);
                // The "tcp" argument appears as tcp-client, and script-security 2 accompanies the
                // up and down scripts.
                Assert.Contains("--remote 127.0.0.1 --proto tcp-client --script-security 2 --up /bin/true --down /bin/true", options);
            }
            finally
            {
                StopAndCheckEnded(pid);
            }
        }

        [Fact]
        public void KillSwitchTurnsOnWithItsRulesKeepsThemUnlessForcedAndTurnsOff()
        {
            try
            {
                // Forced on with one host. The following unforced call, with no hosts, must keep
                // the earlier rules.
                Assert.Equal(0, Vpn(w => w.EnableKillswitch(HOSTS, LOOPBACK, LOOPBACK, false, true)).ErrorCode);
                Vpn(w => w.EnableKillswitch(new HostEntry[0], LOOPBACK, LOOPBACK, false, false));
                var status = Vpn(w => w.IsKillswitchEnabled());
                Assert.True(status.Enabled);
                Assert.Equal("vpn.test", Assert.Single(status.HostEntries).HostName);
                Assert.Equal("255.0.0.0", Assert.Single(status.RemoteAddrs).Mask);
                Assert.Equal("127.0.0.0", Assert.Single(status.LocalAddrs).Address);

                // A forced call replaces the rules, so the host list becomes empty.
                Vpn(w => w.EnableKillswitch(new HostEntry[0], LOOPBACK, LOOPBACK, false, true));
                Assert.Empty(Vpn(w => w.IsKillswitchEnabled()).HostEntries);

                Assert.Equal(0, Vpn(w => w.DisableKillswitch()).ErrorCode);
                Assert.False(Vpn(w => w.IsKillswitchEnabled()).Enabled);
            }
            finally
            {
                Vpn(w => w.DisableKillswitch());
            }
        }

        [Fact]
        public void DisconnectHangsUpEveryActiveDialUpConnection()
        {
            File.WriteAllText(Path.Combine(RasFolder, "Office VPN"), "");
            File.WriteAllText(Path.Combine(RasFolder, "Home VPN"), "");

            TestEngine.Call<IVpnService>(svc => svc.Wrapper().DisconnectActiveConnectionsVPN());

            // Both files are gone, so every file in the folder was treated as a connection to hang
            // up.
            Assert.Empty(Directory.GetFiles(RasFolder));
        }
    }
}
