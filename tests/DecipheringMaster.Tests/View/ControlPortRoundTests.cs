using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using DecipheringMaster.Game;
using DecipheringMaster.View;
using UnityEngine;
using Xunit;

namespace DecipheringMaster.Tests.View;

/// <summary>控制端口（ControlPort）上的 JSON 命令驱动一整局。</summary>
public sealed class ControlPortRoundTests
{
    [Fact]
    public void ChatLettersOnTheControlPortPlayAWholeRoundIntoTheLeaderboard()
    {
        using var host = new GameHost();
        var installer = host.StartGame();
        var controller = installer.Controller;
        RoundKit.QuickSearch();
        var settled = default(SettlementInfo);
        controller.RoundSettled += s => settled = s;
        using var client = host.Connect(host.ControlPort);

        RoundKit.Crack(host, client, "观众A", "观众B");

        Assert.Contains("未找到任何过场视频", host.Log);
        Assert.True(host.RunUntil(() => controller.PicksDone == 1));
        Assert.True(controller.IsPicking);
        Assert.True(host.RunUntil(() => controller.RoundActive));
        host.RunFrames(1);
        Assert.Equal(2, controller.CurrentRound.RoundIndex);
        // 控制端口的观众共用 id "ctrl"：一份贡献、一条排行榜记录，名字取最后破译的观众。
        var solver = Assert.Single(settled.Contributions);
        Assert.Equal(("ctrl", 6), (solver.UserId, solver.SlotsCracked));
        var texts = Engine.ScreenTexts.ToList();
        Assert.Equal(RoundKit.Coins(solver.Coins), texts[texts.IndexOf(solver.UserName) + 1]);

        Assert.True(texts.Count(t => t.Length == 1 && t[0] >= 'A' && t[0] <= 'Z') >= 6);

        GameHost.Send(client, "{\"Type\":\"leaderboard_clear\"}");
        Assert.True(host.RunUntil(() => installer.Leaderboard.Top(9).Count == 0));
        host.QuitGame();
        Assert.Empty(host.StartGame().Leaderboard.Top(9));
    }

    [Fact]
    public void GuessResultsArrivingTogetherAfterAQuietSpellPopUpOneAtATime()
    {
        using var host = new GameHost();
        var controller = host.StartGame().Controller;
        var letter = Enumerable.Range('A', 26).Select(c => (char)c).First(c => !controller.Password.Contains(c));
        var lines = new[] { "观众A", "观众B", "观众C" }
            .Select(user => "{\"Type\":\"chat\",\"User\":\"" + user + "\",\"Content\":\"" + letter + "\"}").ToArray();
        host.RunUntil(() => false, 1);

        using var client = host.Connect(host.ControlPort, lines);
        Assert.True(host.RunUntil(() => controller.PendingAttemptCount == 3));
        for (var i = 0; i < 3; i++)
        {
            controller.ForceCompleteActiveAttemptAnimation();
        }

        // 静候之后一齐到达的结果仍按间隔逐条弹出。
        host.RunFrames(1);
        Assert.Single(Engine.ScreenTexts, t => t == "DENIED" || t.StartsWith("第") && t.EndsWith("位"));
    }

    [Theory]
    [InlineData(false, "{\"Type\":\"force\",\"User\":\"观众A\"}", "非开发者模式，已忽略控制命令: force", 0)]
    [InlineData(false, "密码是 ABCDEF", "无法解析控制命令", 0)]
    [InlineData(false, "{\"Type\":\"chat\",\"User\":\"观众A\",\"Content\":\"b\",\"Count\":one}", "控制命令 chat 已执行：b", 1)]
    [InlineData(true, "{\"Type\":\"dance\",\"User\":\"观众A\"}", "未知控制命令类型: dance", 0)]
    [InlineData(true, "{\"Type\":\"gift\",\"User\":\"观众A\",\"Name\":\"不存在\",\"Count\":1}", "礼物「不存在」未启用", 0)]
    [InlineData(true, "{\"Type\":\"force\",\"User\":\"观众A\"}", "控制命令 force 已执行", 1)]
    public void GameplayCommandsNeedDeveloperModeAndBadLinesOnlyWarn(bool developerMode, string line, string logged, int attempts)
    {
        using var host = new GameHost(developerMode ? "\"DeveloperMode\":true" : null);
        var controller = host.StartGame().Controller;
        var started = 0;
        controller.AttemptStarted += _ => started++;

        using var client = host.Connect(host.ControlPort, line);

        Assert.True(host.RunUntil(() => host.Log.Contains(logged)));
        host.RunFrames(2);
        Assert.Equal(attempts, started);
        Assert.True(controller.RoundActive);
    }
}

/// <summary>经控制端口破译一局的步骤，供几个测试共用。</summary>
internal static class RoundKit
{
    /// <summary>BoardView 的搜索停留时长是场景里序列化的值，测试里调短。</summary>
    public static void QuickSearch()
    {
        var view = Object.FindFirstObjectByType<BoardView>();
        foreach (var field in typeof(BoardView).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            if (field.FieldType == typeof(float) && field.IsDefined(typeof(SerializeField)))
            {
                field.SetValue(view, 0.05f);
            }
        }
    }

    /// <summary>按控制器的密码逐批发送未解出槽位的字母（观众轮流），直到本局六个槽位全部解出。</summary>
    public static void Crack(GameHost host, TcpClient client, params string[] users)
    {
        var controller = host.Installer.Controller;
        var round = controller.CurrentRound.RoundIndex;
        var turn = 0;
        while (controller.RoundActive && controller.CurrentRound.RoundIndex == round)
        {
            var filled = Filled(controller);
            var lines = Enumerable.Range(0, 6).Where(i => !controller.IsSlotFilled(i))
                .Select(i => "{\"Type\":\"chat\",\"User\":\"" + users[turn++ % users.Length] + "\",\"Content\":\"" + controller.Password[i] + "\"}")
                .ToArray();
            GameHost.Send(client, lines);
            Assert.True(host.RunUntil(() => !controller.RoundActive || controller.CurrentRound.RoundIndex != round
                || Filled(controller) > filled && controller.PendingAttemptCount == 0));
        }
    }

    /// <summary>排行榜上的金币写法（≥1 万以「万」为单位）。</summary>
    public static string Coins(long coins) =>
        coins >= 10000 ? (coins / 10000f).ToString("0.#", CultureInfo.InvariantCulture) + "万" : coins.ToString(CultureInfo.InvariantCulture);

    private static int Filled(DecryptionGameController controller) =>
        Enumerable.Range(0, 6).Count(controller.IsSlotFilled);
}
