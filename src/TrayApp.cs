/*
 * Runs as a tray-only application. The constructor builds the icon and menu, connects the hotkey
 * window and the voice session events to the menu, tooltip and pill, registers both hotkeys, and
 * starts an update check. The record hotkey either toggles recording, or in hold mode starts it; a
 * 40 ms timer then polls the key until it is released. The mode hotkey steps through
 * VoiceSession.ActiveModes, where position 0 is correction. Background results return to the UI
 * thread through a hidden control. Exit tears down the icon, timer, hotkey window and that control
 * before ending the message loop.
 */
using System.Media;
using System.Threading.Tasks;

namespace PeltaFen;

/// <summary>系統匣應用：熱鍵（或雙擊匣圖示）開始/結束語音。</summary>
internal sealed class TrayApp : ApplicationContext
{
    private const string Version = "v0.9.4";
    private ToolStripMenuItem? smartItem, toggleItem, modeMenuItem, updateItem;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
    private readonly Control uiThread = new();
    private readonly NotifyIcon tray = new();
    private readonly HotkeyWindow hotkey = new();
    private readonly VoiceSession voice = new();
    private readonly PillForm pill = new();
    private readonly List<ToolStripMenuItem> modeItems = new();
    private readonly HotkeyConfig hotkeys = HotkeyConfig.Load();
    private readonly System.Windows.Forms.Timer holdPoll = new() { Interval = 40 };
    public TrayApp()
    {
        _ = uiThread.Handle; // 在主（UI）執行緒建立句柄，供跨執行緒 BeginInvoke 使用

        tray.Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "app.ico"));
        tray.Text = "PeltaFen 語音輸入（" + hotkeys.RecordHotkey.Display() + " 開始/結束）";
        tray.Visible = true;

        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem($"PeltaFen {Version}") { Enabled = false });
        menu.Items.Add(new ToolStripSeparator());
        toggleItem = new ToolStripMenuItem($"開始/結束語音（{hotkeys.RecordHotkey.Display()}）");
        toggleItem.Click += (_, _) => Toggle();
        menu.Items.Add(toggleItem);

        modeMenuItem = new ToolStripMenuItem($"語音模式（{hotkeys.ModeHotkey.Display()} 循環）");
        RebuildModeMenu();
        // The mode list is rebuilt each time the submenu opens, so languages changed in settings
        // appear without a restart.
        modeMenuItem.DropDownOpening += (_, _) => RebuildModeMenu();
        menu.Items.Add(modeMenuItem);

        // The session flags are loaded before the menu item is built, so its check mark starts out
        // matching the stored value.
        voice.Smart = AppSettings.Smart;
        voice.Correction = AppSettings.Correction;
        smartItem = new ToolStripMenuItem("AI 智慧整理（把口語整理成漂亮訊息）") { CheckOnClick = true, Checked = voice.Smart };
        smartItem.CheckedChanged += (_, _) => { voice.Smart = smartItem.Checked; AppSettings.Smart = smartItem.Checked; };
        menu.Items.Add(smartItem);

        menu.Items.Add("登入帳號…", null, (_, _) => new LinkForm().Show());
        menu.Items.Add("設定…", null, (_, _) => OpenSettings());
        updateItem = new ToolStripMenuItem("檢查更新…");
        updateItem.Click += (_, _) => OnUpdateClick();
        menu.Items.Add(updateItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("結束 PeltaFen", null, (_, _) => Exit());
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => Toggle();
        // The update exits through Application.Exit, not Exit: the icon still goes first, since
        // Mono's finalizer cannot remove it once the display is gone.
        Application.ApplicationExit += (_, _) => tray.Visible = false;

        hotkey.HotkeyPressed += id =>
        {
            // Any ID other than IdRecord is treated as the mode hotkey. TriggerMode is read from
            // the registry on every press, so a changed trigger style applies without registering
            // the hotkeys again.
            if (id != HotkeyWindow.IdRecord) CycleMode();
            else if (AppSettings.TriggerMode == 1) OnHoldPressed(); // 按住模式：按下開始
            else Toggle();                                          // 點按模式
        };
        holdPoll.Tick += (_, _) => PollHoldRelease();
        RegisterHotkeys();
        // Session state text overwrites the tooltip directly and replaces whatever label SetMode
        // or RefreshHotkeyLabels set.
        voice.StateChanged += s => tray.Text = s;
        voice.PillText += t => pill.SetMessage(t);
        voice.PillHide += () => pill.HidePill();

        CheckUpdateInBackground();
    }

    /// <summary>啟動時背景檢查更新，若有新版則在系統匣項目上標示。</summary>
    private void CheckUpdateInBackground()
    {
        _ = Task.Run(async () =>
        {
            if (await Updater.CheckAsync(Version) != UpdateCheck.Available) return;
            // Task.Run continues on a pool thread, so the menu update is marshalled to the UI
            // thread. A failure here, for example after Exit disposed the control, is ignored.
            try { uiThread.BeginInvoke(MarkUpdateAvailable); } catch { }
        });
    }

    private void MarkUpdateAvailable()
    {
        if (updateItem != null) updateItem.Text = "有新版本 " + Updater.AvailableVersion + "，點此更新";
    }

    private async void OnUpdateClick()
    {
        // When a background check has already found a version, the click skips checking again and
        // goes straight to the prompt.
        if (Updater.AvailableVersion != null)
        {
            await Updater.PromptAndUpdateAsync();
            return;
        }
        if (updateItem == null) return;
        // The item stays disabled while the check is awaited, which blocks a second concurrent
        // check. Its text is restored whatever the result.
        updateItem.Enabled = false;
        updateItem.Text = "檢查更新中…";
        var r = await Updater.CheckAsync(Version);
        updateItem.Enabled = true;
        updateItem.Text = "檢查更新…";
        if (r == UpdateCheck.UpToDate) Updater.ShowUpToDate(Version);
        else if (r == UpdateCheck.Available) { MarkUpdateAvailable(); await Updater.PromptAndUpdateAsync(); }
        else Updater.ShowCheckFailed();
    }

    private void RegisterHotkeys()
    {
        var failed = new List<string>();
        // Each hotkey is registered on its own, so one conflict does not stop the other from
        // working.
        if (!hotkey.Register(HotkeyWindow.IdRecord, hotkeys.RecordHotkey)) failed.Add(hotkeys.RecordHotkey.Display());
        if (!hotkey.Register(HotkeyWindow.IdMode, hotkeys.ModeHotkey)) failed.Add(hotkeys.ModeHotkey.Display());
        if (failed.Count > 0)
        {
            tray.BalloonTipTitle = "熱鍵無法使用";
            tray.BalloonTipText = "熱鍵 " + string.Join("、", failed) + " 已被其他程式佔用，請在系統匣選單「設定…」重新指定。其他功能仍可正常使用。";
            tray.ShowBalloonTip(8000);
        }
    }

    private void OpenSettings()
    {
        using var dlg = new SettingsForm(hotkeys, hotkey, cfg =>
        {
            RefreshHotkeyLabels();
            voice.Smart = AppSettings.Smart;
            voice.Correction = AppSettings.Correction;
            // If the saved value differs, setting Checked raises CheckedChanged, which writes the
            // same value back to AppSettings.
            if (smartItem != null) smartItem.Checked = voice.Smart;
            pill.SetMessage("設定已更新");
            _ = Task.Delay(2000).ContinueWith(_ => pill.HidePill());
        });
        dlg.ShowDialog();
    }

    private void RefreshHotkeyLabels()
    {
        if (toggleItem != null) toggleItem.Text = $"開始/結束語音（{hotkeys.RecordHotkey.Display()}）";
        if (modeMenuItem != null) modeMenuItem.Text = $"語音模式（{hotkeys.ModeHotkey.Display()} 循環）";
        tray.Text = $"PeltaFen 語音輸入（{hotkeys.RecordHotkey.Display()} 開始/結束）";
    }

    private void Toggle() => voice.ToggleAsync();

    // 按住模式：按下開始；偵測到主鍵放開即自動結束。
    private void OnHoldPressed()
    {
        if (voice.IsRecording) return;
        Toggle();
        // The timer starts only if the session reports recording right after the toggle call.
        if (voice.IsRecording) holdPoll.Start();
    }

    private void PollHoldRelease()
    {
        // If recording was ended some other way, for example by a tray double-click, the timer
        // stops itself.
        if (!voice.IsRecording) { holdPoll.Stop(); return; }
        // The high bit 0x8000 means the key is down now. Only the main key is tested, so releasing
        // just a modifier keeps recording.
        bool down = (GetAsyncKeyState((int)hotkeys.RecordHotkey.Vk) & 0x8000) != 0;
        if (down) return;
        holdPoll.Stop();
        Toggle();
    }

    private void RebuildModeMenu()
    {
        if (modeMenuItem == null) return;
        var modes = VoiceSession.ActiveModes();
        // 目前模式若已被關掉，重置為校正
        if (Array.IndexOf(modes, voice.Mode) < 0) { voice.Mode = "correct"; }

        modeMenuItem.DropDownItems.Clear();
        modeItems.Clear();
        for (int i = 0; i < modes.Length; i++)
        {
            // Each click handler captures its own copy of the index, not the shared loop variable.
            int idx = i;
            string m = modes[i];
            // Labels go by position: the first active mode is always shown as correction.
            string label = idx == 0 ? "校正（預設）" : $"翻譯成{VoiceSession.ModeLabel(m)}";
            var it = new ToolStripMenuItem(label) { CheckOnClick = false, Checked = m == voice.Mode };
            it.Click += (_, _) => SetMode(idx);
            modeItems.Add(it);
            modeMenuItem.DropDownItems.Add(it);
        }
    }

    private void SetMode(int idx)
    {
        var modes = VoiceSession.ActiveModes();
        // An out-of-range index falls back to 0, for instance when the mode list has shrunk since
        // the menu was built.
        if (idx < 0 || idx >= modes.Length) idx = 0;
        voice.Mode = modes[idx];

        for (int i = 0; i < modeItems.Count; i++) modeItems[i].Checked = i == idx;
        string rec = hotkeys.RecordHotkey.Display();
        string lbl = VoiceSession.ModeLabel(voice.Mode);
        tray.Text = idx == 0 ? $"PeltaFen 語音輸入（{rec} 開始）" : $"PeltaFen · 翻譯成{lbl}（{rec} 開始）";
        pill.SetMessage(idx == 0 ? "模式：AI 校正" : $"語音將翻譯成{lbl}");
        _ = Task.Delay(2000).ContinueWith(_ => pill.HidePill());
    }

    private void CycleMode()
    {
        var modes = VoiceSession.ActiveModes();
        int cur = Array.IndexOf(modes, voice.Mode);
        // With modes [correct, en, ja] and current ja at index 2, (2+1)%3 gives 0, which is
        // correct. A mode missing from the list has IndexOf -1, so the next mode is the first.
        SetMode((cur + 1) % modes.Length);
    }

    private void Exit()
    {
        // The icon is hidden first so that it leaves the tray before the hotkey window and the UI
        // control are torn down.
        tray.Visible = false;
        holdPoll.Stop();
        holdPoll.Dispose();
        hotkey.Dispose();
        uiThread.Dispose();
        Application.Exit();
    }
}
