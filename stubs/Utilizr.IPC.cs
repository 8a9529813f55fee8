// Stand-in for the maker's Utilizr.IPC library: duplex services over named pipes (Unix sockets in
// the data directory here) with StreamJsonRpc, token authentication, callback subscribers, and the
// Windows session tokens of a caller.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using StreamJsonRpc;
using UiPath.CoreIpc;
using Utilizr.Extensions;
using Utilizr.Info;
using Utilizr.Logging;

namespace Utilizr.IPC
{
    public class AuthResult
    {
        public bool Success { get; set; }
    }

    public interface IDuplexService
    {
        Task Ping();
        Task RegisterForCallbacks(Message message);
    }

    public interface IAuthenticatedService : IDuplexService
    {
        Task<AuthResult> Authenticate(string token, Message message);
    }

    /// <summary>
    /// One client connection on the server side, with the proxy for calling the client back.
    /// </summary>
    internal sealed class Connection
    {
        public object Callback { get; set; }
        public JsonRpc Rpc { get; set; }
        public bool IsOpen => Rpc != null && !Rpc.IsDisposed && !Rpc.Completion.IsCompleted;
    }

    internal static class Pipes
    {
        private const int MSG_PEEK = 0x2;
        private const int MSG_DONTWAIT = 0x40;

        [DllImport("libc", SetLastError = true)]
        private static extern nint recv(nint socket, byte[] buffer, nint length, int flags);

        /// <summary>
        /// The other end may have closed the pipe before this end's reader has seen it: a peek that
        /// finds the end of the stream tells so at once.
        /// </summary>
        public static bool ServerClosed(PipeStream pipe)
        {
            return recv(pipe.SafePipeHandle.DangerousGetHandle(), new byte[1], 1, MSG_PEEK | MSG_DONTWAIT) == 0;
        }

        /// <summary>
        /// The pipe (a Unix socket here) lives in the data directory, so engines with different
        /// data directories do not meet.
        /// </summary>
        public static string NameFor(string uri)
        {
            var name = new string(new Uri(uri).AbsolutePath.Trim('/').Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            return Path.Combine(AppInfo.DataDirectory, name);
        }

        public static JsonMessageFormatter Formatter(Connection boundTo = null)
        {
            var formatter = new JsonMessageFormatter();
            formatter.JsonSerializer.Converters.Add(new VersionConverter());
            if (boundTo != null)
            {
                formatter.JsonSerializer.Converters.Add(new BoundMessageConverter(boundTo));
            }
            return formatter;
        }

        private class BoundMessageConverter : JsonConverter<Message>
        {
            private readonly Connection _connection;

            public BoundMessageConverter(Connection connection)
            {
                _connection = connection;
            }

            public override Message ReadJson(JsonReader reader, Type objectType, Message existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                reader.Skip();
                return new Message { Connection = _connection };
            }

            public override void WriteJson(JsonWriter writer, Message value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WriteEndObject();
            }
        }
    }

    /// <summary>
    /// Serves one service object on one address for any number of clients.
    /// </summary>
    public sealed class ServiceHost<TCallbacks> : IDisposable where TCallbacks : class
    {
        private readonly object _service;
        private readonly string _pipeName;
        private readonly CancellationTokenSource _closing = new CancellationTokenSource();
        private readonly List<JsonRpc> _connections = new List<JsonRpc>();
        private Task _accepting;

        public ServiceHost(object service, string uri)
        {
            _service = service;
            _pipeName = Pipes.NameFor(uri);
        }

        public void Open()
        {
            var first = NewPipe();
            _accepting = Task.Run(() => AcceptLoop(first));
        }

        private NamedPipeServerStream NewPipe()
        {
            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private async Task AcceptLoop(NamedPipeServerStream pipe)
        {
            while (!_closing.IsCancellationRequested)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(_closing.Token);
                    var connected = pipe;
                    pipe = NewPipe();
                    Attach(connected);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Log.Exception("ServiceHost", ex);
                    pipe.Dispose();
                    pipe = NewPipe();
                }
            }
            pipe.Dispose();
        }

        private void Attach(NamedPipeServerStream pipe)
        {
            var connection = new Connection();
            var rpc = new JsonRpc(new HeaderDelimitedMessageHandler(pipe, Pipes.Formatter(connection)));
            rpc.AddLocalRpcTarget(_service);
            connection.Callback = rpc.Attach<TCallbacks>();
            connection.Rpc = rpc;
            rpc.Disconnected += (s, e) =>
            {
                lock (_connections)
                {
                    _connections.Remove(rpc);
                }
                pipe.Dispose();
            };
            lock (_connections)
            {
                _connections.Add(rpc);
            }
            rpc.StartListening();
        }

        /// <summary>
        /// Waits for the accept loop to release its waiting pipe, so that a late release cannot
        /// remove the address that a new host has taken since.
        /// </summary>
        public void Dispose()
        {
            _closing.Cancel();
            _accepting?.Wait();
            List<JsonRpc> open;
            lock (_connections)
            {
                open = _connections.ToList();
            }
            open.ForEach(rpc => rpc.Dispose());
        }
    }

