using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DecipheringMaster.Game;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 采集端目录下的 gifts.json:写出当前启用的礼物(名称、破译次数),
    /// 保留主播已填写的别名;别名再加回礼物表,使别名也能识别为该礼物。
    /// </summary>
    public static class GiftAliasConfig
    {
        private const string FileName = "gifts.json";

        /// <summary>按礼物表重写 gifts.json,已写的别名原样保留。</summary>
        public static void SyncGiftsJson(string clientRoot, GiftDecryptionTable table)
        {
            var path = Path.Combine(clientRoot, FileName);
            if (!TryRead(path, out var existing))
            {
                return;
            }

            var aliases = new Dictionary<string, List<string>>();
            foreach (var gift in existing.gifts)
            {
                if (!string.IsNullOrEmpty(gift.name) && gift.aliases != null)
                    aliases[gift.name] = gift.aliases;
            }

            var file = new GiftsFile();
            foreach (var pair in table.Gifts)
            {
                file.gifts.Add(new GiftEntry
                {
                    name = pair.Key,
                    attempts = pair.Value,
                    aliases = aliases.TryGetValue(pair.Key, out var list) ? list : new List<string>()
                });
            }

            try
            {
                File.WriteAllText(path, JsonUtility.ToJson(file, true), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Deciphering] 写入 gifts.json 失败: {ex.Message}");
            }
        }

        /// <summary>把 gifts.json 中的别名加入礼物表。</summary>
        public static void ApplyTo(GiftDecryptionTable table, string clientRoot)
        {
            if (!TryRead(Path.Combine(clientRoot, FileName), out var file))
            {
                return;
            }

            foreach (var gift in file.gifts)
            {
                if (string.IsNullOrEmpty(gift.name) || gift.aliases == null)
                    continue;

                foreach (var alias in gift.aliases)
                {
                    if (!string.IsNullOrWhiteSpace(alias))
                        table.AddAlias(alias.Trim(), gift.name);
                }
            }
        }

        /// <summary>读取 gifts.json;文件不存在视为空。内容损坏时返回 false(不覆盖主播的文件)。</summary>
        private static bool TryRead(string path, out GiftsFile file)
        {
            file = new GiftsFile();
            if (!File.Exists(path))
            {
                return true;
            }

            try
            {
                file = JsonUtility.FromJson<GiftsFile>(File.ReadAllText(path)) ?? new GiftsFile();
                file.gifts ??= new List<GiftEntry>();
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Deciphering] gifts.json 无法解析,本次不改动也不读取别名: {ex.Message}");
                return false;
            }
        }

        [Serializable]
        private sealed class GiftsFile
        {
            public List<GiftEntry> gifts = new List<GiftEntry>();
        }

        [Serializable]
        private sealed class GiftEntry
        {
            public string name;
            public int attempts;
            public List<string> aliases = new List<string>();
        }
    }
}
