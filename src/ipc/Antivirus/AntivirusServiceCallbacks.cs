/*
 * Receives the antivirus service's callbacks and turns each one into a local event or a handler
 * call. Notification callbacks raise their event synchronously and return a completed task. The
 * three request callbacks return the answer of a settable handler, falling back to a fixed value
 * when none is set. One shared Instance exists, so subscribers and handlers attach to that object.
 */
using System;
using System.Threading.Tasks;
using AviraLib;
using AviraLib.RemediationSDK;

namespace Engine.Win.ipc.Antivirus
{
    public class AntivirusServiceCallbacks : IAntivirusServiceCallbacks
    {
        /// <summary>
        /// Created once at type initialisation; every handler and subscription is attached to this
        /// object.
        /// </summary>
        public static AntivirusServiceCallbacks Instance { get; } = new AntivirusServiceCallbacks();

        /// <summary>
        /// Each handler can be replaced at any time, and each callback reads its property once per
        /// call. Only one handler per kind can be set, unlike the events.
        /// </summary>
        public Func<ScanItemFoundArgs, PELSAREXScanAction, PELSAREXScanAction> DummyRealtimeScannerFileDetectedHandler { get; set; }
        public Func<ScanItemFoundArgs, int, PELSAREXScanAction> RealtimeScannerFileDetectedHandler { get; set; }
        public Func<QuarantineRemovableDriveItemRestoreEventArgs, string> QuarantineRemovableDriveItemRestoreHandler { get; set; }

        /// <summary>
        /// Events have no subscribers by default. A callback whose event has no subscriber still
        /// returns a completed task.
        /// </summary>
        public event Action<OnDemandScanProgressEventArgs> OnDemandScanProgress;
        public event Action<OnDemandScanItemFoundArgs> OnDemandScanItemFoundReceived;
        public event Action<AvOperationResult, Guid, PELSAREXOnDemandScanMode> OnDemandScanCompleteReceived;
        public event Action<SafeFileNotificationArgs> SafeFileScanCompleteReceived;
        public event Action<bool, bool, AvOperationResult> BroadcastRealtimeStateFromServiceReceived;
        public event Action<ScanItemFoundArgs, PELSAREXScanAction> RealtimeScannerFileAutoHandled;
        public event Action<RemediationQuarantinedArgs> RemediationQuarantined;
        public event Action QuarantineUpdated;
        public event Action<QuarantineProgressEventArgs> QuarantineDeleteProgress;
        public event Action<QuarantineRestoreFailureEventArgs> QuarantineRestoreFailure;
        public event Action<QuarantineProgressEventArgs> QuarantineRestoreProgress;
        public event Action DefinitionUpdateStarted;
        public event Action<int, string> DefinitionUpdateFailed;
        public event Action DefinitionUpdateCompleted;
        public event Action<ApcScanData> ApcActionNotificationReceived;
        public event Action TestModeActivatedReceived;
        public event Action RebootRequiredReceived;
        public event Action<double, SDKDownloader.SDKStatus> SDKDownloadProgress;
        public event Action SDKDownloadComplete;
        public event Action<string, string> SDKDownloadError;
        public event Action<double, SDKDownloader.SDKStatus> AviraDefinitionsProgress;
        public event Action AviraDefinitionsComplete;
        public event Action<Exception> AviraDefinitionsError;
        public event Action<bool> GameModeChanged;
        public event Action<RemovableDriveConnectedEventArgs> RemovableMediaInserted;

