using Xunit;

namespace PeltaFen.Tests;

public class HotkeyTests
{
    public HotkeyTests() => StandIn.PostToThisThread();

    [Fact]
    public void SavedHotkeyLoadsAndFiresThroughHotkeyWindow()
    {
        var config = HotkeyConfig.Load();
        config.RecordHotkey = new HotkeyDef { Modifiers = 6, Key = "R" };
        config.Save();
        var loaded = HotkeyConfig.Load();
        Assert.Equal("Ctrl+Shift+R", loaded.RecordHotkey.Display());

        using var window = new HotkeyWindow();
        int pressed = 0;
        window.HotkeyPressed += id => pressed = id;
        Assert.True(window.Register(HotkeyWindow.IdRecord, loaded.RecordHotkey));
        // The window already holds the combination, so a probe for the other id reports a conflict.
        Assert.False(window.CanRegister(HotkeyWindow.IdMode, loaded.RecordHotkey));
        Assert.True(window.CanRegister(HotkeyWindow.IdMode, loaded.ModeHotkey));
        StandIn.Xdo("ctrl+shift+r");
        Assert.True(StandIn.PumpUntil(() => pressed == HotkeyWindow.IdRecord));
    }

    [Fact]
    public void SettingsDialogAppliesANewRecordKeyButNotTwoEqualKeys()
    {
        StandIn.ClearSettings();
        StandIn.Start();
        Environment.SetEnvironmentVariable("WIN32_STUB_MIC", null);
        var app = new TrayApp();
        int pressed = 0;
        StandIn.Field<HotkeyWindow>(app, "hotkey").HotkeyPressed += id => pressed = id;
        SettingsForm Dialog() => Application.OpenForms.OfType<SettingsForm>().Single();
        TextBox Box(string name) => StandIn.Field<TextBox>(Dialog(), name);
        bool Recording(string box) => StandIn.Field<TextBox?>(Dialog(), "recording") == Box(box);
        void Click(string text, int index = 0) => StandIn.Click(Dialog().Controls.OfType<Button>().Where(b => b.Text == text).ElementAt(index));
        string refusal = "";
        using var steps = StandIn.Steps(
            (() => Application.OpenForms.OfType<SettingsForm>().Any(f => f.Visible), () => Click("變更")),
            (() => Recording("recordBox"), () => StandIn.Xdo("ctrl+shift+r")),
            (() => Box("recordBox").Text == "Ctrl+Shift+R", () => Click("變更", 1)),
            (() => Recording("modeBox"), () => StandIn.Xdo("ctrl+shift+r")),
            (() => Box("modeBox").Text == "Ctrl+Shift+R", () => Click("儲存並套用")),
            (() => StandIn.Field<Label>(Dialog(), "errorLabel").Text != "", () =>
            {
                refusal = StandIn.Field<Label>(Dialog(), "errorLabel").Text + HotkeyConfig.Load().RecordHotkey.Display();
                StandIn.Xdo("F8");
            }),
            // The old F8 fails to start the missing microphone, and that pill covers the dialog's buttons for 4 s.
            (() => pressed == HotkeyWindow.IdRecord && !StandIn.Field<PillForm>(app, "pill").Visible, () => Click("變更", 1)),
            (() => Recording("modeBox"), () => StandIn.Xdo("ctrl+shift+m")),
            (() => Box("modeBox").Text == "Ctrl+Shift+M", () => { pressed = 0; Click("儲存並套用"); }));
        TrayTests.Item(app, "設定…").PerformClick();

        Assert.Equal("兩個熱鍵不能相同，請改一組。F8", refusal);
        Assert.Equal("開始/結束語音（Ctrl+Shift+R）", TrayTests.Item(app, "開始/結束").Text);
        Assert.Equal("Ctrl+Shift+R", HotkeyConfig.Load().RecordHotkey.Display());
        StandIn.Xdo("ctrl+shift+r");
        Assert.True(StandIn.PumpUntil(() => pressed == HotkeyWindow.IdRecord));
        TrayTests.ClickExit(app);
        StandIn.ClearSettings();
    }

    [Fact]
    public void ValidNeedsARealKeyThatIsNotAModifier()
    {
        Assert.True(new HotkeyDef { Key = "F8" }.Valid);
        Assert.True(new HotkeyDef { Modifiers = 2, Key = "Oemcomma" }.Valid);
        Assert.False(new HotkeyDef { Key = "None" }.Valid);
        Assert.False(new HotkeyDef { Modifiers = 2, Key = "ControlKey" }.Valid);
        Assert.False(new HotkeyDef { Key = "LWin" }.Valid);
        Assert.False(new HotkeyDef { Key = "Banana" }.Valid);
        Assert.False(new HotkeyDef { Key = "65" }.Valid);
        Assert.False(new HotkeyDef { Key = "Control, A" }.Valid);
    }

    [Fact]
    public void OnlyBareTypingKeysAreRisky()
    {
        foreach (var key in new[] { "A", "D1", "NumPad5", "Space", "Return", "Tab", "Back", "OemPeriod", "Oem7" })
            Assert.True(new HotkeyDef { Key = key }.IsRiskyBareKey, key);
        foreach (var key in new[] { "F8", "Escape", "Home", "Pause" })
            Assert.False(new HotkeyDef { Key = key }.IsRiskyBareKey, key);
        Assert.False(new HotkeyDef { Modifiers = 2, Key = "A" }.IsRiskyBareKey);
    }

    [Fact]
    public void SameAsComparesModifiersAndKeyAndDisplayPutsModifiersFirst()
    {
        Assert.True(new HotkeyDef { Key = "Enter" }.SameAs(new HotkeyDef { Key = "Return" }));
        Assert.False(new HotkeyDef { Modifiers = 2, Key = "R" }.SameAs(new HotkeyDef { Modifiers = 4, Key = "R" }));
        Assert.False(new HotkeyDef { Key = "F8" }.SameAs(new HotkeyDef { Key = "F9" }));
        Assert.Equal("Ctrl+Alt+Shift+K", new HotkeyDef { Modifiers = 7, Key = "K" }.Display());
        Assert.Equal("F8", new HotkeyDef { Key = "F8" }.Display());
        Assert.Equal(0x77u, new HotkeyDef { Key = "F8" }.Vk);
    }

    [Fact]
    public void MissingOrInvalidStoredHotkeysGiveTheDefaults()
    {
        StandIn.ClearSettings();
        var config = HotkeyConfig.Load();
        Assert.Equal(("F8", "F9"), (config.RecordHotkey.Display(), config.ModeHotkey.Display()));

        AppSettings.SaveString("RecordKey", "ShiftKey");
        AppSettings.SaveString("ModeKey", "M");
        AppSettings.SaveInt("ModeModifiers", 64);
        config = HotkeyConfig.Load();
        Assert.Equal(("F8", "F9"), (config.RecordHotkey.Display(), config.ModeHotkey.Display()));

        AppSettings.SaveInt("ModeModifiers", 1);
        Assert.Equal("Alt+M", HotkeyConfig.Load().ModeHotkey.Display());
        StandIn.ClearSettings();
    }
}
