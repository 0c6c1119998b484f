using System;

namespace DecipheringMaster.Messaging
{
    /// <summary>直播消息来源（TCP、限流包装、授权门、模拟源）。</summary>
    public interface ILiveMessageSource
    {
        event Action<LiveMessage> MessageReceived;
    }

    public enum LiveEventKind
    {
        Chat,
        Gift,
        Like,
    }
}
