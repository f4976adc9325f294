using System.Net.Http;
using System.Text;
using Xunit;

namespace PeltaFen.Tests;

public class LinkTests
{
    public LinkTests() => StandIn.PostToThisThread();

    private static string CacheFile => Path.Combine(StandIn.DataDir, "vocabulary.txt");

    [Fact]
    public void QrSignInShowsTheCodeAndReachesTheSignedInText()
    {
        StandIn.NewDevice();
        using var form = new LinkForm();
        form.Show();
        var status = StandIn.Field<Label>(form, "status");
        Assert.True(StandIn.PumpUntil(() => StandIn.Field<PictureBox>(form, "qrBox").Image != null));
        Assert.Equal("用手機相機掃描，在手機上完成登入", status.Text);
        Task.Run(() => StandIn.ApproveAsync(StandIn.Field<string>(form, "token"))).Wait();
        Assert.True(StandIn.PumpUntil(() => status.Text == "這台電腦已登入帳號，可以關閉此視窗"));
    }

    [Fact]
    public async Task SignInSyncVocabularyAndSignOut()
    {
        StandIn.NewDevice();
        string token = await Server.RequestLinkTokenAsync();
        Assert.NotEqual("", token);
        Assert.Equal(Server.LinkStatus.Pending, await Server.GetLinkStatusAsync(token));
        await StandIn.ApproveAsync(token);
        Assert.Equal(Server.LinkStatus.Approved, await Server.GetLinkStatusAsync(token));
        Assert.Equal("示範使用者", await Server.FetchAccountLabelAsync());

        Assert.True(await Server.PushVocabularyAsync("PeltaFen\n語音輸入"));
        File.WriteAllText(CacheFile, "舊的");
        await Server.FetchVocabularyAsync();
        Assert.Equal("PeltaFen\n語音輸入", Server.CachedVocabulary);

        Assert.True(await Server.UnlinkAsync());
        Assert.False(File.Exists(CacheFile));
        Assert.Equal("", await Server.FetchAccountLabelAsync());
    }

    [Fact]
    public void SettingsVocabularyStaysLockedUntilTheServerSaysSignedIn()
    {
        StandIn.NewDevice();
        Task.Run(async () => await StandIn.ApproveAsync(await Server.RequestLinkTokenAsync())).Wait();
        using var hotkey = new HotkeyWindow();
        using var form = new SettingsForm(HotkeyConfig.Load(), hotkey, _ => { });
        var box = StandIn.Field<TextBox>(form, "vocabBox");
        // The settings fetch is still running, and the dialog shows 未登入.
        Assert.True(box.ReadOnly);
        Assert.True(StandIn.PumpUntil(() => !box.ReadOnly));
        Task.Run(Server.UnlinkAsync).Wait();
    }

    [Fact]
    public async Task UnlinkedDeviceKeepsItsCacheAndCannotPush()
    {
        StandIn.NewDevice();
        File.WriteAllText(CacheFile, "快取");
        await Server.FetchVocabularyAsync();
        Assert.False(await Server.PushVocabularyAsync("新的"));
        Assert.Equal("快取", Server.CachedVocabulary);
    }

    [Fact]
    public async Task PushKeepsTheOtherSettingsKeys()
    {
        StandIn.NewDevice();
        await StandIn.ApproveAsync(await Server.RequestLinkTokenAsync());
        using var put = Server.NewRequest(HttpMethod.Put, "/v1/settings",
            new { device_id = Server.PublicDeviceId, settings = "{\"theme\":\"dark\",\"vocabulary\":\"a\"}" });
        (await StandIn.Http.SendAsync(put)).EnsureSuccessStatusCode();

        Assert.True(await Server.PushVocabularyAsync("b"));
        var (ok, linked, json) = await Server.FetchSettingsRawAsync();
        Assert.True(ok && linked);
        Assert.Contains("\"theme\":\"dark\"", json);
        Assert.Equal("b", Server.ExtractVocabulary(json));
        await Server.UnlinkAsync();
    }

    [Fact]
    public async Task LinkTokenExpiresWhenNobodySignsIn()
    {
        StandIn.NewDevice();
        string token = await Server.RequestLinkTokenAsync();
        await Task.Delay((StandIn.LinkTtl + 1) * 1000);
        Assert.Equal(Server.LinkStatus.Expired, await Server.GetLinkStatusAsync(token));
    }
}
