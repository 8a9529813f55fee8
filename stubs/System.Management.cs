// Stand-in for WMI (System.Management): the machine's disk drives are JSON files (each with the
// drive's Model and Name, its mount path) in the folder of setting ENGINE_USB_DRIVES. Answers the
// disk drive, partition and logical disk queries, and watches the folder for new drives.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Utilizr.Info;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];
    }

    public class ManagementObjectSearcher
    {
        private const string ASSOCIATORS_OF = "ASSOCIATORS OF {";
        private const string PARTITION = ", Partition #0";
        private const string DISK = @"\\.\PHYSICALDRIVE";

        private class Drive
        {
            public string Model { get; set; }
            public string Name { get; set; }
        }

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        internal static string[] DriveFiles()
        {
            try
            {
                return Directory.GetFiles(AppInfo.SettingPath("ENGINE_USB_DRIVES", "usb-drives"), "*.json");
            }
            catch (DirectoryNotFoundException)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// A disk's DeviceID is \\.\PHYSICALDRIVE and its file name; its one partition's DeviceID is
        /// the file name and ", Partition #0". An ASSOCIATORS OF query names either by its object
        /// path, Class.DeviceID='…' with each backslash doubled.
        /// </summary>
        public IEnumerable<ManagementObject> Get()
        {
            var drives = DriveFiles().Select(f => (Id: Path.GetFileNameWithoutExtension(f), Drive: JsonConvert.DeserializeObject<Drive>(File.ReadAllText(f)))).ToList();
            if (!_query.StartsWith(ASSOCIATORS_OF))
            {
                return drives.Select(d => new ManagementObject(new Dictionary<string, object> { ["DeviceID"] = DISK + d.Id, ["Model"] = d.Drive.Model }));
            }

            var of = _query.Substring(ASSOCIATORS_OF.Length, _query.IndexOf('}') - ASSOCIATORS_OF.Length);
            if (_query.EndsWith("Win32_DiskDriveToDiskPartition"))
            {
                return drives.Where(d => of == $"Win32_DiskDrive.DeviceID='{(DISK + d.Id).Replace(@"\", @"\\")}'").Select(d => new ManagementObject(new Dictionary<string, object> { ["DeviceID"] = d.Id + PARTITION }));
            }
            return drives.Where(d => of == $"Win32_DiskPartition.DeviceID='{d.Id}{PARTITION}'").Select(d => new ManagementObject(new Dictionary<string, object> { ["Name"] = d.Drive.Name }));
        }
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
        }
    }

    public class WqlEventQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Raises EventArrived once for each drive file that appears, checking every WithinInterval.
    /// </summary>
    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery _query;
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            _query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            var known = ManagementObjectSearcher.DriveFiles();
            new Thread(() =>
            {
                while (!_stopped.WaitOne(_query.WithinInterval))
                {
                    var current = ManagementObjectSearcher.DriveFiles();
                    foreach (var added in current.Except(known))
                    {
                        EventArrived?.Invoke(this, new EventArrivedEventArgs());
                    }
                    known = current;
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _stopped.Set();
        }
    }
}
