/*
 * Starts the branded desktop client in the interactive user's session from service code. LaunchApp
 * builds a command line from its flags, the install options and the account's paid state. It
 * returns true without launching when a process with that exact executable path is already
 * running. Otherwise it launches through RunAsUser, using the active console session's user token
 * and environment block. LaunchAppAsync hands the same call to AsyncHelper and discards the
 * result.
 */
using System;
using System.Linq;
using System.Diagnostics;
using Branding.Desktop;
using Utilizr.Info;
using Utilizr.Logging;
using Utilizr.Windows;
using Utilizr.Async;
using System.Runtime.InteropServices;
using System.IO;
using Utilizr;
using SSCore.User;

namespace Engine.Win
{
    public static class ServiceSideAppLauncher
    {
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSQueryUserToken(uint SessionId, out IntPtr Token);

        public static void LaunchAppAsync(bool forStartup = true, bool forPostUpdate = false, bool hideForPaid = true)
        {
            AsyncHelper.BeginExecute(() =>
            {
                LaunchApp(forStartup, forPostUpdate, hideForPaid);
            });
        }

        public static bool LaunchApp(bool forStartup = true, bool forPostUpdate = false, bool hideForPaid = true, bool retryOnNoProcess = false)
        {
            var appPath = Path.Combine(AppInfo.AppDirectory, Utilizr.Loadable<Branding.Desktop.Config>.Instance.BrandName + ".exe");
            // The path is quoted so that a space in the install path does not split the executable
            // from its switches.
            string cmd = "\"" + appPath + "\"";
            if (forStartup)
            {
                cmd = cmd + " --startup";
            }
            if (forPostUpdate)
            {
                cmd = cmd + " --post-update";
            }
            if (Utilizr.Loadable<InstallOptions>.Instance.OEM)
            {
                cmd = cmd + " --no-ui";
            }
            if (hideForPaid)
            {
                try
                {
                    // The account is reloaded so the paid state is current. If this fails, the
                    // paid check is skipped and it adds no --no-ui.
                    Utilizr.Loadable<Account>.ReloadInstance();

                    if (Utilizr.Loadable<Account>.Instance.IsPaid)
                    {
                        cmd = cmd + " --no-ui";
                    }
                }
                catch (System.Exception ex)
                {
                }
            }

            Log.Info("ServiceLaunchApp");

            //already open
            if (System.Diagnostics.Process.GetProcessesByName(Utilizr.Loadable<Branding.Desktop.Config>.Instance.BrandName).Any(i =>
            {
                try
                {
                    return String.Equals(i.MainModule?.FileName, appPath, StringComparison.InvariantCultureIgnoreCase);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    //usually Access Denied error, caused by trying to view our own executable.
                }
                return false;
            }))
            {
                Log.Info("Not starting windows client, already open.");
                return true;
            }

            bool started = RunAsUser(cmd);
            int retryCounter = 1;
            // Retries happen only after a successful launch with retryOnNoProcess set. With the
            // counter at 1 and then 2, it waits 5 s, looks for the process and relaunches if none
            // is found. That allows at most two relaunches, and the last one is not checked. A
            // failed relaunch ends the loop, and that result is returned.
            while (started && retryCounter < 3 && retryOnNoProcess)
            {
                System.Threading.Thread.Sleep(5000);
                var process = System.Diagnostics.Process.GetProcessesByName(Utilizr.Loadable<Branding.Desktop.Config>.Instance.BrandName);
                if (process.Length > 0)
                {
                    Win32.ResumeProcess(process[0]);
                    Log.Info("Process started after a delay, resuming");
                    break;
                }
                Log.Info("No process detected after start as user, trying again");
                started = RunAsUser(cmd);
                retryCounter++;
            }

            return started;
        }

        private static bool RunAsUser(string cmd)
        {
            bool result = false;
            uint dwSessionId = WTSGetActiveConsoleSessionId();

            IntPtr processToken = IntPtr.Zero;
            // This fails, and the method returns false, when no user is logged on to the console
            // session.
            if (!WTSQueryUserToken(dwSessionId, out processToken))
            {
                Log.Info("Could not get token from this session id");
                return false;
            }
            // The environment block is built from the user's token, so the child process gets that
            // user's environment.
            IntPtr environmentBlock = Processes.GetEnvironmentBlock(processToken);
            try
            {
                Log.Info($"Executing cmd: (currentToken: {processToken}, environmentblock: {environmentBlock})");
                bool showGUI = false;
                result = Processes.LaunchProcessAsUser(cmd, processToken, environmentBlock, showGUI, false);
                Log.Info($"Result: {result}");
            }
            catch (System.Exception ex)
            {
                Log.Exception("Problem in RunAsUser", ex);
            }
            return result;
        }
    }
}
