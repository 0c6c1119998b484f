using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DecipheringMaster.Messaging
{
    /// <summary>
    /// 在接收端限流点赞（Kind = Like）：每个时间窗口最多放行固定数量，超出部分丢弃，
    /// 并把每个放行的点赞拉平为 count = 1 的独立事件，依次错峰发出（避免同帧视觉堆叠）。
    /// 非点赞消息（聊天 / 礼物）原样透传。
    /// </summary>
    public sealed class ThrottledLikeSource : ILiveMessageSource, IDisposable
    {
        private readonly ILiveMessageSource _inner;
        private readonly int _maxLikesPerWindow;
        private readonly float _emitInterval;
        private readonly Queue<LiveMessage> _pendingEmit = new Queue<LiveMessage>();

        private double _windowStartMs;
        private int _likesUsedInWindow;
        private float _emitCooldown;

        public event Action<LiveMessage> MessageReceived;

        public float FlushSeconds { get; }
        public int MaxLikesPerWindow => _maxLikesPerWindow;
        public float EmitInterval => _emitInterval;

        public ThrottledLikeSource(ILiveMessageSource inner, float flushSeconds = 1f, int maxLikesPerWindow = 4, float emitInterval = 0.15f)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            FlushSeconds = flushSeconds > 0f ? flushSeconds : 1f;
            _maxLikesPerWindow = maxLikesPerWindow < 1 ? 1 : maxLikesPerWindow;
            _emitInterval = emitInterval > 0f ? emitInterval : 0.15f;
            _windowStartMs = NowMs();
            _inner.MessageReceived += OnInner;
        }

        private void OnInner(LiveMessage msg)
        {
            if (msg.Kind != LiveEventKind.Like)
            {
                MessageReceived?.Invoke(msg);
                return;
            }

            AdvanceWindowIfExpired();

            var wanted = msg.GiftCount < 1 ? 1 : msg.GiftCount;
            var remainingBudget = Math.Max(0, _maxLikesPerWindow - _likesUsedInWindow);
            var taken = Math.Min(wanted, remainingBudget);

            for (var i = 0; i < taken; i++)
                _pendingEmit.Enqueue(LiveMessage.Like(msg.UserId, msg.UserName, 1));

            _likesUsedInWindow += taken;
        }

        /// <summary>主线程每帧调用：按窗口到期 + 错峰发出。</summary>
        public void Tick(float deltaTime)
        {
            AdvanceWindowIfExpired();
            EmitPendingLikes(deltaTime);
        }

        /// <summary>立即释放当前窗口内的全部点赞（场景卸载前调用）。</summary>
        public void Flush()
        {
            _windowStartMs = NowMs();
            _likesUsedInWindow = 0;
            _emitCooldown = 0f;

            while (_pendingEmit.Count > 0)
                MessageReceived?.Invoke(_pendingEmit.Dequeue());
        }

        private void EmitPendingLikes(float deltaTime)
        {
            if (_pendingEmit.Count == 0)
                return;

            _emitCooldown -= deltaTime;
            if (_emitCooldown > 0f)
                return;

            MessageReceived?.Invoke(_pendingEmit.Dequeue());
            _emitCooldown += _emitInterval;
        }

        private void AdvanceWindowIfExpired()
        {
            var now = NowMs();
            if (now - _windowStartMs >= FlushSeconds * 1000.0)
            {
                _windowStartMs = now;
                _likesUsedInWindow = 0;
            }
        }

        private static double NowMs()
            => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

        public void Dispose()
        {
            _inner.MessageReceived -= OnInner;
            _pendingEmit.Clear();
        }
    }
}
