// Stand-in for the PeltaFen cloud service, for local testing only. It serves what the client
// calls: transcription (a measurement of the WAV instead of speech recognition), device linking,
// the account site with a sign-in stand-in, shared settings, the version check and the installer
// download. All state is in memory. Bind it to loopback, e.g. --urls http://127.0.0.1:5080.
// Options: --quota N, --link-ttl SECONDS, --latest VERSION, --notes TEXT, --installer PATH.
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var cfg = builder.Configuration;
int quota = int.TryParse(cfg["quota"], out var q) ? q : 100;
int linkTtl = int.TryParse(cfg["link-ttl"], out var t) ? t : 600;
string latest = cfg["latest"] ?? "v0.9.4", notes = cfg["notes"] ?? "";
string? installer = cfg["installer"] ?? new[] { "Debug", "Release" }
    .Select(c => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../installer/bin", c, "net48/PeltaFen-Setup.exe")))
    .FirstOrDefault(File.Exists);
const string Name = "示範使用者", Email = "demo@peltafen.example";

// State: transcriptions per device, link tokens, linked devices and the one stand-in account's settings.
var used = new Dictionary<string, int>();
var links = new Dictionary<string, (string Device, DateTime Created, bool Approved)>();
var linked = new HashSet<string>();
string settings = "{}";
var gate = new object();

var app = builder.Build();

// One line per request, then the key check: every /v1/ call except the version check (which the
// updater makes without a key) needs X-App-Key.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    if (path.StartsWith("/v1/") && path != "/v1/version" && string.IsNullOrEmpty(ctx.Request.Headers["X-App-Key"]))
        ctx.Response.StatusCode = 401;
    else await next();
    Console.WriteLine($"{ctx.Request.Method} {path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
});

app.MapPost("/v1/transcribe", async (HttpRequest req) =>
{
    if (!req.HasFormContentType) return Results.BadRequest();
    var form = await req.ReadFormAsync();
    string F(string k) => form[k].ToString();
    string device = F("device_id");
    lock (gate)
        if (used.GetValueOrDefault(device) >= quota)
            return Results.Json(new { stt_quota_exceeded = true, message = "本月的語音額度已用完，請下個月再試，或到帳號中心查看方案。" });

    var file = form.Files["file"];
    byte[] audio = [];
    if (file != null) { using var ms = new MemoryStream(); await file.CopyToAsync(ms); audio = ms.ToArray(); }
    var m = Measure(audio);
    // Unreadable (not 16-bit PCM WAV) or silent audio: nothing heard, and no quota used.
    if (m is not var (secs, rms, peak) || rms < 100) return Results.Json(new { text = "", raw = "", message = "" });
    lock (gate) used[device] = used.GetValueOrDefault(device) + 1;

    double Db(double v) => Math.Round(20 * Math.Log10(Math.Max(v, 1) / 32768));
    string len = secs.ToString("0.0"), loud = $"{Db(rms)} dB", top = $"{Db(peak)} dB";
    string raw = $"嗯 這段 {len} 秒的語音 平均音量 {loud} 最大 {top}";
    string mode = F("mode"), lang = F("target_language");
    string how = mode == "correct" || mode == "" ? "校正" : $"翻譯成{(lang == "" ? mode : lang)}（{mode}）";
    string term = F("vocabulary").Split('\n', ',', '，', '、').Select(s => s.Trim()).FirstOrDefault(s => s != "") ?? "無";
    string appName = F("app_name") == "" ? "無" : F("app_name");
    string text = $"這段 {len} 秒的語音，平均音量 {loud}，最大 {top}。〔{how}｜智慧 {(F("smart") == "true" ? "開" : "關")}｜詞庫 {term}｜程式 {appName}〕";
    return Results.Json(new { text, raw, message = "" });
});

app.MapPost("/v1/link/request", async (HttpRequest req) =>
{
    var body = await Body(req);
    string token = Guid.NewGuid().ToString("N")[..12];
    lock (gate) links[token] = (Str(body, "device_id"), DateTime.UtcNow, false);
    return Results.Json(new { token });
});

app.MapGet("/v1/link/status", (string? token) =>
{
    lock (gate) return Results.Json(new { status = Status(token ?? "") });
});

