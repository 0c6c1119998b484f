using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using DecipheringMaster.Game;
using DecipheringMaster.Items;
using DecipheringMaster.Messaging;
using Xunit;

namespace DecipheringMaster.Tests.View;

/// <summary>运行中保存 settings.json：概率、礼物次数、开发者模式即时生效，端口换了监听也跟着换；棋盘等设置决定下次启动。</summary>
public sealed class LiveSettingsTests
{
    [Fact]
    public void SavedSettingsTakeEffectWhileRunningAndMoveTheListeners()
    {
        using var host = new GameHost();
        var controller = host.StartGame().Controller;
        var attempts = new List<DecryptAttempt>();
        var gifts = new List<GiftBoostNotice>();
        controller.AttemptStarted += attempts.Add;
        controller.GiftBoostReceived += gifts.Add;
        int oldListen = host.ListenPort, oldControl = host.ControlPort;

        host.ListenPort = GameHost.FreePort();
        host.ControlPort = GameHost.FreePort();
        host.WriteSettings("\"DeveloperMode\":true,\"GiftXiaoXinXinAttempts\":2,\"ChatDecryptCorrectChance\":1");
        Assert.True(host.RunUntil(() => host.Log.Contains("控制端口已在本地 TCP " + host.ControlPort)
            && host.Log.Contains("弹幕=100"), 1.5));

        Assert.Throws<SocketException>(() => host.Connect(oldListen));
        Assert.Throws<SocketException>(() => host.Connect(oldControl));
        var wrong = Enumerable.Range('A', 26).Select(c => (char)c)
            .First(c => Enumerable.Range(0, 6).All(i => controller.GetSlotLetter(i) != c));
        host.Connect(host.ListenPort).Dispose();
        using var panel = host.Connect(host.ControlPort, "{\"Type\":\"chat\",\"User\":\"丁\",\"Content\":\"" + wrong + "\"}",
            "{\"Type\":\"gift\",\"User\":\"主播\",\"Name\":\"小心心\",\"Count\":1}");
        Assert.True(host.RunUntil(() => attempts.Count >= 1 && gifts.Count == 1));
        Assert.True(attempts[0].IsCorrect); // 弹幕胜率 100%：猜错的字母也破译
        Assert.Equal(2, gifts[0].AttemptsAdded);
    }

    [Fact]
    public void BoardPasswordAndRevealSettingsShapeTheNextStart()
    {
        using var host = new GameHost();
        host.StartGame();
        host.WriteSettings("\"BoardSize\":5,\"ItemCount\":4,\"MinItemScore\":50000,\"RarityWhite\":0,\"RarityGreen\":0," +
            "\"RarityBlue\":0,\"RarityPurple\":0,\"RarityGold\":1,\"RarityRed\":0,\"RevealMode\":1,\"SequentialWindow\":1," +
            "\"DecryptionEasyMode\":true,\"DecryptAnimationSpeedMultiplier\":3");
        host.QuitGame();

        var controller = host.StartGame().Controller;
        var board = controller.Board;
        Assert.Equal((5, 5), (board.Width, board.Height));
        Assert.InRange(board.Items.Count, 1, 4);
        var ordinary = board.Items.Where(i => !i.IsLimitedItem).ToList();
        Assert.All(ordinary, i => Assert.True(i.SearchRarity == ItemRarity.Gold && i.Score >= 50000));
        Assert.All(Enumerable.Range(0, 6), i => Assert.Contains(controller.GetSlotLetter(i), "ABCDEF"));

        List<PlacedItem> targets = null;
        controller.PickingStarted += _ => targets = controller.GetClickableTargets().ToList();
        for (var filled = 0; filled < 6; filled++)
        {
            controller.ForceDecryptionSuccess(new LiveMessage("1", "甲", null));
            Assert.True(host.RunUntil(() => Enumerable.Range(0, 6).Count(controller.IsSlotFilled) > filled || targets != null));
        }

        // 顺序翻开、窗口 1：赢家的物品按棋盘从上到下、从左到右（强制出现的限定物品可能顶替最后一件）。
        Assert.True(host.RunUntil(() => targets != null));
        var inOrder = ordinary.OrderBy(i => i.Origin.Y).ThenBy(i => i.Origin.X).ToList();
        var picked = targets.Where(i => !i.IsLimitedItem).ToList();
        Assert.NotEmpty(picked);
        Assert.Equal(inOrder.Take(picked.Count), picked);
    }
}
