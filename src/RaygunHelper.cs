/*
 * Reports exceptions to Raygun through one shared RaygunClient that is built lazily on first use.
 * The client getter creates it under a lock and gives it a version label and a grouping rule that
 * puts DriverInstallationException reports in one group per error code. SendRaygunError copies the
 * caller's data, then adds tags for detected antivirus products, the user's identity, and account,
 * OS, runtime, branding and uptime values before sending. Each gathering step sits in its own try
 * block, so a failure drops the rest of that step's data and the report is still sent. Only a
 * failed send is written to the local log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AviraLib;
using Branding.Desktop;
using Mindscape.Raygun4Net;
using SSCore.User;
using Utilizr.Info;
using Utilizr.Logging;
using Utilizr;
using SSCore;
using System.Diagnostics;
using Utilizr.Hardware;

namespace Engine.Win
{
    public static class RaygunHelper
    {
        private static RaygunClient _raygunClient;

        public static RaygunClient RaygunClient
        {
            get {
                // The null check and the creation share the lock, so concurrent first callers
                // build exactly one client and the grouping handler is attached only once.
                lock (RAYGUN_LOCK) {
                    if (_raygunClient == null) {
                        InitRaygunClient();
                    }
                    return _raygunClient;
                }
            }
        }
        private static object RAYGUN_LOCK = new object();

        private static void InitRaygunClient()
        {
            _raygunClient = new Mindscape.Raygun4Net.RaygunClient("YOUR_RAYGUN_API_KEY");

            // The version sent is VERSION_STRING with a dot appended, so a VERSION_STRING of 1.2.3
            // is reported as "1.2.3.".
            _raygunClient.ApplicationVersion = SSApp.VERSION_STRING + ".";

            // This runs for each report. A DriverInstallationException with ErrorCode 5 gets the
            // key DriverInstallationException-5, so each driver error code forms its own group.
            // Any other exception gets null and keeps Raygun's default grouping.
            _raygunClient.CustomGroupingKey += (s, e) => {
                if (e.Exception is DriverInstallationException ex)
                {
                    e.CustomGroupingKey = string.Format("{0}-{1}", nameof(DriverInstallationException), ex.ErrorCode);
                }
                else
                {
                    e.CustomGroupingKey = null;
                }
            };
        }

        /// <summary>
        /// Sends the raygun error.
        /// </summary>
        /// <param name="e">The exception.</param>
        /// <param name="executableName">e.g. "engine.exe"</param>
        public static void SendRaygunError(Exception e, string executableName, Dictionary<string, object> extraData = null, List<string> tags = null)
        {
            Dictionary<string, object> log = new Dictionary<string, object>();
            try
            {
                if (extraData != null)
                {
                    // The dictionary is copied so the keys added below never change the caller's
                    // dictionary. A caller key with one of those names is overwritten.
                    log = new Dictionary<string, object>(extraData);
                }
            }
            catch (System.Exception ex) { }

            if (tags == null)
            {
                tags = new List<string>();
            }

            try
            {
                // A tags list supplied by the caller is appended to in place. Each detected
                // product adds one tag from its ToString.
                tags.AddRange(ConflictingAntivirusCheck.GetInstalledKnownAvList().Select(i => i.ToString()));
            }
            catch (System.Exception ex) {
                //logging to raygun actually uses this function, so we can't really log here.
            }

            try {
                // UserInfo is set on the shared client, so it is replaced on every call. A null or
                // empty email address marks the report as anonymous.
                RaygunClient.UserInfo = new RaygunIdentifierMessage(Utilizr.Loadable<Details>.Instance.EmailAddress)
                {
                    IsAnonymous = Utilizr.Loadable<Details>.Instance.EmailAddress.IsNullOrEmpty(),
                    FullName = Utilizr.Loadable<Details>.Instance.Name,
                    UUID = UniqueID.GenerateUniqueHardwareID(),
                };
            } catch (System.Exception ex) {
                //no logging
            }

            // One try block covers all of these entries, so an exception partway keeps the entries
            // set before it and skips the rest.
            try
            {
                log["ProductPlanName"] = Utilizr.Loadable<Account>.Instance.PlanName;
                log["ProductPlanExpires"] = Utilizr.Loadable<Account>.Instance.PlanExpires;
                log["OSVersion"] = System.Environment.OSVersion.ToString();
                log["OSVersionHuman"] = Utilizr.Info.Platform.OSVersionHuman;
                log["OSArchitecture"] = Utilizr.Info.Platform.Is64BitOS ? "64 bit" : "32 bit";
                log["ClientRegionOSSettings"] = System.Threading.Thread.CurrentThread.CurrentCulture.IetfLanguageTag;
                log["Branding"] = Utilizr.Loadable<Branding.Desktop.Config>.Instance.BrandName;
                log["DotNetFrameworksInstalled"] = String.Join(", ", Utilizr.Info.Platform.DotNetFrameworksInstalled); //string isntead of string[] so its printed as a string in raygun
                log["ClrVersion"] = System.Environment.Version.ToString();
                log["CoreFramework"] = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
                log["CommandLine"] = String.Join(System.Environment.NewLine, System.Environment.GetCommandLineArgs() ?? new string[] { });
                log["ServiceName"] = ServiceUtil.ServiceName;
                log["AV"] = ConflictingAntivirusCheck.GetInstalledKnownAVs();

                try{
                    using (var process = Process.GetCurrentProcess())
                    {
                        // This is the time elapsed since the process started; for example, 1 day 2
                        // h 3 min 4 s is formatted as 1.02:03:04.
                        log["Uptime"] = (DateTime.Now - process.StartTime).ToString(@"d\.hh\:mm\:ss");
                    }
                }catch{
                    //no logging
                }
            }
            catch (System.Exception ex) { }

            try
            {
                RaygunClient.Send(e, tags, log);
            }
            catch (Exception ex)
            {
                Utilizr.Logging.Log.Exception("Failed to send error to raygun", ex);
            }
        }
    }
}
