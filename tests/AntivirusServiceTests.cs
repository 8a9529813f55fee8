/*
 * Drives the antivirus service's IPC wrapper from tests. Each test sends its calls through Ask,
 * which runs one lambda inside TestEngine.Call and returns what the wrapper answered. The tests
 * add and remove on-demand and on-access exclusions and read them back, and check that the
 * on-access filter follows those changes. They also change extension, action and update settings,
 * check that exclusions are still there after the engine restarts, and check how scan, quarantine
 * and realtime calls answer after the licence download fails. Several tests save settings they
 * change and set them back at the end.
 */
using System;
using System.IO;
using System.Linq;
using AviraLib;
using Engine.Win.ipc.Antivirus;
using Xunit;

namespace Engine.Tests
{
    public class AntivirusServiceTests
    {
        /// <summary>
        /// The lambda stores the wrapper's reply in answer, which is then returned. If Call never
        /// invokes the lambda, the caller gets default(T), such as false for a bool or null for an
        /// array.
        /// </summary>
        internal static T Ask<T>(Func<IAntivirusServiceWrapper, T> ask)
        {
            T answer = default;
            TestEngine.Call<IAntivirusService>(svc => answer = ask(svc.Wrapper()));
            return answer;
        }

        [Fact]
        public void OnDemandExclusionsAreKept()
        {
            var file = "/srv/t3-od/a.exe";
            var folder = "/srv/t3-od/dir";

            // The two adds are joined with &&, so the folder is only added when the file add
            // answers true, and a false from either call fails the assertion.
            Assert.True(Ask(w => w.AddFilesOnDemandExclusions(file) && w.AddFoldersOnDemandExclusions(folder)));
            Assert.Contains(file, Ask(w => w.GetOnDemandExcludedFiles()));
            Assert.Contains(folder, Ask(w => w.GetOnDemandExcludedFolders()));
            // The paths list only has to contain the file and the folder, so exclusions left by
            // other tests do not break this check.
            Assert.Superset(new[] { file, folder }.ToHashSet(), Ask(w => w.GetOnDemandExcludedPaths()).ToHashSet());
            // The flag is true for the file and false for the folder, matching the kind each path
            // was added as, and both removals must answer true.
            Assert.True(Ask(w => w.RemovePathOnDemandExclusions(file, true) && w.RemovePathOnDemandExclusions(folder, false)));
            Assert.DoesNotContain(folder, Ask(w => w.GetOnDemandExcludedPaths()));

            // The custom extensions are stored before the selection is switched to Custom, and
            // both are then read back unchanged.
            Assert.True(Ask(w => w.SetOnDemandFileExtensionsCustom(new[] { ".t3" }) && w.SetOnDemandFileExtensionSelection(ScanFileExtensionSelection.Custom)));
            Assert.Equal(new[] { ".t3" }, Ask(w => w.GetOnDemandFileExtensionsCustom()));
            Assert.Equal(ScanFileExtensionSelection.Custom, Ask(w => w.GetOnDemandFileExtensionSelection()));
            // The selection is set back to All, but the answer is not checked, so a failure here
            // does not fail the test.
            Ask(w => w.SetOnDemandFileExtensionSelection(ScanFileExtensionSelection.All));
        }