        /// <summary>
        /// Runs the event on the caller's thread before returning, so subscribers finish before the
        /// task is handed back. An exception from a subscriber is therefore thrown from the
        /// callback method itself rather than stored in the task.
        /// </summary>
        private static Task Raise(Action raise)
        {
            raise();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each callback from here on forwards its arguments unchanged to its corresponding event.
        /// </summary>
        public Task OnDemandScanProgressCallback(OnDemandScanProgressEventArgs systemScanProgressArgs) => Raise(() => OnDemandScanProgress?.Invoke(systemScanProgressArgs));
        public Task OnDemandScanItemFound(OnDemandScanItemFoundArgs item) => Raise(() => OnDemandScanItemFoundReceived?.Invoke(item));
        public Task OnDemandScanComplete(AvOperationResult item, Guid guid, PELSAREXOnDemandScanMode mode) => Raise(() => OnDemandScanCompleteReceived?.Invoke(item, guid, mode));
        public Task SafeFileScanComplete(SafeFileNotificationArgs item) => Raise(() => SafeFileScanCompleteReceived?.Invoke(item));

        /// <summary>
        /// With no handler set, the defaultAction the caller passed in comes back unchanged.
        /// </summary>
        public Task<PELSAREXScanAction> DummyRealtimeScannerFileDetectedCallback(ScanItemFoundArgs args, PELSAREXScanAction defaultAction)
            => Task.FromResult(DummyRealtimeScannerFileDetectedHandler?.Invoke(args, defaultAction) ?? defaultAction);

        /// <summary>
        /// With no handler set, the answer is PELSAREXScanAction.Default whatever the time limit. A
        /// handler that is set gets timeLimit as given.
        /// </summary>
        public Task<PELSAREXScanAction> RealtimeScannerFileDetectedCallback(ScanItemFoundArgs args, int timeLimit)
            => Task.FromResult(RealtimeScannerFileDetectedHandler?.Invoke(args, timeLimit) ?? PELSAREXScanAction.Default);

        /// <summary>
        /// Returns null when no handler is set. A handler's result, which may also be null, is
        /// returned as is.
        /// </summary>
        public Task<string> QuarantineRemovableDriveItemRestoreCallback(QuarantineRemovableDriveItemRestoreEventArgs args)
            => Task.FromResult(QuarantineRemovableDriveItemRestoreHandler?.Invoke(args));

        /// <summary>
        /// Passes three values in order: whether realtime is enabled, whether to hide the
        /// notification, and the operation result.
        /// </summary>
        public Task BroadcastRealtimeStateFromService(bool isRealtimeEnabled, bool hideNotification, AvOperationResult resultInfo) => Raise(() => BroadcastRealtimeStateFromServiceReceived?.Invoke(isRealtimeEnabled, hideNotification, resultInfo));
        public Task RealtimeScannerFileAutoHandledCallback(ScanItemFoundArgs args, PELSAREXScanAction withAction) => Raise(() => RealtimeScannerFileAutoHandled?.Invoke(args, withAction));
        public Task RemediationQuarantinedCallback(RemediationQuarantinedArgs args) => Raise(() => RemediationQuarantined?.Invoke(args));
        public Task QuarantineUpdatedCallback() => Raise(() => QuarantineUpdated?.Invoke());
        public Task QuarantineDeleteProgressCallback(QuarantineProgressEventArgs args) => Raise(() => QuarantineDeleteProgress?.Invoke(args));
        public Task QuarantineRestoreFailureCallback(QuarantineRestoreFailureEventArgs args) => Raise(() => QuarantineRestoreFailure?.Invoke(args));
        public Task QuarantineRestoreProgressCallback(QuarantineProgressEventArgs args) => Raise(() => QuarantineRestoreProgress?.Invoke(args));
        public Task DefinitionUpdateStartedCallback() => Raise(() => DefinitionUpdateStarted?.Invoke());
        /// <summary>
        /// Forwards the numeric error and its message as separate arguments.
        /// </summary>
        public Task DefinitionUpdateFailedCallback(int error, string errorMessage) => Raise(() => DefinitionUpdateFailed?.Invoke(error, errorMessage));
        public Task DefinitionUpdateCompletedCallback() => Raise(() => DefinitionUpdateCompleted?.Invoke());
        public Task ApcActionNotification(ApcScanData apcScanData) => Raise(() => ApcActionNotificationReceived?.Invoke(apcScanData));
        public Task TestModeActivated() => Raise(() => TestModeActivatedReceived?.Invoke());
        public Task RebootRequired() => Raise(() => RebootRequiredReceived?.Invoke());
        public Task OnSDKDownloadProgress(double progress, SDKDownloader.SDKStatus text) => Raise(() => SDKDownloadProgress?.Invoke(progress, text));
        public Task OnSDKDownloadComplete() => Raise(() => SDKDownloadComplete?.Invoke());
        /// <summary>
        /// Carries the error and its stack trace as two strings rather than an exception object,
        /// unlike the definitions error callback below.
        /// </summary>
        public Task OnSDKDownloadError(string error, string stackTrace) => Raise(() => SDKDownloadError?.Invoke(error, stackTrace));
        public Task OnAviraDefinitionsProgress(double progress, SDKDownloader.SDKStatus text) => Raise(() => AviraDefinitionsProgress?.Invoke(progress, text));
        public Task OnAviraDefinitionsComplete() => Raise(() => AviraDefinitionsComplete?.Invoke());
        public Task OnAviraDefinitionsError(Exception ex) => Raise(() => AviraDefinitionsError?.Invoke(ex));
        /// <summary>
        /// true means game mode is on.
        /// </summary>
        public Task OnGameModeChanged(bool inGameMode) => Raise(() => GameModeChanged?.Invoke(inGameMode));
        public Task OnRemovableMediaInserted(RemovableDriveConnectedEventArgs args) => Raise(() => RemovableMediaInserted?.Invoke(args));
    }
}
