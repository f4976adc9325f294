/*
 * Builds a settings dialog for two global hotkeys, the trigger style, AI correction switches,
 * translation languages, server-synced vocabulary, start at login and clipboard restoring. The
 * constructor lays controls out top to bottom with a running y coordinate and then asks the server
 * whether an account is linked. While `recording` is set, ProcessCmdKey captures the next key
 * combination into a working HotkeyDef instead of letting the form handle it. Browser login
 * requests a token, opens the browser and polls every 2 seconds until approval, expiry or a
 * 10-minute deadline. SaveAndApply checks the hotkeys first, then writes local settings, the
 * registry and, if editing was unlocked and the text changed, the server vocabulary, and finally
 * hands the config to onApplied and closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
#pragma warning disable CA1416 // WinForms on this target is inherently Windows-only

namespace PeltaFen;

sealed class SettingsForm : Form
{
    /// <summary>
    /// Shared configuration; its hotkeys are only overwritten in SaveAndApply, so closing with
    /// Cancel leaves it as it was.
    /// </summary>
    readonly HotkeyConfig config;
    readonly HotkeyWindow hotkey;
    readonly Action<HotkeyConfig> onApplied;

    // 熱鍵欄位
    readonly TextBox recordBox = new() { ReadOnly = true, TextAlign = HorizontalAlignment.Center };
    readonly TextBox modeBox = new() { ReadOnly = true, TextAlign = HorizontalAlignment.Center };
    /// <summary>
    /// Working copies cloned in the constructor; recording and Escape change only these until the
    /// user saves.
    /// </summary>
    HotkeyDef recordDef, modeDef;
    TextBox? recording;   // 非 null：正在等使用者按新熱鍵
    /// <summary>
    /// Clone of the hotkey being re-recorded, put back when Escape is pressed.
    /// </summary>
    HotkeyDef? recordingBackup;

    // AI 校正
    readonly CheckBox correctionCheck = new();
    readonly CheckBox smartCheck = new();

    // 下拉式錄音
    readonly ComboBox triggerCombo = new();

    // 翻譯語言
    readonly CheckedListBox langList = new();

    // 專有名詞（登入帳號時同步）
    readonly TextBox vocabBox = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
    readonly Label vocabHint = new();
    bool vocabLocked;              // true → 唯讀不能編輯
    /// <summary>
    /// Kept in display form with CRLF line breaks so it compares directly with vocabBox.Text;
    /// SaveAndApply converts both sides with ToStorage before its own comparison.
    /// </summary>
    string vocabBaseline = "";     // 伺服器上的值，用來判斷使用者有沒有改過

    // 開機自動啟動
    readonly CheckBox autoStartCheck = new();

    // 貼上後還原原本的剪貼簿
    readonly CheckBox restoreCheck = new();

    // 帳號
    readonly Label errorLabel = new();
    readonly LinkLabel accountStatus = new();   // 顯示「未登入／已登入」，點一下開會員中心
    readonly Button loginButton = new();        // 開瀏覽器用登入連結登入
    readonly LinkLabel qrLink = new();          // 掃碼登入（進階作法）
    readonly Button logoutButton = new();
    /// <summary>
    /// Ticks every 2000 ms while a browser login waits; stopped on approval, expiry, the deadline,
    /// QR login or form close.
    /// </summary>
    readonly System.Windows.Forms.Timer linkPoll = new() { Interval = 2000 };
    string linkToken = "";
    /// <summary>
    /// Stays at MaxValue until a browser login starts, so the deadline check in PollLinkAsync
    /// cannot fire before then.
    /// </summary>
    DateTime linkDeadline = DateTime.MaxValue;

    /// <summary>
    /// Side labels span x 24 to 140 and controls x 156 to 456, leaving 44 px to the right edge of
    /// the 500 px client area.
    /// </summary>
    const int LabelX = 24;
    const int LabelW = 116;
    const int CtrlX = 156;
    const int CtrlW = 300;
    const int ClientW = 500;

    public SettingsForm(HotkeyConfig config, HotkeyWindow hotkey, Action<HotkeyConfig> onApplied)
    {
        this.config = config;
        this.hotkey = hotkey;
        this.onApplied = onApplied;
        recordDef = config.RecordHotkey.Clone();
        modeDef = config.ModeHotkey.Clone();

        Text = "PeltaFen 設定";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = SystemColors.Window;
        Font = new Font("Microsoft JhengHei UI", 9.75f);
        try { Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "app.ico")); } catch { }

        KeyPreview = true;
        // Running top edge; each section adds its own height, and the final value sets the dialog
        // height.
        int y = 20;

        // === 熱鍵 ===
        AddSideLabel("開始／結束錄音", y);
        SetupHotkeyRow(recordBox, y, recordDef, () => StartRecording(recordBox));
        y += 36;

        AddSideLabel("切換模式", y);
        SetupHotkeyRow(modeBox, y, modeDef, () => StartRecording(modeBox));
        y += 36;

        AddSideLabel("方式", y);
        triggerCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        triggerCombo.Items.AddRange(new object[] { "按一下開始，再按一下結束", "按住說話，放開結束" });
        // Any stored TriggerMode other than 1 shows as index 0, the press-once-to-start style.
        triggerCombo.SelectedIndex = AppSettings.TriggerMode == 1 ? 1 : 0;
        triggerCombo.SetBounds(CtrlX, y, CtrlW, 27);
        Controls.Add(triggerCombo);
        y += 36;

        errorLabel.SetBounds(CtrlX, y, CtrlW, 30);
        errorLabel.ForeColor = Color.FromArgb(192, 57, 43);
        errorLabel.Font = HintFont();
        errorLabel.AutoSize = false;
        Controls.Add(errorLabel);
        y += 32;

        y = AddDivider(y);

        // === 帳號 ===
        AddSideLabel("帳號", y);
        accountStatus.ForeColor = SystemColors.GrayText;
        accountStatus.SetBounds(CtrlX, y + 3, CtrlW, 22);
        accountStatus.AutoSize = false;
        // Only clickable while the link area covers the text; SetAccountPlain sets an empty
        // LinkArea, which disables it.
        accountStatus.LinkClicked += (_, _) => OpenInBrowser(Server.AccountPageUrl);
        SetAccountLink("未登入（點此開會員中心）");
        Controls.Add(accountStatus);
        y += 30;

        // 開瀏覽器完成登入，電腦這邊自動接上（登入連結）
        loginButton.Text = "使用 Apple 或 Google 登入…";
        loginButton.SetBounds(CtrlX, y, 230, 30);
        loginButton.Click += (_, _) => OnBrowserLogin();
        Controls.Add(loginButton);

        logoutButton.Text = "登出";
        // Shares the login button's position; ApplyLoggedInUi and ApplyLoggedOutUi keep exactly
        // one of the two visible.
        logoutButton.SetBounds(CtrlX, y, 90, 30);
        logoutButton.Visible = false;
        logoutButton.Click += (_, _) => OnLogout();
        Controls.Add(logoutButton);
        y += 36;

        qrLink.Text = "用手機掃碼登入…";
        qrLink.SetBounds(CtrlX, y, 200, 20);
        qrLink.Font = HintFont();
        // Uses Click rather than LinkClicked, so a click anywhere on the label starts QR login.
        qrLink.Click += (_, _) => OnQrLogin();
        Controls.Add(qrLink);
        y += 26;

        y = AddDivider(y);

        // === AI 校正 ===
        AddSideLabel("AI 校正", y);
        SetupCheck(correctionCheck, "補標點、分段、修錯字", y, AppSettings.Correction);
        y += 26;
        y = AddHint("關閉時直接貼上辨識原文，不做任何修飾", y, 1);
        y += 6;
        SetupCheck(smartCheck, "AI 智慧整理", y, AppSettings.Smart);
        y += 26;
        y = AddHint("把口語整理成漂亮的訊息或清單（關閉時只補標點、修錯字）", y, 2);

        y = AddDivider(y);

        // === 翻譯語言 ===
        AddSideLabel("翻譯語言", y);
        langList.CheckOnClick = true;
        langList.IntegralHeight = false;
        langList.SetBounds(CtrlX, y, CtrlW, 118);
        var langs = AppSettings.TranslateLangList;
        // Items go in VoiceLanguages.All order; SaveAndApply maps checked index i back to
        // VoiceLanguages.All[i].Code, so the two lists must stay aligned.
        foreach (var (code, name) in VoiceLanguages.All)
        {
            int idx = langList.Items.Add(name);
            if (langs.Contains(code)) langList.SetItemChecked(idx, true);
        }
        Controls.Add(langList);
        y += 124;
        y = AddHint("勾選的語言會出現在系統匣「語音模式」選單，也在切換模式熱鍵的循環裡", y, 1);
        y += 4;

        y = AddDivider(y);

        // === 專有名詞（登入後才能編輯） ===
        AddSideLabel("專有名詞", y);
        vocabBox.SetBounds(CtrlX, y, CtrlW, 110);
        // The cached value is converted to CRLF because a multiline TextBox shows bare LF breaks
        // on one line.
        vocabBaseline = ToDisplay(Server.CachedVocabulary);
        vocabBox.Text = vocabBaseline;
        Controls.Add(vocabBox);
        y += 118;
        vocabHint.Text = "常唸到又容易被聽錯的字詞，用頓號或換行分隔。存檔後所有裝置都會套用。";
        vocabHint.SetBounds(CtrlX, y, CtrlW, 34);
        vocabHint.Font = HintFont();
        vocabHint.ForeColor = SystemColors.GrayText;
        vocabHint.AutoSize = false;
        Controls.Add(vocabHint);
        y += 40;

        y = AddDivider(y);

        // === 其他 ===
        AddSideLabel("其他", y);
        // Read from the registry Run key each time the dialog opens, not from AppSettings.
        SetupCheck(autoStartCheck, "開機時自動啟動", y, IsAutoStartEnabled());
        y += 30;
        SetupCheck(restoreCheck, "貼上後還原剪貼簿", y, AppSettings.RestoreClipboard);
        y += 26;
        y = AddHint("還原後，辨識文字就不會留在剪貼簿裡", y, 1);

        y = AddDivider(y);

        var privacy = new Label
        {
            Text = "Windows 版的錄音會上傳到伺服器辨識（微軟已移除系統內建的中文辨識），辨識與校正完成後不保留任何內容。",
            Bounds = new Rectangle(LabelX, y, ClientW - 24 - 24, 40),
            Font = HintFont(),
            ForeColor = SystemColors.GrayText,
            AutoSize = false,
        };
        Controls.Add(privacy);
        y += 50;

        // === 底部按鈕 ===
        var cancel = new Button { Text = "取消", Bounds = new Rectangle(386, y, 90, 32) };
        cancel.Click += (_, _) => Close();
        Controls.Add(cancel);
        var save = new Button
        {
            Text = "儲存並套用",
            Bounds = new Rectangle(cancel.Left - 10 - 128, y, 128, 32),
            BackColor = Color.FromArgb(0x1b, 0x66, 0xc9),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
        };
        save.FlatAppearance.BorderSize = 0;
        save.Click += (_, _) => SaveAndApply();
        Controls.Add(save);
        y += 52;

        ClientSize = new Size(ClientW, y);

        linkPoll.Tick += async (_, _) => await PollLinkAsync();
        // PollLinkAsync also checks IsDisposed after its await, covering a tick that is already
        // running when the form closes.
        FormClosed += (_, _) => linkPoll.Stop();

        // Until the server answers, the vocabulary is locked like the logged-out wording says.
        ApplyLoggedOutUi();
        // Fire-and-forget; until it answers the logged-out state above stays in effect, and a
        // failed request keeps it.
        _ = RefreshFromServerAsync();
    }

    /// <summary>
    /// Creates a new Font object on each call.
    /// </summary>
    static Font HintFont() => new("Microsoft JhengHei UI", 8.25f);

    // ======================== 版面工具 ========================

    void AddSideLabel(string text, int y)
    {
        Controls.Add(new Label
        {
            Text = text,
            Bounds = new Rectangle(LabelX, y + 3, LabelW, 22),
            TextAlign = ContentAlignment.MiddleRight,
            AutoSize = false,
        });
    }

    /// <summary>
    /// Draws a 1 px grey rule 452 px wide and returns y + 15 as the top of the next section.
    /// </summary>
    int AddDivider(int y)
    {
        Controls.Add(new Panel
        {
            Bounds = new Rectangle(LabelX, y, ClientW - 48, 1),
            BackColor = Color.FromArgb(226, 226, 226),
        });
        return y + 15;
    }

    /// <summary>
    /// Height is lines × 16 + 2, so 2 lines gives 34 px and returns y + 38; the 18 px indent lines
    /// the hint up with the check box text.
    /// </summary>
    int AddHint(string text, int y, int lines)
    {
        int h = lines * 16 + 2;
        Controls.Add(new Label
        {
            Text = text,
            Bounds = new Rectangle(CtrlX + 18, y, CtrlW - 18, h),
            Font = HintFont(),
            ForeColor = SystemColors.GrayText,
            AutoSize = false,
        });
        return y + h + 4;
    }

    void SetupCheck(CheckBox c, string text, int y, bool isChecked)
    {
        c.Text = text;
        c.Bounds = new Rectangle(CtrlX, y, CtrlW, 24);
        c.Checked = isChecked;
        Controls.Add(c);
    }

    /// <summary>
    /// The box runs from 156 to 342 and the change button from 350 to 456; the button only starts
    /// recording through onChange.
    /// </summary>
    void SetupHotkeyRow(TextBox box, int y, HotkeyDef def, Action onChange)
    {
        box.Bounds = new Rectangle(CtrlX, y, 186, 27);
        box.ReadOnly = true;
        box.TextAlign = HorizontalAlignment.Center;
        box.Text = def.Display();
        box.BackColor = Color.White;
        Controls.Add(box);

        var change = new Button { Text = "變更", Bounds = new Rectangle(350, y - 1, 106, 29) };
        change.Click += (_, _) => onChange();
        Controls.Add(change);
    }

    void SetAccountLink(string text)
    {
        accountStatus.Text = text;
        accountStatus.LinkArea = new LinkArea(0, text.Length);
    }

    void SetAccountPlain(string text)
    {
        accountStatus.Text = text;
        accountStatus.LinkArea = new LinkArea(0, 0);
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell's default handler; any exception gives false so
    /// callers can show a message instead.
    /// </summary>
    static bool OpenInBrowser(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Besides the account row, locks the vocabulary box; vocabLocked is what makes SaveAndApply
    /// skip the server push.
    /// </summary>
    void ApplyLoggedOutUi()
    {
        SetAccountLink("未登入（點此開會員中心）");
        loginButton.Visible = true;
        loginButton.Enabled = true;
        qrLink.Visible = true;
        logoutButton.Visible = false;
        vocabLocked = true;
        vocabBox.ReadOnly = true;
        vocabBox.BackColor = Color.FromArgb(244, 244, 244);
        vocabHint.Text = "登入帳號後即可編輯（系統匣 → 登入帳號…）";
    }

    void ApplyLoggedInUi(string label)
    {
        // An empty label shows as 已登入 until RefreshFromServerAsync fetches the real account label.
        SetAccountLink((label.Length > 0 ? label : "已登入") + "（點此管理帳號）");
        loginButton.Visible = false;
        qrLink.Visible = false;
        logoutButton.Visible = true;
        logoutButton.Enabled = true;
        vocabLocked = false;
        vocabBox.ReadOnly = false;
        vocabBox.BackColor = Color.White;
        vocabHint.Text = "常唸到又容易被聽錯的字詞，用頓號或換行分隔。存檔後所有裝置都會套用。";
    }

    // ======================== 他處登入（登入連結） ========================

    async void OnBrowserLogin()
    {
        loginButton.Enabled = false;
        SetAccountPlain("準備中…");
        string token = await Server.RequestLinkTokenAsync();
        if (IsDisposed) return;
        if (token.Length == 0)
        {
            SetAccountPlain("連不上伺服器，請稍後再試");
            loginButton.Enabled = true;
            return;
        }
        if (!OpenInBrowser(Server.AccountLinkUrl + Uri.EscapeDataString(token)))
        {
            SetAccountPlain("打不開瀏覽器，請改用掃碼登入");
            loginButton.Enabled = true;
            return;
        }
        SetAccountPlain("請在瀏覽器完成登入…");
        linkToken = token;
        linkDeadline = DateTime.UtcNow.AddMinutes(10);
        linkPoll.Start();
    }

    /// <summary>
    /// The deadline is checked before each request. Approved stops polling, refreshes the cached
    /// vocabulary, switches to the logged-in view and refreshes quota and vocabulary; Expired stops
    /// and re-enables login; any other status keeps polling.
    /// </summary>
    async Task PollLinkAsync()
    {
        if (DateTime.UtcNow > linkDeadline)
        {
            linkPoll.Stop();
            SetAccountPlain("登入逾時，請再試一次");
            loginButton.Enabled = true;
            return;
        }
        var status = await Server.GetLinkStatusAsync(linkToken);
        if (IsDisposed) return;
        switch (status)
        {
            case Server.LinkStatus.Approved:
                linkPoll.Stop();
                Server.FetchVocabularyAsync();   // 登入後拿這個帳號的專有名詞
                ApplyLoggedInUi("");
                _ = RefreshFromServerAsync();    // 顯示額度／專有名詞
                break;
            case Server.LinkStatus.Expired:
                linkPoll.Stop();
                SetAccountPlain("登入連結已過期，請再試一次");
                loginButton.Enabled = true;
                break;
            default: break;                      // Pending → 繼續等
        }
    }

    /// <summary>
    /// Cancels a browser login in progress, shows LinkForm modally, then refreshes the account
    /// state whatever the dialog's result.
    /// </summary>
    void OnQrLogin()
    {
        linkPoll.Stop();
        loginButton.Enabled = true;
        using var form = new LinkForm();
        form.ShowDialog(this);
        _ = RefreshFromServerAsync();
    }

    /// <summary>
    /// Asks for confirmation first; only after the server confirms the unlink are the vocabulary
    /// text and baseline cleared and the logged-out view applied. On failure the logout button is
    /// re-enabled.
    /// </summary>
    async void OnLogout()
    {
        var ok = MessageBox.Show(
            "登出後這台電腦會退出帳號，額度與專有名詞不再同步。\n（帳號上的資料都會留著，重新登入就回來）\n\n確定登出？",
            "登出帳號",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (ok != DialogResult.Yes) return;

        logoutButton.Enabled = false;
        bool result = await Server.UnlinkAsync();
        if (IsDisposed) return;
        if (!result)
        {
            logoutButton.Enabled = true;
            SetAccountPlain("登出失敗，請稍後再試");
            return;
        }

        vocabBox.Text = "";
        vocabBaseline = "";
        ApplyLoggedOutUi();
    }

    // ======================== 重新整理 ========================

    static string ToDisplay(string s) => s.Replace("\r\n", "\n").Replace("\n", "\r\n");

    static string ToStorage(string s) => s.Replace("\r\n", "\n");

    /// <summary>
    /// A failed request returns without touching the UI. When logged in, the box text is replaced
    /// only if it still equals the old baseline, so edits typed meanwhile survive; the baseline
    /// moves to the server value either way. The label is applied only if the logout button is
    /// still visible, so a logout during the second await is not overwritten.
    /// </summary>
    async Task RefreshFromServerAsync()
    {
        var (ok, loggedIn, raw) = await Server.FetchSettingsRawAsync();
        if (!ok || IsDisposed) return;

        if (!loggedIn)
        {
            ApplyLoggedOutUi();
            return;
        }
        ApplyLoggedInUi("");

        string vocab = ToDisplay(Server.ExtractVocabulary(raw));
        if (vocabBox.Text == vocabBaseline)
            vocabBox.Text = vocab;   // 使用者沒改過就直接用新的
        vocabBaseline = vocab;

        string label = await Server.FetchAccountLabelAsync();
        if (!IsDisposed && label.Length > 0 && logoutButton.Visible)
            SetAccountLink(label + "（點此管理帳號）");
    }

    // ======================== 開機自動啟動 ========================

    const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Start at login counts as on when a value named PeltaFen exists under the current user's Run
    /// key; any error reads as off.
    /// </summary>
    static bool IsAutoStartEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue("PeltaFen") != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// CreateSubKey opens the key or creates it; the path is quoted so paths with spaces stay one
    /// command; deleting an absent value is not an error, and other failures are ignored.
    /// </summary>
    static void SetAutoStart(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (key is null) return;
            if (on)
            {
                string target = Application.ExecutablePath;
                key.SetValue("PeltaFen", $"\"{target}\"");
            }
            else
            {
                key.DeleteValue("PeltaFen", throwOnMissingValue: false);
            }
        }
        catch { }
    }

    // ======================== 熱鍵錄製 ========================

    void StartRecording(TextBox box)
    {
        recording = box;
        recordingBackup = box == recordBox ? recordDef.Clone() : modeDef.Clone();
        box.Text = "請按下新的按鍵組合…";
        box.BackColor = Color.FromArgb(238, 243, 255);
        box.Focus();
        errorLabel.Text = "";
    }

    /// <summary>
    /// Also clears the backup, so callers must copy recording and recordingBackup before calling
    /// it.
    /// </summary>
    void StopRecording()
    {
        if (recording is not null) recording.BackColor = Color.White;
        recording = null;
        recordingBackup = null;
    }

    /// <summary>
    /// Only acts while recording; returning true consumes the key so the focused control and form
    /// shortcuts never see it.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (recording is null) return base.ProcessCmdKey(ref msg, keyData);

        var key = keyData & Keys.KeyCode;
        if (key == Keys.Escape)
        {
            var box = recording;
            var backup = recordingBackup!;
            StopRecording();
            if (box == recordBox) { recordDef = backup; recordBox.Text = backup.Display(); }
            else { modeDef = backup; modeBox.Text = backup.Display(); }
            return true;
        }
        // A lone modifier press is swallowed and recording continues until a main key arrives.
        if (key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin) return true;

        // Bits follow the Win32 hotkey modifier values: Ctrl+Shift+F9 gives 2 | 4 = 6 with Key
        // "F9".
        uint mods = 0;
        if ((keyData & Keys.Control) != 0) mods |= 2;   // MOD_CONTROL
        if ((keyData & Keys.Shift) != 0) mods |= 4;     // MOD_SHIFT
        if ((keyData & Keys.Alt) != 0) mods |= 1;       // MOD_ALT

        var def = new HotkeyDef { Modifiers = mods, Key = key.ToString() };
        // An invalid combination is swallowed and recording stays active for another try.
        if (!def.Valid) return true;

        var recordingBox = recording!;
        StopRecording();
        if (recordingBox == recordBox) { recordDef = def; recordBox.Text = def.Display(); }
        else { modeDef = def; modeBox.Text = def.Display(); }
        return true;
    }

    // ======================== 儲存並套用 ========================

    void SaveAndApply()
    {
        errorLabel.Text = "";

        if (recordDef.SameAs(modeDef))
        {
            errorLabel.Text = "兩個熱鍵不能相同，請改一組。";
            return;
        }

        // 沒有搭配 Ctrl/Alt/Shift 的單鍵（例如 F8）照樣能註冊成功，
        // 但它會變成全域熱鍵：這個按鍵在所有程式裡都失效，
        // 日常打字裡遇到就再也打不出來。使用者通常是在錄製時不小心沒按到修飾鍵，
        // 不是真的想犧牲一個按鍵。
        foreach (var (def, label) in new[] { (recordDef, "開始/結束錄音"), (modeDef, "切換模式") })
        {
            if (!def.IsRiskyBareKey) continue;
            var ok = MessageBox.Show(
                $"「{label}」設成 {def.Display()}，沒有搭配 Ctrl/Alt/Shift，可能會干擾一般打字。\n\n確定要用嗎？",
                "確認熱鍵",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (ok != DialogResult.Yes) return;
        }

        // 有改動才需要先確認新熱鍵沒被占用（沒改就還是現在的熱鍵，本來就註冊得起來）
        if (!recordDef.SameAs(config.RecordHotkey) && !hotkey.CanRegister(HotkeyWindow.IdRecord, recordDef))
        {
            errorLabel.Text = "「" + recordDef.Display() + "」已被其他程式使用，請換一組。";
            recordBox.BackColor = Color.FromArgb(255, 232, 230);
            return;
        }
        if (!modeDef.SameAs(config.ModeHotkey) && !hotkey.CanRegister(HotkeyWindow.IdMode, modeDef))
        {
            errorLabel.Text = "「" + modeDef.Display() + "」已被其他程式使用，請換一組。";
            modeBox.BackColor = Color.FromArgb(255, 232, 230);
            return;
        }

        // 熱鍵一定存進本機（沒帳號也能用）
        config.RecordHotkey = recordDef;
        config.ModeHotkey = modeDef;
        hotkey.Register(HotkeyWindow.IdRecord, recordDef);
        hotkey.Register(HotkeyWindow.IdMode, modeDef);
        config.Save();

        // AI 校正選項存進本機（沒帳號也有效）
        AppSettings.Correction = correctionCheck.Checked;
        AppSettings.Smart = smartCheck.Checked;
        AppSettings.RestoreClipboard = restoreCheck.Checked;
        AppSettings.TriggerMode = triggerCombo.SelectedIndex;

        var checkedLangs = new List<string>();
        for (int i = 0; i < langList.Items.Count; i++)
            if (langList.GetItemChecked(i)) checkedLangs.Add(VoiceLanguages.All[i].Code);
        // If no language is checked, the list falls back to "en,ja,ko".
        AppSettings.TranslateLangs = checkedLangs.Count > 0 ? string.Join(",", checkedLangs) : "en,ja,ko";

        // 開機自動啟動（本機，存 HKCU\…\Run）
        SetAutoStart(autoStartCheck.Checked);

        // 未登入不能改專有名詞 → 編輯框是唯讀，直接略過
        if (!vocabLocked)
        {
            // Both sides are compared in LF form so a CRLF-only difference does not trigger a
            // push; the push is started without awaiting.
            string vocab = ToStorage(vocabBox.Text);
            if (vocab != ToStorage(vocabBaseline))
                Server.PushVocabularyAsync(vocab);
        }

        // onApplied receives the same config instance the dialog was given.
        onApplied(config);
        Close();
    }
}
