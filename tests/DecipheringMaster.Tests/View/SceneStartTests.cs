using System.Linq;
using Xunit;

namespace DecipheringMaster.Tests.View;

/// <summary>游戏场景在 Unity 替身里经 GameInstaller 启动。</summary>
public sealed class SceneStartTests
{
    [Fact]
    public void GameSceneStartsWithTheFirstRoundsPasswordMachineOnScreen()
    {
        using var host = new GameHost();
        var installer = host.StartGame();

        Assert.True(installer.Controller.RoundActive);
        var texts = UnityEngine.Engine.ScreenTexts;
        Assert.Contains("-排行榜-", texts);
        Assert.Contains("小心心 自动破译5次", texts);
        Assert.True(texts.Count(t => t.Length == 1 && t[0] >= 'A' && t[0] <= 'Z') >= 6);
        host.Connect(host.ControlPort).Dispose();
        host.Connect(host.ListenPort).Dispose();
        Assert.Contains("读取设置", host.Log);
    }
}
