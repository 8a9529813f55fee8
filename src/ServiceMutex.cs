/*
 * Defines the named system-wide mutex and events that the service and the app's other processes
 * use to signal each other. Each name is Global\ followed by the brand name and a fixed suffix.
 * Every process of one brand, in any session, therefore opens the same object, while other brands
 * get their own. All fields are built during type initialization, which reads the brand Config, so
 * that config must be loadable before this class is first touched.
 */
using System.Threading;
using Branding.Desktop;
using Utilizr;
using Utilizr.Logging;
using Utilizr.Threading;

namespace Engine.Win
{
    public static class ServiceMutex
    {
        private const string MUTEX_SCOPE = "Global";

        /// <summary>
        /// Static initializers run in textual order, so these names must stay above the handle
        /// fields that use them; otherwise those fields would receive null.
        /// </summary>
        private static string WSC_LOCK = $@"{MUTEX_SCOPE}\{Utilizr.Loadable<Config>.Instance.BrandName}wsclock2";
        private static string APP_UPDATING = $@"{MUTEX_SCOPE}\{Utilizr.Loadable<Config>.Instance.BrandName}appUpdating";
        private static string AV_INITIALIZE_DONE = $@"{MUTEX_SCOPE}\{Utilizr.Loadable<Config>.Instance.BrandName}avinitdone";
        private static string SERVICE_RUNNING = $@"{MUTEX_SCOPE}\{Utilizr.Loadable<Config>.Instance.BrandName}servicerunning";
        private static string SERVICE_IMPL_RUNNING = $@"{MUTEX_SCOPE}\{Utilizr.Loadable<Config>.Instance.BrandName}_SRVIMPL";
        private static string TESTER_INVALIDATE_SERVICE = $@"{MUTEX_SCOPE}\{Utilizr.Loadable<Config>.Instance.BrandName}_TESTER_INVALIDATE";
        private static string SHUTDOWN_SERVICE = $@"{MUTEX_SCOPE}\{Utilizr.Loadable<Config>.Instance.BrandName}_SHUTDOWN";
        private static string UNPROTECT_SERVICE = $@"{MUTEX_SCOPE}\{Utilizr.Loadable<Config>.Instance.BrandName}_UNPROTECT";
        private static string REPROTECT_SERVICE = $@"{MUTEX_SCOPE}\{Utilizr.Loadable<Config>.Instance.BrandName}_REPROTECT";
        private static string CLOSE_GUI_USER_CHANGE = $@"{MUTEX_SCOPE}\{Utilizr.Loadable<Config>.Instance.BrandName}_CLOSE_GUI_USER_CHANGE";


        public static GlobalMutex WSCLock = GlobalMutex.New(false, WSC_LOCK);
        /// <summary>
        /// A manual-reset event stays signaled until it is reset, so every waiter sees the state
        /// rather than only one.
        /// </summary>
        public static GlobalEventWaitHandle AppUpdating = GlobalEventWaitHandle.New(true, APP_UPDATING, EventResetMode.ManualReset); //init to true, because service will request update immediately
        public static GlobalEventWaitHandle AvInitializeDone = GlobalEventWaitHandle.New(false, AV_INITIALIZE_DONE, EventResetMode.ManualReset);
        /// <summary>
        /// An auto-reset event releases one waiter per signal and then clears itself, so each
        /// request is consumed once.
        /// </summary>
        public static GlobalEventWaitHandle ServiceRunning = GlobalEventWaitHandle.New(false, SERVICE_RUNNING, EventResetMode.AutoReset);
        public static GlobalEventWaitHandle ServiceImplRunning = GlobalEventWaitHandle.New(false, SERVICE_IMPL_RUNNING, EventResetMode.AutoReset);
        public static GlobalEventWaitHandle TesterInvalidateService = GlobalEventWaitHandle.New(false, TESTER_INVALIDATE_SERVICE, EventResetMode.AutoReset);
        public static GlobalEventWaitHandle ShutdownService = GlobalEventWaitHandle.New(false, SHUTDOWN_SERVICE, EventResetMode.AutoReset);
        public static GlobalEventWaitHandle UnprotectService = GlobalEventWaitHandle.New(false, UNPROTECT_SERVICE, EventResetMode.AutoReset);
        public static GlobalEventWaitHandle ReprotectService = GlobalEventWaitHandle.New(false, REPROTECT_SERVICE, EventResetMode.AutoReset);
        public static GlobalEventWaitHandle CloseGuiUserChange = GlobalEventWaitHandle.New(false, CLOSE_GUI_USER_CHANGE, EventResetMode.AutoReset);
    }
}
