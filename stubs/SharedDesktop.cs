// Stand-in for the maker's SharedDesktop library: the English texts of the three scan kinds (T),
// and the analytics service (AppCenterHelper), whose events are written to the log.
using System.Collections.Generic;
using System.Linq;
using Utilizr.Logging;

namespace SharedDesktop
{
    public static class T
    {
        public const string Antivirus_Window_QuickScan = "Quick Scan";
        public const string Antivirus_Window_FullScan = "Full Scan";
        public const string Antivirus_Window_CustomScan = "Custom Scan";
    }

    public static class AppCenterHelper
    {
        public static void TrackEvent(string name, Dictionary<string, string> properties)
        {
            Log.Info("AppCenter", $"{name}: {string.Join(", ", (properties ?? new Dictionary<string, string>()).Select(p => $"{p.Key}={p.Value}"))}");
        }
    }
}
