/*
 * Checks Updater against the StandIn server, which offers v0.9.4: CheckAsync sets or clears
 * AvailableVersion, PromptAndUpdateAsync installs after an OK click, and IsNewer compares
 * versions.
 */
using Xunit;

namespace PeltaFen.Tests;

public class UpdaterTests
{
    public UpdaterTests() => StandIn.PostToThisThread();

    [Fact]
    public async Task CheckFindsTheStandInsVersion()
    {
        StandIn.Start();
        Assert.Equal(UpdateCheck.Available, await Updater.CheckAsync("v0.9.3"));
        Assert.Equal("v0.9.4", Updater.AvailableVersion);
        // A check at the current version also clears the AvailableVersion set by the previous
        // check.
        Assert.Equal(UpdateCheck.UpToDate, await Updater.CheckAsync("v0.9.4"));
        Assert.Null(Updater.AvailableVersion);
    }

    [Fact]
    public void OkDownloadsTheInstallerAndStartsItSilently()
    {
        StandIn.Start();
        string log = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("PELTAFEN_INSTALLER_LOG", log);
        // Running the check on the thread pool keeps the blocking Result from waiting on work that
        // needs this thread.
        Assert.Equal(UpdateCheck.Available, Task.Run(() => Updater.CheckAsync("v0.9.3")).Result);
        // The OK click is arranged before the prompt exists, since PromptAndUpdateAsync shows it
        // itself.
        StandIn.ClickWhenShown("OK");
        var update = Updater.PromptAndUpdateAsync();
        Assert.True(StandIn.PumpUntil(() => update.IsCompleted && File.ReadAllText(log) != "", 15));
        // Carriage returns are removed so only the installer's arguments are compared.
        Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH\n", File.ReadAllText(log).Replace("\r", ""));
    }

    [Fact]
    public void IsNewerComparesNumbersSegmentBySegment()
    {
        // Segments compare as numbers, so 10 beats 9, and a leading v or V is ignored.
        Assert.True(Updater.IsNewer("v0.10.0", "0.9.9"));
        Assert.True(Updater.IsNewer("1.2.1", "V1.2"));
        // A missing segment counts as 0, so 1.2 and 1.2.0 are equal and neither is newer.
        Assert.False(Updater.IsNewer("1.2", "1.2.0"));
        Assert.False(Updater.IsNewer("v1.2.3", "v1.2.3"));
        Assert.True(Updater.IsNewer("1.2.3-beta", "1.2.2"));
        // Text after a hyphen is ignored, so 1.2.3-beta equals 1.2.3.
        Assert.False(Updater.IsNewer("1.2.3-beta", "1.2.3"));
        Assert.False(Updater.IsNewer("0.9.4", "0.9.5"));
    }
}
