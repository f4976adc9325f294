/*
 * Runs one dictation round per pair of toggles. The first toggle records 16 kHz mono 16-bit audio
 * into an in-memory WAV. The second stops, tries to compress the audio, and sends it to the server
 * together with the mode and the window captured at start, then pastes the returned text. The UI
 * is driven only through events: StateChanged for status text, and PillText and PillHide for a
 * short-lived message. The mic, writer, buffer and recording flag persist between the two toggles,
 * and CleanupMic resets them after each round or failed start. ForegroundApp supplies the process
 * name and title of the frontmost window, skipping this app itself.
 */
using System.IO;
using System.Text.Json;
using NAudio.Wave;

namespace PeltaFen;

/// <summary>
/// 語音輸入的一輪：錄音 → 結束 → 伺服器轉文字 → 貼回游標。
///
/// 錄音只在本機進行，結束錄音後才送到伺服器。
/// </summary>
internal sealed class VoiceSession
{
    /// <summary>
    /// "correct" means correction only; any other value is treated as a language code to translate
    /// into, and its label is sent along to the server.
    /// </summary>
    public string Mode { get; set; } = "correct";
    /// <summary>
    /// When false in correct mode, the raw transcript is pasted instead of the corrected text,
    /// provided raw is non-empty.
    /// </summary>
    public bool Correction { get; set; } = true;

    private WaveInEvent? mic;
    private WaveFileWriter? writer;
    private MemoryStream? buffer;
    private bool recording;

    public event Action<string>? StateChanged;
    public event Action<string>? PillText;
    public event Action? PillHide;
    public bool IsRecording => recording;

    /// 校正 + 設定裡開啟的翻譯語系。
    public static string[] ActiveModes() =>
        new[] { "correct" }.Concat(AppSettings.TranslateLangList).ToArray();

    /// 選單顯示用的名稱。
    public static string ModeLabel(string mode) =>
        mode == "correct" ? "校正" : VoiceLanguages.NameOf(mode) ?? mode;

    public bool Smart { get; set; }

    /// 開始／結束錄音。
    public async Task ToggleAsync()
    {
        if (recording) await StopAsync();
        else await StartAsync();
    }

    private string frontApp = "";
    private string frontTitle = "";

    private Task StartAsync()
    {
        // 記下聽寫「當下」的游標在哪 — 綁定結果要回貼的對象。
        (frontApp, frontTitle) = ForegroundApp.Capture();
        try
        {
            mic = new WaveInEvent
            {
                WaveFormat = new WaveFormat(rate: 16000, bits: 16, channels: 1)
            };
            buffer = new MemoryStream();
            writer = new WaveFileWriter(buffer, mic.WaveFormat);
            // Each captured chunk is appended to the WAV writer; once CleanupMic nulls the writer,
            // late chunks are skipped, and write errors are swallowed inside the callback.
            mic.DataAvailable += (_, e) =>
            {
                try { writer?.Write(e.Buffer, 0, e.BytesRecorded); }
                catch { }
            };
            mic.StartRecording();
            // The flag is set only after StartRecording succeeds, so a failed start leaves the
            // toggle in the stopped state and the next press tries to start again.
            recording = true;
            StateChanged?.Invoke("PeltaFen：聆聽中…（F8 結束）");
            PillText?.Invoke("聆聽中…");
        }
        catch (Exception e)
        {
            StateChanged?.Invoke("PeltaFen：麥克風無法啟動 " + e.Message);
            PillText?.Invoke("麥克風無法啟動：請確認已接麥克風，且 設定→隱私權→麥克風 已允許桌面應用程式");
            Task.Delay(4000).ContinueWith(_ => PillHide?.Invoke());
            CleanupMic();
        }
        return Task.CompletedTask;
    }

