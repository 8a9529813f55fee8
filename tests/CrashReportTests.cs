/*
 * Sends exceptions through the crash-report helper with ENGINE_CRASH_REPORTS pointed at a fresh
 * folder, then parses the single JSON report written there and checks its fields. Send combines
 * these steps, and Report is also used by the driver tests to read the grouping key of a failed
 * install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AviraLib;
using Engine.Win;
using Newtonsoft.Json.Linq;
using SSCore;
using SSCore.User;
using Xunit;
using static Engine.Tests.DefinitionsAndDriverTests;

namespace Engine.Tests
{
    public class CrashReportTests
    {
        [Fact]
        public void ReportHoldsTheCallersDataAndTagsTheHelpersKeysAnAnonymousUserAndTheVersion()
        {
            var email = Details.Instance.EmailAddress;
            // The email is cleared so that the report's user comes out anonymous; it is restored
            // in finally.
            Details.Instance.EmailAddress = null;
            JObject report = null;
            try
            {
                // A folder holding the other vendor's scan program is put first on PATH, so the
                // report's AV value and second tag name that vendor.
                With("PATH", NewFolder("avira-scan") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"), () =>
                    report = Send(new InvalidOperationException("boom"), new Dictionary<string, object> { { "Caller", 7 } }, new List<string> { "CallerTag" }));
            }
            finally
            {
                Details.Instance.EmailAddress = email;
            }

            var data = (JObject)report["UserCustomData"];
            Assert.Equal(7, (int)data["Caller"]);
            foreach (var key in new[] { "ProductPlanName", "ProductPlanExpires", "OSVersion", "OSVersionHuman", "OSArchitecture", "ClientRegionOSSettings", "Branding", "DotNetFrameworksInstalled", "ClrVersion", "CoreFramework", "CommandLine", "ServiceName", "Uptime" })
            {
                Assert.True(data.ContainsKey(key), key);
            }
            Assert.Contains("Avira", (string)data["AV"]);
            // The caller's tag comes first, followed by the helper's own tag.
            Assert.Equal(new[] { "CallerTag", "Avira" }, report["Tags"].Values<string>().Take(2));
            Assert.True((bool)report["User"]["IsAnonymous"]);
            Assert.Equal("boom", (string)report["Error"]["Message"]);
            // The reported version is VERSION_STRING followed by a dot.
            Assert.Equal(SSApp.VERSION_STRING + ".", (string)report["Version"]);
        }

        [Fact]
        public void DriverInstallErrorsAreGroupedByTheirCodeAndOthersAreNotGrouped()
        {
            // A driver install error is grouped by type name and code, so code 5 gives
            // DriverInstallationException-5, while other exceptions have no grouping key.
            Assert.Equal("DriverInstallationException-5", (string)Send(new DriverInstallationException(5, null))["GroupingKey"]);
            Assert.Null((string)Send(new IOException("disk"))["GroupingKey"]);
        }

        [Fact]
        public void UnwritableReportFolderIsLoggedNotThrown()
        {
            var log = LogLength;
            // The report path runs through an ordinary file named file inside the new folder, so
            // the reports folder cannot be created. The helper must log this failure rather than
            // throw.
            With("ENGINE_CRASH_REPORTS", Path.Combine(NewFolder("file"), "file", "reports"), () => RaygunHelper.SendRaygunError(new IOException("disk"), "engine"));

            Assert.Contains("[Failed to send error to raygun]", LogSince(log));
        }

        /// <summary>
        /// Single throws unless exactly one report file was written.
        /// </summary>
        internal static JObject Report(string folder) => JObject.Parse(File.ReadAllText(Directory.GetFiles(folder).Single()));

        private static JObject Send(Exception e, Dictionary<string, object> extraData = null, List<string> tags = null)
        {
            var folder = NewFolder();
            With("ENGINE_CRASH_REPORTS", folder, () => RaygunHelper.SendRaygunError(e, "engine", extraData, tags));
            return Report(folder);
        }
    }
}
