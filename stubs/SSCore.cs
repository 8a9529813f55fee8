// Stand-in for the maker's SSCore library: the app identity (SSApp) and the signed-in user's
// account. Account stands for the billing and sign-in servers: it answers an unpaid account and
// reads no file; only a caller in the same process can change what it says.
using System;
using Utilizr;

namespace SSCore
{
    public class SSApp
    {
        public const string VERSION_STRING = "1.0.0";

        public static SSApp Instance { get; } = new SSApp();

        public string ServiceName => "EngineService";
    }
}

namespace SSCore.User
{
    public class Account : Loadable<Account>
    {
        protected override bool LoadsFromFile => false;

        public bool IsPaid { get; set; }
        public bool IsFreeScanTrial { get; set; } = true;
        public bool CanUseApc { get; set; }
        public bool ApcMax { get; set; }
        public bool IsExpiredEvaluation { get; set; }
        public string PlanName { get; set; } = "Free";
        public DateTime? PlanExpires { get; set; }
        public string SoftwareId { get; set; } = "free";
        public int TestModeDetectionThreshold { get; set; }

        public string ApcKey()
        {
            return string.Empty;
        }
    }

    public class Details : Loadable<Details>
    {
        public string EmailAddress { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
    }

    public class InstallOptions : Loadable<InstallOptions>
    {
        public bool OEM { get; set; }
        public int MaxDetection { get; set; }
    }

    public class Settings : Loadable<Settings>
    {
        public bool EnableVerboseLogging { get; set; }
        public bool OnAccessScannerScanArchives { get; set; }
        public bool OnAccessScanCloudFiles { get; set; }
    }

    public class Updates : Loadable<Updates>
    {
        public bool IsUpdating { get; set; }
    }
}
