/*
 * Holds one lazily created duplex IPC client per service interface and hands them out through
 * Invoke, which runs the caller's action on a background task. Invoke first checks the lock flag
 * set by Lock and Unlock. Then, under CLIENT_LOCK, it optionally starts the Windows service and
 * picks the client by TService. Each client property builds its container once, attaches a
 * Connected handler that authenticates and signals a per-service ManualResetEvent, pings, and
 * waits on that event. The Stop methods act only on clients already created, and the static events
 * report antivirus and web-shield connection changes.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Engine.Win.ipc.Antivirus;
using Engine.Win.ipc.Applications;
using Engine.Win.ipc.JunkShredder;
using Engine.Win.ipc.ProtectedProcess;
using Engine.Win.ipc.SSApp;
using Engine.Win.ipc.StartupPrograms;
using Engine.Win.ipc.UrlBlock;
using Engine.Win.ipc.VPN;
using UiPath.CoreIpc;
using Utilizr;
using Utilizr.Extensions;
using Utilizr.IPC;
using Utilizr.Logging;

namespace Engine.Win.ipc
{
    public static class IpcClients
    {
        #region ********** Private Statics **********

        /// <summary>
        /// Read by Invoke without a lock. Lock sets it true after resetting the wait handle, and
        /// Unlock sets it false before setting the handle.
        /// </summary>
        private static bool _lockService;
        /// <summary>
        /// Signaled while unlocked; an Invoke with waitForUnlock blocks on it while the flag is
        /// raised.
        /// </summary>
        private static readonly ManualResetEvent _lockServiceWaitHandle;

        /// <summary>
        /// Serializes ServiceForClient, so a container is created by only one caller, and its first
        /// ping and auth wait happen while the lock is held.
        /// </summary>
        private static readonly object CLIENT_LOCK = new object();

        private static ClientContainer<ProtectedProcess.IProtectedProcessService, ProtectedProcess.IProtectedProcessServiceCallbacks> _protectedProcess;
        /// <summary>
        /// Each auth event is reset before the first ping and at the start of every Connected
        /// handler, and set in that handler's finally block. So it becomes signaled once an
        /// authentication attempt ends, whether or not it succeeded.
        /// </summary>
        private static readonly ManualResetEvent _protectedProcessAuthDone = new ManualResetEvent(false);

        private static ClientContainer<SSApp.ISSAppService, SSApp.ISSAppServiceCallbacks> _ssApp;
        private static readonly ManualResetEvent _ssAppAuthDone = new ManualResetEvent(false);

        private static ClientContainer<Antivirus.IAntivirusService, Antivirus.IAntivirusServiceCallbacks> _antivirus;
        private static readonly ManualResetEvent _avAuthDone = new ManualResetEvent(false);

        private static ClientContainer<Applications.IApplicationsService, Applications.IApplicationsServiceCallbacks> _applications;
        private static readonly ManualResetEvent _applicationAuthDone = new ManualResetEvent(false);

        private static ClientContainer<JunkShredder.IJunkShredderService, JunkShredder.IJunkShredderServiceCallbacks> _junkShredder;
        private static readonly ManualResetEvent _junkAuthDone = new ManualResetEvent(false);

        private static ClientContainer<StartupPrograms.IStartupProgramService, StartupPrograms.IStartupProgramServiceCallbacks> _startupPrograms;
        private static readonly ManualResetEvent _startupProgramsAuthDone = new ManualResetEvent(false);

        private static ClientContainer<VPN.IVpnService, VPN.IVpnServiceCallbacks> _vpn;
        private static readonly ManualResetEvent _vpnAuthDone = new ManualResetEvent(false);

        private static ClientContainer<UrlBlock.IUrlBlockerService, UrlBlock.IUrlBlockerServiceCallbacks> _urlService;
        private static readonly ManualResetEvent _urlBlockerAuthDone = new ManualResetEvent(false);

        #endregion

        #region ********** Events **********

        public static event EventHandler AVConnected;
        public static event EventHandler AVDisconnected;

        public static event EventHandler WebShieldConnected;
        public static event EventHandler WebShieldDisconnected;

        #endregion

        static IpcClients()
        {
            // Starts signaled, so nothing waits until Lock is first called.
            _lockServiceWaitHandle = new ManualResetEvent(true);
        }

        public static void Lock()
        {
            try
            {
                // The handle is reset before the flag is raised, so an Invoke that sees the flag
                // and waits blocks instead of passing straight through.
                _lockServiceWaitHandle.Reset();
                Log.Info("IpcClients", "lock");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            _lockService = true;
        }

        public static void Unlock()
        {
            // Clearing the flag first lets new calls skip the wait; Set then releases the calls
            // already blocked in Invoke.
            _lockService = false;
            try
            {
                _lockServiceWaitHandle.Set();
                Log.Info("IpcClients", "unlock");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        #region ********** Client Logic **********

        /// <summary>
        /// Runs the work through AsyncHelper; pass the returned IAsyncResult to EndInvoke to wait
        /// for it. While locked, the work throws InvalidOperationException unless waitForUnlock is
        /// true, in which case it blocks until Unlock. The action itself runs outside CLIENT_LOCK,
        /// so a slow call on one client does not hold up fetching another.
        /// </summary>
        public static IAsyncResult Invoke<TService>(Action<TService> action, AsyncCallback callback = null, bool startService = true, bool waitForUnlock = false, bool throwOnServiceStartTimeout = false)
        {
            return Utilizr.Async.AsyncHelper.BeginExecute(() =>
            {
                Log.Info("IpcClients.Invoke: " + typeof(TService).Name);
                if (_lockService)
                {
                    if (!waitForUnlock)
                        throw new InvalidOperationException("Service is locked.");
                    _lockServiceWaitHandle.SafeWaitOne();
                }

                TService client;
                lock (CLIENT_LOCK)
                {
                    client = ServiceForClient<TService>(startService, throwOnServiceStartTimeout);
                }
                action(client);
            }, callback, true);
        }

        public static void EndInvoke(IAsyncResult result)
        {
            Utilizr.Async.AsyncHelper.EndExecute(result);
        }

        /// <summary>
        /// Optionally starts the Windows service, then maps TService to the matching property by
        /// exact type; any other type raises ArgumentException. The property getters may block
        /// while connecting and authenticating.
        /// </summary>
        private static TService ServiceForClient<TService>(bool startService = true, bool throwOnServiceStartTimeout = false)
        {
            if (startService)
            {
                // StartService swallows every error except a timeout when
                // throwOnServiceStartTimeout is true, so the client is still fetched after a
                // failed start.
                StartService(throwOnServiceStartTimeout);
            }

            Type type = typeof(TService);

            if (type == typeof(ProtectedProcess.IProtectedProcessService))
                return (TService)ProtectedProcess;
            if (type == typeof(SSApp.ISSAppService))
                return (TService)SSApp;
            if (type == typeof(Antivirus.IAntivirusService))
                return (TService)Antivirus;
            if (type == typeof(Applications.IApplicationsService))
                return (TService)Applications;
            if (type == typeof(JunkShredder.IJunkShredderService))
                return (TService)JunkShredder;
            if (type == typeof(StartupPrograms.IStartupProgramService))
                return (TService)StartupPrograms;
            if (type == typeof(VPN.IVpnService))
                return (TService)VpnService;
            if (type == typeof(UrlBlock.IUrlBlockerService))
                return (TService)UrlService;

            throw new ArgumentException("Unsuported Service. TypeName: " + type.Name);
        }



        #endregion

        #region ********** Client Access **********

        /// <summary>
        /// Every getter below follows one pattern: create the duplex container on first use, attach
        /// a Connected handler, ping, then wait on the auth event with a 10000 timeout. The wait's
        /// return value is not checked, so the client is returned even if authentication has not
        /// finished.
        /// </summary>
        private static ProtectedProcess.IProtectedProcessService ProtectedProcess
        {
            get
            {
                if (_protectedProcess == null)
                {
                    _protectedProcess = ClientContainer.CreateDuplex<ProtectedProcess.IProtectedProcessService, ProtectedProcess.IProtectedProcessServiceCallbacks>(ServiceUtil.DUPLEX_URI + ServiceUtil.PROTECTED_PROCESS_SERVICE_URL, ProtectedProcessServiceCallbacks.Instance);
                    _protectedProcessAuthDone.Reset();
                    _protectedProcess.Connected += (sender, args) =>
                    {
                        _protectedProcessAuthDone.Reset();
                        try
                        {
                            // The token is the MD5 of PID.SS_GUID without underscores plus the
                            // current UTC minute as an unpadded number. At minute 7 the suffix is
                            // 7, at minute 42 it is 42. The minute is read when the handler runs,
                            // not when the container is made.
                            string hash = (PID.SS_GUID.Replace("_", "") + DateTime.UtcNow.Minute.ToString()).HashMD5();
                            _protectedProcess.Client.Wrapper().Authenticate(hash);
                        }
                        catch (Exception e)
                        {
                            Log.Exception("Error trying to connect to PP client", e);
                            // The exception is rethrown after logging, but the finally block still
                            // signals the event, so waiters are released.
                            throw;
                        }
                        finally
                        {
                            _protectedProcessAuthDone.Set();
                        }
                    };
                    // Ping runs after the handler is attached, so any connection it opens goes
                    // through authentication.
                    _protectedProcess.Client.Ping();
                }

                // Later calls skip creation and only wait here. Because the handler resets the
                // event when it starts, a caller arriving during a re-authentication waits for it
                // to end.
                _protectedProcessAuthDone.SafeWaitOne(10000);
                return _protectedProcess.Client;
            }
        }

        private static SSApp.ISSAppService SSApp
        {
            get
            {
                if (_ssApp == null)
                {
                    _ssApp = ClientContainer.CreateDuplex<SSApp.ISSAppService, SSApp.ISSAppServiceCallbacks>(ServiceUtil.DUPLEX_URI + ServiceUtil.SS_APP_SERVICE_URL, SSAppServiceCallbacks.Instance);
                    _ssAppAuthDone.Reset();
                    _ssApp.Connected += (sender, args) =>
                    {
                        _ssAppAuthDone.Reset();
                        try
                        {
                            string hash = (PID.SS_GUID.Replace("_", "") + DateTime.UtcNow.Minute.ToString()).HashMD5();
                            _ssApp.Client.Wrapper().Authenticate(hash);
                        }
                        catch (Exception e)
                        {
                            Log.Exception("Error trying to connect to PP client", e);
                            throw;
                        }
                        finally
                        {
                            _ssAppAuthDone.Set();
                        }
                    };
                    _ssApp.Client.Ping();
                }

                _ssAppAuthDone.SafeWaitOne(10000);
                return _ssApp.Client;
            }
        }

        private static Antivirus.IAntivirusService Antivirus
        {
            get
            {
                if (_antivirus == null)
                {
                    _antivirus = ClientContainer.CreateDuplex<Antivirus.IAntivirusService, Antivirus.IAntivirusServiceCallbacks>(ServiceUtil.DUPLEX_URI + ServiceUtil.ANTIVIRUS_SERVICE_URL, AntivirusServiceCallbacks.Instance);
                    _avAuthDone.Reset();
                    _antivirus.Connected += (s, e) =>
                    {
                        _avAuthDone.Reset();
                        try
                        {
                            string hash = (PID.SS_GUID.Replace("_", "") + DateTime.UtcNow.Minute.ToString()).HashMD5();
                            Log.Info("IpcClients", "attempting to auth");
                            // Only a successful result leads to SetIdentity with this process's id
                            // and the AVConnected event. A failed result still signals _avAuthDone
                            // in the finally block.
                            if (_antivirus.Client.Wrapper().Authenticate(hash).Success)
                            {
                                Log.Info("IpcClients", "auth succeeded");
                                _antivirus.Client.Wrapper().SetIdentity(Process.GetCurrentProcess().Id);
                                OnAVConnected();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Exception("IpcClients", ex);
                            throw;
                        }
                        finally
                        {
                            _avAuthDone.Set();
                        }
                    };

                    // Raises AVDisconnected on every disconnect the container reports.
                    _antivirus.Disconnected += (s, e) =>
                    {
                        OnAVDisconnected();
                    };

                    _antivirus.Client.Ping();
                }

                _avAuthDone.SafeWaitOne(10000);
                return _antivirus.Client;
            }
        }

        private static Applications.IApplicationsService Applications
        {
            get
            {
                if (_applications == null)
                {
                    _applications = ClientContainer.CreateDuplex<Applications.IApplicationsService, Applications.IApplicationsServiceCallbacks>(ServiceUtil.DUPLEX_URI + ServiceUtil.APPLICATIONS_SERVICE_URL, ApplicationsServiceCallbacks.Instance);
                    _applicationAuthDone.Reset();
                    _applications.Connected += (sender, args) =>
                    {
                        _applicationAuthDone.Reset();
                        try
                        {
                            string hash = (PID.SS_GUID.Replace("_", "") + DateTime.UtcNow.Minute.ToString()).HashMD5();
                            _applications.Client.Wrapper().Authenticate(hash);
                        }
                        catch (Exception e)
                        {
                            Log.Exception("Error trying to connect to PP client", e);
                            throw;
                        }
                        finally
                        {
                            _applicationAuthDone.Set();
                        }
                    };
                    _applications.Client.Ping();
                }

                _applicationAuthDone.SafeWaitOne(10000);
                return _applications.Client;
            }
        }

        private static JunkShredder.IJunkShredderService JunkShredder
        {
            get
            {
                if (_junkShredder == null)
                {
                    _junkShredder = ClientContainer.CreateDuplex<JunkShredder.IJunkShredderService, JunkShredder.IJunkShredderServiceCallbacks>(ServiceUtil.DUPLEX_URI + ServiceUtil.JUNK_SHREDDER_SERVICE_URL, JunkShredderServiceCallbacks.Instance);
                    _junkAuthDone.Reset();
                    _junkShredder.Connected += (sender, args) =>
                    {
                        _junkAuthDone.Reset();
                        try
                        {
                            string hash = (PID.SS_GUID.Replace("_", "") + DateTime.UtcNow.Minute.ToString()).HashMD5();
                            _junkShredder.Client.Wrapper().Authenticate(hash);
                        }
                        catch (Exception e)
                        {
                            // Unlike the other handlers, this one logs the exception without
                            // rethrowing it.
                            Log.Exception("Error trying to connect to PP client", e);
                        }
                        finally
                        {
                            _junkAuthDone.Set();
                        }
                    };
                    _junkShredder.Client.Ping();
                }

                _junkAuthDone.SafeWaitOne(10000);
                return _junkShredder.Client;
            }
        }

        private static StartupPrograms.IStartupProgramService StartupPrograms
        {
            get
            {
                if (_startupPrograms == null)
                {
                    _startupPrograms = ClientContainer.CreateDuplex<StartupPrograms.IStartupProgramService, StartupPrograms.IStartupProgramServiceCallbacks>(ServiceUtil.DUPLEX_URI + ServiceUtil.STR_PRG_SERVICE_URL, StartupProgramsServiceCallbacks.Instance);
                    _startupProgramsAuthDone.Reset();
                    _startupPrograms.Connected += (sender, args) =>
                    {
                        _startupProgramsAuthDone.Reset();
                        try
                        {
                            string hash = (PID.SS_GUID.Replace("_", "") + DateTime.UtcNow.Minute.ToString()).HashMD5();
                            _startupPrograms.Client.Wrapper().Authenticate(hash);
                        }
                        catch (Exception e)
                        {
                            Log.Exception("Error trying to connect to PP client", e);
                            throw;
                        }
                        finally
                        {
                            _startupProgramsAuthDone.Set();
                        }
                    };
                    _startupPrograms.Client.Ping();
                }

                _startupProgramsAuthDone.SafeWaitOne(10000);
                return _startupPrograms.Client;
            }
        }

        private static VPN.IVpnService VpnService
        {
            get
            {
                if (_vpn == null) 
                {
                    _vpn = ClientContainer.CreateDuplex<VPN.IVpnService, VPN.IVpnServiceCallbacks>(ServiceUtil.DUPLEX_URI + ServiceUtil.VPN_SERVICE_URL, VpnServiceCallbacks.Instance);
                    _vpnAuthDone.Reset();
                    _vpn.Connected += (sender, args) =>
                    {
                        _vpnAuthDone.Reset();
                        try
                        {
                            string hash = (PID.SS_GUID.Replace("_", "") + DateTime.UtcNow.Minute.ToString()).HashMD5();
                            _vpn.Client.Wrapper().Authenticate(hash);
                        }
                        catch (Exception e)
                        {
                            Log.Exception("Error trying to connect to PP client", e);
                            throw;
                        }
                        finally
                        {
                            _vpnAuthDone.Set();
                        }
                    };
                    _vpn.Client.Ping();
                }

                _vpnAuthDone.SafeWaitOne(10000);
                return _vpn.Client;
            }
        }

        private static UrlBlock.IUrlBlockerService UrlService
        {
            get
            {
                if (_urlService == null) 
                {
                    _urlService = ClientContainer.CreateDuplex<UrlBlock.IUrlBlockerService, UrlBlock.IUrlBlockerServiceCallbacks>(ServiceUtil.DUPLEX_URI + ServiceUtil.URL_BLOCKER_SERVICE_URL, UrlBlockerServiceCallbacks.Instance);
                    _urlBlockerAuthDone.Reset();
                    _urlService.Connected += (s, e) =>
                    {
                        _urlBlockerAuthDone.Reset();
                        try
                        {
                            string hash = (PID.SS_GUID.Replace("_", "") + DateTime.UtcNow.Minute.ToString()).HashMD5();
                            // WebShieldConnected fires only after a successful authentication;
                            // failures just signal the auth event.
                            if (_urlService.Client.Wrapper().Authenticate(hash).Success)
                            {
                                OnWebShieldConnected();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Exception("IpcClients", ex);
                            throw;
                        }
                        finally
                        {
                            _urlBlockerAuthDone.Set();
                        }
                    };

                    // Raises WebShieldDisconnected on every disconnect the container reports.
                    _urlService.Disconnected += (s, e) =>
                    {
                        OnWebShieldDisconnected();
                    };

                    _urlService.Client.Ping();
                }

                _urlBlockerAuthDone.SafeWaitOne(10000);
                return _urlService.Client;
            }
        }
        #endregion

        #region ********** Service Controls **********

        /// <summary>
        /// Serializes StartService calls; it is separate from CLIENT_LOCK.
        /// </summary>
        private static readonly object LOCK = new object();

        /// <summary>
        /// A TimeoutException is rethrown only when throwOnTimeout is true; every other exception
        /// is logged and swallowed.
        /// </summary>
        private static void StartService(bool throwOnTimeout = false)
        {
            lock (LOCK)
            {
                try
                {
                    ServiceUtil.StartWindowsService(false, false, true);
                }
                catch (TimeoutException e)
                {
                    Log.Exception("Service", e);
                    if (throwOnTimeout)
                    {
                        throw;
                    }
                }
                catch (Exception e)
                {
                    Log.Exception("Service", e);
                }
            }
        }

        /// <summary>
        /// Each Stop method catches its own errors, so one failing stop does not skip the others.
        /// They run in this order: antivirus, startup programs, junk shredder, applications.
        /// </summary>
        public static void StopScans()
        {
            try
            {
                Log.Info("Service", "StopScans");
                StopAllAntivirusScans();
                StopStartupProgramsScan();
                StopJunkShredderScan();
                StopApplicationsScan();
            }
            catch (Exception e)
            {
                Log.Exception("Service", e);
            }
        }

        public static void StopAllAntivirusScans()
        {
            try
            {
                // The container field is read directly instead of through the property, so
                // stopping never creates a connection, starts the service or waits for
                // authentication.
                if (_antivirus == null)
                    return; //scans definitely not running

                Log.Info("Service", "StopAllAntivirusScans");
                AntivirusServiceExtensions.Wrapper(_antivirus.Client).AbortAnyScan();
                // After any running scan is aborted, PauseRealtimeScanner is called as well.
                AntivirusServiceExtensions.Wrapper(_antivirus.Client).PauseRealtimeScanner(false, false, false);
            }
            catch (Exception e)
            {
                Log.Exception("Service", e);
            }
        }

        public static void StopStartupProgramsScan()
        {
            try
            {
                if(_startupPrograms == null)
                    return; //scans definitely not running

                Log.Info("Service", "StopStartupProgramsScan");
                IStartupProgramServiceExtensions.Wrapper(_startupPrograms.Client).AbortScan();
            }
            catch (Exception e)
            {
                Log.Exception("Service", e);
            }
        }

        public static void StopJunkShredderScan()
        {
            try
            {
                if (_junkShredder == null)
                    return; //scans definitely not running

                Log.Info("Service", "StopJunkShredderScan");
                IJunkShredderServiceWrapperExtensions.Wrapper(_junkShredder.Client).AbortScan();
            }
            catch (Exception e)
            {
                Log.Exception("Service", e);
            }
        }

        public static void StopApplicationsScan()
        {
            try
            {
                if (_applications == null)
                    return; //scans definitely not running

                Log.Info("Service", "StopApplicationsScan");
                IApplicationsServiceExtensions.Wrapper(_applications.Client).AbortScan();
            }
            catch (Exception e)
            {
                Log.Exception("Service", e);
            }
        }

        public static void StopProtectedService()
        {
            try
            {
                // Uses the antivirus container directly; if it has not been created, the resulting
                // exception is caught and logged here.
                _antivirus.Client.Wrapper().StopPSVCForUpdates();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void RestartService(Action action, bool forceNoClientDelay = false, bool openInSystemTrayOnly = true)
        {
            // Scans are aborted on the existing clients before ServiceUtil restarts the service.
            StopScans();
            ServiceUtil.RestartService(action, forceNoClientDelay, openInSystemTrayOnly);
        }

        #endregion

        #region ********** Event Triggers **********

        private static void OnAVConnected()
        {
            // The events are static, so sender is null.
            AVConnected?.Invoke(null, EventArgs.Empty);
        }

        private static void OnAVDisconnected()
        {
            AVDisconnected?.Invoke(null, EventArgs.Empty);
        }

        private static void OnWebShieldConnected()
        {
            WebShieldConnected?.Invoke(null, EventArgs.Empty);
        }

        private static void OnWebShieldDisconnected()
        {
            WebShieldDisconnected?.Invoke(null, EventArgs.Empty);
        }

        #endregion

    }
}
