// Stand-in for the maker's Utilizr core library: JSON-file settings objects (Loadable), running a
// program (Shell), string, wait-handle, date and path helpers, background work and small
// collections.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Utilizr.Info;

namespace Utilizr
{
    /// <summary>
    /// One JSON file per type in the data directory.
    /// </summary>
    public class Loadable<T> where T : class, new()
    {
        private static readonly object LOCK = new object();
        private static T _instance;

        public static T Instance
        {
            get
            {
                lock (LOCK)
                {
                    return _instance ??= Load() ?? new T();
                }
            }
        }

        public static string FilePath => Path.Combine(AppInfo.DataDirectory, typeof(T).FullName + ".json");

        /// <summary>
        /// False for stand-ins of servers, whose answers come from code and never from a file.
        /// </summary>
        protected virtual bool LoadsFromFile => true;

        public static void ReloadInstance()
        {
            lock (LOCK)
            {
                var loaded = Load();
                if (loaded != null)
                {
                    _instance = loaded;
                }
            }
        }

        public static void SaveInstance()
        {
            lock (LOCK)
            {
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Instance, Formatting.Indented));
            }
        }

        private static T Load()
        {
            if (new T() is Loadable<T> loadable && !loadable.LoadsFromFile)
            {
                return null;
            }
            return File.Exists(FilePath) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(FilePath)) : null;
        }
    }

    public class ShellResult
    {
        public int ExitCode { get; set; }
    }

    public static class Shell
    {
        /// <summary>
        /// Runs the program and waits for it. Elevation has no meaning here; the program runs as
        /// the current user.
        /// </summary>
        public static ShellResult Exec(string file, string workingDirectory, bool elevate, params string[] args)
        {
            var info = new ProcessStartInfo(file.Trim('"')) { UseShellExecute = false };
            if (workingDirectory != null)
            {
                info.WorkingDirectory = workingDirectory;
            }
            foreach (var arg in args ?? new string[0])
            {
                info.ArgumentList.Add(arg);
            }
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return new ShellResult { ExitCode = process.ExitCode };
            }
        }
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}

namespace Utilizr.Extensions
{
    public static class WaitHandleExtensions
    {
        public static bool SafeWaitOne(this WaitHandle handle)
        {
            return handle.SafeWaitOne(Timeout.Infinite);
        }

        public static bool SafeWaitOne(this WaitHandle handle, int milliseconds)
        {
            try
            {
                return handle.WaitOne(milliseconds);
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }

    public static class StringExtensions
    {
        public static string HashMD5(this string value)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        }

        public static SecureString ToSecureString(this string value)
        {
            var secure = new SecureString();
            foreach (var c in value ?? string.Empty)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }
    }
}

namespace Utilizr.Conversion
{
    public static class DateTimeExtensions
    {
        public static long ToUnixTimestamp(this DateTime value)
        {
            return new DateTimeOffset(value.ToUniversalTime()).ToUnixTimeSeconds();
        }

        public static DateTime ToDateTime(this long unixTimestamp, DateTimeKind kind)
        {
            var utc = DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).UtcDateTime;
            return kind == DateTimeKind.Local ? utc.ToLocalTime() : DateTime.SpecifyKind(utc, kind);
        }
    }
}

namespace Utilizr.FileSystem
{
    public static class PathHelper
    {
        public static string Combine(string first, string second)
        {
            return Path.Combine(first, second);
        }
    }
}

namespace Utilizr.Async
{
    public delegate void Action();

    public static class AsyncHelper
    {
        private class Work : IAsyncResult
        {
            public ManualResetEvent Done { get; } = new ManualResetEvent(false);
            public Exception Error { get; set; }
            public object AsyncState => null;
            public WaitHandle AsyncWaitHandle => Done;
            public bool CompletedSynchronously => false;
            public bool IsCompleted => Done.WaitOne(0);
        }

        /// <summary>
        /// Runs the action on its own background thread. A failure is kept for EndExecute, and
        /// logged as well when logExceptions is set.
        /// </summary>
        public static IAsyncResult BeginExecute(Action action, AsyncCallback callback = null, bool logExceptions = false)
        {
            var work = new Work();
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    work.Error = ex;
                    if (logExceptions)
                    {
                        Logging.Log.Exception("AsyncHelper", ex);
                    }
                }
                finally
                {
                    work.Done.Set();
                }
                callback?.Invoke(work);
            });
            thread.IsBackground = true;
            thread.Start();
            return work;
        }

        /// <summary>
        /// Waits for the work and rethrows what it threw.
        /// </summary>
        public static void EndExecute(IAsyncResult result)
        {
            var work = (Work)result;
            work.Done.WaitOne();
            if (work.Error != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(work.Error).Throw();
            }
        }
    }

    public static class Sleeper
    {
        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }
}

namespace Utilizr.Collections
{
    public class BlockingQueue<T> where T : class
    {
        private const int DEQUEUE_WAIT_MS = 1000;
        private readonly Queue<T> _items = new Queue<T>();

        public void Enqueue(T item)
        {
            lock (_items)
            {
                _items.Enqueue(item);
                Monitor.Pulse(_items);
            }
        }

        /// <summary>
        /// Waits up to a second for an item; null when none came.
        /// </summary>
        public T Dequeue()
        {
            lock (_items)
            {
                if (_items.Count == 0)
                {
                    Monitor.Wait(_items, DEQUEUE_WAIT_MS);
                }
                return _items.Count > 0 ? _items.Dequeue() : null;
            }
        }
    }

    /// <summary>
    /// A string-keyed dictionary kept in a JSON file; every change is written through.
    /// </summary>
    public class PersistentDictionary<TValue>
    {
        private readonly string _path;
        private readonly bool _readOnly;
        private readonly Dictionary<string, TValue> _items;

        public PersistentDictionary(string path, bool readOnly)
        {
            _path = path;
            _readOnly = readOnly;
            _items = File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<string, TValue>>(File.ReadAllText(path)) ?? new Dictionary<string, TValue>()
                : new Dictionary<string, TValue>();
        }

        public bool ContainsKey(string key)
        {
            lock (_items)
            {
                return _items.ContainsKey(key);
            }
        }

        public void Add(string key, TValue value)
        {
            lock (_items)
            {
                _items.Add(key, value);
                if (!_readOnly)
                {
                    File.WriteAllText(_path, JsonConvert.SerializeObject(_items));
                }
            }
        }
    }
}
