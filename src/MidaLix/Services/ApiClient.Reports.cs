/*
 * Wraps the reports-area endpoints: PDF fetches, presets, statistics, letter templates, short
 * links and electronic forms. Byte-returning calls give the PDF body or null, and list or object
 * reads fall back to empty values through the shared helpers. File uploads go through
 * RpPostFileAsync, which builds a multipart body with an optional extra text field. The three
 * form-generation calls share RpReadGenerated, which returns either the generated form or the
 * server's error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace MidaLix.Services;

// Reports area: report PDFs, flexible-report presets, student statistics, letter templates,
// short links and electronic forms.
public partial class ApiClient
{
    // ---- report PDFs ---------------------------------------------------------------------------

    /// <summary>GETs a report PDF (path with its query); null on any failure.</summary>
    public Task<byte[]?> GetReportAsync(string pathAndQuery) => GetBytesAsync(pathAndQuery);

    /// <summary>POSTs a report payload and returns the PDF; null on any failure.</summary>
    public async Task<byte[]?> PostReportAsync(string path, object payload)
    {
        // PostAsync already turns failures into a non-success response; the try here covers
        // reading the body.
        try
        {
            var res = await PostAsync(path, payload);
            // Any non-success status gives null rather than the error body.
            return res.IsSuccessStatusCode ? await res.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Empty list on failure.
    /// </summary>
    public Task<List<ReportPresetDto>> GetReportPresetsAsync() => GetListAsync<ReportPresetDto>("api/reports/presets");

    /// <summary>Saves a preset; one of the same name is replaced.</summary>
    public Task<HttpResponseMessage> SaveReportPresetAsync(string name, string config) => PostAsync("api/reports/presets", new { name, config });

    /// <summary>
    /// Returns the response so the caller can see whether the delete succeeded.
    /// </summary>
    public Task<HttpResponseMessage> DeleteReportPresetAsync(int id) => DeleteAsync($"api/reports/presets/{id}");

    /// <summary>One row per distinct existing student: counts of records dated in [from, to].</summary>
    public async Task<List<StudentStatsDto>> GetStudentStatsAsync(IEnumerable<int> studentIds, DateTime? from, DateTime? to)
        => await SendForAsync<List<StudentStatsDto>>(HttpMethod.Post, "api/students/stats", new { studentIds = studentIds.ToList(), from, to }) ?? new();

    // ---- letter templates ----------------------------------------------------------------------

    public Task<List<LetterTemplateDto>> GetLetterTemplatesAsync() => GetListAsync<LetterTemplateDto>("api/letters/templates");

    /// <summary>Saves a template; one of the same name is replaced.</summary>
    public Task<HttpResponseMessage> SaveLetterTemplateAsync(string name, string body, bool shared) => PostAsync("api/letters/templates", new { name, body, shared });

    /// <summary>
    /// Returns the raw response for a status check.
    /// </summary>
    public Task<HttpResponseMessage> DeleteLetterTemplateAsync(int id) => DeleteAsync($"api/letters/templates/{id}");

    // ---- short links ---------------------------------------------------------------------------

    public Task<List<ShortLinkDto>> GetShortLinksAsync() => GetListAsync<ShortLinkDto>("api/links");

    /// <summary>
    /// Null on failure; the title may be null and is sent as JSON null.
    /// </summary>
    public Task<ShortLinkDto?> CreateUrlShortLinkAsync(string url, string? title) => SendForAsync<ShortLinkDto>(HttpMethod.Post, "api/links", new { url, title });

    /// <summary>Uploads a file and returns its short link; null when refused (type, size) or on failure.</summary>
    public async Task<ShortLinkDto?> UploadFileShortLinkAsync(byte[] data, string fileName, string contentType, string? title)
    {
        // Any exception, including one while reading the JSON answer, ends as null.
        try
        {
            // The title goes as an extra form field only when one is given.
            var res = await RpPostFileAsync("api/links/file", data, fileName, contentType, title == null ? null : ("title", title));
            // The short link is read only from a success response.
            return res.IsSuccessStatusCode ? await res.Content.ReadFromJsonAsync<ShortLinkDto>(Json) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Deletes by id; the response is not returned.
    /// </summary>
    public Task DeleteShortLinkAsync(int id) => DeleteAsync($"api/links/{id}");

    // ---- electronic forms ----------------------------------------------------------------------

    public Task<List<FormSummaryDto>> GetFormsAsync() => GetListAsync<FormSummaryDto>("api/forms");

    /// <summary>
    /// Null when the form cannot be read.
    /// </summary>
    public Task<FormDto?> GetFormAsync(int id) => GetAsync<FormDto>($"api/forms/{id}");

    /// <summary>The new form's id; 0 on failure.</summary>
    public async Task<int> CreateFormAsync(FormDto form)
        => (await SendForAsync<RpIdAnswer>(HttpMethod.Post, "api/forms", form))?.Id ?? 0;

    /// <summary>
    /// Sends the whole form as its new state and returns the response.
    /// </summary>
    public Task<HttpResponseMessage> UpdateFormAsync(int id, FormDto form) => PutAsync($"api/forms/{id}", form);

    /// <summary>
    /// Deletes one form; the response is not returned.
    /// </summary>
    public Task DeleteFormAsync(int id) => DeleteAsync($"api/forms/{id}");

    /// <summary>
    /// The request task is handed over without awaiting, so it starts at once and RpReadGenerated
    /// awaits it.
    /// </summary>
    public Task<(FormDto? Form, string? Error)> GenerateFormAsync(string prompt)
        => RpReadGenerated(PostAsync("api/forms/generate", new { prompt }));

    /// <summary>
    /// Same flow as the prompt version, with the source URL in the body.
    /// </summary>
    public Task<(FormDto? Form, string? Error)> GenerateFormFromUrlAsync(string url)
        => RpReadGenerated(PostAsync("api/forms/generate-url", new { url }));

    /// <summary>
    /// No extra field is added to the upload; the file alone is the source.
    /// </summary>
    public Task<(FormDto? Form, string? Error)> GenerateFormFromFileAsync(byte[] data, string fileName, string contentType)
        => RpReadGenerated(RpPostFileAsync("api/forms/generate-file", data, fileName, contentType, null));

    /// <summary>Sends the form's link to each target; the number of messages queued, -1 on failure.</summary>
    public async Task<int> SendFormAsync(int formId, string channel, string? senderName, string message, IEnumerable<(int? StudentId, string Name, string? Mobile)> targets)
    {
        // A target's StudentId may be null, and each target is sent with its own name and mobile.
        var body = new { channel, senderName, message, targets = targets.Select(t => new { studentId = t.StudentId, name = t.Name, mobile = t.Mobile }).ToList() };
        // -1 marks a failure, so 0 means the server sent none.
        return (await SendForAsync<RpSentAnswer>(HttpMethod.Post, $"api/forms/{formId}/send", body))?.Sent ?? -1;
    }

    /// <summary>Reminds the recipients who have not answered; their number, -1 on failure.</summary>
    public async Task<int> RemindFormAsync(int formId, string channel, string? senderName, string message)
        => (await SendForAsync<RpSentAnswer>(HttpMethod.Post, $"api/forms/{formId}/remind", new { channel, senderName, message }))?.Sent ?? -1;

    /// <summary>
    /// Unlike QueryOf, every key is always sent: Q turns a null filter into an empty value, so the
    /// URL carries name=&amp;classId= and so on.
    /// </summary>
    public async Task<FormResponsesDto> GetFormResponsesAsync(int formId, string? name, int? classId, string? section, string? status, int limit)
        => await GetAsync<FormResponsesDto>($"api/forms/{formId}/responses?name={Q(name)}&classId={Q(classId)}&section={Q(section)}&status={Q(status)}&limit={limit}") ?? new();

    /// <summary>
    /// A failed read gives an empty stats object, not null.
    /// </summary>
    public async Task<FormStatsDto> GetFormStatsAsync(int formId) => await GetAsync<FormStatsDto>($"api/forms/{formId}/stats") ?? new();

    // ---- helpers -------------------------------------------------------------------------------

    private sealed class RpIdAnswer { public int Id { get; set; } }
    /// <summary>
    /// Answer of the send and remind calls; only Sent is read.
    /// </summary>
    private sealed class RpSentAnswer { public int Sent { get; set; } }
    /// <summary>
    /// Error body of a failed generation; Error may be missing, which gives null.
    /// </summary>
    private sealed class RpErrorAnswer { public string? Error { get; set; } }

    /// <summary>
    /// Signs in first, since it posts straight through _http; any exception becomes the synthetic
    /// 503 from Failed(), so callers only test the status.
    /// </summary>
    private async Task<HttpResponseMessage> RpPostFileAsync(string url, byte[] data, string fileName, string contentType, (string Name, string Value)? extra)
    {
        try
        {
            await EnsureLoginAsync();
            using var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(data);
            // A content type string that does not parse falls back to application/octet-stream
            // instead of throwing.
            file.Headers.ContentType = MediaTypeHeaderValue.TryParse(contentType, out var ct) ? ct : new MediaTypeHeaderValue("application/octet-stream");
            form.Add(file, "file", fileName);
            // The extra pair is added as a plain text part named by its Name.
            if (extra is { } x) form.Add(new StringContent(x.Value), x.Name);
            // The response is returned as is; the form is disposed only after the awaited post
            // ends.
            return await _http.PostAsync(url, form);
        }
        catch { return Failed(); }
    }

    /// <summary>
    /// Returns (form, null) on success, (null, server error text) on a readable error body, and
    /// (null, null) otherwise.
    /// </summary>
    private static async Task<(FormDto? Form, string? Error)> RpReadGenerated(Task<HttpResponseMessage> request)
    {
        try
        {
            var res = await request;
            // A success body of JSON null still gives (null, null).
            if (res.IsSuccessStatusCode) return (await res.Content.ReadFromJsonAsync<FormDto>(Json), null);
            // An error body that is not JSON lands in the inner catch and gives (null, null).
            try { return (null, (await res.Content.ReadFromJsonAsync<RpErrorAnswer>(Json))?.Error); }
            catch { return (null, null); }
        }
        catch { return (null, null); }
    }
}
