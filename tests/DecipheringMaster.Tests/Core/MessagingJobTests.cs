using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DecipheringMaster.Decryption;
using DecipheringMaster.Game;
using DecipheringMaster.Leaderboards;
using DecipheringMaster.Messaging;
using Xunit;
using static DecipheringMaster.Tests.Core.GameTestKit;

namespace DecipheringMaster.Tests.Core;

public sealed class MessagingJobTests
{
    [Theory]
    [InlineData("【礼物msg】[123]张三 送出了 小心心 x3", LiveEventKind.Gift, "123", "张三", null, "小心心", 3)]
    [InlineData("【点赞msg】李四 点了 5 个赞", LiveEventKind.Like, "李四", "李四", null, null, 5)]
    [InlineData("【聊天msg】[9]王五：我猜 b", LiveEventKind.Chat, "9", "王五", "我猜 b", null, 0)]
    [InlineData("gift|77|赵六|加油鸭|2", LiveEventKind.Gift, "77", "赵六", null, "加油鸭", 2)]
    [InlineData("LIKE||钱七|0", LiveEventKind.Like, "钱七", "钱七", null, null, 1)]
    [InlineData("chat|5|孙八|a: b", LiveEventKind.Chat, "5", "孙八", "a: b", null, 0)]
    [InlineData("周九 Ｑ", LiveEventKind.Chat, "周九", "周九", "Ｑ", null, 0)]
    public void DanmakuLinesParse(string line, LiveEventKind kind, string id, string user, string content, string gift, int count)
    {
        Assert.True(new DanmakuProtocolParser().TryParse(line, out LiveMessage m));
        Assert.Equal((kind, id, user, content, gift, count), (m.Kind, m.UserId, m.UserName, m.Content, m.GiftName, m.GiftCount));
    }

    [Theory]
    [InlineData("")]
    [InlineData("张三 送出了 小心心")]
    public void OtherLinesDoNotParse(string line)
    {
        Assert.False(new DanmakuProtocolParser().TryParse(line, out _));
    }

    [Fact]
    public void DanmakuOverLoopbackTcpArrivesParsedAndAClosedGateHoldsItBack()
    {
        int port = FreePort();
        using var tcp = new TcpLiveMessageSource(port);
        string douyinId = null;
        var unparsed = new List<string>();
        var connections = new List<bool>();
        var parsed = new List<LiveEventKind>();
        tcp.DouyinAuthorizationReceived += id => douyinId = id;
        tcp.UnparsedLineReceived += unparsed.Add;
        tcp.ClientConnectionChanged += connections.Add;
        tcp.MessageReceived += m => parsed.Add(m.Kind);
        using var likes = new ThrottledLikeSource(tcp, 1f, 4, 0.15f);
        using var gate = new AuthorizedLiveMessageSource(likes, () => false);
        var random = new Random(5);
        using var controller = new DecryptionGameController(SmallBoard(3, 3), gate, null, new LetterPasswordGenerator(random), random);
        int reached = 0;
        controller.AttemptStarted += _ => reached++;
        controller.GiftBoostReceived += _ => reached++;
        controller.Start();
        tcp.Start();

        using (var client = Connect(port))
        {
            var bytes = Encoding.UTF8.GetBytes("AUTH|douyin_id=88001\n这行不是弹幕\n【聊天msg】[2]乙: " + controller.GetSlotLetter(0) +
                "\n【礼物msg】[3]丙 送出了 小心心 x1\n");
            client.GetStream().Write(bytes, 0, bytes.Length);
            PumpUntil(tcp, () => parsed.Count == 2 && unparsed.Count == 1);
        }

        PumpUntil(tcp, () => connections.Count == 2);
        Assert.Equal("88001", douyinId);
        Assert.Equal(new[] { "这行不是弹幕" }, unparsed);
        Assert.Equal(new[] { LiveEventKind.Chat, LiveEventKind.Gift }, parsed);
        Assert.Equal(new[] { true, false }, connections);
        Assert.Equal(0, reached);
    }

    [Fact]
    public void LikesAreThrottledToFourAWindowAndFlattened()
    {
        var mock = new MockLiveMessageSource();
        using var throttle = new ThrottledLikeSource(mock, 60f, 4, 0.15f);
        var emitted = new List<LiveMessage>();
        throttle.MessageReceived += emitted.Add;

        mock.Emit(LiveMessage.Like("u1", "甲", 10));
        mock.Emit(LiveMessage.Like("u2", "乙", 3));
        mock.Emit("u3", "丙", "A");
        Assert.Equal(LiveEventKind.Chat, Assert.Single(emitted).Kind);

        throttle.Tick(0f);
        throttle.Tick(0.1f);
        Assert.Equal(2, emitted.Count);
        throttle.Tick(0.1f);
        Assert.Equal(3, emitted.Count);

        throttle.Flush();
        Assert.Equal(5, emitted.Count);
        Assert.All(emitted.Skip(1), m => Assert.Equal((LiveEventKind.Like, "u1", 1), (m.Kind, m.UserId, m.GiftCount)));
    }

    [Fact]
    public void LeaderboardAddsUpAndOrdersByScore()
    {
        var board = new Leaderboard();
        board.Add("u1", "甲", 300);
        board.Add("u2", "乙", 500);
        Assert.Equal(700, board.Add("u1", "甲二", 400));
        Assert.Equal(0, board.Add("", "无名", 900));

        Assert.Equal(new[] { ("u1", "甲二", 700), ("u2", "乙", 500) }, board.Top(5).Select(e => (e.UserId, e.UserName, e.Score)));
        Assert.Equal("u1", Assert.Single(board.Top(1)).UserId);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static TcpClient Connect(int port)
    {
        for (int i = 0; ; i++)
        {
            try
            {
                return new TcpClient("127.0.0.1", port);
            }
            catch (SocketException) when (i < 100)
            {
                Thread.Sleep(20);
            }
        }
    }

    private static void PumpUntil(TcpLiveMessageSource source, Func<bool> done)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            source.Pump();
            if (done())
            {
                return;
            }

            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(10);
        }
    }
}
