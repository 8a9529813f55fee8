/*
 * Holds the antivirus service's shared strings: log categories, log and error messages, format
 * templates and report labels, plus two values computed at run time. Most are const, so their text
 * is copied into each calling assembly at compile time. The two static readonly fields are instead
 * evaluated once, when the class is first initialised.
 */
using System.IO;
using Utilizr.Info;

namespace Engine.Win
{
    public static class Constants
    {
        /// <summary>
        /// Log category values like this one, and those whose names end in LOGCAT, are single words
        /// with no spaces.
        /// </summary>
        public const string ANTIVIRUS_SERVICE_LOGCAT = "AntivirusService";
        /// <summary>
        /// Reading either readonly field of this class runs both initialisers. This one initialises
        /// PID, which reads the secret file in the data directory or creates it.
        /// </summary>
        public static readonly string ANTIVIRUS_SERVICE_AUTHENTICATOR_ID = Engine.Win.ipc.PID.SS_GUID;
        /// <summary>
        /// Computed once when the class is initialised, so it keeps the data directory value from
        /// that moment.
        /// </summary>
        public static readonly string SAFE_FILE_USE_PERSISTED_STORE_PATH = Path.Combine(AppInfo.DataDirectory, "safe_file_notifications.json");
        public const string FAILED_TO_CREATE_GAME_MODE_MONITOR = "Failed to create the game mode monitor";
        public const string ANTIVIRUS_SERVICE_USB_DRIVE_MONITOR_LOGCAT = "UsbDriveMonitor";
        public const string FAILED_TO_CREATE_USB_DRIVE_MONITOR = "Failed to create the USB drive monitor";
        /// <summary>
        /// Composite format with three slots, {0}, {1} and {2}, filled in argument order.
        /// string.Format with fewer arguments throws FormatException.
        /// </summary>
        public const string USB_DRIVE_INSERTION_NOTIFICATION = "USB drive inserted: {0} ({1}), on-demand scan running: {2}";
        public const string ANTIVIRUS_SERVICE_SETIDENTITY_ERROR_LOG = "Failed to set the caller's identity";
        /// <summary>
        /// Two slots: {0} after the software id text and {1} for the wipe flag, filled in argument
        /// order.
        /// </summary>
        public const string DOWNLOADING_AVIRA_SDK_LOG = "Downloading the Avira SDK for software id {0}, wipe current SDK: {1}";

        /// <summary>
        /// In this group only the finished message has a slot, {0}, for the success value. The rest
        /// are used as written.
        /// </summary>
        public const string INITIALIZE_SDK_STARTED = "SDK initialisation started";
        public const string INITIALIZE_SDK_IS_RELOADING_GRACE = "Engine reload wait done";
        public const string INITIALIZE_SDK_INITIALIZE_ISSUE = "SDK initialisation failed";
        public const string INITIALIZE_SDK_FINISHED_INITIALISE = "SDK initialisation finished, successful: {0}";
        public const string INITIALIZE_SDK_ENABLING_REALTIME = "Enabling the realtime scanner";
        public const string INITIALIZE_SDK_REALTIME_ALREADY_ENABLED = "Realtime scanner already enabled";
        public const string INITIALIZE_SDK_FAILED_REENABLE_AFTER_UNEXPECTED_DISABLE = "Failed to re-enable the realtime scanner after an unexpected disable";
        public const string INITIALIZE_SDK_EXCEPTION = "SDK initialisation error";
        public const string RELOAD_ANTIVIRUS_ENGINE_FAILED = "Failed to reload the antivirus engine";

        public const string ANTIVIRUS_SERVICE_CLIENT_NOT_AUTHENTICATED = "Client not authenticated";
        /// <summary>
        /// One slot, {0}, for the cached error value.
        /// </summary>
        public const string ANTIVIRUS_SERVICE_CACHED_DRIVER_INSTALL_ERROR_LOG = "Returning the cached driver install error: {0}";
        public const string ANTIVIRUS_SERVICE_ENABLE_OA_ANTIVIRUS_NOT_INIT = "The antivirus engine is not initialised";
        public const string ANTIVIRUS_SERVICE_ENABLE_OA_AUTOSTART_OFF_LOG = "Realtime scanner autostart is off, not enabling";

        public const string ANTIVIRUS_SERVICE_QUARANTINE_DELETE_LOG = "Quarantine";
        /// <summary>
        /// Ends in a space, as the restore message below does, so text concatenated after it is
        /// kept apart from the message.
        /// </summary>
        public const string ANTIVIRUS_SERVICE_QUARANTINE_DELETE_FILE_OPERATION_FAILED = "Failed to delete quarantined file ";
        public const string ANTIVIRUS_SERVICE_QUARANTINE_DELETE_FAILED = "Quarantine operation failed";
        public const string ANTIVIRUS_SERVICE_QUARANTINE_RESTORE_FILE_OPERATION_FAILED_LOG = "Failed to restore quarantined file ";

        public const string ANTIVIRUS_SERVICE_RUN_REMEDIATION_LOGCAT = "Remediation";
        public const string ANTIVIRUS_SERVICE_ON_DEMAND_SCANNER_IN_PROGRESS = "An on-demand scan is already in progress";
        public const string ANTIVIRUS_SERVICE_QUICK_SCAN_START_CANCELLED = "Quick scan start cancelled";
        public const string ANTIVIRUS_SERVICE_CUSTOM_SCAN_START_CANCELLED = "Custom scan start cancelled";

