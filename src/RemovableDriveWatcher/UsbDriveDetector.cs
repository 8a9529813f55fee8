/*
 * Finds disk drives that expose a partition and a logical disk through WMI, and raises
 * DriveInserted when a new one appears. The constructor stores a first snapshot in UsbDrives.
 * SubscribeToInsertion starts a WMI creation-event watcher. Its handler runs on a background task:
 * it waits, re-reads the drive list, compares it with the snapshot by Name, and replaces the
 * snapshot. _drivesLock makes these compare-and-replace passes run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Engine.Win.ipc.Antivirus;
using Utilizr.Async;
using Utilizr.Logging;

namespace Engine.Win.RemovableDriveWatcher
{
    public class UsbDriveDetector
    {
        public event EventHandler<RemovableDriveConnectedEventArgs> DriveInserted;

        private const int NOTIFICATION_DELAY = 10000;

        /// <summary>
        /// Guards the read, compare and replace of UsbDrives in DriveInsertEvent; the constructor
        /// and the public setter do not take it.
        /// </summary>
        private readonly object _drivesLock = new object();

        public UsbDriveDetector()
        {
            UsbDrives = GetAvailableUsbDrives();
        }

        /// <summary>
        /// Returns the first result the query yields, or null when it yields none; further results
        /// are not enumerated.
        /// </summary>
        private ManagementObject GetFirst(ManagementObjectSearcher searcher)
        {
            foreach (ManagementObject queryObj in searcher.Get())
            {
                return queryObj;
            }

            return null;
        }

        public List<UsbDrive> GetAvailableUsbDrives()
        {
            var result = new List<UsbDrive>();
            var searchAll = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject queryObj in searchAll.Get())
            {
                // DeviceID contains backslashes, which must be doubled inside a WQL string
                // literal, so \\.\PHYSICALDRIVE1 becomes \\\\.\\PHYSICALDRIVE1 before it goes into
                // the query.
                var partitionSearcher = new ManagementObjectSearcher(
                    string.Format("ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{0}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition",
                        queryObj["DeviceID"].ToString().Replace("\\", "\\\\")));
                // Only the first partition, and then only its first logical disk, are used. A disk
                // with several volumes gives one entry, and a disk with no partition or no logical
                // disk gives none.
                var partition = GetFirst(partitionSearcher);

                if (partition != null)
                {
                    //Get Removable Disk Drive
                    var logicalDiskSearcher = new ManagementObjectSearcher(
                        string.Format(
                            "ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{0}'}} WHERE ResultClass = Win32_LogicalDisk",
                            partition["DeviceID"]));
                    var logicalDrive = GetFirst(logicalDiskSearcher);

                    if (logicalDrive != null)
                    {
                        // Name is the logical disk name, such as E:, and serves as the key
                        // DriveInsertEvent uses to spot new drives.
                        var d = new UsbDrive(logicalDrive["Name"].ToString());
                        d.Model = queryObj["Model"].ToString();
                        result.Add(d);
                    }
                }
            }

            return result;
        }

        public void SubscribeToInsertion()
        {
            // watch for usb drives
            var options = new ConnectionOptions();
            options.EnablePrivileges = true;
            var scope = new ManagementScope("root\\CIMV2", options);
            var query = new WqlEventQuery();
            query.EventClassName = "__InstanceCreationEvent";
            // WMI checks for new Win32_DiskDrive instances at this one-second interval.
            query.WithinInterval = new TimeSpan(0, 0, 1);
            query.Condition = @"TargetInstance ISA 'Win32_DiskDrive'";
            var watcher = new ManagementEventWatcher(scope, query);

            try
            {
                watcher.EventArrived += DriveInsertEvent;
                watcher.Start();
            }
            catch (Exception ex)
            {
                // If attaching the handler or starting fails, the watcher is stopped and no insert
                // events arrive; the error is only logged.
                Log.Exception(ex);
                watcher.Stop();
            }
        }

        private void DriveInsertEvent(object sender, EventArrivedEventArgs e)
        {
            AsyncHelper.BeginExecute(() =>
            {
                // The whole scan waits NOTIFICATION_DELAY before it starts, so the event is raised
                // well after the WMI notification.
                Sleeper.Sleep(NOTIFICATION_DELAY);

                try
                {
                    lock (_drivesLock)
                    {
                        var drives = GetAvailableUsbDrives();

                        // Picks the first drive whose Name is absent from the previous snapshot,
                        // so at most one DriveInserted fires per pass.
                        var newDrive = drives.FirstOrDefault((d) => !UsbDrives.Any(x => x.Name == d.Name));

                        if (newDrive != null)
                        {
                            // The path gets a trailing separator, so a drive named E: is reported
                            // as E:\ on Windows.
                            OnDriveInserted(newDrive.Name + System.IO.Path.DirectorySeparatorChar, newDrive.Model);
                        }

                        // The snapshot is replaced even when nothing new was found, so removed
                        // drives drop out. A second new drive found in the same pass is already in
                        // the snapshot and is not reported later.
                        UsbDrives = drives;
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }, null, false);
        }

        /// <summary>
        /// Virtual so a subclass can change how insertion is reported; the base raises
        /// DriveInserted with the path and model.
        /// </summary>
        protected virtual void OnDriveInserted(string path, string model)
        {
            this.DriveInserted?.Invoke(this, new RemovableDriveConnectedEventArgs() { Path = path, Model = model });
        }

        public List<UsbDrive> UsbDrives { get; set; }


    }
}