        [Fact]
        public void OnAccessExclusionsAreKeptAndAllowTheirPaths()
        {
            // The folder is added as %T3_OA%/dir and expected back as /srv/t3-oa/dir, so the
            // stored folder is the path expanded from this variable.
            Environment.SetEnvironmentVariable("T3_OA", "/srv/t3-oa");
            var file = "/srv/t3-oa/a.exe";
            var process = "/srv/t3-oa/tool";
            // The current default action is saved so that it can be put back at the end of the
            // test.
            var action = Ask(w => w.GetOnAccessDefaultDetectedAction());

            Assert.True(Ask(w => w.AddFilesOnAccessExclusions(file) && w.AddFoldersOnAccessExclusions("%T3_OA%/dir") && w.AddProcessesOnAccessExclusions(process)));
            Assert.Contains(file, Ask(w => w.GetOnAccessExcludedFiles()));
            Assert.Contains("/srv/t3-oa/dir", Ask(w => w.GetOnAccessExcludedFolders()));
            Assert.Contains(process, Ask(w => w.GetOnAccessExcludedProcesses()));
            // The filter is asked directly. The excluded file matches itself, and
            // /srv/t3-oa/dir/b.exe matches because it lies under the excluded folder.
            Assert.True(Filter.IsWhitelistedOnAccessPath(file) && Filter.IsWhitelistedOnAccessPath("/srv/t3-oa/dir/b.exe"));
            // The folder is removed using the same unexpanded %T3_OA%/dir text it was added with.
            Assert.True(Ask(w => w.RemovePathOnAccessExclusions(file, true) && w.RemovePathOnAccessExclusions("%T3_OA%/dir", false) && w.RemoveProcessOnAccessExclusions(process)));
            // Neither path matches after the removals, so a removal reaches the filter as well as
            // the stored lists.
            Assert.False(Filter.IsWhitelistedOnAccessPath(file) || Filter.IsWhitelistedOnAccessPath("/srv/t3-oa/dir/b.exe"));
            Assert.DoesNotContain(process, Ask(w => w.GetOnAccessExcludedProcesses()));

            Assert.True(Ask(w => w.SetOnAccessFileExtensionsCustom(new[] { ".t3" }, true) && w.SetOnAccessFileExtensionSelection(ScanFileExtensionSelection.Custom)));
            Assert.Equal(new[] { ".t3" }, Ask(w => w.GetOnAccessFileExtensionsCustom()));
            Assert.Equal(ScanFileExtensionSelection.Custom, Ask(w => w.GetOnAccessFileExtensionSelection()));
            Assert.True(Ask(w => w.SetOnAccessDefaultDetectedAction(PELSAREXScanAction.Allow)));
            Assert.Equal(PELSAREXScanAction.Allow, Ask(w => w.GetOnAccessDefaultDetectedAction()));
            // This restores the selection and the saved action. Because of &&, the action is only
            // restored when setting the selection answers true.
            Ask(w => w.SetOnAccessFileExtensionSelection(ScanFileExtensionSelection.All) && w.SetOnAccessDefaultDetectedAction(action));
        }

        [Fact]
        public void RemovingAPathThatIsNotExcludedAnswersFalse()
        {
            // A folder is added so that a removal naming it as the wrong kind can be shown to fail
            // while the entry stays.
            Ask(w => w.AddFoldersOnDemandExclusions("/srv/t3-kept"));

            Assert.False(Ask(w => w.RemovePathOnDemandExclusions("/srv/t3-never", false)));
            // The true flag removes a file entry, but /srv/t3-kept was added as a folder, so the
            // call answers false and the folder is still listed at the end.
            Assert.False(Ask(w => w.RemovePathOnDemandExclusions("/srv/t3-kept", true)));
            Assert.False(Ask(w => w.RemovePathOnAccessExclusions("/srv/t3-never", true)));
            Assert.False(Ask(w => w.RemoveProcessOnAccessExclusions("/srv/t3-never")));
            Assert.Contains("/srv/t3-kept", Ask(w => w.GetOnDemandExcludedFolders()));
        }

        [Fact]
        public void ExclusionsSurviveANewServiceFromTheirFile()
        {
            // The answers of the adds are not asserted; the reads after the restart confirm them.
            Ask(w => w.AddFoldersOnDemandExclusions("/srv/t3-persist") && w.AddProcessesOnAccessExclusions("/srv/t3-persist/tool"));

            // The engine is restarted and the settings instance is reloaded, so the reads below
            // depend on what was written to the settings file.
            TestEngine.Restart();
            FilterSettings.ReloadInstance();

            Assert.Contains("/srv/t3-persist", File.ReadAllText(FilterSettings.FilePath));
            Assert.Contains("/srv/t3-persist", Ask(w => w.GetOnDemandExcludedFolders()));
            Assert.Contains("/srv/t3-persist/tool", Ask(w => w.GetOnAccessExcludedProcesses()));
        }

