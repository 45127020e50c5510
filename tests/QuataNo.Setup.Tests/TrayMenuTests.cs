/*
 * Builds the tray menu with a stock icon and records which of its four events each item click
 * raises. It then checks that the header tag, the hide item's Enabled state and the open item's
 * text follow UpdateWindowState.
 */
using QuataNo.RealLauncher.Presentation;

namespace QuataNo.Setup.Tests;

public sealed class TrayMenuTests
{
    [Fact]
    public void ItemsRaiseTheirEventsAndHideFollowsTheWindowState()
    {
        using var menu = new LauncherTrayContextMenu(SystemIcons.Application);
        var raised = new List<string>();
        menu.OpenLauncherRequested += (_, _) => raised.Add("open");
        menu.HideLauncherRequested += (_, _) => raised.Add("hide");
        menu.SettingsRequested += (_, _) => raised.Add("settings");
        menu.ExitLauncherRequested += (_, _) => raised.Add("exit");
        // Single throws when no item, or more than one, has the text, so each lookup also checks
        // the label.
        ToolStripItem Item(string text) => menu.Items.Cast<ToolStripItem>().Single(item => item.Text == text);

        menu.UpdateWindowState(true);
        Assert.Equal("실행 중", menu.Items["TrayHeader"].Tag);
        Item("런처 보기").PerformClick();
        Item("트레이로 숨기기").PerformClick();
        Item("설정").PerformClick();
        Item("런처 종료").PerformClick();
        Assert.Equal(new[] { "open", "hide", "settings", "exit" }, raised);

        menu.UpdateWindowState(false);
        Assert.False(Item("트레이로 숨기기").Enabled);
        Assert.Equal("백그라운드 실행 중", menu.Items["TrayHeader"].Tag);
        // The lookup finds the item only because UpdateWindowState(false) renamed the open item,
        // so finding it by its new text is the check.
        Assert.Equal("런처 열기", Item("런처 열기").Text);
    }
}
