/*
 * Tests the engine run as a separately registered service rather than inside the test process.
 * EngineProcess stops the in-process hosts and installs the EngineService program with "-install".
 * It also removes the service, counts "Engine stopped" lines in the service log, and probes the
 * engine with an exclusion call through IpcClients. The tests cover installing, starting,
 * restarting and stopping through ServiceUtil, a start that times out, running a program as the
 * user, hub locking, and a hub restart that aborts scans. Every test that registers a service
 * removes it in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Engine.Win;
using Engine.Win.ipc;
using Engine.Win.ipc.Antivirus;
using Engine.Win.ipc.Applications;
using Engine.Win.ipc.JunkShredder;
using Engine.Win.ipc.StartupPrograms;
using Engine.Win.ipc.UrlBlock;
using SSCore;
using Utilizr.Info;
using Xunit;

namespace Engine.Tests
{
    /// <summary>
    /// The engine program run as a separate process, registered with the service manager as a user
    /// would register it.
    /// </summary>
    public static class EngineProcess
    {
        /// <summary>
        /// Installer, ServiceController lookups and the log path all use this one name, so they
        /// agree.
        /// </summary>
        public static string Name => SSApp.Instance.ServiceName;

        public static string ServiceLog => Path.Combine(AppInfo.DataDirectory, "services", Name + ".log");

        public static void Install()
        {
            // The in-process hosts are stopped first so that they do not also serve the endpoints
            // the installed program will use.
            TestEngine.Stop();
            using (var install = Process.Start(Path.Combine(AppContext.BaseDirectory, "EngineService"), "-install"))
            {
                install.WaitForExit();
                Assert.Equal(0, install.ExitCode);
            }
        }

        public static void Remove()
        {
            // The service is stopped only if it is running. After uninstalling, the ServiceRunning
            // and ShutdownService mutexes are reset so the next test does not find them set.
            if (ServiceUtil.IsRunning())
            {
                ServiceUtil.StopServiceWait();
            }
            ServiceController.Uninstall(Name);
            ServiceMutex.ServiceRunning.Reset();
            ServiceMutex.ShutdownService.Reset();
        }

        public static int Stops()
        {
            // Returns 0 when no log exists yet. The log is only read and counted, never cleared,
            // so callers compare against a count taken beforehand.
            return File.Exists(ServiceLog) ? Regex.Matches(File.ReadAllText(ServiceLog), "Engine stopped").Count : 0;
        }

        public static bool Reached(bool startService = false)
        {
            bool added = false;
            // A new GUID folder per probe means each call adds a fresh exclusion, so true reflects
            // this call. startService is passed through as the hub's third argument.
            IpcClients.EndInvoke(IpcClients.Invoke<IAntivirusService>(svc => added = svc.Wrapper().AddFoldersOnDemandExclusions("/srv/" + Guid.NewGuid()), null, startService));
            return added;
        }
    }

    public class ServiceControlTests
    {
        [Fact]
        public void InstallRegistersTheEngineAsAStoppedService()
        {
            try
            {
                EngineProcess.Install();

                Assert.Contains(ServiceController.GetServices(), s => s.ServiceName == EngineProcess.Name);
                Assert.False(ServiceUtil.IsRunning());
            }
            finally
            {
                EngineProcess.Remove();
            }
        }

        [Fact]
        public void ServiceUtilStartsRestartsAndStopsTheEngine()
        {
            try
            {
                EngineProcess.Install();
                // A baseline is taken because the log keeps lines from earlier tests.
                var stops = EngineProcess.Stops();

                ServiceUtil.StartWindowsService(forceNoClientDelay: true);
                Assert.True(ServiceUtil.IsRunning());
                Assert.True(EngineProcess.Reached());

                bool stoppedDuringAction = false;
                // The action runs between the stop and the start; it records whether the service
                // was down at that moment.
                ServiceUtil.RestartService(() => stoppedDuringAction = !ServiceUtil.IsRunning(), true);
                Assert.True(stoppedDuringAction);
                Assert.True(ServiceUtil.IsRunning());
                Assert.True(EngineProcess.Reached());

                ServiceUtil.StopServiceWait();
                Assert.False(ServiceUtil.IsRunning());
                // Exactly two new stops are expected: one from the restart and one from
                // StopServiceWait.
                Assert.Equal(stops + 2, EngineProcess.Stops());
            }
            finally
            {
                EngineProcess.Remove();
            }
        }

        [Fact]
        public void RestartOfTheEngineNotYetInstalledRunsTheActionThenStartsIt()
        {
            try
            {
                // No service is registered yet. The restart runs the action, which installs the
                // engine, and must then start the newly registered service.
                ServiceUtil.RestartService(EngineProcess.Install, true);

                Assert.True(ServiceUtil.IsRunning());
                Assert.True(EngineProcess.Reached());
            }
            finally
            {
                EngineProcess.Remove();
            }
        }

        [Fact]
        public void StartTimesOutWhenTheProgramNeverComesUp()
        {
            try
            {
                // /bin/true exits at once, so the service never comes up and the start must throw
                // TimeoutException.
                ServiceController.Install(EngineProcess.Name, "/bin/true");

                Assert.Throws<TimeoutException>(() => ServiceUtil.StartWindowsService());
            }
            finally
            {
                // Only the registration needs removing here, because no engine ran.
                ServiceController.Uninstall(EngineProcess.Name);
            }
        }

        [Fact]
        public void RunAsUserAnswersWhetherTheProgramSucceeded()
        {
            // The second argument is required; omitting it throws ArgumentException. A missing
            // program returns false instead of throwing.
            Assert.True(ServiceUtil.RunAsUser("/bin/true", 1));
            Assert.False(ServiceUtil.RunAsUser("/bin/false", 1));
            Assert.False(ServiceUtil.RunAsUser("/no/such/program", 1));
            Assert.Throws<ArgumentException>(() => ServiceUtil.RunAsUser("/bin/true"));
        }

        [Fact]
        public void LockedHubRefusesUnlessWaitingForUnlock()
        {
            TestEngine.EnsureRunning();
            try
            {
                IpcClients.Lock();
                // Without the wait flag, a locked hub fails the call. The failure appears at
                // EndInvoke, as an InvalidOperationException with that message.
                var refused = IpcClients.Invoke<IAntivirusService>(svc => { }, null, false);
                Assert.Equal("Service is locked.", Assert.Throws<InvalidOperationException>(() => IpcClients.EndInvoke(refused)).Message);

                bool ran = false;
                // The fourth argument true makes the call wait for an unlock. WaitOne(500)
                // returning false shows it has not finished while the hub is locked.
                var waiting = IpcClients.Invoke<IAntivirusService>(svc => ran = true, null, false, true);
                Assert.False(waiting.AsyncWaitHandle.WaitOne(500));
                IpcClients.Unlock();
                IpcClients.EndInvoke(waiting);
                Assert.True(ran);
            }
            finally
            {
                // The hub is unlocked again so that a failed assertion cannot leave it locked for
                // later tests.
                IpcClients.Unlock();
            }
        }

        [Fact]
        public void ClientHubStartsTheInstalledEngineAndRestartsItStoppingEveryScan()
        {
            int avUp = 0, avDown = 0, webUp = 0, webDown = 0;
            EventHandler onAvUp = (s, e) => avUp++, onAvDown = (s, e) => avDown++, onWebUp = (s, e) => webUp++, onWebDown = (s, e) => webDown++;
            try
            {
                EngineProcess.Install();
                IpcClients.AVConnected += onAvUp;
                IpcClients.AVDisconnected += onAvDown;
                IpcClients.WebShieldConnected += onWebUp;
                IpcClients.WebShieldDisconnected += onWebDown;

                // Passing true lets the hub start the service, which is installed but stopped.
                Assert.True(EngineProcess.Reached(true));
                Assert.True(ServiceUtil.IsRunning());
                // Each scan service is called once before the restart; the log must then show an
                // AbortScan line for the applications, junk shredder and startup programs
                // services.
                IpcClients.EndInvoke(IpcClients.Invoke<IUrlBlockerService>(svc => { }));
                IpcClients.EndInvoke(IpcClients.Invoke<IApplicationsService>(svc => { }));
                IpcClients.EndInvoke(IpcClients.Invoke<IJunkShredderService>(svc => { }));
                IpcClients.EndInvoke(IpcClients.Invoke<IStartupProgramService>(svc => { }));

                bool ran = false;
                IpcClients.RestartService(() => ran = true);
                Assert.True(ran);
                Assert.True(EngineProcess.Reached());

                var log = File.ReadAllText(EngineProcess.ServiceLog);
                Assert.All(new[] { "ApplicationsService", "JunkShredderService", "StartupProgramsService" }, cat => Assert.Contains($"[{cat}] AbortScan", log));
                // Two antivirus connections are expected, the first one and the one after the
                // restart. The web shield connection is counted once.
                Assert.Equal(2, avUp);
                Assert.Equal(1, webUp);
                // Disconnect counts are polled because their events may arrive on another thread
                // after the restart returns.
                Assert.True(TestEngine.WaitFor(() => avDown >= 1 && webDown >= 1));
            }
            finally
            {
                IpcClients.AVConnected -= onAvUp;
                IpcClients.AVDisconnected -= onAvDown;
                IpcClients.WebShieldConnected -= onWebUp;
                IpcClients.WebShieldDisconnected -= onWebDown;
                EngineProcess.Remove();
            }
        }
    }
}