// The account centre, and with ?link=TOKEN the sign-in stand-in: the visitor counts as signed
// in, the token is approved and its device linked to the stand-in account.
app.MapGet("/account", (string? link) =>
{
    string note = "";
    if (link != null)
        lock (gate)
        {
            var st = Status(link);
            if (st == "pending") { var l = links[link]; links[link] = l with { Approved = true }; linked.Add(l.Device); }
            note = st == "expired" ? "<p>這個登入連結已過期或無效，請回到 PeltaFen 再試一次。</p>"
                                   : "<p>登入完成，這台電腦已連結到你的帳號，可以回到 PeltaFen 了。</p>";
        }
    string devices;
    lock (gate) devices = string.Concat(linked.Select(d => $"<li>{WebUtility.HtmlEncode(d)}</li>"));
    string html = $"""
        <!doctype html><html lang="zh-Hant"><meta charset="utf-8"><title>PeltaFen 帳號中心</title>
        <h1>PeltaFen 帳號中心</h1>{note}
        <p>帳號：{Name}（{Email}）</p><p>已連結的裝置：</p><ul>{(devices == "" ? "<li>（沒有）</li>" : devices)}</ul>
        </html>
        """;
    return Results.Content(html, "text/html; charset=utf-8");
});

app.MapGet("/v1/account", (string? device_id) =>
{
    lock (gate) return linked.Contains(device_id ?? "") ? Results.Json(new { display_name = Name, email = Email }) : Results.NotFound();
});

app.MapPost("/v1/unlink", async (HttpRequest req) =>
{
    var body = await Body(req);
    lock (gate) linked.Remove(Str(body, "device_id"));
    return Results.Json(new { ok = true });
});

app.MapGet("/v1/settings", (string? device_id) =>
{
    lock (gate)
    {
        bool on = linked.Contains(device_id ?? "");
        return Results.Json(new { linked = on, settings = on ? settings : "" });
    }
});

app.MapPut("/v1/settings", async (HttpRequest req) =>
{
    var body = await Body(req);
    lock (gate)
    {
        if (!linked.Contains(Str(body, "device_id"))) return Results.StatusCode(403);
        // The client sends settings as JSON text; an object is stored as its JSON text.
        var s = body["settings"];
        settings = s is JsonValue v && v.TryGetValue(out string? str) ? str : s?.ToJsonString() ?? "{}";
        return Results.Json(new { ok = true });
    }
});

app.MapGet("/v1/version", (HttpRequest req) =>
    Results.Json(new { version = latest, url = $"{req.Scheme}://{req.Host}/download/PeltaFen-Setup.exe", notes }));

app.MapGet("/download/PeltaFen-Setup.exe", () =>
    installer != null && File.Exists(installer)
        ? Results.File(Path.GetFullPath(installer), "application/octet-stream", "PeltaFen-Setup.exe")
        : Results.NotFound());

Console.WriteLine($"quota {quota}, link ttl {linkTtl} s, latest {latest}, installer {installer ?? "(none)"}");
app.Run();

// A token's state; unknown tokens count as expired, approved ones stay approved.
string Status(string token) =>
    !links.TryGetValue(token, out var l) ? "expired"
    : l.Approved ? "approved"
    : (DateTime.UtcNow - l.Created).TotalSeconds > linkTtl ? "expired" : "pending";

static async Task<JsonObject> Body(HttpRequest req)
{
    try { return await req.ReadFromJsonAsync<JsonObject>() ?? []; } catch { return []; }
}

static string Str(JsonObject o, string key) =>
    o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

// Length in seconds, RMS and peak of a 16-bit PCM WAV; null when it is not one.
static (double Secs, double Rms, int Peak)? Measure(byte[] b)
{
    string Id(int at) => Encoding.ASCII.GetString(b, at, 4);
    if (b.Length < 12 || Id(0) != "RIFF" || Id(8) != "WAVE") return null;
    int pos = 12, tag = 0, channels = 0, rate = 0, bits = 0;
    while (pos + 8 <= b.Length)
    {
        string id = Id(pos);
        int size = BitConverter.ToInt32(b, pos + 4);
        pos += 8;
        if (size < 0) return null;
        if (id == "fmt " && size >= 16 && pos + 16 <= b.Length)
        {
            tag = BitConverter.ToUInt16(b, pos); channels = BitConverter.ToUInt16(b, pos + 2);
            rate = BitConverter.ToInt32(b, pos + 4); bits = BitConverter.ToUInt16(b, pos + 14);
        }
        else if (id == "data")
        {
            if ((tag != 1 && tag != 0xFFFE) || bits != 16 || channels < 1 || rate < 1) return null;
            // A writer that never went back to fill in the size leaves 0 or too much: read to the end.
            int n = (size == 0 || size > b.Length - pos ? b.Length - pos : size) / 2;
            if (n == 0) return (0, 0, 0);
            double sum = 0; int peak = 0;
            for (int i = 0; i < n; i++)
            {
                int s = BitConverter.ToInt16(b, pos + 2 * i);
                sum += (double)s * s; peak = Math.Max(peak, Math.Abs(s));
            }
            return ((double)n / channels / rate, Math.Sqrt(sum / n), peak);
        }
        pos += size + (size & 1);
    }
    return null;
}
