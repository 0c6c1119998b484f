using System;
using System.IO;
using DecipheringMaster.ControlPanel;
using Xunit;

namespace DecipheringMaster.Tests.ControlPanel;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "dm-settings-" + Guid.NewGuid().ToString("N"));

    public SettingsStoreTests()
    {
        // LocalApplicationData 在 Linux 上取 XDG_DATA_HOME（目录须已存在）：把设置文件指向临时目录。
        Directory.CreateDirectory(_dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
        Directory.Delete(_dataHome, true);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        SettingsStore.Save(new SettingsData { DeveloperMode = true, ControlPort = 30002, GiftDecryptCorrectChance = 0.1f });

        var loaded = SettingsStore.Load();

        Assert.Equal(Path.Combine(_dataHome, "DecipheringMaster", "settings.json"), SettingsStore.FilePath);
        Assert.True(loaded.DeveloperMode);
        Assert.Equal(30002, loaded.ControlPort);
        Assert.Equal(0.1f, loaded.GiftDecryptCorrectChance);
    }

    [Theory]
    [InlineData("{\"GiftDecryptCorrectChance\":6,\"LikeDecryptCorrectChance\":2,\"ChatDecryptCorrectChance\":250}", 0.06f, 0.40f, 0.40f)]
    [InlineData("{\"GiftDecryptCorrectChance\":0,\"LikeDecryptCorrectChance\":0,\"ChatDecryptCorrectChance\":0,\"DecryptSpeedMultiplier\":30}", 0.30f, 0.30f, 0.25f)]
    [InlineData("{\"giftDecryptCorrectChance\":0.001,\"LikeDecryptCorrectChance\":0.5,\"ChatDecryptCorrectChance\":1}", 0.01f, 0.5f, 1f)]
    public void OldChanceValuesAreMigrated(string json, float gift, float like, float chat)
    {
        var loaded = LoadFrom(json);

        Assert.Equal(gift, loaded.GiftDecryptCorrectChance, 4);
        Assert.Equal(like, loaded.LikeDecryptCorrectChance, 4);
        Assert.Equal(chat, loaded.ChatDecryptCorrectChance, 4);
    }

    [Theory]
    [InlineData(0.1f, 0.5f)]
    [InlineData(5f, 3f)]
    public void AnimationSpeedIsClamped(float stored, float expected)
    {
        var loaded = LoadFrom("{\"DecryptAnimationSpeedMultiplier\":" + stored.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}");

        Assert.Equal(expected, loaded.DecryptAnimationSpeedMultiplier);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void CorruptFileGivesDefaults(string json)
    {
        var loaded = LoadFrom(json);

        Assert.Equal(20002, loaded.ControlPort);
        Assert.Equal(7, loaded.BoardSize);
        Assert.Equal(0.06f, loaded.GiftDecryptCorrectChance);
    }

    private static SettingsData LoadFrom(string json)
    {
        Directory.CreateDirectory(SettingsStore.Dir);
        File.WriteAllText(SettingsStore.FilePath, json);
        return SettingsStore.Load();
    }
}
