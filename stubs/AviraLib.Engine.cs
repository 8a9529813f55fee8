// Stand-in for the maker's AviraLib antivirus engine: the engine object, on-demand scans, the
// downloads folder watcher, quarantine and remediation. Its scanner flags the EICAR test file and
// nothing else; quarantined files are kept in a folder under the data directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Avira.Managed.Remediation;
using Avira.SavapiNET;
using AviraLib.RemediationSDK;
using Newtonsoft.Json;
using Utilizr.Async;
using Utilizr.Conversion;
using Utilizr.Info;

namespace AviraLib
{
    public struct ScanResult
    {
        public ScanStatus ScanAnswer { get; set; }
        public string ThreatName { get; set; }
    }

    public class Antivirus
    {
        private const string EICAR_MARKER = "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!";
        private const int EICAR_MAX_FILE_BYTES = 128;
        private const string EICAR_THREAT_NAME = "EICAR-Test-File";

        private readonly ManualResetEvent _updatingDone = new ManualResetEvent(true);
        private bool _canUseApc;
        private ApcHelperUserInfo _apcUserInfo;

        public Antivirus(string productId, string remediationLicenceKeyPath, ApcHelperUserInfo apcUserInfo, bool withRealtimeSupport, int maxDetection, bool hasReduxAccount, int testModeDetectionThreshold, Action<RemediationArgs, RemediationResult> remediationTracking, Action<RemediationQuarantinedArgs> remediationQuarantined)
        {
            _apcUserInfo = apcUserInfo;
            InitialisedWithRealtimeSupport = withRealtimeSupport;
            RemediationHelper = new RemediationHelper(this, remediationTracking);
        }

        public event EventHandler DefinitionsUpdated;
        public event EventHandler TestModeActivated;
        public event EventHandler OADriverError;

        public RemediationHelper RemediationHelper { get; }
        public Quarantine Quarantine { get; } = new Quarantine();
        public bool InitialisedWithRealtimeSupport { get; }
        public bool EnableRealtimeScanningUnsafe { get; set; }
        public bool IsRealtimeScannerEnabled => EnableRealtimeScanningUnsafe;
        public bool IsUpdatingDefinitions => !_updatingDone.WaitOne(0);
        public WaitHandle UpdatingDone => _updatingDone;
        public bool IsPendingEngineReload { get; private set; }
        public NotificationFilter NotificationFilter { get; set; }
        public bool LimitedApcScans { get; set; }
        public bool EnableArchiveScanning { get; set; }
        public bool EnableVerboseLogging { get; set; }
        public bool EnableApcScanning { get; set; }
        public Func<ScanItemFoundArgs, int, PELSAREXScanAction> RealtimeVirusFoundHandler { get; set; }
        public Action<ScanItemFoundArgs, PELSAREXScanAction> RealtimeVirusFoundAutoHandled { get; set; }
        public Action<SafeFileNotificationArgs> SafeFileScanCompleteHandler { get; set; }
        public Action<ApcScanData> ApcAction { get; set; }

        public bool EnableRealtimeScanningSafe
        {
            get => EnableRealtimeScanningUnsafe;
            set => EnableRealtimeScanningUnsafe = value;
        }

        public static Version GetApiVersion() => new Version(Savapi.Version);

