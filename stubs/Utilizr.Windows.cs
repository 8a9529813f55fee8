// Stand-in for the maker's Utilizr.Windows library: Windows calls to delete a file at the next
// boot, resume a process and run programs as the signed-in user. Here programs run as this user;
// a user token is the one kernel32/wtsapi32 (stubs/native) hand out.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Utilizr.Info;

namespace Utilizr.Windows
{
    public static class Constants
    {
        public const uint MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;
    }

    public static class Win32
    {
        private const int SIGCONT = 18;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        /// <summary>
        /// Only a delete at the next boot (no new name, MOVEFILE_DELAY_UNTIL_REBOOT) is asked for:
        /// the path goes once into the list file Windows keeps until then ("pending-deletes.txt"
        /// in the data directory).
        /// </summary>
        public static bool MoveFileExW(string lpExistingFileName, string lpNewFileName, uint dwFlags)
        {
            var list = Path.Combine(AppInfo.DataDirectory, "pending-deletes.txt");
            if (!File.Exists(list) || !File.ReadAllLines(list).Contains(lpExistingFileName))
            {
                File.AppendAllLines(list, new[] { lpExistingFileName });
            }
            return true;
        }

        public static void ResumeProcess(Process process)
        {
            kill(process.Id, SIGCONT);
        }
    }

    public static class Processes
    {
        /// <summary>
        /// No block: a program started here inherits this process's environment.
        /// </summary>
        public static IntPtr GetEnvironmentBlock(IntPtr token)
        {
            return IntPtr.Zero;
        }

        /// <summary>
        /// Starts the command line (a quoted program path, then space-separated switches) without
        /// waiting; false without a user token or when the program file is missing.
        /// </summary>
        public static bool LaunchProcessAsUser(string cmdLine, IntPtr token, IntPtr envBlock, bool showGui, bool waitForExit)
        {
            var programEnd = cmdLine.IndexOf('"', 1);
            var program = cmdLine.Substring(1, programEnd - 1);
            if (token == IntPtr.Zero || !File.Exists(program))
            {
                return false;
            }

            var info = new ProcessStartInfo(program) { UseShellExecute = false };
            foreach (var arg in cmdLine.Substring(programEnd + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                info.ArgumentList.Add(arg);
            }
            using (var process = Process.Start(info))
            {
                if (waitForExit)
                {
                    process.WaitForExit();
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the file in the session of the given process's user (here: this user) and waits;
        /// true when it exits with code 0.
        /// </summary>
        public static bool LaunchAndWaitAsUser(string file, uint pid, bool showGui)
        {
            using (var process = Process.Start(new ProcessStartInfo(file) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        }
    }
}
