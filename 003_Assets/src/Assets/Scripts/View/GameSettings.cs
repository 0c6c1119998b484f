using System;
using System.Collections.Generic;
using System.IO;
using DecipheringMaster.Decryption;
using DecipheringMaster.Game;
using DecipheringMaster.Items;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// 游戏读取的设置:控制面板写入的 settings.json(与 SettingsStore.FilePath 同一文件)。
    /// 文件缺失或损坏时使用与控制面板相同的默认值。
    /// </summary>
    public static class GameSettings
    {
        private static SettingsFile _data = new SettingsFile();

        /// <summary>首次使用时读取一次(菜单场景的组件在 GameInstaller 之前就会读设置)。</summary>
        static GameSettings()
        {
            Reload();
        }

        public static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DecipheringMaster", "settings.json");

        public static int BoardSize => _data.BoardSize;
        public static int ItemCount => _data.ItemCount;
        public static int MinItemScore => _data.MinItemScore;
        public static int SequentialWindow => _data.SequentialWindow;
        public static int ListenPort => _data.ListenPort;
        public static int ControlPort => _data.ControlPort;
        public static RevealMode RevealMode => (RevealMode)_data.RevealMode;
        public static int WindowSizePreset => _data.WindowSizePreset;
        public static bool AutoLaunchDanmakuExe => _data.AutoLaunchDanmakuExe;
        public static string DanmakuExePath => _data.DanmakuExePath;
        public static string MainMenuBackgroundPath => _data.MainMenuBackgroundPath;
        public static float ItemValueMultiplier => _data.ItemValueMultiplier;
        public static float DecryptAnimationSpeedMultiplier => _data.DecryptAnimationSpeedMultiplier;
        public static float GiftDecryptCorrectChance => _data.GiftDecryptCorrectChance;
        public static float LikeDecryptCorrectChance => _data.LikeDecryptCorrectChance;
        public static float ChatDecryptCorrectChance => _data.ChatDecryptCorrectChance;
        public static bool DecryptionEasyMode => _data.DecryptionEasyMode;
        public static bool DeveloperMode => _data.DeveloperMode;

        /// <summary>重新读取 settings.json;缺失或损坏时回到默认值。</summary>
        public static void Reload()
        {
            var data = new SettingsFile();
            try
            {
                if (File.Exists(FilePath))
                {
                    data = JsonUtility.FromJson<SettingsFile>(File.ReadAllText(FilePath)) ?? new SettingsFile();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Deciphering] settings.json 无法解析,使用默认设置: " + ex.Message);
            }

            MigrateDecryptCorrectChances(data);
            _data = data;
        }

        public static ItemRarityWeights CreateItemRarityWeights()
        {
            return new ItemRarityWeights(
                _data.RarityWhite, _data.RarityGreen, _data.RarityBlue,
                _data.RarityPurple, _data.RarityGold, _data.RarityRed);
        }

        /// <summary>已启用且次数大于 0 的礼物,按直播间里的礼物名。</summary>
        public static IReadOnlyList<GiftRule> CreateEnabledGiftRules()
        {
            var d = _data;
            var rules = new List<GiftRule>();
            AddGift(rules, d.GiftXiaoXinXinEnabled, d.GiftXiaoXinXinAttempts, "小心心", "XiaoXinXin");
            AddGift(rules, d.GiftFlowerEnabled, d.GiftFlowerAttempts, "鲜花", "Flower");
            AddGift(rules, d.GiftJoinCardEnabled, d.GiftJoinCardAttempts, "加团卡", "JoinCard");
            AddGift(rules, d.GiftFanBadgeEnabled, d.GiftFanBadgeAttempts, "粉丝团灯牌", "FanBadge");
            AddGift(rules, d.GiftBangBangTangEnabled, d.GiftBangBangTangAttempts, "棒棒糖", "BangBangTang");
            AddGift(rules, d.GiftBiXinTuTuEnabled, d.GiftBiXinTuTuAttempts, "比心兔兔", "BiXinTuTu");
            AddGift(rules, d.GiftAiNiYoEnabled, d.GiftAiNiYoAttempts, "爱你哟", "AiNiYo");
            AddGift(rules, d.GiftQianZhiHeEnabled, d.GiftQianZhiHeAttempts, "千纸鹤", "QianZhiHe");
            AddGift(rules, d.GiftJiaYouYaEnabled, d.GiftJiaYouYaAttempts, "加油鸭", "JiaYouYa");
            return rules;
        }

        /// <summary>只含已启用礼物的礼物表。</summary>
        public static GiftDecryptionTable CreateGiftDecryptionTable()
        {
            var table = new GiftDecryptionTable();
            foreach (var rule in CreateEnabledGiftRules())
            {
                table.AddGift(rule.Name, rule.Attempts);
            }

            return table;
        }

        private static void AddGift(List<GiftRule> rules, bool enabled, int attempts, string name, string iconName)
        {
            if (enabled && attempts > 0)
            {
                rules.Add(new GiftRule(name, attempts, "GiftIcons/" + iconName));
            }
        }

        // 与控制面板 SettingsStore 相同的迁移:旧版胜率 6 表示 6%,统一成 0..1;动画倍速限制在 0.5..3。
        private static void MigrateDecryptCorrectChances(SettingsFile d)
        {
            var normalized = NormalizeChance(d.DecryptSpeedMultiplier);
            if (d.GiftDecryptCorrectChance <= 0f)
                d.GiftDecryptCorrectChance = normalized > 0f ? normalized : 0.06f;
            if (d.LikeDecryptCorrectChance <= 0f)
                d.LikeDecryptCorrectChance = normalized > 0f ? normalized : 0.02f;
            if (d.ChatDecryptCorrectChance <= 0f)
                d.ChatDecryptCorrectChance = 0.25f;

            d.GiftDecryptCorrectChance = NormalizeChance(d.GiftDecryptCorrectChance);
            d.LikeDecryptCorrectChance = NormalizeChance(d.LikeDecryptCorrectChance);
            d.ChatDecryptCorrectChance = NormalizeChance(d.ChatDecryptCorrectChance);
            d.DecryptAnimationSpeedMultiplier = Mathf.Clamp(d.DecryptAnimationSpeedMultiplier <= 0f ? 1f : d.DecryptAnimationSpeedMultiplier, 0.5f, 3f);
        }

        private static float NormalizeChance(float value)
        {
            if (value <= 0f) return 0f;
            if (value > 1f)
            {
                if (value <= 3f) return 0.40f;
                if (value <= 100f) return Mathf.Clamp(value / 100f, 0.01f, 1f);
                return 0.40f;
            }
            return Mathf.Clamp(value, 0.01f, 1f);
        }

        public sealed class GiftRule
        {
            public string Name { get; }
            public int Attempts { get; }
            public string IconResourcePath { get; }

            public GiftRule(string name, int attempts, string iconResourcePath)
            {
                Name = name;
                Attempts = attempts;
                IconResourcePath = iconResourcePath;
            }
        }

        /// <summary>settings.json 的字段,与控制面板 SettingsData 一一对应(默认值相同)。</summary>
        [Serializable]
        private sealed class SettingsFile
        {
            public int BoardSize = 7;
            public int ItemCount = 10;
            public int MinItemScore;
            public int SequentialWindow = 5;
            public int ListenPort = 20001;
            public int ControlPort = 20002;
            public bool AutoLaunchDanmakuExe = true;
            public string DanmakuExePath = "";
            public int WindowSizePreset = 1;
            public int RarityWhite = 41;
            public int RarityGreen = 60;
            public int RarityBlue = 58;
            public int RarityPurple = 81;
            public int RarityGold = 89;
            public int RarityRed = 74;
            public int RevealMode;
            public bool DeveloperMode;
            public string MainMenuBackgroundPath = "";
            public bool DecryptionEasyMode;

            public float DecryptSpeedMultiplier = 0.40f;
            public float GiftDecryptCorrectChance = 0.06f;
            public float LikeDecryptCorrectChance = 0.02f;
            public float ChatDecryptCorrectChance = 0.25f;
            public float DecryptAnimationSpeedMultiplier = 1f;
            public float ItemValueMultiplier = 1.5f;

            public bool GiftXiaoXinXinEnabled = true;
            public int GiftXiaoXinXinAttempts = 5;
            public bool GiftFlowerEnabled = true;
            public int GiftFlowerAttempts = 66;
            public bool GiftJoinCardEnabled = true;
            public int GiftJoinCardAttempts = 1;
            public bool GiftFanBadgeEnabled = true;
            public int GiftFanBadgeAttempts = 52;
            public bool GiftBangBangTangEnabled = true;
            public int GiftBangBangTangAttempts = 1;
            public bool GiftBiXinTuTuEnabled = true;
            public int GiftBiXinTuTuAttempts = 5;
            public bool GiftAiNiYoEnabled = true;
            public int GiftAiNiYoAttempts = 10;
            public bool GiftQianZhiHeEnabled = true;
            public int GiftQianZhiHeAttempts = 20;
            public bool GiftJiaYouYaEnabled = true;
            public int GiftJiaYouYaAttempts = 50;
        }
    }
}
