// Stand-in for the maker's Utilizr.Threading library: system-wide named locks and signals shared
// by all processes. Named events do not exist on Linux, so an event is a marker file in the
// "events" folder of the data directory.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Utilizr.Extensions;
using Utilizr.Info;

namespace Utilizr.Threading
{
    public class GlobalMutex
    {
        private readonly Mutex _mutex;

        private GlobalMutex(Mutex mutex)
        {
            _mutex = mutex;
        }

        public static GlobalMutex New(bool initiallyOwned, string name)
        {
            return new GlobalMutex(new Mutex(initiallyOwned, name));
        }

        public void ExecuteSynchronized(System.Action action)
        {
            _mutex.SafeWaitOne();
            try
            {
                action();
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Set while the marker file exists. An auto-reset event lets one wait through per set: the
    /// waiter that renames the marker away is the one released.
    /// </summary>
    public class GlobalEventWaitHandle
    {
        private const int POLL_MS = 50;

        private readonly string _fileName;
        private readonly EventResetMode _mode;

        private GlobalEventWaitHandle(string name, EventResetMode mode)
        {
            _fileName = name.Replace('\\', '_').Replace('/', '_');
            _mode = mode;
        }

        public static GlobalEventWaitHandle New(bool initialState, string name, EventResetMode mode)
        {
            var handle = new GlobalEventWaitHandle(name, mode);
            if (initialState)
            {
                handle.Set();
            }
            return handle;
        }

        private string Marker
        {
            get
            {
                var folder = Path.Combine(AppInfo.DataDirectory, "events");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, _fileName);
            }
        }

        public void Set()
        {
            File.WriteAllBytes(Marker, new byte[0]);
        }

        public void Reset()
        {
            File.Delete(Marker);
        }

        public bool WaitOne()
        {
            return WaitOne(Timeout.Infinite);
        }

        public bool WaitOne(int millisecondsTimeout)
        {
            var watch = Stopwatch.StartNew();
            while (!TryPass())
            {
                if (millisecondsTimeout != Timeout.Infinite && watch.ElapsedMilliseconds >= millisecondsTimeout)
                {
                    return false;
                }
                Thread.Sleep(POLL_MS);
            }
            return true;
        }

        private bool TryPass()
        {
            var marker = Marker;
            if (_mode == EventResetMode.ManualReset)
            {
                return File.Exists(marker);
            }

            var taken = marker + "." + Guid.NewGuid().ToString("N");
            try
            {
                File.Move(marker, taken, true);
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            File.Delete(taken);
            return true;
        }
    }
}
