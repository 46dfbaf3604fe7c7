// Stand-in for the school API server: the attendance routes — absence, lateness, notes and homework
// records, behaviour records and the regulation catalogue, the violation kinds, the "most" report,
// and the PDFs printed from them (records sheet, behaviour sheet, note slip, behaviour form).
using System.Globalization;
using MidaLix.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MidaLix.Server;

public static class AttendanceRoutes
{
    private static readonly string[] ViolationKinds = { "behavior", "absence", "late", "positive" };

    public static void Map(WebApplication app, Store db)
    {
        var api = app.MapGroup("/api");
        // A user scoped to a stage sees only that stage.
        int? Stage(HttpContext ctx, int? stageId) => ctx.Me().ScopeStageId ?? stageId;

        // ---- violation kinds ----
        api.MapGet("/violations", (string? kind) =>
        {
            lock (db.Gate) return Results.Ok(db.Violations.Where(v => kind == null || v.Kind == kind).ToList());
        });
        api.MapPost("/violations", (ViolationDto v) =>
        {
            if (string.IsNullOrWhiteSpace(v.Name) || !ViolationKinds.Contains(v.Kind)) return Results.BadRequest();
            lock (db.Gate)
            {
                var rec = new ViolationDto { Id = db.NextId(), Name = v.Name.Trim(), Kind = v.Kind, Degree = v.Degree };
                db.Violations.Add(rec);
                return Results.Ok(rec);
            }
        });
        api.MapPut("/violations/{id:int}", (int id, ViolationDto v) =>
        {
            if (string.IsNullOrWhiteSpace(v.Name) || !ViolationKinds.Contains(v.Kind)) return Results.BadRequest();
            lock (db.Gate)
            {
                var rec = db.Violations.FirstOrDefault(x => x.Id == id);
                if (rec == null) return Results.NotFound();
                rec.Name = v.Name.Trim(); rec.Kind = v.Kind; rec.Degree = v.Degree;
                return Results.Ok(rec);
            }
        });
        // Records already saved keep their Type text.
        api.MapDelete("/violations/{id:int}", (int id) =>
        {
            lock (db.Gate) return db.Violations.RemoveAll(x => x.Id == id) > 0 ? Results.NoContent() : Results.NotFound();
        });

        // ---- attendance records ----
        api.MapPost("/attendance/batch", (AttendanceBatchDto b) =>
        {
            if (!Store.RecordStatuses.Contains(b.Status)) return Results.BadRequest(new { error = "status" });
            lock (db.Gate)
            {
                if (b.Items.Any(i => db.Students.All(s => s.Id != i.StudentId))) return Results.BadRequest(new { error = "student" });
                var date = Store.Day(b.Date == default ? DateTime.Today : b.Date);
                var ids = new List<int>();
                foreach (var i in b.Items)
                {
                    // The same absence entered twice for a day is one record, not two.
                    var same = b.Status == "absent"
                        ? db.Attendance.FirstOrDefault(r => r.Status == "absent" && r.StudentId == i.StudentId && r.Date == date && r.Type == i.Type)
                        : null;
                    if (same != null) { same.Degree = i.Degree; same.Notes = i.Notes; ids.Add(same.Id); continue; }
                    var rec = new AttendanceRecordDto { Id = db.NextId(), StudentId = i.StudentId, Status = b.Status, Type = i.Type, Degree = i.Degree, Notes = i.Notes, Date = date };
                    db.Attendance.Add(rec);
                    ids.Add(rec.Id);
                }
                return Results.Ok(new { ids });
            }
        });
        api.MapGet("/attendance", (HttpContext ctx, string? status, int? stageId, DateTime? from, DateTime? to) =>
        {
            lock (db.Gate) return Results.Ok(db.AttendanceRows(status, Stage(ctx, stageId), from, to));
        });
        api.MapGet("/attendance/log", (HttpContext ctx, string? status, int? limit) =>
        {
            lock (db.Gate) return Results.Ok(db.AttendanceRows(status, Stage(ctx, null)).Take(Math.Clamp(limit ?? 50, 1, 500)).ToList());
        });
        api.MapPut("/attendance/{id:int}", (int id, AttendanceRecordDto body) =>
        {
            lock (db.Gate)
            {
                var rec = db.Attendance.FirstOrDefault(r => r.Id == id);
                if (rec == null) return Results.NotFound();
                rec.Type = body.Type; rec.Degree = body.Degree; rec.Notes = body.Notes;
                if (body.Date != default) rec.Date = Store.Day(body.Date);
                return Results.Ok();
            }
        });
        api.MapPost("/attendance/delete", (RecordIdsDto body) =>
        {
            lock (db.Gate) return Results.Ok(new { deleted = db.Attendance.RemoveAll(r => body.Ids.Contains(r.Id)) });
        });

        // ---- behaviour ----
        api.MapGet("/behavior/catalog", () => { lock (db.Gate) return Results.Ok(db.BehaviorCatalog.ToList()); });
        api.MapGet("/behavior", (HttpContext ctx, int? stageId, DateTime? from, DateTime? to, string? behaviorType) =>
        {
            lock (db.Gate) return Results.Ok(db.BehaviorRows(Stage(ctx, stageId), from, to, behaviorType));
        });
        // A violation of the catalogue recorded on a student (ViolationsView): positive kinds make a
        // «ايجابية» record, others a «مخالفة» with the regulation degree of that problem (1 if none).
        api.MapPost("/behavior", (BehaviorRecordDto b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Details)) return Results.BadRequest();
            lock (db.Gate)
            {
                if (db.Students.All(s => s.Id != b.StudentId)) return Results.BadRequest(new { error = "student" });
                var positive = db.Violations.FirstOrDefault(v => v.Name == b.Details)?.Kind == "positive";
                var rec = new BehaviorRecordDto
                {
                    Id = db.NextId(), StudentId = b.StudentId, Details = b.Details, Deduction = b.Deduction,
                    BehaviorType = positive ? Store.BehaviorPositive : Store.BehaviorViolation,
                    Degree = positive ? 0 : db.BehaviorCatalog.Where(a => a.Problems.Contains(b.Details)).Select(a => a.Degree).DefaultIfEmpty(1).Min(),
                    SchoolRole = b.SchoolRole, Notes = b.Notes, Date = Store.Day(b.Date == default ? DateTime.Today : b.Date),
                };
                db.Behavior.Add(rec);
                return Results.Ok(new { id = rec.Id });
            }
        });
        api.MapPost("/behavior/batch", (BehaviorBatchDto b) =>
        {
            if (b.Items.Any(i => i.BehaviorType is not (Store.BehaviorViolation or Store.BehaviorPositive) || string.IsNullOrWhiteSpace(i.Details)))
                return Results.BadRequest(new { error = "type" });
            lock (db.Gate)
            {
                if (b.Items.Any(i => db.Students.All(s => s.Id != i.StudentId))) return Results.BadRequest(new { error = "student" });
                var date = Store.Day(b.Date == default ? DateTime.Today : b.Date);
                var ids = new List<int>();
                foreach (var i in b.Items)
                {
                    var rec = new BehaviorRecordDto
                    {
                        Id = db.NextId(), StudentId = i.StudentId, BehaviorType = i.BehaviorType, Details = i.Details, Degree = i.Degree,
                        Deduction = i.Deduction, SchoolRole = i.SchoolRole, Notes = i.Notes, Date = date,
                    };
                    db.Behavior.Add(rec);
                    ids.Add(rec.Id);
                }
                return Results.Ok(new { ids });
            }
        });
        api.MapPut("/behavior/{id:int}", (int id, BehaviorRecordDto b) =>
        {
            if (b.BehaviorType is not (Store.BehaviorViolation or Store.BehaviorPositive)) return Results.BadRequest();
            lock (db.Gate)
            {
                var rec = db.Behavior.FirstOrDefault(r => r.Id == id);
                if (rec == null) return Results.NotFound();
                rec.BehaviorType = b.BehaviorType; rec.Details = b.Details; rec.Degree = b.Degree; rec.Deduction = b.Deduction;
                rec.SchoolRole = b.SchoolRole; rec.Notes = b.Notes;
                if (b.Date != default) rec.Date = Store.Day(b.Date);
                return Results.Ok();
            }
        });
        api.MapPost("/behavior/delete", (RecordIdsDto body) =>
        {
            lock (db.Gate) return Results.Ok(new { deleted = db.Behavior.RemoveAll(r => body.Ids.Contains(r.Id)) });
        });

        // ---- the "most" report ----
        api.MapGet("/reports/most", (HttpContext ctx, string? metric, string? type, int? stageId, int? classId, int? sectionId, int? groupId, string? q, DateTime? from, DateTime? to) =>
        {
            lock (db.Gate) return Results.Ok(db.Most(metric ?? "absence", type, Stage(ctx, stageId), classId, sectionId, groupId, q, from, to));
        });
        api.MapGet("/reports/most/types", (string? metric) => { lock (db.Gate) return Results.Ok(db.MostTypes(metric ?? "absence")); });

        // ---- PDFs ----
        api.MapGet("/reports/records", (HttpContext ctx, string? status, int? stageId, int? classId, int? sectionId, DateTime? from, DateTime? to, string? title, bool? shade) =>
        {
            if (status is not ("absent" or "late" or "note" or "homework")) return Results.BadRequest(new { error = "status" });
            var stage = Stage(ctx, stageId);
            List<AttendanceRecordDto> rows; string school, stageName;
            lock (db.Gate)
            {
                rows = db.AttendanceRows(status, stage, from, to, classId, sectionId);
                school = db.SchoolName; stageName = db.Stages.FirstOrDefault(s => s.Id == stage)?.Name ?? "";
            }
            var note = status is "note" or "homework";
            var heads = new List<string> { "م", "الطالب", "الصف", "الفصل", "التاريخ", "اليوم", "النوع" };
            if (!note) heads.Add("الدرجة");
            if (status == "late") heads.Add("دقائق التأخير");
            heads.Add(note ? "النص" : "الملاحظات");
            var cells = rows.Select((r, i) =>
            {
                var c = new List<string> { (i + 1).ToString(), r.StudentName, r.ClassName ?? "—", r.SectionName ?? "—", Pdf.Hijri(r.Date), Pdf.DayName(r.Date), r.Type ?? "—" };
                if (!note) c.Add(r.Degree.ToString("0.##", CultureInfo.InvariantCulture));
                if (status == "late") c.Add(Store.LateMinutes(r.Notes).ToString());
                c.Add(r.Notes ?? "");
                return c.ToArray();
            }).ToList();
            var widths = heads.Select(h => h switch { "م" => 0.5f, "الطالب" => 3f, "الملاحظات" or "النص" => 4f, "التاريخ" or "اليوم" or "الصف" => 1.4f, "النوع" => 2f, _ => 1f }).ToArray();
            var defTitle = status switch { "late" => "كشف التأخير", "note" => "كشف الملاحظات والإذونات", "homework" => "كشف الواجبات", _ => "كشف الغياب" };
            return Results.File(Pdf.Sheet(school, string.IsNullOrWhiteSpace(title) ? defTitle : title.Trim(), Pdf.Period(stageName, from, to), heads.ToArray(), widths, cells, shade == true), "application/pdf", status + ".pdf");
        });
        api.MapGet("/reports/behavior", (HttpContext ctx, int? stageId, string? behaviorType, int? classId, int? sectionId, DateTime? from, DateTime? to, string? title, bool? shade) =>
        {
            var stage = Stage(ctx, stageId);
            List<BehaviorRecordDto> rows; string school, stageName;
            lock (db.Gate)
            {
                rows = db.BehaviorRows(stage, from, to, behaviorType, classId, sectionId);
                school = db.SchoolName; stageName = db.Stages.FirstOrDefault(s => s.Id == stage)?.Name ?? "";
            }
            var heads = new[] { "م", "الطالب", "الصف", "الفصل", "التاريخ", "النوع", "الوصف", "الدرجة", "الحسم", "الإجراء المتخذ" };
            var widths = new[] { 0.5f, 2.6f, 1.5f, 0.7f, 1.3f, 1f, 3.5f, 0.8f, 0.8f, 3f };
            var cells = rows.Select((r, i) => new[]
            {
                (i + 1).ToString(), r.StudentName, r.ClassName ?? "—", r.SectionName ?? "—", Pdf.Hijri(r.Date), r.BehaviorType, r.Details ?? "",
                r.Degree.ToString(), r.Deduction.ToString("0.##", CultureInfo.InvariantCulture), r.SchoolRole ?? "",
            }).ToList();
            var defTitle = behaviorType == Store.BehaviorPositive ? "كشف السلوك الإيجابي" : behaviorType == Store.BehaviorViolation ? "كشف المخالفات السلوكية" : "كشف السلوك";
            return Results.File(Pdf.Sheet(school, string.IsNullOrWhiteSpace(title) ? defTitle : title.Trim(), Pdf.Period(stageName, from, to), heads, widths, cells, shade == true), "application/pdf", "behavior.pdf");
        });
        api.MapPost("/reports/note-slip", (NoteSlipDto body) =>
        {
            if (body.Students.Count == 0 || string.IsNullOrWhiteSpace(body.Text)) return Results.BadRequest();
            string school; lock (db.Gate) school = db.SchoolName;
            return Results.File(Pdf.NoteSlips(school, body), "application/pdf", "note.pdf");
        });
        api.MapPost("/reports/behavior-form", (BehaviorFormDto body) =>
        {
            List<(string Name, string? Class, string? Section)> students; string school;
            lock (db.Gate)
            {
                school = db.SchoolName;
                students = body.StudentIds.Select(id => db.Students.FirstOrDefault(s => s.Id == id)).Where(s => s != null)
                    .Select(s => (s!.Name, db.Classes.FirstOrDefault(c => c.Id == s.ClassId)?.Name, db.Sections.FirstOrDefault(c => c.Id == s.SectionId)?.Name)).ToList();
            }
            if (students.Count == 0) return Results.BadRequest(new { error = "student" });
            return Results.File(Pdf.BehaviorForms(school, body, students), "application/pdf", "behavior-form.pdf");
        });
    }

    /// <summary>The attendance PDFs, drawn right to left in a font with Arabic glyphs.</summary>
    private static class Pdf
    {
        public const string Font = "Rubik";

        static Pdf() => QuestPDF.Settings.License = LicenseType.Community;

        private static readonly UmAlQuraCalendar Um = new();

        public static string Hijri(DateTime d)
        {
            try { return $"{Um.GetYear(d):0000}/{Um.GetMonth(d):00}/{Um.GetDayOfMonth(d):00}"; }
            catch { return d.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture); }
        }

        public static string DayName(DateTime d) =>
            new[] { "الأحد", "الإثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" }[(int)d.DayOfWeek];

        public static string Period(string stage, DateTime? from, DateTime? to)
        {
            var parts = new List<string>();
            if (stage.Length > 0) parts.Add(stage);
            if (from != null || to != null)
                parts.Add($"الفترة: {(from is DateTime f ? Hijri(f) : "…")} — {(to is DateTime t ? Hijri(t) : "…")} هـ");
            return string.Join("   •   ", parts);
        }

        private static void Setup(PageDescriptor page, PageSize size, float margin)
        {
            page.Size(size);
            page.Margin(margin);
            page.ContentFromRightToLeft();
            page.DefaultTextStyle(x => x.FontFamily(Font).FontSize(9.5f));
        }

        private static void Footer(PageDescriptor page) =>
            page.Footer().AlignCenter().Text(t => { t.CurrentPageNumber(); t.Span(" / "); t.TotalPages(); });

        /// <summary>A titled table of rows on A4 landscape; "لا توجد بيانات" when there are none.</summary>
        public static byte[] Sheet(string school, string title, string subtitle, string[] heads, float[] widths, List<string[]> rows, bool shade) =>
            Document.Create(doc => doc.Page(page =>
            {
                Setup(page, PageSizes.A4.Landscape(), 24);
                page.Header().Column(c =>
                {
                    c.Item().Row(r =>
                    {
                        r.RelativeItem().Text(school).Bold().FontSize(11);
                        r.RelativeItem().AlignLeft().Text("تاريخ الطباعة: " + Hijri(DateTime.Today) + " هـ").FontSize(9);
                    });
                    c.Item().PaddingTop(4).AlignCenter().Text(title).Bold().FontSize(16);
                    if (subtitle.Length > 0) c.Item().AlignCenter().Text(subtitle).FontSize(10).FontColor(Colors.Grey.Darken2);
                    c.Item().PaddingTop(2).AlignCenter().Text("عدد السجلات: " + rows.Count).FontSize(9).FontColor(Colors.Grey.Darken1);
                });
                page.Content().PaddingTop(8).Table(t =>
                {
                    t.ColumnsDefinition(cd => { foreach (var w in widths) cd.RelativeColumn(w); });
                    t.Header(h =>
                    {
                        foreach (var head in heads)
                            h.Cell().Background(Colors.Grey.Lighten2).Border(0.5f).Padding(4).AlignCenter().Text(head).Bold();
                    });
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var bg = shade && i % 2 == 1 ? Colors.Grey.Lighten4 : Colors.White;
                        foreach (var v in rows[i]) t.Cell().Background(bg).Border(0.5f).Padding(4).Text(v);
                    }
                    if (rows.Count == 0)
                        t.Cell().ColumnSpan((uint)heads.Length).Border(0.5f).Padding(10).AlignCenter().Text("لا توجد بيانات").FontColor(Colors.Grey.Darken1);
                });
                Footer(page);
            })).GeneratePdf();

        /// <summary>One slip per student: an 80 mm receipt page each ("thermal"), or boxes on A4 pages.</summary>
        public static byte[] NoteSlips(string school, NoteSlipDto b)
        {
            var title = b.Type == "إذن" ? "إذن طالب" : "ملاحظة على طالب";
            void Slip(IContainer box, SlipStudentDto s) => box.Column(c =>
            {
                c.Spacing(5);
                c.Item().AlignCenter().Text(school).Bold().FontSize(11);
                c.Item().AlignCenter().Text(title).Bold().FontSize(14);
                c.Item().LineHorizontal(0.5f);
                c.Item().Text(t => { t.Span("الطالب: ").Bold(); t.Span(s.Name); });
                if (!string.IsNullOrWhiteSpace(s.Class) || !string.IsNullOrWhiteSpace(s.Section))
                    c.Item().Text(t => { t.Span("الصف: ").Bold(); t.Span($"{s.Class} {s.Section}".Trim()); });
                c.Item().Text(t => { t.Span("التاريخ: ").Bold(); t.Span(b.Hijri + " هـ"); });
                c.Item().PaddingTop(3).Text(b.Text).FontSize(11);
                c.Item().PaddingTop(10).Text("توقيع وكيل المدرسة: ..............");
                c.Item().Text("الختم: ..............");
            });
            return Document.Create(doc =>
            {
                if (b.Format == "thermal")
                    doc.Page(page =>
                    {
                        page.ContinuousSize(80, Unit.Millimetre);
                        page.Margin(4, Unit.Millimetre);
                        page.ContentFromRightToLeft();
                        page.DefaultTextStyle(x => x.FontFamily(Font).FontSize(9));
                        page.Content().Column(c =>
                        {
                            for (int i = 0; i < b.Students.Count; i++)
                            {
                                if (i > 0) c.Item().PaddingVertical(8).LineHorizontal(1).LineColor(Colors.Grey.Medium);
                                Slip(c.Item(), b.Students[i]);
                            }
                        });
                    });
                else
                    doc.Page(page =>
                    {
                        Setup(page, PageSizes.A4, 30);
                        page.Content().Column(c =>
                        {
                            c.Spacing(14);
                            foreach (var s in b.Students)
                                Slip(c.Item().ShowEntire().Border(1).BorderColor(Colors.Grey.Darken1).Padding(14), s);
                        });
                        Footer(page);
                    });
            }).GeneratePdf();
        }

        /// <summary>The monitoring form of a recorded behaviour: one A4 page per student.</summary>
        public static byte[] BehaviorForms(string school, BehaviorFormDto b, List<(string Name, string? Class, string? Section)> students) =>
            Document.Create(doc =>
            {
                foreach (var s in students)
                    doc.Page(page =>
                    {
                        Setup(page, PageSizes.A4, 36);
                        page.Header().Column(c =>
                        {
                            c.Item().Text(school).Bold().FontSize(12);
                            c.Item().PaddingTop(6).AlignCenter().Text(b.BehaviorType == Store.BehaviorPositive ? "نموذج رصد سلوك إيجابي" : "نموذج رصد مخالفة سلوكية").Bold().FontSize(17);
                        });
                        page.Content().PaddingTop(16).Column(c =>
                        {
                            c.Spacing(14);
                            c.Item().Table(t =>
                            {
                                t.ColumnsDefinition(cd => { cd.RelativeColumn(1); cd.RelativeColumn(3); });
                                void Line(string k, string? v)
                                {
                                    t.Cell().Background(Colors.Grey.Lighten3).Border(0.5f).Padding(6).Text(k).Bold();
                                    t.Cell().Border(0.5f).Padding(6).Text(string.IsNullOrWhiteSpace(v) ? "—" : v);
                                }
                                Line("اسم الطالب", s.Name);
                                Line("الصف / الفصل", $"{s.Class} {s.Section}".Trim());
                                Line("التاريخ", $"{Hijri(b.Date)} هـ — {DayName(b.Date)}");
                                Line("نوع السلوك", b.BehaviorType);
                                Line("الوصف", b.Details);
                                if (b.BehaviorType != Store.BehaviorPositive)
                                {
                                    Line("درجة المخالفة", b.Degree.ToString());
                                    Line("الحسم", b.Deduction.ToString("0.##", CultureInfo.InvariantCulture));
                                }
                                Line("الإجراء المتخذ", b.SchoolRole);
                                Line("ملاحظات", b.Notes);
                            });
                            c.Item().PaddingTop(30).Row(r =>
                            {
                                foreach (var who in new[] { "توقيع الطالب", "ولي الأمر", "الموجه الطلابي", "مدير المدرسة" })
                                    r.RelativeItem().Column(x =>
                                    {
                                        x.Item().AlignCenter().Text(who).Bold();
                                        x.Item().PaddingTop(22).AlignCenter().Text("..................");
                                    });
                            });
                        });
                    });
            }).GeneratePdf();
    }
}
