/*
 * Gives callers synchronous access to the task-based antivirus IPC contract in both directions.
 * IAntivirusServiceWrapper forwards calls on the service, IAntivirusServiceCallbackWrapper
 * forwards callbacks, and the two Wrapper extension methods build them from an existing instance.
 * Each forwarding method creates a new Message where the contract asks for one, then blocks on the
 * returned task, using Wait for plain tasks and Result for valued ones. Neither wrapper adds
 * caching, retries or argument checks. The wrapped instance is the only state, and it is set once
 * per wrapper.
 */
using System;
using System.Collections.Generic;
using Avira.SavapiNET;
using AviraLib;
using AviraLib.RemediationSDK;
using Engine.Win;
using Newtonsoft.Json;
using SharedDesktop;
using UiPath.CoreIpc;
using Utilizr;

namespace Engine.Win.ipc.Antivirus
{
    /// <summary>
    /// Each method keeps the contract member's name and arguments but drops the Message and the
    /// Task. A faulted remote task therefore surfaces here from Wait or Result as an
    /// AggregateException, not as the inner exception.
    /// </summary>
    public class IAntivirusServiceWrapper
    {
        /// <summary>
        /// Assigned only in the constructor and never checked; a null service is accepted and fails
        /// with a NullReferenceException at the first forwarded call.
        /// </summary>
        private IAntivirusService _svc;

        public IAntivirusServiceWrapper(IAntivirusService svc)
        {
            this._svc = svc;
        }

        public void DownloadAviraSDK(bool downloadOnly, AviraSDK.DefinitionUpdateBehaviour definitionUpdateBehaviour, bool wipeCurrentSdk)
        {
            // Wait is used because the contract returns a plain Task. The method returns only when
            // that task completes, and the three flags reach the service unchanged.
            _svc.DownloadAviraSDK(downloadOnly, definitionUpdateBehaviour, wipeCurrentSdk, new Message()).Wait();
        }

        public void UpdateAviraDefinitions()
        {
            // Same blocking pattern with no arguments besides the new Message; any failure appears
            // only as an exception from Wait.
            _svc.UpdateAviraDefinitions(new Message()).Wait();
        }

        public AvOperationResult InitializeAntivirusSDK(InitAvSdkInfo initInfo)
        {
            // InitAvSdkInfo carries the realtime and error flags as given; Result hands back the
            // service's AvOperationResult without inspecting it.
            return _svc.InitializeAntivirusSDK(initInfo, new Message()).Result;
        }

        public AvOperationResult ReloadAntivirusSDKWithDriverInstall()
        {
            // Unlike InitializeAntivirusSDK this takes no options object; the outcome comes back
            // only as the returned AvOperationResult.
            return _svc.ReloadAntivirusSDKWithDriverInstall(new Message()).Result;
        }

        public void TestReloadAntivirusEngine()
        {
            _svc.TestReloadAntivirusEngine(new Message()).Wait();
        }

        public bool IsAntivirusInitialised()
        {
            // The contract declares this query without a Message, so none is created. The same
            // holds for IsRealtimeEnabled, OnDemandItemsFound, IsUpdatingVirusDefinitions and
            // GetApiVersion.
            return _svc.IsAntivirusInitialised().Result;
        }

        public AvOperationResult EnableRealtimeScanner(bool broadcast, bool hideTrayNotification, bool validateAgainstAutostart)
        {
            // The three flags pass straight through; this wrapper neither broadcasts nor validates
            // anything itself.
            return _svc.EnableRealtimeScanner(broadcast, hideTrayNotification, validateAgainstAutostart, new Message()).Result;
        }

        public AvOperationResult PauseRealtimeScanner(bool broadcast, bool forUpdate, bool suppressWscUpdate)
        {
            return _svc.PauseRealtimeScanner(broadcast, forUpdate, suppressWscUpdate, new Message()).Result;
        }

        public bool IsRealtimeEnabled()
        {
            return _svc.IsRealtimeEnabled().Result;
        }

        public bool HasQuarantineItems()
        {
            // The answer is a single bool; fetching the items themselves needs a separate round
            // trip through GetQuarantineItems.
            return _svc.HasQuarantineItems(new Message()).Result;
        }

