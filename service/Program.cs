/*
 * Runs the engine as a service process, or with -install registers this executable as the service
 * and exits. A normal run opens every IPC host, signals that the service is running, waits a few
 * seconds before launching the client app, then idles until SIGTERM, SIGINT or the shutdown event
 * stops it, and then disposes the hosts. Both signals set one event, which the delay and the idle
 * loop both check.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Engine.Win;
using Engine.Win.ipc.Antivirus;
using Engine.Win.ipc.Applications;
using Engine.Win.ipc.JunkShredder;
using Engine.Win.ipc.ProtectedProcess;
using Engine.Win.ipc.SSApp;
using Engine.Win.ipc.StartupPrograms;
using Engine.Win.ipc.UrlBlock;
using Engine.Win.ipc.VPN;
using Utilizr.IPC;
using Utilizr.Logging;

namespace Engine.Service
{
    /// <summary>
    /// The engine service program: hosts the engine's IPC services until it is asked to stop.
    /// </summary>
    public static class Program
    {
        private const string LOG_CAT = "EngineService";
        private const int CLIENT_DELAY_MS = 5000;

        public static int Main(string[] args)
        {
            // -install is checked first, so an install run opens no host and registers no signal
            // handler.
            if (args.Contains("-install"))
            {
                Install();
                return 0;
            }

            var stopping = new ManualResetEvent(false);
            Action<PosixSignalContext> stop = context =>
            {
                // Cancelling the signal keeps the runtime from ending the process at once, so the
                // loop below can exit and dispose the hosts.
                context.Cancel = true;
                stopping.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, stop))
            {
                var hosts = StartServices();
                Log.Info(LOG_CAT, "Engine services listening");
                ServiceMutex.ServiceRunning.Set();
                ServiceController.ReportRunning(SSCore.SSApp.Instance.ServiceName);

                // Without --no-client-delay this waits up to 5000 ms. A stop that arrives during
                // the wait makes WaitOne return true and skips the app launch entirely.
                if (args.Contains("--no-client-delay") || !stopping.WaitOne(CLIENT_DELAY_MS))
                {
                    // The restore flag is passed negated: with --force-startup-restore on the
                    // command line, the launcher gets false.
                    ServiceSideAppLauncher.LaunchAppAsync(!args.Contains(CommandLineSwitches.FORCE_SERVICE_STARTUP_RESTORE));
                }

                // Polls the shutdown event every 500 ms and rechecks the signal event each round,
                // so a signal ends the wait within about half a second.
                while (!stopping.WaitOne(0) && !ServiceMutex.ShutdownService.WaitOne(500))
                {
                }

                foreach (var host in hosts)
                {
                    host.Dispose();
                }
            }
            Log.Info(LOG_CAT, "Engine stopped");
            return 0;
        }

        /// <summary>
        /// Creates the engine's services and serves each on its address.
        /// </summary>
        public static IDisposable[] StartServices()
        {
            // Hosts open in array order, and Main disposes them in that same order.
            return new IDisposable[]
            {
                Serve<IAntivirusServiceCallbacks>(new AntivirusService(), ServiceUtil.ANTIVIRUS_SERVICE_URL),
                Serve<IProtectedProcessServiceCallbacks>(new ProtectedProcessService(), ServiceUtil.PROTECTED_PROCESS_SERVICE_URL),
                Serve<ISSAppServiceCallbacks>(new SSAppService(), ServiceUtil.SS_APP_SERVICE_URL),
                Serve<IApplicationsServiceCallbacks>(new ApplicationsService(), ServiceUtil.APPLICATIONS_SERVICE_URL),
                Serve<IJunkShredderServiceCallbacks>(new JunkShredderService(), ServiceUtil.JUNK_SHREDDER_SERVICE_URL),
                Serve<IStartupProgramServiceCallbacks>(new StartupProgramsService(), ServiceUtil.STR_PRG_SERVICE_URL),
                Serve<IVpnServiceCallbacks>(new VpnService(), ServiceUtil.VPN_SERVICE_URL),
                Serve<IUrlBlockerServiceCallbacks>(new UrlBlockerService(), ServiceUtil.URL_BLOCKER_SERVICE_URL),
            };
        }

        /// <summary>
        /// Opens the host before returning it, so callers get a listening host whose Dispose stops
        /// it.
        /// </summary>
        private static IDisposable Serve<TCallbacks>(object service, string url) where TCallbacks : class
        {
            var host = new ServiceHost<TCallbacks>(service, ServiceUtil.DUPLEX_URI + url);
            host.Open();
            return host;
        }

        private static void Install()
        {
            var program = Environment.ProcessPath;
            // When the process is the dotnet host, e.g. /usr/bin/dotnet, the service is given the
            // entry assembly's path as its one argument so dotnet can start the program. A
            // self-contained executable gets none.
            var arguments = Path.GetFileNameWithoutExtension(program) == "dotnet"
                ? new[] { Assembly.GetEntryAssembly().Location }
                : new string[0];
            ServiceController.Install(SSCore.SSApp.Instance.ServiceName, program, arguments);
            Log.Info(LOG_CAT, $"Installed {SSCore.SSApp.Instance.ServiceName}: {program} {string.Join(" ", arguments)}");
        }
    }
}
