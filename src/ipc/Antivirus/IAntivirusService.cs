/*
 * Declares the antivirus IPC contract. IAntivirusService holds the calls made on the service,
 * IAntivirusServiceCallbacks holds the calls made on a callback receiver, and small data types
 * carry init options, restore locations and removable-drive details. Most service members return a
 * Task and take a trailing Message; a few status queries take none, and ClearOnDemandItemsFound is
 * declared void. PELSAREXOnDemandScanMode names three on-demand scan kinds, and an extension maps
 * each to display text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Avira.SavapiNET;
using AviraLib;
using AviraLib.RemediationSDK;
using GetText;
using SharedDesktop;
using UiPath.CoreIpc;
using Utilizr.IPC;

namespace Engine.Win.ipc.Antivirus
{
    /// <summary>
    /// All three flags default to false when left unset; the type only carries them to
    /// InitializeAntivirusSDK.
    /// </summary>
    public class InitAvSdkInfo
    {
        public bool EnableRealtime { get; set; }
        public bool HideRealtimeTrayNotification { get; set; }
        public bool ThrowOnError { get; set; }
    }

    

    /// <summary>
    /// Extends IAuthenticatedService, which supplies the Authenticate member the wrapper calls.
    /// Five members take no parameters at all: IsAntivirusInitialised, IsRealtimeEnabled,
    /// OnDemandItemsFound, IsUpdatingVirusDefinitions and GetApiVersion.
    /// </summary>
    public interface IAntivirusService : IAuthenticatedService
    {
        Task DownloadAviraSDK(bool downloadOnly, AviraSDK.DefinitionUpdateBehaviour definitionUpdateBehaviour, bool wipeCurrentSdk, Message msg);
        Task UpdateAviraDefinitions(Message msg);
        Task<AvOperationResult> InitializeAntivirusSDK(InitAvSdkInfo initInfo, Message msg);
        Task<AvOperationResult> ReloadAntivirusSDKWithDriverInstall(Message msg);
        Task TestReloadAntivirusEngine(Message msg);
        Task<bool> IsAntivirusInitialised();
        Task<AvOperationResult> EnableRealtimeScanner(bool broadcast, bool hideTrayNotification, bool validateAgainstAutostart, Message msg);
        Task<bool> GetAutostartRealtimeScanner(Message msg);
        Task<AvOperationResult> PauseRealtimeScanner(bool broadcast, bool forUpdate, bool suppressWscUpdate, Message msg);
        Task<bool> IsRealtimeEnabled();
        Task<bool> HasQuarantineItems(Message msg);
        Task<QuarantineItem[]> GetQuarantineItems(Message msg);
        Task<bool> DeleteQuarantineItems(List<QuarantineItem> items, Message msg);
        Task<bool> DeleteQuarantineItem(QuarantineItem item, Message msg);
        Task<bool> RestoreQuarantineItems(List<QuarantineItem> items, string userDesktopPath, Message msg);
        Task<bool> RestoreQuarantineItem(QuarantineItem item, string userDesktopPath, Message msg);
        Task<List<QuarantineResult>> MoveFilesToQuarantine(List<MoveQuarantineArgs> files, Message msg);
        Task<QuarantineResult> MoveFileToQuarantine(MoveQuarantineArgs file, Message msg);
        Task<QuarantineItem> CopyFileToQuarantine(string file, string threatName, string threatType, Message msg);
        Task SetScanCompleteNotifyFilter(string[] pathFilter, string[] extensionFilter, Message msg);
        Task<QuarantineRestoreInfo> GetQuarantineFailoverLocation(Message msg);
        Task<bool> SetQuarantineFailoverLocation(string directory, Message msg);
        Task<AvOperationResult> StartSystemScan(OnDemandScanInfo scanInfo, Message msg);
        Task<AvOperationResult> StartQuickScan(OnDemandScanInfo scanInfo, Message msg);
        Task<AvOperationResult> StartCustomScan(OnDemandScanInfo scanInfo, Message msg);
        /// <summary>
        /// OnDemandItemsFound takes no scan id, while ClearOnDemandItemsFound below takes a Guid.
        /// </summary>
        Task<bool> OnDemandItemsFound();
        /// <summary>
        /// Declared void rather than Task, so callers cannot await it and nothing is sent with a
        /// Message.
        /// </summary>
        void ClearOnDemandItemsFound(Guid guid);
        Task AbortAnyScan(Message msg);
        Task AbortParticularScan(Guid guid, Message msg);
        Task PauseResumeAnyScan(bool isPaused, Guid guid, Message msg);
        Task<bool> IsUpdatingVirusDefinitions();
        Task<bool> SetIdentity(int pid, Message msg);
        Task<DefintionsInfo> GetDefinitionVersion(Message msg);
        Task PerformDefinitionUpdate(Message msg);
        Task<Version> GetApiVersion();
        Task<bool> AttemptRepairScan(string file, Message msg);
        Task EnableFolderWatcher(bool enable, string userDownloadsPath, Message msg);
        Task<AvOperationResult> InstallOnAccessDriver(Message msg);

        //JDIonDemand
        Task<IEnumerable<string>> GetOnDemandExcludedPaths(Message msg);
        Task<IEnumerable<string>> GetOnDemandExcludedFiles(Message msg);
        Task<IEnumerable<string>> GetOnDemandExcludedFolders(Message msg);
        Task<bool> AddFilesOnDemandExclusions(string file, Message msg);
        Task<bool> AddFoldersOnDemandExclusions(string folder, Message msg);
        Task<bool> RemovePathOnDemandExclusions(string path, bool isFile, Message msg);
        Task<string[]> GetOnDemandFileExtensionsCustom(Message msg);
        Task<bool> SetOnDemandFileExtensionsCustom(string[] extensions, Message msg);
        Task<bool> SetOnDemandFileExtensionSelection(ScanFileExtensionSelection selection, Message msg);
        Task<ScanFileExtensionSelection> GetOnDemandFileExtensionSelection(Message msg);

        //JDIonAccess
        Task<IEnumerable<string>> GetOnAccessExcludedPaths(Message msg);
        Task<IEnumerable<string>> GetOnAccessExcludedFiles(Message msg);
        Task<IEnumerable<string>> GetOnAccessExcludedFolders(Message msg);
        Task<IEnumerable<string>> GetOnAccessExcludedProcesses(Message msg);
        Task<bool> AddFilesOnAccessExclusions(string file, Message msg);
        Task<bool> AddFoldersOnAccessExclusions(string folder, Message msg);
        Task<bool> AddProcessesOnAccessExclusions(string process, Message msg);
        /// <summary>
        /// RemoveGameAdditionOrExclusion takes the same path and isAddition pair. The stored
        /// entries are read back through GetGameModeAdditionalPaths and GetGameModeExcludedPaths.
        /// </summary>
        Task<bool> AddGameAdditionOrExclusion(string path, bool isAddition, Message msg);
        Task<bool> RemovePathOnAccessExclusions(string path, bool isFile, Message msg);
        Task<bool> RemoveGameAdditionOrExclusion(string path, bool isAddition, Message msg);
        Task<IEnumerable<string>> GetGameModeAdditionalPaths(Message msg);
        Task<IEnumerable<string>> GetGameModeExcludedPaths(Message msg);
        Task<bool> RemoveProcessOnAccessExclusions(string process, Message msg);
        Task<string[]> GetOnAccessFileExtensionsCustom(Message msg);
        Task<bool> SetOnAccessFileExtensionsCustom(string[] extensions, bool refreshScannerSelection, Message msg);
        Task<bool> SetOnAccessFileExtensionSelection(ScanFileExtensionSelection selection, Message msg);
        Task<ScanFileExtensionSelection> GetOnAccessFileExtensionSelection(Message msg);
        Task<bool> SetOnAccessDefaultDetectedAction(PELSAREXScanAction action, Message msg);
        Task<PELSAREXScanAction> GetOnAccessDefaultDetectedAction(Message msg);
        Task StopPSVCForUpdates(Message msg);
        Task<AvOperationResult> SetOnAccessApcEnabled(bool enable, Message msg);
        Task RefreshApcKey(Message msg);
        Task<AvOperationResult> SetOnDemandApcEnabled(bool enable, Message msg);
        Task<AvOperationResult> SetOnAccessScanArchives(bool value, Message msg);
        Task<AvOperationResult> SetVerboseLoggingEnabled(bool value, Message msg);
        Task RefreshApcMax(Message msg);
        Task<DefinitionUpdateInterval> GetDefinitionUpdateInterval(Message msg);
        
        Task<bool> SetDefinitionUpdateInterval(DefinitionUpdateInterval interval, Message msg);
        Task<AvOperationResult> SetAutostartRealtimeScanner(bool value, Message msg);

        Task RefreshWscState(Message msg);
    }

    /// <summary>
    /// Returned by GetQuarantineFailoverLocation with two independent strings, while
    /// SetQuarantineFailoverLocation accepts only a single directory.
    /// </summary>
    public class QuarantineRestoreInfo
    {
        public string DefaultDesktopDirectoryName { get; set; }
        public string UserSpecifiedRestoreLocation { get; set; }
    }

    /// <summary>
    /// Every member returns a Task. Exactly three return a value: two return a PELSAREXScanAction
    /// and QuarantineRemovableDriveItemRestoreCallback returns a string.
    /// </summary>
    public interface IAntivirusServiceCallbacks
    {
        Task OnDemandScanProgressCallback(OnDemandScanProgressEventArgs systemScanProgressArgs);
        Task OnDemandScanItemFound(OnDemandScanItemFoundArgs item);
        Task OnDemandScanComplete(AvOperationResult item, Guid guid, PELSAREXOnDemandScanMode mode);

        Task SafeFileScanComplete(SafeFileNotificationArgs item);
        /// <summary>
        /// Sends a defaultAction with the item, while RealtimeScannerFileDetectedCallback sends an
        /// int timeLimit instead.
        /// </summary>
        Task<PELSAREXScanAction> DummyRealtimeScannerFileDetectedCallback(ScanItemFoundArgs args, PELSAREXScanAction defaultAction);
        Task<PELSAREXScanAction> RealtimeScannerFileDetectedCallback(ScanItemFoundArgs args, int timeLimit);
        Task BroadcastRealtimeStateFromService(bool isRealtimeEnabled, bool hideNotification, AvOperationResult resultInfo);
        Task RealtimeScannerFileAutoHandledCallback(ScanItemFoundArgs args, PELSAREXScanAction withAction);
        Task RemediationQuarantinedCallback(RemediationQuarantinedArgs args);
        Task QuarantineUpdatedCallback();
        Task QuarantineDeleteProgressCallback(QuarantineProgressEventArgs args);
        Task QuarantineRestoreFailureCallback(QuarantineRestoreFailureEventArgs args);
        Task QuarantineRestoreProgressCallback(QuarantineProgressEventArgs args);
        /// <summary>
        /// The only callback whose reply is text; the synchronous wrapper returns that string
        /// unchanged.
        /// </summary>
        Task<string> QuarantineRemovableDriveItemRestoreCallback(QuarantineRemovableDriveItemRestoreEventArgs args);

        Task DefinitionUpdateStartedCallback();
        Task DefinitionUpdateFailedCallback(int error, string errorMessage);
        Task DefinitionUpdateCompletedCallback();
        Task ApcActionNotification(ApcScanData apcScanData);
        Task TestModeActivated();
        Task RebootRequired();

        /// <summary>
        /// SDK download and definition updates both report progress as a double plus an
        /// SDKDownloader.SDKStatus. Their errors differ: two strings for the download, an Exception
        /// for definitions.
        /// </summary>
        Task OnSDKDownloadProgress(double progress, SDKDownloader.SDKStatus text);
        Task OnSDKDownloadComplete();
        Task OnSDKDownloadError(string error, string stackTrace);

        Task OnAviraDefinitionsProgress(double progress, SDKDownloader.SDKStatus text);
        Task OnAviraDefinitionsComplete();
        Task OnAviraDefinitionsError(Exception ex);
        Task OnGameModeChanged(bool inGameMode);
        Task OnRemovableMediaInserted(RemovableDriveConnectedEventArgs args);
    }
	
	/// <summary>
	/// No values are assigned, so the members are 0, 1 and 2 in declaration order. Reordering them
	/// changes what any stored or serialized number maps to.
	/// </summary>
	public enum PELSAREXOnDemandScanMode
	{
		PELSAREX_SCAN_MODE_FAST,
		PELSAREX_SCAN_MODE_DEEP,
		PELSAREX_SCAN_MODE_CUSTOM
	}

	/// <summary>
	/// Supports both [Serializable] and DataContract serialization. Under DataContract only
	/// [DataMember] members are written, which here means both properties.
	/// </summary>
	[Serializable]
	[DataContract]
	public class RemovableDriveConnectedEventArgs
	{
		[DataMember]
		public string Model { get; set; }

		[DataMember]
		public string Path { get; set; }
	}

	public static class PELSAREXOnDemandScanModeExtensions
	{
		/// <summary>
		/// Maps each of the three modes to its own key passed to L._. Any other value, such as an
		/// integer cast to the enum, falls to default and returns string.Empty instead of throwing.
		/// </summary>
		public static string ToFriendlyScanName(this PELSAREXOnDemandScanMode mode)
		{
			switch (mode)
			{
				case PELSAREXOnDemandScanMode.PELSAREX_SCAN_MODE_FAST:
					return L._(T.Antivirus_Window_QuickScan);
				case PELSAREXOnDemandScanMode.PELSAREX_SCAN_MODE_DEEP:
					return L._(T.Antivirus_Window_FullScan);
				case PELSAREXOnDemandScanMode.PELSAREX_SCAN_MODE_CUSTOM:
					return L._(T.Antivirus_Window_CustomScan);
				default:
					return string.Empty;
			}
		}
	}
}
