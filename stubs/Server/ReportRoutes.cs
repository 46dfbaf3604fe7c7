// Stand-in for the school API server: the report routes — report PDFs (flexible report, parent
// forms and letters, mowazba documents, health-unit transfer), presets, student statistics, letter
// templates, short links and file links (public /s/{code}), electronic forms (public fill page
// /f/{code}). Bodies are read case-insensitively (minimal-API JSON defaults).
using System.Net;
using System.Text;
using MidaLix.Services;

namespace MidaLix.Server;

public static class ReportRoutes
{
    public static void Map(WebApplication app, Store db)
    {
        // ---- report PDFs ----
        app.MapPost("/api/reports/flexible", (FlexReq r) =>
        {
            if (r.Columns == null || !r.Columns.Any(c => !string.IsNullOrWhiteSpace(c.Key))) return Error("اختر عموداً واحداً على الأقل");
            lock (db.Gate) return Pdf(ReportPdf.Table(Flexible(db, r), Letterhead(db)));
        });
        app.MapPost("/api/reports/parent-form", (ParentFormReq r) =>
        {
            var items = r.Items ?? r.Recipients;
            if (items == null || items.Count == 0) return Error("لا يوجد مستلمون");
            bool letter = r.Items == null;
            var pages = items.Select(i => new LetterPage(i.FullName ?? i.Name ?? "", i.Class ?? "", i.Section ?? "", i.Body ?? i.Text ?? "")).ToList();
            var style = letter
                ? new LetterStyle((float)(r.FontSize ?? 13), r.Align ?? "right", (float)(r.LineSpacing ?? 1.7), r.TextColor ?? "#000000", true)
                : new LetterStyle(12.5f, "justify", 1.7f, "#000000", false);
            lock (db.Gate)
                return Pdf(ReportPdf.Letters(string.IsNullOrWhiteSpace(r.Title) ? "خطاب" : r.Title.Trim(), r.Date ?? ReportPdf.Hijri(DateTime.Today),
                    !letter || r.ShowSchool == true ? Letterhead(db) : Array.Empty<string>(), pages, r.Signature == true || r.ShowSig == true, style));
        });
        app.MapPost("/api/reports/mowazba-form", (MowazbaReq r) =>
        {
            if (r.Students == null || r.Students.Count == 0) return Error("لا يوجد مستلمون");
            var students = r.Students.Select(s => new ReportPdf.MowazbaStudent(s.Name ?? "", s.Grade ?? "", s.Section ?? "", s.NationalId ?? "", s.Nationality ?? "")).ToList();
            var data = new Dictionary<string, string>(r.Data ?? new(), StringComparer.OrdinalIgnoreCase);
            lock (db.Gate)
                return Pdf(ReportPdf.Mowazba(r.Kind ?? "", string.IsNullOrWhiteSpace(r.Title) ? "نموذج" : r.Title, r.Hijri ?? ReportPdf.Hijri(DateTime.Today), r.Year, data, students, Letterhead(db)));
        });
        app.MapPost("/api/reports/health-transfer", (HealthReq r) =>
        {
            if (r.Recipients == null || r.Recipients.Count == 0) return Error("لا يوجد مستلمون");
            var type = string.IsNullOrWhiteSpace(r.Type) ? "طالب" : r.Type.Trim();
            var people = r.Recipients.Select(p => new ReportPdf.HealthPerson(p.Name ?? "", p.Class ?? "", p.NationalId ?? "")).ToList();
            lock (db.Gate)
                return Pdf(ReportPdf.Health(r.Topic ?? "تحويل " + type, type, r.Year ?? "", r.Date ?? ReportPdf.Hijri(DateTime.Today), r.Nationality ?? "",
                    r.Address ?? "", r.UnitKind ?? "", r.UnitName ?? "", r.Reason ?? "", r.Manager ?? "", people, Letterhead(db)));
        });

        // ---- presets, statistics, letter templates ----
        app.MapGet("/api/reports/presets", () => { lock (db.Gate) return db.ReportPresets.OrderBy(p => p.Name).ToList(); });
        app.MapPost("/api/reports/presets", (NameBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Name) || string.IsNullOrWhiteSpace(b.Config)) return Error("الاسم والإعدادات مطلوبة");
            lock (db.Gate) return Results.Ok(new { id = db.SavePreset(b.Name, b.Config) });
        });
        app.MapDelete("/api/reports/presets/{id:int}", (int id) => { lock (db.Gate) return db.ReportPresets.RemoveAll(p => p.Id == id) > 0 ? Results.NoContent() : Results.NotFound(); });

        app.MapPost("/api/students/stats", (StatsReq r) =>
        {
            lock (db.Gate)
                return (r.StudentIds ?? new()).Distinct().Where(id => db.Students.Any(s => s.Id == id)).Select(id => db.StatsOf(id, r.From, r.To)).ToList();
        });

        app.MapGet("/api/letters/templates", () => { lock (db.Gate) return db.LetterTemplates.OrderBy(t => t.Name).ToList(); });
        app.MapPost("/api/letters/templates", (NameBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Name) || string.IsNullOrWhiteSpace(b.Body)) return Error("الاسم والنص مطلوبان");
            lock (db.Gate) return Results.Ok(new { id = db.SaveLetterTemplate(b.Name, b.Body, b.Shared) });
        });
        app.MapDelete("/api/letters/templates/{id:int}", (int id) => { lock (db.Gate) return db.LetterTemplates.RemoveAll(t => t.Id == id) > 0 ? Results.NoContent() : Results.NotFound(); });

        MapLinks(app, db);
        MapForms(app, db);
    }

    static IResult Pdf(byte[] bytes) => Results.File(bytes, "application/pdf");
    static IResult Error(string message, int status = 400) => Results.Json(new { error = message }, statusCode: status);
    static string PublicBase(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    /// <summary>The school's letterhead lines (its print header, else its name).</summary>
    static string[] Letterhead(Store db) =>
        (string.IsNullOrWhiteSpace(db.School.PrintHeader) ? db.SchoolName : db.School.PrintHeader)
            .Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l != "").ToArray();

    // ---- flexible report -----------------------------------------------------------------------

    static readonly Dictionary<string, string> FlexHeaders = new()
    {
        ["serial"] = "م", ["name"] = "الاسم", ["nationalId"] = "رقم الهوية", ["academicNo"] = "السجل الأكاديمي", ["mobile"] = "الجوال",
        ["nationality"] = "الجنسية", ["status"] = "الحالة", ["stage"] = "المرحلة", ["class"] = "الصف", ["section"] = "الفصل",
        ["absence"] = "عدد الغياب", ["late"] = "عدد التأخير", ["lateMinutes"] = "دقائق التأخير", ["behavior"] = "عدد المخالفات",
        ["deduction"] = "مجموع الحسم", ["notes"] = "عدد الملاحظات", ["positive"] = "عدد الإيجابيات",
    };

    static readonly string[] Computed = { "absence", "late", "lateMinutes", "behavior", "deduction", "notes", "positive" };

    static int Stat(StudentStatsDto s, string key) => key switch
    {
        "absence" => s.Absence, "late" => s.Late, "lateMinutes" => s.LateMinutes, "behavior" => s.Behavior,
        "deduction" => s.Deduction, "notes" => s.Notes, "positive" => s.Positive, _ => 0,
    };

    /// <summary>Names compared loosely: أ إ آ as ا, ة as ه, ى as ي.</summary>
    static string Loose(string? s) => (s ?? "").Trim().ToLowerInvariant().Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا').Replace('ة', 'ه').Replace('ى', 'ي');

    static int SectionOrder(string name) => int.TryParse(new string(Store.SectionKey(name).Where(char.IsDigit).ToArray()), out var n) ? n : int.MaxValue;

    public static TableReport Flexible(Store db, FlexReq r)
    {
        var cols = (r.Columns ?? new()).Where(c => !string.IsNullOrWhiteSpace(c.Key)).ToList();
        bool teachers = r.Target == "teachers";
        var q = Loose(r.Q);
        var status = string.IsNullOrWhiteSpace(r.Status) ? null : r.Status.Trim();
        var people = new List<(StudentDto? S, TeacherDto? T)>();
        if (teachers)
            people = db.Teachers.Where(t => !t.Archived && (status == null || t.Status == status) && (q == "" || Loose(t.Name).Contains(q)))
                .OrderBy(t => t.Name).Select(t => ((StudentDto?)null, (TeacherDto?)t)).ToList();
        else
            people = db.Students.Where(s => !s.Archived && (r.StageId == null || db.StageOf(s) == r.StageId)
                    && (r.ClassId == null || s.ClassId == r.ClassId) && (r.SectionId == null || s.SectionId == r.SectionId)
                    && (status == null || s.Status == status) && (q == "" || Loose(s.Name).Contains(q)))
                .OrderBy(s => s.ClassId is int c ? db.Classes.FindIndex(x => x.Id == c) : int.MaxValue)
                .ThenBy(s => SectionOrder(db.Sections.FirstOrDefault(x => x.Id == s.SectionId)?.Name ?? ""))
                .ThenBy(s => s.Name).Select(s => ((StudentDto?)s, (TeacherDto?)null)).ToList();

        var headers = cols.Select(c => c.Key == "blank" ? (c.Label ?? "فارغ") : FlexHeaders.GetValueOrDefault(c.Key) ?? c.Key).ToArray();
        var rows = new List<string[]>();
        var sums = new int[cols.Count];
        for (int i = 0; i < people.Count; i++)
        {
            var (s, t) = people[i];
            var stats = s != null ? db.StatsOf(s.Id, r.From, r.To) : new StudentStatsDto();
            var row = new string[cols.Count];
            for (int j = 0; j < cols.Count; j++)
            {
                var key = cols[j].Key;
                if (Computed.Contains(key)) { var v = Stat(stats, key); sums[j] += v; row[j] = ReportPdf.Ar(v.ToString()); continue; }
                row[j] = key switch
                {
                    "serial" => ReportPdf.Ar((i + 1).ToString()),
                    "name" => s?.Name ?? t!.Name,
                    "nationalId" => s?.NationalId ?? t?.NationalId ?? "",
                    "mobile" => s?.Mobile ?? t?.Mobile ?? "",
                    "status" => s?.Status ?? t?.Status ?? "",
                    "academicNo" => s?.AcademicNo ?? "",
                    "nationality" => s?.Nationality ?? "",
                    "stage" => s == null ? "" : db.Stages.FirstOrDefault(x => x.Id == db.StageOf(s))?.Name ?? "",
                    "class" => s == null ? "" : db.Classes.FirstOrDefault(x => x.Id == s.ClassId)?.Name ?? "",
                    "section" => s == null ? "" : db.Sections.FirstOrDefault(x => x.Id == s.SectionId)?.Name ?? "",
                    _ => "",
                };
            }
            rows.Add(row);
        }
        string[]? totals = null;
        if (r.Totals)
        {
            totals = cols.Select((c, j) => Computed.Contains(c.Key) ? ReportPdf.Ar(sums[j].ToString()) : "").ToArray();
            var first = cols.FindIndex(c => !Computed.Contains(c.Key) && c.Key != "serial");
            if (first < 0) first = cols.FindIndex(c => !Computed.Contains(c.Key));
            if (first >= 0) totals[first] = "المجموع";
        }
        var sub = new List<string>();
        var filters = new List<string> { teachers ? "المعلمون" : "الطلاب" };
        if (!teachers && r.ClassId != null) filters.Add("الصف: " + (db.Classes.FirstOrDefault(x => x.Id == r.ClassId)?.Name ?? ""));
        if (!teachers && r.SectionId != null) filters.Add("الفصل: " + (db.Sections.FirstOrDefault(x => x.Id == r.SectionId)?.Name ?? ""));
        if (status != null) filters.Add("الحالة: " + status);
        if (q != "") filters.Add("بحث: " + r.Q!.Trim());
        filters.Add("العدد: " + ReportPdf.Ar(rows.Count.ToString()));
        sub.Add(string.Join(" • ", filters));
        if (r.From != null || r.To != null)
            sub.Add("الفترة: " + (r.From != null ? "من " + ReportPdf.Hijri(r.From.Value) : "") + (r.To != null ? " إلى " + ReportPdf.Hijri(r.To.Value) : ""));
        return new TableReport(string.IsNullOrWhiteSpace(r.Title) ? "كشف مرن" : r.Title.Trim(), sub, headers, rows, totals,
            r.Landscape, r.Shade, r.Bordered, (float)Math.Clamp(r.FontSize <= 0 ? 9.5 : r.FontSize, 6, 20));
    }

    // ---- short links and file links -------------------------------------------------------------

    static readonly HashSet<string> AllowedTypes = new()
    {
        "image/jpeg", "image/png", "image/webp", "image/gif", "application/pdf", "application/msword",
        "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "application/vnd.ms-excel",
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "text/plain",
    };

    const int MaxFile = 5 * 1024 * 1024;

    static void MapLinks(WebApplication app, Store db)
    {
        app.MapGet("/api/links", () => { lock (db.Gate) return db.ShortLinks.Where(l => l.Listed).Select(l => l.Link).OrderByDescending(l => l.CreatedAt).ThenByDescending(l => l.Id).ToList(); });
        app.MapPost("/api/links", (HttpContext ctx, LinkReq r) =>
        {
            if (!Uri.TryCreate((r.Url ?? "").Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.Host == "")
                return Error("الرابط غير صالح");
            lock (db.Gate) return Results.Ok(NewLink(db, ctx, "url", uri.ToString(), null, r.Title, null, null, true).Link);
        });
        app.MapPost("/api/links/file", async (HttpContext ctx) =>
        {
            if (!ctx.Request.HasFormContentType) return Error("لا يوجد ملف");
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null || file.Length == 0) return Error("لا يوجد ملف");
            if (!AllowedTypes.Contains(file.ContentType)) return Error("نوع الملف غير مسموح");
            if (file.Length > MaxFile) return Error("حجم الملف أكبر من 5MB", 413);
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var title = form["title"].ToString();
            lock (db.Gate)
                return Results.Ok(NewLink(db, ctx, "file", null, Path.GetFileName(file.FileName), title == "" ? null : title, ms.ToArray(), file.ContentType, true).Link);
        });
        app.MapDelete("/api/links/{id:int}", (int id) => { lock (db.Gate) return db.ShortLinks.RemoveAll(l => l.Link.Id == id) > 0 ? Results.NoContent() : Results.NotFound(); });

        // Public: the short address counts the visit, then redirects (url) or serves the file.
        app.MapGet("/s/{token}", (string token) =>
        {
            lock (db.Gate)
            {
                var l = db.ShortLinks.FirstOrDefault(x => x.Link.Token == token);
                if (l == null) return Results.NotFound();
                l.Link.Clicks++;
                return l.Data == null ? Results.Redirect(l.Link.TargetUrl!) : ServeFile(l);
            }
        });
        app.MapGet("/files/{token}/{name}", (string token, string name) =>
        {
            lock (db.Gate) return db.ShortLinks.FirstOrDefault(x => x.Link.Token == token && x.Data != null) is { } l ? ServeFile(l) : Results.NotFound();
        });
    }

    static IResult ServeFile(ShortLinkRec l) => new InlineFile(l.Data!, l.ContentType ?? "application/octet-stream", l.Link.FileName ?? "file");

    /// <summary>A stored file served inline under its own name.</summary>
    sealed class InlineFile(byte[] data, string type, string name) : IResult
    {
        public async Task ExecuteAsync(HttpContext ctx)
        {
            ctx.Response.ContentType = type;
            ctx.Response.Headers.ContentDisposition = "inline; filename*=UTF-8''" + Uri.EscapeDataString(name);
            await ctx.Response.Body.WriteAsync(data);
        }
    }

    public static ShortLinkRec NewLink(Store db, HttpContext ctx, string kind, string? url, string? fileName, string? title, byte[]? data, string? type, bool listed)
    {
        var token = db.NewLinkToken(url ?? fileName ?? "file");
        var baseUrl = PublicBase(ctx);
        var shortUrl = baseUrl + "/s/" + token;
        var rec = new ShortLinkRec
        {
            Data = data, ContentType = type, Listed = listed,
            Link = new ShortLinkDto
            {
                Id = db.NextId(), Token = token, ShortUrl = shortUrl, Kind = kind, FileName = fileName,
                TargetUrl = kind == "file" ? $"{baseUrl}/files/{token}/{Uri.EscapeDataString(fileName ?? "file")}" : url,
                Title = string.IsNullOrWhiteSpace(title) ? null : title.Trim(), Qr = Store.QrPng(shortUrl), CreatedAt = DateTime.UtcNow,
            },
        };
        db.ShortLinks.Add(rec);
        return rec;
    }

    // ---- electronic forms ----------------------------------------------------------------------

    static void MapForms(WebApplication app, Store db)
    {
        app.MapGet("/api/forms", () => { lock (db.Gate) return db.Forms.OrderByDescending(f => f.CreatedAt).ThenByDescending(f => f.Form.Id).Select(db.FormSummary).ToList(); });
        app.MapGet("/api/forms/{id:int}", (int id) => { lock (db.Gate) return FindForm(db, id) is { } f ? Results.Ok(f.Form) : Results.NotFound(); });
        app.MapPost("/api/forms", (FormDto dto) =>
        {
            if (Invalid(dto) is { } err) return Error(err);
            lock (db.Gate)
            {
                var f = new FormRec { CreatedAt = DateTime.UtcNow };
                f.Form = new FormDto { Id = db.NextId(), Title = dto.Title.Trim(), AllowEdit = dto.AllowEdit, Kind = string.IsNullOrWhiteSpace(dto.Kind) ? "custom" : dto.Kind, Status = "draft",
                    Fields = db.AssignFieldIds(Labelled(dto), new()) };
                db.Forms.Add(f);
                return Results.Json(new { id = f.Form.Id }, statusCode: 201);
            }
        });
        app.MapPut("/api/forms/{id:int}", (int id, FormDto dto) =>
        {
            if (Invalid(dto) is { } err) return Error(err);
            lock (db.Gate)
            {
                if (FindForm(db, id) is not { } f) return Results.NotFound();
                f.Form.Title = dto.Title.Trim(); f.Form.AllowEdit = dto.AllowEdit;
                if (!string.IsNullOrWhiteSpace(dto.Kind)) f.Form.Kind = dto.Kind;
                f.Form.Fields = db.AssignFieldIds(Labelled(dto), f.Form.Fields);
                return Results.Ok(new { id });
            }
        });
        app.MapDelete("/api/forms/{id:int}", (int id) => { lock (db.Gate) return db.Forms.RemoveAll(f => f.Form.Id == id) > 0 ? Results.NoContent() : Results.NotFound(); });
        app.MapPost("/api/forms/{id:int}/close", (int id) => { lock (db.Gate) { if (FindForm(db, id) is not { } f) return Results.NotFound(); f.Form.Status = "closed"; return Results.Ok(); } });

        app.MapPost("/api/forms/generate", (PromptReq r) => Generated(FormGenerator.FromText(r.Prompt ?? "")));
        app.MapPost("/api/forms/generate-url", async (UrlReq r) => Generated(await FormGenerator.FromUrl(r.Url ?? "")));
        app.MapPost("/api/forms/generate-file", async (HttpContext ctx) =>
        {
            if (!ctx.Request.HasFormContentType) return Error("لا يوجد ملف", 422);
            var file = (await ctx.Request.ReadFormAsync()).Files["file"];
            if (file == null || file.Length == 0) return Error("لا يوجد ملف", 422);
            if (file.Length > 10 * 1024 * 1024) return Error("الملف كبير جداً", 422);
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            return Generated(FormGenerator.FromFile(ms.ToArray(), file.FileName, file.ContentType ?? ""));
        });

        app.MapPost("/api/forms/{id:int}/send", (HttpContext ctx, int id, SendReq r) =>
        {
            lock (db.Gate)
            {
                if (FindForm(db, id) is not { } f) return Results.NotFound();
                if (f.Form.Status == "closed") return Error("النموذج مغلق", 409);
                var baseUrl = PublicBase(ctx);
                var added = new List<FormRecipientRec>();
                var messages = new List<(FormRecipientRec Rec, string Body)>();
                foreach (var t in r.Targets ?? new())
                {
                    if (t.StudentId == null && string.IsNullOrWhiteSpace(t.Mobile)) continue;
                    var rec = f.Recipients.FirstOrDefault(x => t.StudentId != null ? x.StudentId == t.StudentId : x.StudentId == null && x.Mobile == t.Mobile?.Trim());
                    if (rec == null) { f.Recipients.Add(rec = new FormRecipientRec { Token = NewFormToken(db), StudentId = t.StudentId }); added.Add(rec); }
                    rec.Name = t.Name ?? rec.Name; rec.Mobile = string.IsNullOrWhiteSpace(t.Mobile) ? rec.Mobile : t.Mobile.Trim();
                    if (!string.IsNullOrWhiteSpace(rec.Mobile) && !messages.Any(m => m.Rec == rec)) messages.Add((rec, Body(r.Message, rec, baseUrl)));
                }
                var (sent, refused) = Queue(db, ctx, r.Channel, r.SenderName, messages);
                if (refused != null) { f.Recipients.RemoveAll(added.Contains); return Error(refused, 409); }
                if (f.Form.Status == "draft") f.Form.Status = "active";
                f.SentAt = DateTime.UtcNow;
                return Results.Ok(new { sent });
            }
        });
        app.MapPost("/api/forms/{id:int}/remind", (HttpContext ctx, int id, SendReq r) =>
        {
            lock (db.Gate)
            {
                if (FindForm(db, id) is not { } f) return Results.NotFound();
                if (f.Form.Status == "closed") return Results.Ok(new { sent = 0 });
                var baseUrl = PublicBase(ctx);
                var messages = f.Recipients.Where(x => !x.Responded && !string.IsNullOrWhiteSpace(x.Mobile)).Select(x => (x, Body(r.Message, x, baseUrl))).ToList();
                var (sent, refused) = Queue(db, ctx, r.Channel, r.SenderName, messages);
                return refused != null ? Error(refused, 409) : Results.Ok(new { sent });
            }
        });
        app.MapGet("/api/forms/{id:int}/responses", (int id, string? name, string? classId, string? section, string? status, string? limit) =>
        {
            int? cls = int.TryParse(classId, out var c0) ? c0 : null;
            var max = int.TryParse(limit, out var l0) ? l0 : 3000;
            lock (db.Gate)
            {
                if (FindForm(db, id) is not { } f) return Results.NotFound();
                var rows = f.Recipients.Select(x =>
                {
                    var s = db.Students.FirstOrDefault(st => st.Id == x.StudentId);
                    return (Rec: x, Student: s, Item: new FormResponseItemDto
                    {
                        SubmittedAt = x.SubmittedAt, StudentName = s?.Name ?? x.Name, Responded = x.Responded, Answers = new(x.Answers),
                        ClassName = s == null ? null : db.Classes.FirstOrDefault(c => c.Id == s.ClassId)?.Name,
                        Section = s == null ? null : db.Sections.FirstOrDefault(c => c.Id == s.SectionId)?.Name,
                    });
                }).Where(x => (string.IsNullOrWhiteSpace(name) || (x.Item.StudentName ?? "").Contains(name.Trim(), StringComparison.OrdinalIgnoreCase))
                    && (cls == null || x.Student?.ClassId == cls)
                    && (string.IsNullOrWhiteSpace(section) || Store.SectionKey(x.Item.Section) == Store.SectionKey(section))
                    && (status is not ("responded" or "pending") || x.Rec.Responded == (status == "responded")))
                  .Select(x => x.Item).OrderByDescending(x => x.SubmittedAt ?? DateTime.MinValue).ThenBy(x => x.StudentName).ToList();
                return Results.Ok(new FormResponsesDto { Total = rows.Count, Fields = f.Form.Fields.OrderBy(x => x.Order).ToList(), Items = rows.Take(Math.Max(0, max)).ToList() });
            }
        });
        app.MapGet("/api/forms/{id:int}/stats", (int id) => { lock (db.Gate) return FindForm(db, id) is { } f ? Results.Ok(Store.FormStats(f)) : Results.NotFound(); });

        // Public fill page: parents open the link they were sent and answer.
        app.MapGet("/f/{token}", (string token) =>
        {
            lock (db.Gate)
            {
                if (FindRecipient(db, token) is not (FormRec f, FormRecipientRec rec)) return Results.NotFound();
                if (f.Form.Status == "closed") return Html(Page(f.Form.Title, "<p class=\"msg\">النموذج مغلق</p>"));
                return Html(FillPage(f, rec, null));
            }
        });
        app.MapPost("/f/{token}", async (HttpContext ctx, string token) =>
        {
            var raw = new Dictionary<int, List<string>>();
            var files = new List<(int Field, IFormFile File)>();
            bool json = ctx.Request.HasJsonContentType();
            if (json)
            {
                var doc = await System.Text.Json.JsonDocument.ParseAsync(ctx.Request.Body);
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (int.TryParse(p.Name.TrimStart('f'), out var fid))
                        raw[fid] = p.Value.ValueKind == System.Text.Json.JsonValueKind.Array ? p.Value.EnumerateArray().Select(v => v.ToString()).ToList() : new() { p.Value.ToString() };
            }
            else if (ctx.Request.HasFormContentType)
            {
                var form = await ctx.Request.ReadFormAsync();
                foreach (var kv in form)
                    if (kv.Key.StartsWith('f') && int.TryParse(kv.Key[1..], out var fid)) raw[fid] = kv.Value.Select(v => v ?? "").ToList();
                foreach (var file in form.Files)
                    if (file.Length > 0 && file.Name.StartsWith('f') && int.TryParse(file.Name[1..], out var fid)) files.Add((fid, file));
            }
            var stored = new List<(int Field, string Name, byte[] Data, string Type)>();
            foreach (var (fid, file) in files)
            {
                if (file.Length > MaxFile) continue;
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                stored.Add((fid, Path.GetFileName(file.FileName), ms.ToArray(), file.ContentType ?? "application/octet-stream"));
            }
            lock (db.Gate)
            {
                if (FindRecipient(db, token) is not (FormRec f, FormRecipientRec rec)) return Results.NotFound();
                foreach (var (fid, fname, data, type) in stored)
                    raw[fid] = new() { NewLink(db, ctx, "file", null, fname, null, data, type, false).Link.ShortUrl };
                var err = Store.SubmitAnswers(f, rec, raw);
                if (json) return err == null ? Results.Ok(new { ok = true }) : Error(err, f.Form.Status == "closed" ? 409 : 400);
                if (err != null) return Results.Content(FillPage(f, rec, err), "text/html; charset=utf-8", Encoding.UTF8, f.Form.Status == "closed" ? 409 : 400);
                return Html(Page(f.Form.Title, "<p class=\"msg\">تم استلام ردّكم، شكراً لكم.</p>"));
            }
        });
    }

    static FormRec? FindForm(Store db, int id) => db.Forms.FirstOrDefault(f => f.Form.Id == id);

    static (FormRec, FormRecipientRec)? FindRecipient(Store db, string token)
    {
        foreach (var f in db.Forms)
            if (f.Recipients.FirstOrDefault(r => r.Token == token) is { } r) return (f, r);
        return null;
    }

    static string NewFormToken(Store db)
    {
        string t;
        do t = Store.NewFormToken(); while (db.Forms.Any(f => f.Recipients.Any(r => r.Token == t)));
        return t;
    }

    static string? Invalid(FormDto dto) =>
        string.IsNullOrWhiteSpace(dto.Title) ? "عنوان النموذج مطلوب" : Labelled(dto).Count == 0 ? "أضف حقلاً واحداً على الأقل" : null;

    static List<FormFieldDto> Labelled(FormDto dto) => (dto.Fields ?? new()).Where(f => !string.IsNullOrWhiteSpace(f.Label)).ToList();

    static IResult Generated((FormDto? Form, string? Error) g) => g.Form != null ? Results.Ok(g.Form) : Error(g.Error ?? "تعذّر التوليد", 422);

    /// <summary>The message with the recipient's own link and name filled in.</summary>
    static string Body(string? message, FormRecipientRec r, string baseUrl)
    {
        var first = (r.Name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        var text = message ?? "{link}";
        if (!text.Contains("{link}")) text += "\n{link}";
        return text.Replace("{link}", baseUrl + "/f/" + r.Token).Replace("{FullName}", r.Name ?? "").Replace("{First}", first);
    }

    /// <summary>
    /// Queues one outbound message per recipient in the messaging area's queue (kind "custom",
    /// audience "student"); their number, or the reason the whole batch was refused.
    /// </summary>
    static (int Sent, string? Refused) Queue(Store db, HttpContext ctx, string? channel, string? sender, List<(FormRecipientRec Rec, string Body)> messages)
    {
        if (messages.Count == 0) return (0, null);
        var items = messages.Select(m => new OutItem(m.Rec.Mobile!, m.Rec.Name, m.Body, m.Rec.StudentId));
        var (created, refused) = db.Enqueue(channel == "sms" ? "sms" : "whatsapp", "custom", "student", items, null, false, sender, ctx.Me().Name, PublicBase(ctx));
        return (created.Count, refused);
    }

    // ---- fill page HTML ----

    static IResult Html(string html) => Results.Content(html, "text/html; charset=utf-8", Encoding.UTF8);

    static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    static string Page(string title, string body) =>
        "<!doctype html><html lang=\"ar\" dir=\"rtl\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
        + $"<title>{E(title)}</title><style>body{{font-family:Tahoma,Arial,sans-serif;background:#f4f6f9;margin:0;padding:24px}}"
        + "main{max-width:640px;margin:auto;background:#fff;border:1px solid #e3e7ee;border-radius:14px;padding:22px}"
        + "h1{font-size:22px;margin:0 0 16px}.f{margin:14px 0}label.l,legend{font-weight:bold;display:block;margin-bottom:6px}"
        + "input[type=text],input[type=number],input[type=date],textarea,select{width:100%;box-sizing:border-box;padding:9px;border:1px solid #cfd6e0;border-radius:8px}"
        + "fieldset{border:0;padding:0;margin:14px 0}.opt{display:block;margin:4px 0}.err{color:#c0392b}.msg{font-size:17px}"
        + "button{background:#2f6fed;color:#fff;border:0;border-radius:8px;padding:11px 26px;font-size:15px}</style></head>"
        + $"<body><main><h1>{E(title)}</h1>{body}</main></body></html>";

    /// <summary>The form as HTML inputs (named f{fieldId}), filled with the recipient's answers.</summary>
    static string FillPage(FormRec f, FormRecipientRec rec, string? error)
    {
        var sb = new StringBuilder();
        if (rec.Name != "") sb.Append($"<p>الطالب: {E(rec.Name)}</p>");
        if (rec.Responded && !f.Form.AllowEdit) return Page(f.Form.Title, sb + "<p class=\"msg\">سبق إرسال ردّكم، شكراً لكم.</p>");
        if (error != null) sb.Append($"<p class=\"err\">{E(error)}</p>");
        sb.Append("<form method=\"post\" enctype=\"multipart/form-data\">");
        foreach (var field in f.Form.Fields.OrderBy(x => x.Order))
        {
            var name = "f" + field.Id;
            var req = field.Required ? " required" : "";
            var star = field.Required ? " *" : "";
            var value = rec.Answers.GetValueOrDefault(field.Id) ?? "";
            if (field.Type is "single" or "multi" or "yesno")
            {
                var opts = field.Type == "yesno" ? new[] { "نعم", "لا" } : field.Options ?? Array.Empty<string>();
                var chosen = value.Split("، ");
                var input = field.Type == "multi" ? "checkbox" : "radio";
                sb.Append($"<fieldset class=\"f\"><legend>{E(field.Label)}{star}</legend>");
                foreach (var o in opts)
                    sb.Append($"<label class=\"opt\"><input type=\"{input}\" name=\"{name}\" value=\"{E(o)}\"{(chosen.Contains(o) ? " checked" : "")}{(input == "radio" ? req : "")}> {E(o)}</label>");
                sb.Append("</fieldset>");
                continue;
            }
            sb.Append($"<div class=\"f\"><label class=\"l\" for=\"{name}\">{E(field.Label)}{star}</label>");
            sb.Append(field.Type switch
            {
                "longtext" => $"<textarea id=\"{name}\" name=\"{name}\" rows=\"4\"{req}>{E(value)}</textarea>",
                "number" => $"<input type=\"number\" id=\"{name}\" name=\"{name}\" value=\"{E(value)}\"{req}>",
                "date" => $"<input type=\"date\" id=\"{name}\" name=\"{name}\" value=\"{E(value)}\"{req}>",
                "file" => $"<input type=\"file\" id=\"{name}\" name=\"{name}\"{(value == "" ? req : "")}>",
                _ => $"<input type=\"text\" id=\"{name}\" name=\"{name}\" value=\"{E(value)}\"{req}>",
            });
            sb.Append("</div>");
        }
        sb.Append("<button type=\"submit\">إرسال</button></form>");
        return Page(f.Form.Title, sb.ToString());
    }

    // ---- request bodies (read case-insensitively) ----

    public class FlexCol { public string Key { get; set; } = ""; public string? Label { get; set; } }
    public class FlexReq
    {
        public string? Title { get; set; }
        public string Target { get; set; } = "students";
        public List<FlexCol>? Columns { get; set; }
        public int? StageId { get; set; }
        public int? ClassId { get; set; }
        public int? SectionId { get; set; }
        public string? Q { get; set; }
        public string? Status { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public bool Landscape { get; set; }
        public bool Shade { get; set; }
        public bool Bordered { get; set; } = true;
        public bool Totals { get; set; }
        public double FontSize { get; set; } = 9.5;
    }
    public class ParentFormItem
    {
        public string? FullName { get; set; }
        public string? Name { get; set; }
        public string? Class { get; set; }
        public string? Section { get; set; }
        public string? Body { get; set; }
        public string? Text { get; set; }
    }
    public class ParentFormReq
    {
        public string? Title { get; set; }
        public string? Date { get; set; }
        public bool? Signature { get; set; }
        public bool? ShowSig { get; set; }
        public bool? ShowSchool { get; set; }
        public List<ParentFormItem>? Items { get; set; }
        public List<ParentFormItem>? Recipients { get; set; }
        public double? FontSize { get; set; }
        public string? TextColor { get; set; }
        public string? Align { get; set; }
        public double? LineSpacing { get; set; }
    }
    public class MowazbaStudentReq
    {
        public string? Name { get; set; }
        public string? Grade { get; set; }
        public string? Section { get; set; }
        public string? NationalId { get; set; }
        public string? Nationality { get; set; }
    }
    public class MowazbaReq
    {
        public string? Kind { get; set; }
        public string? Title { get; set; }
        public string? Hijri { get; set; }
        public string? Year { get; set; }
        public Dictionary<string, string>? Data { get; set; }
        public List<MowazbaStudentReq>? Students { get; set; }
    }
    public class HealthPersonReq { public string? Name { get; set; } public string? Class { get; set; } public string? NationalId { get; set; } }
    public class HealthReq
    {
        public string? Topic { get; set; }
        public string? Year { get; set; }
        public string? Date { get; set; }
        public string? Nationality { get; set; }
        public string? Address { get; set; }
        public string? UnitKind { get; set; }
        public string? UnitName { get; set; }
        public string? Reason { get; set; }
        public string? Manager { get; set; }
        public string? Type { get; set; }
        public List<HealthPersonReq>? Recipients { get; set; }
    }
    public class NameBody { public string? Name { get; set; } public string? Config { get; set; } public string? Body { get; set; } public bool Shared { get; set; } }
    public class StatsReq { public List<int>? StudentIds { get; set; } public DateTime? From { get; set; } public DateTime? To { get; set; } }
    public class LinkReq { public string? Url { get; set; } public string? Title { get; set; } }
    public class PromptReq { public string? Prompt { get; set; } }
    public class UrlReq { public string? Url { get; set; } }
    public class SendTarget { public int? StudentId { get; set; } public string? Name { get; set; } public string? Mobile { get; set; } }
    public class SendReq
    {
        public string? Channel { get; set; }
        public string? SenderName { get; set; }
        public string? Message { get; set; }
        public List<SendTarget>? Targets { get; set; }
    }
}
