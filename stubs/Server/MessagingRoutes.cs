// Stand-in for the school API server: the messaging routes — templates, the outbound queue and its
// report, SMS accounts, the WhatsApp link, schedules, replies and results — and the public pages of
// the stand-ins: the reply page (/r/{code}) parents answer through, the WhatsApp device page
// (/wa/{code}) that completes a pairing, and the result-page files (/rs/{code}).
using System.Globalization;
using System.Net;
using System.Text.Json;
using MidaLix.Services;

namespace MidaLix.Server;

public static class MessagingRoutes
{
    public static void Map(WebApplication app, Store db)
    {
        // The sender loop: the SMS gateway, the WhatsApp device and the schedule timer.
        db.StartSender();
        app.Lifetime.ApplicationStopping.Register(db.StopSender);

        // Sub-users reach messaging only with "messages.send" (the sent-messages report also with "reports.view").
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            var perms = path.StartsWith("/api/messages/report") ? new[] { "messages.send", "reports.view" }
                : MessagingPaths.Any(p => path.StartsWith(p)) ? new[] { "messages.send" } : null;
            if (perms != null && ctx.Items["user"] is UserRec { Role: not "owner" } u && !perms.Any(u.Permissions.Contains))
            {
                ctx.Response.StatusCode = 403;
                return;
            }
            await next();
        });

        // ---- templates ----
        app.MapGet("/api/templates", () => { lock (db.Gate) return Copy(db.Templates.OrderBy(t => t.Name, StringComparer.Ordinal).ToList()); });
        app.MapPost("/api/templates", (TemplateBody b) =>
        {
            var name = b.Name?.Trim();
            if (string.IsNullOrEmpty(name)) return Results.BadRequest("name required");
            lock (db.Gate)
            {
                // Saving under an existing name replaces that template.
                var t = db.Templates.FirstOrDefault(x => x.Name == name);
                if (t == null) db.Templates.Add(t = new TemplateDto { Id = db.NextId(), Name = name });
                t.Body = b.Body ?? "";
                return Results.Created($"/api/templates/{t.Id}", Copy(t));
            }
        });
        app.MapPut("/api/templates/{id:int}", (int id, TemplateBody b) =>
        {
            var name = b.Name?.Trim();
            if (string.IsNullOrEmpty(name)) return Results.BadRequest("name required");
            lock (db.Gate)
            {
                var t = db.Templates.FirstOrDefault(x => x.Id == id);
                if (t == null) return Results.NotFound();
                if (db.Templates.Any(x => x.Id != id && x.Name == name)) return Results.Conflict("name taken");
                t.Name = name; t.Body = b.Body ?? "";
                return Results.Ok(Copy(t));
            }
        });
        app.MapDelete("/api/templates/{id:int}", (int id) => { lock (db.Gate) return db.Templates.RemoveAll(x => x.Id == id) > 0 ? Results.Ok() : Results.NotFound(); });

        // ---- the outbound queue ----
        app.MapPost("/api/outbound", (HttpContext ctx, OutboundBody b) =>
        {
            var items = (b.Items ?? new()).Where(i => !string.IsNullOrWhiteSpace(i.Mobile))
                .Select(i => new OutItem(i.Mobile!, i.Name, i.Body ?? "", i.StudentId, i.SourceRecordId, i.SourceRecordDate, i.SourceKind)).ToList();
            if (b.Audience == "group") items = db.ExpandGroups(items);
            if (items.Count == 0) return Results.BadRequest(new { created = 0, error = "لا يوجد مستلمون" });
            var (created, refused) = db.Enqueue(b.Channel ?? "sms", string.IsNullOrWhiteSpace(b.Kind) ? "custom" : b.Kind, b.Audience ?? "student",
                items, Utc(b.ScheduledAt), b.ReplyLink, b.Sender, ctx.Me().Name, BaseUrl(ctx));
            return refused != null ? Results.Conflict(new { created = 0, error = refused })
                : Results.Ok(new { created = created.Count, ids = created.Select(o => o.Id).ToList() });
        });
        app.MapGet("/api/outbound", (string? kind) =>
        {
            lock (db.Gate)
                return Copy(db.Outbound.Where(o => string.IsNullOrEmpty(kind) || o.Kind == kind).OrderByDescending(o => o.CreatedAt).ThenByDescending(o => o.Id).ToList());
        });
        app.MapGet("/api/outbound/scheduled", () =>
        {
            lock (db.Gate)
                return Copy(db.Outbound.Where(o => o.Status == "wait" && o.ScheduledAt > DateTime.UtcNow).OrderBy(o => o.ScheduledAt).ThenBy(o => o.Id).ToList());
        });
        app.MapPost("/api/outbound/scheduled/send-now", (IdsBody b) =>
        {
            lock (db.Gate)
            {
                // Still marked scheduled (the log shows «مجدولة/»), but due now: the sender takes them.
                var now = DateTime.UtcNow;
                var due = db.Outbound.Where(o => (b.Ids ?? Array.Empty<int>()).Contains(o.Id) && o.Status == "wait" && o.ScheduledAt > now).ToList();
                foreach (var o in due) o.ScheduledAt = now;
                return Results.Ok(new { count = due.Count });
            }
        });
        app.MapPost("/api/outbound/scheduled/cancel", (IdsBody b) =>
        {
            lock (db.Gate) return Results.Ok(new { count = db.Outbound.RemoveAll(o => (b.Ids ?? Array.Empty<int>()).Contains(o.Id) && o.Status == "wait") });
        });
        app.MapGet("/api/messages/report", (string? name, string? kind, string? audience, string? from, string? to, int? limit) =>
        {
            var f = ParseDay(from); var t = ParseDay(to);
            lock (db.Gate)
            {
                var q = db.Outbound.Where(o => o.Status == "sent"
                    && (string.IsNullOrWhiteSpace(name) || new[] { o.StudentName, o.RecipientName, o.Recipient }.Any(x => x != null && x.Contains(name.Trim(), StringComparison.OrdinalIgnoreCase)))
                    && (string.IsNullOrEmpty(kind) || o.Kind == kind)
                    && (string.IsNullOrEmpty(audience) || (o.Audience ?? "student") == audience)
                    && (f == null || (o.SentAt ?? o.CreatedAt).ToLocalTime().Date >= f)
                    && (t == null || (o.SentAt ?? o.CreatedAt).ToLocalTime().Date <= t))
                    .OrderByDescending(o => o.SentAt ?? o.CreatedAt).ThenByDescending(o => o.Id).ToList();
                return new MessagesReportDto { Total = q.Count, Items = Copy(q.Take(Math.Max(0, limit ?? 1500)).ToList()) };
            }
        });

        // ---- SMS accounts (the default one sends and pays) ----
        app.MapGet("/api/sms/senders", () =>
        {
            lock (db.Gate) return db.DefaultSms is { Dto.Status: "connected" } d ? d.Dto.Senders.ToList() : new List<string>();
        });
        app.MapGet("/api/sms/active", () =>
        {
            lock (db.Gate)
            {
                var d = db.DefaultSms?.Dto;
                return d == null ? new SmsActiveDto()
                    : new SmsActiveDto { Connected = d.Status == "connected", Balance = d.Balance, Provider = d.Provider, Senders = d.Senders.ToArray() };
            }
        });
        app.MapGet("/api/sms/context", () => { lock (db.Gate) return new SmsContextDto { PayType = db.SubscriptionType, Providers = Store.SmsProviders }; });
        app.MapGet("/api/sms/accounts", () => { lock (db.Gate) return Copy(db.SmsAccounts.OrderBy(a => a.CreatedAt).Select(a => a.Dto).ToList()); });
        app.MapPost("/api/sms/accounts", (SmsAccountBody b) =>
        {
            if (Store.SmsProviders.All(p => p.Key != b.Provider)) return Results.BadRequest("unknown provider");
            lock (db.Gate)
            {
                var a = new SmsAccountRec
                {
                    Dto = new SmsAccountDto { Id = db.NextId(), Provider = b.Provider!, Label = Blank(b.Label) },
                    ApiKey = Blank(b.ApiKey), ApiSecret = Blank(b.ApiSecret), CreatedAt = DateTime.UtcNow,
                };
                db.SmsAccounts.Add(a);
                db.VerifySms(a);
                return Results.Ok(Copy(a.Dto));
            }
        });
        app.MapPut("/api/sms/accounts/{id:int}", (int id, SmsAccountBody b) =>
        {
            lock (db.Gate)
            {
                var a = db.SmsAccounts.FirstOrDefault(x => x.Dto.Id == id);
                if (a == null) return Results.NotFound();
                a.Dto.Label = Blank(b.Label);
                // A blank key or secret keeps the stored one.
                a.ApiKey = Blank(b.ApiKey) ?? a.ApiKey;
                a.ApiSecret = Blank(b.ApiSecret) ?? a.ApiSecret;
                db.VerifySms(a);
                return Results.Ok(Copy(a.Dto));
            }
        });
        app.MapPost("/api/sms/accounts/{id:int}/test", (int id) =>
        {
            lock (db.Gate)
            {
                var a = db.SmsAccounts.FirstOrDefault(x => x.Dto.Id == id);
                if (a == null) return Results.NotFound();
                db.VerifySms(a);
                return Results.Ok(Copy(a.Dto));
            }
        });
        app.MapPost("/api/sms/accounts/{id:int}/default", (int id) =>
        {
            lock (db.Gate)
            {
                if (db.SmsAccounts.All(x => x.Dto.Id != id)) return Results.NotFound();
                db.SetDefaultSms(id);
                return Results.Ok();
            }
        });
        app.MapDelete("/api/sms/accounts/{id:int}", (int id) => { lock (db.Gate) return db.DeleteSms(id) ? Results.Ok() : Results.NotFound(); });

        // ---- WhatsApp: the device stand-in pairs through its page /wa/{code} ----
        app.MapGet("/api/whatsapp/status", () => { lock (db.Gate) return Copy(db.WhatsAppStatus()); });
        app.MapPost("/api/whatsapp/link", (HttpContext ctx) => { lock (db.Gate) return Copy(db.StartWhatsAppLink(BaseUrl(ctx))); });
        app.MapPost("/api/whatsapp/unlink", () => { lock (db.Gate) db.UnlinkWhatsApp(); return Results.Ok(); });
        app.MapGet("/wa/{code}", (string code) =>
        {
            bool pending;
            lock (db.Gate) pending = db.WhatsAppStatus() is { State: "pending" } s && string.Equals(s.PairingCode, code, StringComparison.OrdinalIgnoreCase);
            if (!pending) return Page("ربط الواتساب", "<h2>رمز الربط غير صالح أو منتهي</h2>", 404);
            return Page("ربط الواتساب",
                $"<h2>ربط جهاز الواتساب</h2><p>رمز الربط: <b>{H(code)}</b></p><form method=\"post\">" +
                "<p><label>رقم جوال الواتساب: <input name=\"phone\" dir=\"ltr\" required></label></p><button type=\"submit\">ربط الجهاز</button></form>");
        });
        app.MapPost("/wa/{code}", async (HttpContext ctx, string code) =>
        {
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
            bool ok;
            lock (db.Gate) ok = db.CompleteWhatsAppLink(code, form?["phone"].ToString());
            return ok ? Page("ربط الواتساب", "<h2>تم ربط الجهاز ✓</h2><p>يمكنك الإرسال عبر الواتساب من البرنامج الآن.</p>")
                : Page("ربط الواتساب", "<h2>تعذّر الربط</h2><p>تأكد من الرمز ومن رقم الجوال.</p>", 400);
        });

        // ---- schedules ----
        app.MapGet("/api/schedules", () => { lock (db.Gate) return Copy(db.Schedules.ToList()); });
        app.MapPost("/api/schedules", (JsonElement b) =>
        {
            var s = new ScheduleDto();
            if (ApplySchedule(s, b, true) is { } err) return Results.BadRequest(err);
            lock (db.Gate)
            {
                s.Id = db.NextId();
                db.Schedules.Add(s);
                db.MarkScheduleSaved(s, DateTime.Now);
                return Results.Created($"/api/schedules/{s.Id}", Copy(s));
            }
        });
        app.MapPut("/api/schedules/{id:int}", (int id, JsonElement b) =>
        {
            lock (db.Gate)
            {
                var s = db.Schedules.FirstOrDefault(x => x.Id == id);
                if (s == null) return Results.NotFound();
                var edited = Copy(s);
                if (ApplySchedule(edited, b, false) is { } err) return Results.BadRequest(err);
                db.Schedules[db.Schedules.IndexOf(s)] = edited;
                db.MarkScheduleSaved(edited, DateTime.Now);
                return Results.Ok(Copy(edited));
            }
        });
        app.MapDelete("/api/schedules/{id:int}", (int id) => { lock (db.Gate) return db.Schedules.RemoveAll(x => x.Id == id) > 0 ? Results.Ok() : Results.NotFound(); });
        app.MapPost("/api/schedules/{id:int}/run", (HttpContext ctx, int id) =>
        {
            lock (db.Gate)
            {
                var s = db.Schedules.FirstOrDefault(x => x.Id == id);
                return s == null ? Results.NotFound() : Results.Ok(new { queued = db.RunSchedule(s, ctx.Me().Name, DateTime.Today) });
            }
        });

        // ---- replies: parents answer through /r/{code} ----
        app.MapGet("/api/replies", () => { lock (db.Gate) return Copy(db.Replies.OrderByDescending(r => r.ReceivedAt).ThenByDescending(r => r.Id).ToList()); });
        app.MapGet("/api/replies/unread-count", () => { lock (db.Gate) return new { count = db.Replies.Count(r => !r.IsRead) }; });
        app.MapPost("/api/replies/{id:int}/read", (int id) =>
        {
            lock (db.Gate)
            {
                var r = db.Replies.FirstOrDefault(x => x.Id == id);
                if (r == null) return Results.NotFound();
                r.IsRead = true;
                return Results.Ok();
            }
        });
        app.MapPut("/api/replies/{id:int}/note", (int id, NoteBody b) =>
        {
            lock (db.Gate)
            {
                var r = db.Replies.FirstOrDefault(x => x.Id == id);
                if (r == null) return Results.NotFound();
                r.Note = Blank(b.Note);
                return Results.Ok();
            }
        });
        app.MapGet("/api/replies/attachments/{id:int}", (int id) =>
        {
            lock (db.Gate)
            {
                var a = db.Replies.SelectMany(r => r.Attachments).FirstOrDefault(x => x.Id == id);
                return a == null || !db.ReplyFiles.TryGetValue(id, out var bytes) ? Results.NotFound()
                    : Results.File(bytes, a.ContentType ?? "application/octet-stream", a.FileName);
            }
        });
        app.MapGet("/r/{code}", (string code) =>
        {
            var o = db.MessageOfReplyCode(code);
            if (o == null) return Page("الرد على الرسالة", "<h2>الرابط غير صالح</h2>", 404);
            return Page("الرد على الرسالة",
                $"<h2>{H(db.SchoolName)}</h2><p style=\"white-space:pre-wrap;background:#f4f6f8;padding:12px\">{H(o.Body ?? "")}</p>" +
                "<form method=\"post\" enctype=\"multipart/form-data\"><p><label>ردّك:<br><textarea name=\"text\" rows=\"5\" cols=\"50\"></textarea></label></p>" +
                "<p><label>مرفقات: <input type=\"file\" name=\"files\" multiple></label></p><button type=\"submit\">إرسال الرد</button></form>");
        });
        app.MapPost("/r/{code}", async (HttpContext ctx, string code) =>
        {
            if (!ctx.Request.HasFormContentType) return Page("الرد على الرسالة", "<h2>تعذّر استلام الرد</h2>", 400);
            var form = await ctx.Request.ReadFormAsync();
            var text = form["text"].ToString();
            var files = new List<(string, string?, byte[])>();
            foreach (var f in form.Files.Where(f => f.Length > 0))
            {
                using var ms = new MemoryStream();
                await f.CopyToAsync(ms);
                files.Add((f.FileName, f.ContentType, ms.ToArray()));
            }
            if (string.IsNullOrWhiteSpace(text) && files.Count == 0) return Page("الرد على الرسالة", "<h2>اكتب ردّك أو أرفق ملفاً</h2>", 400);
            return db.AddLinkReply(code, text, files) == null ? Page("الرد على الرسالة", "<h2>الرابط غير صالح</h2>", 404)
                : Page("الرد على الرسالة", "<h2>تم استلام ردّك ✓</h2><p>شكراً لك، وصل ردّك إلى المدرسة.</p>");
        });

        // ---- Noor results: pages matched by national id, each sent as its own file ----
        app.MapPost("/api/results/parse", async (HttpContext ctx) =>
        {
            if (!ctx.Request.HasFormContentType) return Results.BadRequest("file required");
            var file = (await ctx.Request.ReadFormAsync()).Files["file"];
            if (file == null || file.Length == 0) return Results.BadRequest("file required");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            return db.ParseResults(ms.ToArray()) is { } res ? Results.Ok(res) : Results.BadRequest("unreadable pdf");
        });
        app.MapPost("/api/results/send", (HttpContext ctx, ResultsSendBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Body) || !b.Body.Contains("{url}")) return Results.BadRequest("body needs {url}");
            var (queued, refused) = db.SendResults(b.UploadToken ?? "", b.Channel ?? "sms", b.Sender, b.Body, b.Signature,
                (b.Items ?? new()).Select(i => (i.StudentId, i.PageNo, i.Mobile)), ctx.Me().Name, BaseUrl(ctx));
            return queued < 0 ? Results.NotFound(new { queued = 0, error = refused })
                : refused != null ? Results.Conflict(new { queued = 0, error = refused }) : Results.Ok(new { queued });
        });
        app.MapGet("/rs/{code}", (string code) => db.ResultPage(code) is { } pdf ? Results.File(pdf, "application/pdf", "result.pdf") : Results.NotFound());

        // ---- subject grades entered by hand ----
        app.MapGet("/api/subjects", () => { lock (db.Gate) return Copy(db.Subjects.ToList()); });
        app.MapPost("/api/subjects", (TemplateBody b) =>
        {
            var name = b.Name?.Trim();
            if (string.IsNullOrEmpty(name)) return Results.BadRequest("name required");
            lock (db.Gate)
            {
                var s = db.Subjects.FirstOrDefault(x => x.Name == name);
                if (s == null) db.Subjects.Add(s = new NamedDto { Id = db.NextId(), Name = name });
                return Results.Ok(Copy(s));
            }
        });
        app.MapGet("/api/results", () =>
        {
            lock (db.Gate)
                return db.Results.Select(r =>
                {
                    var c = Copy(r);
                    c.StudentName = db.Students.FirstOrDefault(s => s.Id == r.StudentId)?.Name ?? "";
                    c.SubjectName = db.Subjects.FirstOrDefault(s => s.Id == r.SubjectId)?.Name ?? "";
                    return c;
                }).ToList();
        });
        app.MapPost("/api/results", (ResultBody b) =>
        {
            lock (db.Gate)
            {
                if (db.Students.All(s => s.Id != b.StudentId) || db.Subjects.All(s => s.Id != b.SubjectId)) return Results.BadRequest("unknown student or subject");
                var r = new ResultDto { Id = db.NextId(), StudentId = b.StudentId, SubjectId = b.SubjectId, Grade = b.Grade,
                    MaxGrade = b.MaxGrade <= 0 ? 100 : b.MaxGrade, Year = b.Year, Term = b.Term };
                db.Results.Add(r);
                return Results.Ok(Copy(r));
            }
        });
        app.MapDelete("/api/results/{id:int}", (int id) => { lock (db.Gate) return db.Results.RemoveAll(x => x.Id == id) > 0 ? Results.Ok() : Results.NotFound(); });
        app.MapPost("/api/results/notify", (HttpContext ctx, NotifyBody b) =>
        {
            lock (db.Gate)
            {
                // One message per student with results: {اسم الطالب} and {S&D} (subject: grade/max, …).
                var items = db.Results.GroupBy(r => r.StudentId).Select(g =>
                {
                    var st = db.Students.FirstOrDefault(s => s.Id == g.Key);
                    var grades = string.Join("، ", g.Select(r => $"{db.Subjects.FirstOrDefault(s => s.Id == r.SubjectId)?.Name}: {Num(r.Grade)}/{Num(r.MaxGrade)}"));
                    return st == null ? null : new OutItem(st.Mobile ?? "", st.Name, (b.Body ?? "").Replace("{اسم الطالب}", st.Name).Replace("{S&D}", grades), st.Id);
                }).Where(i => i != null && !string.IsNullOrWhiteSpace(i.Mobile)).Select(i => i!).ToList();
                if (items.Count == 0) return Results.Ok(new { queued = 0 });
                var (created, refused) = db.Enqueue(b.Channel ?? "whatsapp", "custom", "student", items, null, false, null, ctx.Me().Name, BaseUrl(ctx));
                return refused != null ? Results.Conflict(new { queued = 0, error = refused }) : Results.Ok(new { queued = created.Count });
            }
        });
    }

    /// <summary>
    /// Fills a schedule from a request body. kind, else orgType; on an edit, absent properties keep
    /// their stored values; weekdays count only for "weekly", dates only for "dates".
    /// </summary>
    private static string? ApplySchedule(ScheduleDto s, JsonElement b, bool create)
    {
        if (b.ValueKind != JsonValueKind.Object) return "body required";
        string? Str(string n) => b.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        bool Has(string n) => b.TryGetProperty(n, out var v) && v.ValueKind != JsonValueKind.Null;
        if (Str("name")?.Trim() is { Length: > 0 } name) s.Name = name; else if (create || Has("name")) return "name required";
        if ((Str("kind") ?? Str("orgType")) is { } kind)
        {
            if (kind is not ("absence" or "late" or "behavior" or "custom")) return "unknown kind";
            s.Kind = kind;
        }
        else if (create) return "kind required";
        if (Str("channel") is { } ch) s.Channel = ch == "whatsapp" ? "whatsapp" : "sms";
        if (Str("body") is { } body) s.Body = body;
        if (Str("frequency") is { } f) s.Frequency = f is "weekly" or "dates" ? f : "daily";
        if (Str("timeOfDay") is { } t)
        {
            if (!TimeSpan.TryParseExact(t, new[] { @"hh\:mm", @"h\:mm" }, CultureInfo.InvariantCulture, out var time) || time.TotalHours >= 24) return "timeOfDay must be HH:mm";
            s.TimeOfDay = time.ToString(@"hh\:mm");
        }
        if (b.TryGetProperty("active", out var a) && a.ValueKind is JsonValueKind.True or JsonValueKind.False) s.Active = a.GetBoolean();
        if (Has("weekdays")) s.Weekdays = Str("weekdays");
        if (Has("dates")) s.Dates = Str("dates");
        if (s.Frequency != "weekly") s.Weekdays = null;
        if (s.Frequency != "dates") s.Dates = null;
        if (b.TryGetProperty("recipients", out var rs) && rs.ValueKind == JsonValueKind.Array)
            s.Recipients = rs.Deserialize<List<ScheduleRecipientDto>>(Json) ?? new();
        if (s.Kind != "custom") s.Recipients = new();
        if (string.IsNullOrWhiteSpace(s.Body)) return "body required";
        return null;
    }

    private static readonly string[] MessagingPaths =
        { "/api/templates", "/api/outbound", "/api/sms/", "/api/whatsapp/", "/api/schedules", "/api/replies", "/api/results", "/api/subjects" };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    private static DateTime? Utc(DateTime? d) => d is not DateTime v ? null
        : v.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(v, DateTimeKind.Utc) : v.ToUniversalTime();

    private static DateTime? ParseDay(string? s) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string Num(decimal d) => Store.ArDigits(d.ToString("0.##", CultureInfo.InvariantCulture));

    private static string H(string s) => WebUtility.HtmlEncode(s);

    private static IResult Page(string title, string body, int status = 200) => Results.Content(
        $"<!DOCTYPE html><html lang=\"ar\" dir=\"rtl\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"><title>{H(title)}</title></head>" +
        $"<body style=\"font-family:sans-serif;padding:24px;max-width:640px;margin:auto\">{body}</body></html>",
        "text/html; charset=utf-8", System.Text.Encoding.UTF8, status);

    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Json), Json)!;

    public record TemplateBody(string? Name, string? Body);
    public record OutboundItemBody(string? Mobile, string? Name, string? Body, int? StudentId, int? SourceRecordId, DateTime? SourceRecordDate, string? SourceKind);
    public record OutboundBody(string? Channel, string? Kind, string? Audience, DateTime? ScheduledAt, bool ReplyLink, string? Sender, List<OutboundItemBody>? Items);
    public record IdsBody(int[]? Ids);
    public record SmsAccountBody(string? Provider, string? Label, string? ApiKey, string? ApiSecret);
    public record NoteBody(string? Note);
    public record ResultItemBody(int StudentId, int PageNo, string? Mobile);
    public record ResultsSendBody(string? UploadToken, string? Channel, string? Sender, string? Body, string? Signature, List<ResultItemBody>? Items);
    public record ResultBody(int StudentId, int SubjectId, decimal Grade, decimal MaxGrade, string? Year, string? Term);
    public record NotifyBody(string? Body, string? Channel, int Count);
}
