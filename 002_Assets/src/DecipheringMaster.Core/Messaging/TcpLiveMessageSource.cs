using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DecipheringMaster.Messaging
{
    /// <summary>
    /// Listens on a local TCP port; each incoming TCP client is a LiveTCP connection.
    /// Lines are passed to DanmakuProtocolParser (supports optional 【聊天msg】 prefix).
    /// </summary>
    public sealed class TcpLiveMessageSource : ILiveMessageSource, IDisposable
    {
        private readonly int _port;
        private readonly bool _loopbackOnly;
        private readonly DanmakuProtocolParser _parser;
        private readonly ConcurrentQueue<LiveMessage> _queue = new ConcurrentQueue<LiveMessage>();
        private readonly ConcurrentQueue<bool> _connectionQueue = new ConcurrentQueue<bool>();
        private readonly ConcurrentQueue<string> _unparsedQueue = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<string> _douyinAuthQueue = new ConcurrentQueue<string>();
        private TcpListener _listener;
        private Thread _thread;
        private volatile bool _running;

        public event Action<LiveMessage> MessageReceived;
        /// <summary>Fired on the Unity main thread after a successful Pump when a client connects/disconnects.</summary>
        public event Action<bool> ClientConnectionChanged;

        /// <summary>
        /// 收到无法识别的一行原文时回调。主线程。
        /// </summary>
        public event Action<string> UnparsedLineReceived;

        /// <summary>抖音认证操作：AUTH|douyin_id=123456。主线程回调。</summary>
        public event Action<string> DouyinAuthorizationReceived;

        public string LastError { get; private set; }

        public bool IsListening => _running;

        /// <summary>True while at least one LiveTCP client is connected.</summary>
        public bool IsClientConnected { get; private set; }

        public int Port => _port;

        public TcpLiveMessageSource(int port, DanmakuProtocolParser parser = null, bool loopbackOnly = true)
        {
            _port = port;
            _parser = parser ?? new DanmakuProtocolParser();
            _loopbackOnly = loopbackOnly;
        }

        public void Start()
        {
            if (_running)
                return;

            _running = true;
            _thread = new Thread(Loop)
            {
                IsBackground = true,
                Name = "TcpLiveMessageSource",
            };
            _thread.Start();
        }

        private void Loop()
        {
            var address = _loopbackOnly ? IPAddress.Loopback : IPAddress.Any;
            try
            {
                _listener = new TcpListener(address, _port);
                _listener.Start();
            }
            catch (Exception ex)
            {
                LastError = $"监听端口 {_port} 失败: {ex.Message}";
                _running = false;
                return;
            }

            while (_running)
            {
                var connected = false;
                try
                {
                    using var client = _listener.AcceptTcpClient();
                    using var stream = client.GetStream();
                    using var reader = new StreamReader(stream, new UTF8Encoding(false));
                    LastError = null;
                    _connectionQueue.Enqueue(true);
                    connected = true;

                    string line;
                    while (_running && (line = reader.ReadLine()) != null)
                    {
                        if (TryParseDouyinAuthorization(line, out var douyinId))
                        {
                            _douyinAuthQueue.Enqueue(douyinId);
                            continue;
                        }

                        if (_parser.TryParse(line, out var message))
                            _queue.Enqueue(message);
                        else if (!string.IsNullOrWhiteSpace(line))
                            _unparsedQueue.Enqueue(line.Trim());
                    }

                    connected = false;
                    _connectionQueue.Enqueue(false);
                }
                catch (Exception ex)
                {
                    if (connected)
                        _connectionQueue.Enqueue(false);
                    if (!_running)
                        break;
                    LastError = "接收出错: " + ex.Message;
                }
            }

            try { _listener?.Stop(); } catch { }
        }

        public void Pump()
        {
            while (_connectionQueue.TryDequeue(out var connected))
            {
                IsClientConnected = connected;
                ClientConnectionChanged?.Invoke(connected);
            }

            while (_unparsedQueue.TryDequeue(out var raw))
                UnparsedLineReceived?.Invoke(raw);

            while (_douyinAuthQueue.TryDequeue(out var didToken))
                DouyinAuthorizationReceived?.Invoke(didToken);

            while (_queue.TryDequeue(out var message))
                MessageReceived?.Invoke(message);
        }

        private static bool TryParseDouyinAuthorization(string line, out string douyinId)
        {
            douyinId = null;
            if (string.IsNullOrWhiteSpace(line))
                return false;

            var trimmed = line.Trim();
            const string prefix = "AUTH|";
            if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            var payload = trimmed.Substring(prefix.Length);
            var parts = payload.Split('|');
            foreach (var part in parts)
            {
                var token = part.Trim();
                var eq = token.IndexOf('=');
                if (eq <= 0)
                    continue;

                var key = token.Substring(0, eq).Trim();
                if (!key.Equals("douyin_id", StringComparison.OrdinalIgnoreCase) &&
                    !key.Equals("douyin", StringComparison.OrdinalIgnoreCase))
                    continue;

                douyinId = token.Substring(eq + 1).Trim();
                return !string.IsNullOrEmpty(douyinId);
            }

            return false;
        }

        public void Dispose()
        {
            _running = false;
            try { _listener?.Stop(); } catch { }
            try { _thread?.Join(500); } catch { }
            _listener = null;
            _thread = null;
        }
    }
}
