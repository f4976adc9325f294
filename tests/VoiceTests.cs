/*
 * Tests VoiceSession, Server, TextInjector and AppSettings against StandIn's fake device,
 * microphone, paste log and server. DictateAsync is the shared path: load a WAV into the fake
 * microphone, toggle to start, wait 1.5 s, toggle to stop, and read what was pasted. Status shown
 * to the user is observed by adding handlers to PillText. Tests that stop the server, write the
 * vocabulary file or change settings put them back at the end.
 */
using System.Reflection;
using Xunit;

namespace PeltaFen.Tests;

public class VoiceTests
{
    public VoiceTests() => StandIn.PostToThisThread();

    private static readonly byte[] Speech = StandIn.Wav(3, 8000);

    /// <summary>Records about 1.5 s from a stand-in microphone playing the WAV and returns what was pasted.</summary>
    private static async Task<string> DictateAsync(VoiceSession voice, byte[] wav)
    {
        StandIn.Microphone(wav);
        await voice.ToggleAsync();
        Assert.True(voice.IsRecording);
        await Task.Delay(1500);
        await voice.ToggleAsync();
        return StandIn.Pasted;
    }

    [Fact]
    public async Task DictationRecordsTranscribesAndPastes()
    {
        StandIn.NewDevice();
        var voice = new VoiceSession();
        var pill = new List<string>();
        voice.PillText += pill.Add;
        string pasted = await DictateAsync(voice, Speech);
        // The pill gets exactly these two texts, in this order, across one start and stop.
        Assert.Equal(new[] { "聆聽中…", "辨識中…" }, pill);
        Assert.StartsWith("這段 1.", pasted);
        Assert.Contains("〔校正｜智慧 關", pasted);
    }

    [Fact]
    public async Task CorrectionOffPastesRawExceptWhenTranslating()
    {
        StandIn.NewDevice();
        var voice = new VoiceSession { Correction = false };
        // With correction off the raw transcript, filler included, is pasted; translation mode
        // still returns processed text.
        Assert.StartsWith("嗯 這段 1.", await DictateAsync(voice, Speech));
        voice.Mode = "ja";
        Assert.Contains("〔翻譯成日文（ja）", await DictateAsync(voice, Speech));
    }

    [Fact]
    public async Task SilenceAndAMissingMicrophoneShowTheirMessages()
    {
        StandIn.NewDevice();
        var voice = new VoiceSession();
        var pill = new List<string>();
        voice.PillText += pill.Add;
        // A silent recording pastes nothing and shows the retry message instead.
        Assert.Equal("", await DictateAsync(voice, StandIn.Wav(3, 0)));
        Assert.Equal("沒聽清楚，請再說一次", pill.Last());

        // With WIN32_STUB_MIC unset the microphone fails to open, so ToggleAsync leaves recording
        // off and reports through the pill.
        Environment.SetEnvironmentVariable("WIN32_STUB_MIC", null);
        await voice.ToggleAsync();
        Assert.False(voice.IsRecording);
        Assert.StartsWith("麥克風無法啟動", pill.Last());
    }

    [Fact]
    public async Task TranscribeSendsEveryFieldAndStopsAtTheQuota()
    {
        StandIn.NewDevice();
        // The vocabulary file is read from the data folder and sent along with the audio, which
        // the returned tag shows.
        File.WriteAllText(Path.Combine(StandIn.DataDir, "vocabulary.txt"), "PeltaFen、語音");
        var wav = StandIn.Wav(1, 8000);
        var (text, raw, message) = await Server.TranscribeAsync(wav, "audio.wav", "audio/wav", "ja", "日文", true, "notepad", "無標題");
        Assert.EndsWith("〔翻譯成日文（ja）｜智慧 開｜詞庫 PeltaFen｜程式 notepad〕", text);
        Assert.StartsWith("嗯 這段 1.0 秒", raw);
        Assert.Equal("", message);
        // The loop starts at 1 because the call above already counted: with a quota of 5, that
        // call plus 4 here use it up and the next is refused.
        for (int i = 1; i < StandIn.Quota; i++) await Server.TranscribeAsync(wav, "audio.wav", "audio/wav", "correct");

        var over = await Server.TranscribeAsync(wav, "audio.wav", "audio/wav", "correct");
        Assert.Equal(("", ""), (over.text, over.raw));
        Assert.Contains("額度", over.message);
        // Dictation shows the server's message instead of pasting.
        var voice = new VoiceSession();
        var pill = new List<string>();
        voice.PillText += pill.Add;
        Assert.Equal("", await DictateAsync(voice, Speech));
        Assert.Equal(over.message, pill.Last());
        File.Delete(Path.Combine(StandIn.DataDir, "vocabulary.txt"));
    }

