// Stand-in for the Windows service manager (System.ServiceProcess): an installed service is a JSON
// file in the "services" folder of the data directory holding its program, fixed arguments and
// the id of its running process; a started service is that program run as a detached process,
// pending until the program reports that it runs.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using Utilizr.Info;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private class Entry
        {
            public string Program { get; set; }
            public string[] Arguments { get; set; }
            public int? Pid { get; set; }
        }

        private const int POLL_MS = 100;
        private const int SIGTERM = 15;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        private static string Folder => Path.Combine(AppInfo.DataDirectory, "services");

        private static string EntryPath(string serviceName) => Path.Combine(Folder, serviceName + ".json");

        private static string RunningPath(string serviceName) => Path.Combine(Folder, serviceName + ".running");

        public static ServiceController[] GetServices()
        {
            return Directory.Exists(Folder)
                ? Directory.GetFiles(Folder, "*.json").Select(f => new ServiceController(Path.GetFileNameWithoutExtension(f))).ToArray()
                : new ServiceController[0];
        }

        /// <summary>
        /// A null program registers a service that cannot be started (a kernel driver's entry).
        /// </summary>
        public static void Install(string serviceName, string program, params string[] arguments)
        {
            Directory.CreateDirectory(Folder);
            Write(serviceName, new Entry { Program = program, Arguments = arguments });
        }

        public static void Uninstall(string serviceName)
        {
            File.Delete(EntryPath(serviceName));
            File.Delete(RunningPath(serviceName));
        }

        /// <summary>
        /// Called by a service program once it serves, as a Windows service reports that it runs.
        /// </summary>
        public static void ReportRunning(string serviceName)
        {
            if (File.Exists(EntryPath(serviceName)))
            {
                File.WriteAllText(RunningPath(serviceName), Environment.ProcessId.ToString());
            }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                var pid = Read().Pid;
                if (pid == null || !IsAlive(pid.Value))
                {
                    return ServiceControllerStatus.Stopped;
                }
                var running = RunningPath(ServiceName);
                return File.Exists(running) && File.ReadAllText(running) == pid.ToString() ? ServiceControllerStatus.Running : ServiceControllerStatus.StartPending;
            }
        }

        public void Start(string[] args)
        {
            var entry = Read();
            if (entry.Program == null || (entry.Pid != null && IsAlive(entry.Pid.Value)))
            {
                return;
            }

            // The shell gives the service no terminal: it replaces itself with the program (same
            // process id) with its output appended to a log file beside the entry.
            var info = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add("exec \"$@\" </dev/null >>\"$0\" 2>&1");
            info.ArgumentList.Add(Path.Combine(Folder, ServiceName + ".log"));
            info.ArgumentList.Add(entry.Program);
            foreach (var arg in (entry.Arguments ?? new string[0]).Concat(args ?? new string[0]))
            {
                info.ArgumentList.Add(arg);
            }
            using (var process = Process.Start(info))
            {
                entry.Pid = process.Id;
            }
            Write(ServiceName, entry);
        }

        /// <summary>
        /// Asks the service to end (SIGTERM), as the service manager's stop request does.
        /// </summary>
        public void Stop()
        {
            var pid = Read().Pid;
            if (pid != null && IsAlive(pid.Value))
            {
                kill(pid.Value, SIGTERM);
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            WaitForStatus(desiredStatus, Timeout.InfiniteTimeSpan);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (timeout != Timeout.InfiniteTimeSpan && watch.Elapsed > timeout)
                {
                    throw new TimeoutException($"Service {ServiceName} did not reach {desiredStatus} within {timeout}.");
                }
                Thread.Sleep(POLL_MS);
            }
        }

        public void Dispose()
        {
        }

        private Entry Read()
        {
            var path = EntryPath(ServiceName);
            if (!File.Exists(path))
            {
                throw new InvalidOperationException($"Service {ServiceName} was not found on this computer.");
            }
            return JsonConvert.DeserializeObject<Entry>(File.ReadAllText(path));
        }

        private static void Write(string serviceName, Entry entry)
        {
            File.WriteAllText(EntryPath(serviceName), JsonConvert.SerializeObject(entry, Formatting.Indented));
        }

        /// <summary>
        /// A process that has ended but was not yet reaped by its parent (state Z) counts as ended.
        /// </summary>
        private static bool IsAlive(int pid)
        {
            try
            {
                var stat = File.ReadAllText($"/proc/{pid}/stat");
                return "ZX".IndexOf(stat[stat.LastIndexOf(')') + 2]) < 0;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