        public QuarantineItem[] GetQuarantineItems()
        {
            return _svc.GetQuarantineItems(new Message()).Result;
        }

        public bool DeleteQuarantineItems(List<QuarantineItem> items)
        {
            // The list goes over as is, and one bool answers for the whole batch.
            // MoveFilesToQuarantine, by contrast, returns a list of QuarantineResult.
            return _svc.DeleteQuarantineItems(items, new Message()).Result;
        }

        public bool DeleteQuarantineItem(QuarantineItem item)
        {
            return _svc.DeleteQuarantineItem(item, new Message()).Result;
        }

        public bool RestoreQuarantineItems(List<QuarantineItem> items, string userDesktopPath)
        {
            // userDesktopPath is forwarded untouched for the service to use; nothing here checks
            // that it exists.
            return _svc.RestoreQuarantineItems(items, userDesktopPath, new Message()).Result;
        }

        public bool RestoreQuarantineItem(QuarantineItem item, string userDesktopPath)
        {
            return _svc.RestoreQuarantineItem(item, userDesktopPath, new Message()).Result;
        }

        public List<QuarantineResult> MoveFilesToQuarantine(List<MoveQuarantineArgs> files)
        {
            // The batch and single-file variants call separate contract members, so looping over
            // MoveFileToQuarantine costs one blocking round trip per file.
            return _svc.MoveFilesToQuarantine(files, new Message()).Result;
        }

        public QuarantineResult MoveFileToQuarantine(MoveQuarantineArgs file)
        {
            return _svc.MoveFileToQuarantine(file, new Message()).Result;
        }

        public QuarantineItem CopyFileToQuarantine(string file, string threatName, string threatType)
        {
            // Takes the threat name and type as plain strings, unlike MoveFileToQuarantine, which
            // takes a MoveQuarantineArgs. The result is a QuarantineItem rather than a
            // QuarantineResult.
            return _svc.CopyFileToQuarantine(file, threatName, threatType, new Message()).Result;
        }

        public AvOperationResult StartSystemScan(OnDemandScanInfo scanInfo)
        {
            // The system, quick and custom scan starters take the same OnDemandScanInfo and differ
            // only in the contract member they reach.
            return _svc.StartSystemScan(scanInfo, new Message()).Result;
        }

        public AvOperationResult StartQuickScan(OnDemandScanInfo scanInfo)
        {
            return _svc.StartQuickScan(scanInfo, new Message()).Result;
        }

        public AvOperationResult StartCustomScan(OnDemandScanInfo scanInfo)
        {
            return _svc.StartCustomScan(scanInfo, new Message()).Result;
        }

        public bool OnDemandItemsFound()
        {
            return _svc.OnDemandItemsFound().Result;
        }

        public void AbortAnyScan()
        {
            // AbortAnyScan sends no scan id, while AbortParticularScan and PauseResumeAnyScan send
            // a Guid that names the scan.
            _svc.AbortAnyScan(new Message()).Wait();
        }

        public void AbortParticularScan(Guid guid)
        {
            _svc.AbortParticularScan(guid, new Message()).Wait();
        }

        public void PauseResumeAnyScan(bool isPaused, Guid guid)
        {
            // One method covers both directions: isPaused is forwarded together with the scan's
            // Guid.
            _svc.PauseResumeAnyScan(isPaused, guid, new Message()).Wait();
        }

        public bool IsUpdatingVirusDefinitions()
        {
            return _svc.IsUpdatingVirusDefinitions().Result;
        }

        /// <summary>
        /// pid is passed through as given, without checks.
        /// </summary>
        public bool SetIdentity(int pid)
        {
            return _svc.SetIdentity(pid, new Message()).Result;
        }

        public DefintionsInfo GetDefinitionVersion()
        {
            return _svc.GetDefinitionVersion(new Message()).Result;
        }

        public void PerformDefinitionUpdate()
        {
            _svc.PerformDefinitionUpdate(new Message()).Wait();
        }

        public Version GetApiVersion()
        {
            return _svc.GetApiVersion().Result;
        }

        public bool AttemptRepairScan(string file)
        {
            // The file path goes through as given, and the bool is the service's reply.
            return _svc.AttemptRepairScan(file, new Message()).Result;
        }

