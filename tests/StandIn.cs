using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// The tests share one device id file, one registry key and one X display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeltaFen.Tests;

/// <summary>
/// The API stand-in (stubs/server), started for the test run at the address PELTAFEN_SERVER names,
/// with a small quota and a short link lifetime so that those rules can be reached.
/// </summary>
internal static class StandIn
{
    public const int Quota = 3, LinkTtl = 3;
    private static Process? server;
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public static string Url => Environment.GetEnvironmentVariable("PELTAFEN_SERVER")!;
    public static readonly HttpClient Http = new();
    public static readonly string PasteFile = Path.Combine(Path.GetTempPath(), "peltafen-paste-" + Guid.NewGuid().ToString("N"));
    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PeltaFen");

    public static void Start()
    {
        if (server is { HasExited: false }) return;
        var dll = Path.Combine(Root, "stubs/server/bin/Debug/net10.0/PeltaFen.StubServer.dll");
        server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --quota {Quota} --link-ttl {LinkTtl}")
            { UseShellExecute = false, RedirectStandardOutput = true });
        server.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
        for (int i = 0; i < 150; i++)
        {
            try { Http.GetAsync(Url + "/account").Result.Dispose(); return; }
            catch { Thread.Sleep(200); }
        }
        throw new InvalidOperationException("the API stand-in did not start");
    }

    public static void Stop()
    {
        try { server?.Kill(); server?.WaitForExit(); } catch { }
    }

    /// <summary>A new device id (Server reads the file on every call): its own quota and link.</summary>
    public static void NewDevice()
    {
        Start();
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(Path.Combine(DataDir, "device-id.txt"), "windows-" + Guid.NewGuid().ToString("N"));
    }

    /// <summary>Links the current device as a phone would: it opens the link address.</summary>
    public static async Task ApproveAsync(string token) =>
        (await Http.GetAsync(Server.AccountLinkUrl + token)).EnsureSuccessStatusCode();

    public static void ClearSettings() => Registry.CurrentUser.DeleteSubKeyTree(@"Software\PeltaFen", false);

    /// <summary>A 16 kHz mono 16-bit WAV of a 440 Hz tone (amplitude 0 is silence).</summary>
    public static byte[] Wav(double seconds, short amplitude)
    {
        int n = (int)(16000 * seconds);
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(n * 2);
        for (int i = 0; i < n; i++) w.Write((short)(amplitude * Math.Sin(2 * Math.PI * 440 * i / 16000)));
        return ms.ToArray();
    }

    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext posts every continuation to a control of the thread that
    /// first made one, and xunit runs the tests on changing threads: each test class points it at its own.
    /// Mono also posts Application.Exit's quit to the first thread's queue, where it would close the next
    /// modal dialog shown there at once, so the queue is emptied first.
    /// </summary>
    public static void PostToThisThread()
    {
        Application.DoEvents();
        var context = SynchronizationContext.Current;
        var control = new Control();
        control.CreateControl();
        SynchronizationContext.SetSynchronizationContext(context);
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, control);
    }

    /// <summary>Points the stand-in microphone at the WAV and empties the stand-in's paste record.</summary>
    public static void Microphone(byte[] wav)
    {
        string mic = Path.GetTempFileName();
        File.WriteAllBytes(mic, wav);
        Environment.SetEnvironmentVariable("WIN32_STUB_MIC", mic);
        Environment.SetEnvironmentVariable("WIN32_STUB_PASTE", PasteFile);
        File.Delete(PasteFile);
    }

    public static string Pasted => File.Exists(PasteFile) ? File.ReadAllText(PasteFile) : "";

    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>Runs the calling thread's message loop until the condition holds or the time (5 s) passes.</summary>
    public static bool PumpUntil(Func<bool> condition, double seconds = 5)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(20); }
        return condition();
    }

    /// <summary>
    /// Runs each step once its condition holds, from a timer, so that the steps also run inside a modal
    /// dialog's message loop, the only loop that hands keys to ProcessCmdKey; after 20 s the dialog closes.
    /// </summary>
    public static System.Windows.Forms.Timer Steps(params (Func<bool> ready, Action act)[] steps)
    {
        int next = 0;
        var end = DateTime.UtcNow.AddSeconds(20);
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (next < steps.Length && steps[next].ready()) steps[next++].act();
            else if (DateTime.UtcNow > end) foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.Close();
        };
        timer.Start();
        return timer;
    }

    /// <summary>Presses keys on the X display, as a user would.</summary>
    public static void Xdo(string keys, string command = "key") => Process.Start("xdotool", command + " " + keys)!.WaitForExit();

    /// <summary>Clicks the middle of the control with the mouse, as a user would.</summary>
    public static void Click(Control control)
    {
        var p = control.PointToScreen(new Point(control.Width / 2, control.Height / 2));
        Xdo($"{p.X} {p.Y} click 1", "mousemove");
    }

    /// <summary>Clicks the button as a user would once it shows (a MessageBox may not have the keyboard focus).</summary>
    public static void ClickWhenShown(string button) => Process.Start("timeout",
        $"10 xdotool search --sync --onlyvisible --name ^{button}$ mousemove --window %1 10 10 click 1");
}
