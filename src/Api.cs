/*
 * Sends every request to the game server and turns each reply or network error into an ApiResult.
 * Two shared HttpClient instances are used: one for JSON calls and one for large downloads. Req
 * builds each request and Call interprets the reply. A bearer session token is kept in a static
 * field. It is loaded from a per-user DPAPI file when the class first loads. SaveToken replaces or
 * clears it when activation succeeds or the server answers no_session. Logout and RestorePrev move
 * that file aside and back, so a signed-out user can return to the same account. Bug builds its
 * own multipart request that carries an optional log archive.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObtaFen
{
    /// <summary>
    /// Result of one server request. Ok and Code are set for every outcome, while Data stays null
    /// and Status stays zero when the request never reached the server.
    /// </summary>
    class ApiResult
    {
        public bool Ok;
        /// <summary>
        /// Null on success; otherwise the server's code field, or http_ followed by the status
        /// number, or offline.
        /// </summary>
        public string Code;                  // для показа игроку
        public System.Collections.Generic.Dictionary<string, object> Data;
        public int Status;
    }

    /// <summary>
    /// HTTP-клиент + сессионный токен. Токен живёт в памяти, при запуске
    /// подтягивается из зашифрованного файла DPAPI.
    /// </summary>
    static class Api
    {
        /// <summary>
        /// Shared client with a 30-second timeout and gzip/deflate decoding, used for all JSON
        /// calls and for the bug report.
        /// </summary>
        public static readonly HttpClient Http;
        public static readonly HttpClient Dl;    // для больших файлов, без таймаута
        static string _token;

        static Api()
        {
            // Set before either client is created, so connections from this process negotiate TLS
            // 1.2 or 1.3.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            Http = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            }) { Timeout = TimeSpan.FromSeconds(30) };
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("EltaNia/" + Program.Version);
            // параллельные Range-куски: без такого дефолта .NET и WinHTTP режут
            // соединения до 2-х на хост.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 16);
            Dl = new HttpClient(new HttpClientHandler
            {
                // пре-сжатые файлы гонять ещё раз через gzip бессмысленно
                AutomaticDecompression = DecompressionMethods.None
            }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            Dl.DefaultRequestHeaders.UserAgent.ParseAdd("EltaNia/" + Program.Version);
            // Runs last, after both clients exist. A missing or undecryptable file leaves the
            // token null, which means signed out.
            _token = LoadToken();
        }

        public static bool HasToken { get { return !string.IsNullOrEmpty(_token); } }

        /// <summary>
        /// Any failure, including a file sealed for another Windows user, yields null instead of an
        /// exception, so the static constructor that calls this cannot fail here.
        /// </summary>
        static string LoadToken()
        {
            try
            {
                if (!File.Exists(Paths.SessionFile)) return null;
                // Decrypts with no extra entropy, unlike Vault, so this file does not open through
                // Vault.Unprotect.
                byte[] p = ProtectedData.Unprotect(File.ReadAllBytes(Paths.SessionFile), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(p);
            }
            catch { return null; }
        }

        /// <summary>
        /// The only place that changes the token field and its file together. Passing null deletes
        /// the file and ignores errors, while a failed write throws to the caller.
        /// </summary>
        static void SaveToken(string t)
        {
            _token = t;
            if (t == null) { try { File.Delete(Paths.SessionFile); } catch { } return; }
            File.WriteAllBytes(Paths.SessionFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(t), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>Выйти: токен прячется в session.prev — «не ты?» вернёт в тот же аккаунт.</summary>
        public static void Logout()
        {
            // The copy is made before SaveToken(null) deletes the original; in the other order
            // there would be nothing left to restore.
            try { if (File.Exists(Paths.SessionFile)) File.Copy(Paths.SessionFile, Paths.SessionPrevFile, true); } catch { }
            SaveToken(null);
        }

        public static bool HasPrev { get { return File.Exists(Paths.SessionPrevFile); } }

        /// <summary>
        /// Returns true only when the saved token decrypts to a non-empty string and becomes
        /// current. The prev file is then removed, so it can be restored once.
        /// </summary>
        public static bool RestorePrev()
        {
            try
            {
                if (!File.Exists(Paths.SessionPrevFile)) return false;
                byte[] p = ProtectedData.Unprotect(File.ReadAllBytes(Paths.SessionPrevFile), null, DataProtectionScope.CurrentUser);
                string t = Encoding.UTF8.GetString(p);
                if (string.IsNullOrEmpty(t)) return false;
                SaveToken(t);
                try { File.Delete(Paths.SessionPrevFile); } catch { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a request against the fixed server base. The Authorization header is added only
        /// while a token is present, and a non-null body is serialized to JSON.
        /// </summary>
        static HttpRequestMessage Req(HttpMethod m, string path, object body = null)
        {
            var r = new HttpRequestMessage(m, Config.Server + path);
            if (_token != null) r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            if (body != null) r.Content = new StringContent(J.Str(body), Encoding.UTF8, "application/json");
            return r;
        }

        public static async Task<ApiResult> Call(HttpMethod m, string path, object body = null)
        {
            try
            {
                using (var resp = await Http.SendAsync(Req(m, path, body)).ConfigureAwait(false))
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var d = J.Obj(text);
                    // A 2xx reply still counts as failure when its JSON has ok set to false,
                    // because J.Get turns a boolean false into the text False. A reply that is not
                    // JSON parses to an empty dictionary, so then only the status decides.
                    bool ok = resp.IsSuccessStatusCode && J.Get(d, "ok") != "False";
                    var r = new ApiResult { Ok = ok, Data = d, Status = (int)resp.StatusCode };
                    // Example: a 403 reply whose body is {"ok":false} with no code field gives
                    // Code http_403.
                    r.Code = ok ? null : (J.Get(d, "code") ?? ("http_" + (int)resp.StatusCode));
                    // The server rejected the session, so the token and its file are discarded and
                    // HasToken becomes false.
                    if (r.Code == "no_session") SaveToken(null);
                    return r;
                }
            }
            catch (Exception e)
            {
                // Timeouts, DNS and TLS errors all become offline; no exception reaches the
                // caller.
                Log.Write("Сеть " + path + ": " + e.Message);
                return new ApiResult { Ok = false, Code = "offline" };
            }
        }

        public static async Task<ApiResult> Activate(string key, Settings st)
        {
            // The machine fingerprint, computer name and launcher version travel with the key. The
            // returned token is stored only on success, and a successful reply without a token
            // stores null.
            var r = await Call(HttpMethod.Post, "/api/activate", new { key, machine = st.MachineId, machineName = Machine.Name, launcherVersion = Program.Version });
            if (r.Ok) SaveToken(J.Get(r.Data, "token"));
            return r;
        }

        public static Task<ApiResult> Check(string gameVersion)
        { return Call(HttpMethod.Post, "/api/check", new { launcherVersion = Program.Version, gameVersion }); }

        public static Task<ApiResult> Ticket(string gameVersion)
        { return Call(HttpMethod.Post, "/api/ticket", new { gameVersion }); }

        public static Task<ApiResult> Nick(string nick)
        { return Call(HttpMethod.Post, "/api/nick", new { nick }); }

        /// <summary>
        /// The nick is escaped for the query string; a null nick is sent as an empty value.
        /// </summary>
        public static Task<ApiResult> NickCheck(string nick)
        { return Call(HttpMethod.Get, "/api/nick/check?nick=" + Uri.EscapeDataString(nick ?? ""), null); }

        /// <summary>Кто лаунчер: install-id и версия лаунчера.</summary>
        public static Task<ApiResult> Hello(Settings st)
        { return Call(HttpMethod.Post, "/api/hello", new { installId = st.InstallId, launcherVersion = Program.Version }); }

        /// <summary>Только версия лаунчера, без install-id.</summary>
        public static Task<ApiResult> HelloVer()
        { return Call(HttpMethod.Post, "/api/hello", new { want = "ver", launcherVersion = Program.Version }); }

        /// <summary>«Что нового» с сервера; lang — ru/en.</summary>
        public static Task<ApiResult> News(string lang)
        { return Call(HttpMethod.Get, "/api/news?lang=" + lang, null); }

        /// <summary>Счётчик онлайна.</summary>
        public static Task<ApiResult> Online()
        { return Call(HttpMethod.Get, "/api/online", null); }

        /// <summary>
        /// When omitted, data and num are sent as JSON nulls.
        /// </summary>
        public static Task<ApiResult> Event(string kind, object data = null, double? num = null)
        { return Call(HttpMethod.Post, "/api/event", new { kind, data, num }); }

        public static Task<ApiResult> Review(int stars, string text, string version)
        { return Call(HttpMethod.Post, "/api/review", new { stars, text, version }); }

        /// <summary>
        /// Unlike Call, success here depends only on the HTTP status, and Code holds whatever the
        /// body contains, even on success.
        /// </summary>
        public static async Task<ApiResult> Bug(string text, string version, string sysJson, string zipPath)
        {
            try
            {
                var form = new MultipartFormDataContent();
                // A null text or version is sent as an empty string, and a null system description
                // as an empty JSON object.
                form.Add(new StringContent(text ?? "", Encoding.UTF8), "\"text\"");
                form.Add(new StringContent(version ?? "", Encoding.UTF8), "\"version\"");
                form.Add(new StringContent(sysJson ?? "{}", Encoding.UTF8), "\"sys\"");
                // The archive is attached only if the path exists, and it is read whole into
                // memory.
                if (zipPath != null && File.Exists(zipPath))
                {
                    var bytes = new ByteArrayContent(File.ReadAllBytes(zipPath));
                    bytes.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    form.Add(bytes, "\"log\"", "\"logs.zip\"");
                }
                var req = new HttpRequestMessage(HttpMethod.Post, Config.Server + "/api/bug") { Content = form };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                using (var resp = await Http.SendAsync(req).ConfigureAwait(false))
                {
                    string reply = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var d = J.Obj(reply);
                    if (!resp.IsSuccessStatusCode) Log.Write("Отчёт об ошибке: сервер ответил " + (int)resp.StatusCode + " " + J.Get(d, "code"));
                    return new ApiResult { Ok = resp.IsSuccessStatusCode, Data = d, Code = J.Get(d, "code") };
                }
            }
            catch (Exception e)
            {
                Log.Write("Отчёт об ошибке: " + e.Message);
                return new ApiResult { Ok = false, Code = "offline" };
            }
        }
        /// <summary>
        /// Raw current token; null when signed out.
        /// </summary>
        public static string Token { get { return _token; } }
        /// <summary>Вход по готовому токену, минуя Activate.</summary>
        public static void UseToken(string t) { _token = t; }
    }
}