        public void EnableFolderWatcher(bool enable, string userDownloadsPath)
        {
            // The same call both enables and disables the watcher, and userDownloadsPath is sent
            // in either case.
            _svc.EnableFolderWatcher(enable, userDownloadsPath, new Message()).Wait();
        }

        public AvOperationResult InstallOnAccessDriver()
        {
            return _svc.InstallOnAccessDriver(new Message()).Result;
        }

        //JDIonDemand
        public IEnumerable<string> GetOnDemandExcludedPaths()
        {
            // The on-demand exclusion members mirror the on-access ones further down, except that
            // on-demand has no process list and no game-mode paths.
            return _svc.GetOnDemandExcludedPaths(new Message()).Result;
        }
        public IEnumerable<string> GetOnDemandExcludedFiles()
        {
            return _svc.GetOnDemandExcludedFiles(new Message()).Result;
        }
        public IEnumerable<string> GetOnDemandExcludedFolders()
        {
            return _svc.GetOnDemandExcludedFolders(new Message()).Result;
        }
        public bool AddFilesOnDemandExclusions(string file)
        {
            // Files and folders are added through separate members but removed through one,
            // RemovePathOnDemandExclusions, which tells them apart with isFile.
            return _svc.AddFilesOnDemandExclusions(file, new Message()).Result;
        }
        public bool AddFoldersOnDemandExclusions(string folder)
        {
            return _svc.AddFoldersOnDemandExclusions(folder, new Message()).Result;
        }
        public bool RemovePathOnDemandExclusions(string path, bool isFile)
        {
            return _svc.RemovePathOnDemandExclusions(path, isFile, new Message()).Result;
        }
        public string[] GetOnDemandFileExtensionsCustom()
        {
            return _svc.GetOnDemandFileExtensionsCustom(new Message()).Result;
        }
        public bool SetOnDemandFileExtensionsCustom(string[] extensions)
        {
            return _svc.SetOnDemandFileExtensionsCustom(extensions, new Message()).Result;
        }
        public bool SetOnDemandFileExtensionSelection(ScanFileExtensionSelection selection)
        {
            return _svc.SetOnDemandFileExtensionSelection(selection, new Message()).Result;
        }
        public ScanFileExtensionSelection GetOnDemandFileExtensionSelection()
        {
            return _svc.GetOnDemandFileExtensionSelection(new Message()).Result;
        }

        //JDIonAccess
        public IEnumerable<string> GetOnAccessExcludedPaths()
        {
            return _svc.GetOnAccessExcludedPaths(new Message()).Result;
        }
        public IEnumerable<string> GetOnAccessExcludedFiles()
        {
            return _svc.GetOnAccessExcludedFiles(new Message()).Result;
        }
        public IEnumerable<string> GetOnAccessExcludedFolders()
        {
            return _svc.GetOnAccessExcludedFolders(new Message()).Result;
        }
        public IEnumerable<string> GetOnAccessExcludedProcesses()
        {
            // Only the on-access side has a process exclusion list; it is added to and removed
            // from through AddProcessesOnAccessExclusions and RemoveProcessOnAccessExclusions.
            return _svc.GetOnAccessExcludedProcesses(new Message()).Result;
        }
        public bool AddFilesOnAccessExclusions(string file)
        {
            return _svc.AddFilesOnAccessExclusions(file, new Message()).Result;
        }
        public bool AddFoldersOnAccessExclusions(string folder)
        {
            return _svc.AddFoldersOnAccessExclusions(folder, new Message()).Result;
        }
        public bool AddProcessesOnAccessExclusions(string process)
        {
            return _svc.AddProcessesOnAccessExclusions(process, new Message()).Result;
        }
        public bool AddGameAdditionOrExclusion(string path, bool isAddition)
        {
            // RemoveGameAdditionOrExclusion takes the same path and isAddition pair. The stored
            // entries are read back through GetGameModeAdditionalPaths and
            // GetGameModeExcludedPaths.
            return _svc.AddGameAdditionOrExclusion(path, isAddition, new Message()).Result;
        }
        public bool RemovePathOnAccessExclusions(string path, bool isFile)
        {
            return _svc.RemovePathOnAccessExclusions(path, isFile, new Message()).Result;
        }
        public bool RemoveGameAdditionOrExclusion(string path, bool isAddition)
        {
            return _svc.RemoveGameAdditionOrExclusion(path, isAddition, new Message()).Result;
        }
        public IEnumerable<string> GetGameModeAdditionalPaths()
        {
            return _svc.GetGameModeAdditionalPaths(new Message()).Result;
        }
        public IEnumerable<string> GetGameModeExcludedPaths()
        {
            return _svc.GetGameModeExcludedPaths(new Message()).Result;
        }
        public bool RemoveProcessOnAccessExclusions(string process)
        {
            return _svc.RemoveProcessOnAccessExclusions(process, new Message()).Result;
        }
        public string[] GetOnAccessFileExtensionsCustom()
        {
            return _svc.GetOnAccessFileExtensionsCustom(new Message()).Result;
        }
        public bool SetOnAccessFileExtensionsCustom(string[] extensions, bool refreshScannerSelection)
        {
            // refreshScannerSelection is the one argument the on-access setter has beyond its
            // on-demand counterpart, SetOnDemandFileExtensionsCustom.
            return _svc.SetOnAccessFileExtensionsCustom(extensions, refreshScannerSelection, new Message()).Result;
        }
        public bool SetOnAccessFileExtensionSelection(ScanFileExtensionSelection selection)
        {
            return _svc.SetOnAccessFileExtensionSelection(selection, new Message()).Result;
        }

