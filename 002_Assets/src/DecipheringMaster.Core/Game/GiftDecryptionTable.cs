using System;
using System.Collections.Generic;

namespace DecipheringMaster.Game
{
    /// <summary>
    /// 礼物 → 自动破译次数。礼物名按直播间的叫法；别名（gifts.json 中配置）解析到礼物名。
    /// 次数为 0 的礼物视为未启用。
    /// </summary>
    public sealed class GiftDecryptionTable
    {
        private readonly Dictionary<string, int> _attempts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>控制面板默认设置下启用的礼物与次数。</summary>
        public static GiftDecryptionTable Default
        {
            get
            {
                var table = new GiftDecryptionTable();
                table.AddGift("小心心", 5);
                table.AddGift("鲜花", 66);
                table.AddGift("加团卡", 1);
                table.AddGift("粉丝团灯牌", 52);
                table.AddGift("棒棒糖", 1);
                table.AddGift("比心兔兔", 5);
                table.AddGift("爱你哟", 10);
                table.AddGift("千纸鹤", 20);
                table.AddGift("加油鸭", 50);
                return table;
            }
        }

        /// <summary>礼物名 → 每个礼物的破译次数（不含别名）。</summary>
        public IReadOnlyDictionary<string, int> Gifts => _attempts;

        /// <summary>加入或覆盖一个礼物。</summary>
        public void AddGift(string name, int attempts)
        {
            _attempts[name] = attempts;
        }

        /// <summary>让 alias 解析到礼物 giftName。</summary>
        public void AddAlias(string alias, string giftName)
        {
            _aliases[alias] = giftName;
        }

        /// <summary>返回礼物的正式名：已知礼物原样返回，别名换成其礼物名，未知的名字原样返回。</summary>
        public string ResolveGiftName(string name)
        {
            if (name == null || _attempts.ContainsKey(name))
            {
                return name;
            }

            return _aliases.TryGetValue(name, out string giftName) ? giftName : name;
        }

        /// <summary>礼物次数 × 数量；未知或未启用的礼物为 0。</summary>
        public int AttemptsForGift(string name, int count)
        {
            string resolved = ResolveGiftName(name);
            if (resolved == null || count <= 0 || !_attempts.TryGetValue(resolved, out int attempts) || attempts <= 0)
            {
                return 0;
            }

            return attempts * count;
        }
    }
}
