// Stand-in for the maker's AviraLib on-access driver handling: the kernel driver is an entry in
// the Windows service manager stand-in, installed with a setup log in the data directory; and the
// check for other antivirus products, which looks for their scanner programs on the PATH.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Utilizr;
using Utilizr.Info;

namespace AviraLib
{
    public class DriverState : Loadable<DriverState>
    {
        public bool OnAccessDriverInstalled { get; set; }
        public bool ForcedUpdateCompleteV9 { get; set; }
    }

    public class DriverInstallationException : Exception
    {
        public DriverInstallationException(int errorCode, Exception inner) : base($"The on-access driver could not be installed (error {errorCode}).", inner)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public class DriverConflictException : Exception
    {
        public DriverConflictException(string message) : base(message)
        {
        }

        public string Software { get; } = ConflictingAntivirusCheck.GetInstalledKnownAVs();
    }

    public class DriverRebootRequiredException : Exception
    {
        public DriverRebootRequiredException(string message) : base(message)
        {
        }
    }

    public static class DriverInstaller
    {
        private const string DRIVER_SERVICE_NAME = "OnAccessFilterDriver";
        private const int INSTALL_ATTEMPTS = 3;
        private const int RETRY_DELAY_MS = 500;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_GEN_FAILURE = 31;

        private static string SetupLogPath => Path.Combine(AppInfo.DataDirectory, "driver-setup.log");

        public static bool IsDriverServiceInstalled() => ServiceController.GetServices().Any(s => s.ServiceName == DRIVER_SERVICE_NAME);

        public static void InstallOADriverWithRetry()
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    ServiceController.Install(DRIVER_SERVICE_NAME, null);
                    WriteSetupLog($"Install attempt {attempt}: driver service registered");
                    break;
                }
                catch (Exception ex)
                {
                    WriteSetupLog($"Install attempt {attempt} failed: {ex.Message}");
                    if (attempt == INSTALL_ATTEMPTS)
                    {
                        throw new DriverInstallationException(ex is UnauthorizedAccessException || ex is IOException ? ERROR_ACCESS_DENIED : ERROR_GEN_FAILURE, ex);
                    }
                    Thread.Sleep(RETRY_DELAY_MS);
                }
            }
            DriverState.Instance.OnAccessDriverInstalled = true;
            DriverState.Instance.ForcedUpdateCompleteV9 = true;
            DriverState.SaveInstance();
        }

        /// <summary>
        /// The stand-in driver is never loaded, so removing it needs no reboot.
        /// </summary>
        public static void UninstallOADriver(out bool rebootRequired)
        {
            ServiceController.Uninstall(DRIVER_SERVICE_NAME);
            WriteSetupLog("Driver service removed");
            rebootRequired = false;
        }

        public static string CollectAmsSetupLogContent() => File.Exists(SetupLogPath) ? File.ReadAllText(SetupLogPath) : string.Empty;

        private static void WriteSetupLog(string line)
        {
            File.AppendAllText(SetupLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
    }

    public static class ConflictingAntivirusCheck
    {
        private const string AVIRA_SCANNER = "avira-scan";

        private static readonly (string Name, string Program)[] KNOWN_AVS =
        {
            ("Avira", AVIRA_SCANNER),
            ("ClamAV", "clamscan")
        };

        public static IEnumerable<string> GetInstalledKnownAvList() => KNOWN_AVS.Where(av => FindProgram(av.Program) != null).Select(av => av.Name).ToList();

        public static string GetInstalledKnownAVs() => string.Join(", ", GetInstalledKnownAvList());

        public static bool HasAviraInstall(out string path)
        {
            path = FindProgram(AVIRA_SCANNER);
            return path != null;
        }

        private static string FindProgram(string program)
        {
            return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(dir => Path.Combine(dir, program))
                .FirstOrDefault(File.Exists);
        }
    }
}
