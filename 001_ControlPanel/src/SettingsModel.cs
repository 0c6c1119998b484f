/*
 * Stores the control-panel settings as indented JSON in the current user's local application data
 * folder. Load reads the file and repairs the decrypt chance fields. If the file is missing,
 * unreadable or null, Load returns a fresh SettingsData. Save creates the folder and overwrites
 * the file, using the same serializer options as Load.
 */
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DecipheringMaster.ControlPanel;

/// <summary>
/// The property initializers give the defaults for a new object and for any property a loaded file
/// omits, because the deserializer only sets the properties it finds.
/// </summary>
public sealed class SettingsData
{
    public int BoardSize { get; set; } = 7;
    public int ItemCount { get; set; } = 10;
    public int MinItemScore { get; set; }
    public int SequentialWindow { get; set; } = 5;
    public int ListenPort { get; set; } = 20001;
    public int ControlPort { get; set; } = 20002;
    public bool AutoLaunchDanmakuExe { get; set; } = true;
    public string DanmakuExePath { get; set; } = "";
    public int WindowSizePreset { get; set; } = 1;
    public int RarityWhite { get; set; } = 41;
    public int RarityGreen { get; set; } = 60;
    public int RarityBlue { get; set; } = 58;
    public int RarityPurple { get; set; } = 81;
    public int RarityGold { get; set; } = 89;
    public int RarityRed { get; set; } = 74;
    public int RevealMode { get; set; }
    public bool DeveloperMode { get; set; }
    public bool DecryptionEasyMode { get; set; }
    public string MainMenuBackgroundPath { get; set; } = "";
    public string GameBackgroundPath { get; set; } = "";

    /// <summary>
    /// Besides its own use, this value fills in the gift and like chances during migration when
    /// they are not positive.
    /// </summary>
    public float DecryptSpeedMultiplier { get; set; } = 0.40f;
    public float GiftDecryptCorrectChance { get; set; } = 0.06f;
    public float LikeDecryptCorrectChance { get; set; } = 0.02f;
    public float ChatDecryptCorrectChance { get; set; } = 0.25f;
    public float DecryptAnimationSpeedMultiplier { get; set; } = 1f;
    public float ItemValueMultiplier { get; set; } = 1.5f;

    public bool GiftXiaoXinXinEnabled { get; set; } = true;
    public int GiftXiaoXinXinAttempts { get; set; } = 5;
    public bool GiftFlowerEnabled { get; set; } = true;
    public int GiftFlowerAttempts { get; set; } = 66;
    public bool GiftJoinCardEnabled { get; set; } = true;
    public int GiftJoinCardAttempts { get; set; } = 1;
    public bool GiftFanBadgeEnabled { get; set; } = true;
    public int GiftFanBadgeAttempts { get; set; } = 52;
    public bool GiftBangBangTangEnabled { get; set; } = true;
    public int GiftBangBangTangAttempts { get; set; } = 1;
    public bool GiftBiXinTuTuEnabled { get; set; } = true;
    public int GiftBiXinTuTuAttempts { get; set; } = 5;
    public bool GiftAiNiYoEnabled { get; set; } = true;
    public int GiftAiNiYoAttempts { get; set; } = 10;
    public bool GiftQianZhiHeEnabled { get; set; } = true;
    public int GiftQianZhiHeAttempts { get; set; } = 20;
    public bool GiftJiaYouYaEnabled { get; set; } = true;
    public int GiftJiaYouYaAttempts { get; set; } = 50;
}

public static class SettingsStore
{
    public static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DecipheringMaster");

    public static string FilePath => Path.Combine(Dir, "settings.json");

    public static SettingsData Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // Property names match without regard to case, so a hand-edited file with
                // different casing still loads.
                var d = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(FilePath), Options);
                // A file that holds only the JSON literal null deserializes to null, so Load
                // returns the defaults.
                if (d != null)
                {
                    MigrateDecryptCorrectChances(d);
                    return d;
                }
            }
        }
        catch
        {
            // ignore corrupt file
        }

        return new SettingsData();
    }

    /// <summary>
    /// Runs on every load, not only on old files, so hand-edited out-of-range values are also
    /// pulled back into range. Non-positive chances are filled in first, and then all three are
    /// normalized.
    /// </summary>
    private static void MigrateDecryptCorrectChances(SettingsData d)
    {
        // 兼容：礼物/点赞胜率缺失时从 DecryptSpeedMultiplier 自动迁移。
        var normalized = NormalizeChance(d.DecryptSpeedMultiplier);
        // With the default multiplier 0.40 and a gift chance of 0, the gift chance becomes 0.40.
        // With a multiplier of 0, the fallback 0.06 is used.
        if (d.GiftDecryptCorrectChance <= 0f)
            d.GiftDecryptCorrectChance = normalized > 0f ? normalized : 0.06f;
        if (d.LikeDecryptCorrectChance <= 0f)
            d.LikeDecryptCorrectChance = normalized > 0f ? normalized : 0.02f;
        if (d.ChatDecryptCorrectChance <= 0f)
            d.ChatDecryptCorrectChance = 0.25f;

        d.GiftDecryptCorrectChance = NormalizeChance(d.GiftDecryptCorrectChance);
        d.LikeDecryptCorrectChance = NormalizeChance(d.LikeDecryptCorrectChance);
        d.ChatDecryptCorrectChance = NormalizeChance(d.ChatDecryptCorrectChance);
        // The result is clamped to 0.5–3, and a non-positive value counts as 1. So 0 becomes 1,
        // 0.2 becomes 0.5 and 5 becomes 3.
        d.DecryptAnimationSpeedMultiplier = Math.Min(Math.Max(d.DecryptAnimationSpeedMultiplier <= 0f ? 1f : d.DecryptAnimationSpeedMultiplier, 0.5f), 3f);
    }

    private static float NormalizeChance(float value)
    {
        if (value <= 0f) return 0f;
        // 以前 6 = “6%”，新版要变成 0.06，避免变成 600%。
        if (value > 1f)
        {
            // Values above 1 up to 3 reset to 0.40. Values up to 100 are divided by 100, so 50
            // gives 0.5. Values above 100 also reset to 0.40.
            if (value <= 3f) return 0.40f;
            if (value <= 100f) return Math.Min(Math.Max(value / 100f, 0.01f), 1f);
            return 0.40f;
        }
        // Fractions are kept within 0.01–1, so 0.005 becomes 0.01.
        return Math.Min(Math.Max(value, 0.01f), 1f);
    }

    public static void Save(SettingsData data)
    {
        // Unlike Load, Save lets I/O errors propagate to the caller.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(data, Options));
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