        /// <summary>
        /// These two end in ': ' so that a value appended after them reads as a label followed by
        /// its value.
        /// </summary>
        public const string ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_START_FORCED_UPDATE = "forced update complete: ";
        public const string ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_DRIVER_INSTALLED = "driver service installed: ";
        public const string ANTIVIRUS_SERVICE_DRIVER_CONFLICT_UNABLE_TO_STOP_OA_LOG = "Another antivirus install conflicts with the on-access driver";
        public const string ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_STOPPING_DRIVER = "Stopping the on-access driver";
        public const string ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_MUST_REBOOT = "A reboot is required to install the on-access driver";
        public const string ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_INSTALLING = "Installing the on-access driver";
        public const string ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_ATTEMPTING_INSTALL = "Attempting the on-access driver install";
        public const string ANTIVIRUS_SERVICE_AUTOSTART_ONACCESS_LOGCAT = "OnAccessDriver";
        /// <summary>
        /// The values from here to EXCEPTION_TYPE_APPCENTER are short labels and titles rather than
        /// sentences, unlike the log messages around them.
        /// </summary>
        public const string ANTIVIRUS_SERVICE_DRIVER_INSTALL_ERROR_APPCENTER = "Driver install error";
        public const string DRIVER_INSTALLATION_ERROR_CODE_APPCENTER = "Error code";
        public const string ANTIVIRUS_SERVICE_DRIVER_INSTALL_ERROR_RAYGUN_REPORT_TITLE = "On-access driver install error";
        public const string DRIVER_INSTALL_ERROR_CODE_AMS_FILENAME = "AMS setup log";
        public const string DRIVER_INSTALL_ERROR_CODE_AMS_ERRORCODE = "AMS error code";
        public const string DRIVER_INSTALL_ERROR_RAYGUN_TAG = "DriverInstall";
        public const string ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_CONFLICT = "Driver install conflict";
        public const string CONFLICTING_ANTIVIRUS_NAME_APPCENTER = "Conflicting antivirus";
        public const string ANTIVIRUS_SERVICE_INSTALL_ON_ACCESS_DRIVER_FAILURE = "Driver install failure";
        public const string EXCEPTION_TYPE_APPCENTER = "Exception";

        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_STARTED = "Antivirus initialisation started";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_SVC_REBOOT_LOCK_EXISTS = "Reboot lock exists, a reboot is required";
        /// <summary>
        /// Worded as an instruction to the user rather than as a log line, like the licence
        /// download message below.
        /// </summary>
        public const string ANTIVIRUS_SERVICE_INIT_FAILED_REBOOT_REQUIRED = "Please restart your computer to finish setting up the antivirus";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_WAIT_FOR_INIT_CALL = "Waiting for any other initialisation call";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_INIT_CALL_RETURNED = "Other initialisation call returned";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_UPDATE_LICENSE_FAIL_LOG = "Failed to update the licence file";
        public const string ANTIVIRUS_SERVICE_LICENSE_DOWNLOAD_FAIL_USER_MESSAGE = "The antivirus licence could not be downloaded. Please check your internet connection and try again";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_ENSURING_VDFS_EXIST = "Ensuring the virus definition files exist";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_MISSING_VDF_MESSAGE = "The virus definition files are missing";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_PERFORMING_OA_INIT = "Installing the on-access driver on initialisation";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_SKIPPING_OA_INIT = "Free scan trial, skipping the on-access driver";
        /// <summary>
        /// Three slots, {0} to {2}, filled in order with the three setting values named in the
        /// text.
        /// </summary>
        public const string ANTIVIRUS_SERVICE_SETTINGS_RELOAD_FAILED = "Settings reload failed, verbose logging: {0}, scan archives: {1}, scan cloud files: {2}";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_CLASS_INITIALISE_LOG = "Creating the antivirus engine";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_CLASS_INITIALISE_REGISTER_OA_DRIVER_ERROR_HANDLER = "Registering the on-access driver error handler";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_INITIAL_LOG = "Initialising the antivirus engine";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_SUCCESSFUL = "Antivirus engine initialised";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_ATTEMPTED_TO_FIX_BY_RESETTING_VDF = "Engine initialisation failed, refetching the engine";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_UPDATED_DEFINITIONS_STOP_DRIVER = "Definitions updated";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_TIMER_TIME_TO_UPDATE = "Time to update the definitions";
        /// <summary>
        /// The value is a bare tag, like the DefinitionsUpdate and RemediationUpdate values at the
        /// end of the class, not a sentence.
        /// </summary>
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_EXCEPTION_LOG = "AntivirusInitialize";
        public const string ANTIVIRUS_SERVICE_ANTIVIRUS_INITIALIZE_FINISHED = "Antivirus initialisation finished";

        /// <summary>
        /// Six field labels share the TRACK_REMEDIATION prefix. Each is plain text with no format
        /// slots.
        /// </summary>
        public const string ANTIVIRUS_TRACK_REMEDIATION_INFECTED_FILE_NAME = "Infected file name";
        public const string ANTIVIRUS_TRACK_REMEDIATION_INFECTED_FILE_PATH = "Infected file path";
        public const string ANTIVIRUS_TRACK_REMEDIATION_DETECTION_NAME = "Detection name";
        public const string ANTIVIRUS_TRACK_REMEDIATION_DETECTION_TYPE = "Detection type";
        public const string ANTIVIRUS_TRACK_REMEDIATION_START_RESULT = "Start result";
        public const string ANTIVIRUS_TRACK_REMEDIATION_FOUND_IN_TABLE = "Found in malware table";

        public const string ANTIVIRUS_SERVICE_UPDATE_DEFINITIONS_RELOAD_FAIL = "Failed to reload the update state";
        public const string ANTIVIRUS_SERVICE_UPDATE_DEFINITIONS_FAILED = "DefinitionsUpdate";
        public const string ANTIVIRUS_SERVICE_REMEDIATION_DEFINITIONS_FAIL = "RemediationUpdate";
    }
}
