using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Engine.Service;
using Engine.Win.ipc;
using Utilizr.Info;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Engine.Tests
{
    /// <summary>
    /// Each test run gets a fresh data directory; the engine's services run in this process, served
    /// as the engine program serves them, and are reached through the client hub.
    /// </summary>
    public static class TestEngine
    {
        private static readonly object LOCK = new object();
        private static IDisposable[] _hosts;

        [ModuleInitializer]
        public static void UseFreshDataDirectory()
        {
            Environment.SetEnvironmentVariable(AppInfo.DATA_DIRECTORY_VARIABLE, Path.Combine(Path.GetTempPath(), "engine-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
        }

        public static void EnsureRunning()
        {
            lock (LOCK)
            {
                _hosts ??= Program.StartServices();
            }
        }

        public static void Stop()
        {
            lock (LOCK)
            {
                foreach (var host in _hosts ?? new IDisposable[0])
                {
                    host.Dispose();
                }
                _hosts = null;
            }
        }

        public static void Restart()
        {
            Stop();
            EnsureRunning();
        }

        /// <summary>
        /// Runs the action against the running engine through IpcClients and waits for it.
        /// </summary>
        public static void Call<TService>(Action<TService> action)
        {
            EnsureRunning();
            IpcClients.EndInvoke(IpcClients.Invoke(action, null, false));
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 20000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
