using System.Reflection;
using Xunit;

namespace PeltaFen.Tests;

public class TrayTests
{
    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    private static void ClickExit(TrayApp app) =>
        Field<NotifyIcon>(app, "tray").ContextMenuStrip!.Items.Cast<ToolStripItem>().Last().PerformClick();

    [Fact]
    public void TrayMenuListsTheCommandsAndExitReleasesTheHotkeys()
    {
        StandIn.ClearSettings();
        StandIn.Start();
        var app = new TrayApp();
        var items = Field<NotifyIcon>(app, "tray").ContextMenuStrip!.Items.Cast<ToolStripItem>();
        Assert.Equal(new[] { "PeltaFen v0.9.4", "開始/結束語音（F8）", "語音模式（F9 循環）", "AI 智慧整理（把口語整理成漂亮訊息）",
                "登入帳號…", "設定…", "檢查更新…", "結束 PeltaFen" },
            items.Where(i => i is not ToolStripSeparator).Select(i => i.Text));
        ClickExit(app);
        using var other = new HotkeyWindow();
        Assert.True(other.Register(HotkeyWindow.IdRecord, new HotkeyDef { Key = "F8" }));
    }

    [Fact]
    public void ModeHotkeyCyclesTheModesAndThePillShowsEach()
    {
        StandIn.ClearSettings();
        AppSettings.TranslateLangs = "ja";
        var app = new TrayApp();
        var pill = Field<PillForm>(app, "pill");
        StandIn.Xdo("F9");
        Assert.True(StandIn.PumpUntil(() => pill.Visible && pill.Controls[0].Text == "語音將翻譯成日文"));
        Assert.Equal("ja", Field<VoiceSession>(app, "voice").Mode);
        Assert.Equal("PeltaFen · 翻譯成日文（F8 開始）", Field<NotifyIcon>(app, "tray").Text);
        StandIn.Xdo("F9");
        Assert.True(StandIn.PumpUntil(() => pill.Controls[0].Text == "模式：AI 校正"));
        Assert.True(StandIn.PumpUntil(() => !pill.Visible));
        ClickExit(app);
        StandIn.ClearSettings();
    }
}
