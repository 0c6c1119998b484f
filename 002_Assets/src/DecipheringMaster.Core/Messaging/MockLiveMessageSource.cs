using System;

namespace DecipheringMaster.Messaging
{
    /// <summary>
    /// Runs without a local LiveTCP proxy; emit messages from UI or tests.
    /// </summary>
    public sealed class MockLiveMessageSource : ILiveMessageSource
    {
        public event Action<LiveMessage> MessageReceived;

        public void Emit(LiveMessage message)
        {
            MessageReceived?.Invoke(message);
        }

        public void Emit(string userId, string userName, string content)
        {
            Emit(new LiveMessage(userId, userName, content));
        }
    }
}