        public void SetScanCompleteNotifyFilter(string[] pathFilter, string[] extensionFilter)
        {
            // Both filter arrays go through as given. Nothing is returned, so the caller learns of
            // a failure only through an exception from Wait.
            _svc.SetScanCompleteNotifyFilter(pathFilter, extensionFilter, new Message()).Wait();
        }

        public ScanFileExtensionSelection GetOnAccessFileExtensionSelection()
        {
            return _svc.GetOnAccessFileExtensionSelection(new Message()).Result;
        }

        public bool SetOnAccessDefaultDetectedAction(PELSAREXScanAction action)
        {
            // The action value is forwarded unchanged. GetOnAccessDefaultDetectedAction reads back
            // whatever the service stored.
            return _svc.SetOnAccessDefaultDetectedAction(action, new Message()).Result;
        }
        public PELSAREXScanAction GetOnAccessDefaultDetectedAction()
        {
            return _svc.GetOnAccessDefaultDetectedAction(new Message()).Result;
        }
        public void StopPSVCForUpdates()
        {
            _svc.StopPSVCForUpdates(new Message()).Wait();
        }
        public AvOperationResult SetOnAccessApcEnabled(bool enable)
        {
            // On-access and on-demand APC are switched through separate members, and each returns
            // its own AvOperationResult.
            return _svc.SetOnAccessApcEnabled(enable, new Message()).Result;
        }
        public void RefreshApcKey()
        {
            _svc.RefreshApcKey(new Message()).Wait();
        }
        public AvOperationResult SetOnDemandApcEnabled(bool enable)
        {
            return _svc.SetOnDemandApcEnabled(enable, new Message()).Result;
        }
        public AvOperationResult SetOnAccessScanArchives(bool value)
        {
            return _svc.SetOnAccessScanArchives(value, new Message()).Result;
        }
        public AvOperationResult SetVerboseLoggingEnabled(bool value)
        {
            return _svc.SetVerboseLoggingEnabled(value, new Message()).Result;
        }
        public void RefreshApcMax()
        {
            _svc.RefreshApcMax(new Message()).Wait();
        }
        public DefinitionUpdateInterval GetDefinitionUpdateInterval()
        {
            // The getter and SetDefinitionUpdateInterval exchange the same
            // DefinitionUpdateInterval type; the setter reports only a bool.
            return _svc.GetDefinitionUpdateInterval(new Message()).Result;
        }
        public bool GetAutostartRealtimeScanner()
        {
            return _svc.GetAutostartRealtimeScanner(new Message()).Result;
        }
        public QuarantineRestoreInfo GetQuarantineFailoverLocation()
        {
            return _svc.GetQuarantineFailoverLocation(new Message()).Result;
        }
        public bool SetQuarantineFailoverLocation(string directory)
        {
            // Takes a bare directory string, while the getter returns a QuarantineRestoreInfo with
            // two separate locations.
            return _svc.SetQuarantineFailoverLocation(directory, new Message()).Result;
        }
        public bool SetDefinitionUpdateInterval(DefinitionUpdateInterval interval)
        {
            return _svc.SetDefinitionUpdateInterval(interval, new Message()).Result;
        }
        public AvOperationResult SetAutostartRealtimeScanner(bool value)
        {
            return _svc.SetAutostartRealtimeScanner(value, new Message()).Result;
        }
        /// <summary>
        /// Authenticate is not declared on IAntivirusService itself; it comes from the inherited
        /// IAuthenticatedService. The string is passed on unchanged.
        /// </summary>
        public Utilizr.IPC.AuthResult Authenticate(string s)
        {
            return _svc.Authenticate(s, new Message()).Result;
        }
        public void RefreshWscState()
        {
            _svc.RefreshWscState(new Message()).Wait();
        }
        public void ClearOnDemandItemsFound(Guid guid)
        {
            // This is the only member here that does not block on a task. The contract declares it
            // void, so there is nothing to wait on and no Message is sent.
            _svc.ClearOnDemandItemsFound(guid);
        }
    }

