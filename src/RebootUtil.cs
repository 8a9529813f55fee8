/*
 * Records that a reboot is pending by creating a flag file in the app data directory and asking
 * Windows to delete it at the next restart, so the flag lasts only until the machine reboots.
 * SetDriverUninstalledFlags does the same and also saves the on-access driver state as not
 * installed.
 */
using System;
using System.IO;
using AviraLib;
using Utilizr.FileSystem;
using Utilizr.Info;
using Utilizr.Logging;
using Utilizr.Windows;

namespace Engine.Win
{
    public static class RebootUtil
    {
        public static void SetDriverUninstalledFlags()
        {
            try
            {
                CreateRebootLockFile();
                Utilizr.Loadable<AviraLib.DriverState>.Instance.OnAccessDriverInstalled = false;
                Utilizr.Loadable<AviraLib.DriverState>.SaveInstance();
            }
            catch(Exception ex)
            {
                Utilizr.Logging.Log.Exception(ex);
            }
        }

        static string _lockFile = PathHelper.Combine(AppInfo.DataDirectory, "rebootMeNow");
        public static void CreateRebootLockFile()
        {
            try
            {
                // Dispose closes the handle at once, since only the file's existence is used. If
                // the file already exists, it is truncated.
                File.Create(_lockFile).Dispose();

                RequestLockFileDeleteOnReboot();
                Utilizr.Logging.Log.Info("RebootUtil", "Set lock to request a reboot.");
            }
            catch(Exception ex)
            {
                Utilizr.Logging.Log.Exception(ex);
            }
        }

        public static void RequestLockFileDeleteOnReboot()
        {
            try
            {
                // A null destination combined with MOVEFILE_DELAY_UNTIL_REBOOT schedules the file
                // for deletion at the next boot.
                Utilizr.Windows.Win32.MoveFileExW(_lockFile, null, Utilizr.Windows.Constants.MOVEFILE_DELAY_UNTIL_REBOOT);
            }
            catch (Exception ex)
            {
                Utilizr.Logging.Log.Exception(ex);
            }
        }

        public static bool RebootLockExists()
        {
            bool ret = File.Exists(_lockFile);
            if(ret)
            {
                RequestLockFileDeleteOnReboot();
            }
            return ret;
        }
    }
}
