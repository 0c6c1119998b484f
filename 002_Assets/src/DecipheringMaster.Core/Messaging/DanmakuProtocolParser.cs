using System.Globalization;
using System.Text.RegularExpressions;

namespace DecipheringMaster.Messaging
{
    public sealed class DanmakuProtocolParser
    {
        /// <summary>netstandard2.1：避免使用带超时的 Regex 构造函数重载。</summary>
        private const RegexOptions Options = RegexOptions.CultureInvariant | RegexOptions.Compiled;

        /// <summary>协议前缀：【聊天msg】、【礼物msg】、【点赞msg】（TCPproxy 输出格式）。</summary>
        private static readonly Regex TypePrefixRx = new Regex(@"^\s*【(?:聊天|礼物|点赞)msg】\s*", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex GiftRx = new Regex(
            @"^(?:\[(?<id>\d+)\])?\s*(?<user>.+?)\s+送出了\s+(?<gift>.+?)\s*[xX×*]\s*(?<count>\d+)\s*$",
            Options);

        private static readonly Regex LikeRx = new Regex(
            @"^(?:\[(?<id>\d+)\])?\s*(?<user>.+?)\s+点了\s*(?<count>\d+)\s*个赞\s*$",
            Options);

        private static readonly Regex ChatLooseRx = new Regex(
            @"^(?:\[(?<id>\d+)\])?\s*(?<user>.+?)\s+(?<content>[A-Za-z\uFF21-\uFF3A\uFF41-\uFF5A])\s*$",
            Options);

        private static readonly Regex ChatRx = new Regex(
            @"^(?:\[(?<id>\d+)\])?\s*(?<user>.+?)\s*[:：]\s*(?<content>.+)\s*$",
            Options);

        private static readonly Regex PipeChatRx = new Regex(@"^(?:chat|CHAT)\|(?<id>[^|]*)\|(?<user>[^|]*)\|(?<content>.+)\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex PipeGiftRx = new Regex(@"^(?:gift|GIFT)\|(?<id>[^|]*)\|(?<user>[^|]*)\|(?<gift>[^|]*)\|(?<count>\d+)\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex PipeLikeRx = new Regex(@"^(?:like|LIKE)\|(?<id>[^|]*)\|(?<user>[^|]*)\|(?<count>\d+)\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public bool TryParse(string raw, out LiveMessage message)
        {
            message = default;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            var line = TypePrefixRx.Replace(raw.Trim(), "", 1);

            if (TryParsePipe(line, out message))
                return true;

            var match = GiftRx.Match(line);
            if (match.Success)
            {
                GetIdentity(match, out var userId, out var userName);
                var gift = match.Groups["gift"].Value.Trim();
                var count = ToPositiveInt(match.Groups["count"].Value);
                message = LiveMessage.Gift(userId, userName, gift, count);
                return true;
            }

            match = LikeRx.Match(line);
            if (match.Success)
            {
                GetIdentity(match, out var userId, out var userName);
                var count = ToPositiveInt(match.Groups["count"].Value);
                message = LiveMessage.Like(userId, userName, count);
                return true;
            }

            match = ChatRx.Match(line);
            if (match.Success)
            {
                GetIdentity(match, out var userId, out var userName);
                var content = match.Groups["content"].Value.Trim();
                message = LiveMessage.Chat(userId, userName, content);
                return true;
            }

            match = ChatLooseRx.Match(line);
            if (match.Success)
            {
                GetIdentity(match, out var userId, out var userName);
                var content = match.Groups["content"].Value.Trim();
                message = LiveMessage.Chat(userId, userName, content);
                return true;
            }

            return false;
        }

        private bool TryParsePipe(string line, out LiveMessage message)
        {
            message = default;
            var match = PipeGiftRx.Match(line);
            if (match.Success)
            {
                GetPipeIdentity(match, out var userId, out var userName);
                message = LiveMessage.Gift(userId, userName, match.Groups["gift"].Value.Trim(), ToPositiveInt(match.Groups["count"].Value));
                return true;
            }

            match = PipeLikeRx.Match(line);
            if (match.Success)
            {
                GetPipeIdentity(match, out var userId, out var userName);
                message = LiveMessage.Like(userId, userName, ToPositiveInt(match.Groups["count"].Value));
                return true;
            }

            match = PipeChatRx.Match(line);
            if (match.Success)
            {
                GetPipeIdentity(match, out var userId, out var userName);
                message = LiveMessage.Chat(userId, userName, match.Groups["content"].Value.Trim());
                return true;
            }

            return false;
        }

        private static void GetPipeIdentity(Match match, out string userId, out string userName)
        {
            userName = match.Groups["user"].Value.Trim();
            var rawId = match.Groups["id"].Value.Trim();
            userId = string.IsNullOrEmpty(rawId) ? userName : rawId;
        }

        private static void GetIdentity(Match match, out string userId, out string userName)
        {
            userName = match.Groups["user"].Value.Trim();
            var rawId = match.Groups["id"].Value;
            userId = string.IsNullOrEmpty(rawId) ? userName : rawId;
        }

        private static int ToPositiveInt(string value)
        {
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed >= 1
                ? parsed
                : 1;
        }
    }
}
