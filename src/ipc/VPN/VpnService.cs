/*
 * Runs openvpn as child processes, hangs up connections listed by RasConnections and forwards
 * kill-switch calls to one KillSwitch. Each started process stays in _openVpnProcesses until
 * StopOpenVPN ends, disposes and clears them all. Every call first checks its Message with the
 * authenticator and answers a rejected one with a neutral value: 0, VpnIpcResult.Unauthenticated()
 * or an empty status. Failures are logged and become 0, or a result carrying the exception's
 * HResult and message. The methods contain no await, so each finishes before its task is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UiPath.CoreIpc;
using Utilizr.Info;
using Utilizr.Logging;
using Utilizr.VPN;

namespace Engine.Win.ipc.VPN
{
    public class VpnService : AuthenticatedService<IVpnServiceCallbacks>, IVpnService
    {
        private const string LOG_CAT = "VpnService";
        /// <summary>
        /// POSIX SIGTERM is sent first so openvpn can shut down on its own before the immediate
        /// Process.Kill.
        /// </summary>
        private const int SIGTERM = 15;
        /// <summary>
        /// Applies to each process: with three still running, StopOpenVPN can block for up to 15 s
        /// while holding the list lock.
        /// </summary>
        private const int STOP_WAIT_MS = 5000;

        /// <summary>
        /// Start and stop calls may arrive on different IPC threads, so each access locks this
        /// list.
        /// </summary>
        private readonly List<Process> _openVpnProcesses = new List<Process>();
        private readonly KillSwitch _killSwitch = new KillSwitch();

        public VpnService() : base(LOG_CAT)
        {
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        public async Task<int> RunOpenVpn(Message message, string host, string caFile, string mode, int pingTimeout, string upScript, string downScript)
        {
            if (!_authenticator.IsAuthenticated(message)) return 0;
            try
            {
                // openvpn asks for the user's credentials on this management socket and waits there.
                var managementSocket = Path.Combine(AppInfo.DataDirectory, "openvpn-management.sock");
                // With host h, mode "udp" and no scripts, the command line is these options
                // followed by --remote h --proto udp.
                return StartOpenVpn(host, mode, upScript, downScript,
                    "--client", "--dev", "tun", "--nobind", "--ca", caFile, "--ping-restart", pingTimeout.ToString(),
                    "--auth-user-pass", "--management", managementSocket, "unix", "--management-query-passwords");
            }
            catch (Exception ex)
            {
                Log.Exception(LOG_CAT, ex);
                return 0;
            }
        }

        public async Task<int> RunOpenVpnWithConfigFile(Message message, string host, string configFile, string mode, int ovpnPort, string managementPwd, string upScript, string downScript)
        {
            if (!_authenticator.IsAuthenticated(message)) return 0;
            try
            {
                // Rewritten on each call. openvpn's --management takes a password file after the
                // address and port, and the newline ends the password line.
                var passwordFile = Path.Combine(AppInfo.DataDirectory, "openvpn-management.pwd");
                File.WriteAllText(passwordFile, managementPwd + "\n");
                // --management-hold keeps openvpn waiting until a management client releases it.
                return StartOpenVpn(host, mode, upScript, downScript,
                    "--config", configFile, "--management", "127.0.0.1", ovpnPort.ToString(), passwordFile,
                    "--management-query-passwords", "--management-hold");
            }
            catch (Exception ex)
            {
                Log.Exception(LOG_CAT, ex);
                return 0;
            }
        }

        /// <summary>
        /// Appends the shared --remote, --proto and script options after the caller's options, then
        /// starts openvpn and records the process. ArgumentList passes each entry as one argument,
        /// so paths with spaces need no quoting. If Process.Start throws, nothing is recorded.
        /// </summary>
        private int StartOpenVpn(string host, string mode, string upScript, string downScript, params string[] options)
        {
            var info = new ProcessStartInfo("openvpn") { UseShellExecute = false };
            foreach (var option in options)
            {
                info.ArgumentList.Add(option);
            }
            info.ArgumentList.Add("--remote");
            info.ArgumentList.Add(host);
            info.ArgumentList.Add("--proto");
            // Only the exact string "tcp" selects TCP; null, "TCP" or anything else gives udp.
            info.ArgumentList.Add(mode == "tcp" ? "tcp-client" : "udp");
            // openvpn runs --up and --down scripts only at script-security 2 or above.
            if (upScript != null || downScript != null)
            {
                info.ArgumentList.Add("--script-security");
                info.ArgumentList.Add("2");
            }
            if (upScript != null)
            {
                info.ArgumentList.Add("--up");
                info.ArgumentList.Add(upScript);
            }
            if (downScript != null)
            {
                info.ArgumentList.Add("--down");
                info.ArgumentList.Add(downScript);
            }

            var process = Process.Start(info);
            lock (_openVpnProcesses)
            {
                _openVpnProcesses.Add(process);
            }
            Log.Info(LOG_CAT, $"Started openvpn ({process.Id}): {string.Join(" ", info.ArgumentList)}");
            return process.Id;
        }

        public async Task StopOpenVPN(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return;
            try
            {
                // Held for the whole stop. A start running meanwhile waits here to add its
                // process, which then lands after Clear and stays tracked.
                lock (_openVpnProcesses)
                {
                    foreach (var process in _openVpnProcesses)
                    {
                        if (!process.HasExited)
                        {
                            kill(process.Id, SIGTERM);
                            if (!process.WaitForExit(STOP_WAIT_MS))
                            {
                                process.Kill();
                            }
                        }
                        Log.Info(LOG_CAT, $"Stopped openvpn ({process.Id})");
                        process.Dispose();
                    }
                    _openVpnProcesses.Clear();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(LOG_CAT, ex);
            }
        }

        public async Task DisconnectActiveConnectionsVPN(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return;
            try
            {
                // The first failing hang-up ends the loop; the failure is logged and later
                // connections stay up.
                foreach (var connection in RasConnections.GetActiveConnections())
                {
                    Log.Info(LOG_CAT, $"Hanging up {connection}");
                    RasConnections.HangUp(connection);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(LOG_CAT, ex);
            }
        }

        public async Task<VpnIpcResult> EnableKillswitch(Message message, HostEntry[] hostEntries, ADDR_AND_MASK[] remoteAddrs, ADDR_AND_MASK[] localAddrs, bool persistReboot, bool forceNewConfig)
        {
            if (!_authenticator.IsAuthenticated(message)) return VpnIpcResult.Unauthenticated();
            try
            {
                // Errors come back inside a VpnIpcResult rather than as an exception across IPC.
                _killSwitch.Enable(hostEntries, remoteAddrs, localAddrs, persistReboot, forceNewConfig);
                Log.Info(LOG_CAT, $"Kill switch enabled (persistReboot: {persistReboot}, forceNewConfig: {forceNewConfig})");
                return new VpnIpcResult();
            }
            catch (Exception ex)
            {
                Log.Exception(LOG_CAT, ex);
                return new VpnIpcResult { ErrorCode = ex.HResult, ErrorMessage = ex.Message };
            }
        }

        public async Task<VpnIpcResult> DisableKillswitch(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return VpnIpcResult.Unauthenticated();
            try
            {
                _killSwitch.Disable();
                Log.Info(LOG_CAT, "Kill switch disabled");
                return new VpnIpcResult();
            }
            catch (Exception ex)
            {
                Log.Exception(LOG_CAT, ex);
                return new VpnIpcResult { ErrorCode = ex.HResult, ErrorMessage = ex.Message };
            }
        }

        public async Task<KillSwitchStatusResult> IsKillswitchEnabled(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return new KillSwitchStatusResult();
            // Unlike the other calls, this one has no try, so an exception from Status faults the
            // returned task.
            return _killSwitch.Status;
        }
    }
}
