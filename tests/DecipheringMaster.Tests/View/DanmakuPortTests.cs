using System.Collections.Generic;
using System.IO;
using System.Linq;
using DecipheringMaster.Messaging;
using DecipheringMaster.View;
using Xunit;

namespace DecipheringMaster.Tests.View;

/// <summary>采集端经 ListenPort 发来的弹幕行：解析、授权门、日志。</summary>
public sealed class DanmakuPortTests
{
    [Fact]
    public void CollectorLinesReachTheRoundOnlyForALicensedAccount()
    {
        using var host = new GameHost();
        var controller = host.StartGame().Controller;
        var reached = new List<string>(); // 到达本局的聊天（破译尝试）、点赞（自动破译）、礼物（加次数）的发送者
        var likes = 0; // 限流后逐条放出的点赞，放出时经过授权门
        ClientLiveBootstrap.Instance.LikeThrottle.MessageReceived += m => likes += m.Kind == LiveEventKind.Like ? 1 : 0;
        controller.AttemptStarted += a => reached.Add(a.Sender.UserId);
        controller.AutoDecryptionResolved += (m, _, _) => reached.Add(m.UserId);
        controller.GiftBoostReceived += g => reached.Add(g.Sender.UserId);
        var chat = "【聊天msg】[{0}]观众: " + controller.GetSlotLetter(0);
        var lines = new[] { string.Format(chat, 1), "【点赞msg】[2]乙 点了 3 个赞", "【礼物msg】[3]丙 送出了 小心心 x1" };

        // 没有授权文件：聊天、点赞、礼物都被拦下。
        host.Connect(host.ListenPort, lines).Dispose();
        Assert.True(host.RunUntil(() => host.Log.Contains("弹幕.exe 已断开") && likes == 3));
        Assert.Contains("未找到授权文件", host.Log);
        Assert.Contains("弹幕.exe 已连入 TCP " + host.ListenPort, host.Log);
        Assert.Empty(reached);

        File.WriteAllText(Path.Combine(host.SettingsDir, "license.txt"), "88001\n");
        using var collector = host.Connect(host.ListenPort, "AUTH|douyin_id=88001", "这行不是弹幕");
        Assert.True(host.RunUntil(() => host.Log.Contains("Live account received: 88001")));
        GameHost.Send(collector, string.Format(chat, 4), "【点赞msg】[5]戊 点了 1 个赞", "【礼物msg】[6]己 送出了 小心心 x1");

        Assert.True(host.RunUntil(() => new[] { "4", "5", "6" }.All(reached.Contains)));
        Assert.Contains("未识别弹幕行: 这行不是弹幕", host.Log);
        Assert.Equal(new[] { "4", "5", "6" }, reached.Distinct().OrderBy(id => id));
    }
}
