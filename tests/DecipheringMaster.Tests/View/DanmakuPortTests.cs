using System.Collections.Generic;
using System.Linq;
using DecipheringMaster.Messaging;
using DecipheringMaster.View;
using Xunit;

namespace DecipheringMaster.Tests.View;

/// <summary>采集端经 ListenPort 发来的弹幕行：解析、日志，直到授权门；没有授权时一条也到不了本局。</summary>
public sealed class DanmakuPortTests
{
    [Fact]
    public void CollectorLinesArriveParsedAndWithoutALicenceNoneReachesTheRound()
    {
        using var host = new GameHost();
        var controller = host.StartGame().Controller;
        var arrived = new List<string>(); // 授权门之前：解析、点赞限流后交给授权门的消息
        ClientLiveBootstrap.Instance.LikeThrottle.MessageReceived += m => arrived.Add(m.Kind + ":" + m.UserId);
        var reached = 0; // 到达本局的聊天（破译尝试）、点赞（自动破译）、礼物（加次数）
        controller.AttemptStarted += _ => reached++;
        controller.AutoDecryptionResolved += (_, _, _) => reached++;
        controller.GiftBoostReceived += _ => reached++;

        host.Connect(host.ListenPort, "AUTH|douyin_id=88001", "【聊天msg】[1]甲: " + controller.GetSlotLetter(0),
            "【点赞msg】[2]乙 点了 3 个赞", "【礼物msg】[3]丙 送出了 小心心 x1", "这行不是弹幕").Dispose();

        Assert.True(host.RunUntil(() => host.Log.Contains("弹幕.exe 已断开") && arrived.Count == 5));
        Assert.Equal(new[] { "Chat:1", "Gift:3", "Like:2", "Like:2", "Like:2" }, arrived.OrderBy(a => a));
        Assert.Contains("弹幕.exe 已连入 TCP " + host.ListenPort, host.Log);
        Assert.Contains("Live account received: 88001", host.Log);
        Assert.Contains("未识别弹幕行: 这行不是弹幕", host.Log);
        Assert.Contains("未找到授权文件", host.Log);
        host.RunFrames(3);
        Assert.Equal(0, reached);
    }
}
