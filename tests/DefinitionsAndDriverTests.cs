/*
 * Drives definition and SDK downloads, on-access driver installs, reboot markers and Security
 * Center refreshes through the antivirus service, with sources and targets redirected by
 * environment variables. The constructor subscribes to the service's callbacks and queues each
 * event in arrival order as a progress number, "complete", "error" or "reboot", and Dispose
 * unsubscribes, so tests can assert the exact sequence. OnCleanMachine wraps the driver tests: it
 * clears the reboot marker, the driver entry and DriverState before and after, installs once more,
 * and restores the pending-deletes file. NewFolder, With and the log helpers are shared with the
 * crash report tests.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using AviraLib;
using Engine.Win;
using Engine.Win.ipc.Antivirus;
using Engine.Win.wsc;
using Utilizr.Info;
using Utilizr.Logging;
using WindowsSecurityCenter;
using Xunit;

namespace Engine.Tests
{
    public class DefinitionsAndDriverTests : IDisposable
    {
        /// <summary>
        /// The queue is concurrent because the callbacks can add events while the test polls it
        /// with Contains.
        /// </summary>
        private readonly ConcurrentQueue<object> _events = new ConcurrentQueue<object>();

        private static AntivirusServiceCallbacks Callbacks => AntivirusServiceCallbacks.Instance;
        private static string Marker => Path.Combine(AppInfo.DataDirectory, "rebootMeNow");
        private static string PendingDeletes => Path.Combine(AppInfo.DataDirectory, "pending-deletes.txt");
        private static string DriverEntry => Path.Combine(AppInfo.DataDirectory, "services", "OnAccessFilterDriver.json");
        /// <summary>
        /// This gives the log's length so far; LogSince later returns only the text appended after
        /// it.
        /// </summary>
        internal static int LogLength => File.Exists(Log.LogFile) ? File.ReadAllText(Log.LogFile).Length : 0;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with an empty queue and
        /// its own handlers.
        /// </summary>
        public DefinitionsAndDriverTests()
        {
            Callbacks.AviraDefinitionsProgress += OnProgress;
            Callbacks.AviraDefinitionsComplete += OnComplete;
            Callbacks.AviraDefinitionsError += OnError;
            Callbacks.SDKDownloadProgress += OnProgress;
            Callbacks.SDKDownloadComplete += OnComplete;
            Callbacks.SDKDownloadError += OnSdkError;
            Callbacks.RebootRequiredReceived += OnReboot;
        }

        /// <summary>
        /// Callbacks is one shared instance, so handlers left attached would keep filling the
        /// queues of finished tests.
        /// </summary>
        public void Dispose()
        {
            Callbacks.AviraDefinitionsProgress -= OnProgress;
            Callbacks.AviraDefinitionsComplete -= OnComplete;
            Callbacks.AviraDefinitionsError -= OnError;
            Callbacks.SDKDownloadProgress -= OnProgress;
            Callbacks.SDKDownloadComplete -= OnComplete;
            Callbacks.SDKDownloadError -= OnSdkError;
            Callbacks.RebootRequiredReceived -= OnReboot;
        }

        [Fact]
        public void DefinitionsDownloadReportsEachFileThenCompletesIntoTheDefinitionsFolder()
        {
            var target = NewFolder();
            // The checked time is saved and written back afterwards, so the run leaves the stored
            // value as it found it.
            var checkedUtc = AntivirusConfig.Instance.DefinitionsCheckedUtc;
            try
            {
                // The source holds two files, so progress is reported as 0.5 after the first and
                // 1.0 after the second, followed by complete.
                With("ENGINE_DEFINITIONS_SOURCE", NewFolder("a.vdf", "b.vdf"), () => With("ENGINE_DEFINITIONS_DIR", target, () =>
                {
                    TestEngine.Call<IAntivirusService>(svc => svc.Wrapper().UpdateAviraDefinitions());
                    Assert.True(TestEngine.WaitFor(() => _events.Contains("complete")));
                }));
            }
            finally
            {
                AntivirusConfig.Instance.DefinitionsCheckedUtc = checkedUtc;
                AntivirusConfig.SaveInstance();
            }

            // Only the two progress values and complete may appear, with no error.
            Assert.Equal(new object[] { 0.5, 1.0, "complete" }, _events);
            // Order() sorts the names, so the check does not depend on the order the directory
            // lists them in.
            Assert.Equal(new[] { "a.vdf", "b.vdf" }, Directory.GetFiles(target).Select(Path.GetFileName).Order());
        }

        [Fact]
        public void DefinitionsDownloadWithoutItsSourceReportsTheError()
        {
            With("ENGINE_DEFINITIONS_SOURCE", Path.Combine(NewFolder(), "missing"), () =>
            {
                TestEngine.Call<IAntivirusService>(svc => svc.Wrapper().UpdateAviraDefinitions());
                Assert.True(TestEngine.WaitFor(() => _events.Contains("error")));
            });

            Assert.DoesNotContain("complete", _events);
        }

        [Fact]
        public void SdkDownloadWipingTheSdkRefillsItAndLogsTheLicenceRefusal()
        {
            // The SDK folder starts with old.dll. The download is expected to wipe it, leaving
            // only engine.dll from the source.
            var sdk = NewFolder("old.dll");
            var log = LogLength;
            With("ENGINE_SDK_SOURCE", NewFolder("engine.dll"), () => With("ENGINE_SDK_DIR", sdk, () =>
            {
                TestEngine.Call<IAntivirusService>(svc => svc.Wrapper().DownloadAviraSDK(true, AviraSDK.DefinitionUpdateBehaviour.Skip, true));
                Assert.True(TestEngine.WaitFor(() => _events.Contains("complete")));
            }));

            // A one-file source yields a single progress of 1.0 before complete.
            Assert.Equal(new object[] { 1.0, "complete" }, _events);
            Assert.Equal(new[] { "engine.dll" }, Directory.GetFiles(sdk).Select(Path.GetFileName));
            Assert.Contains("The licence server refused", LogSince(log));
        }

        [Fact]
        public void SdkDownloadWithoutItsSourceReportsTheError()
        {
            With("ENGINE_SDK_SOURCE", Path.Combine(NewFolder(), "missing"), () => With("ENGINE_SDK_DIR", NewFolder(), () =>
            {
                TestEngine.Call<IAntivirusService>(svc => svc.Wrapper().DownloadAviraSDK(true, AviraSDK.DefinitionUpdateBehaviour.Skip, false));
                Assert.True(TestEngine.WaitFor(() => _events.Contains("error")));
            }));

            Assert.DoesNotContain("complete", _events);
        }

        [Fact]
        public void FirstDriverInstallSucceedsAndIsRecordedThenTheSecondSeesItInstalled()
        {
            // On a clean machine the first install succeeds and is recorded in both DriverState
            // and the service entry.
            OnCleanMachine(() =>
            {
                Assert.True(InstallDriver().Successful);
                Assert.True(DriverState.Instance.OnAccessDriverInstalled && DriverInstaller.IsDriverServiceInstalled());
                // A second install on the recorded driver still answers success.
                Assert.True(InstallDriver().Successful);
            });
        }

        [Fact]
        public void DriverPresentWithTheOtherVendorsProgramIsAConflictUntilThatProgramIsGone()
        {
            // A folder holding the other vendor's scan program, put on PATH, makes that program
            // look installed.
            var bin = NewFolder("avira-scan");
            OnCleanMachine(() =>
            {
                InstallDriver();
                With("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"), () =>
                {
                    var result = InstallDriver();
                    Assert.Equal(ErrorTypeFlag.OADriverInstallConflictDetected, result.ErrorFlags);
                    Assert.Contains("Avira", result.ErrorDetail);
                });

                // Once PATH is restored the install succeeds again, but enabling realtime still
                // reports that the engine is not initialised.
                Assert.True(InstallDriver().Successful);
                AvOperationResult enable = null;
                TestEngine.Call<IAntivirusService>(svc => enable = svc.Wrapper().EnableRealtimeScanner(false, false, false));
                Assert.Equal(ErrorTypeFlag.AntivirusEngineNotInitialised, enable.ErrorFlags);
            });
        }

        [Fact]
        public void StaleDriverIsRemovedForARebootAndTheRebootMarkerThenBlocksTheInstall()
        {
            OnCleanMachine(() =>
            {
                // The driver is marked as installed while its entry is missing. The install
                // answers RebootForDrivers and raises the reboot event, and the marker then makes
                // the next call answer the same without installing.
                DriverState.Instance.OnAccessDriverInstalled = true;
                DriverState.SaveInstance();

                Assert.Equal(ErrorTypeFlag.RebootForDrivers, InstallDriver().ErrorFlags);
                Assert.True(TestEngine.WaitFor(() => _events.Contains("reboot")));
                Assert.Equal(ErrorTypeFlag.RebootForDrivers, InstallDriver().ErrorFlags);
                Assert.False(DriverInstaller.IsDriverServiceInstalled());
            });
        }

        [Fact]
        public void FailedDriverInstallSendsACrashReportAndTheAnalyticsEvent()
        {
            var reports = NewFolder();
            var log = LogLength;
            OnCleanMachine(() => With("ENGINE_CRASH_REPORTS", reports, () =>
            {
                // A directory sits at the entry's file path, so writing the entry fails, and the
                // test expects error code 5 in both the report and the log.
                Directory.CreateDirectory(DriverEntry);
                Assert.Equal(ErrorTypeFlag.OADriverInstallFailure, InstallDriver().ErrorFlags);
            }));

            Assert.Equal("DriverInstallationException-5", (string)CrashReportTests.Report(reports)["GroupingKey"]);
            Assert.Contains("Driver install error: Error code=5", LogSince(log));
        }

        [Fact]
        public void DriverReloadIsCancelledForTheUnpaidAccount()
        {
            AvOperationResult result = null;
            TestEngine.Call<IAntivirusService>(svc => result = svc.Wrapper().ReloadAntivirusSDKWithDriverInstall());

            // The test expects the reload to be cancelled for the unpaid account.
            Assert.True(result.IsCancelled);
        }

        [Fact]
        public void RebootMarkerIsCreatedAndKeptPendingDeleteAtEachCheck()
        {
            OnCleanMachine(() =>
            {
                DriverState.Instance.OnAccessDriverInstalled = true;
                // This clears OnAccessDriverInstalled and lists the marker in pending deletes.
                // After that list is deleted, RebootLockExists must find the marker and list it
                // again.
                RebootUtil.SetDriverUninstalledFlags();

                Assert.False(DriverState.Instance.OnAccessDriverInstalled);
                Assert.Contains(Marker, File.ReadAllLines(PendingDeletes));
                File.Delete(PendingDeletes);
                Assert.True(RebootUtil.RebootLockExists());
                Assert.Contains(Marker, File.ReadAllLines(PendingDeletes));
            });
        }

        [Fact]
        public void WscRefreshReachesTheProtectedServiceWhichStopsReportingForUpdates()
        {
            // Security Center state goes to a fresh path, so a non-null Read means a report was
            // written during this test.
            var state = Path.Combine(NewFolder(), "wsc.json");
            With("ENGINE_WSC_STATE", state, () =>
            {
                TestEngine.Call<IAntivirusService>(svc => svc.Wrapper().RefreshWscState());
                Assert.True(TestEngine.WaitFor(() => SecurityCenter.Read() != null));
                // The file is deleted so that the next report can be detected.
                File.Delete(state);
                try
                {
                    TestEngine.Call<IAntivirusService>(svc =>
                    {
                        svc.Wrapper().StopPSVCForUpdates();
                        svc.Wrapper().RefreshWscState();
                    });
                    // While reporting is stopped for updates, a refresh writes nothing for three
                    // seconds; reloading the engine brings reporting back.
                    Assert.False(TestEngine.WaitFor(() => SecurityCenter.Read() != null, 3000));
                    TestEngine.Call<IAntivirusService>(svc => svc.Wrapper().TestReloadAntivirusEngine());
                    Assert.True(TestEngine.WaitFor(() => SecurityCenter.Read() != null));
                }
                finally
                {
                    // Reporting is resumed even when an assertion fails.
                    WSCHelper.IpcResumeForUpdates();
                }
            });
        }

        internal static string NewFolder(params string[] files)
        {
            // Each folder has a new GUID-based name under the data directory, and each named file
            // holds its own name as text.
            var folder = Directory.CreateDirectory(Path.Combine(AppInfo.DataDirectory, "t4-" + Guid.NewGuid().ToString("N"))).FullName;
            foreach (var file in files)
            {
                File.WriteAllText(Path.Combine(folder, file), file);
            }
            return folder;
        }

        /// <summary>
        /// Sets the variable only while test runs, then puts the earlier value back even if test
        /// throws. Setting it back to null removes a variable that was unset before.
        /// </summary>
        internal static void With(string variable, string value, Action test)
        {
            var old = Environment.GetEnvironmentVariable(variable);
            Environment.SetEnvironmentVariable(variable, value);
            try
            {
                test();
            }
            finally
            {
                Environment.SetEnvironmentVariable(variable, old);
            }
        }

        internal static string LogSince(int length) => File.ReadAllText(Log.LogFile).Substring(length);

        private static AvOperationResult InstallDriver()
        {
            AvOperationResult result = null;
            TestEngine.Call<IAntivirusService>(svc => result = svc.Wrapper().InstallOnAccessDriver());
            return result;
        }

        private static void OnCleanMachine(Action test)
        {
            // The pending-deletes content is kept so that the driver tests' writes to it can be
            // undone; null means the file did not exist and is deleted at the end.
            var pending = File.Exists(PendingDeletes) ? File.ReadAllText(PendingDeletes) : null;
            try
            {
                Clean();
                test();
            }
            finally
            {
                Clean();
                // A successful install clears the failure the service caches for EnableRealtimeScanner.
                InstallDriver();
                // A second clean removes what the closing install recorded, so the next test
                // starts clean.
                Clean();
                if (pending == null)
                {
                    File.Delete(PendingDeletes);
                }
                else
                {
                    File.WriteAllText(PendingDeletes, pending);
                }
            }
        }

        private static void Clean()
        {
            File.Delete(Marker);
            // A directory left at the entry path by the failing-install test has to go first,
            // because File.Delete cannot remove a directory.
            if (Directory.Exists(DriverEntry))
            {
                Directory.Delete(DriverEntry);
            }
            // The services folder is created first because File.Delete throws when the parent
            // folder is missing, though it does nothing for an absent file.
            Directory.CreateDirectory(Path.GetDirectoryName(DriverEntry));
            File.Delete(DriverEntry);
            DriverState.Instance.OnAccessDriverInstalled = DriverState.Instance.ForcedUpdateCompleteV9 = false;
            DriverState.SaveInstance();
        }

        /// <summary>
        /// Progress from either download is queued as its number, such as 0.5 or 1.0, so the
        /// sequence can be compared directly.
        /// </summary>
        private void OnProgress(double progress, SDKDownloader.SDKStatus status) => _events.Enqueue(progress);

        private void OnComplete() => _events.Enqueue("complete");

        private void OnError(Exception ex) => _events.Enqueue("error");

        /// <summary>
        /// SDK errors arrive as strings and definition errors as an exception, and both queue the
        /// same "error".
        /// </summary>
        private void OnSdkError(string error, string stackTrace) => _events.Enqueue("error");

        private void OnReboot() => _events.Enqueue("reboot");
    }
}
