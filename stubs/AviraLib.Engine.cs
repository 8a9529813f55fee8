// Stand-in for the maker's AviraLib antivirus engine: the engine object, on-demand scans, the
// downloads folder watcher, quarantine and remediation. A plain stand-in: the licence server always
// refuses, so the engine is never built and nothing here is reached past that refusal; only the
// definitions' dates and the API version answer for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avira.Managed.Remediation;
using Avira.SavapiNET;
using AviraLib.RemediationSDK;
using Utilizr.Conversion;

namespace AviraLib
{
    public struct ScanResult
    {
        public ScanStatus ScanAnswer { get; set; }
    }

    public class Antivirus
    {
        public Antivirus(string productId, string remediationLicenceKeyPath, ApcHelperUserInfo apcUserInfo, bool withRealtimeSupport, int maxDetection, bool hasReduxAccount, int testModeDetectionThreshold, Action<RemediationArgs, RemediationResult> remediationTracking, Action<RemediationQuarantinedArgs> remediationQuarantined)
        {
        }

        public event EventHandler DefinitionsUpdated;
        public event EventHandler TestModeActivated;
        public event EventHandler OADriverError;

        public RemediationHelper RemediationHelper { get; } = new RemediationHelper();
        public Quarantine Quarantine { get; } = new Quarantine();
        public bool InitialisedWithRealtimeSupport { get; }
        public bool EnableRealtimeScanningUnsafe { get; set; }
        public bool EnableRealtimeScanningSafe { get; set; }
        public bool IsRealtimeScannerEnabled { get; }
        public bool IsUpdatingDefinitions { get; }
        public WaitHandle UpdatingDone { get; } = new ManualResetEvent(true);
        public bool IsPendingEngineReload { get; }
        public NotificationFilter NotificationFilter { get; set; }
        public bool LimitedApcScans { get; set; }
        public bool EnableArchiveScanning { get; set; }
        public bool EnableVerboseLogging { get; set; }
        public bool EnableApcScanning { get; set; }
        public Func<ScanItemFoundArgs, int, PELSAREXScanAction> RealtimeVirusFoundHandler { get; set; }
        public Action<ScanItemFoundArgs, PELSAREXScanAction> RealtimeVirusFoundAutoHandled { get; set; }
        public Action<SafeFileNotificationArgs> SafeFileScanCompleteHandler { get; set; }
        public Action<ApcScanData> ApcAction { get; set; }

        public static Version GetApiVersion() => new Version(Savapi.Version);

        public static DateTime GetDatabaseLastUpdateUtc()
        {
            var folder = new DirectoryInfo(AviraSDK.DefinitionsFolder);
            return folder.Exists ? folder.EnumerateFiles("*", SearchOption.AllDirectories).Select(f => f.LastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max() : DateTime.MinValue;
        }

        public static DateTime GetDatabaseLastCheckedUtc() => AntivirusConfig.Instance.DefinitionsCheckedUtc.ToDateTime(DateTimeKind.Utc);

        public string GetDatabaseVersion() => null;

        public void Initialize()
        {
        }

        public void ReloadEngine()
        {
        }

        public IAsyncResult BeginUninitialize() => null;

        public void EndUninitialize(IAsyncResult result)
        {
        }

        public void SetApcInfo(bool canUseApc, string productId, ApcHelperUserInfo userInfo)
        {
        }

        public ScanResult? ScanFile(string file, bool repair) => null;

        public void UpdateVirusDefinitions()
        {
        }
    }

    public class RemediationHelper
    {
        public string GetDatabaseVersion() => null;

        public void Update(bool force)
        {
        }

        public void RunRemediation(RemediationArgs args)
        {
        }
    }

    public class OnDemandScanManager
    {
        public OnDemandScanManager(Antivirus antivirus, string version)
        {
        }

        public event EventHandler<OnDemandScanProgressEventArgs> ScannerProgress;
        public event EventHandler<OnDemandScanItemFoundArgs> ScannerFoundItem;