    public static class ClientContainer
    {
        public static ClientContainer<TService, TCallbacks> CreateDuplex<TService, TCallbacks>(string uri, TCallbacks callbacks) where TService : class
        {
            return new ClientContainer<TService, TCallbacks>(uri, callbacks);
        }
    }

    /// <summary>
    /// Connects on first use of Client, and again on the next use after the connection is lost.
    /// </summary>
    public class ClientContainer<TService, TCallbacks> where TService : class
    {
        private const int CONNECT_TIMEOUT_MS = 10000;
        private readonly string _pipeName;
        private readonly TCallbacks _callbacks;
        private readonly object _lock = new object();
        private NamedPipeClientStream _pipe;
        private JsonRpc _rpc;
        private TService _client;

        public event EventHandler Connected;
        public event EventHandler Disconnected;

        public ClientContainer(string uri, TCallbacks callbacks)
        {
            _pipeName = Pipes.NameFor(uri);
            _callbacks = callbacks;
        }

        public TService Client
        {
            get
            {
                lock (_lock)
                {
                    if (_pipe?.IsConnected != true || Pipes.ServerClosed(_pipe))
                    {
                        Connect();
                    }
                    return _client;
                }
            }
        }

        private void Connect()
        {
            _rpc?.Dispose();
            var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(CONNECT_TIMEOUT_MS);
            var rpc = new JsonRpc(new HeaderDelimitedMessageHandler(pipe, Pipes.Formatter()));
            rpc.AddLocalRpcTarget<TCallbacks>(_callbacks, null);
            _client = rpc.Attach<TService>();
            rpc.Disconnected += (s, e) =>
            {
                pipe.Dispose();
                Disconnected?.Invoke(this, EventArgs.Empty);
            };
            rpc.StartListening();
            _pipe = pipe;
            _rpc = rpc;
            ((IDuplexService)_client).RegisterForCallbacks(new Message()).Wait();
            Connected?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Accepts a client whose token hashes the shared secret with the current UTC minute (or the
    /// previous one, when allowed) and remembers its connection.
    /// </summary>
    public class Authenticator<TCallbacks>
    {
        private readonly string _id;
        private readonly string _logCat;
        private readonly bool _allowPreviousMinute;
        private readonly ConditionalWeakTable<Connection, object> _authenticated = new ConditionalWeakTable<Connection, object>();

        public Authenticator(string id, string logCat, bool allowPreviousMinute)
        {
            _id = id;
            _logCat = logCat;
            _allowPreviousMinute = allowPreviousMinute;
        }

        public AuthResult Authenticate(string token, Message message)
        {
            var now = DateTime.UtcNow;
            var success = token == TokenFor(now) || (_allowPreviousMinute && token == TokenFor(now.AddMinutes(-1)));
            if (success && message?.Connection != null)
            {
                _authenticated.AddOrUpdate(message.Connection, null);
            }
            Log.Info(_logCat, success ? "Client authenticated" : "Client authentication refused");
            return new AuthResult { Success = success };
        }

        public bool IsAuthenticated(Message message)
        {
            return message?.Connection != null && _authenticated.TryGetValue(message.Connection, out _);
        }

        private string TokenFor(DateTime utc)
        {
            return (_id.Replace("_", "") + utc.Minute.ToString()).HashMD5();
        }
    }

    public class ServiceCallbackManager<T>
    {
        private readonly List<Connection> _subscribers = new List<Connection>();

        public IEnumerable<T> Invokers => Live().Select(s => (T)s.Callback).ToList();

        private List<Connection> Live()
        {
            lock (_subscribers)
            {
                _subscribers.RemoveAll(s => !s.IsOpen);
                return _subscribers.ToList();
            }
        }

        public void AddSubscriber(Message message)
        {
            lock (_subscribers)
            {
                if (message?.Connection != null && !_subscribers.Contains(message.Connection))
                {
                    _subscribers.Add(message.Connection);
                }
            }
        }

        public void InvokeAll(Action<T> action)
        {
            foreach (var subscriber in Live())
            {
                try
                {
                    action((T)subscriber.Callback);
                }
                catch (Exception ex)
                {
                    Log.Exception("ServiceCallbackManager", ex);
                    lock (_subscribers)
                    {
                        _subscribers.Remove(subscriber);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A session token here is the id of a process whose user it stands for; the system's is
    /// process 1, which runs as root.
    /// </summary>
    public static class WTSHelper
    {
        public static IntPtr GetUserImpersonationToken(int pid)
        {
            try
            {
                using (Process.GetProcessById(pid))
                {
                    return new IntPtr(pid);
                }
            }
            catch (ArgumentException)
            {
                return IntPtr.Zero;
            }
        }

        public static IntPtr GetSystemImpersonationToken()
        {
            return new IntPtr(1);
        }
    }
}
