/*
 * Each public property maps to one named registry value and goes through a typed pair of helpers:
 * booleans are stored as DWORD 1 or 0, integers as DWORD, and strings as REG_SZ. Nothing is
 * cached, so every get opens the key again and sees the latest saved value. Every helper catches
 * all exceptions. A failed read returns the caller's default, and a failed write is dropped
 * without any notice.
 */
using Microsoft.Win32;

namespace PeltaFen;

/// <summary>使用者偏好設定，存在登錄檔 HKCU\Software\PeltaFen（免權限、重開保留）。</summary>
internal static class AppSettings
{
    private const string KeyPath = @"Software\PeltaFen";

    /// <summary>AI 智慧整理預設開啟；使用者可在系統匣選單切換。</summary>
    public static bool Smart
    {
        get => Load("Smart", defaultOn: true);
        set => Save("Smart", value);
    }

    /// <summary>AI 校正預設開啟。</summary>
    public static bool Correction
    {
        get => Load("Correction", defaultOn: true);
        set => Save("Correction", value);
    }

    /// <summary>是否在輸入完成後恢復原本的剪貼簿內容（預設不恢復）。</summary>
    public static bool RestoreClipboard
    {
        get => Load("RestoreClipboard", defaultOn: false);
        set => Save("RestoreClipboard", value);
    }

    /// <summary>觸發方式：0=點按（按一下開始、再按一下結束）；1=按住（按下開始、放開結束）。</summary>
    public static int TriggerMode
    {
        get => LoadInt("TriggerMode", 0);
        set => SaveInt("TriggerMode", value);
    }

    /// <summary>翻譯目標語言，逗號分隔的語言代碼，例如 "en,ja,ko"。</summary>
    public static string TranslateLangs
    {
        get => LoadString("TranslateLangs", "en,ja,ko");
        set => SaveString("TranslateLangs", value);
    }

    /// <summary>清理後的翻譯語言代碼清單（剔除未知與重複代碼），若無有效代碼則回傳預設三種。</summary>
    public static List<string> TranslateLangList
    {
        get
        {
            var list = new List<string>();
            foreach (var part in TranslateLangs.Split(','))
            {
                var code = part.Trim();
                // Codes are trimmed, and only the first copy of each valid code is kept, in its
                // original order. For example, " en,ja,en" becomes ["en", "ja"]. A code that
                // VoiceLanguages.IsValid rejects is dropped.
                if (VoiceLanguages.IsValid(code) && !list.Contains(code)) list.Add(code);
            }
            // This runs when every entry was rejected or the string was empty, so callers never
            // get an empty list.
            if (list.Count == 0) list.AddRange(new[] { "en", "ja", "ko" });
            return list;
        }
    }

    internal static string LoadString(string name, string def)
    {
        try
        {
            // OpenSubKey opens the key read-only and returns null when the key does not exist yet,
            // so key?. falls through to the default.
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // An empty string counts as unset, and so does a value of another registry type. Both
            // return def.
            return (key?.GetValue(name) as string) is { Length: > 0 } s ? s : def;
        }
        catch { return def; }
    }

    internal static void SaveString(string name, string value)
    {
        try
        {
            // CreateSubKey creates the key on first save and opens it writable. The loaders only
            // open it.
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key?.SetValue(name, value, RegistryValueKind.String);
        }
        catch { }
    }

    internal static int LoadInt(string name, int def)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // The value must be stored as a DWORD. A string such as "1" does not match the int
            // pattern and yields def.
            return key?.GetValue(name) is int i ? i : def;
        }
        catch { return def; }
    }

    internal static void SaveInt(string name, int value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key?.SetValue(name, value, RegistryValueKind.DWord);
        }
        catch { }
    }

    private static bool Load(string name, bool defaultOn)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // Only exactly 1 reads as on, so a stored 2 reads as off. A missing or non-DWORD value
            // gives defaultOn.
            return key?.GetValue(name) is int i ? i == 1 : defaultOn;
        }
        catch { return defaultOn; }
    }

    private static void Save(string name, bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key?.SetValue(name, on ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { }
    }
}
