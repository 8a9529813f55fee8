// Stand-in for the maker's Utilizr.VPN library: the kill switch's types and the Windows Filtering
// Platform filters it sets. The filter set is recorded (whether blocking is on, the allowed hosts and
// address ranges), not applied: nothing is blocked here.
using System.IO;
using Newtonsoft.Json;
using Utilizr.Info;

namespace Utilizr.VPN
{
    public class HostEntry
    {
        public string HostName { get; set; }
        public string Address { get; set; }
    }

    public class ADDR_AND_MASK
    {
        public string Address { get; set; }
        public string Mask { get; set; }
    }

    public class KillSwitchStatusResult
    {
        public bool Enabled { get; set; }
        public HostEntry[] HostEntries { get; set; }
        public ADDR_AND_MASK[] RemoteAddrs { get; set; }
        public ADDR_AND_MASK[] LocalAddrs { get; set; }
    }

    /// <summary>
    /// One filter-engine session: its filters end with it unless they were made persistent, which
    /// keeps them in a file (setting ENGINE_KILLSWITCH_FILE) the next session starts from.
    /// </summary>
    public class KillSwitch
    {
        private readonly object _lock = new object();
        private KillSwitchStatusResult _status;

        public KillSwitch()
        {
            var file = FilePath;
            _status = File.Exists(file)
                ? JsonConvert.DeserializeObject<KillSwitchStatusResult>(File.ReadAllText(file))
                : new KillSwitchStatusResult();
        }

        private static string FilePath => AppInfo.SettingPath("ENGINE_KILLSWITCH_FILE", "killswitch-filters.json");

        public KillSwitchStatusResult Status
        {
            get
            {
                lock (_lock)
                {
                    return _status;
                }
            }
        }

        /// <summary>
        /// An enabled kill switch keeps its filter set unless forceNewConfig replaces it.
        /// </summary>
        public void Enable(HostEntry[] hostEntries, ADDR_AND_MASK[] remoteAddrs, ADDR_AND_MASK[] localAddrs, bool persistReboot, bool forceNewConfig)
        {
            lock (_lock)
            {
                if (_status.Enabled && !forceNewConfig)
                {
                    return;
                }

                _status = new KillSwitchStatusResult
                {
                    Enabled = true,
                    HostEntries = hostEntries,
                    RemoteAddrs = remoteAddrs,
                    LocalAddrs = localAddrs
                };
                if (persistReboot)
                {
                    File.WriteAllText(FilePath, JsonConvert.SerializeObject(_status));
                }
                else
                {
                    File.Delete(FilePath);
                }
            }
        }

        public void Disable()
        {
            lock (_lock)
            {
                _status = new KillSwitchStatusResult();
                File.Delete(FilePath);
            }
        }
    }
}
