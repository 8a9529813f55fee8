/*
 * Serves an IPC antivirus interface: it initialises a scanning engine on first need, installs its
 * on-access driver, switches realtime scanning, runs on-demand scans, manages quarantine and
 * exclusion settings, and relays engine events to connected clients through a callback manager.
 * Calls that need the engine first go through InitializeAntivirusSDK, which waits while a reload
 * is in progress and then runs the reentrant Initialize. The first successful Initialize creates
 * the engine, attaches its handlers and starts a 30-minute definition-update timer. Two reset
 * events coordinate the lifecycle: _engineReloading is cleared while the engine is reloaded so
 * initialisation waits, and _engineReloadingBlocker is cleared while an on-demand scan runs so a
 * reload waits. Realtime detections, APC events and safe-file results are queued and drained by
 * two background loops started in the constructor, so engine threads do not block on clients.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SharedDesktop;
using UiPath.CoreIpc;
using Utilizr.Async;
using Utilizr.Collections;
using Utilizr.Conversion;
using Utilizr.Extensions;
using Utilizr.FileSystem;
using Utilizr.Logging;
using AviraLib;
using Avira.SavapiNET;
using Engine.Win.GameMode;
using Engine.Win.ipc.ProtectedProcess;
using Engine.Win.RemovableDriveWatcher;
using Engine.Win.wsc;
using ProtectedAPC;
using SSCore.User;
using Utilizr.IPC;
using Utilizr;
using RemediationSDK = AviraLib.RemediationSDK;

namespace Engine.Win.ipc.Antivirus
{
    using SSApp = SSCore.SSApp;
    /// <summary>
    /// One instance owns the engine object, scan manager, folder watcher and background
    /// notification loops, so every member below reads and writes the same shared fields; many
    /// state-changing calls first check the caller with the authenticator and return failures as
    /// results or defaults instead of throwing.
    /// </summary>
    public class AntivirusService : IAntivirusService, IDuplexService, IAuthenticatedService
    {
        private static string _logCat = Constants.ANTIVIRUS_SERVICE_LOGCAT;

        public const string ADDRESS = "net.pipe://localhost/jdiss/jdiantivirusservice";
        private const string KEY = "REPLACE_WITH_KEY";
        
        /// <summary>
        /// Set to true only near the end of a successful Initialize run; from then on Initialize
        /// returns Success at once, and EnableRealtimeScanner, PauseRealtimeScanner and
        /// IsAntivirusInitialised report on it.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Holds the connected clients' callback channels; InvokeAll broadcasts to each of them,
        /// while several paths take only the last entry of Invokers as the single client to ask or
        /// notify.
        /// </summary>
        private ServiceCallbackManager<IAntivirusServiceCallbacks> _callbackManager;
        /// <summary>
        /// Created on the first Initialize call that gets past the reboot-lock, licence,
        /// definition-file and driver steps, and not replaced afterwards; it is null before that,
        /// which is why many methods test it or use null-conditional access.
        /// </summary>
        private AviraLib.Antivirus _antivirus;
        /// <summary>
        /// Last on-access driver failure recorded by _InstallOnAccessDriver; while it is non-null
        /// EnableRealtimeScanner returns it instead of enabling realtime scanning, and a later
        /// successful install sets it back to null.
        /// </summary>
        private AvOperationResult _cachedDriverInstallError;
        /// <summary>
        /// Impersonation token captured by SetIdentity for the user of the calling process, or the
        /// system token when no user token is found.
        /// </summary>
        private IntPtr _callerToken;

        /// <summary>
        /// Starts signalled so the first Initialize caller passes straight through; Initialize
        /// resets it while running and sets it again in its finally block, and
        /// ReloadAntivirusEngine waits on it so a reload does not start during an initialisation.
        /// </summary>
        private readonly ManualResetEvent _initializeDone = new ManualResetEvent(true);
        /// <summary>
        /// Created by the first successful Initialize; it fires immediately and then every 30
        /// minutes to decide whether definitions are due.
        /// </summary>
        private Timer _definitionUpdateTimer;

        /// <summary>
        /// Created by EnableFolderWatcher after a successful initialisation; ReloadAntivirusEngine
        /// calls Stop on it before uninitialising the engine.
        /// </summary>
        private FolderWatcher _folderWatcher;
        /// <summary>
        /// Created together with the engine in Initialize, so it is null until then; its
        /// scan-running and items-found state also decide USB notifications and the on-demand flag
        /// sent to WSC.
        /// </summary>
        private OnDemandScanManager _onDemandScanManager;
        /// <summary>
        /// Signalled except while ReloadAntivirusEngine tears down and reinitialises the engine;
        /// InitializeAntivirusSDK, IsAntivirusInitialised and driver installation wait on it so
        /// they do not work against a half-reloaded engine.
        /// </summary>
        private readonly ManualResetEvent _engineReloading;
        /// <summary>
        /// Signalled except while an on-demand scan is being started or is running; each Start*Scan
        /// method resets it and the scan's completion callback or an early failure sets it, and
        /// ReloadAntivirusEngine waits on it so the engine is not reloaded under a scan.
        /// </summary>
        private readonly ManualResetEvent _engineReloadingBlocker;

        //handling red warning notification that follows a clean
        private BlockingQueue<SafeFileNotificationArgs> _safeFileNotificationQueue = new BlockingQueue<SafeFileNotificationArgs>();
        /// <summary>
        /// Persisted record of safe-file notifications already shown, keyed as file name, three
        /// colons and modified timestamp, so the same file version does not produce a second
        /// notification.
        /// </summary>
        private PersistentDictionary<bool> _safeFileNotificationCache;

        /// <summary>
        /// Decides for each IPC message whether the caller is authenticated; Authenticate
        /// establishes that state and the IsAuthenticated checks throughout the class read it.
        /// </summary>
        private Authenticator<IAntivirusServiceCallbacks> _authenticator;
        private GameModePathsMonitor _gamePathMonitor;
        private UsbDriveDetector _usbDriveMonitor;
        /// <summary>
        /// Carries realtime auto-handled detections and APC events to
        /// RealtimeAutoHandledNotifyThread; each item brings the function that delivers it once a
        /// client is connected.
        /// </summary>
        private BlockingQueue<INotifyQueueItem> _autohandledQueue = new BlockingQueue<INotifyQueueItem>();

        /// <summary>
        /// Each optional component (persistent cache, game-mode monitor, USB detector) is built in
        /// its own try block, so a failure there is only logged and leaves that field null while
        /// the service itself is still constructed.
        /// </summary>
        public AntivirusService()
        {
            _authenticator = new Authenticator<IAntivirusServiceCallbacks>(Constants.ANTIVIRUS_SERVICE_AUTHENTICATOR_ID, _logCat, true);
            _callbackManager = new ServiceCallbackManager<IAntivirusServiceCallbacks>();

            // Both events start signalled, so nothing blocks on them until a reload or a scan
            // resets them.
            _engineReloading = new ManualResetEvent(true);
            _engineReloadingBlocker = new ManualResetEvent(true);

            // Consumer loops for the two notification queues; they loop forever and catch their
            // own exceptions, so each keeps running for the life of the service.
            AsyncHelper.BeginExecute(RealtimeAutoHandledNotifyThread);
            AsyncHelper.BeginExecute(SafeFileNotificationHandlerThread);

            try
            {
                _safeFileNotificationCache = new PersistentDictionary<bool>(Constants.SAFE_FILE_USE_PERSISTED_STORE_PATH, false);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }

            try
            {
                // The monitor is a shared instance; start and stop events go to the same handler,
                // which reads the current mode instead of relying on which event fired.
                _gamePathMonitor = GameModePathsMonitor.Instance;
                _gamePathMonitor.GameModeStarted += OnGameModeChanged;
                _gamePathMonitor.GameModeStopped += OnGameModeChanged;
            }
            catch(Exception ex)
            {
                Log.Exception(_logCat, ex, Constants.FAILED_TO_CREATE_GAME_MODE_MONITOR);
            }

            try
            {
                // The handler is attached before SubscribeToInsertion is called, so insertions
                // detected from that point reach UsbDriveMonitor_DriveInserted.
                _usbDriveMonitor = new UsbDriveDetector();
                _usbDriveMonitor.DriveInserted += UsbDriveMonitor_DriveInserted;
                _usbDriveMonitor.SubscribeToInsertion();
            }
            catch(Exception ex)
            {
                Log.Exception(Constants.ANTIVIRUS_SERVICE_USB_DRIVE_MONITOR_LOGCAT,
                    ex,
                    Constants.FAILED_TO_CREATE_USB_DRIVE_MONITOR);
            }
        }

        /// <summary>
        /// Broadcasts the monitor's current game-mode state to every client; used for both the
        /// start and the stop event.
        /// </summary>
        private void OnGameModeChanged()
        {
            _callbackManager.InvokeAll(i => i.Wrapper().OnGameModeChanged(_gamePathMonitor.IsInGameMode));
        }

        /// <summary>
        /// Any failure here, including one raised by a client callback, is logged and swallowed, so
        /// it does not propagate back into the detector's event.
        /// </summary>
        private void UsbDriveMonitor_DriveInserted(object sender, RemovableDriveConnectedEventArgs e)
        {
            try
            {
                // A null scan manager, meaning the engine is not initialised yet, counts as no
                // scan running, so the insertion is reported to clients.
                bool isDemandRunning = _onDemandScanManager?.OnAnyDemandScanRunning ?? false;
                Log.Info(Constants.ANTIVIRUS_SERVICE_USB_DRIVE_MONITOR_LOGCAT, string.Format(Constants.USB_DRIVE_INSERTION_NOTIFICATION, e.Path, e.Model, isDemandRunning));

                //don't notify on detection/insertion of removable drives if a scan is running.
                if (isDemandRunning)
                {
                    return;
                }

                _callbackManager.InvokeAll(i => i.Wrapper().OnRemovableMediaInserted(e));
            }
            catch(Exception ex)
            {
                Log.Exception(Constants.ANTIVIRUS_SERVICE_USB_DRIVE_MONITOR_LOGCAT, ex);
            }
        }

        /// <summary>
        /// Returns a completed task and touches no state; it lets a client check that the service
        /// answers.
        /// </summary>
        public async Task Ping() {}

        /// <summary>
        /// Delegates token checking to the authenticator; the IsAuthenticated checks elsewhere in
        /// this class consult the same authenticator.
        /// </summary>
        public async Task<AuthResult> Authenticate(string token, Message message)
        {
            return _authenticator.Authenticate(token, message);
        }

        /// <summary>
        /// Already-authenticated callers return at once; otherwise the token for the user of the
        /// given process id is stored, with the system token as fallback when the lookup yields
        /// IntPtr.Zero. Errors are logged, and true is returned on every path.
        /// </summary>
        public async Task<bool> SetIdentity(int pid, Message message)
        {
            try
            {
                var isAuth = _authenticator.IsAuthenticated(message);
                if (isAuth) return true;

                _callerToken = WTSHelper.GetUserImpersonationToken(pid);
                if (_callerToken == IntPtr.Zero) _callerToken = WTSHelper.GetSystemImpersonationToken();
            }
            catch(Exception ex)
            {
                Log.Exception(_logCat, ex, Constants.ANTIVIRUS_SERVICE_SETIDENTITY_ERROR_LOG);
            }

            return true;
        }

        /// <summary>
        /// Starts the SDK download and maps its progress, error and completion callbacks onto
        /// client broadcasts; an exception thrown while starting is reported through the same
        /// OnSDKDownloadError callback, so clients see a single error path.
        /// </summary>
        public async Task DownloadAviraSDK(bool downloadOnly, AviraSDK.DefinitionUpdateBehaviour definitionUpdateBehaviour, bool wipeCurrentSdk, Message message)
        {
            try
            {
                Log.Info(_logCat, string.Format(Constants.DOWNLOADING_AVIRA_SDK_LOG, Account.Instance.SoftwareId, wipeCurrentSdk));
                // When wipeCurrentSdk is set, the existing SDK is removed before the download
                // begins, and the completion handler below also refreshes the licence for that
                // case.
                if (wipeCurrentSdk) AviraSDK.WipeSDK();

                AviraSDK.BeginDownloadSDK(downloadOnly,
                    (double progress, SDKDownloader.SDKStatus text) =>
                    _callbackManager.InvokeAll(i => i.Wrapper().OnSDKDownloadProgress(progress, text)),
                    ex => _callbackManager.InvokeAll(i => i.Wrapper().OnSDKDownloadError(ex.Message, ex.StackTrace)),
                    () =>
                    {
                        // A licence refresh failure is only logged; completion is still broadcast,
                        // so clients are told the download finished even when the licence update
                        // did not succeed.
                        if (wipeCurrentSdk)
                        {
                            //here we wipe the old licence and download a new one specific to new software id
                            try
                            {
                                AviraSDK.UpdateAviraLicenceFile(true);
                            }
                            catch (Exception ex)
                            {
                                Log.Exception(_logCat, ex);
                            }
                        }

                        _callbackManager.InvokeAll(i => i.Wrapper().OnSDKDownloadComplete());
                    },
                    definitionUpdateBehaviour);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
                _callbackManager.InvokeAll(i => i.Wrapper().OnSDKDownloadError(ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Relays the definition update's progress, error and completion to all clients; a failure
        /// to start it is reported through the same error callback.
        /// </summary>
        public async Task UpdateAviraDefinitions(Message message)
        {
            try
            {
                AviraSDK.UpdateAviraDefinitions(
                    (progress, text) => _callbackManager.InvokeAll(i => i.Wrapper().OnAviraDefinitionsProgress(progress, text)),
                    ex => _callbackManager.InvokeAll(i => i.Wrapper().OnAviraDefinitionsError(ex)),
                    () => _callbackManager.InvokeAll(i => i.Wrapper().OnAviraDefinitionsComplete()));
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
                _callbackManager.InvokeAll(i => i.Wrapper().OnAviraDefinitionsError(ex));
            }
        }

        /// <summary>
        /// Forces initialisation with ThrowOnError, then reads the engine and remediation database
        /// versions and the last update and check times. Any failure sets Failed and returns the
        /// partly filled info instead of throwing.
        /// </summary>
        public async Task<DefintionsInfo> GetDefinitionVersion(Message message)
        {
            var defsInfo = new DefintionsInfo();

            try
            {
                // Initialize reports its own failures as a returned result, which is ignored here;
                // if no engine exists, the _antivirus access below throws and lands in the catch.
                var initInfo = new InitAvSdkInfo {ThrowOnError = true};
                await InitializeAntivirusSDK(initInfo, message);

                defsInfo.VdfVersion = _antivirus.GetDatabaseVersion();
                defsInfo.RdfVersion = _antivirus.RemediationHelper.GetDatabaseVersion();
                defsInfo.LastUpdatedUtc = AviraLib.Antivirus.GetDatabaseLastUpdateUtc();
                defsInfo.LastCheckedUtc = AviraLib.Antivirus.GetDatabaseLastCheckedUtc();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
                defsInfo.Failed = true;
            }

            return defsInfo;
        }

        /// <summary>
        /// Called on the type rather than the engine instance, so it answers even before
        /// initialisation.
        /// </summary>
        public async Task<Version> GetApiVersion()
        {
            return AviraLib.Antivirus.GetApiVersion();
        }

        /// <summary>
        /// Adds the caller described by the message to the callback list; without this the client
        /// receives no broadcasts, and single-client prompts go to whichever subscriber is last in
        /// Invokers.
        /// </summary>
        public async Task RegisterForCallbacks(Message message)
        {
            _callbackManager.AddSubscriber(message);
        }

        /// <summary>
        /// Common entry point for on-demand initialisation: waits for any engine reload, runs
        /// Initialize, then optionally turns on realtime scanning. Initialize catches its own
        /// exceptions and returns a failure result, so ThrowOnError affects only exceptions raised
        /// outside it, such as from the wait.
        /// </summary>
        public async Task<AvOperationResult> InitializeAntivirusSDK(InitAvSdkInfo initInfo, Message message)
        {
            try
            {
                Log.Info(_logCat, Constants.INITIALIZE_SDK_STARTED);
                // Blocks while ReloadAntivirusEngine has reset this event, so initialisation does
                // not interleave with an engine teardown.
                _engineReloading.SafeWaitOne();
                Log.Info(_logCat, Constants.INITIALIZE_SDK_IS_RELOADING_GRACE);
                var initializeResult = Initialize();
                if (initializeResult.HasError)
                {
                    Log.Info(_logCat, Constants.INITIALIZE_SDK_INITIALIZE_ISSUE);
                    // Initialisation errors are returned as results even when ThrowOnError is set,
                    // and the realtime step below is skipped.
                    return initializeResult;
                }

                Log.Info(_logCat, string.Format(Constants.INITIALIZE_SDK_FINISHED_INITIALISE, initializeResult.Successful));
                try
                {
                    // When realtime was requested but is off, the result of EnableRealtimeScanner
                    // becomes the result of the whole call, including its authentication and
                    // autostart checks; for example, an unauthenticated message yields that
                    // method's not-authenticated failure even though initialisation succeeded.
                    if (initInfo.EnableRealtime && !await IsRealtimeEnabled())
                    {
                        Log.Info(_logCat, Constants.INITIALIZE_SDK_ENABLING_REALTIME);
                        return await EnableRealtimeScanner(true, initInfo.HideRealtimeTrayNotification, true, message);
                    }

                    if (initInfo.EnableRealtime)
                        Log.Info(_logCat, Constants.INITIALIZE_SDK_REALTIME_ALREADY_ENABLED);
                }
                catch (Exception ex)
                {
                    // Failures while checking or enabling realtime are only logged; the call then
                    // returns Success because initialisation itself worked.
                    Log.Exception(_logCat, ex, Constants.INITIALIZE_SDK_FAILED_REENABLE_AFTER_UNEXPECTED_DISABLE);
                }
            }
            catch(Exception ex)
            {
                Log.Exception(_logCat, ex, Constants.INITIALIZE_SDK_EXCEPTION);
                // Exceptions that reach here, such as one from the reload wait, are rethrown when
                // ThrowOnError is set and otherwise turned into a Generic failure result.
                if(initInfo.ThrowOnError)
                    throw;
                return AvOperationResult.Failed(ex, ErrorTypeFlag.Generic);
            }
            return AvOperationResult.Success();
        }
        /// <summary>
        /// Runs the same reload sequence used after a definition update, on request from a client.
        /// </summary>
        public async Task TestReloadAntivirusEngine(Message message)
        {
            ReloadAntivirusEngineForDefinitionUpdate();
        }

        /// <summary>
        /// Stops the WSC side for updates, asks the engine to reload, and in finally always resumes
        /// and refreshes the WSC state, so a failed reload still leaves that side resumed. A
        /// failure to stop is logged and the reload is still attempted.
        /// </summary>
        private void ReloadAntivirusEngineForDefinitionUpdate()
        {
            try
            {
                WSCHelper.IpcStopForUpdates();
            }
            catch (Exception e)
            {
                Log.Exception(_logCat, e);
            }


            try
            {
                // Null-conditional because TestReloadAntivirusEngine can call this before any
                // engine has been created.
                _antivirus?.ReloadEngine();
            }
            catch (Exception e)
            {
                Log.Exception(_logCat, e);
            }
            finally
            {
                WSCHelper.IpcResumeForUpdates();
                UpdateWscState();
            }
        }

        /// <summary>
        /// Reload the antivirus engine.
        /// Required for (basically) any operation requiring Antivirus.Uninitialise(), and
        /// reinitialisation of the engine: e.g. Reload Avira SDK
        /// </summary>
        private void ReloadAntivirusEngine()
        {
            Log.Info(_logCat, "Reloading the antivirus engine");
            try
            {
                // Returns without reloading when the engine reports
                // InitialisedWithRealtimeSupport; the finally block still sets _engineReloading,
                // which has not been reset on this path.
                if(_antivirus?.InitialisedWithRealtimeSupport ?? false)
                    return;

                Log.Info(_logCat, "ReloadAntivirusEng : Wait for VPN Init");
                // Waits for any running Initialize before resetting _engineReloading, then waits
                // for any on-demand scan to end; with this order, new initialisation calls are
                // already blocked while this thread waits for the scan.
                _initializeDone.SafeWaitOne();
                Log.Info(_logCat, "ReloadAntivirusEng : Done WaitingFor VPN Init");
                _engineReloading.Reset();
                Log.Info(_logCat, "ReloadAntivirusEng : Wait for full scan finished");
                _engineReloadingBlocker.SafeWaitOne();
                Log.Info(_logCat, "ReloadAntivirusEng : Done Wait for full scan finished");

                // The realtime state is captured before pausing so it can be restored after
                // reinitialisation; both the pause and the later re-enable pass no broadcast and
                // use EnableRealtimeScanningSafe, so clients are not told about the temporary
                // change.
                var wasRTEnabled = _antivirus.EnableRealtimeScanningSafe;
                if (wasRTEnabled) UnsafePauseRealtimeScanner(false, false);

                _folderWatcher?.Stop();

                // A 10-second sleep precedes uninitialisation; BeginUninitialize and
                // EndUninitialize are called back to back, so this thread waits for
                // uninitialisation to complete.
                Sleeper.Sleep(10000);
                _antivirus.EndUninitialize(_antivirus.BeginUninitialize());

                // Account data and the licence are refreshed between uninitialise and initialise,
                // so the reinitialised engine sees the current account; a licence failure is
                // logged and the reload continues.
                Loadable<Account>.ReloadInstance();
                try
                {
                    AviraSDK.UpdateAviraLicenceFile(true);
                }
                catch (Exception ex)
                {
                    Log.Exception(_logCat, ex);
                }

                // The APC user details are rebuilt from the freshly loaded account and profile,
                // with the same fields Initialize passes when it creates the engine.
                _antivirus.SetApcInfo(Account.Instance.CanUseApc, AviraSDK.ProductId, new ApcHelperUserInfo()
                {
                    ApcMax = Account.Instance.ApcMax,
                    PlanName = Account.Instance.PlanName,
                    Paid = Account.Instance.IsPaid,
                    UserId = Loadable<Details>.Instance.Id,
                    Email = Loadable<Details>.Instance.EmailAddress,
                    Version = SSApp.VERSION_STRING
                });

                //Reinitialise
                _antivirus.Initialize();

                if (wasRTEnabled)
                {
                    UnsafeEnableRealtimeScanner(false, false);
                }
            }
            catch (Exception e)
            {
                // Any failure is logged, and the engine may then stay uninitialised; the finally
                // block still releases every caller waiting on _engineReloading.
                Log.Exception(_logCat, e, Constants.RELOAD_ANTIVIRUS_ENGINE_FAILED);
            }
            finally
            {
                _engineReloading.Set();
                Log.Info(_logCat, "ReloadAntivirusEng : Done");
            }
        }

        /// <summary>
        /// When the user enables OA on the client, we want to make sure the same driver is installed as when updating
        /// via the normal update process. This method ensures this.
        /// </summary>
        public async Task<AvOperationResult> ReloadAntivirusSDKWithDriverInstall(Message message)
        {
            // Driver and account state are reloaded first so the trial check and the install
            // decision use current data; free-scan-trial accounts get Cancelled without the driver
            // being touched.
            DriverState.ReloadInstance();
            Account.ReloadInstance();

            if (Account.Instance.IsFreeScanTrial)
                return AvOperationResult.Cancelled();

            try
            {
                // Driver failures come back as a result, also cached for EnableRealtimeScanner,
                // and are returned before any reload; only a successful install goes on to reload
                // the engine.
                var result = _InstallOnAccessDriver();
                if (result.HasError)
                    return result;

                ReloadAntivirusEngine();
            }
            catch (Exception e)
            {
                Log.Exception(_logCat, e);
                return AvOperationResult.Failed(e, ErrorTypeFlag.Generic);
            }

            return AvOperationResult.Success();
        }

        /// <summary>
        /// Waits for any in-progress engine reload to finish before reading the flag; a failed wait
        /// is logged and the current value is still returned.
        /// </summary>
        public async Task<bool> IsAntivirusInitialised()
        {
            try
            {
                _engineReloading.SafeWaitOne();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }

            Log.Info(_logCat, $"IsAntivirusInitialised ? {_initialized} from {Process.GetCurrentProcess().Id}");
            return _initialized;
        }

        /// <summary>
        /// Replaces the engine's notification filter as a whole with the given path and extension
        /// lists; unauthenticated callers and calls made before the engine exists are ignored, and
        /// the filter is not stored anywhere for later.
        /// </summary>
        public async Task SetScanCompleteNotifyFilter(string[] pathFilter, string[] extensionFilter, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return;
            if (_antivirus == null) return;
            _antivirus.NotificationFilter = new NotificationFilter(pathFilter, extensionFilter);
        }

        /// <summary>
        /// The watcher is built once, on the first call whose initialisation succeeds; later calls
        /// only switch Enabled, so a userDownloadsPath passed on later calls has no effect. If
        /// initialisation fails and no watcher exists, the call does nothing.
        /// </summary>
        public async Task EnableFolderWatcher(bool enable, string userDownloadsPath, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return;
            try
            {
                var initInfo = new InitAvSdkInfo();
                if (_folderWatcher == null && (await InitializeAntivirusSDK(initInfo, message)).Successful)
                {
                    _folderWatcher = new FolderWatcher(_antivirus, userDownloadsPath);
                    // Detections from the watcher go through DummyFileDetected, which can block
                    // until a client answers.
                    _folderWatcher.VirusFound += (object sender, ScanItemFoundArgs args) => DummyFileDetected(args);
                }

                if (_folderWatcher != null)
                {
                    _folderWatcher.Enabled = enable;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
        }

        /// <summary>
        /// Enables realtime scanning after initialisation, subject to gates in this order:
        /// authentication, a cached driver install error, the initialised flag, and, with
        /// validateAgainstAutostart, the persisted autostart setting. Stopping at the autostart
        /// gate returns Success without enabling anything.
        /// </summary>
        public async Task<AvOperationResult> EnableRealtimeScanner(bool broadcast, bool hideTrayNotification, bool validateAgainstAutostart, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return AvOperationResult.Failed(Constants.ANTIVIRUS_SERVICE_CLIENT_NOT_AUTHENTICATED, ErrorTypeFlag.Generic);

            try
            {
                var initInfo = new InitAvSdkInfo() { ThrowOnError = true };
                // A failure from Initialize comes back as an ignored result here; the _initialized
                // check below turns it into the not-initialised failure.
                await InitializeAntivirusSDK(initInfo, message);

                if (_cachedDriverInstallError != null)
                {
                    Log.Info(_logCat, string.Format(Constants.ANTIVIRUS_SERVICE_CACHED_DRIVER_INSTALL_ERROR_LOG, _cachedDriverInstallError.ErrorFlags));
                    return _cachedDriverInstallError;
                }

                if (!_initialized)
                    return AvOperationResult.Failed(Constants.ANTIVIRUS_SERVICE_ENABLE_OA_ANTIVIRUS_NOT_INIT, ErrorTypeFlag.AntivirusEngineNotInitialised);

                /// If the user has now autostart virusscanner setting OFF
                /// we cant enable here, because then we cant turn it off
                /// this is maintained by the client side, but there is an 
                /// edge case here, with the autoupdate setting potentially
                /// turning this setting off if they now DONT own, but previously
                /// had the SC.
                if (validateAgainstAutostart && !Loadable<AntivirusConfig>.Instance.OnAccessAutostart)
                {
                    Log.Info(Constants.ANTIVIRUS_SERVICE_ENABLE_OA_AUTOSTART_OFF_LOG);
                    return AvOperationResult.Success();
                }

                //NOTE: The client should already know they cant enable it if the 
                // setting is off, but this is a double-safety net
                lock (_realtimeEnablePauseLock)
                {
                    // Checked under the shared lock so a concurrent pause cannot interleave
                    // between reading the state and changing it; when scanning is already on,
                    // nothing changes and nothing is broadcast, but WSC is still refreshed.
                    if (!_antivirus.EnableRealtimeScanningUnsafe)
                    {
                        UnsafeEnableRealtimeScanner(broadcast, true, hideTrayNotification);
                    }

                    UpdateWscState();
                }

                return AvOperationResult.Success();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
                return GetAvOperationResultFromInitialiseException(ex);
            }
        }

        /// <summary>
        /// Convert exceptions thrown during initialsation into an informative GUI friendly result.
        /// Not all exceptions thrown are treated so simply, but keep mapping simple for now.
        /// </summary>
        private AvOperationResult GetAvOperationResultFromInitialiseException(Exception ex)
        {
            // Licence download failures get their own ErrorTypeFlag; every other exception maps to
            // Generic.
            if (ex is AntivirusInitLicenceDownloadException)
            {
                return AvOperationResult.Failed(ex, ErrorTypeFlag.LicenceDownloadFailure);
            }

            return AvOperationResult.Failed(ex, ErrorTypeFlag.Generic);
        }

        /// <summary>
        /// Sets the engine flag through EnableRealtimeScanningUnsafe when allowExceptionToRaise is
        /// true and through EnableRealtimeScanningSafe otherwise; the optional broadcast then
        /// reports the state read back from the engine.
        /// </summary>
        private void UnsafeEnableRealtimeScanner(bool broadcastChangeFromService, bool allowExceptionToRaise = false, bool hideNotification = false)
        {
            if (allowExceptionToRaise) _antivirus.EnableRealtimeScanningUnsafe = true;
            else _antivirus.EnableRealtimeScanningSafe = true;

            if (broadcastChangeFromService)
            {
                BroadcastRealtimeStateChange(null, hideNotification);
            }
        }

        /// <summary>
        /// Pauses realtime scanning for an authenticated caller after initialisation has happened;
        /// this method does not initialise on its own. forUpdate is forwarded as the
        /// hide-notification flag of the broadcast, and suppressWscUpdate lets the caller skip the
        /// WSC refresh.
        /// </summary>
        public async Task<AvOperationResult> PauseRealtimeScanner(bool broadcast, bool forUpdate, bool suppressWscUpdate, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return AvOperationResult.Failed(Constants.ANTIVIRUS_SERVICE_CLIENT_NOT_AUTHENTICATED, ErrorTypeFlag.Generic);
            if (!_initialized) return AvOperationResult.Failed(Constants.ANTIVIRUS_SERVICE_ENABLE_OA_ANTIVIRUS_NOT_INIT, ErrorTypeFlag.AntivirusEngineNotInitialised);

            try
            {
                //NOTE: The client should already know they cant disable it if the 
                // setting is off, but this is a double-safety net
                lock (_realtimeEnablePauseLock)
                {
                    // Already off counts as success, with no broadcast and no WSC refresh.
                    if (!_antivirus.EnableRealtimeScanningUnsafe)
                    {
                        //already paused/stopped/disabled
                        return AvOperationResult.Success();
                    }

                    UnsafePauseRealtimeScanner(broadcast, true, forUpdate);

                    if (!suppressWscUpdate)
                    {
                        UpdateWscState();
                    }
                }

                return AvOperationResult.Success();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
                return AvOperationResult.Failed(ex, ErrorTypeFlag.Generic);
            }
        }

        /// <summary>
        /// Reports false when the engine is missing or querying it throws, so callers such as
        /// UpdateWscState always get a plain bool.
        /// </summary>
        public async Task<bool> IsRealtimeEnabled()
        {
            try
            {
                return _antivirus?.IsRealtimeScannerEnabled ?? false;
            }
            catch(Exception ex)
            {
                Log.Exception(_logCat, ex);
            }

            return false;
        }

        /// <summary>
        /// Counterpart of UnsafeEnableRealtimeScanner for turning realtime off, with the same
        /// choice between the Unsafe and Safe engine properties.
        /// </summary>
        private void UnsafePauseRealtimeScanner(bool broadcastChangeFromService, bool allowExceptionToRaise = false, bool hideNotification = false)
        {
            if (allowExceptionToRaise) _antivirus.EnableRealtimeScanningUnsafe = false;
            else _antivirus.EnableRealtimeScanningSafe = false;

            if(broadcastChangeFromService)
            {
                BroadcastRealtimeStateChange(null, hideNotification);
            }
        }

        /// <summary>
        /// Reads the engine's actual realtime flag at broadcast time, not the requested value, and
        /// treats a missing engine as disabled; both callers pass a null result.
        /// </summary>
        private void BroadcastRealtimeStateChange(AvOperationResult resultInfo, bool hideNotification)
        {
            var isRealtimeEnabled = _antivirus != null && _antivirus.EnableRealtimeScanningUnsafe;
            _callbackManager.InvokeAll(i =>
                i.Wrapper().BroadcastRealtimeStateFromService(isRealtimeEnabled, hideNotification, resultInfo));
        }

        /// <summary>
        /// Initialises first, then reports whether the quarantine holds at least one item; any
        /// failure gives false.
        /// </summary>
        public async Task<bool> HasQuarantineItems(Message message)
        {
            try
            {
                var initInfo = new InitAvSdkInfo() { ThrowOnError = true };
                await InitializeAntivirusSDK(initInfo, message);

                return _antivirus?.Quarantine?.GetQuarantimeItems().Any() ?? false;
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }

            return false;
        }

        /// <summary>
        /// Returns the quarantine items sorted by file name; on any failure, including a missing
        /// engine, an empty array is returned rather than null.
        /// </summary>
        public async Task<QuarantineItem[]> GetQuarantineItems(Message message)
        {
            try
            {
                var initInfo = new InitAvSdkInfo() { ThrowOnError = true };
                await InitializeAntivirusSDK(initInfo, message);

                return _antivirus.Quarantine.GetQuarantimeItems().OrderBy(p => p.FileName).ToArray();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }

            return new QuarantineItem[0];
        }

        /// <summary>
        /// Wraps the item in a one-element list; DeleteQuarantineItems repeats the authentication
        /// check.
        /// </summary>
        public async Task<bool> DeleteQuarantineItem(QuarantineItem item, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            return await DeleteQuarantineItems(new List<QuarantineItem> {item}, message);
        }

        /// <summary>
        /// Deletes each item independently, carries on after failures and reports progress after
        /// every item. success turns false at the first failure and stays false, so later progress
        /// events carry false even for items that were deleted. An empty list sends no progress and
        /// returns true.
        /// </summary>
        public async Task<bool> DeleteQuarantineItems(List<QuarantineItem> items, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            var success = true;
            try
            {
                var initInfo = new InitAvSdkInfo();
                await InitializeAntivirusSDK(initInfo, message);

                var count = 0;
                var totalCount = (double)items.Count;
                foreach (var item in items)
                {
                    try
                    {
                        item.Delete();
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        Log.Exception(Constants.ANTIVIRUS_SERVICE_QUARANTINE_DELETE_LOG, ex, Constants.ANTIVIRUS_SERVICE_QUARANTINE_DELETE_FILE_OPERATION_FAILED + item.OriginalPath);
                    }
                    finally
                    {
                        count++;
                        // Progress is the fraction completed: with 4 items the events carry 0.25,
                        // 0.5, 0.75 and 1.0.
                        var args = new QuarantineProgressEventArgs(item, QuarantineProgressMode.Delete, count / totalCount, success);
                        _callbackManager.InvokeAll(p => p.Wrapper().QuarantineDeleteProgressCallback(args));
                    }
                }

                // The client is told to refresh only when at least one item did not ask to
                // suppress it.
                if (items.Any(p => !p.SuppressClientGuiRefresh))
                {
                    OnQuarantineItemsChanged();
                }
            }
            catch (Exception ex)
            {
                success = false;
                Log.Exception(Constants.ANTIVIRUS_SERVICE_QUARANTINE_DELETE_LOG, ex, Constants.ANTIVIRUS_SERVICE_QUARANTINE_DELETE_FAILED);
            }

            return success;
        }

        /// <summary>
        /// One-item wrapper around RestoreQuarantineItems.
        /// </summary>
        public async Task<bool> RestoreQuarantineItem(QuarantineItem item, string userDesktopPath, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            return await RestoreQuarantineItems(new List<QuarantineItem> {item}, userDesktopPath, message);
        }

        /// <summary>
        /// Restores items one by one while counting failures; after the loop one failure summary is
        /// sent if any item failed, and the quarantine refresh is triggered on every run that gets
        /// here, without the SuppressClientGuiRefresh check that deletion applies.
        /// </summary>
        public async Task<bool> RestoreQuarantineItems(List<QuarantineItem> items, string userDesktop, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            var success = true;
            try
            {
                var initInfo = new InitAvSdkInfo();
                await InitializeAntivirusSDK(initInfo, message);

                var count = 0;
                var failCounter = 0;
                var totalCount = (double)items.Count;
                foreach (var item in items)
                {
                    try
                    {
                        // Passed to item.Restore as a resolver that takes a restore location and a
                        // failover location; it asks the last subscriber which path to use. If
                        // that client call throws, the finally block still releases the wait and
                        // null is returned as the path.
                        Func<string, string, string> restoreDelegate = (restoreLocation, failoverLocation) =>
                        {
                            string restorePath = null;
                            var args = new QuarantineRemovableDriveItemRestoreEventArgs(restoreLocation, failoverLocation);
                            try
                            {
                                var callbackDone = new ManualResetEvent(false);
                                var callbackInstance = _callbackManager.Invokers.Last();

                                AsyncHelper.BeginExecute(() =>
                                {
                                    try
                                    {
                                        restorePath = callbackInstance.Wrapper()
                                            .QuarantineRemovableDriveItemRestoreCallback(args);
                                    }
                                    finally
                                    {
                                        callbackDone.Set();
                                    }
                                });

                                // Waits with no timeout until the client call returns or throws.
                                callbackDone.WaitOne();
                            }
                            catch(Exception ex)
                            {
                                Log.Exception(_logCat, ex);
                            }

                            return restorePath;
                        };

                        item.Restore(userDesktop, restoreDelegate);
                    }
                    catch (Exception ex)
                    {
                        failCounter++;
                        success = false;
                        Log.Exception(Constants.ANTIVIRUS_SERVICE_QUARANTINE_DELETE_LOG, ex, Constants.ANTIVIRUS_SERVICE_QUARANTINE_RESTORE_FILE_OPERATION_FAILED_LOG + item.OriginalPath);
                    }
                    finally
                    {
                        count++;
                        var args = new QuarantineProgressEventArgs(item, QuarantineProgressMode.Restore, count / totalCount, success);
                        _callbackManager.InvokeAll(p => p.Wrapper().QuarantineRestoreProgressCallback(args));
                    }
                }

                if (failCounter > 0)
                {
                    _callbackManager.InvokeAll(p => p.Wrapper().QuarantineRestoreFailureCallback(new QuarantineRestoreFailureEventArgs(failCounter)));
                }

                OnQuarantineItemsChanged();
            }
            catch (Exception ex)
            {
                success = false;
                Log.Exception(Constants.ANTIVIRUS_SERVICE_QUARANTINE_DELETE_LOG, ex, Constants.ANTIVIRUS_SERVICE_QUARANTINE_DELETE_FAILED);
            }
            return success;
        }

        /// <summary>
        /// For each file, remediation runs and then the file is moved to quarantine; files whose
        /// move fails are left out, so the result list can be shorter than the input and its
        /// positions need not match. Exceptions escaping the loop are logged and the list gathered
        /// so far is returned.
        /// </summary>
        public async Task<List<QuarantineResult>> MoveFilesToQuarantine(List<MoveQuarantineArgs> files, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return new List<QuarantineResult>();
            var results = new List<QuarantineResult>();
            try
            {
                var initInfo = new InitAvSdkInfo();
                await InitializeAntivirusSDK(initInfo, message);

                foreach (var file in files)
                {
                    var res = _MoveFileToQuarantine(file);
                    if (res != null) results.Add(res);
                }
            }
            catch(Exception ex)
            {
                Log.Exception(_logCat, ex);
            }

            // The client refresh happens only when something was quarantined and at least one
            // input did not ask to suppress it.
            if (results.Count > 0)
            {
                if (files.Any(p => !p.SuppressClientGuiRefresh))
                {
                    OnQuarantineItemsChanged();
                }
            }

            return results;
        }

        /// <summary>
        /// Unauthenticated callers get a new QuarantineResult built from constant arguments rather
        /// than null; otherwise the first entry of the batch result is returned, which is null when
        /// the file could not be quarantined.
        /// </summary>
        public async Task<QuarantineResult> MoveFileToQuarantine(MoveQuarantineArgs file, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return new QuarantineResult(false, null, true);
            return (await MoveFilesToQuarantine(new List<MoveQuarantineArgs> { file }, message)).FirstOrDefault();
        }

        /// <summary>
        /// Remediation and quarantine are separate attempts: a remediation failure is logged and
        /// the file is still moved to quarantine. Returns null when the move fails.
        /// </summary>
        private QuarantineResult _MoveFileToQuarantine(MoveQuarantineArgs file)
        {
            try
            {
                var args = RemediationSDK.RemediationArgs.MalwareSpecificRemediation(
                    Avira.SavapiNET.Savapi.Version, _antivirus.GetDatabaseVersion(),
                    file.ThreatName, file.ThreatType, file.File, file.TriggeredViaOnAccess);

                _antivirus.RemediationHelper.RunRemediation(args);
            }
            catch (Exception e)
            {
                Log.Exception(Constants.ANTIVIRUS_SERVICE_RUN_REMEDIATION_LOGCAT, e);
            }

            try
            {
                //NOTE: true as we check against MaxWeight in the callers
                return _antivirus.Quarantine.MoveFileToQuarantine(file.File, file.ThreatName,
                    file.ThreatType, true, file.SuppressClientGuiRefresh);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }

            return null;
        }

        /// <summary>
        /// Copies rather than moves the file into quarantine after initialising; returns null for
        /// unauthenticated callers and on any failure.
        /// </summary>
        public async Task<QuarantineItem> CopyFileToQuarantine(string file, string threatName, string threatType, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return null;
            try
            {
                var initInfo = new InitAvSdkInfo();
                await InitializeAntivirusSDK(initInfo, message);

                //NOTE: true as we check against MaxWeight in the callers
                return _antivirus.Quarantine.CopyFileToQuarantine(file, threatName, threatType, true);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }

            return null;
        }

        /// <summary>
        /// Starts a full scan asynchronously and returns Success once it has been started; the
        /// scan's own outcome arrives later through OnDemandScanComplete with the same ScannerId. A
        /// request is refused while any on-demand scan of any type is running.
        /// </summary>
        public async Task<AvOperationResult> StartSystemScan(OnDemandScanInfo scanInfo, Message message)
        {
            try
            {
                if (_onDemandScanManager?.OnAnyDemandScanRunning ?? false)
                    return AvOperationResult.Failed(Constants.ANTIVIRUS_SERVICE_ON_DEMAND_SCANNER_IN_PROGRESS, ErrorTypeFlag.OnDemandScanAlreadyRunning);

                // Starts a definition update and waits up to 180000 ms, three minutes, for it, so
                // the scan uses fresh definitions when the download finishes in time; when the
                // engine does not exist yet or is already updating, this returns at once.
                CheckForDefinitionUpdates(180000);


                Log.Info(_logCat, "Perform Full System Scan : Wait for full scan finished");
                // Resetting the blocker makes ReloadAntivirusEngine wait until the scan ends;
                // every path after this point must set it again, which the error return, the catch
                // block and the completion callback each do.
                _engineReloadingBlocker.Reset();
                Log.Info(_logCat, "Performe Full System Scan : Done Wait for full scan finished");

                var initInfo = new InitAvSdkInfo() {ThrowOnError = true};
                var result = await InitializeAntivirusSDK(initInfo, message);
                if (result.HasError)
                {
                    _engineReloadingBlocker.Set();
                    return result;
                }

                Log.Info(_logCat, $"Perforimg full scan for control id : {scanInfo.ScannerId}");

                // Runs when the scan ends: it completes the async call, turns an aborted scan into
                // Cancelled and an exception into Failed, releases the reload blocker in finally,
                // then sends the outcome to every client tagged with the deep scan mode.
                _onDemandScanManager.BeginFullSystemScan(scanInfo, ar =>
                {
                    AvOperationResult operationResult = null;
                    try
                    {
                        _onDemandScanManager.EndFullSystemScan(ar);
                        if (_onDemandScanManager.IsScanAborted(scanInfo.ScannerId))
                            Log.Info(_logCat, $"Full scanning aborted for control id : {scanInfo.ScannerId}");

                        operationResult = _onDemandScanManager.IsScanAborted(scanInfo.ScannerId) ? AvOperationResult.Cancelled() : AvOperationResult.Success();
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(_logCat, ex, $"Exception while full scanning for control id : {scanInfo.ScannerId}");
                        operationResult = AvOperationResult.Failed(ex, ErrorTypeFlag.Generic);
                    }
                    finally
                    {
                        Log.Info(_logCat, "Perform Full System Scan nummed : Done Wait for full scan finished");
                        _engineReloadingBlocker.Set();
                    }

                    Log.Info(_logCat, $"Full scanning done for control id : {scanInfo.ScannerId}");

                    _callbackManager.InvokeAll(i => i.Wrapper().OnDemandScanComplete(operationResult, scanInfo.ScannerId, PELSAREXOnDemandScanMode.PELSAREX_SCAN_MODE_DEEP));
                });

                return AvOperationResult.Success();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
                _engineReloadingBlocker.Set();
                return GetAvOperationResultFromInitialiseException(ex);
            }
        }

        /// <summary>
        /// Same sequence as StartSystemScan, using the quick-scan begin and end pair and reporting
        /// with the fast scan mode.
        /// </summary>
        public async Task<AvOperationResult> StartQuickScan(OnDemandScanInfo scanInfo, Message message)
        {
            try
            {
                if (_onDemandScanManager?.OnAnyDemandScanRunning ?? false)
                {
                    Log.Info(_logCat, Constants.ANTIVIRUS_SERVICE_QUICK_SCAN_START_CANCELLED);
                    return AvOperationResult.Failed(Constants.ANTIVIRUS_SERVICE_ON_DEMAND_SCANNER_IN_PROGRESS, ErrorTypeFlag.OnDemandScanAlreadyRunning);
                }
                // Same three-minute definition wait as the full scan, before the blocker is reset.
                CheckForDefinitionUpdates(180000);
                Log.Info(_logCat, "Perform Quick Scan : Wait for full scan finished");
                _engineReloadingBlocker.Reset();
                Log.Info(_logCat, "Perform Quick Scan : Done Wait for full scan finished");

                var initInfo = new InitAvSdkInfo() { ThrowOnError = true };
                var result = await InitializeAntivirusSDK(initInfo, message);
                if (result.HasError)
                {
                    _engineReloadingBlocker.Set();
                    return result;
                }

                Log.Info(_logCat, $"Performing quick scan for control id : {scanInfo.ScannerId}");

                // Completion mirrors the full scan: Cancelled when aborted, Failed on exception,
                // blocker released in finally, then a broadcast with the fast mode.
                _onDemandScanManager.BeginQuickScan(scanInfo, ar =>
                {
                    AvOperationResult operationResult = null;
                    try
                    {
                        _onDemandScanManager.EndQuickScan(ar);
                        if (_onDemandScanManager.IsScanAborted(scanInfo.ScannerId))
                            Log.Info(_logCat, $"Quick scan aborted for control id : {scanInfo.ScannerId}");

                        operationResult = _onDemandScanManager.IsScanAborted(scanInfo.ScannerId) ? AvOperationResult.Cancelled() : AvOperationResult.Success();
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(_logCat, ex, $"Exception while quick scan for control id : {scanInfo.ScannerId}");
                        operationResult = AvOperationResult.Failed(ex, ErrorTypeFlag.Generic);
                    }
                    finally
                    {
                        Log.Info(_logCat, $"Perform Quick Scan ended : Done Wait for full scan finished");
                        _engineReloadingBlocker.Set();
                    }

                    Log.Info(_logCat, $"Quick scan done for control id : {scanInfo.ScannerId}");

                    _callbackManager.InvokeAll(i => i.Wrapper().OnDemandScanComplete(operationResult, scanInfo.ScannerId, PELSAREXOnDemandScanMode.PELSAREX_SCAN_MODE_FAST));
                });

                return AvOperationResult.Success();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
                _engineReloadingBlocker.Set();
                return GetAvOperationResultFromInitialiseException(ex);
            }
        }

        /// <summary>
        /// Same sequence once more for a custom scan; completion is reported with the custom scan
        /// mode.
        /// </summary>
        public async Task<AvOperationResult> StartCustomScan(OnDemandScanInfo scanInfo, Message message)
        {
            try
            {
                if (_onDemandScanManager?.OnAnyDemandScanRunning ?? false)
                {
                    Log.Info(_logCat, Constants.ANTIVIRUS_SERVICE_CUSTOM_SCAN_START_CANCELLED);
                    return AvOperationResult.Failed(Constants.ANTIVIRUS_SERVICE_ON_DEMAND_SCANNER_IN_PROGRESS, ErrorTypeFlag.OnDemandScanAlreadyRunning);
                }
                CheckForDefinitionUpdates(180000);
                Log.Info(_logCat, "Perform Custom Scan : Wait for full scan finished");
                _engineReloadingBlocker.Reset();
                Log.Info(_logCat, "Perform Custom Scan : Done Wait for full scan finished");

                var initInfo = new InitAvSdkInfo() { ThrowOnError = true };
                var result = await InitializeAntivirusSDK(initInfo, message);
                if (result.HasError)
                {
                    _engineReloadingBlocker.Set();
                    return result;
                }

                Log.Info(_logCat, $"Performing custom scan for control id : {scanInfo.ScannerId}");

                // Same shape as the other two completion callbacks; only the end call, the log
                // text and the reported mode differ.
                _onDemandScanManager.BeginCustomScan(scanInfo, ar =>
                {
                    AvOperationResult operationResult = null;
                    try
                    {
                        _onDemandScanManager.EndCustomScan(ar);
                        if (_onDemandScanManager.IsScanAborted(scanInfo.ScannerId))
                            Log.Info(_logCat, $"Custom scan aborted for control id : {scanInfo.ScannerId}");

                        operationResult = _onDemandScanManager.IsScanAborted(scanInfo.ScannerId) ? AvOperationResult.Cancelled() : AvOperationResult.Success();
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(_logCat, ex, $"Exception while custom scan for control id : {scanInfo.ScannerId}");
                        operationResult = AvOperationResult.Failed(ex, ErrorTypeFlag.Generic);
                    }
                    finally
                    {
                        Log.Info(_logCat, "Perform Custom Scan ended : Done Wait for full scan finished");
                        _engineReloadingBlocker.Set();
                    }

                    Log.Info(_logCat, $"Custom scan done for control id : {scanInfo.ScannerId}");

                    _callbackManager.InvokeAll(i => i.Wrapper().OnDemandScanComplete(operationResult, scanInfo.ScannerId, PELSAREXOnDemandScanMode.PELSAREX_SCAN_MODE_CUSTOM));
                });

                return AvOperationResult.Success();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
                _engineReloadingBlocker.Set();
                return GetAvOperationResultFromInitialiseException(ex);
            }
        }

        /// <summary>
        /// False before the scan manager exists; the same value is what UpdateWscState sends to WSC
        /// as the on-demand flag.
        /// </summary>
        public async Task<bool> OnDemandItemsFound()
        {
            return _onDemandScanManager?.HasAnyItemsFound() ?? false;
        }

        /// <summary>
        /// Synchronous, and does nothing before the scan manager exists.
        /// </summary>
        public void ClearOnDemandItemsFound(Guid guid)
        {
            _onDemandScanManager?.ClearOnDemandItemsFound(guid);
        }

        /// <summary>
        /// Scans the single file with the second ScanFile argument set to true and reports true
        /// only when a result came back whose ScanAnswer equals the enum's default value; a null
        /// result, any other answer or an exception gives false.
        /// </summary>
        public async Task<bool> AttemptRepairScan(string file, Message message)
        {
            try
            {
                var initInfo = new InitAvSdkInfo();
                await InitializeAntivirusSDK(initInfo, message);

                var res = _antivirus.ScanFile(file, true);
                return res.HasValue && res.GetValueOrDefault().ScanAnswer == default(ScanStatus);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        /// <summary>
        /// Aborts the scan with this id; the authentication check sits inside the try, so a failure
        /// there is logged as well. When that scan's completion callback runs, IsScanAborted makes
        /// it report Cancelled.
        /// </summary>
        public async Task AbortParticularScan(Guid guid, Message message)
        {
            try
            {
                if (!_authenticator.IsAuthenticated(message)) return;
                _onDemandScanManager?.AbortScan(guid);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
        }

        /// <summary>
        /// Aborts whichever on-demand scans are running, through the same manager.
        /// </summary>
        public async Task AbortAnyScan(Message message)
        {
            try
            {
                if (!_authenticator.IsAuthenticated(message)) return;
                _onDemandScanManager?.AbortAnyScan();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
        }

        /// <summary>
        /// isPaused selects pause or resume for the scan with the given id.
        /// </summary>
        public async Task PauseResumeAnyScan(bool isPaused, Guid guid, Message message)
        {
            try
            {
                if (!_authenticator.IsAuthenticated(message)) return;
                _onDemandScanManager?.PauseResumeScan(isPaused, guid);
            }
            catch(Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
        }

        /// <summary>
        /// False before the engine exists.
        /// </summary>
        public async Task<bool> IsUpdatingVirusDefinitions()
        {
            return _antivirus?.IsUpdatingDefinitions ?? false;
        }

        /// <summary>
        /// Starts a definition update without waiting, since maxWaitTime defaults to 0, and also
        /// the remediation update when no other update is in progress.
        /// </summary>
        public async Task PerformDefinitionUpdate(Message message)
        {
            CheckForDefinitionUpdates();
        }

        /// <summary>
        /// The on-demand exclusion calls below share one shape: authenticate, forward to the static
        /// Filter, and turn any exception into false or an empty collection; the bool from Filter
        /// is returned unchanged.
        /// </summary>
        public async Task<bool> AddFilesOnDemandExclusions(string file, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                return Filter.AddFileToOnDemandExclusions(file);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        public async Task<bool> AddFoldersOnDemandExclusions(string folder, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                return Filter.AddFolderToOnDemandExclusions(folder);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        public async Task<bool> RemovePathOnDemandExclusions(string path, bool isFile, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                return Filter.RemoveFromOnDemandExclusions(path, isFile);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        /// <summary>
        /// These on-demand read calls also require authentication and give unauthenticated callers
        /// an empty list.
        /// </summary>
        public async Task<IEnumerable<string>> GetOnDemandExcludedPaths(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return new List<string>();
            try
            {
                return Filter.GetOnDemandExcludedPaths();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return new List<string>();
        }

        public async Task<IEnumerable<string>> GetOnDemandExcludedFiles(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return new List<string>();
            try
            {
                return Filter.GetOnDemandExcludedFiles();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return new List<string>();
        }

        public async Task<IEnumerable<string>> GetOnDemandExcludedFolders(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return new List<string>();
            try
            {
                return Filter.GetOnDemandExcludedFolders();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return new List<string>();
        }

        /// <summary>
        /// Returns an empty array rather than null on failure and for unauthenticated callers.
        /// </summary>
        public async Task<string[]> GetOnDemandFileExtensionsCustom(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return new string[0];
            try
            {
                return Filter.GetOnDemandFileExtensionsCustom();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return new string[0];
        }

        public async Task<bool> SetOnDemandFileExtensionsCustom(string[] extensions, Message message)
        {
            if(!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                return Filter.SetOnDemandFileExtensionsCustom(extensions);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        /// <summary>
        /// Falls back to All when Filter throws.
        /// </summary>
        public async Task<ScanFileExtensionSelection> GetOnDemandFileExtensionSelection(Message message)
        {
            try
            {
                return Filter.GetOnDemandFileExtensionSelection();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return ScanFileExtensionSelection.All;
        }

        public async Task<bool> SetOnDemandFileExtensionSelection(ScanFileExtensionSelection selection, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                return Filter.SetOnDemandFileExtensionSelection(selection);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        /// <summary>
        /// On-access exclusion setters follow the same pattern as the on-demand ones; in this class
        /// they only change Filter and do not touch the running engine.
        /// </summary>
        public async Task<bool> AddFilesOnAccessExclusions(string file, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                return Filter.AddFileToOnAccessExclusions(file);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        public async Task<bool> AddFoldersOnAccessExclusions(string folder, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                return Filter.AddFolderToOnAccessExclusions(folder);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        public async Task<bool> AddProcessesOnAccessExclusions(string process, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                return Filter.AddProcessToOnAccessExclusions(process);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        public async Task<bool> RemovePathOnAccessExclusions(string path, bool isFile, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                return Filter.RemoveFromOnAccessExclusions(path, isFile);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        public async Task<bool> RemoveProcessOnAccessExclusions(string process, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                return Filter.RemoveProcessOnAccessExclusions(process);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        /// <summary>
        /// On-access read calls return empty collections on failure and, unlike the setters, do not
        /// check authentication.
        /// </summary>
        public async Task<IEnumerable<string>> GetOnAccessExcludedPaths(Message message)
        {
            try
            {
                return Filter.GetOnAccessExcludedPaths();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return new List<string>();
        }

        /// <summary>
        /// The true argument is passed to Filter unchanged; GetOnAccessExcludedFolders passes it as
        /// well.
        /// </summary>
        public async Task<IEnumerable<string>> GetOnAccessExcludedFiles(Message message)
        {
            try
            {
                return Filter.GetOnAccessExcludedFiles(true);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return new List<string>();
        }

        public async Task<IEnumerable<string>> GetOnAccessExcludedFolders(Message message)
        {
            try
            {
                return Filter.GetOnAccessExcludedFolders(true);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return new List<string>();
        }

        public async Task<IEnumerable<string>> GetOnAccessExcludedProcesses(Message message)
        {
            try
            {
                return Filter.GetOnAccessExcludedProcesses();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return new List<string>();
        }

        public async Task<string[]> GetOnAccessFileExtensionsCustom(Message message)
        {
            try
            {
                return Filter.GetOnAccessFileExtensionsCustom();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return new string[0];
        }

        /// <summary>
        /// refreshScannerSelection is forwarded to Filter as given.
        /// </summary>
        public async Task<bool> SetOnAccessFileExtensionsCustom(string[] extensions, bool refreshScannerSelection, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                return Filter.SetOnAccessFileExtensionsCustom(extensions, refreshScannerSelection);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        /// <summary>
        /// Falls back to All when Filter throws, like its on-demand counterpart.
        /// </summary>
        public async Task<ScanFileExtensionSelection> GetOnAccessFileExtensionSelection(Message message)
        {
            try
            {
                return Filter.GetOnAccessFileExtensionSelection();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return ScanFileExtensionSelection.All;
        }

        /// <summary>
        /// Blank paths are rejected with false; otherwise the path joins the additional or excluded
        /// game-mode list, the config is saved, and the monitor reloads it so the change applies
        /// without a restart.
        /// </summary>
        public async Task<bool> AddGameAdditionOrExclusion(string path, bool isAddition, Message message)
        {
            if (!_authenticator.IsAuthenticated(message) || string.IsNullOrWhiteSpace(path)) return false;
            if (isAddition)
            {
                Loadable<AntivirusConfig>.Instance.AddGameModeAdditionalPath(path);
            }
            else
            {
                Loadable<AntivirusConfig>.Instance.AddGameModeExcludedPath(path);
            }
            Loadable<AntivirusConfig>.SaveInstance();

            _gamePathMonitor.LoadFromConfig();
            return true;
        }

        /// <summary>
        /// Reverse of AddGameAdditionOrExclusion: remove, save, reload the monitor; returns true
        /// whether or not the path was present.
        /// </summary>
        public async Task<bool> RemoveGameAdditionOrExclusion(string path, bool isAddition, Message message)
        {
            if (!_authenticator.IsAuthenticated(message) || string.IsNullOrWhiteSpace(path)) return false;
            if (isAddition)
            {
                Loadable<AntivirusConfig>.Instance.RemoveGameModeAdditionalPath(path);
            }
            else
            {
                Loadable<AntivirusConfig>.Instance.RemoveGameModeExcludedPath(path);
            }
            Loadable<AntivirusConfig>.SaveInstance();

            _gamePathMonitor.LoadFromConfig();
            return true;
        }

        /// <summary>
        /// Direct reads from the persisted config; unauthenticated callers get an empty list.
        /// </summary>
        public async Task<IEnumerable<string>> GetGameModeAdditionalPaths(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return new List<string>();
            return Loadable<AntivirusConfig>.Instance.GetGameModeAdditionalPaths();
        }

        public async Task<IEnumerable<string>> GetGameModeExcludedPaths(Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return new List<string>();
            return Loadable<AntivirusConfig>.Instance.GetGameModeExcludedPaths();
        }

        /// <summary>
        /// Persists the action RealtimeVirusDetectedHandler starts from and returns when the client
        /// does not answer in time.
        /// </summary>
        public async Task<bool> SetOnAccessDefaultDetectedAction(PELSAREXScanAction action, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                Log.Info(_logCat, $"Setting default action : {action}");
                Loadable<AntivirusConfig>.Instance.OnAccessDefaultDetectedAction = action;
                Loadable<AntivirusConfig>.SaveInstance();

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        /// <summary>
        /// Returns Default if the config cannot be read.
        /// </summary>
        public async Task<PELSAREXScanAction> GetOnAccessDefaultDetectedAction(Message message)
        {
            try
            {
                return Loadable<AntivirusConfig>.Instance.OnAccessDefaultDetectedAction;
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return PELSAREXScanAction.Default;
        }

        /// <summary>
        /// Falls back to Hourly when the config cannot be read; the definition timer reads the
        /// stored value directly instead of calling this.
        /// </summary>
        public async Task<DefinitionUpdateInterval> GetDefinitionUpdateInterval(Message message)
        {
            try
            {
                return Loadable<AntivirusConfig>.Instance.DefinitionUpdateInterval;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return DefinitionUpdateInterval.Hourly;
        }

        /// <summary>
        /// This flag gates EnableRealtimeScanner when it is called with validateAgainstAutostart.
        /// </summary>
        public async Task<bool> GetAutostartRealtimeScanner(Message message)
        {
            try
            {
                return Loadable<AntivirusConfig>.Instance.OnAccessAutostart;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// The default desktop directory name is always filled in; the user-specified location
        /// stays unset if the config read fails.
        /// </summary>
        public async Task<QuarantineRestoreInfo> GetQuarantineFailoverLocation(Message message)
        {
            var results = new QuarantineRestoreInfo { DefaultDesktopDirectoryName = Quarantine.DesktopRestoreDirName };

            try
            {
                results.UserSpecifiedRestoreLocation = Loadable<AntivirusConfig>.Instance.QuarantineFailoverLocation;
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }

            return results;
        }

        /// <summary>
        /// The stored value is what GetQuarantineFailoverLocation later reports as the
        /// user-specified restore location.
        /// </summary>
        public async Task<bool> SetQuarantineFailoverLocation(string directory, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                Loadable<AntivirusConfig>.Instance.QuarantineFailoverLocation = directory;
                Loadable<AntivirusConfig>.SaveInstance();

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }

            return false;
        }

        /// <summary>
        /// The definition timer reads the new interval on its next tick, so it takes effect within
        /// 30 minutes.
        /// </summary>
        public async Task<bool> SetDefinitionUpdateInterval(DefinitionUpdateInterval interval, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                Loadable<AntivirusConfig>.Instance.DefinitionUpdateInterval = interval;
                Loadable<AntivirusConfig>.SaveInstance();

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        /// <summary>
        /// Saving the setting neither starts nor stops realtime scanning; it only changes what
        /// EnableRealtimeScanner allows when validateAgainstAutostart is set.
        /// </summary>
        public async Task<AvOperationResult> SetAutostartRealtimeScanner(bool value, Message message)
        {
            if (!_authenticator.IsAuthenticated(message)) return AvOperationResult.Failed(Constants.ANTIVIRUS_SERVICE_CLIENT_NOT_AUTHENTICATED, ErrorTypeFlag.Generic);
            try
            {
                Loadable<AntivirusConfig>.Instance.OnAccessAutostart = value;
                Loadable<AntivirusConfig>.SaveInstance();

                return AvOperationResult.Success();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
                return AvOperationResult.Failed(ex, ErrorTypeFlag.Generic);
            }
        }

        /// <summary>
        /// Pushes the current realtime and on-demand state to WSC on request.
        /// </summary>
        public async Task RefreshWscState(Message message)
        {
            UpdateWscState();
        }

        /// <summary>
        /// Same pattern as the on-demand selection setter.
        /// </summary>
        public async Task<bool> SetOnAccessFileExtensionSelection(ScanFileExtensionSelection selection, Message message)
        {
            if(!_authenticator.IsAuthenticated(message)) return false;
            try
            {
                return Filter.SetOnAccessFileExtensionSelection(selection);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
            return false;
        }

        /// <summary>
        /// Public wrapper; _InstallOnAccessDriver already turns its own failures into results, so
        /// this catch only sees exceptions that escape it.
        /// </summary>
        public async Task<AvOperationResult> InstallOnAccessDriver(Message message)
        {
            try
            {
                return _InstallOnAccessDriver();
            }
            catch(Exception ex)
            {
                Log.Exception(_logCat, ex);
                return AvOperationResult.Failed(ex, ErrorTypeFlag.OADriverInstallFailure);
            }
        }

        /// <summary>
        /// Chooses among four outcomes from the persisted driver state, the forced-update flag and
        /// whether the driver service exists: conflict with another install, uninstall with a
        /// reboot required, already installed, or a fresh install. Each failure is stored in
        /// _cachedDriverInstallError and returned, and the success paths clear it.
        /// </summary>
        private AvOperationResult _InstallOnAccessDriver()
        {
            try
            {
                DriverState.ReloadInstance();

                var driverSuccessfullyInstalled = Loadable<DriverState>.Instance.OnAccessDriverInstalled;
                var forceUpdateCompleteInstance = Loadable<DriverState>.Instance.ForcedUpdateCompleteV9;

                var serviceKeyExists = DriverInstaller.IsDriverServiceInstalled();

                Log.Info(_logCat, $"InstallOnAccessDriver: driver state status : {driverSuccessfullyInstalled}, {Constants.ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_START_FORCED_UPDATE}{forceUpdateCompleteInstance}, {Constants.ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_DRIVER_INSTALLED}{serviceKeyExists}");

                // A conflict is checked only when the driver service already exists; the install
                // path found is logged, and the thrown exception becomes a conflict result below.
                if (serviceKeyExists && ConflictingAntivirusCheck.HasAviraInstall(out var installPath))
                {
                    Log.Info("Install found at: " + installPath + ". Disabling on access");
                    throw new DriverConflictException(Constants.ANTIVIRUS_SERVICE_DRIVER_CONFLICT_UNABLE_TO_STOP_OA_LOG);
                }

                //somewhere we lose our driver install state and end up with the driver still installed, but not being marked as so. Here we fix that.
                if ((driverSuccessfullyInstalled || serviceKeyExists) && !forceUpdateCompleteInstance)
                {
                    // For example, a service key that exists while the stored state says not
                    // installed and the forced update is incomplete leads here: the driver is
                    // uninstalled, the flags set, clients told to reboot, and the thrown exception
                    // is caught below as RebootForDrivers.
                    Log.Info(_logCat, Constants.ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_STOPPING_DRIVER);
                    DriverInstaller.UninstallOADriver(out var rebootRequired);
                    RebootUtil.SetDriverUninstalledFlags();

                    OnRebootRequired();

                    throw new DriverRebootRequiredException(Constants.ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_MUST_REBOOT);
                }

                //driver is installed. return success.
                if (driverSuccessfullyInstalled && serviceKeyExists)
                {
                    _cachedDriverInstallError = null;
                    return AvOperationResult.Success();
                }

                Log.Info(_logCat, Constants.ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_INSTALLING);

                _engineReloading.WaitOne(); //wait in case of an uninitialisation due to update
                Log.Info(_logCat, Constants.ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_ATTEMPTING_INSTALL);

                // A pending reboot lock stops the install; the thrown exception becomes a
                // RebootForDrivers result.
                if(RebootUtil.RebootLockExists())
                {
                    throw new DriverRebootRequiredException(Constants.ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_MUST_REBOOT);
                }

                // The install runs under the WSC lock, so it does not overlap other code
                // synchronising on that lock.
                ServiceMutex.WSCLock.ExecuteSynchronized(() =>
                {
                    DriverInstaller.InstallOADriverWithRetry();
                });

                _cachedDriverInstallError = null;
                return AvOperationResult.Success();
            }
            catch (DriverInstallationException ex)
            {
                // The failure is cached first and then reported to telemetry; a telemetry failure
                // is logged and does not change the cached result.
                _cachedDriverInstallError = AvOperationResult.Failed(ex, ErrorTypeFlag.OADriverInstallFailure);

                Log.Exception(Constants.ANTIVIRUS_SERVICE_AUTOSTART_ONACCESS_LOGCAT, ex);
                try
                {
                    AppCenterHelper.TrackEvent(Constants.ANTIVIRUS_SERVICE_DRIVER_INSTALL_ERROR_APPCENTER,
                        new Dictionary<string, string> {{Constants.DRIVER_INSTALLATION_ERROR_CODE_APPCENTER, ex.ErrorCode.ToString()}});

                    var amsTxt = DriverInstaller.CollectAmsSetupLogContent();
                    RaygunHelper.SendRaygunError(
                        ex,
                        Constants.ANTIVIRUS_SERVICE_DRIVER_INSTALL_ERROR_RAYGUN_REPORT_TITLE,
                        new Dictionary<string, object>
                        {
                            {Constants.DRIVER_INSTALL_ERROR_CODE_AMS_FILENAME, amsTxt}, {Constants.DRIVER_INSTALL_ERROR_CODE_AMS_ERRORCODE, ex.ErrorCode}
                        },
                        new List<string> {Constants.DRIVER_INSTALL_ERROR_RAYGUN_TAG});
                }
                catch (Exception ex2)
                {
                    Log.Exception(_logCat, ex2);
                }

                //-1 is returned by PSVC when a reboot is required to install/start the driver
                if (ex.ErrorCode == -1)
                {
                    // For that code the driver is uninstalled, the flags are set, and the cached
                    // result is replaced by a reboot-required failure flagged Generic rather than
                    // RebootForDrivers.
                    DriverInstaller.UninstallOADriver(out var rebootRequired);
                    RebootUtil.SetDriverUninstalledFlags();
                    _cachedDriverInstallError = AvOperationResult.Failed(new DriverRebootRequiredException(Constants.ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_MUST_REBOOT), ErrorTypeFlag.Generic);
                }
            }
            catch (DriverConflictException ex)
            {
                Log.Exception(Constants.ANTIVIRUS_SERVICE_AUTOSTART_ONACCESS_LOGCAT, ex);
                AppCenterHelper.TrackEvent(Constants.ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_CONFLICT, new Dictionary<string, string> {{Constants.CONFLICTING_ANTIVIRUS_NAME_APPCENTER, ex.Software}});
                _cachedDriverInstallError = AvOperationResult.Failed(ex, ErrorTypeFlag.OADriverInstallConflictDetected, ex.Software);
            }
            catch(DriverRebootRequiredException ex)
            {
                Log.Exception(_logCat, ex);
                _cachedDriverInstallError = AvOperationResult.Failed(ex, ErrorTypeFlag.RebootForDrivers);
            }
            catch(Exception ex)
            {
                Log.Exception(Constants.ANTIVIRUS_SERVICE_AUTOSTART_ONACCESS_LOGCAT, ex);
                AppCenterHelper.TrackEvent(Constants.ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_FAILURE, new Dictionary<string, string> { { Constants.EXCEPTION_TYPE_APPCENTER, ex.Message } });
                _cachedDriverInstallError = AvOperationResult.Failed(ex, ErrorTypeFlag.OADriverInstallFailure);
            }

            // Reached only from the catch blocks, since the success paths return earlier.
            return _cachedDriverInstallError;
        }

        /// <summary>
        /// Initialize the antivirus SDK objects. Should be called before any antivirus usage, however note that some methods
        /// use it inside, and as this method is reentrant (if already initialized on further call), it has been used with
        /// success for lazy on-demand initialisation
        /// </summary>
        private AvOperationResult Initialize()
        {
            // Allows one full initialisation across threads: the _initializeDone gate is reset
            // inside the lock, so a second caller waits until the first finishes, then sees
            // _initialized and returns Success. The steps run in order: reboot lock, licence,
            // definition files, driver, settings; each early failure returns its own result and
            // leaves _initialized false, so a later call tries again.
            string logCat = $"{_logCat}>Initialize";
            try
            {
                DriverState.ReloadInstance();

                Log.Info(logCat, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_STARTED);

                //Reboot lock should be handled by DI service
                if (RebootUtil.RebootLockExists())
                {
                    Log.Info(logCat, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_SVC_REBOOT_LOCK_EXISTS);
                    RebootUtil.RequestLockFileDeleteOnReboot();
                    OnRebootRequired();
                    return AvOperationResult.Failed(Constants.ANTIVIRUS_SERVICE_INIT_FAILED_REBOOT_REQUIRED, ErrorTypeFlag.RebootForEngine);
                }

                //while other methods do reentrant calls this, const parallel instances of this function occur on startup.
                //if this has already been called, it's not done so properly, so we can guarantee there will only ever be one init call. 
                //_antivirus.Initialize cannot be called to init multiple times in threads
                Log.Info(logCat, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_WAIT_FOR_INIT_CALL);
                lock (_initializeDone)
                {
                    // Waiting and resetting happen inside one lock, so two threads cannot both see
                    // the event signalled and proceed together.
                    _initializeDone.SafeWaitOne();
                    Log.Info(logCat, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_INIT_CALL_RETURNED);
                    _initializeDone.Reset();
                }

                if (_initialized)
                {
                    return AvOperationResult.Success();
                }

                Account.ReloadInstance();
                
                var hasReduxAccount = Account.Instance.CanUseApc;
                // The static APC API key is set from the freshly loaded account on each pass
                // through here, before the licence step.
                ApcUploader.AviraApiKey = Account.Instance.ApcKey().ToSecureString();

                ApcHelperUserInfo apcUserInfo;

                try
                {
                    AviraSDK.UpdateAviraLicenceFile(true);
                }
                //when Network access is deniend execution continues from this point on. and the initilialisation of Antivirus below
                //fail, because for a licens file to exist is a mandatory pre-requisite. 
                catch (Exception ex)
                {
                    Log.Exception(logCat, ex, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_UPDATE_LICENSE_FAIL_LOG);
                    return AvOperationResult.Failed(Constants.ANTIVIRUS_SERVICE_LICENSE_DOWNLOAD_FAIL_USER_MESSAGE, ErrorTypeFlag.LicenceDownloadFailure);
                }

                try
                {
                    Log.Info(logCat, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_ENSURING_VDFS_EXIST);
                    // Missing definition files end this attempt with a MissingVdfs result; a later
                    // call tries again.
                    AviraSDK.EnsureVdfFilesExist();
                }
                catch (Exception ex)
                {
                    Log.Exception(logCat, ex);
                    return AvOperationResult.Failed(Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_MISSING_VDF_MESSAGE, ErrorTypeFlag.MissingVdfs);
                }

                try
                {
                    // Driver installation is skipped for free-scan-trial accounts; otherwise its
                    // result is only logged, so a driver failure does not stop engine
                    // initialisation and comes back later through the cached error in
                    // EnableRealtimeScanner.
                    if (!Account.Instance.IsFreeScanTrial)
                    {
                        Log.Info(logCat, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_PERFORMING_OA_INIT);
                        // use the generalized install driver function
                        AvOperationResult installResult = _InstallOnAccessDriver();
                        Log.Info(logCat, $"Driver install on antivirus init: {installResult.Successful}");
                    }
                    else
                    {
                        Log.Info(logCat, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_SKIPPING_OA_INIT);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the driver step are rethrown to the outer catch, which turns
                    // them into a Generic failure.
                    Log.Exception(logCat, ex);
                    throw;
                }

                /// Prepare settings for initialisation
                try
                {
                    // A settings reload failure is logged with the current in-memory values, and
                    // initialisation continues with them.
                    Settings.ReloadInstance();
                }
                catch (Exception ex)
                {
                    Log.Exception(logCat, ex, Constants.ANTIVIRUS_SERVICE_SETTINGS_RELOAD_FAILED, Settings.Instance.EnableVerboseLogging, Settings.Instance.OnAccessScannerScanArchives, Settings.Instance.OnAccessScanCloudFiles);
                }

                apcUserInfo = new ApcHelperUserInfo
                {
                    ApcMax = Account.Instance.ApcMax,
                    Paid = Account.Instance.IsPaid,
                    PlanName = Account.Instance.PlanName,
                    Email = Loadable<Details>.Instance.EmailAddress,
                    UserId = Loadable<Details>.Instance.Id,
                    Version = SSApp.VERSION_STRING
                };

                // The engine object is created only the first time; a later attempt, after an
                // earlier one created it but failed before setting _initialized, only refreshes
                // its APC info.
                if (_antivirus == null)
                {
                    Log.Info(logCat, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_CLASS_INITIALISE_LOG);
                    _antivirus = new AviraLib.Antivirus(AviraSDK.ProductId, AviraSDK.RemediationLicenceKeyPath,
                        apcUserInfo,
                        false,
                        Loadable<InstallOptions>.Instance.MaxDetection, hasReduxAccount,
                        Account.Instance.TestModeDetectionThreshold,
                        OnRemediationAppCenterTrackingCallback,
                        OnRemediationQuarantineCallback);

                    _onDemandScanManager = new OnDemandScanManager(_antivirus, SSApp.VERSION_STRING);
                    _onDemandScanManager.ScannerProgress += OnAnyScannerProgress;
                    _onDemandScanManager.ScannerFoundItem += OnAnyScanFoundItem;

                    Log.Info(logCat, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_CLASS_INITIALISE_REGISTER_OA_DRIVER_ERROR_HANDLER);
                    // An on-access driver error reported by the engine uninstalls the driver,
                    // marks it as uninstalled and asks clients to reboot.
                    _antivirus.OADriverError += (object sender, EventArgs args) =>
                    {
                        DriverInstaller.UninstallOADriver(out var requireReboot);
                        RebootUtil.SetDriverUninstalledFlags();
                        OnRebootRequired();
                    };
                }
                else
                {
                    _antivirus.SetApcInfo(Account.Instance.CanUseApc, AviraSDK.ProductId, new ApcHelperUserInfo
                    {
                        ApcMax = Account.Instance.ApcMax,
                        PlanName = Account.Instance.PlanName,
                        Paid = Account.Instance.IsPaid,
                        UserId = Loadable<Details>.Instance.Id,
                        Email = Loadable<Details>.Instance.EmailAddress,
                        Version = SSApp.VERSION_STRING
                    });
                }

                // Feature flags are applied before Initialize on every attempt; LimitedApcScans is
                // the inverse of ApcMax.
                _antivirus.EnableArchiveScanning = Settings.Instance.OnAccessScannerScanArchives;
                _antivirus.EnableVerboseLogging = Settings.Instance.EnableVerboseLogging;
                _antivirus.EnableApcScanning = Settings.Instance.OnAccessScanCloudFiles;
                _antivirus.LimitedApcScans = !Account.Instance.ApcMax;

                try
                {
                    Log.Info(logCat, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_INITIAL_LOG);
                    _antivirus.Initialize();
                    Log.Info(logCat, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_SUCCESSFUL);
                }
                catch (SavapiException ex)
                {
                    Log.Exception(logCat, ex);
                    // For a listed set of engine error codes, and for a missing file below, the
                    // engine is fetched again and initialisation retried once; a second failure,
                    // or any other code, reaches the outer catch and becomes a failure result.
                    if (new[] { 12, 13, 15, 16, 33, 50, 67 }.Contains((int)ex.Code))
                    {
                        Log.Exception(logCat, ex, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_ATTEMPTED_TO_FIX_BY_RESETTING_VDF);
                        AviraSDK.RefetchEngine();
                        _antivirus.Initialize();
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (FileNotFoundException ex)
                {
                    Log.Exception(logCat, ex, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_ATTEMPTED_TO_FIX_BY_RESETTING_VDF);
                    AviraSDK.RefetchEngine();
                    _antivirus.Initialize();
                }

                /// Subscribe
                _antivirus.RealtimeVirusFoundHandler = RealtimeVirusDetectedHandler;
                // Auto-handled detections, safe-file results and APC actions go to handlers that
                // only enqueue, leaving client delivery to the background loops.
                _antivirus.RealtimeVirusFoundAutoHandled = RealtimeVirusFoundAutoHandled;
                _antivirus.SafeFileScanCompleteHandler = SafeFileScanCompleteHandler;
                _antivirus.ApcAction = ApcActionHandler;
                // After each definition update WSC is refreshed, ignoring any error, and the
                // engine is reloaded only if it reports a pending engine reload.
                _antivirus.DefinitionsUpdated += (s, e) =>
                {
                    Log.Info(_logCat, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_UPDATED_DEFINITIONS_STOP_DRIVER);
                    
                    try
                    {
                        UpdateWscState();
                    }
                    catch (Exception)
                    {
                    }
                    if (!_antivirus.IsPendingEngineReload)
                        return;
                    ReloadAntivirusEngineForDefinitionUpdate();
                };

                _antivirus.TestModeActivated += (s, e) => OnTestModeActivated();

                // Set after the handlers are attached; from here on, later Initialize calls return
                // Success at once.
                _initialized = true;

                var period = 30 * 60 * 1000; //30 mins measured in milliseconds
                var dueTime = 0; //0 milliseconds == execute immediately

                // Fires immediately (due time 0) and then every 30 minutes. Each tick skips
                // expired evaluations, then compares now with the last check time plus the
                // configured interval, whose numeric enum value is used as hours. For example,
                // with a value of 4 and a last check at 08:00 UTC, ticks before 12:00 do nothing
                // and the first tick at or after 12:00 starts an update.
                _definitionUpdateTimer = new Timer(o =>
                {
                    if (Account.Instance.IsExpiredEvaluation)
                    {
                        return;
                    }

                    var updateInterval = (int) Loadable<AntivirusConfig>.Instance.DefinitionUpdateInterval;
                    var lastCheckUtc =
                        DateTimeExtensions.ToDateTime(Loadable<AntivirusConfig>.Instance.DefinitionsCheckedUtc,
                            DateTimeKind.Utc);
                    var definitionUpdateThresholdUtc = lastCheckUtc.AddHours(updateInterval);

                    // if it is DefinitionUpdateInterval.Never then we need to be far into the future. whats a good number?
                    // we could do while () but that would stall this thread. MaxValue should be fine
                    if (Loadable<AntivirusConfig>.Instance.DefinitionUpdateInterval == DefinitionUpdateInterval.Never)
                        definitionUpdateThresholdUtc = DateTime.MaxValue;

                    Log.Info(_logCat,
                        string.Format(CultureInfo.InvariantCulture, "Def timer: Lastchecked : {0}. Hours : {1}. Next check {2}", lastCheckUtc, updateInterval, definitionUpdateThresholdUtc));

                    if (DateTime.UtcNow >= definitionUpdateThresholdUtc)
                    {
                        Log.Info(_logCat, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_TIMER_TIME_TO_UPDATE);
                        CheckForDefinitionUpdates();
                    }
                }, null, dueTime, period);

                //NOTE: must happen after timer creation to guarantee update
                if (_antivirus.Quarantine.QuarantineMovedRebootFiles())
                {
                    OnQuarantineItemsChanged();
                }
            }
            catch (Exception ex)
            {
                // Any exception in the steps above becomes a Generic failure result.
                Log.Exception(Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_EXCEPTION_LOG, ex);
                return AvOperationResult.Failed(ex, ErrorTypeFlag.Generic);
            }
            finally
            {
                // Runs on every exit, including the early returns, releasing threads waiting in
                // Initialize or ReloadAntivirusEngine and signalling
                // ServiceMutex.AvInitializeDone.
                _initializeDone.Set();
                ServiceMutex.AvInitializeDone.Set();
            }

            Log.Info(logCat, Constants.ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_FINISHED);
            // WSC is refreshed only when a run reaches the end; the failure returns and the early
            // already-initialised return skip it.
            UpdateWscState();
            return AvOperationResult.Success();
        }

        /// <summary>
        /// Forwards each scan-manager found-item event to every client unchanged.
        /// </summary>
        private void OnAnyScanFoundItem(object sender, OnDemandScanItemFoundArgs args)
        {
            _callbackManager.InvokeAll(i => i.Wrapper().OnDemandScanItemFound(args));
        }

        /// <summary>
        /// Forwards each scan-manager progress event to every client unchanged.
        /// </summary>
        private void OnAnyScannerProgress(object sender, OnDemandScanProgressEventArgs args)
        {
            _callbackManager.InvokeAll(i => i.Wrapper().OnDemandScanProgressCallback(args));
        }

        /// <summary>
        /// Telemetry for each remediation run: file name and path, detection name and type, start
        /// result, and whether the detection was in the malware table; errors are logged so they do
        /// not escape into the remediation callback.
        /// </summary>
        private void OnRemediationAppCenterTrackingCallback(RemediationSDK.RemediationArgs rArgs, Avira.Managed.Remediation.RemediationResult rResult)
        {
            try
            {
                AppCenterHelper.TrackEvent(Constants.ANTIVIRUS_SERVICE_RUN_REMEDIATION_LOGCAT, new Dictionary<string, string>
                {
                    {Constants.ANTIVIRUS_TRACK_REMEDIATION_INFECTED_FILE_NAME, Path.GetFileName(rArgs.InfectedFilePath)},
                    {Constants.ANTIVIRUS_TRACK_REMEDIATION_INFECTED_FILE_PATH, rArgs.InfectedFilePath},
                    {Constants.ANTIVIRUS_TRACK_REMEDIATION_DETECTION_NAME, rArgs.DetectionName},
                    {Constants.ANTIVIRUS_TRACK_REMEDIATION_DETECTION_TYPE, rArgs.DetectionType},
                    {Constants.ANTIVIRUS_TRACK_REMEDIATION_START_RESULT, rResult.Result.ToString()},
                    {Constants.ANTIVIRUS_TRACK_REMEDIATION_FOUND_IN_TABLE, rResult.WasInMalwareTable.ToString()}
                });
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
        }

        /// <summary>
        /// Broadcasts the remediation's quarantine event to every client; failures are logged.
        /// </summary>
        private void OnRemediationQuarantineCallback(RemediationSDK.RemediationQuarantinedArgs args)
        {
            try
            {
                _callbackManager.InvokeAll(p => p.Wrapper().RemediationQuarantinedCallback(args));
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }
        }


        /// <summary>
        /// Sends two flags to the protected-process service: whether realtime scanning is on and
        /// whether on-demand scans hold found items. IsRealtimeEnabled contains no await, so
        /// reading .Result here returns at once.
        /// </summary>
        private void UpdateWscState()
        {
            IpcClients.Invoke<IProtectedProcessService>(p =>
            {
                var rt = IsRealtimeEnabled().Result;
                var od = _onDemandScanManager?.HasAnyItemsFound() ?? false;
                Log.Info(_logCat, $"Update WSC with live information. RT:{rt}, OD :{od}");
                p.Wrapper().UpdateWscState(rt, od);
            }, null, true, false, false);
        }

        /// <summary>
        /// Forwards to WSCHelper.IpcStopForUpdates; within this class the matching resume call is
        /// made by ReloadAntivirusEngineForDefinitionUpdate.
        /// </summary>
        public async Task StopPSVCForUpdates(Message message)
        {
            WSCHelper.IpcStopForUpdates();
        }

        /// <summary>
        /// Before the engine exists this returns Success without storing the value; Initialize
        /// later takes the APC flag from Settings.
        /// </summary>
        public async Task<AvOperationResult> SetOnAccessApcEnabled(bool enable, Message message)
        {
            if (_antivirus == null) return AvOperationResult.Success();
            try
            {
                _antivirus.EnableApcScanning = enable;
                return AvOperationResult.Success();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
                return AvOperationResult.Failed(ex, ErrorTypeFlag.Generic);
            }
        }

        /// <summary>
        /// Reloads the account and replaces the static APC API key, whether or not the engine
        /// exists.
        /// </summary>
        public async Task RefreshApcKey(Message message)
        {
            try
            {
                Account.ReloadInstance();
                ApcUploader.AviraApiKey = Account.Instance.ApcKey().ToSecureString();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
        }

        /// <summary>
        /// Derives LimitedApcScans again from a freshly loaded account; does nothing before the
        /// engine exists.
        /// </summary>
        public async Task RefreshApcMax(Message message)
        {
            if (_antivirus == null) return;
            try
            {
                Account.ReloadInstance();
                _antivirus.LimitedApcScans = !Account.Instance.ApcMax;
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
        }

        /// <summary>
        /// Success is returned even when the scan manager does not exist yet and nothing changes.
        /// </summary>
        public async Task<AvOperationResult> SetOnDemandApcEnabled(bool enable, Message message)
        {
            try
            {
                _onDemandScanManager?.SetOnDemandApcEnabled(enable);
                return AvOperationResult.Success();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
                return AvOperationResult.Failed(ex, ErrorTypeFlag.Generic);
            }
        }

        /// <summary>
        /// Same pattern as SetOnAccessApcEnabled: it applies to the live engine only, and before
        /// the engine exists Initialize reads the archive flag from Settings.
        /// </summary>
        public async Task<AvOperationResult> SetOnAccessScanArchives(bool value, Message message)
        {
            if (_antivirus == null) return AvOperationResult.Success();
            try
            {
                _antivirus.EnableArchiveScanning = value;
                return AvOperationResult.Success();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
                return AvOperationResult.Failed(ex, ErrorTypeFlag.Generic);
            }
        }

        /// <summary>
        /// Besides the logging flag this reloads the account and refreshes LimitedApcScans, the
        /// same derivation as RefreshApcMax.
        /// </summary>
        public async Task<AvOperationResult> SetVerboseLoggingEnabled(bool value, Message message)
        {
            if (_antivirus == null) return AvOperationResult.Success();
            try
            {
                _antivirus.EnableVerboseLogging = value;

                //need to refresh the value here
                Account.ReloadInstance();
                _antivirus.LimitedApcScans = !Account.Instance.ApcMax;
                
                return AvOperationResult.Success();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
                return AvOperationResult.Failed(ex, ErrorTypeFlag.Generic);
            }
        }

        /// <summary>
        /// Starts a definition download unless the engine is missing, the engine is already
        /// updating, or the Updates state says an update is running; then starts the remediation
        /// update under the same Updates check. A maxWaitTime above zero blocks up to that many
        /// milliseconds on UpdatingDone, for example 180000 for the scans, while 0 returns without
        /// waiting.
        /// </summary>
        private void CheckForDefinitionUpdates(int maxWaitTime=0)
        {
            // Reloads the Updates instance on every call, so the two checks below can give
            // different answers; a failed reload is logged and the instance as last loaded is
            // read.
            Func<bool> isUpdating = () =>
            {
                try{Loadable<Updates>.ReloadInstance();}
                catch(Exception ex){ Log.Exception(_logCat, ex, Constants.ANTIVIRUS_SERVICE_UPDATE_DEFINITIONS_RELOAD_FAIL); }

                return Loadable<Updates>.Instance.IsUpdating;
            };

            if (_antivirus == null || _antivirus.IsUpdatingDefinitions)
                return;
            
            if (!isUpdating())
            {
                try
                {
                    _antivirus.UpdateVirusDefinitions(); // async download operation
                    if(maxWaitTime > 0)
                        _antivirus.UpdatingDone.WaitOne(maxWaitTime);
                }
                catch (Exception ex)
                {
                    Log.Exception(Constants.ANTIVIRUS_SERVICE_UPDATE_DEFINITIONS_FAILED, ex);
                }
            }

            // Checked again after the definition step; the remediation update is skipped if
            // Updates now reports an update running.
            if (!isUpdating())
            {
                try
                {
                    // download sample collection
                    _antivirus.RemediationHelper.Update(true);
                }
                catch (Exception ex)
                {
                    Log.Exception(Constants.ANTIVIRUS_SERVICE_REMEDIATION_DEFINITIONS_FAIL, ex);
                }
            }
        }

        /// <summary>
        /// Decides the action for a folder-watcher detection: paths whitelisted in the on-access
        /// cache or in Filter are allowed at once; otherwise the last subscriber is asked on a
        /// background thread while this call waits with no timeout. The starting action is Repair
        /// when repair is required, else Default, and it is kept if asking the client fails.
        /// </summary>
        private PELSAREXScanAction DummyFileDetected(ScanItemFoundArgs args)
        {
            var action = args.RepairRequired ? PELSAREXScanAction.Repair : PELSAREXScanAction.Default;
            if (OnAccessCache.IsWhitelisted(args.FilePath)) return PELSAREXScanAction.Allow;
            if (Filter.IsWhitelistedOnAccessPath(args.FilePath)) return PELSAREXScanAction.Allow;
            
            try
            {
                var callbackDone = new ManualResetEvent(false);
                var callbackInstance = _callbackManager.Invokers.Last();

                AsyncHelper.BeginExecute(() =>
                {
                    try
                    {
                        action = callbackInstance.Wrapper().DummyRealtimeScannerFileDetectedCallback(args, action);
                    }
                    finally
                    {
                        callbackDone.Set();
                    }
                });

                callbackDone.WaitOne();
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }

            return action;
        }
        
        /// <summary>
        /// Tells only the last subscriber that the quarantine contents changed, on a background
        /// thread without waiting; a failure to pick the subscriber is logged.
        /// </summary>
        private void OnQuarantineItemsChanged()
        {
            try
            {
                var callbackInstance = _callbackManager.Invokers.Last();
                AsyncHelper.BeginExecute(() =>
                {
                    callbackInstance.Wrapper().QuarantineUpdatedCallback();
                });
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
        }

        /// <summary>
        /// Tells every client that test mode started, on a background execution, so the engine's
        /// event thread does not wait for the broadcast.
        /// </summary>
        private void OnTestModeActivated()
        {
            try
            {
                AsyncHelper.BeginExecute(() => { _callbackManager.InvokeAll(cb => cb.Wrapper().TestModeActivated()); }, null, true);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
        }

        /// <summary>
        /// Drains _autohandledQueue forever. With no client connected, APC events are dropped,
        /// while detections trigger a service-side app launch and a wait for a client, polling once
        /// a second; on timeout the item is put back on the queue and the exception logged, so it
        /// is tried again on a later dequeue.
        /// </summary>
        private void RealtimeAutoHandledNotifyThread()
        {
            while (true)
            {
                try
                {
                    var item = _autohandledQueue.Dequeue();
                    if (item == null)
                        continue;

                    var callbackInstance = _callbackManager.Invokers.LastOrDefault();

                    if (callbackInstance == null)
                    {
                        if (item.NotificationType == NotifyQueueItemType.ApcEvent)
                            continue;

                        //if the client is a user task, it is responsible for launching the app
                        ServiceSideAppLauncher.LaunchAppAsync(true, false, true);
                    }

                    // maxWaitLoops is compared with elapsed milliseconds: loopCount grows by 1000
                    // per one-second sleep, so the timeout fires on the check where loopCount has
                    // reached 121000, roughly 121 seconds.
                    var maxWaitLoops = 120000;
                    var sleepTime = 1000;
                    var loopCount = 0;
                    //we should never hit this unless the user has only just launched the client and it takes a while to connect back
                    while (callbackInstance == null)
                    {
                        if (loopCount > maxWaitLoops)
                        {
                            _autohandledQueue.Enqueue(item);
                            throw new TimeoutException("Caught infected file when VPNService client wasn't connected. Timed out waiting after 120s");
                        }
                        Sleeper.Sleep(sleepTime);
                        loopCount += sleepTime;
                        callbackInstance = _callbackManager.Invokers.LastOrDefault();
                    }

                    // The item's own function does the delivery, which is how detections and APC
                    // events share this one loop.
                    item.ProcessingFunc(item, callbackInstance);
                }
                catch (Exception ex)
                {
                    Log.Exception(_logCat, ex);
                }
            }
        }

        /// <summary>
        /// Record of a safe-file notification already shown, used only by
        /// SafeFileNotificationHandlerThread to drop near duplicates within 30 seconds.
        /// </summary>
        class RecentFile
        {
            public string FileName;
            public int ModifiedTime;
            public DateTime Timestamp;
        }

        /// <summary>
        /// Called by the engine; it only enqueues, so the engine does not wait on clients here.
        /// </summary>
        private void SafeFileScanCompleteHandler(SafeFileNotificationArgs notificationArgs)
        {
            _safeFileNotificationQueue.Enqueue(notificationArgs);
        }

        /// <summary>
        /// Filters safe-file notifications in three stages before broadcasting to all clients:
        /// anything created before this loop started, a near duplicate shown in the last 30
        /// seconds, and an exact file version already in the cache. For example, a.txt shown with
        /// modified time 1000 suppresses another a.txt with 1003 for 30 seconds (difference 3 is
        /// below 5), while 1005 passes that stage and is shown if its key a.txt:::1005 is not
        /// cached.
        /// </summary>
        private void SafeFileNotificationHandlerThread()
        {
            // Maintain a list of recently safe (under a given age) files to filter out duplicates before the cache so they don't land in the cache.
            // Prevent showing same green within 30 seconds and where modifiedTimestamp within 5s
            var recentFiles = new List<RecentFile>();

            // Captured once when the loop starts; notifications created before that moment are
            // ignored.
            var minCreationTimeStamp = DateTimeExtensions.ToUnixTimestamp(DateTime.UtcNow);
            while (true)
            {
                try
                {
                    var next = _safeFileNotificationQueue.Dequeue();
                    if (next == null)
                    {
                        // A null item means nothing to process; the loop waits a second before the
                        // next dequeue instead of spinning.
                        Thread.Sleep(1000);
                        continue;
                    }

                    // ignore old notifications sitting in the queue
                    if (next.CreationTimestamp < minCreationTimeStamp)
                        continue;

                    // Entries older than 30 seconds are pruned on every notification, which keeps
                    // the list small.
                    recentFiles = recentFiles
                        .Where(i => (DateTime.UtcNow - i.Timestamp).TotalSeconds < 30)
                        .ToList();

                    // don't show duplicated / near duplicate notifications
                    if (recentFiles.Any(i =>
                        i.FileName == next.FileName &&
                        Math.Abs(i.ModifiedTime - next.ModifiedTimestamp) < 5))
                    {
                        continue;
                    }

                    var scanId = $"{next.FileName}:::{next.ModifiedTimestamp}";

                    if (_safeFileNotificationCache.ContainsKey(scanId))
                    {
                        // Duplicate file is sitting in the cache. ignore
                        continue;
                    }

                    // Cached before the broadcast, so a repeat of this file version is suppressed
                    // even if the broadcast fails.
                    _safeFileNotificationCache.Add(scanId, true);
                    recentFiles.Add(new RecentFile
                    {
                        FileName = next.FileName,
                        ModifiedTime = next.ModifiedTimestamp,
                        Timestamp = DateTime.UtcNow
                    });

                    _callbackManager.InvokeAll(i => i.Wrapper().SafeFileScanComplete(next));
                }
                catch (Exception ex)
                {
                    // On any error the loop logs, pauses two seconds and carries on.
                    Log.Exception(ex);
                    Sleeper.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Delivery function for detection items; the cast relies on the item having been created
        /// as a MalwareFoundNotifyQueueItem in RealtimeVirusFoundAutoHandled.
        /// </summary>
        private void RealtimeCallbackProcess(INotifyQueueItem item, IAntivirusServiceCallbacks callbackInstance)
        {
            var infectedArgs = (MalwareFoundNotifyQueueItem) item;
            if (callbackInstance != null)
            {
                callbackInstance.Wrapper().RealtimeScannerFileAutoHandledCallback(infectedArgs.Args, infectedArgs.Action);
            }
        }

        /// <summary>
        /// Engine callback for detections it already handled; enqueueing returns control to the
        /// engine at once and leaves client delivery to RealtimeAutoHandledNotifyThread.
        /// </summary>
        private void RealtimeVirusFoundAutoHandled(ScanItemFoundArgs args, PELSAREXScanAction action)
        {
            try
            {
                _autohandledQueue.Enqueue(new MalwareFoundNotifyQueueItem(args, action, RealtimeCallbackProcess));
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
        }


        /// <summary>
        /// Delivery function for APC items, paired with ApcActionHandler, which creates them.
        /// </summary>
        private void ApcActionProcess(INotifyQueueItem item, IAntivirusServiceCallbacks callbackInstance)
        {
            var apcDetails = (ApcEventNotifyQueueItem) item;
            if (callbackInstance != null)
            {
                callbackInstance.Wrapper().ApcActionNotification(apcDetails.ScanData);
            }
        }

        /// <summary>
        /// Queues APC events; unlike detections, the consumer loop drops these when no client is
        /// connected.
        /// </summary>
        private void ApcActionHandler(ApcScanData apcScanData)
        {
            try
            {
                _autohandledQueue.Enqueue(new ApcEventNotifyQueueItem(apcScanData, ApcActionProcess));
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
        }

        /// <summary>
        /// Asks the last subscriber which action to take for a realtime detection, waiting up to
        /// timeLimit milliseconds. The configured default action is returned when the client is
        /// slow or the call fails, and an answer arriving after the wait has ended is not used.
        /// </summary>
        private PELSAREXScanAction RealtimeVirusDetectedHandler(ScanItemFoundArgs args, int timeLimit)
        {
            var action = Loadable<AntivirusConfig>.Instance.OnAccessDefaultDetectedAction;
            
            try
            {
                var callbackDone = new ManualResetEvent(false);
                var callbackInstance = _callbackManager.Invokers.Last();

                AsyncHelper.BeginExecute(() =>
                {
                    action = callbackInstance.Wrapper().RealtimeScannerFileDetectedCallback(args, timeLimit);
                    callbackDone.Set();
                });

                callbackDone.WaitOne(timeLimit);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }

            return action;
        }

        /// <summary>
        /// Broadcasts the reboot-required signal to every client on a background execution; called
        /// from the reboot-lock, driver-uninstall and driver-error paths.
        /// </summary>
        private void OnRebootRequired()
        {
            try
            {
                AsyncHelper.BeginExecute(() =>
                {
                    _callbackManager.InvokeAll(cb => cb.Wrapper().RebootRequired());
                }, null, true);
            }
            catch (Exception ex)
            {
                Log.Exception(_logCat, ex);
            }
        }

        /// <summary>
        /// Static, so the enable and pause critical sections are serialised across every instance
        /// of this class, not just one.
        /// </summary>
        private static object _realtimeEnablePauseLock = new object();
    }
}
