using System.IO;
using System.Linq;
using DecipheringMaster.View;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DecipheringMaster.Tests.View;

/// <summary>--scene menu：显示 MainMenuBackgroundPath 的图片；文件缺失或读不出时告警并用默认背景。</summary>
public sealed class MenuSceneTests
{
    [Theory]
    [InlineData("image", "已加载自定义背景")]
    [InlineData("missing", "[Warning] [Deciphering] 自定义背景不存在，改用默认背景")]
    [InlineData("unreadable", "[Warning] [Deciphering] 无法识别自定义背景，改用默认背景")]
    public void MenuSceneShowsTheConfiguredBackgroundOrFallsBackWithAWarning(string file, string logged)
    {
        using var host = new GameHost();
        var path = Path.Combine(host.Root, "menu.png");
        host.WriteSettings("\"MainMenuBackgroundPath\":\"" + path.Replace("\\", "\\\\") + "\"");
        if (file == "image")
        {
            TestImages.WritePng(path, 3, 5, 0, 200, 0);
        }
        else if (file == "unreadable")
        {
            File.WriteAllText(path, "not an image");
        }

        host.StartMenu();

        Assert.Contains(logged, host.Log);
        var size = file == "image" ? "3x5" : null;
        AssertBackground(size);

        // 关掉再打开背景组件：背景画布重建，图片仍在。
        var view = Object.FindFirstObjectByType<FullscreenBackgroundView>();
        view.enabled = false;
        host.RunFrames(1);
        view.enabled = true;
        host.RunFrames(1);
        AssertBackground(size);
    }

    private static void AssertBackground(string size)
    {
        var background = Object.FindObjectsByType<RawImage>(FindObjectsSortMode.None).Single(r => r.name == "BackgroundImage");
        Assert.Equal(size, background.texture == null ? null : background.texture.width + "x" + background.texture.height);
    }
}
