using System;

namespace DecipheringMaster.Messaging
{
    /// <summary>
    /// 授权门：只有 isAuthorized() 为 true 时才把内层来源的消息转发出去，否则丢弃。
    /// </summary>
    public sealed class AuthorizedLiveMessageSource : ILiveMessageSource, IDisposable
    {
        private readonly ILiveMessageSource _inner;
        private readonly Func<bool> _isAuthorized;

        public event Action<LiveMessage> MessageReceived;

        public AuthorizedLiveMessageSource(ILiveMessageSource inner, Func<bool> isAuthorized)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _isAuthorized = isAuthorized ?? throw new ArgumentNullException(nameof(isAuthorized));
            _inner.MessageReceived += OnInner;
        }

        private void OnInner(LiveMessage message)
        {
            if (_isAuthorized())
            {
                MessageReceived?.Invoke(message);
            }
        }

        public void Dispose()
        {
            _inner.MessageReceived -= OnInner;
        }
    }
}
