using System;
using System.IO;
using System.Linq;
using DecipheringMaster.ControlPanel;
using DecipheringMaster.Decryption;
using DecipheringMaster.Game;
using DecipheringMaster.View;
using Xunit;

namespace DecipheringMaster.Tests.View;

/// <summary>游戏读取的本地文件：settings.json、采集端的 gifts.json。</summary>
public sealed class SettingsFilesTests : IDisposable
{
    private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "dm-view-" + Guid.NewGuid().ToString("N"));

    public SettingsFilesTests()
    {
        Directory.CreateDirectory(Path.Combine(_dataHome, "DecipheringMaster"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
        Directory.Delete(_dataHome, true);
        GameSettings.Reload();
    }

    [Fact]
    public void GameReadsWhatThePanelSaved()
    {
        SettingsStore.Save(new SettingsData
        {
            BoardSize = 9, ListenPort = 30001, RevealMode = 1, DeveloperMode = true,
            GiftXiaoXinXinAttempts = 3, GiftFlowerEnabled = false, GiftJoinCardAttempts = 0, DecryptionEasyMode = true,
        });

        GameSettings.Reload();

        Assert.Equal(SettingsStore.FilePath, GameSettings.FilePath);
        Assert.Equal(9, GameSettings.BoardSize);
        Assert.Equal(30001, GameSettings.ListenPort);
        Assert.Equal(RevealMode.Sequential, GameSettings.RevealMode);
        Assert.True(GameSettings.DeveloperMode);
        Assert.True(GameSettings.DecryptionEasyMode);
        var names = GameSettings.CreateEnabledGiftRules().Select(r => r.Name).ToList();
        Assert.Equal(7, names.Count);
        Assert.DoesNotContain("鲜花", names);
        Assert.DoesNotContain("加团卡", names);
        var table = GameSettings.CreateGiftDecryptionTable();
        Assert.Equal(6, table.AttemptsForGift("小心心", 2));
        Assert.Equal(0, table.AttemptsForGift("鲜花", 1));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void MissingOrCorruptSettingsGiveDefaults(string json)
    {
        if (json != null) File.WriteAllText(GameSettings.FilePath, json);

        GameSettings.Reload();

        Assert.Equal(7, GameSettings.BoardSize);
        Assert.Equal(20002, GameSettings.ControlPort);
        Assert.Equal(0.06f, GameSettings.GiftDecryptCorrectChance);
        Assert.Equal(9, GameSettings.CreateEnabledGiftRules().Count);
    }

    [Fact]
    public void OldChancesAreMigrated()
    {
        File.WriteAllText(GameSettings.FilePath, "{\"GiftDecryptCorrectChance\":6,\"DecryptAnimationSpeedMultiplier\":9}");

        GameSettings.Reload();

        Assert.Equal(0.06f, GameSettings.GiftDecryptCorrectChance, 4);
        Assert.Equal(3f, GameSettings.DecryptAnimationSpeedMultiplier);
    }

    [Fact]
    public void CorruptGiftsJsonIsLeftAlone()
    {
        var giftsJson = Path.Combine(_dataHome, "gifts.json");
        File.WriteAllText(giftsJson, "{ broken");

        GiftAliasConfig.SyncGiftsJson(_dataHome, GiftDecryptionTable.Default);

        Assert.Equal("{ broken", File.ReadAllText(giftsJson));
    }
}
