using System.Runtime.InteropServices;

namespace PeltaFen;

/// <summary>無視窗的訊息視窗，用來註冊全域熱鍵（WM_HOTKEY）。</summary>
internal sealed class HotkeyWindow : NativeWindow, IDisposable
{
    public const int IdRecord = 1;
    public const int IdMode = 2;
    /// <summary>
    /// Probe ids are offset from the real ids so a trial registration never replaces the live
    /// binding.
    /// </summary>
    private const int IdProbeBase = 1000; // 驗證可用性用的不衝突 ID
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint h, int id, uint mod, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint h, int id);

    public event Action<int>? HotkeyPressed;

    public HotkeyWindow() => CreateHandle(new CreateParams { Caption = "" });

    /// <summary>以 ID 註冊熱鍵（會先取消同 ID 的既有註冊）。回傳是否成功。</summary>
    public bool Register(int id, HotkeyDef def)
    {
        // Unregistering first lets the same id be rebound; if the new combination fails, the old
        // binding is already gone.
        UnregisterHotKey(Handle, id);
        // MOD_NOREPEAT stops key auto-repeat from firing repeated presses while the key is held,
        // which hold-to-talk depends on.
        return RegisterHotKey(Handle, id, def.Modifiers | MOD_NOREPEAT, def.Vk);
    }

    /// <summary>取消指定 ID 的熱鍵註冊。</summary>
    public void Unregister(int id)
    {
        UnregisterHotKey(Handle, id);
    }

    /// <summary>不留存地測試某組熱鍵能否註冊（用於「設定」儲存時的衝突偵測）。</summary>
    public bool CanRegister(int id, HotkeyDef def)
    {
        int probe = IdProbeBase + id;
        // A combination this window already holds under another id fails here too, so it reports
        // as a conflict.
        if (!RegisterHotKey(Handle, probe, def.Modifiers | MOD_NOREPEAT, def.Vk)) return false;
        UnregisterHotKey(Handle, probe);
        return true;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY) HotkeyPressed?.Invoke((int)m.WParam);
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        UnregisterHotKey(Handle, IdRecord);
        UnregisterHotKey(Handle, IdMode);
        // Mono's DestroyHandle throws for a NativeWindow that is not a control's: the handle is
        // then only released, and its X window ends with the process.
        try { DestroyHandle(); } catch (InvalidCastException) { ReleaseHandle(); }
    }
}
