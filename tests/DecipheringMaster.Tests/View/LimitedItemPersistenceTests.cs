using System.IO;
using System.Linq;
using DecipheringMaster.View;
using UnityEngine;
using Xunit;

namespace DecipheringMaster.Tests.View;

/// <summary>排行榜、限定道具冷却与保底计数存在 PlayerPrefs 文件里，重启玩家后仍在。</summary>
public sealed class LimitedItemPersistenceTests
{
    [Fact]
    public void ScoresCooldownsAndPitySurviveARestart()
    {
        // 只有两件限定道具够得上最低分数；上一场在第 1 局抽中过两者，之后已连续 2 局没出限定道具。
        using var host = new GameHost("\"MinItemScore\":10000000,\"ItemCount\":3");
        File.WriteAllText(PlayerPrefs.FilePath,
            "{\"Strings\":{\"dm.limitedItem.oceanTear.lastRound.v2\":\"1\",\"dm.limitedItem.heartOfAfrica.lastRound.v2\":\"1\"}," +
            "\"Ints\":{\"dm.limitedItem.pityMissStreak.v1\":2}}");
        var installer = host.StartGame();
        var controller = installer.Controller;
        RoundKit.QuickSearch();
        var client = host.Connect(host.ControlPort);

        Assert.Empty(controller.Board.Items);
        RoundKit.Crack(host, client, "观众A");
        Assert.True(host.RunUntil(() => controller.CurrentRound.RoundIndex == 2 && controller.RoundActive));
        var limited = Assert.Single(controller.Board.Items);
        Assert.True(limited.IsLimitedItem);

        RoundKit.Crack(host, client, "观众A", "观众B");
        Assert.True(host.RunUntil(() => controller.CurrentRound.RoundIndex == 3 && controller.RoundActive));
        Assert.Contains("未找到限定道具检视视频", host.Log);
        Assert.Empty(controller.Board.Items);
        var scores = installer.Leaderboard.Top(9).Select(e => (e.UserName, e.Score)).ToList();
        Assert.NotEmpty(scores);
        client.Dispose();
        host.QuitGame();

        installer = host.StartGame();
        controller = installer.Controller;
        RoundKit.QuickSearch();
        Assert.Equal(scores, installer.Leaderboard.Top(9).Select(e => (e.UserName, e.Score)).ToList());
        var texts = Engine.ScreenTexts.ToList();
        Assert.All(scores, s => Assert.Equal(RoundKit.Coins(s.Score), texts[texts.IndexOf(s.UserName) + 1]));
        Assert.Empty(controller.Board.Items);
        Assert.Equal(2, new PlayerPrefsLimitedItemCooldownStore().GetPityMissStreak());

        // 开发者模式绕过冷却：下一局两件限定道具都可出现。
        host.WriteSettings("\"MinItemScore\":10000000,\"ItemCount\":3,\"DeveloperMode\":true");
        using var again = host.Connect(host.ControlPort);
        RoundKit.Crack(host, again, "观众A");
        Assert.True(host.RunUntil(() => controller.CurrentRound.RoundIndex == 2 && controller.RoundActive));
        Assert.Equal(3, controller.Board.Items.Count(i => i.IsLimitedItem));
    }
}
