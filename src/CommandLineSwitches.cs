/*
 * Holds the command-line switch string that the service program checks.
 */
namespace Engine.Win
{
    public static class CommandLineSwitches
    {
        public const string FORCE_SERVICE_STARTUP_RESTORE = "--force-startup-restore";
    }
}
