/*
 * Drives a whole TrayApp through its tray menu and global hotkeys, reading its private fields by
 * name through StandIn and faking key presses, a microphone and pasting. Results that arrive later
 * are waited for with StandIn.PumpUntil, which pumps until a condition holds or a timeout passes.
 * Each test clears settings first and ends by clicking the last menu item, so the app's hotkeys
 * are released before the next test builds another TrayApp.
 */
using Xunit;

namespace PeltaFen.Tests;

public class TrayTests
{
    public TrayTests() => StandIn.PostToThisThread();

    /// <summary>
    /// Reads the private field named "tray", so renaming that field in TrayApp breaks every helper
    /// and test here.
    /// </summary>
    private static IEnumerable<ToolStripItem> Items(TrayApp app) =>
        StandIn.Field<NotifyIcon>(app, "tray").ContextMenuStrip!.Items.Cast<ToolStripItem>();

    /// <summary>
    /// First throws when no item text starts with the prefix, so a renamed menu entry fails here at
    /// once.
    /// </summary>
    internal static ToolStripItem Item(TrayApp app, string start) => Items(app).First(i => i.Text.StartsWith(start));

    /// <summary>
    /// Takes the last item in the strip with separators included, so exit must stay the final
    /// entry.
    /// </summary>
    internal static void ClickExit(TrayApp app) => Items(app).Last().PerformClick();

    [Fact]
    public void TrayMenuListsTheCommandsAndExitReleasesTheHotkeys()
    {
        StandIn.ClearSettings();
        StandIn.Start();
        var app = new TrayApp();
        Assert.Equal(new[] { "PeltaFen v0.9.4", "開始/結束語音（F8）", "語音模式（F9 循環）", "AI 智慧整理（把口語整理成漂亮訊息）",
                "登入帳號…", "設定…", "檢查更新…", "結束 PeltaFen" },
            Items(app).Where(i => i is not ToolStripSeparator).Select(i => i.Text));
        ClickExit(app);
        using var other = new HotkeyWindow();
        // A second window can take F8 only if the exited app unregistered it.
        Assert.True(other.Register(HotkeyWindow.IdRecord, new HotkeyDef { Key = "F8" }));
    }

    [Fact]
    public void ModeHotkeyCyclesTheModesAndThePillShowsEach()
    {
        StandIn.ClearSettings();
        // With "ja" as the only translation language, the first F9 moves to ja and the second
        // wraps back to correction.
        AppSettings.TranslateLangs = "ja";
        var app = new TrayApp();
        var pill = StandIn.Field<PillForm>(app, "pill");
        StandIn.Xdo("F9");
        Assert.True(StandIn.PumpUntil(() => pill.Visible && pill.Controls[0].Text == "語音將翻譯成日文"));
        Assert.Equal("ja", StandIn.Field<VoiceSession>(app, "voice").Mode);
        Assert.Equal("PeltaFen · 翻譯成日文（F8 開始）", StandIn.Field<NotifyIcon>(app, "tray").Text);
        StandIn.Xdo("F9");
        Assert.True(StandIn.PumpUntil(() => pill.Controls[0].Text == "模式：AI 校正"));
        // The pill hides on its own after showing the mode, with no further input.
        Assert.True(StandIn.PumpUntil(() => !pill.Visible));
        ClickExit(app);
        StandIn.ClearSettings();
    }

    [Fact]
    public void HoldToTalkRecordsUntilTheRecordKeyIsReleased()
    {
        StandIn.ClearSettings();
        StandIn.NewDevice();
        // Under TriggerMode 1, keydown starts recording and keyup stops it, so recording must
        // still be running after 1.5 s with the key held.
        AppSettings.TriggerMode = 1;
        StandIn.Microphone(StandIn.Wav(3, 8000));
        var app = new TrayApp();
        var voice = StandIn.Field<VoiceSession>(app, "voice");
        StandIn.Xdo("F8", "keydown");
        Assert.True(StandIn.PumpUntil(() => voice.IsRecording));
        // A condition that is never true just pumps for the full 1.5 s timeout; its false result
        // is ignored.
        StandIn.PumpUntil(() => false, 1.5);
        Assert.True(voice.IsRecording);
        StandIn.Xdo("F8", "keyup");
        Assert.True(StandIn.PumpUntil(() => StandIn.Pasted != ""));
        Assert.False(voice.IsRecording);
        Assert.Single(StandIn.Pasted.TrimEnd('\n').Split('\n'));
        Assert.StartsWith("這段 1.", StandIn.Pasted);
        ClickExit(app);
        StandIn.ClearSettings();
    }

    [Fact]
    public void SmartMenuItemTurnsSmartOffForTheNextDictation()
    {
        StandIn.ClearSettings();
        StandIn.NewDevice();
        StandIn.Microphone(StandIn.Wav(3, 8000));
        var app = new TrayApp();
        // Starting from cleared settings, one click turns Smart off, which the pasted tag then
        // shows.
        Item(app, "AI 智慧整理").PerformClick();
        Assert.False(AppSettings.Smart);
        Item(app, "開始/結束語音").PerformClick();
        StandIn.PumpUntil(() => false, 1.5);
        Item(app, "開始/結束語音").PerformClick();
        Assert.True(StandIn.PumpUntil(() => StandIn.Pasted != ""));
        Assert.Contains("〔校正｜智慧 關", StandIn.Pasted);
        ClickExit(app);
        StandIn.ClearSettings();
    }
}