    private async Task StopAsync()
    {
        // The flag is cleared before any await, so a toggle that arrives while the server call is
        // pending starts a new round instead of stopping again.
        recording = false;
        try { mic?.StopRecording(); } catch { }

        var wav = Array.Empty<byte>();
        try
        {
            // Flush writes the pending data and header sizes so the copied bytes form a complete
            // WAV.
            writer?.Flush();
            wav = buffer?.ToArray() ?? Array.Empty<byte>();
        }
        catch { }
        CleanupMic();

        // A header-only buffer means nothing was recorded, so the round ends quietly without a
        // server call.
        if (wav.Length <= 44) // wav 檔頭是 44 位元組
        {
            PillHide?.Invoke();
            StateChanged?.Invoke("PeltaFen 語音輸入（F8 開始）");
            return;
        }

        var working = Mode == "correct" ? "辨識中…" : "辨識＋翻" + ModeLabel(Mode) + "中…";
        StateChanged?.Invoke("PeltaFen：" + working);
        PillText?.Invoke(working);

        // 壓縮失敗就直接送 WAV。
        var compressed = await Task.Run(() => AudioCompressor.TryToAac(wav));
        var (text, raw, message) = await Server.TranscribeAsync(
            compressed ?? wav,
            compressed != null ? "audio.m4a" : "audio.wav",
            compressed != null ? "audio/mp4" : "audio/wav",
            Mode, Mode == "correct" ? "" : ModeLabel(Mode), Smart, frontApp, frontTitle);
        // Raw text is used only when correction is off in correct mode and raw exists; otherwise
        // the server's processed text is used.
        var output = (!Correction && Mode == "correct" && !string.IsNullOrEmpty(raw)) ? raw : text;
        if (!string.IsNullOrEmpty(output))
        {
            TextInjector.Paste(output);
        }
        else
        {
            PillText?.Invoke(string.IsNullOrEmpty(message) ? "沒聽清楚，請再說一次" : message);
        }
        // The message hides immediately after a paste, after 1500 ms for the generic retry hint,
        // and after 4000 ms when the server sent its own message.
        Task.Delay(string.IsNullOrEmpty(output) ? (string.IsNullOrEmpty(message) ? 1500 : 4000) : 0)
            .ContinueWith(_ => PillHide?.Invoke());
        StateChanged?.Invoke("PeltaFen 語音輸入（F8 開始）");
    }

    private void CleanupMic()
    {
        try { writer?.Dispose(); } catch { }
        try { mic?.Dispose(); } catch { }
        try { buffer?.Dispose(); } catch { }
        writer = null;
        mic = null;
        buffer = null;
    }

}

/// <summary>
/// 聽寫「當下」最前面那扇窗 — 綁定結果要貼回這裡,不是聲音送出
/// 那一刻誰在最前面。
/// </summary>
internal static class ForegroundApp
{
    private const int MaxTitle = 200;

    /// 取不到就回空字串同標題(後端收到空就當沒有)。
    public static (string App, string Title) Capture()
    {
        try
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return ("", "");
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == 0) return ("", "");
            // The window belongs to this process, so there is no outside target to record; the
            // name check below also covers another process with the same name.
            if ((int)pid == System.Diagnostics.Process.GetCurrentProcess().Id) return ("", ""); // 是自己

            var name = "";
            try { using var p = System.Diagnostics.Process.GetProcessById((int)pid); name = p.ProcessName; }
            catch { }
            if (string.Equals(name, "PeltaFen", StringComparison.OrdinalIgnoreCase)) return ("", "");

            var title = "";
            var length = GetWindowTextLength(hwnd);
            if (length > 0)
            {
                // The buffer holds the reported length plus the terminating null; the result is
                // then capped at MaxTitle characters.
                var sb = new System.Text.StringBuilder(length + 1);
                if (GetWindowText(hwnd, sb, sb.Capacity) > 0) title = sb.ToString();
            }
            if (title.Length > MaxTitle) title = title.Substring(0, MaxTitle);
            return (name.Trim(), title.Trim());
        }
        catch
        {
            return ("", "");
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowTextLength(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
}