    [Fact]
    public async Task EveryCallFailsQuietlyWhileTheServerIsDown()
    {
        StandIn.NewDevice();
        File.WriteAllText(Path.Combine(StandIn.DataDir, "vocabulary.txt"), "詞");
        // The finally block restarts the server so later tests find it running.
        StandIn.Stop();
        try
        {
            Assert.Equal(("", "", ""), await Server.TranscribeAsync(Speech, "audio.wav", "audio/wav", "correct"));
            Assert.Equal("", await Server.RequestLinkTokenAsync());
            Assert.Equal(Server.LinkStatus.Error, await Server.GetLinkStatusAsync("token"));
            Assert.False(await Server.UnlinkAsync());
            // The cached vocabulary still comes from the local file while the server is down.
            Assert.Equal("詞", Server.CachedVocabulary);
            Assert.Equal(UpdateCheck.Failed, await Updater.CheckAsync("v0.9.3"));
        }
        finally
        {
            StandIn.Start();
            File.Delete(Path.Combine(StandIn.DataDir, "vocabulary.txt"));
        }
    }

    [Fact]
    public void PasteUsesCrLfAndCanPutTheOldClipboardBack()
    {
        // The paste stub appends each pasted text plus a newline to this file.
        Environment.SetEnvironmentVariable("WIN32_STUB_PASTE", StandIn.PasteFile);
        File.Delete(StandIn.PasteFile);
        AppSettings.RestoreClipboard = false;
        TextInjector.Paste("舊的");
        // Every line ending becomes CRLF: "a\r\nb\rc\nd" is pasted as "a\r\nb\r\nc\r\nd".
        TextInjector.Paste("a\r\nb\rc\nd");
        Assert.Equal("舊的\na\r\nb\r\nc\r\nd\n", File.ReadAllText(StandIn.PasteFile));
        Assert.Equal("a\r\nb\r\nc\r\nd", ClipboardText());

        AppSettings.RestoreClipboard = true;
        TextInjector.Paste("新的");
        Assert.EndsWith("新的\n", File.ReadAllText(StandIn.PasteFile));
        // The old clipboard is put back after a delay, so the test waits before checking for the
        // previous text.
        Thread.Sleep(1000);
        Assert.Equal("a\r\nb\r\nc\r\nd", ClipboardText());
        StandIn.ClearSettings();
    }

    /// <summary>
    /// Reaches the private GetClipboardText by reflection; renaming it makes this throw.
    /// </summary>
    private static string? ClipboardText() => (string?)typeof(TextInjector)
        .GetMethod("GetClipboardText", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);

    [Fact]
    public void TranslationLanguagesMakeTheModes()
    {
        // Entries are trimmed and repeated or unknown codes dropped, so "ja, en,ja,xx" gives ja,
        // en.
        AppSettings.TranslateLangs = "ja, en,ja,xx";
        Assert.Equal(new[] { "ja", "en" }, AppSettings.TranslateLangList);
        Assert.Equal(new[] { "correct", "ja", "en" }, VoiceSession.ActiveModes());
        AppSettings.TranslateLangs = "xx, ,EN";
        // Case is ignored, and when EN is the only valid entry the list becomes en followed by ja
        // and ko.
        Assert.Equal(new[] { "en", "ja", "ko" }, AppSettings.TranslateLangList);
        // An unknown code is returned unchanged as its own label.
        Assert.Equal(("校正", "日文", "xx"), (VoiceSession.ModeLabel("correct"), VoiceSession.ModeLabel("ja"), VoiceSession.ModeLabel("xx")));
        StandIn.ClearSettings();
    }
}
