/*
 * Installs, starts, stops and restarts the app's Windows service, which it finds by name through
 * ServiceController, and runs files in a user session. Status checks treat a service that is not
 * installed as stopped. StartServiceWait and StopServiceWait loop until the wanted state is
 * reached, retrying the install and start, or the stop followed by killing the service process.
 * RestartService resets ServiceRestarting so that StartWindowsService calls wait while it stops
 * the service, runs the caller's action and starts the service again. It sets the event back on
 * every exit path.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Security.Principal;
using System.Diagnostics;
using Utilizr.Info;
using Utilizr.Logging;
using Utilizr.Extensions;
using System.Linq;
using Utilizr;
using System.Threading;
using Utilizr.Async;
using Utilizr.Windows;

namespace Engine.Win
{
    public static class ServiceUtil
    {
        /// <summary>
        /// The event starts signaled, so callers wait only while RestartService has reset it.
        /// Because it is a manual-reset event, a single Set releases every waiter.
        /// </summary>
        public static ManualResetEvent ServiceRestarting = new ManualResetEvent(true);
        /// <summary>
        /// The name is read once, at type initialization, and every lookup below uses it.
        /// </summary>
        internal static readonly string ServiceName = SSCore.SSApp.Instance.ServiceName;
        public const string DUPLEX_URI = "net.pipe://localhost/jdiss/";
        public const string PROTECTED_PROCESS_SERVICE_URL = "jdiprotectedprocessservice";
        public const string SS_APP_SERVICE_URL = "jdissappservice";
        public const string ANTIVIRUS_SERVICE_URL = "jdiantivirusservice";
        public const string APPLICATIONS_SERVICE_URL = "jdiapplicationsservice";
        public const string JUNK_SHREDDER_SERVICE_URL = "jdijunkshredderservice";
        public const string STR_PRG_SERVICE_URL = "jdistartupprogramsservice";
        public const string VPN_SERVICE_URL = "jdivpnservice";
        public const string URL_BLOCKER_SERVICE_URL = "jdiurlblockerservice";

        /// <summary>
        /// Scans all installed services, comparing names case-sensitively.
        /// </summary>
        private static bool IsInstalled()
        {
            foreach (ServiceController s in ServiceController.GetServices())
            {
                if (s.ServiceName == ServiceName)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsRunning()
        {
            if (!IsInstalled())
            {
                return false;
            }

            if (GetServiceStatus() != ServiceControllerStatus.Running)
            {
                return false;
            }

            return true;
        }

        private static ServiceControllerStatus GetServiceStatus()
        {
            // A service that is not installed counts as stopped.
            if (!IsInstalled())
            {
                return ServiceControllerStatus.Stopped;
            }

            using (var service = new ServiceController(ServiceName))
            {
                return service.Status;
            }
        }

        public static void StartWindowsService(bool forceInstall = false, bool forceNoClientDelay = false, bool openInSystemTrayOnly = true)
        {
            Log.Info(ServiceName, "Starting windows service");
            ServiceRestarting.SafeWaitOne();
            Log.Info(ServiceName, "Restart wait complete");
            // The service is installed when it is missing or when forceInstall is set. This runs
            // the service executable with -install and asks for elevation only when the current
            // user is not in the Administrators role.
            if (!IsInstalled() | forceInstall)
            {
                List<string> installer_args = new List<string>() { "-install" };

                string servicePath = System.IO.Path.Combine(AppInfo.AppDirectory, ServiceName + ".exe");

                bool elevate = !(new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator));


                var res = Utilizr.Shell.Exec("\"" + servicePath + "\"", null, elevate, installer_args.ToArray());
                Log.Info("Service install result", $"Service install finished with exit code {res.ExitCode}");
            }

            // If the install did not register the service, reading Status throws
            // InvalidOperationException. StartServiceWait catches that and tries again.
            using (var windowsService = new ServiceController(ServiceName))
            {
                if (windowsService.Status != ServiceControllerStatus.Running)
                {
                    var args = new List<string>();
                    if (forceNoClientDelay)
                    {
                        args.Add("--no-client-delay");
                    }
                    if (!openInSystemTrayOnly)
                    {
                        args.Add(CommandLineSwitches.FORCE_SERVICE_STARTUP_RESTORE);
                    }
                    // --no-client-delay and the restore switch are passed only when requested. An
                    // empty array starts the service with no arguments.
                    windowsService.Start(args.ToArray());
                    // Throws System.ServiceProcess.TimeoutException if the service does not reach
                    // Running within 120 s.
                    windowsService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(120));
                }
            }
        }

        public static void StopWindowsService(TimeSpan? timeout = null)
        {
            try
            {
                if (!IsInstalled())
                {
                    return;
                }

                ServiceController service = new ServiceController(ServiceName);
                // Stop throws when the service cannot be stopped, for example when it is already
                // stopped, and the catch logs the error. Without a timeout, the wait below has no
                // limit.
                service.Stop();
                if (timeout != null)
                {
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout.Value);
                }
                else
                {
                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ServiceName, ex);
            }
        }

        public static void StartServiceWait(bool forceNoClientDelay = false, bool openInSystemTrayOnly = true)
        {
            Log.Info(ServiceName, "Ensuring running service");
            // The loop has no retry limit. Each pass installs the service if needed and starts it,
            // sleeping 500 ms when it is still not running. Exceptions are logged and the loop
            // goes on, so the method returns only once the service reports Running.
            while (GetServiceStatus() != ServiceControllerStatus.Running)
            {
                try
                {
                    Log.Info(ServiceName, $"Starting service wait. {GetServiceStatus()}");
                    StartWindowsService(false, forceNoClientDelay, openInSystemTrayOnly);

                    if (GetServiceStatus() != ServiceControllerStatus.Running)
                    {
                        Sleeper.Sleep(500);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ServiceName, "Error ensuring running service", ex);
                }
            }
            Log.Info(ServiceName, $"Ensured running service. {GetServiceStatus()}");
        }

        public static void StopServiceWait()
        {
            Log.Info(ServiceName, $"Ensuring stopped service");
            // Each pass asks for a stop with a 20 s wait and kills the service process if it has
            // still not stopped. It then sleeps 500 ms if needed. Like the start loop, it has no
            // limit and logs its errors.
            while (GetServiceStatus() != ServiceControllerStatus.Stopped)
            {
                try
                {
                    Log.Info(ServiceName, $"Starting service wait. {GetServiceStatus()}");
                    StopWindowsService(TimeSpan.FromSeconds(20));
                    if (GetServiceStatus() != ServiceControllerStatus.Stopped)
                    {
                        Log.Info(ServiceName, $"Service still running. {GetServiceStatus()}, force stopping");
                        forceStopService();
                    }
                    if (GetServiceStatus() != ServiceControllerStatus.Stopped)
                    {
                        Sleeper.Sleep(500);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ServiceName, "Error ensuring stopped service", ex);
                }
            }
            Log.Info(ServiceName, $"Ensured stopped service. {GetServiceStatus()}");
        }


        /// <summary>
        /// ServiceRestarting is reset before the stop, so other StartWindowsService calls block
        /// until the action is done. A null action just restarts the service.
        /// </summary>
        public static void RestartService(System.Action action, bool forceNoClientDelay = false, bool openInSystemTrayOnly = true)
        {
            // Tell anyone listening to wait for us to restart the service
            ServiceRestarting.Reset();
            try
            {
                Log.Info(ServiceName, "Ensuring stopped service");
                StopServiceWait();

                try
                {
                    Log.Info(ServiceName, "Rebooting service, doing action");
                    if (action != null)
                    {
                        action.Invoke();
                    }
                }
                finally
                {
                    // Restart the service now that we are finished
                    Log.Info(ServiceName, "Rebooting service, starting service");
                    // The event is set before starting because StartWindowsService waits on it.
                    // Starting while it is still reset would block this restart on itself.
                    ServiceRestarting.Set();
                    StartServiceWait(forceNoClientDelay, openInSystemTrayOnly);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ServiceName, ex);
                // The event is set again here so that a failure in the stop, the action or the
                // start never leaves waiters blocked. The exception is then rethrown to the
                // caller.
                ServiceRestarting.Set();
                throw;
            }
        }

        private static void forceStopService()
        {
            // Kills only the first process whose name matches the service. If none is running,
            // nothing happens.
            var process = System.Diagnostics.Process.GetProcessesByName(ServiceName).FirstOrDefault();
            process?.Kill();
        }

        /// <summary>
        /// Without a pid, the method uses winlogon's process id and throws ArgumentException if
        /// winlogon is not found. That throw is outside the try, while launch errors are logged and
        /// return false.
        /// </summary>
        public static bool RunAsUser(string file, uint? pid = null)
        {
            if (pid == null)
            {
                var process = System.Diagnostics.Process.GetProcessesByName("winlogon").FirstOrDefault();
                if (process == null)
                {
                    throw new ArgumentException("Winlogon process not found");
                }

                pid = (uint)process.Id;
            }

            try
            {
                bool showGUI = false;
                return Processes.LaunchAndWaitAsUser(file, pid.Value, showGUI);
            }
            catch (System.Exception ex)
            {
                Log.Exception("Problem in RunAsUser", ex);
            }
            return false;
        }
    }
}
