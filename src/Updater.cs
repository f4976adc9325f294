/*
 * Asks a server for the newest Windows release and, if the user agrees, downloads the installer,
 * starts it silently and exits the app. CheckAsync must run first, because it stores the version,
 * notes and download URL in static fields that PromptAndUpdateAsync and DownloadSetupAsync read
 * later. Any network, status, JSON or missing-field problem during the check becomes
 * UpdateCheck.Failed instead of an exception. If the download or the installer launch fails, the
 * user gets a warning pointing to the site for a manual install, and the app keeps running.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace PeltaFen;

/// <summary>
/// 自動更新：向網站查最新版，有新版就詢問使用者。
/// 同意後下載安裝程式到暫存、以靜默參數啟動，然後結束自己。
/// </summary>
internal static class Updater
{
    /// <summary>
    /// The base address can be overridden through the PELTAFEN_SERVER environment variable, which
    /// is read once when the type is first used.
    /// </summary>
    private static readonly string SiteUrl = Environment.GetEnvironmentVariable("PELTAFEN_SERVER") ?? "https://voicetype.example";
    private static readonly string VersionUrl = SiteUrl + "/v1/version?platform=windows";
    /// <summary>
    /// The version query gets a short 10-second timeout, while the installer download uses its own
    /// 10-minute client so a large file is not cut off.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly HttpClient download = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static string releaseNotes = "", downloadUrl = "";
    public static string? AvailableVersion { get; private set; }

    public static async Task<UpdateCheck> CheckAsync(string currentVersion)
    {
        try
        {
            using var resp = await http.GetAsync(VersionUrl);
            if (!resp.IsSuccessStatusCode) return UpdateCheck.Failed;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            var version = root.TryGetProperty("version", out var v) ? v.GetString() : null;
            var url = root.TryGetProperty("url", out var u) ? u.GetString() : null;
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(url))
                return UpdateCheck.Failed;
            // When the server version is not newer, AvailableVersion is cleared, so a later
            // PromptAndUpdateAsync returns at once even if older notes and URL remain stored.
            if (!IsNewer(version, currentVersion))
            {
                AvailableVersion = null;
                return UpdateCheck.UpToDate;
            }
            AvailableVersion = version;
            // Notes are optional; missing or null notes become empty, which picks the generic
            // prompt text.
            releaseNotes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "";
            downloadUrl = url;
            return UpdateCheck.Available;
        }
        catch
        {
            return UpdateCheck.Failed;
        }
    }

    // 第一個不同的數字較大才算較新；相同則不算。
    public static bool IsNewer(string a, string b)
    {
        var x = Segments(a);
        var y = Segments(b);
        // Walks to the longer length and treats missing segments as 0, so "1.2" vs "1.2.0"
        // compares equal (false) and "1.10" vs "1.9" is newer because 10 > 9.
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var xi = i < x.Length ? x[i] : 0;
            var yi = i < y.Length ? y[i] : 0;
            if (xi != yi) return xi > yi;
        }
        return false;
    }

    private static int[] Segments(string version)
    {
        // Strips a leading v and keeps only the leading digits of each segment: "v2.3-beta" gives
        // [2, 3], and an empty or non-numeric segment gives 0.
        return version.Trim().TrimStart('v', 'V').Split('.')
            .Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0)
            .ToArray();
    }

    public static async Task PromptAndUpdateAsync()
    {
        if (AvailableVersion == null) return;
        var body = string.IsNullOrWhiteSpace(releaseNotes)
            ? "要現在更新嗎？PeltaFen 會自動下載並安裝，完成後自動重新開啟（約半分鐘）。"
            : releaseNotes + "\n\nPeltaFen 會自動下載並安裝，完成後自動重新開啟（約半分鐘）。";
        if (MessageBox.Show(body, $"有新版本 {AvailableVersion}",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
        string installer;
        // Any HTTP status, network or file error from the download lands here.
        try { installer = await DownloadSetupAsync(); }
        catch
        {
            Fail("下載失敗，可能是網路不通。請到官網 " + SiteUrl + " 手動下載安裝。");
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH" });
        }
        catch
        {
            Fail("安裝程式無法啟動。請到官網 " + SiteUrl + " 手動下載安裝。");
            return;
        }
        // The app exits only after the installer process has started; every failure path above
        // returns first.
        Application.Exit();
    }

    /// 抓安裝程式(就是官網下載的那顆)到暫存。
    private static async Task<string> DownloadSetupAsync()
    {
        var path = Path.Combine(Path.GetTempPath(), "PeltaFen-Setup.exe");
        // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
        // installer in memory.
        using var resp = await download.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // Removing an older copy is best effort; if the file is locked, File.Create throws and the
        // caller reports a download failure.
        try { File.Delete(path); } catch { }
        using var file = File.Create(path);
        await resp.Content.CopyToAsync(file);
        return path;
    }

    private static void Fail(string message) =>
        MessageBox.Show(message, "更新沒有完成", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    public static void ShowUpToDate(string currentVersion) =>
        MessageBox.Show($"你已經是最新版本（{currentVersion}）。",
            "PeltaFen", MessageBoxButtons.OK, MessageBoxIcon.Information);

    public static void ShowCheckFailed() =>
        MessageBox.Show("連不上更新伺服器，請稍後再試，或到官網 " + SiteUrl + " 查看最新版本。",
            "PeltaFen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
