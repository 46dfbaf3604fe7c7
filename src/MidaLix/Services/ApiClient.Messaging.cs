/*
 * Wraps the server's messaging endpoints as thin calls built on the shared request helpers of
 * ApiClient, so each call signs in when needed and never throws. Calls that answer a number go
 * through CountAsync, which reads a small JSON answer and picks the one field that endpoint fills,
 * or returns a fixed value when the request fails. Tuple rows and items are projected into
 * anonymous objects, so the JSON property names come from their member names. The results upload
 * builds its own multipart request after signing in, because the JSON helpers cannot carry a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace MidaLix.Services;

// Messaging: templates, the outbound queue, SMS accounts, WhatsApp, schedules, replies, results.
public partial class ApiClient
{
    /// <summary>
    /// Answer shape shared by every count-returning endpoint here; each call reads only one of the
    /// three fields, and a field missing from the JSON stays 0.
    /// </summary>
    private sealed class CountDto { public int Count { get; set; } public int Created { get; set; } public int Queued { get; set; } }

    /// <summary>
    /// The failed value lets each caller choose what a failure looks like: RunScheduleAsync passes
    /// -1 so it can be told apart from zero queued, while the others pass 0, so a failure and
    /// "nothing done" read the same.
    /// </summary>
    private async Task<int> CountAsync(HttpMethod method, string url, object? body, Func<CountDto, int> pick, int failed)
    {
        var r = await SendForAsync<CountDto>(method, url, body);
        // SendForAsync gives null for a non-success status, an exception or a JSON null body; all
        // three return the failed value and pick is not called.
        return r == null ? failed : pick(r);
    }

    // ---- templates -----------------------------------------------------------------------------

    public Task<List<TemplateDto>> GetTemplatesAsync() => GetListAsync<TemplateDto>("api/templates");

    /// <summary>Saves a template; a template of the same name is replaced.</summary>
    public Task<HttpResponseMessage> CreateTemplateAsync(string name, string body) => PostAsync("api/templates", new { name, body });

    /// <summary>
    /// Returns the raw response so the caller can inspect the status; the id goes in the path and
    /// only name and body are sent.
    /// </summary>
    public Task<HttpResponseMessage> UpdateTemplateAsync(int id, string name, string body) => PutAsync($"api/templates/{id}", new { name, body });

    public Task<HttpResponseMessage> DeleteTemplateAsync(int id) => DeleteAsync($"api/templates/{id}");

    // ---- outbound queue ------------------------------------------------------------------------

    /// <summary>Queues one message per row; answers how many were queued (0 when refused).</summary>
    public Task<int> EnqueueOutboundAsync(string channel, string kind,
        IEnumerable<(string Mobile, string? Name, string Body, int? StudentId, int? SourceRecordId, DateTime? SourceRecordDate, string? SourceKind)> rows,
        DateTime? scheduledAtUtc, bool replyLink, string? sender, string audience) =>
        CountAsync(HttpMethod.Post, "api/outbound", new
        {
            channel, kind, audience, scheduledAt = scheduledAtUtc, replyLink, sender,
            items = rows.Select(r => new { mobile = r.Mobile, name = r.Name, body = r.Body, studentId = r.StudentId,
                sourceRecordId = r.SourceRecordId, sourceRecordDate = r.SourceRecordDate, sourceKind = r.SourceKind }).ToList(),
        }, r => r.Created, 0);

    /// <summary>
    /// Overload for rows with no source record: it pads the three source fields with nulls and
    /// forwards, so both overloads send the same body shape.
    /// </summary>
    public Task<int> EnqueueOutboundAsync(string channel, string kind,
        IEnumerable<(string Mobile, string? Name, string Body, int? StudentId)> rows,
        DateTime? scheduledAtUtc, bool replyLink, string? sender, string audience) =>
        EnqueueOutboundAsync(channel, kind, rows.Select(r => (r.Mobile, r.Name, r.Body, r.StudentId, (int?)null, (DateTime?)null, (string?)null)),
            scheduledAtUtc, replyLink, sender, audience);

    /// <summary>Every queued and sent message, newest first.</summary>
    public Task<List<OutboundDto>> GetOutboundAsync(string? kind = null) =>
        GetListAsync<OutboundDto>(kind == null ? "api/outbound" : $"api/outbound?kind={Q(kind)}");

    /// <summary>Sent messages matching the filters (dates are local days, both inclusive).</summary>
    public async Task<MessagesReportDto> GetMessagesReportAsync(string? name, string? kind, string? audience, DateTime? from, DateTime? to, int limit) =>
        await GetAsync<MessagesReportDto>($"api/messages/report?name={Q(name)}&kind={Q(kind)}&audience={Q(audience)}" +
            $"&from={Q(from?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))}&to={Q(to?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))}&limit={limit}") ?? new MessagesReportDto();

    /// <summary>One-time messages scheduled for later and not yet due.</summary>
    public Task<List<OutboundDto>> GetScheduledAsync() => GetListAsync<OutboundDto>("api/outbound/scheduled");

    /// <summary>
    /// The server's Count field is the number acted on; 0 covers both a failure and no matching
    /// ids.
    /// </summary>
    public Task<int> SendScheduledNowAsync(int[] ids) => CountAsync(HttpMethod.Post, "api/outbound/scheduled/send-now", new { ids }, r => r.Count, 0);

    /// <summary>
    /// Same shape as send-now: the ids array goes in the body and Count comes back, 0 on failure.
    /// </summary>
    public Task<int> CancelScheduledAsync(int[] ids) => CountAsync(HttpMethod.Post, "api/outbound/scheduled/cancel", new { ids }, r => r.Count, 0);

    // ---- SMS -----------------------------------------------------------------------------------

    /// <summary>Approved sender names of the default account.</summary>
    public Task<List<string>> GetSmsSendersAsync() => GetListAsync<string>("api/sms/senders");

    /// <summary>
    /// Null when the request fails or answers non-success.
    /// </summary>
    public Task<SmsActiveDto?> GetSmsActiveAsync() => GetAsync<SmsActiveDto>("api/sms/active");

    /// <summary>
    /// Null on failure, like the other single-object reads.
    /// </summary>
    public Task<SmsContextDto?> GetSmsContextAsync() => GetAsync<SmsContextDto>("api/sms/context");

    public Task<List<SmsAccountDto>> GetSmsAccountsAsync() => GetListAsync<SmsAccountDto>("api/sms/accounts");

    /// <summary>Stores and verifies an account; null when nothing was stored.</summary>
    public Task<SmsAccountDto?> AddSmsAccountAsync(string provider, string? label, string? apiKey, string? apiSecret) =>
        SendForAsync<SmsAccountDto>(HttpMethod.Post, "api/sms/accounts", new { provider, label, apiKey, apiSecret });

    /// <summary>Blank key or secret keeps the stored one.</summary>
    public Task<SmsAccountDto?> UpdateSmsAccountAsync(int id, string? label, string? apiKey, string? apiSecret) =>
        SendForAsync<SmsAccountDto>(HttpMethod.Put, $"api/sms/accounts/{id}", new { label, apiKey, apiSecret });

    /// <summary>
    /// Only completion is awaited; the response is not handed back to the caller.
    /// </summary>
    public Task TestSmsAccountAsync(int id) => PostAsync($"api/sms/accounts/{id}/test");

    /// <summary>
    /// Posts with no body; the id in the path selects the account.
    /// </summary>
    public Task SetDefaultSmsAccountAsync(int id) => PostAsync($"api/sms/accounts/{id}/default");

    /// <summary>
    /// Deletes by id; the response is not returned.
    /// </summary>
    public Task DeleteSmsAccountAsync(int id) => DeleteAsync($"api/sms/accounts/{id}");

    // ---- WhatsApp ------------------------------------------------------------------------------

    public Task<WhatsAppStatusDto?> GetWhatsAppStatusAsync() => GetAsync<WhatsAppStatusDto>("api/whatsapp/status");

    /// <summary>Starts linking a device: the status comes back pending with a pairing code.</summary>
    public Task<WhatsAppStatusDto?> StartWhatsAppLinkAsync() => SendForAsync<WhatsAppStatusDto>(HttpMethod.Post, "api/whatsapp/link");

    /// <summary>
    /// True only for a success status; a network failure becomes the helper's 503 response and so
    /// reads as false.
    /// </summary>
    public async Task<bool> UnlinkWhatsAppAsync() => (await PostAsync("api/whatsapp/unlink")).IsSuccessStatusCode;

    // ---- schedules -----------------------------------------------------------------------------

    public Task<List<ScheduleDto>> GetSchedulesAsync() => GetListAsync<ScheduleDto>("api/schedules");

    /// <summary>
    /// The body is any object; SendAsync serializes it by its runtime type, so anonymous objects
    /// keep all their properties.
    /// </summary>
    public Task<HttpResponseMessage> CreateScheduleAsync(object body) => PostAsync("api/schedules", body);

    /// <summary>
    /// Same body handling as create, sent as PUT to the schedule's id.
    /// </summary>
    public Task<HttpResponseMessage> UpdateScheduleAsync(int id, object body) => PutAsync($"api/schedules/{id}", body);

    /// <summary>
    /// The response is not returned; callers only await completion.
    /// </summary>
    public Task DeleteScheduleAsync(int id) => DeleteAsync($"api/schedules/{id}");

    /// <summary>Runs a schedule now: the number of messages queued, -1 on failure.</summary>
    public Task<int> RunScheduleAsync(int id) => CountAsync(HttpMethod.Post, $"api/schedules/{id}/run", null, r => r.Queued, -1);

    // ---- replies -------------------------------------------------------------------------------

    public Task<List<ReplyDto>> GetRepliesAsync() => GetListAsync<ReplyDto>("api/replies");

    /// <summary>
    /// A failed read counts as no unread replies.
    /// </summary>
    public async Task<int> GetUnreadRepliesCountAsync() => (await GetAsync<CountDto>("api/replies/unread-count"))?.Count ?? 0;

    public Task MarkReplyReadAsync(int id) => PostAsync($"api/replies/{id}/read");

    public Task SaveReplyNoteAsync(int id, string? note) => PutAsync($"api/replies/{id}/note", new { note });

    /// <summary>
    /// Raw attachment bytes, or null on failure or a non-success status.
    /// </summary>
    public Task<byte[]?> GetReplyAttachmentAsync(int id) => GetBytesAsync($"api/replies/attachments/{id}");

    // ---- Noor results --------------------------------------------------------------------------

    /// <summary>Uploads a Noor results PDF; the server matches its pages to students by national id.</summary>
    public async Task<ResultParseDto?> ParseResultsFileAsync(string localPath)
    {
        // Everything, reading the local file included, sits inside the try, so a missing file or a
        // network error both end as null.
        try
        {
            // This call bypasses SendAsync, so it signs in itself before posting.
            await EnsureLoginAsync();
            // The form and the file content it owns are disposed when the method leaves, after the
            // request completes.
            using var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(await File.ReadAllBytesAsync(localPath));
            // The part is always labelled as PDF, whatever the file's extension.
            file.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            // The part is named "file" and carries only the file's name, not its local folder.
            form.Add(file, "file", Path.GetFileName(localPath));
            // Goes straight through _http, so the bearer header set at sign-in is what authorizes
            // it.
            var res = await _http.PostAsync("api/results/parse", form);
            // A non-success status gives null, the same as an exception.
            return res.IsSuccessStatusCode ? await res.Content.ReadFromJsonAsync<ResultParseDto>(Json) : null;
        }
        catch { return null; }
    }

    /// <summary>Queues one message per student with a link to that student's page; answers the count queued.</summary>
    public Task<int> SendResultsAsync(string uploadToken, string channel, string? sender, string body, string? signature,
        IEnumerable<(int StudentId, int PageNo, string? Mobile)> items) =>
        CountAsync(HttpMethod.Post, "api/results/send", new
        {
            uploadToken, channel, sender, body, signature,
            items = items.Select(i => new { studentId = i.StudentId, pageNo = i.PageNo, mobile = i.Mobile }).ToList(),
        }, r => r.Queued, 0);

    /// <summary>
    /// Empty list on failure.
    /// </summary>
    public Task<List<NamedDto>> GetSubjectsAsync() => GetListAsync<NamedDto>("api/subjects");

    /// <summary>
    /// Posts the name only; the response is not returned.
    /// </summary>
    public Task CreateSubjectAsync(string name) => PostAsync("api/subjects", new { name });

    /// <summary>
    /// Empty list on failure, indistinguishable from no results.
    /// </summary>
    public Task<List<ResultDto>> GetResultsAsync() => GetListAsync<ResultDto>("api/results");

    /// <summary>
    /// Grade and maximum are decimals and go out as JSON numbers; year and term are free strings.
    /// </summary>
    public Task CreateResultAsync(int studentId, int subjectId, decimal grade, decimal maxGrade, string year, string term) =>
        PostAsync("api/results", new { studentId, subjectId, grade, maxGrade, year, term });

    /// <summary>
    /// Deletes one result by id; the response is not returned.
    /// </summary>
    public Task DeleteResultAsync(int id) => DeleteAsync($"api/results/{id}");

    /// <summary>Sends each student with results their grades; answers the count queued.</summary>
    public Task<int> SendMessageAsync(string body, string channel, int expectedCount) =>
        CountAsync(HttpMethod.Post, "api/results/notify", new { body, channel, count = expectedCount }, r => r.Queued, 0);
}