        public bool OnAnyDemandScanRunning { get; }

        public IAsyncResult BeginQuickScan(OnDemandScanInfo info, AsyncCallback callback) => null;

        public IAsyncResult BeginFullSystemScan(OnDemandScanInfo info, AsyncCallback callback) => null;

        public IAsyncResult BeginCustomScan(OnDemandScanInfo info, AsyncCallback callback) => null;

        public void EndQuickScan(IAsyncResult result)
        {
        }

        public void EndFullSystemScan(IAsyncResult result)
        {
        }

        public void EndCustomScan(IAsyncResult result)
        {
        }

        public bool IsScanAborted(Guid id) => false;

        public bool HasAnyItemsFound() => false;

        public void ClearOnDemandItemsFound(Guid id)
        {
        }

        public void AbortScan(Guid id)
        {
        }

        public void AbortAnyScan()
        {
        }

        public void PauseResumeScan(bool isPaused, Guid id)
        {
        }

        public void SetOnDemandApcEnabled(bool enabled)
        {
        }
    }

    public class FolderWatcher
    {
        public FolderWatcher(Antivirus antivirus, string folder)
        {
        }

        public event EventHandler<ScanItemFoundArgs> VirusFound;

        public bool Enabled { get; set; }

        public void Stop()
        {
        }
    }

    public enum QuarantineProgressMode
    {
        Delete,
        Restore
    }

    public class QuarantineItem
    {
        public string FileName { get; set; }
        public string OriginalPath { get; set; }
        public bool SuppressClientGuiRefresh { get; set; }

        public void Delete()
        {
        }

        public void Restore(string userDesktop, Func<string, string, string> askRestoreLocation)
        {
        }
    }

    public class QuarantineResult
    {
        public QuarantineResult(bool success, QuarantineItem item, bool suppressClientGuiRefresh)
        {
            Success = success;
            Item = item;
            SuppressClientGuiRefresh = suppressClientGuiRefresh;
        }

        public bool Success { get; set; }
        public QuarantineItem Item { get; set; }
        public bool SuppressClientGuiRefresh { get; set; }
    }

    public class MoveQuarantineArgs
    {
        public string File { get; set; }
        public string ThreatName { get; set; }
        public string ThreatType { get; set; }
        public bool TriggeredViaOnAccess { get; set; }
        public bool SuppressClientGuiRefresh { get; set; }
    }

    public class QuarantineProgressEventArgs
    {
        public QuarantineProgressEventArgs(QuarantineItem item, QuarantineProgressMode mode, double progress, bool success)
        {
            Item = item;
            Mode = mode;
            Progress = progress;
            Success = success;
        }

        public QuarantineItem Item { get; set; }
        public QuarantineProgressMode Mode { get; set; }
        public double Progress { get; set; }
        public bool Success { get; set; }
    }

    public class QuarantineRestoreFailureEventArgs
    {
        public QuarantineRestoreFailureEventArgs(int failCount)
        {
            FailCount = failCount;
        }

        public int FailCount { get; set; }
    }

    public class QuarantineRemovableDriveItemRestoreEventArgs
    {
        public QuarantineRemovableDriveItemRestoreEventArgs(string restoreLocation, string failoverLocation)
        {
            RestoreLocation = restoreLocation;
            FailoverLocation = failoverLocation;
        }

        public string RestoreLocation { get; set; }
        public string FailoverLocation { get; set; }
    }

    public class Quarantine
    {
        public const string DesktopRestoreDirName = "Restored from quarantine";

        public List<QuarantineItem> GetQuarantimeItems() => new List<QuarantineItem>();

        public QuarantineResult MoveFileToQuarantine(string file, string threatName, string threatType, bool sizeCheckedByCaller, bool suppressClientGuiRefresh) => null;

        public QuarantineItem CopyFileToQuarantine(string file, string threatName, string threatType, bool sizeCheckedByCaller) => null;

        public bool QuarantineMovedRebootFiles() => false;
    }
}
