using QRCoder;

namespace PeltaFen;

/// <summary>
/// 掃碼登入：顯示登入連結的 QR code，用手機掃描並登入後，這台電腦就連上同一個帳號。
/// </summary>
internal sealed class LinkForm : Form
{
    private readonly PictureBox qrBox = new() { SizeMode = PictureBoxSizeMode.Zoom };
    private readonly Label status = new() { TextAlign = ContentAlignment.MiddleCenter, AutoSize = false };
    /// <summary>Polled every 2 seconds, as SettingsForm polls a browser sign-in.</summary>
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 2000 };
    private string token = "";

    public LinkForm()
    {
        Text = "用手機掃碼登入";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = SystemColors.Window;
        Font = new Font("Microsoft JhengHei UI", 9.75f);
        try { Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "app.ico")); } catch { }
        ClientSize = new Size(320, 370);
        qrBox.SetBounds(40, 20, 240, 240);
        status.SetBounds(20, 276, 280, 70);
        status.Text = "準備中…";
        Controls.Add(qrBox);
        Controls.Add(status);

        poll.Tick += async (_, _) => await PollAsync();
        // Stopping the timer on close keeps Tick from polling for a form that is gone.
        FormClosed += (_, _) => poll.Stop();
        Load += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        token = await Server.RequestLinkTokenAsync();
        if (IsDisposed) return;
        if (token.Length == 0)
        {
            status.Text = "連不上伺服器，請稍後再試";
            return;
        }
        using var data = new QRCodeGenerator().CreateQrCode(
            Server.AccountLinkUrl + Uri.EscapeDataString(token), QRCodeGenerator.ECCLevel.M);
        qrBox.Image = Image.FromStream(new MemoryStream(new PngByteQRCode(data).GetGraphic(8)));
        status.Text = "用手機相機掃描，在手機上完成登入";
        poll.Start();
    }

    private async Task PollAsync()
    {
        var s = await Server.GetLinkStatusAsync(token);
        if (IsDisposed) return;
        if (s == Server.LinkStatus.Approved)
        {
            poll.Stop();
            await Server.FetchVocabularyAsync();   // 登入後拿這個帳號的專有名詞
            if (!IsDisposed) status.Text = "這台電腦已登入帳號，可以關閉此視窗";
        }
        else if (s == Server.LinkStatus.Expired)
        {
            poll.Stop();
            status.Text = "登入碼已過期，請關閉後再試一次";
        }
        // Pending 或暫時連不上 → 繼續等
    }
}
