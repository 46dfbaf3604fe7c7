/*
 * Holds the one shared HTTP client together with the remembered credentials, the session snapshot
 * and the working stage. Every request helper first awaits EnsureLoginAsync, which signs in
 * lazily; a successful sign-in stores the bearer token in the default headers, so later requests
 * carry it. The helpers catch all exceptions: reads return null or an empty list, and sends return
 * a synthetic 503 response. Logout clears the credentials, session, token and stage together.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace MidaLix.Services;

/// <summary>
/// The school API client: one instance, one signed-in session. Every call is an HTTP request to
/// the server named by MIDALIX_API (default http://localhost:5080). No call throws on a network or
/// HTTP failure: lists come back empty, objects null, responses non-success.
/// </summary>
public partial class ApiClient
{
    /// <summary>
    /// The constructor is private, so this is the only instance.
    /// </summary>
    public static ApiClient Instance { get; } = new();

    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive reads; every partial file parses
    /// and writes with these.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One client for all calls, with a 30-second timeout; a timeout throws and is caught by the
    /// helpers.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Kept after a successful sign-in so LoginFromSettingsAsync can sign in again with them.
    /// </summary>
    private string? _user, _pass;
    /// <summary>
    /// The sign-in in progress, shared by callers that arrive while it runs.
    /// </summary>
    private Task<bool>? _loginTask;
    /// <summary>
    /// Null means signed out; the session getters below fall back to empty values.
    /// </summary>
    private SessionDto? _session;

    private ApiClient()
    {
        // An unset or blank variable falls back to the built-in default address.
        var baseUrl = Environment.GetEnvironmentVariable("MIDALIX_API");
        // A value that is not an absolute URI makes the Uri constructor throw when Instance is
        // first created.
        _http = new HttpClient { BaseAddress = new Uri(string.IsNullOrWhiteSpace(baseUrl) ? "http://localhost:5080" : baseUrl), Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Never null, since the constructor always sets it.
    /// </summary>
    public Uri BaseAddress => _http.BaseAddress!;

    // ---- session -------------------------------------------------------------------------------

    public string CurrentUserName => _session?.UserName ?? "";
    /// <summary>
    /// Empty while signed out.
    /// </summary>
    public string CurrentRole => _session?.Role ?? "";
    /// <summary>
    /// Empty while signed out.
    /// </summary>
    public string SchoolName => _session?.SchoolName ?? "";
    /// <summary>
    /// The balance from the last session read, 0 while signed out.
    /// </summary>
    public int SmsBalance => _session?.SmsBalance ?? 0;
    /// <summary>
    /// Null while signed out or when the server gives none.
    /// </summary>
    public string? CurrentSubscriptionType => _session?.SubscriptionType;
    /// <summary>
    /// Null when there is no session or no end date.
    /// </summary>
    public DateTime? SubscriptionEnd => _session?.SubscriptionEnd;
    /// <summary>
    /// Whole UTC days: an end three days after today gives 3, an end yesterday gives -1, and no end
    /// date gives 0.
    /// </summary>
    public int SubscriptionDaysLeft => SubscriptionEnd is DateTime e ? (e.Date - DateTime.UtcNow.Date).Days : 0;
    /// <summary>
    /// The stage the session is limited to, if any.
    /// </summary>
    public int? ScopeStageId => _session?.ScopeStageId;
    /// <summary>
    /// Null until SetLiveSmsBalance is called, and null again after Logout.
    /// </summary>
    public int? LiveSmsBalance { get; private set; }
    /// <summary>
    /// Set at sign-in from the session's scope; SetCurrentStage changes it later.
    /// </summary>
    public int? CurrentStageId { get; private set; }
    /// <summary>
    /// Raised only by SetCurrentStage when the value changes; LoginAsync and Logout set the stage
    /// without raising it.
    /// </summary>
    public event Action? StageChanged;

    /// <summary>
    /// Expired when the end date is before today in UTC, or for the "sms" type when a known live
    /// balance is 0 or less; an unknown (null) balance never counts as expired.
    /// </summary>
    public bool IsSubscriptionExpired =>
        (SubscriptionEnd is DateTime e && e.Date < DateTime.UtcNow.Date)
        || (CurrentSubscriptionType == "sms" && LiveSmsBalance is int b && b <= 0);

    /// <summary>
    /// The "owner" role passes every check; with no session every check fails.
    /// </summary>
    public bool Can(string perm) => _session != null && (_session.Role == "owner" || _session.Permissions.Contains(perm));

    /// <summary>
    /// Only stored here; IsSubscriptionExpired reads it.
    /// </summary>
    public void SetLiveSmsBalance(int balance) => LiveSmsBalance = balance;

    public void SetCurrentStage(int? stageId)
    {
        // Setting the same value returns early, so listeners are not told twice.
        if (CurrentStageId == stageId) return;
        CurrentStageId = stageId;
        StageChanged?.Invoke();
    }

    /// <summary>Signs in; on success the session snapshot that MainWindow reads is filled.</summary>
    public async Task<bool> LoginAsync(string username, string password)
    {
        try
        {
            // Posts straight through _http, not the helpers, so signing in does not wait on
            // EnsureLoginAsync.
            var res = await _http.PostAsJsonAsync("api/auth/login", new { username, password }, Json);
            if (!res.IsSuccessStatusCode) return false;
            var s = await res.Content.ReadFromJsonAsync<SessionDto>(Json);
            // An answer without a token counts as a failed sign-in.
            if (s == null || string.IsNullOrEmpty(s.Token)) return false;
            // Credentials are stored only after a sign-in succeeds.
            _user = username; _pass = password;
            ApplySession(s);
            // Assigned directly, so StageChanged is not raised here.
            CurrentStageId = s.ScopeStageId;
            return true;
        }
        catch { return false; }
    }

    /// <summary>Re-reads the session (school name, subscription, balance) after a change.</summary>
    public async Task<bool> RefreshSessionAsync()
    {
        // Goes through GetAsync, so it signs in first when no session exists.
        var s = await GetAsync<SessionDto>("api/me");
        if (s == null) return false;
        // The answer's token is replaced with the current one, so ApplySession leaves the
        // Authorization header as it was (empty when none).
        s.Token = _session?.Token ?? "";
        ApplySession(s);
        return true;
    }

    /// <summary>
    /// The one place a session is stored; the header is set at the same time, so later calls use
    /// the new token.
    /// </summary>
    private void ApplySession(SessionDto s)
    {
        _session = s;
        // Placed in the default headers, so every later request sends it.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", s.Token);
    }

    /// <summary>
    /// True when signed in; otherwise signs in with the last credentials or those in MIDALIX_USER /
    /// MIDALIX_PASSWORD. One sign-in runs at a time.
    /// </summary>
    public Task<bool> EnsureLoginAsync()
    {
        // Answers true while any session is held, without checking that the token is still
        // accepted.
        if (_session != null) return Task.FromResult(true);
        // ??= hands callers that arrive during a sign-in the same task, so only one request is
        // made.
        return _loginTask ??= LoginFromSettingsAsync();
    }

    /// <summary>
    /// Clears the shared task in finally once the attempt ends.
    /// </summary>
    private async Task<bool> LoginFromSettingsAsync()
    {
        try
        {
            var user = _user ?? Environment.GetEnvironmentVariable("MIDALIX_USER");
            var pass = _pass ?? Environment.GetEnvironmentVariable("MIDALIX_PASSWORD");
            // Needs a non-empty user name and a non-null password; an empty password is still
            // tried.
            return !string.IsNullOrEmpty(user) && pass != null && await LoginAsync(user, pass);
        }
        finally { _loginTask = null; }
    }

    /// <summary>
    /// Clears everything a sign-in set; StageChanged is not raised.
    /// </summary>
    public void Logout()
    {
        _session = null; _user = null; _pass = null;
        LiveSmsBalance = null; CurrentStageId = null;
        // Later requests go out with no bearer token.
        _http.DefaultRequestHeaders.Authorization = null;
    }

    // ---- HTTP helpers: never throw -------------------------------------------------------------

    private static HttpResponseMessage Failed() => new(HttpStatusCode.ServiceUnavailable);

    /// <summary>
    /// The sign-in result is not checked; the request is sent either way and a refusal shows as a
    /// non-success status.
    /// </summary>
    private async Task<T?> GetAsync<T>(string url) where T : class
    {
        try
        {
            await EnsureLoginAsync();
            var res = await _http.GetAsync(url);
            // A non-success status and a JSON null body both give null.
            return res.IsSuccessStatusCode ? await res.Content.ReadFromJsonAsync<T>(Json) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A failure gives an empty list, so callers cannot tell it from no items.
    /// </summary>
    private async Task<List<T>> GetListAsync<T>(string url) => await GetAsync<List<T>>(url) ?? new List<T>();

    /// <summary>
    /// Same flow as GetAsync but returns the raw body bytes.
    /// </summary>
    private async Task<byte[]?> GetBytesAsync(string url)
    {
        try
        {
            await EnsureLoginAsync();
            var res = await _http.GetAsync(url);
            return res.IsSuccessStatusCode ? await res.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Any exception, including a failed sign-in or a timeout, becomes the 503 from Failed().
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object? body = null)
    {
        try
        {
            await EnsureLoginAsync();
            var req = new HttpRequestMessage(method, url);
            // Serialized by the runtime type, so anonymous objects keep all their properties; with
            // no body the request has no content.
            if (body != null) req.Content = JsonContent.Create(body, body.GetType(), options: Json);
            return await _http.SendAsync(req);
        }
        catch { return Failed(); }
    }

    /// <summary>
    /// Shorthand for SendAsync with POST.
    /// </summary>
    private Task<HttpResponseMessage> PostAsync(string url, object? body = null) => SendAsync(HttpMethod.Post, url, body);
    /// <summary>
    /// Shorthand for SendAsync with PUT.
    /// </summary>
    private Task<HttpResponseMessage> PutAsync(string url, object? body = null) => SendAsync(HttpMethod.Put, url, body);
    /// <summary>
    /// Shorthand for SendAsync with DELETE; a body is sent only when given.
    /// </summary>
    private Task<HttpResponseMessage> DeleteAsync(string url, object? body = null) => SendAsync(HttpMethod.Delete, url, body);

    /// <summary>Sends, then reads the JSON answer; null on any failure.</summary>
    private async Task<T?> SendForAsync<T>(HttpMethod method, string url, object? body = null) where T : class
    {
        // SendAsync does not throw; the try covers reading the JSON.
        try
        {
            var res = await SendAsync(method, url, body);
            // A non-success status, including the synthetic 503, gives null.
            return res.IsSuccessStatusCode ? await res.Content.ReadFromJsonAsync<T>(Json) : null;
        }
        catch { return null; }
    }

    /// <summary>"?a=1&amp;b=2" of the parameters that have a value ("" when none).</summary>
    private static string QueryOf(params (string Name, object? Value)[] ps)
    {
        // Drops nulls and empty strings but keeps false; bools are written lowercase because
        // Convert.ToString would give "True". Example: (archived, false), (search, null),
        // (classId, 3) gives "?archived=false&classId=3".
        var set = ps.Where(p => p.Value != null && p.Value is not "").Select(p => p.Name + "=" + Q(p.Value is bool b ? (b ? "true" : "false") : p.Value)).ToList();
        return set.Count == 0 ? "" : "?" + string.Join("&", set);
    }

    /// <summary>
    /// Invariant culture keeps a dot in decimals and null becomes ""; reserved characters are
    /// escaped, so "a b&amp;c" becomes "a%20b%26c".
    /// </summary>
    private static string Q(object? v) => Uri.EscapeDataString(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "");
}