    /// <summary>
    /// Lets callers write svc.Wrapper().Method(...) on any IAntivirusService. Each call builds a
    /// new wrapper, which holds nothing but the reference.
    /// </summary>
    public static class AntivirusServiceExtensions
    {
        public static IAntivirusServiceWrapper Wrapper(this IAntivirusService svc)
        {
            return new IAntivirusServiceWrapper(svc);
        }
    }

    /// <summary>
    /// Mirror of IAntivirusServiceWrapper for the callback contract. Each method blocks on the
    /// callback's task, so the code raising a callback does not continue until that task completes
    /// or faults.
    /// </summary>
    public class IAntivirusServiceCallbackWrapper
    {
        private IAntivirusServiceCallbacks _cb;

        public IAntivirusServiceCallbackWrapper(IAntivirusServiceCallbacks callbacks)
        {
            this._cb = callbacks;
        }

        public void OnDemandScanProgressCallback(OnDemandScanProgressEventArgs systemScanProgressArgs)
        {
            // The wrapper's parameter name says system scan, but the argument is forwarded for any
            // on-demand progress.
            _cb.OnDemandScanProgressCallback(systemScanProgressArgs).Wait();
        }

        public void OnDemandScanItemFound(OnDemandScanItemFoundArgs item)
        {
            _cb.OnDemandScanItemFound(item).Wait();
        }

        public void OnDemandScanComplete(AvOperationResult item, Guid guid, PELSAREXOnDemandScanMode mode)
        {
            // The scan's Guid and PELSAREXOnDemandScanMode travel with the result, which lets a
            // receiver tell concurrent scans apart.
            _cb.OnDemandScanComplete(item, guid, mode).Wait();
        }

        public void SafeFileScanComplete(SafeFileNotificationArgs item)
        {
            _cb.SafeFileScanComplete(item).Wait();
        }

        public PELSAREXScanAction DummyRealtimeScannerFileDetectedCallback(ScanItemFoundArgs args, PELSAREXScanAction defaultAction)
        {
            // Result holds the caller until a PELSAREXScanAction comes back; defaultAction is sent
            // along with the item unchanged.
            return _cb.DummyRealtimeScannerFileDetectedCallback(args, defaultAction).Result;
        }

        public PELSAREXScanAction RealtimeScannerFileDetectedCallback(ScanItemFoundArgs args, int timeLimit)
        {
            // timeLimit is only forwarded. Nothing in this wrapper bounds the wait on Result,
            // which lasts as long as the callback task does.
            return _cb.RealtimeScannerFileDetectedCallback(args, timeLimit).Result;
        }

        public void BroadcastRealtimeStateFromService(bool isRealtimeEnabled, bool hideNotification, AvOperationResult resultInfo)
        {
            _cb.BroadcastRealtimeStateFromService(isRealtimeEnabled, hideNotification, resultInfo).Wait();
        }

