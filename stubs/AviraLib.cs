// Stand-in for the maker's AviraLib library: the results, arguments and enums its antivirus
// engine exchanges with callers, and AviraSDK, which stands for the vendor's download and licence
// servers: downloads copy files from a source folder, and the licence server always refuses.
using System;
using System.IO;
using Utilizr.Async;
using Utilizr.Conversion;
using Utilizr.Info;

namespace AviraLib
{
    [Flags]
    public enum ErrorTypeFlag
    {
        None = 0,
        Generic = 1,
        LicenceDownloadFailure = 2,
        AntivirusEngineNotInitialised = 4,
        OnDemandScanAlreadyRunning = 8,
        OADriverInstallFailure = 16,
        OADriverInstallConflictDetected = 32,
        RebootForDrivers = 64,
        RebootForEngine = 128,
        MissingVdfs = 256
    }

    /// <summary>
    /// Carries a failure's message, not the exception, so it travels through the IPC contract.
    /// </summary>
    public class AvOperationResult
    {
        public ErrorTypeFlag ErrorFlags { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorDetail { get; set; }
        public bool IsCancelled { get; set; }
        public bool HasError => ErrorFlags != ErrorTypeFlag.None;
        public bool Successful => !HasError && !IsCancelled;

        public static AvOperationResult Success() => new AvOperationResult();

        public static AvOperationResult Cancelled() => new AvOperationResult { IsCancelled = true };

        public static AvOperationResult Failed(Exception ex, ErrorTypeFlag flags) => Failed(ex.Message, flags);

        public static AvOperationResult Failed(Exception ex, ErrorTypeFlag flags, string detail) => new AvOperationResult { ErrorFlags = flags, ErrorMessage = ex.Message, ErrorDetail = detail };

        public static AvOperationResult Failed(string message, ErrorTypeFlag flags) => new AvOperationResult { ErrorFlags = flags, ErrorMessage = message };
    }

    public enum PELSAREXScanAction
    {
        Default,
        Repair,
        Allow
    }

    public enum ScanFileExtensionSelection
    {
        All,
        Custom
    }

    /// <summary>
    /// The value is the number of hours between definition checks.
    /// </summary>
    public enum DefinitionUpdateInterval
    {
        Never = 0,
        Hourly = 1,
        Daily = 24
    }

    public class DefintionsInfo
    {
        public string VdfVersion { get; set; }
        public string RdfVersion { get; set; }
        public DateTime LastUpdatedUtc { get; set; }
        public DateTime LastCheckedUtc { get; set; }
        public bool Failed { get; set; }
    }

    public class OnDemandScanInfo
    {
        public Guid ScannerId { get; set; }
    }

    public class OnDemandScanProgressEventArgs
    {
    }

    public class ScanItemFoundArgs
    {
        public string FilePath { get; set; }
        public bool RepairRequired { get; set; }
    }

    public class OnDemandScanItemFoundArgs : ScanItemFoundArgs
    {
    }

    public class SafeFileNotificationArgs
    {
        public long CreationTimestamp { get; set; }
        public string FileName { get; set; }
        public int ModifiedTimestamp { get; set; }
    }

    public class ApcScanData
    {
    }

    public class ApcHelperUserInfo
    {
        public bool ApcMax { get; set; }
        public string PlanName { get; set; }
        public bool Paid { get; set; }
        public string UserId { get; set; }
        public string Email { get; set; }
        public string Version { get; set; }
    }

    public class NotificationFilter
    {
        public NotificationFilter(string[] paths, string[] extensions)
        {
        }
    }

    public class AntivirusInitLicenceDownloadException : Exception
    {
        public AntivirusInitLicenceDownloadException(string message) : base(message)
        {
        }
    }

    public static class SDKDownloader
    {
        public enum SDKStatus
        {
            DownloadingSdk,
            DownloadingDefinitions
        }
    }

