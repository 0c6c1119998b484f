using DecipheringMaster.View;
using UnityEngine;
using Xunit;

namespace DecipheringMaster.Tests.View;

/// <summary>鼠标拖动面板（三块面板走同一段代码，这里拖棋盘）：移动、右键复位，布局存进 PlayerPrefs，重启后读回。</summary>
public sealed class LayoutEditTests
{
    [Fact]
    public void DraggedPanelMovesAndComesBackAfterARestartRightClickResetsIt()
    {
        using var host = new GameHost();
        host.StartGame();
        var home = PortraitLayout.BoardArea();
        var move = new Vector2(-40f, 120f);
        Mouse(EventType.MouseDown, home.center, 0);
        Mouse(EventType.MouseDrag, home.center + move * 0.5f, 0);
        Mouse(EventType.MouseDrag, home.center + move, 0);
        Mouse(EventType.MouseUp, home.center + move, 0);
        host.RunFrames(1);
        var moved = new Rect(home.x + move.x, home.y + move.y, home.width, home.height);
        Near(moved, PortraitLayout.BoardArea());

        host.QuitGame();
        host.StartGame();
        Near(moved, PortraitLayout.BoardArea());

        Mouse(EventType.MouseDown, moved.center, 1);
        host.RunFrames(1);
        Near(home, PortraitLayout.BoardArea());
        host.QuitGame();
        host.StartGame();
        Near(home, PortraitLayout.BoardArea());
    }

    private static void Mouse(EventType type, Vector2 position, int button) =>
        Engine.QueueMouseEvent(type, position, button, 1);

    private static void Near(Rect expected, Rect actual)
    {
        Assert.Equal(expected.x, actual.x, 0.5f);
        Assert.Equal(expected.y, actual.y, 0.5f);
        Assert.Equal(expected.width, actual.width, 0.5f);
        Assert.Equal(expected.height, actual.height, 0.5f);
    }
}