        public void RealtimeScannerFileAutoHandledCallback(ScanItemFoundArgs args, PELSAREXScanAction withAction)
        {
            // This reports an action already taken, so unlike the two detection callbacks above it
            // returns nothing.
            _cb.RealtimeScannerFileAutoHandledCallback(args, withAction).Wait();

        }

        public void RemediationQuarantinedCallback(RemediationQuarantinedArgs args)
        {
            _cb.RemediationQuarantinedCallback(args).Wait();
        }

        public void QuarantineUpdatedCallback()
        {
            // No arguments are sent; the receiver gets only the signal that the quarantine
            // changed.
            _cb.QuarantineUpdatedCallback().Wait();
          
        }

        public void QuarantineDeleteProgressCallback(QuarantineProgressEventArgs args)
        {
            _cb.QuarantineDeleteProgressCallback(args).Wait();
         
        }

        public void QuarantineRestoreFailureCallback(QuarantineRestoreFailureEventArgs args)
        {
            _cb.QuarantineRestoreFailureCallback(args).Wait();
        }

        public void QuarantineRestoreProgressCallback(QuarantineProgressEventArgs args)
        {
            _cb.QuarantineRestoreProgressCallback(args).Wait();
        }

        public string QuarantineRemovableDriveItemRestoreCallback(QuarantineRemovableDriveItemRestoreEventArgs args)
        {
            // The only quarantine callback that returns a value: the string reply is handed back
            // through Result unchanged.
            return _cb.QuarantineRemovableDriveItemRestoreCallback(args).Result;
        }

        public void DefinitionUpdateStartedCallback()
        {
            _cb.DefinitionUpdateStartedCallback().Wait();
        }

        public void DefinitionUpdateFailedCallback(int error, string errorMessage)
        {
            _cb.DefinitionUpdateFailedCallback(error, errorMessage).Wait();
        }

        public void DefinitionUpdateCompletedCallback()
        {
            _cb.DefinitionUpdateCompletedCallback().Wait();
        }

        public void ApcActionNotification(ApcScanData apcScanData)
        {
            _cb.ApcActionNotification(apcScanData).Wait();
        }

        public void TestModeActivated()
        {
            _cb.TestModeActivated().Wait();
        }

        public void RebootRequired()
        {
            _cb.RebootRequired().Wait();
        }

        public void OnSDKDownloadProgress(double progress, SDKDownloader.SDKStatus text)
        {
            // Download progress and definition progress use the same double-plus-SDKStatus shape
            // but separate callbacks.
            _cb.OnSDKDownloadProgress(progress, text).Wait();
        }

        public void OnSDKDownloadComplete()
        {
            _cb.OnSDKDownloadComplete().Wait();
        }

        public void OnSDKDownloadError(string error, string stackTrace)
        {
            _cb.OnSDKDownloadError(error, stackTrace).Wait();
        }

        public void OnAviraDefinitionsProgress(double progress, SDKDownloader.SDKStatus text)
        {
            _cb.OnAviraDefinitionsProgress(progress, text).Wait();
        }

        public void OnAviraDefinitionsComplete()
        {
            _cb.OnAviraDefinitionsComplete().Wait();
        }

        public void OnAviraDefinitionsError(Exception ex)
        {
            // The Exception object itself is the argument, whereas OnSDKDownloadError sends the
            // message and stack trace as two strings.
            _cb.OnAviraDefinitionsError(ex).Wait();
        }
        public void OnGameModeChanged(bool inGameMode)
        {
            _cb.OnGameModeChanged(inGameMode).Wait();
        }

        public void OnRemovableMediaInserted(RemovableDriveConnectedEventArgs args)
        {
            _cb.OnRemovableMediaInserted(args).Wait();
        }
    }

    public static class AntivirusServiceCallbackExtensions
    {
        /// <summary>
        /// Same pattern as the service-side Wrapper extension, overloaded on the callback
        /// interface, so the compiler picks the overload by the receiver's type.
        /// </summary>
        public static IAntivirusServiceCallbackWrapper Wrapper(this IAntivirusServiceCallbacks cb)
        {
            return new IAntivirusServiceCallbackWrapper(cb);
        }
    }
}