        [Fact]
        public void SettingsAnswerAsTheServiceSays()
        {
            // The current values are read first so that the finally block can put them back even
            // when an assertion fails.
            var interval = Ask(w => w.GetDefinitionUpdateInterval());
            var autostart = Ask(w => w.GetAutostartRealtimeScanner());
            var restore = Ask(w => w.GetQuarantineFailoverLocation()).UserSpecifiedRestoreLocation;
            try
            {
                // Autostart is set to the opposite of its current value, so reading it back proves
                // a change whatever state it started in.
                Assert.True(Ask(w => w.SetDefinitionUpdateInterval(DefinitionUpdateInterval.Daily) && w.SetAutostartRealtimeScanner(!autostart).Successful && w.SetQuarantineFailoverLocation("/srv/t3-restore")));
                Assert.Equal(DefinitionUpdateInterval.Daily, Ask(w => w.GetDefinitionUpdateInterval()));
                Assert.Equal(!autostart, Ask(w => w.GetAutostartRealtimeScanner()));
                var info = Ask(w => w.GetQuarantineFailoverLocation());
                Assert.Equal("/srv/t3-restore", info.UserSpecifiedRestoreLocation);
                // The test never sets the default desktop folder name; it must equal
                // Quarantine.DesktopRestoreDirName.
                Assert.Equal(Quarantine.DesktopRestoreDirName, info.DefaultDesktopDirectoryName);

                // These four setters are only checked for success. Nothing reads them back and the
                // finally block does not restore them.
                Assert.True(Ask(w => w.SetOnAccessApcEnabled(true).Successful && w.SetOnDemandApcEnabled(true).Successful
                    && w.SetOnAccessScanArchives(true).Successful && w.SetVerboseLoggingEnabled(true).Successful));
            }
            finally
            {
                // This is joined with &&, so the later settings are only restored when the earlier
                // ones answer true.
                Ask(w => w.SetDefinitionUpdateInterval(interval) && w.SetAutostartRealtimeScanner(autostart).Successful && w.SetQuarantineFailoverLocation(restore));
            }
        }

        [Fact]
        public void TheLicenceRefusalKeepsTheEngineDown()
        {
            // A real temporary file gives the quarantine calls something to move or copy, so the
            // test can show that the file stays where it is.
            var file = Path.GetTempFileName();
            var scan = new OnDemandScanInfo { ScannerId = Guid.NewGuid() };

            // Initialising with an empty InitAvSdkInfo answers LicenceDownloadFailure, and all
            // three scan starts answer with the same flag.
            Assert.Equal(ErrorTypeFlag.LicenceDownloadFailure, Ask(w => w.InitializeAntivirusSDK(new InitAvSdkInfo())).ErrorFlags);
            Assert.All(Ask(w => new[] { w.StartQuickScan(scan), w.StartSystemScan(scan), w.StartCustomScan(scan) }),
                r => Assert.Equal(ErrorTypeFlag.LicenceDownloadFailure, r.ErrorFlags));
            // Enabling and pausing realtime report AntivirusEngineNotInitialised rather than the
            // licence flag.
            Assert.Equal(ErrorTypeFlag.AntivirusEngineNotInitialised, Ask(w => w.EnableRealtimeScanner(true, false, false)).ErrorFlags);
            Assert.Equal(ErrorTypeFlag.AntivirusEngineNotInitialised, Ask(w => w.PauseRealtimeScanner(true, false, false)).ErrorFlags);
            // The six queries are joined with ||, so the assertion fails if any one of them
            // answers true.
            Assert.False(Ask(w => w.IsAntivirusInitialised() || w.IsRealtimeEnabled() || w.HasQuarantineItems() || w.AttemptRepairScan(file) || w.OnDemandItemsFound() || w.IsUpdatingVirusDefinitions()));
            Assert.Empty(Ask(w => w.GetQuarantineItems()));
            // Both quarantine calls answer null, and the file still exists afterwards.
            Assert.Null(Ask(w => w.MoveFileToQuarantine(new MoveQuarantineArgs { File = file, ThreatName = "t3" })));
            Assert.Null(Ask(w => w.CopyFileToQuarantine(file, "t3", "t3")));
            Assert.True(File.Exists(file));
            Assert.True(Ask(w => w.GetDefinitionVersion()).Failed);
            File.Delete(file);
        }

        [Fact]
        public void ScanKindsHaveTheirEnglishNames()
        {
            Assert.Equal("Quick Scan", PELSAREXOnDemandScanMode.PELSAREX_SCAN_MODE_FAST.ToFriendlyScanName());
            Assert.Equal("Full Scan", PELSAREXOnDemandScanMode.PELSAREX_SCAN_MODE_DEEP.ToFriendlyScanName());
            Assert.Equal("Custom Scan", PELSAREXOnDemandScanMode.PELSAREX_SCAN_MODE_CUSTOM.ToFriendlyScanName());
            // A value outside the three named modes gives an empty name.
            Assert.Empty(((PELSAREXOnDemandScanMode)9).ToFriendlyScanName());
        }
    }
}
