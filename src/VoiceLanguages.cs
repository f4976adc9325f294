/*
 * Fixed list of selectable speech languages, pairing each code with its Chinese display name.
 * Lookups are a linear, case-sensitive scan, and a code is valid only if it appears in the list.
 */
namespace PeltaFen;

/// <summary>
/// 可選的語音語言清單(代碼與中文名稱)。
/// 手機/Mac/伺服器送來的 code 都過這份白名單。
/// </summary>
internal static class VoiceLanguages
{
    public static readonly (string Code, string Name)[] All =
    {
        ("en","英文"), ("ja","日文"), ("ko","韓文"), ("zh-Hans","簡體中文"),
        ("es","西班牙文"), ("fr","法文"), ("de","德文"), ("it","義大利文"), ("pt","葡萄牙文"), ("ru","俄文"),
        ("ar","阿拉伯文"), ("hi","印地文"), ("th","泰文"), ("vi","越南文"), ("id","印尼文"),
        ("ms","馬來文"), ("fil","菲律賓文"), ("nl","荷蘭文"), ("sv","瑞典文"), ("no","挪威文"),
        ("da","丹麥文"), ("fi","芬蘭文"), ("pl","波蘭文"), ("cs","捷克文"), ("el","希臘文"),
        ("tr","土耳其文"), ("he","希伯來文"), ("uk","烏克蘭文"), ("ro","羅馬尼亞文"), ("hu","匈牙利文"),
        ("bg","保加利亞文"), ("my","緬甸文"), ("km","高棉文"), ("lo","寮文"), ("mn","蒙古文"), ("bn","孟加拉文"),
    };

    public static string? NameOf(string code)
    {
        // Returns the first exact match, so "EN" or "zh-hans" give null.
        foreach (var (c, n) in All) if (c == code) return n;
        return null;
    }

    public static bool IsValid(string code) => NameOf(code) != null;
}
