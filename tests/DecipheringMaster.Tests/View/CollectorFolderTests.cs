using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using DecipheringMaster.Game;
using Xunit;

namespace DecipheringMaster.Tests.View;

/// <summary>启动时准备采集端目录（avatars/、protocol.txt、gifts.json），别名生效，按设置启动采集端。</summary>
public sealed class CollectorFolderTests
{
    private const string AutoLaunch = "\"AutoLaunchDanmakuExe\":true";

    [Fact]
    [UnsupportedOSPlatform("windows")] // 采集端用一个 sh 脚本代替
    public void StartPreparesTheCollectorsFolderStartsItAndAliasesCount()
    {
        const string settings = AutoLaunch + ",\"GiftFlowerEnabled\":false";
        using var host = new GameHost(settings);
        var exe = Path.Combine(host.CollectorDir, "DanmakuCollector.exe");
        File.WriteAllText(exe, "#!/bin/sh\necho started > launched.txt\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var giftsJson = Path.Combine(host.CollectorDir, "gifts.json");
        File.WriteAllText(giftsJson, "{\"gifts\":[{\"name\":\"小心心\",\"attempts\":1,\"aliases\":[\"心心\"]},{\"name\":\"鲜花\",\"aliases\":[\"花\"]}]}");

        var controller = host.StartGame().Controller;

        Assert.True(host.RunUntil(() => File.Exists(Path.Combine(host.CollectorDir, "launched.txt"))));
        Assert.True(Directory.Exists(Path.Combine(host.CollectorDir, "avatars")));
        Assert.Contains("format=unity", File.ReadAllText(Path.Combine(host.CollectorDir, "protocol.txt")));
        var written = File.ReadAllText(giftsJson);
        Assert.Contains("\"心心\"", written);
        Assert.Contains("\"加油鸭\"", written);
        Assert.DoesNotContain("鲜花", written);

        // 主播运行中给加油鸭加别名，开启开发者模式并保存设置；控制端口以别名送出的礼物按原礼物计。
        var file = JsonNode.Parse(written);
        file["gifts"].AsArray().Single(g => (string)g["name"] == "加油鸭")["aliases"] = new JsonArray("鸭鸭");
        File.WriteAllText(giftsJson, file.ToJsonString());
        host.WriteSettings(settings + ",\"DeveloperMode\":true");
        var gifts = new List<GiftBoostNotice>();
        controller.GiftBoostReceived += gifts.Add;
        using var panel = host.Connect(host.ControlPort,
            "{\"Type\":\"gift\",\"User\":\"庚\",\"Name\":\"鸭鸭\",\"Count\":1}", "{\"Type\":\"gift\",\"User\":\"辛\",\"Name\":\"心心\",\"Count\":2}");
        Assert.True(host.RunUntil(() => gifts.Count == 2));
        Assert.Equal(("加油鸭", 50), (gifts[0].GiftName, gifts[0].AttemptsAdded));
        Assert.Equal(("小心心", 10), (gifts[1].GiftName, gifts[1].AttemptsAdded));
    }

    [Fact]
    public void MissingCollectorIsAWarningAndTheGamesRootIsTheFolder()
    {
        var oldDir = Directory.GetCurrentDirectory();
        // 像新进程一样：清掉前面的测试登记过的采集端目录。
        typeof(DecipheringMaster.View.GameInstaller).Assembly.GetType("DecipheringMaster.View.DanmakuClientPaths")
            .GetField("_registeredClientRoot", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        using var host = new GameHost(AutoLaunch);
        File.Delete(Path.Combine(host.CollectorDir, "DanmakuCollector.exe"));
        var gameRoot = Directory.CreateDirectory(Path.Combine(host.Root, "game")).FullName;
        Directory.SetCurrentDirectory(gameRoot);
        try
        {
            host.StartGame();
        }
        finally
        {
            Directory.SetCurrentDirectory(oldDir);
        }

        Assert.Contains("[Warning] [Deciphering] 未找到弹幕采集.exe", host.Log);
        Assert.True(Directory.Exists(Path.Combine(gameRoot, "avatars")));
        Assert.True(File.Exists(Path.Combine(gameRoot, "protocol.txt")));
        Assert.Contains("\"小心心\"", File.ReadAllText(Path.Combine(gameRoot, "gifts.json")));
    }
}
