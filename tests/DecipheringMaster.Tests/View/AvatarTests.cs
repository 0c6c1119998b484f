using System.Collections.Generic;
using System.IO;
using System.Linq;
using DecipheringMaster.View;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DecipheringMaster.Tests.View;

/// <summary>采集端目录 avatars/&lt;用户 id 或昵称&gt;.png：破译者头像（圆形），没有或读不出的用灰色占位，替换后重新读取。
/// 控制端口的观众共用 id "ctrl"，按昵称找头像。</summary>
public sealed class AvatarTests
{
    [Fact]
    public void ViewersAvatarFileIsCutToACircleOnTheirCrackedSlotOthersGetThePlaceholderAndAReplacedFileIsPickedUp()
    {
        using var host = new GameHost("\"ChatDecryptCorrectChance\":1");
        var avatars = Path.Combine(host.CollectorDir, "avatars");
        Directory.CreateDirectory(avatars);
        var redFile = Path.Combine(avatars, "甲.png");
        TestImages.WritePng(redFile, 40, 20, 255, 0, 0);
        File.WriteAllText(Path.Combine(avatars, "丙.png"), "not an image");
        var controller = host.StartGame().Controller;
        using var panel = host.Connect(host.ControlPort);

        var seen = new List<RawImage>();
        Texture2D Crack(string user, char letter)
        {
            GameHost.Send(panel, "{\"Type\":\"chat\",\"User\":\"" + user + "\",\"Content\":\"" + letter + "\"}");
            // 等这一格破译完成再发下一条（动画中的格子还没算解开）。
            Assert.True(host.RunUntil(() => Enumerable.Range(0, 6).Count(controller.IsSlotFilled) > seen.Count));
            var face = SolverAvatars().Except(seen).Single();
            seen.Add(face);
            return (Texture2D)face.texture;
        }

        var grey = AvatarTextureProvider.GetFallback();
        Assert.Same(grey, Crack("丙", 'A'));
        Assert.Same(grey, Crack("乙", 'B'));
        var red = Crack("甲", 'C');
        Assert.Equal(128, red.width);
        Assert.Equal((1f, 0f, 0f, 1f), Rgba(red.GetPixel(64, 64)));
        Assert.Equal(0f, red.GetPixel(0, 0).a);

        TestImages.WritePng(redFile, 10, 10, 0, 0, 255);
        File.SetLastWriteTimeUtc(redFile, System.DateTime.UtcNow.AddSeconds(2));
        Assert.Equal((0f, 0f, 1f, 1f), Rgba(Crack("甲", 'D').GetPixel(64, 64)));
    }

    private static (float, float, float, float) Rgba(Color c) => (c.r, c.g, c.b, c.a);

    private static RawImage[] SolverAvatars() =>
        Object.FindObjectsByType<RawImage>(FindObjectsSortMode.None).Where(r => r.name == "SolverAvatar").ToArray();
}
