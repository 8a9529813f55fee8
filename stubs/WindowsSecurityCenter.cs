// Stand-in for Windows Security Center, where an antivirus product reports whether its real-time
// protection is on and whether a scan left threats behind. The last report is kept in a JSON file
// (ENGINE_WSC_STATE, default "wsc-state.json" in the data directory) for a test or a person to read.
using System;
using System.IO;
using Newtonsoft.Json;
using Utilizr.Info;

namespace WindowsSecurityCenter
{
    public class ProductState
    {
        public bool Realtime { get; set; }
        public bool OnDemandItemsFound { get; set; }
        public DateTime ReportedUtc { get; set; }
    }

    public static class SecurityCenter
    {
        private static string StatePath => AppInfo.SettingPath("ENGINE_WSC_STATE", "wsc-state.json");

        public static void Report(bool realtime, bool onDemandItemsFound)
        {
            var state = new ProductState { Realtime = realtime, OnDemandItemsFound = onDemandItemsFound, ReportedUtc = DateTime.UtcNow };
            File.WriteAllText(StatePath, JsonConvert.SerializeObject(state, Formatting.Indented));
        }

        /// <summary>
        /// The last reported state, or null before the first report.
        /// </summary>
        public static ProductState Read()
        {
            return File.Exists(StatePath) ? JsonConvert.DeserializeObject<ProductState>(File.ReadAllText(StatePath)) : null;
        }
    }
}
