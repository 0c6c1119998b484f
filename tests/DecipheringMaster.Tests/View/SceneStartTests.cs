using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DecipheringMaster.View;
using UnityEngine;
using UnityPlayer;
using Xunit;

namespace DecipheringMaster.Tests.View;

/// <summary>游戏场景在 Unity 替身里经 GameInstaller 启动。</summary>
public sealed class SceneStartTests : IDisposable
{
    private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dm-scene-" + Guid.NewGuid().ToString("N"));
    private readonly int _listenPort = FreePort();
    private readonly int _controlPort = FreePort();

    public SceneStartTests()
    {
        // 设置、PlayerPrefs 与采集端目录都放进临时目录；采集端 exe 只是个占位文件，不会启动。
        var settingsDir = Path.Combine(_root, "data", "DecipheringMaster");
        var collector = Path.Combine(_root, "collector", "DanmakuCollector.exe");
        Directory.CreateDirectory(settingsDir);
        Directory.CreateDirectory(Path.GetDirectoryName(collector));
        File.WriteAllText(collector, "");
        File.WriteAllText(Path.Combine(settingsDir, "settings.json"),
            "{\"ListenPort\":" + _listenPort + ",\"ControlPort\":" + _controlPort +
            ",\"AutoLaunchDanmakuExe\":false,\"DanmakuExePath\":\"" + collector.Replace("\\", "\\\\") + "\"}");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        PlayerPrefs.FilePath = Path.Combine(_root, "prefs.json");
    }

    public void Dispose()
    {
        Engine.Quit();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
        PlayerPrefs.FilePath = null;
        GameSettings.Reload();
        Directory.Delete(_root, true);
    }

    [Fact]
    public void GameSceneStartsWithTheFirstRoundsPasswordMachineOnScreen()
    {
        Scenes.LoadGame();
        for (var i = 0; i < 3; i++)
        {
            Engine.RunFrame();
        }

        var installer = UnityEngine.Object.FindFirstObjectByType<GameInstaller>();
        Assert.True(installer.Controller.RoundActive);
        var texts = Engine.ScreenTexts;
        Assert.Contains("-排行榜-", texts);
        Assert.Contains("小心心 自动破译5次", texts);
        Assert.True(texts.Count(t => t.Length == 1 && t[0] >= 'A' && t[0] <= 'Z') >= 6);
        using (var control = new TcpClient())
        {
            control.Connect(IPAddress.Loopback, _controlPort);
        }

        using (var danmaku = new TcpClient())
        {
            danmaku.Connect(IPAddress.Loopback, _listenPort);
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
