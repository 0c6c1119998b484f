using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DecipheringMaster.View;
using UnityEngine;
using UnityPlayer;

namespace DecipheringMaster.Tests.View;

/// <summary>
/// 在 Unity 替身里启动游戏场景：设置、PlayerPrefs 与采集端目录都放进临时目录，端口取本机空闲端口，
/// 日志（Debug.Log 写到标准输出）收集到 <see cref="Log"/>。
/// </summary>
public sealed class GameHost : IDisposable
{
    private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly TextWriter _oldOut = Console.Out;
    private readonly StringWriter _log = new StringWriter();

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "dm-game-" + Guid.NewGuid().ToString("N"));
    /// <summary>WriteSettings 写入的端口；改成另一个空闲端口再 WriteSettings 即可让游戏换端口监听。</summary>
    public int ListenPort { get; set; } = FreePort();
    public int ControlPort { get; set; } = FreePort();
    public string SettingsDir => Path.Combine(Root, "data", "DecipheringMaster");
    public string SettingsPath => Path.Combine(SettingsDir, "settings.json");
    /// <summary>采集端目录：放了一个占位 exe（不会启动），gifts.json、protocol.txt、avatars/ 写在这里。</summary>
    public string CollectorDir => Path.Combine(Root, "collector");
    public string Log => _log.ToString();
    public GameInstaller Installer => UnityEngine.Object.FindFirstObjectByType<GameInstaller>();

    /// <param name="settings">settings.json 里端口之外的字段，例如 "\"DeveloperMode\":true"。</param>
    public GameHost(string settings = null)
    {
        Directory.CreateDirectory(SettingsDir);
        Directory.CreateDirectory(CollectorDir);
        File.WriteAllText(Path.Combine(CollectorDir, "DanmakuCollector.exe"), "");
        WriteSettings(settings);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        PlayerPrefs.FilePath = Path.Combine(Root, "prefs.json");
        Console.SetOut(TextWriter.Synchronized(_log));
    }

    public void WriteSettings(string settings)
    {
        File.WriteAllText(SettingsPath,
            "{\"ListenPort\":" + ListenPort + ",\"ControlPort\":" + ControlPort +
            ",\"AutoLaunchDanmakuExe\":false,\"DanmakuExePath\":\"" +
            Path.Combine(CollectorDir, "DanmakuCollector.exe").Replace("\\", "\\\\") + "\"" +
            (string.IsNullOrEmpty(settings) ? "" : "," + settings) + "}");
        // 保证修改时间前进，游戏按时间戳判断文件是否变化。
        File.SetLastWriteTimeUtc(SettingsPath, DateTime.UtcNow.AddSeconds(1));
    }

    public GameInstaller StartGame()
    {
        Scenes.LoadGame();
        RunFrames(3);
        return Installer;
    }

    /// <summary>菜单场景（没有 GameInstaller 去 Reload）：像新进程首次使用那样读取设置后载入。</summary>
    public void StartMenu()
    {
        GameSettings.Reload();
        Scenes.LoadMenu();
        RunFrames(3);
    }

    /// <summary>像玩家退出那样销毁所有对象并保存 PlayerPrefs；下次启动像新进程那样从文件读回。</summary>
    public void QuitGame()
    {
        Engine.Quit();
        PlayerPrefs.FilePath = PlayerPrefs.FilePath;
    }

    public void RunFrames(int count)
    {
        for (var i = 0; i < count; i++)
        {
            Engine.RunFrame();
        }
    }

    /// <summary>按约 60 帧/秒跑玩家循环，直到条件成立；超时返回 false。</summary>
    public bool RunUntil(Func<bool> condition, double seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds)
            {
                return false;
            }

            Engine.RunFrame();
            Thread.Sleep(16);
        }

        return true;
    }

    /// <summary>连上本机端口，写入若干行（每行以 \n 结束）后保持连接，由调用者关闭。</summary>
    public TcpClient Connect(int port, params string[] lines)
    {
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        Send(client, lines);
        return client;
    }

    public static void Send(TcpClient client, params string[] lines)
    {
        var bytes = Encoding.UTF8.GetBytes(string.Concat(Array.ConvertAll(lines, l => l + "\n")));
        client.GetStream().Write(bytes, 0, bytes.Length);
        client.GetStream().Flush();
    }

    public void Dispose()
    {
        Engine.Quit();
        Console.SetOut(_oldOut);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
        PlayerPrefs.FilePath = null;
        GameSettings.Reload();
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
