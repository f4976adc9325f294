/*
 * Handles all traffic between this Windows client and the cloud service: transcription, text
 * polishing, device linking, account lookup, sign-out and the shared vocabulary. Every request
 * carries the X-App-Key header, and most carry the device ID. The device ID is derived once,
 * stored in the per-user application data folder, and read back from that file on every later use.
 * The vocabulary is cached in a text file beside it. Fetching and pushing refresh that cache,
 * sign-out deletes it, and transcription and polishing send its current content. Each public
 * method catches every exception and returns an empty or fallback value instead of throwing.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace PeltaFen;

/// <summary>
/// OBREVEL Voice Type Windows 端的伺服器呼叫。
/// 密鑰走自訂標頭 X-App-Key、轉錄走自訂 /v1/transcribe 端點。
/// </summary>
internal static class Server
{
    private static readonly string Base = Environment.GetEnvironmentVariable("PELTAFEN_SERVER") ?? "https://api.example";     // API 與網站同域
    private const string AppKey = "YOUR_APP_KEY";
    public static readonly string AccountPageUrl = Base + "/account";         // 帳號相關一律走網址,下個版本不用重發 app
    public static readonly string AccountLinkUrl = Base + "/account?link=";   // + 設備碼 = 已登入自動連結

    /// <summary>此機器的設備碼(windows-... 小寫格式)</summary>
    public static string PublicDeviceId => DeviceId;

    /// <summary>帶上 X-App-Key(非 STT 路徑共用)。</summary>
    public static HttpRequestMessage NewRequest(HttpMethod method, string path, object? body)
    {
        // The path is appended verbatim, so callers must escape query values themselves, as the
        // device and token queries below do with Uri.EscapeDataString.
        var req = new HttpRequestMessage(method, Base + path);
        req.Headers.Add("X-App-Key", AppKey);
        // A null body leaves the request with no content, which the GET calls rely on. Otherwise
        // the anonymous object is serialized with its property names exactly as written, such as
        // device_id.
        if (body != null)
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return req;
    }

    /// <summary>
    /// 一般請求用 20 秒逾時;轉錄另用 90 秒逾時的專屬 HttpClient。
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Both clients are static and shared by every call. When a timeout expires, the request
    /// throws, and each method's catch turns that into its failure value.
    /// </summary>
    private static readonly HttpClient httpStt = new() { Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>
    /// Evaluated on every access. CreateDirectory does nothing when the folder already exists, so
    /// callers never have to create it first.
    /// </summary>
    private static string DataDir
    {
        get
        {
            // 固定路徑(而非 Application.StartupPath):從不同位置執行時,設備碼才不會寫進不同目錄而分裂。
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PeltaFen");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string DeviceId
    {
        get
        {
            // The file is read on every access rather than held in memory. Trim drops surrounding
            // whitespace such as a trailing newline.
            string file = Path.Combine(DataDir, "device-id.txt");
            if (File.Exists(file)) return File.ReadAllText(file).Trim();
            // 優先用機器本身的識別碼(依 MachineGuid 雜湊),拿不到才用隨機 GUID。
            string id = MachineDeviceId() ?? ("windows-" + Guid.NewGuid().ToString("N"));
            // Written before returning, so later accesses in this run or a later run read the same
            // ID, even when the random fallback was used.
            File.WriteAllText(file, id);
            return id;
        }
    }

    /// <summary>
    /// 由機器 GUID 雜湊而成(雜湊為單向,不外洩原值)。
    /// </summary>
    private static string? MachineDeviceId()
    {
        try
        {
            // Registry64 forces the 64-bit view, so a 32-bit process reads the same MachineGuid
            // instead of the WOW64 view.
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            string? guid = key?.GetValue("MachineGuid") as string;
            if (guid == null || string.IsNullOrWhiteSpace(guid)) return null;
            // The GUID is trimmed and lowercased before hashing, so differences in spacing or
            // letter case still give the same ID.
            byte[] hash = System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("peltafen-device:" + guid.Trim().ToLowerInvariant()));
            // Only the first 16 of the 32 hash bytes are used, giving 32 hex characters. The ID is
            // therefore "windows-" plus 32 characters, 40 in all, the same length as the random
            // fallback with its 32-character "N" GUID.
            return "windows-" + BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();   // 32 hex
        }
        catch { return null; }
    }

    private static string VocabularyFile => Path.Combine(DataDir, "vocabulary.txt");

    /// <summary>與手機/Mac 共用的詞庫(快取於本機;與帳號同步時更新)。</summary>
    private static string Vocabulary
    {
        get
        {
            // A missing or unreadable file yields an empty string, which is then sent as an empty
            // vocabulary field.
            try { return File.Exists(VocabularyFile) ? File.ReadAllText(VocabularyFile).Trim() : ""; }
            catch { return ""; }
        }
    }

    /// <summary>本機快取的共用詞庫。</summary>
    public static string CachedVocabulary => Vocabulary;

    /// <summary>從伺服器拉共用詞庫(帳號 vocabulary)並快取。僅已連結帳號時有值。</summary>
    public static async Task FetchVocabularyAsync()
    {
        try
        {
            // Any failure below returns early and leaves the existing cache file untouched.
            using var req = NewRequest(HttpMethod.Get, "/v1/settings?device_id=" + Uri.EscapeDataString(DeviceId), null);
            using var resp = await http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return;
            using var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = json.RootElement;
            // An unlinked device gets no vocabulary, and its cache is kept rather than cleared.
            if (!root.TryGetProperty("linked", out var linked) || linked.ValueKind != JsonValueKind.True) return;
            if (!root.TryGetProperty("settings", out var settings)) return;
            // settings holds a JSON document encoded as a string, so it is parsed a second time.
            // For example, the string {"vocabulary":"foo"} writes foo to the cache.
            string? raw = settings.GetString();
            if (string.IsNullOrWhiteSpace(raw)) return;
            using var obj = JsonDocument.Parse(raw);
            if (!obj.RootElement.TryGetProperty("vocabulary", out var vocab)) return;
            // A null vocabulary value writes an empty file, which clears the cache.
            File.WriteAllText(VocabularyFile, vocab.GetString() ?? "");
        }
        catch { /* 靠快取 */ }
    }

    /// <summary>
    /// 回傳:(文字, 原始輸出, 提示訊息)。失敗時三者皆為空字串。
    /// </summary>
    public static async Task<(string text, string raw, string message)> TranscribeAsync(
        byte[] audioBytes, string fileName, string contentType,
        string mode, string targetLanguage = "", bool smart = false,
        string appName = "", string windowTitle = "")
    {
        try
        {
            // The audio goes under the form field "file", with one text field per option. The
            // optional strings are replaced by empty ones, so those fields are always present.
            using var content = new MultipartFormDataContent();
            var audio = new ByteArrayContent(audioBytes);
            audio.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            content.Add(audio, "file", fileName);
            content.Add(new StringContent(DeviceId), "device_id");
            content.Add(new StringContent(mode), "mode");
            // Sent as the literal text true or false.
            content.Add(new StringContent(smart ? "true" : "false"), "smart");
            // Read from the cache at call time, so it reflects the last successful fetch or push.
            content.Add(new StringContent(Vocabulary), "vocabulary");
            content.Add(new StringContent(targetLanguage ?? ""), "target_language");
            content.Add(new StringContent("windows"), "platform");
            content.Add(new StringContent(appName ?? ""), "app_name");
            content.Add(new StringContent(windowTitle ?? ""), "window_title");

            // Built by hand instead of through NewRequest because the body is multipart, not JSON,
            // but it carries the same X-App-Key header.
            using var req = new HttpRequestMessage(HttpMethod.Post, Base + "/v1/transcribe");
            req.Headers.Add("X-App-Key", AppKey);
            req.Content = content;

            // STT 轉錄用專屬 90 秒逾時
            using var resp = await httpStt.SendAsync(req);
            // A non-success status returns three empty strings, the same result as an exception.
            if (!resp.IsSuccessStatusCode) return ("", "", "");

            using var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = json.RootElement;
            // stt_quota_exceeded:使用量用盡 → 只回傳 message
            if (root.TryGetProperty("stt_quota_exceeded", out var q) && q.ValueKind == JsonValueKind.True)
                return ("", "", root.TryGetProperty("message", out var mq) && mq.ValueKind == JsonValueKind.String ? mq.GetString() ?? "" : "");
            // text and raw default to empty when missing. message is kept only when it is a JSON
            // string, so a null or numeric message becomes empty.
            string text = root.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
            string raw = root.TryGetProperty("raw", out var r) ? r.GetString() ?? "" : "";
            string msg = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() ?? "" : "";
            return (text, raw, msg);
        }
        catch { return ("", "", ""); }
    }

    // ---- 設備連結(掃碼模式,與手機相同的共用帳號)----
    public enum LinkStatus { Pending, Approved, Expired, Error }

    /// <summary>申請一組登入碼(交給 QR code)。失敗回傳空字串。</summary>
    public static async Task<string> RequestLinkTokenAsync()
    {
        try
        {
            // The status code is not checked here. Any JSON reply with a token string yields that
            // token, and a reply without one yields an empty string.
            using var req = NewRequest(HttpMethod.Post, "/v1/link/request", new { device_id = DeviceId, platform = "windows" });
            using var resp = await http.SendAsync(req);
            using var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            return json.RootElement.TryGetProperty("token", out var t) ? t.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Approval is accepted in either form: a status of "approved", or an approved flag set to
    /// true. "expired" is checked only after that. Any other JSON reply, including one with no
    /// status, counts as Pending, so only an exception such as a timeout or a non-JSON body gives
    /// Error.
    /// </summary>
    public static async Task<LinkStatus> GetLinkStatusAsync(string token)
    {
        try
        {
            using var req = NewRequest(HttpMethod.Get, "/v1/link/status?token=" + Uri.EscapeDataString(token), null);
            using var resp = await http.SendAsync(req);
            using var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = json.RootElement;
            if ((root.TryGetProperty("status", out var s) && s.GetString() == "approved")
                || (root.TryGetProperty("approved", out var a) && a.ValueKind == JsonValueKind.True))
                return LinkStatus.Approved;
            if (root.TryGetProperty("status", out var st) && st.GetString() == "expired")
                return LinkStatus.Expired;
            return LinkStatus.Pending;
        }
        catch { return LinkStatus.Error; }
    }

    /// <summary>帳號顯示名(優先顯示名稱,其次 email;拿不到時為空字串)。</summary>
    public static async Task<string> FetchAccountLabelAsync()
    {
        try
        {
            using var req = NewRequest(HttpMethod.Get, "/v1/account?device_id=" + Uri.EscapeDataString(DeviceId), null);
            using var resp = await http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return "";
            using var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // An empty display_name falls through to email, so the label is empty only when both
            // are missing or empty.
            string name = json.RootElement.TryGetProperty("display_name", out var n) ? n.GetString() ?? "" : "";
            if (name.Length > 0) return name;
            return json.RootElement.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// 登出(解除帳號連結)。伺服器確認成功才回 true,並清掉本機詞庫快取。
    /// </summary>
    public static async Task<bool> UnlinkAsync()
    {
        try
        {
            using var req = NewRequest(HttpMethod.Post, "/v1/unlink", new { device_id = DeviceId, link = "" });
            using var resp = await http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return false;
            using var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // A success status and ok set to true are both required. Any other reply returns false
            // and keeps the vocabulary cache.
            if (!(json.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)) return false;
            // 快取刪在伺服器確認之後:斷線時不能做到「假裝已登出」。
            try { File.Delete(VocabularyFile); } catch { }
            return true;
        }
        catch { return false; }
    }

    /// <summary>取伺服器上的 settings JSON(與 linked)。失敗時 (false, false, "")。</summary>
    public static async Task<(bool ok, bool linked, string json)> FetchSettingsRawAsync()
    {
        try
        {
            using var req = NewRequest(HttpMethod.Get, "/v1/settings?device_id=" + Uri.EscapeDataString(DeviceId), null);
            using var resp = await http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return (false, false, "");
            using var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // ok is true for any parsed success reply, even an unlinked one, so callers must check
            // linked separately. If settings is absent or not a string, json is empty.
            bool linked = json.RootElement.TryGetProperty("linked", out var l) && l.ValueKind == JsonValueKind.True;
            string raw = json.RootElement.TryGetProperty("settings", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString() ?? "" : "";
            return (true, linked, raw);
        }
        catch { return (false, false, ""); }
    }

    /// <summary>從伺服器回的 settings JSON 字串裡取出 vocabulary 欄位。</summary>
    public static string ExtractVocabulary(string settingsJson)
    {
        try
        {
            // Blank input, invalid JSON and a missing field all give an empty string, so callers
            // see a single "no vocabulary" result.
            if (string.IsNullOrWhiteSpace(settingsJson)) return "";
            using var obj = JsonDocument.Parse(settingsJson);
            return obj.RootElement.TryGetProperty("vocabulary", out var v) ? v.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// 更新帳號的共用詞庫:讀目前 settings 整份 → 覆寫 vocabulary → PUT 回 → 同步本機快取。
    /// 成功回 true。未連結帳號時伺服器不會落地,回 false。
    /// </summary>
    public static async Task<bool> PushVocabularyAsync(string vocab)
    {
        try
        {
            // The full settings are read first, so the PUT replaces only vocabulary and sends
            // every other key back unchanged.
            var (ok, linked, raw) = await FetchSettingsRawAsync();
            if (!ok || !linked) return false;   // 未連結:無處落地

            System.Text.Json.Nodes.JsonObject obj;
            // Blank settings start from an empty object. JSON that parses to null, JSON that is
            // not an object (such as an array), and invalid JSON all fall back to a new empty
            // object.
            try { obj = (System.Text.Json.Nodes.JsonObject)(System.Text.Json.Nodes.JsonNode.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw)
                            ?? new System.Text.Json.Nodes.JsonObject()); }
            catch { obj = new System.Text.Json.Nodes.JsonObject(); }
            // For example, settings {"a":1} with vocab x are sent as {"a":1,"vocabulary":"x"}.
            obj["vocabulary"] = vocab;

            // settings goes out as a JSON string, matching how it is received. clientModified is
            // the current UTC time to the second, in ISO 8601 form with a Z suffix.
            using var req = NewRequest(HttpMethod.Put, "/v1/settings", new
            {
                device_id = DeviceId,
                settings = obj.ToJsonString(),
                clientModified = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            });
            using var resp = await http.SendAsync(req);
            // The local cache is updated only after the server accepts the PUT, so a failed push
            // leaves the old vocabulary cached.
            if (!resp.IsSuccessStatusCode) return false;

            try { File.WriteAllText(VocabularyFile, vocab); } catch { /* 快取寫入失敗不影響伺服端已落地 */ }
            return true;
        }
        catch { return false; }
    }

    /// <summary>語意潤飾。失敗時原文照回。</summary>
    public static async Task<string> CorrectAsync(string text, string mode = "correct")
    {
        try
        {
            // The text is sent along with the device ID, the chosen mode and the cached
            // vocabulary.
            var body = JsonSerializer.Serialize(new { device_id = DeviceId, text, mode, vocabulary = Vocabulary });
            using var req = new HttpRequestMessage(HttpMethod.Post, Base + "/v1/correct");
            req.Headers.Add("X-App-Key", AppKey);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return text;
            using var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            string? corrected = json.RootElement.TryGetProperty("text", out var ct) ? ct.GetString() : null;
            // A missing, null or blank text in the reply returns the input unchanged, as do HTTP
            // failures and exceptions, so callers always get usable text back.
            return string.IsNullOrWhiteSpace(corrected) ? text : corrected;
        }
        catch { return text; }
    }
}
