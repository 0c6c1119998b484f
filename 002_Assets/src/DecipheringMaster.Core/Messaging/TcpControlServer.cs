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
    /// 接收本机控制命令（换主题等）。收到的每一行字符串经 CommandReceived 上抛。
    /// 与 TcpLiveMessageSource 同款单监听线程 + 主线程 Pump 模式。
    /// </summary>
    public sealed class TcpControlServer : IDisposable
    {
        private readonly int _port;
        private readonly bool _loopbackOnly;
        private readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();

        private TcpListener _listener;
        private Thread _thread;
        private volatile bool _running;

        /// <summary>收到一行命令（去掉换行后的原文）。主线程回调。</summary>
        public event Action<string> CommandReceived;

        /// <summary>监听失败原因；空串表示正常。</summary>
        public string LastError { get; private set; }

        public bool IsListening => _running;
        public int Port => _port;

        public TcpControlServer(int port, bool loopbackOnly = true)
        {
            _port = port;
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
                Name = "TcpControlServer",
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
                LastError = $"监听控制端口 {_port} 失败: {ex.Message}";
                _running = false;
                return;
            }

            while (_running)
            {
                try
                {
                    using var client = _listener.AcceptTcpClient();
                    using var stream = client.GetStream();
                    using var reader = new StreamReader(stream, new UTF8Encoding(false));
                    LastError = null;

                    string line;
                    while (_running && (line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        _queue.Enqueue(line);
                    }
                }
                catch (Exception ex)
                {
                    if (!_running)
                        break;
                    LastError = "控制连接出错: " + ex.Message;
                }
            }
        }

        /// <summary>主线程调用，取走并分发命令。</summary>
        public void Pump()
        {
            while (_queue.TryDequeue(out var line))
                CommandReceived?.Invoke(line);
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