    public static class AviraSDK
    {
        public enum DefinitionUpdateBehaviour
        {
            Skip,
            Update
        }

        public const string ProductId = "engine-desktop";

        internal static string SdkFolder => AppInfo.SettingPath("ENGINE_SDK_DIR", "sdk");

        internal static string DefinitionsFolder => AppInfo.SettingPath("ENGINE_DEFINITIONS_DIR", "definitions");

        private static string SdkSource => AppInfo.SettingPath("ENGINE_SDK_SOURCE", "update-server/sdk");

        public static string RemediationLicenceKeyPath => Path.Combine(SdkFolder, "remediation.key");

        public static void WipeSDK()
        {
            if (Directory.Exists(SdkFolder))
            {
                Directory.Delete(SdkFolder, true);
            }
            Directory.CreateDirectory(SdkFolder);
        }

        /// <summary>
        /// The definitions come along unless downloadOnly is set or the behaviour skips them.
        /// </summary>
        public static void BeginDownloadSDK(bool downloadOnly, Action<double, SDKDownloader.SDKStatus> progress, Action<Exception> error, System.Action complete, DefinitionUpdateBehaviour behaviour)
        {
            BeginDownload(() =>
            {
                Download(SdkSource, SdkFolder, progress, SDKDownloader.SDKStatus.DownloadingSdk);
                if (!downloadOnly && behaviour == DefinitionUpdateBehaviour.Update)
                {
                    DownloadDefinitions(progress);
                }
            }, error, complete);
        }

        public static void UpdateAviraDefinitions(Action<double, SDKDownloader.SDKStatus> progress, Action<Exception> error, System.Action complete)
        {
            BeginDownload(() => DownloadDefinitions(progress), error, complete);
        }

        /// <summary>
        /// The licence server refuses every request.
        /// </summary>
        public static void UpdateAviraLicenceFile(bool force)
        {
            throw new AntivirusInitLicenceDownloadException("The licence server refused the licence request.");
        }

        public static void EnsureVdfFilesExist()
        {
        }

        public static void RefetchEngine()
        {
        }

        /// <summary>
        /// Runs the download in the background; it ends in either error or complete.
        /// </summary>
        private static void BeginDownload(System.Action download, Action<Exception> error, System.Action complete)
        {
            AsyncHelper.BeginExecute(() =>
            {
                try
                {
                    download();
                }
                catch (Exception ex)
                {
                    error?.Invoke(ex);
                    return;
                }
                complete?.Invoke();
            });
        }

        private static void DownloadDefinitions(Action<double, SDKDownloader.SDKStatus> progress)
        {
            Download(AppInfo.SettingPath("ENGINE_DEFINITIONS_SOURCE", "update-server/definitions"), DefinitionsFolder, progress, SDKDownloader.SDKStatus.DownloadingDefinitions);
            AntivirusConfig.Instance.DefinitionsCheckedUtc = DateTime.UtcNow.ToUnixTimestamp();
            AntivirusConfig.SaveInstance();
        }

        private static void Download(string source, string target, Action<double, SDKDownloader.SDKStatus> progress, SDKDownloader.SDKStatus status)
        {
            var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            for (var i = 0; i < files.Length; i++)
            {
                var destination = Path.Combine(target, Path.GetRelativePath(source, files[i]));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(files[i], destination, true);
                progress?.Invoke((i + 1) / (double)files.Length, status);
            }
        }
    }
}

namespace AviraLib.RemediationSDK
{
    public class RemediationArgs
    {
        public string InfectedFilePath { get; set; }
        public string DetectionName { get; set; }
        public string DetectionType { get; set; }

        public static RemediationArgs MalwareSpecificRemediation(string savapiVersion, string vdfVersion, string detectionName, string detectionType, string infectedFilePath, bool triggeredViaOnAccess)
        {
            return new RemediationArgs();
        }
    }

    public class RemediationQuarantinedArgs
    {
    }
}
