namespace PeltaFen;

/// <summary>
/// 兩組熱鍵（開始/結束錄音、切換模式），和其他偏好一樣存在登錄檔 HKCU\Software\PeltaFen。
/// </summary>
internal sealed class HotkeyConfig
{
    public HotkeyDef RecordHotkey { get; set; } = new() { Key = "F8" };
    public HotkeyDef ModeHotkey { get; set; } = new() { Key = "F9" };

    public static HotkeyConfig Load()
    {
        var config = new HotkeyConfig();
        config.RecordHotkey = Read("Record", config.RecordHotkey);
        config.ModeHotkey = Read("Mode", config.ModeHotkey);
        return config;
    }

    public void Save()
    {
        Write("Record", RecordHotkey);
        Write("Mode", ModeHotkey);
    }

    /// <summary>
    /// Each hotkey is kept as a key name (RecordKey) and a DWORD of modifier flags
    /// (RecordModifiers). A missing or invalid pair gives the default.
    /// </summary>
    private static HotkeyDef Read(string name, HotkeyDef fallback)
    {
        var def = new HotkeyDef
        {
            Modifiers = (uint)AppSettings.LoadInt(name + "Modifiers", 0),
            Key = AppSettings.LoadString(name + "Key", ""),
        };
        return def.Valid && (def.Modifiers & ~15u) == 0 ? def : fallback;
    }

    private static void Write(string name, HotkeyDef def)
    {
        AppSettings.SaveString(name + "Key", def.Key);
        AppSettings.SaveInt(name + "Modifiers", (int)def.Modifiers);
    }
}
