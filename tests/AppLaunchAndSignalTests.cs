/*
 * Tests how the service side launches the desktop app and how the engine process signals that it
 * is running or has stopped. WriteApp places a shell script at the app's path that appends each
 * launch's arguments, one line per launch, to a record file. Launches waits until that file holds
 * enough lines, so each assertion sees how many launches happened and which switches they were
 * given. The last test installs and starts the engine, then follows the ServiceRunning and
 * ShutdownService handles through one start and stop.
 */
using System;
using System.IO;
using Branding.Desktop;
using Engine.Win;
using SSCore.User;
using Utilizr;
using Utilizr.Info;
using Xunit;

namespace Engine.Tests
{
    public class AppLaunchAndSignalTests
    {
        /// <summary>
        /// The app path is the brand name from Config plus .exe in the app directory; WriteApp
        /// writes there and each test deletes it again.
        /// </summary>
        private static string AppPath => Path.Combine(AppInfo.AppDirectory, Loadable<Config>.Instance.BrandName + ".exe");

        /// <summary>
        /// Puts an app at its path that appends its switches, one launch a line, to the returned file.
        /// </summary>
        private static string WriteApp()
        {
            // Each call gets a new GUID-named record, so launches from different tests are kept
            // apart.
            var record = Path.Combine(AppInfo.DataDirectory, "app-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(AppPath, $"#!/bin/sh\necho \"$@\" >> \"{record}\"\n");
            // The script needs the user execute bit to be started as a program.
            File.SetUnixFileMode(AppPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return record;
        }

        private static string[] Launches(string record, int count)
        {
            // The wait's answer is ignored, so if it gives up, the shorter content is returned and
            // the caller's check fails on it.
            TestEngine.WaitFor(() => File.Exists(record) && File.ReadAllLines(record).Length >= count);
            return File.ReadAllLines(record);
        }

        [Fact]
        public void LaunchAppStartsTheAppForStartupHidingItsUiForOemOrPaid()
        {
            var options = Loadable<InstallOptions>.Instance;
            var account = Loadable<Account>.Instance;
            // The original OEM and paid flags are saved so that the finally block can restore
            // them.
            bool oem = options.OEM, paid = account.IsPaid;
            var record = WriteApp();
            try
            {
                Assert.True(ServiceSideAppLauncher.LaunchApp(true, false, true));
                // The test expects the starting state to be neither OEM nor paid, which passes
                // only --startup. OEM and then a paid account each add --no-ui.
                Assert.Equal(new[] { "--startup" }, Launches(record, 1));
                options.OEM = true;
                Assert.True(ServiceSideAppLauncher.LaunchApp(true, false, true));
                Assert.Equal("--startup --no-ui", Launches(record, 2)[1]);
                options.OEM = false;
                account.IsPaid = true;
                Assert.True(ServiceSideAppLauncher.LaunchApp(true, false, true));
                Assert.Equal("--startup --no-ui", Launches(record, 3)[2]);
            }
            finally
            {
                options.OEM = oem;
                account.IsPaid = paid;
                File.Delete(AppPath);
            }
        }

        [Fact]
        public void LaunchAppAnswersFalseWithoutTheApp()
        {
            File.Delete(AppPath);

            Assert.False(ServiceSideAppLauncher.LaunchApp(true, false, true));
        }

        [Fact]
        public void LaunchAppTriesAgainWhileNoAppProcessAppears()
        {
            var record = WriteApp();
            try
            {
                // The extra true argument makes LaunchApp launch again while no app process
                // appears, and the script leaves none, so three launches are recorded.
                Assert.True(ServiceSideAppLauncher.LaunchApp(true, false, true, true));
                Assert.Equal(3, Launches(record, 3).Length);
            }
            finally
            {
                File.Delete(AppPath);
            }
        }

        [Fact]
        public void EngineOpensTheAppAtOnceWhenAskedAndASecondProcessSeesItRunningAndShutsItDown()
        {
            // ServiceRunning is reset first so that the wait below only succeeds on a signal from
            // this start.
            ServiceMutex.ServiceRunning.Reset();
            var record = WriteApp();
            try
            {
                EngineProcess.Install();
                var stops = EngineProcess.Stops();
                ServiceUtil.StartWindowsService(forceNoClientDelay: true, openInSystemTrayOnly: false);

                Assert.True(ServiceMutex.ServiceRunning.WaitOne(20000));
                // One empty line means the app was started once with no switches, within four
                // seconds.
                Assert.True(TestEngine.WaitFor(() => File.Exists(record) && File.ReadAllLines(record).Length == 1, 4000));
                Assert.Equal(new[] { "" }, File.ReadAllLines(record));
                // Setting ShutdownService asks the running engine to stop, and the stop count must
                // rise by exactly one.
                ServiceMutex.ShutdownService.Set();
                Assert.True(TestEngine.WaitFor(() => !ServiceUtil.IsRunning()));
                Assert.Equal(stops + 1, EngineProcess.Stops());
            }
            finally
            {
                File.Delete(AppPath);
                EngineProcess.Remove();
            }
        }
    }
}
