namespace PeltaFen;

/// <summary>一組全域熱鍵：修飾鍵（RegisterHotKey 旗標）加一個主鍵（Keys 名稱）。</summary>
internal sealed class HotkeyDef
{
    /// <summary>MOD_ALT=1、MOD_CONTROL=2、MOD_SHIFT=4、MOD_WIN=8，可相加。</summary>
    public uint Modifiers { get; set; }

    /// <summary>System.Windows.Forms.Keys 的名稱，例如 "F8"、"R"。</summary>
    public string Key { get; set; } = "";

    /// <summary>
    /// Keys values are the Windows virtual-key codes, so the code is the parsed value. A name that
    /// is not a Keys member gives 0.
    /// </summary>
    public uint Vk => ParseKey() is Keys k ? (uint)k : 0;

    /// <summary>主鍵是真正的按鍵（不是 None，也不是單獨的修飾鍵）。</summary>
    public bool Valid => ParseKey() is Keys k && k is not (Keys.None or Keys.ShiftKey or Keys.ControlKey
        or Keys.Menu or Keys.LWin or Keys.RWin or Keys.LShiftKey or Keys.RShiftKey or Keys.LControlKey
        or Keys.RControlKey or Keys.LMenu or Keys.RMenu);

    /// <summary>
    /// No modifier and a key that is used in typing (letters, digits, space, Enter, Tab, Backspace,
    /// the number pad and punctuation). Function keys and the like are not risky.
    /// </summary>
    public bool IsRiskyBareKey => Modifiers == 0 && ParseKey() is Keys k && k is
        (>= Keys.A and <= Keys.Z) or (>= Keys.D0 and <= Keys.D9) or (>= Keys.NumPad0 and <= Keys.Divide)
        or (>= Keys.OemSemicolon and <= Keys.OemBackslash) or Keys.Space or Keys.Enter or Keys.Tab or Keys.Back;

    /// <summary>顯示用文字，修飾鍵在前，例如 "Ctrl+Shift+R"、"F8"。</summary>
    public string Display()
    {
        var parts = new List<string>();
        if ((Modifiers & 2) != 0) parts.Add("Ctrl");
        if ((Modifiers & 1) != 0) parts.Add("Alt");
        if ((Modifiers & 4) != 0) parts.Add("Shift");
        if ((Modifiers & 8) != 0) parts.Add("Win");
        parts.Add(Key);
        return string.Join("+", parts);
    }

    public HotkeyDef Clone() => new() { Modifiers = Modifiers, Key = Key };

    /// <summary>Keys are compared by code, so two names of one key (Enter, Return) count as the same.</summary>
    public bool SameAs(HotkeyDef other) => Modifiers == other.Modifiers && Vk == other.Vk;

    /// <summary>Only names are accepted; a number such as "65" is not a key name.</summary>
    private Keys? ParseKey() =>
        Key.Length > 0 && !char.IsDigit(Key[0]) && Enum.TryParse<Keys>(Key, out var k)
            && (k & ~Keys.KeyCode) == 0 && Enum.IsDefined(typeof(Keys), k) ? k : null;
}
