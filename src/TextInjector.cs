/*
 * Inserts text into whichever window has keyboard focus by placing it on the Windows clipboard as
 * Unicode text and sending a synthetic Ctrl+V. The clipboard is reached through direct user32 and
 * kernel32 calls. When RestoreClipboard is set, the previous text is saved first and written back
 * shortly after the paste on a background task.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PeltaFen;

/// <summary>
/// 把文字「貼進目前游標所在的輸入框」:寫入剪貼簿 → 模擬 Ctrl+V → 隨後還原原剪貼簿。
/// </summary>
internal static class TextInjector
{
    [DllImport("user32.dll")] private static extern bool OpenClipboard(nint hWndNewOwner);
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern nint SetClipboardData(uint uFormat, nint hMem);
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint uFormat);
    [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint hMem);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint hMem);
    [DllImport("user32.dll")] private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 0x0002;
    private const byte VK_CONTROL = 0x11;
    private const byte VK_V = 0x56;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    /// <summary>
    /// Line endings are first collapsed to LF, then expanded, so existing CRLF pairs are not
    /// doubled. For example, a\r\nb\rc becomes a\nb\nc and then a\r\nb\r\nc.
    /// </summary>
    public static void Paste(string text)
    {
        // 貼進去時一律 CRLF,避免 "\n" 被吃掉
        text = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");

        // Only Unicode text is saved, so a clipboard holding only another format is not restored.
        string? previous = AppSettings.RestoreClipboard ? GetClipboardText() : null;
        if (!SetClipboardUnicode(text)) return;
        SendCtrlV();
        // The 600 ms delay gives the target window time to read the clipboard before it is
        // overwritten. The restore runs on a pool thread, and its result is ignored.
        if (previous != null)   // 還原:貼上動作完成後換回原剪貼簿
            Task.Delay(600).ContinueWith(_ => SetClipboardUnicode(previous));
    }

    private static string? GetClipboardText()
    {
        try
        {
            if (!IsClipboardFormatAvailable(CF_UNICODETEXT)) return null;
            if (!OpenClipboard(0)) return null;
            try
            {
                nint h = GetClipboardData(CF_UNICODETEXT);
                if (h == 0) return null;
                nint p = GlobalLock(h);
                if (p == 0) return null;
                try { return Marshal.PtrToStringUni(p); }
                finally { GlobalUnlock(h); }
            }
            finally { CloseClipboard(); }
        }
        catch { return null; }
    }

    /// <summary>寫入剪貼簿,重試最多 10 次。</summary>
    private static bool SetClipboardUnicode(string text)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            if (OpenClipboard(0))
            {
                try
                {
                    EmptyClipboard();
                    // UTF-16 takes two bytes per char plus a two-byte terminator. For example,
                    // "ab" needs 6 bytes: the chars fill offsets 0 to 3 and the zero goes at
                    // offset 4.
                    int bytes = (text.Length + 1) * 2;
                    nint hMem = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes);
                    if (hMem == 0) return false;
                    nint p = GlobalLock(hMem);
                    if (p == 0) return false;
                    try
                    {
                        Marshal.Copy(text.ToCharArray(), 0, p, text.Length);
                        Marshal.WriteInt16(p, text.Length * 2, 0);
                    }
                    finally { GlobalUnlock(hMem); }
                    // Once SetClipboardData succeeds, the system owns hMem, so it is not freed
                    // here.
                    return SetClipboardData(CF_UNICODETEXT, hMem) != 0;
                }
                finally { CloseClipboard(); }
            }
            // Another process may be holding the clipboard open. Ten tries 30 ms apart wait about
            // 300 ms before giving up.
            Thread.Sleep(30);
        }
        return false;
    }

    private static void SendCtrlV()
    {
        // Ctrl goes down first and up last, so the target sees V pressed while Ctrl is held.
        keybd_event(VK_CONTROL, 0, 0, 0);
        keybd_event(VK_V, 0, 0, 0);
        keybd_event(VK_V, 0, KEYEVENTF_KEYUP, 0);
        keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, 0);
    }
}