        public static DateTime GetDatabaseLastUpdateUtc()
        {
            var folder = new DirectoryInfo(AviraSDK.DefinitionsFolder);
            return folder.Exists ? folder.EnumerateFiles("*", SearchOption.AllDirectories).Select(f => f.LastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max() : DateTime.MinValue;
        }

        public static DateTime GetDatabaseLastCheckedUtc() => AntivirusConfig.Instance.DefinitionsCheckedUtc.ToDateTime(DateTimeKind.Utc);

        public string GetDatabaseVersion() => GetDatabaseLastUpdateUtc().ToString("yyyy.M.d.Hmm", CultureInfo.InvariantCulture);

        public void Initialize()
        {
            AviraSDK.EnsureVdfFilesExist();
        }

        public void ReloadEngine()
        {
            Initialize();
            IsPendingEngineReload = false;
        }

        public IAsyncResult BeginUninitialize() => AsyncHelper.BeginExecute(() => EnableRealtimeScanningUnsafe = false);

        public void EndUninitialize(IAsyncResult result) => AsyncHelper.EndExecute(result);

        public void SetApcInfo(bool canUseApc, string productId, ApcHelperUserInfo userInfo)
        {
            _canUseApc = canUseApc;
            _apcUserInfo = userInfo;
        }

        /// <summary>
        /// Flags the EICAR test file (at most 128 bytes holding the test string); the test file
        /// cannot be repaired, so repair changes nothing. No result for a file it cannot read.
        /// </summary>
        public ScanResult? ScanFile(string file, bool repair)
        {
            try
            {
                var length = new FileInfo(file).Length;
                var infected = length > 0 && length <= EICAR_MAX_FILE_BYTES && File.ReadAllText(file).Contains(EICAR_MARKER);
                return new ScanResult { ScanAnswer = infected ? ScanStatus.Infected : ScanStatus.Clean, ThreatName = infected ? EICAR_THREAT_NAME : null };
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        public void UpdateVirusDefinitions()
        {
            _updatingDone.Reset();
            AviraSDK.UpdateAviraDefinitions(null, ex => _updatingDone.Set(), () =>
            {
                IsPendingEngineReload = true;
                _updatingDone.Set();
                DefinitionsUpdated?.Invoke(this, EventArgs.Empty);
            });
        }
    }

    /// <summary>
    /// The sample collection comes with the virus definitions here: it has their version and is
    /// updated with them.
    /// </summary>
    public class RemediationHelper
    {
        private readonly Antivirus _antivirus;
        private readonly Action<RemediationArgs, RemediationResult> _tracking;

        public RemediationHelper(Antivirus antivirus, Action<RemediationArgs, RemediationResult> tracking)
        {
            _antivirus = antivirus;
            _tracking = tracking;
        }

        public string GetDatabaseVersion() => _antivirus.GetDatabaseVersion();

        public void Update(bool force)
        {
        }

        /// <summary>
        /// The stand-in's malware table is empty, so no malware-specific routine starts.
        /// </summary>
        public void RunRemediation(RemediationArgs args)
        {
            _tracking?.Invoke(args, new RemediationResult { Result = RemediationStartResult.NotStarted, WasInMalwareTable = false });
        }
    }

    public class OnDemandScanManager
    {
        private const int PAUSE_POLL_MS = 200;

        private readonly Antivirus _antivirus;
        private readonly object _lock = new object();
        private readonly HashSet<Guid> _running = new HashSet<Guid>();
        private readonly HashSet<Guid> _aborted = new HashSet<Guid>();
        private readonly HashSet<Guid> _paused = new HashSet<Guid>();
        private readonly HashSet<Guid> _withItems = new HashSet<Guid>();
        private bool _apcEnabled;

        public OnDemandScanManager(Antivirus antivirus, string version)
        {
            _antivirus = antivirus;
        }

        public event EventHandler<OnDemandScanProgressEventArgs> ScannerProgress;
        public event EventHandler<OnDemandScanItemFoundArgs> ScannerFoundItem;

        public bool OnAnyDemandScanRunning
        {
            get { lock (_lock) return _running.Count > 0; }
        }

        public IAsyncResult BeginQuickScan(OnDemandScanInfo info, AsyncCallback callback) => BeginScan(info, callback, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        public IAsyncResult BeginFullSystemScan(OnDemandScanInfo info, AsyncCallback callback) => BeginScan(info, callback, DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).Select(d => d.RootDirectory.FullName).ToArray());

        public IAsyncResult BeginCustomScan(OnDemandScanInfo info, AsyncCallback callback) => BeginScan(info, callback, info.Paths ?? new string[0]);

        public void EndQuickScan(IAsyncResult result) => AsyncHelper.EndExecute(result);

        public void EndFullSystemScan(IAsyncResult result) => AsyncHelper.EndExecute(result);

        public void EndCustomScan(IAsyncResult result) => AsyncHelper.EndExecute(result);

        public bool IsScanAborted(Guid id)
        {
            lock (_lock) return _aborted.Contains(id);
        }

        public bool HasAnyItemsFound()
        {
            lock (_lock) return _withItems.Count > 0;
        }

        public void ClearOnDemandItemsFound(Guid id)
        {
            lock (_lock) _withItems.Remove(id);
        }

        public void AbortScan(Guid id)
        {
            lock (_lock) _aborted.Add(id);
        }

        public void AbortAnyScan()
        {
            lock (_lock) _aborted.UnionWith(_running);
        }

        public void PauseResumeScan(bool isPaused, Guid id)
        {
            lock (_lock)
            {
                if (isPaused) _paused.Add(id);
                else _paused.Remove(id);
            }
        }

        public void SetOnDemandApcEnabled(bool enabled)
        {
            _apcEnabled = enabled;
        }

        private bool IsPaused(Guid id)
        {
            lock (_lock) return _paused.Contains(id);
        }

        private IAsyncResult BeginScan(OnDemandScanInfo info, AsyncCallback callback, params string[] roots)
        {
            var id = info.ScannerId;
            lock (_lock) _running.Add(id);
            return AsyncHelper.BeginExecute(() =>
            {
                try
                {
                    var excluded = Filter.GetOnDemandExcludedPaths();
                    var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
                    var scanned = 0;
                    foreach (var file in roots.SelectMany(r => Directory.EnumerateFiles(r, "*", options)))
                    {
                        while (IsPaused(id) && !IsScanAborted(id))
                        {
                            Thread.Sleep(PAUSE_POLL_MS);
                        }
                        if (IsScanAborted(id))
                        {
                            return;
                        }
                        if (excluded.Any(p => file.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }
                        var result = _antivirus.ScanFile(file, false);
                        ScannerProgress?.Invoke(this, new OnDemandScanProgressEventArgs { ScannerId = id, CurrentFile = file, FilesScanned = ++scanned });
                        if (result?.ScanAnswer == ScanStatus.Infected)
                        {
                            lock (_lock) _withItems.Add(id);
                            ScannerFoundItem?.Invoke(this, new OnDemandScanItemFoundArgs { ScannerId = id, FilePath = file, ThreatName = result.Value.ThreatName });
                        }
                    }
                }
                finally
                {
                    lock (_lock) _running.Remove(id);
                }
            }, callback);
        }
    }

    public class FolderWatcher
    {
        private readonly Antivirus _antivirus;
        private readonly FileSystemWatcher _watcher;

        public FolderWatcher(Antivirus antivirus, string folder)
        {
            _antivirus = antivirus;
            _watcher = new FileSystemWatcher(folder);
            _watcher.Created += OnFileChanged;
            _watcher.Changed += OnFileChanged;
        }

        public event EventHandler<ScanItemFoundArgs> VirusFound;

        public bool Enabled
        {
            get => _watcher.EnableRaisingEvents;
            set => _watcher.EnableRaisingEvents = value;
        }

        public void Stop()
        {
            Enabled = false;
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            var result = _antivirus.ScanFile(e.FullPath, false);
            if (result?.ScanAnswer == ScanStatus.Infected)
            {
                VirusFound?.Invoke(this, new ScanItemFoundArgs { FilePath = e.FullPath, ThreatName = result.Value.ThreatName });
            }
        }
    }

    public enum QuarantineProgressMode
    {
        Delete,
        Restore
    }

    /// <summary>
    /// A quarantined file is kept as &lt;Id&gt; in the quarantine folder, with this item beside it
    /// as &lt;Id&gt;.json.
    /// </summary>
    public class QuarantineItem
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public string OriginalPath { get; set; }
        public string ThreatName { get; set; }
        public string ThreatType { get; set; }
        public bool SuppressClientGuiRefresh { get; set; }

        private string StoredPath => Path.Combine(Quarantine.Folder, Id);

        public void Delete()
        {
            File.Delete(StoredPath);
            File.Delete(StoredPath + ".json");
        }

        /// <summary>
        /// Back to where it came from; when that folder is gone (a removed drive),
        /// askRestoreLocation(original folder, failover folder) picks the folder, and null means
        /// the failover folder: the configured one, else a folder on the user's desktop.
        /// </summary>
        public void Restore(string userDesktop, Func<string, string, string> askRestoreLocation)
        {
            var folder = Path.GetDirectoryName(OriginalPath);
            if (!Directory.Exists(folder))
            {
                var failover = AntivirusConfig.Instance.QuarantineFailoverLocation ?? Path.Combine(userDesktop, Quarantine.DesktopRestoreDirName);
                folder = askRestoreLocation(folder, failover) ?? failover;
                Directory.CreateDirectory(folder);
            }
            File.Move(StoredPath, Path.Combine(folder, FileName));
            File.Delete(StoredPath + ".json");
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

        internal static string Folder => AppInfo.SettingPath("ENGINE_QUARANTINE_DIR", "quarantine");

        public List<QuarantineItem> GetQuarantimeItems()
        {
            return Directory.Exists(Folder)
                ? Directory.GetFiles(Folder, "*.json").Select(f => JsonConvert.DeserializeObject<QuarantineItem>(File.ReadAllText(f))).ToList()
                : new List<QuarantineItem>();
        }

        public QuarantineResult MoveFileToQuarantine(string file, string threatName, string threatType, bool sizeCheckedByCaller, bool suppressClientGuiRefresh)
        {
            var item = Store(file, threatName, threatType, suppressClientGuiRefresh);
            File.Delete(file);
            return new QuarantineResult(true, item, suppressClientGuiRefresh);
        }

        public QuarantineItem CopyFileToQuarantine(string file, string threatName, string threatType, bool sizeCheckedByCaller)
        {
            return Store(file, threatName, threatType, false);
        }

        /// <summary>
        /// Files move into quarantine at once here; none waits for a reboot.
        /// </summary>
        public bool QuarantineMovedRebootFiles() => false;

        private static QuarantineItem Store(string file, string threatName, string threatType, bool suppressClientGuiRefresh)
        {
            var item = new QuarantineItem
            {
                Id = Guid.NewGuid().ToString("N"),
                FileName = Path.GetFileName(file),
                OriginalPath = Path.GetFullPath(file),
                ThreatName = threatName,
                ThreatType = threatType,
                SuppressClientGuiRefresh = suppressClientGuiRefresh
            };
            Directory.CreateDirectory(Folder);
            File.Copy(file, Path.Combine(Folder, item.Id));
            File.WriteAllText(Path.Combine(Folder, item.Id + ".json"), JsonConvert.SerializeObject(item));
            return item;
        }
    }
}
