namespace DecipheringMaster.Messaging
{
    public readonly struct LiveMessage
    {
        public string UserId { get; }
        public string UserName { get; }
        public string Content { get; }
        public LiveEventKind Kind { get; }
        public string GiftName { get; }
        public int GiftCount { get; }

        public LiveMessage(string userId, string userName, string content, LiveEventKind kind = LiveEventKind.Chat, string giftName = null, int giftCount = 0)
        {
            UserId = userId;
            UserName = userName;
            Content = content;
            Kind = kind;
            GiftName = giftName;
            GiftCount = giftCount;
        }

        public static LiveMessage Chat(string userId, string userName, string content)
            => new LiveMessage(userId, userName, content, LiveEventKind.Chat);

        public static LiveMessage Gift(string userId, string userName, string giftName, int giftCount)
            => new LiveMessage(userId, userName, null, LiveEventKind.Gift, giftName, giftCount);

        public static LiveMessage Like(string userId, string userName, int count = 1)
            => new LiveMessage(userId, userName, null, LiveEventKind.Like, null, count < 1 ? 1 : count);
    }
}
